/*
 * Parses a Content-Disposition header value such as 'form-data; name="file"' into a lower-cased
 * disposition type and a collection of parameters with lower-cased names and trimmed, unquoted
 * values. CreateFromHeaderField scans the string one character at a time through three states:
 * text up to the first ';' or the end is the type, then text up to '=' is a parameter name, and
 * text up to the next ';' or the end is its value. The result is null when the input ends while a
 * name is being read, as after a trailing ';' or in 'attachment; foo'.
 */
using System;
using System.Collections.Specialized;
using System.IO;
using System.Text;

namespace ZALRIVO.CS.WebFTPServer
{
    public class MIMEContentDisposition
    {
        enum EParserStates
        {
            ParsingDispositionType,
            ParsingParameterName,
            ParsingParameterValue
        }
        public const string DISPOSITION_TYPE_INLINE = "inline";
        public const string DISPOSITION_TYPE_ATTACHMENT = "attachment";
        public const string DISPOSITION_TYPE_FORM_DATE = "form-data";

        public const string DISPOSITION_TYPE_PARAMETER_NAME = "name";
        public const string DISPOSITION_TYPE_PARAMETER_CREATION_DATE = "creation-date";
        public const string DISPOSITION_TYPE_PARAMETER_MODIFICATION_DATE = "modification-date";
        public const string DISPOSITION_TYPE_PARAMETER_READ_DATE = "read-date";
        public const string DISPOSITION_TYPE_PARAMETER_SIZE = "size";
        public const string DISPOSITION_TYPE_PARAMETER_FILENAME = "filename";

        private string dispositionType = null;
        public string DispositionType
        {
            get { return this.dispositionType; }
            protected set
            {
                // Only spaces are trimmed, not tabs; lower-casing lets the Is* checks compare
                // directly with the lower-case constants.
                this.dispositionType = value.Trim(' ');
                this.dispositionType = this.dispositionType.ToLower();
            }
        }

        /// <summary>
        /// A default NameValueCollection compares keys case-insensitively, and adding an existing
        /// name appends the value, so the indexer returns both values joined by a comma.
        /// </summary>
        readonly NameValueCollection parameters = new NameValueCollection();
        public NameValueCollection Parameters
        {
            get { return this.parameters; }
        }

        #region convenience stuff

        public bool IsInline
        {
            get { return this.dispositionType == DISPOSITION_TYPE_INLINE; }
        }

        public bool IsAttachment
        {
            get { return this.dispositionType == DISPOSITION_TYPE_ATTACHMENT; }
        }

        public bool IsForm_Date
        {
            get { return this.dispositionType == DISPOSITION_TYPE_FORM_DATE;}
        }

        #endregion

        /// <summary>
        /// Spaces are stripped before quotes, so ' "a b" ' becomes 'a b' with the inner space kept.
        /// Quotes play no part in the scan, so a ';' inside a quoted value still ends that value.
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
            // 76 is only the starting capacity; the builder grows as needed.
            return new StringBuilder(76);
        }

        public static MIMEContentDisposition CreateFromHeaderField(string iHeaderField)
        {
            MIMEContentDisposition contentDisposition = new MIMEContentDisposition();
            StringReader reader = new StringReader(iHeaderField);

            EParserStates parserState = EParserStates.ParsingDispositionType;
            int readChar;
            string parameterName = null;
            StringBuilder builder = new StringBuilder(76);
            do
            {
                readChar = reader.Read();
                char character = (char)readChar;

                switch (parserState)
                {
                    case EParserStates.ParsingDispositionType:
                        if (contentDisposition != null)
                        {
                            if (readChar == -1 || character == ';')
                            {
                                // A header with no ';', such as 'inline', reaches this branch at
                                // end of input, sets the type and leaves the loop with no
                                // parameters.
                                contentDisposition.DispositionType = builder.ToString();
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
                        // End of input in this state, even with an empty name right after ';',
                        // discards the whole result.
                        if (readChar == -1)
                        {
                            contentDisposition = null;
                        }
                        else if (contentDisposition == null)
                        {
                            contentDisposition = null;
                            break;
                        }

                        else if (character == '=')
                        {
                            // The name keeps any surrounding spaces here; AddParameter trims and
                            // lower-cases it.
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
                        if (contentDisposition != null)
                        {
                            if (readChar == -1 || character == ';')
                            {
                                // A value whose name is empty, as in 'inline;=x', is dropped
                                // without failing the parse.
                                if (string.IsNullOrEmpty(parameterName) == false)
                                {
                                    string parameterValue = builder.ToString();
                                    contentDisposition.AddParameter(parameterName, parameterValue);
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
            return contentDisposition;
        }

    }
}
