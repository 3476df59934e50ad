/*
 * Holds the body of one MIME entity. The constructor drains the given reader into memory; for a
 * multipart content type it then cuts that buffer with MIMEParser.ReadUntilBoundary into a
 * preamble, one nested MIMEEntity per part, and an epilogue, stopping at the closing delimiter.
 * Text, Preamble and Epilogue decode the stored bytes with Encoding.Default and return null when
 * the content type does not fit.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;

using ZALRIVO.CS.WebFTPServer.Helpers;

namespace ZALRIVO.CS.WebFTPServer
{
    public class MIMEBody
    {
        #region read only properties

        private readonly MemoryStream body = null;
        public MemoryStream Body
        {
            get { return this.body; }
        }

        private readonly MIMEContentType contentType = null;
        public MIMEContentType ContentType
        {
            get { return this.contentType; }
        }

        private readonly List<MIMEEntity> multiPartEntities = new List<MIMEEntity>();
        /// <summary>
        /// Returns a new array on each call, so changing it does not alter the stored part list.
        /// </summary>
        public MIMEEntity[] MultiPartEntities
        {
            get { return this.multiPartEntities.ToArray(); }
        }

        #endregion // read only properties

        #region public properties

        public string Preamble
        {
            get
            {
                if (this.contentType.IsMultipart && this.preamble != null)
                {
                    byte[] buffer = this.preamble.GetBuffer();

                    // GetBuffer can return more bytes than the stream holds, so only Length bytes
                    // are decoded; the same applies to Epilogue and Text.
                    return Encoding.Default.GetString(buffer, 0, (int)this.preamble.Length);
                }

                return null;
            }
        }

        public string Epilogue
        {
            get
            {
                if (this.contentType.IsMultipart && this.epilogue != null)
                {
                    byte[] buffer = this.epilogue.GetBuffer();

                    return Encoding.Default.GetString(buffer, 0, (int)this.epilogue.Length);
                }

                return null;
            }
        }

        public string Text
        {
            get
            {
                if (this.contentType.IsText)
                {
                    byte[] buffer = this.body.GetBuffer();

                    return Encoding.Default.GetString(buffer, 0, (int)this.body.Length);
                }

                return null;
            }
        }
        #endregion // public properties

        #region private properties
        private readonly MemoryStream preamble = null;
        private readonly MemoryStream epilogue = null;

        #endregion // private properties

        public MIMEBody(MIMEContentType iContentType, BinaryReader iBody)
        {
            this.body = StreamUtils.ReadUntilTheEnd(iBody);
            // Rewinds the freshly filled stream so the boundary scan starts at its first byte.
            this.body.Seek(0, SeekOrigin.Begin);
            this.contentType = iContentType;
            if (ContentType.IsMultipart)
            {
                string boundary = this.ContentType.Parameters[MIMEContentType.MEDIA_TYPE_PARAMETER_BOUNDARY];
                BinaryReader br = new MIMEBinaryReader(this.body);
                bool isLast;
                // The first call returns everything before the first delimiter, and isLast tells
                // whether that delimiter was already the closing one ending in two dashes.
                this.preamble = MIMEParser.ReadUntilBoundary(boundary, br, out isLast);
                while (!isLast)
                {
                    // Each further call yields one part's raw bytes, headers included, which the
                    // MIMEEntity(Stream) constructor splits into headers and body.
                    MemoryStream stream = MIMEParser.ReadUntilBoundary(boundary, br, out isLast);
                    MIMEEntity entity = new MIMEEntity(stream);
                    this.multiPartEntities.Add(entity);
                }
                // Whatever follows the closing delimiter line is kept as the epilogue.
                this.epilogue = StreamUtils.ReadUntilTheEnd(br);
                br.Close();
            }
        }
    }
}
