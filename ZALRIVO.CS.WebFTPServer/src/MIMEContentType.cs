/*
 * Parses a Content-Type header value such as 'multipart/form-data; boundary=xyz' into a
 * lower-cased media type and subtype plus parameters, and reports which top-level media type it
 * has. CreateFromHeaderField scans the string one character at a time through four states: text
 * before '/' is the media type, text up to ';' or the end is the subtype, then name=value pairs
 * follow, separated by ';'. It returns null when no '/' appears, or when the input ends inside a
 * parameter name with non-blank text; a bare trailing ';' is accepted.
 */
using System;
using System.Collections.Specialized;
using System.IO;
using System.Text;

namespace ZALRIVO.CS.WebFTPServer
{
    public class MIMEContentType
    {
        #region reserved test values

        enum EParserStates
        {
            ParsingMediaType,
            ParsingSubType,
            ParsingParameterName,
            ParsingParameterValue
        }

        public const string MEDIA_TYPE_TEXT = "text";
        public const string MEDIA_TYPE_IMAGE = "image";
        public const string MEDIA_TYPE_AUDIO = "audio";
        public const string MEDIA_TYPE_VIDEO = "video";
        public const string MEDIA_TYPE_APPLICATION = "application";
        public const string MEDIA_TYPE_MULTIPART = "multipart";
        public const string MEDIA_TYPE_MESSAGE = "message";

        public const string MEDIA_TYPE_PARAMETER_BOUNDARY = "boundary";
        public const string MEDIA_TYPE_PARAMTER_CHARSET = "charset";

        #endregion

        private string mediaType = null;
        public string MediaType
        {
            get { return this.mediaType; }
            protected set
            {
                // Only spaces are trimmed; lower-casing lets the Is* checks compare directly with
                // the lower-case constants.
                this.mediaType = value.Trim(' ');
                this.mediaType = this.mediaType.ToLower();
            }
        }

        private string subType = null;
        public string SubType
        {
            get { return this.subType; }
            protected set
            {
                this.subType = value.Trim(' ');
                this.subType = this.subType.ToLower();
            }
        }

        /// <summary>
        /// MIMEBody reads the boundary from here; a default NameValueCollection matches keys
        /// case-insensitively, and a repeated name joins both values with a comma.
        /// </summary>
        readonly NameValueCollection parameters = new NameValueCollection();
        public NameValueCollection Parameters
        {
            get { return this.parameters; }
        }

        /// <summary>
        /// MIMEBody uses IsText to decide whether Text decodes the body and IsMultipart to decide
        /// whether the body is split into parts.
        /// </summary>
        public bool IsText
        {
            get { return this.mediaType == MEDIA_TYPE_TEXT; }
        }

        public bool IsVideo
        {
            get { return this.mediaType == MEDIA_TYPE_VIDEO; }
        }

        public bool IsAudio
        {
            get { return this.mediaType == MEDIA_TYPE_AUDIO; }
        }

        public bool IsApplication
        {
            get { return this.mediaType == MEDIA_TYPE_APPLICATION; }
        }

        public bool IsMultipart
        {
            get { return this.mediaType == MEDIA_TYPE_MULTIPART; }
        }

        public bool IsMessage
        {
            get { return this.mediaType == MEDIA_TYPE_MESSAGE; }
        }

        /// <summary>
        /// Spaces are stripped before quotes, so a value of ' "----abc"' is stored as '----abc',
        /// the literal text ReadUntilBoundary then searches for. Quotes play no part in the scan,
        /// so a ';' inside quotes still ends the value.
        /// </summary>
        private void AddParameter(string iName, string iValue)
        {
            string parameterName = iName.Trim(' ');
            parameterName = parameterName.ToLower();

            string parameterValue = iValue.Trim(' ');
            parameterValue = parameterValue.Trim('\"');

            this.parameters.Add(parameterName, parameterValue);
        }

        private static StringBuilder PrepareNewToken()
        {
            return new StringBuilder(76);
        }

        public static MIMEContentType CreateFromHeaderField(string iHeaderField)
        {
            MIMEContentType contentType = new MIMEContentType();
            StringReader reader = new StringReader(iHeaderField);

            EParserStates parserState = EParserStates.ParsingMediaType;
            int readChar;
            string parameterName = null;
            StringBuilder builder = new StringBuilder(76);
            do
            {
                readChar = reader.Read();
                char character = (char)readChar;

                switch (parserState)
                {
                    case EParserStates.ParsingMediaType:
                        // Reaching the end before any '/' means there is no subtype, so the whole
                        // result is null; an empty string gives null the same way.
                        if (readChar == -1 || contentType == null)
                        {
                            contentType = null;
                        }
                        else if (character == '/')
                        {
                            // Only the first '/' switches state; any later '/' becomes part of the
                            // subtype.
                            contentType.MediaType = builder.ToString();
                            parserState = EParserStates.ParsingSubType;
                            builder = PrepareNewToken();
                        }
                        else
                        {
                            builder.Append(character);
                        }
                        break;

                    case EParserStates.ParsingSubType:
                        if (contentType != null)
                        {
                            // A value without parameters, such as 'text/plain', ends here at end
                            // of input with the subtype set.
                            if (readChar == -1 || character == ';')
                            {
                                contentType.SubType = builder.ToString();
                                parserState = EParserStates.ParsingParameterName;
                                builder = PrepareNewToken();
                            }
                            else
                            {
                                builder.Append(character);
                            }
                        }
                        break;

                    case EParserStates.ParsingParameterName:
                        // Only an unfinished name with non-blank text fails the parse;
                        // 'text/plain; charset' gives null, while 'text/plain; ' falls through to
                        // the next branch and is accepted.
                        if (contentType == null || (readChar == -1 && builder.ToString().Trim().Length > 0))
                        {
                            contentType = null;
                        }
                        else if (readChar == -1)
                        {
                            // trailing separator with no further parameter
                        }
                        else if (character == '=')
                        {
                            parameterName = builder.ToString();
                            parserState = EParserStates.ParsingParameterValue;
                            builder = PrepareNewToken();
                        }
                        else
                        {
                            builder.Append(character);
                        }
                        break;

                    case EParserStates.ParsingParameterValue:
                        if (contentType != null)
                        {
                            if (readChar == -1 || character == ';')
                            {
                                // A value whose name is empty, as in 'text/plain;=x', is dropped
                                // without failing the parse.
                                if (string.IsNullOrEmpty(parameterName) == false)
                                {
                                    string parameterValue = builder.ToString();
                                    contentType.AddParameter(parameterName, parameterValue);
                                }

                                // Going back to the name state after each value allows any number
                                // of parameters.
                                parserState = EParserStates.ParsingParameterName;
                                builder = PrepareNewToken();
                            }
                            else
                            {
                                builder.Append(character);
                            }
                        }
                        break;
                }

            }
            while (readChar != -1);
            return contentType;
        }

    }
}
