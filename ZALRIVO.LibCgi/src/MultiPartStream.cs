/*
 * A multipart/form-data request body (RFC 2388) built from text and file parts; it reads from
 * its start and knows its Length, as the request feeder asks before sending.
 */
using System;
using System.IO;
using System.Text;

namespace ZALRIVO.LibCgi {
    public class MultiPartStream : Stream {
        private readonly string boundary;
        private readonly MemoryStream parts = new MemoryStream();
        private MemoryStream body;

        public MultiPartStream(string boundary) {
            this.boundary = boundary;
        }

        public void AddTextPart(string name, string value) {
            this.Append("--" + this.boundary + "\r\nContent-Disposition: form-data; name=\"" + name + "\"\r\n\r\n" + value + "\r\n");
        }

        public void AddFilePart(string name, string fileName, Stream data) {
            this.Append("--" + this.boundary + "\r\nContent-Disposition: form-data; name=\"" + name + "\"; filename=\"" + fileName + "\"\r\nContent-Type: application/octet-stream\r\n\r\n");
            data.CopyTo(this.parts);
            this.Append("\r\n");
        }

        private void Append(string text) {
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            this.parts.Write(bytes, 0, bytes.Length);
        }

        // the parts and the closing boundary, fixed at the first read
        private MemoryStream Body {
            get {
                if (this.body == null) {
                    this.body = new MemoryStream();
                    this.parts.WriteTo(this.body);
                    byte[] end = Encoding.UTF8.GetBytes("--" + this.boundary + "--\r\n");
                    this.body.Write(end, 0, end.Length);
                    this.body.Position = 0;
                }
                return this.body;
            }
        }

        public override bool CanRead { get { return true; } }
        public override bool CanSeek { get { return true; } }
        public override bool CanWrite { get { return false; } }
        public override long Length { get { return this.Body.Length; } }
        public override long Position { get { return this.Body.Position; } set { this.Body.Position = value; } }
        public override int Read(byte[] buffer, int offset, int count) { return this.Body.Read(buffer, offset, count); }
        public override long Seek(long offset, SeekOrigin origin) { return this.Body.Seek(offset, origin); }
        public override void Flush() { }
        public override void SetLength(long value) { throw new NotSupportedException(); }
        public override void Write(byte[] buffer, int offset, int count) { throw new NotSupportedException(); }
    }
}
