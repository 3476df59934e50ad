/*
 * Represents one MIME entity: its header fields, parsed Content-Type and optional
 * Content-Disposition, and its body as a MIMEBody. One constructor takes headers that are already
 * split out plus a body stream; the other reads header lines from the start of a stream, as for
 * each part of a multipart body, and hands the remaining bytes to MIMEBody. Headers are stored
 * under lower-cased names, and a missing or empty Content-Type is replaced by 'text/plain;
 * charset=us-ascii' before it is parsed.
 */
using System;
using System.Collections.Specialized;
using System.IO;

namespace ZALRIVO.CS.WebFTPServer
{
    public class MIMEEntity
    {
        #region test values
        private const string CONTENT_TYPE = "content-type";
        /// <summary>
        /// The mixed case still finds the lower-cased stored key, because the default
        /// NameValueCollection compares keys case-insensitively.
        /// </summary>
        private const string CONTENT_DISPOSITION = "content-Disposition";
        private const string CONTENT_TRANSFER_ENCODING = "content-transfer-encoding";
        #endregion // test values

        #region read only properties
        private readonly NameValueCollection headers = new NameValueCollection();
        public NameValueCollection Headers
        {
            get { return this.headers; }
        }
        #endregion // read only properties

        #region private properties
        private MIMEContentType contentType = null;
        public MIMEContentType ContentType
        {
            get { return this.contentType; }
        }

        private MIMEContentDisposition contentDisposition = null;
        public MIMEContentDisposition ContentDisposition
        {
            get { return this.contentDisposition; }
        }
        public bool HasContentDisposition 
        {
            get { return !(this.ContentDisposition == null); }
        }

        private MIMEBody mimeBody = null;
        public MIMEBody MIMEBody
        {
            get { return this.mimeBody; }
        }
        #endregion // private properties

        /// <summary>
        /// Builds the parsed Content-Type and Content-Disposition from the headers, so it has to
        /// run before the body is built. A null collection only clears the headers and returns,
        /// leaving ContentType and ContentDisposition null.
        /// </summary>
        private void AddHeaders(NameValueCollection iHeaders)
        {
            if (iHeaders == null)
            {
                this.headers.Clear();
                return;
            }

            foreach (string key in iHeaders.Keys)
            {
                // A name that occurs several times in the source comes back from the indexer as
                // one comma-joined value; values keep the space after the colon, which the header
                // parsers trim.
                this.headers.Add(key.ToLower(), iHeaders[key]);
            }

            string headerField = this.headers[MIMEEntity.CONTENT_TYPE];
            if (String.IsNullOrEmpty(headerField))
            {
                headerField = GetDefaultContentType();
                this.headers.Add(CONTENT_TYPE, headerField);
            }
            // Gives null if the field has no '/'.
            this.contentType = MIMEContentType.CreateFromHeaderField(headerField);

            headerField = this.headers[MIMEEntity.CONTENT_DISPOSITION];
            if (headerField != null)
            {
                this.contentDisposition = MIMEContentDisposition.CreateFromHeaderField(headerField);
            }
        }

        private static string GetDefaultContentType()
        {
            return "text/plain; charset=us-ascii";
        }

        /// <summary>
        /// Reads unfolded lines through MIMEParser.ParseLine until an empty line or end of input,
        /// and splits each line at its first colon only, so 'a: b:c' yields 'a' and ' b:c'. A line
        /// without a colon is kept as a name with an empty value. The blank line is consumed, so
        /// the reader then points at the body.
        /// </summary>
        public static NameValueCollection ParserHeaders(BinaryReader iBodyData)
        {
            NameValueCollection headers = new NameValueCollection();

            string headerField = null;
            do
            {
                headerField = MIMEParser.ParseLine(iBodyData);
                if (!string.IsNullOrEmpty(headerField))
                {
                    string[] components = headerField.Split(new char[] { ':' }, 2);
                    if (components.Length != 0)
                    {
                        string headerFieldName = components[0];
                        string headerFieldValue = components.Length == 1 ? string.Empty : components[1];
                        headers.Add(headerFieldName, headerFieldValue);
                    }
                }
            } while (!string.IsNullOrEmpty(headerField));
            return headers;
        }

        #region ctor

        public MIMEEntity(NameValueCollection iHeaders, Stream iBody)
        {
            AddHeaders(iHeaders);
            BinaryReader br = new MIMEBinaryReader(iBody);
            // ContentType must already be set by AddHeaders, since MIMEBody decides by it whether
            // to split the body into parts.
            this.mimeBody = new MIMEBody(this.ContentType, br);
        }

        public MIMEEntity(Stream iMultiPartBody)
        {
            BinaryReader br = new MIMEBinaryReader(iMultiPartBody);
            // Headers are read from the same reader first, so MIMEBody receives only the bytes
            // after the blank line.
            NameValueCollection headers = ParserHeaders(br);
            AddHeaders(headers);

            this.mimeBody = new MIMEBody(this.ContentType, br);
        }

        #endregion // ctor

    }
}
