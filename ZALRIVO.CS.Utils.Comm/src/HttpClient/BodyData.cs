/*
 * The body bytes of an HttpResponse as they arrive. The parser appends under its own lock, and a
 * reader takes a stream from GetStream at any time, also from another thread: the stream starts
 * at the first body byte and its Read waits for more bytes until the body is marked complete,
 * then returns 0.
 */
using System;
using System.IO;
using System.Threading;

namespace ZALRIVO.CS.Utils.Comm.HttpClient
{
    public class BodyData
    {
        private readonly MemoryStream data = new MemoryStream();
        private bool isBodyComplete;

        public BodyData()
        {
        }

        public bool IsBodyComplete
        {
            set
            {
                lock (data)
                {
                    isBodyComplete = value;
                    Monitor.PulseAll(data);
                }
            }
        }

        public long Length
        {
            get
            {
                lock (data)
                {
                    return data.Length;
                }
            }
        }

        public void Append(byte[] buffer, int offset, int count)
        {
            lock (data)
            {
                data.Write(buffer, offset, count);
                Monitor.PulseAll(data);
            }
        }

        public Stream GetStream()
        {
            return new BodyStream(this);
        }

        /// <summary>
        /// Copies bytes from position on, waiting while none are there and the body is not complete.
        /// </summary>
        private int Read(long position, byte[] buffer, int offset, int count)
        {
            lock (data)
            {
                while (position >= data.Length && !isBodyComplete)
                {
                    Monitor.Wait(data);
                }

                int n = (int)Math.Min(count, Math.Max(0, data.Length - position));
                Array.Copy(data.GetBuffer(), position, buffer, offset, n);
                return n;
            }
        }

        private class BodyStream : Stream
        {
            private readonly BodyData body;
            private long position;

            public BodyStream(BodyData body)
            {
                this.body = body;
            }

            public override int Read(byte[] buffer, int offset, int count)
            {
                int n = body.Read(position, buffer, offset, count);
                position += n;
                return n;
            }

            public override bool CanRead { get { return true; } }
            public override bool CanSeek { get { return false; } }
            public override bool CanWrite { get { return false; } }
            public override long Length { get { throw new NotSupportedException(); } }
            public override long Position { get { return position; } set { throw new NotSupportedException(); } }
            public override void Flush() { }
            public override long Seek(long offset, SeekOrigin origin) { throw new NotSupportedException(); }
            public override void SetLength(long value) { throw new NotSupportedException(); }
            public override void Write(byte[] buffer, int offset, int count) { throw new NotSupportedException(); }
        }
    }
}
