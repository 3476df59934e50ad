/*
 * Low-level readers used by the MIME classes, each needing one character of lookahead through
 * PeekChar. ParseLine reads one header line, accepting CR, LF, CRLF or LFCR as the line end and
 * joining folded continuation lines into one line. ReadUntilBoundary copies bytes into a
 * MemoryStream until it meets '\r\n--boundary' or '--boundary', then consumes the rest of that
 * delimiter line and counts its dashes to report a closing delimiter.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace ZALRIVO.CS.WebFTPServer
{
    public class MIMEParser
    {
        #region parsing stuff

        private enum ELineParseState
        {
            parse,
            overreadLWSP
        }

        private enum EReadUntilState
        {
            copying,
            compareing,
            finishing
        }

        #endregion

        #region internal helper functions

        /// <summary>
        /// Peeks without consuming; 9 is tab and 32 is space, the characters that mark a folded
        /// continuation line.
        /// </summary>
        static private bool CheckLWS(BinaryReader iBodyData)
        {
            int peekChar = iBodyData.PeekChar();
            return peekChar == 9 || peekChar == 32;
        }

        static private bool CheckEOF(BinaryReader iBinaryReader)
        {
            return iBinaryReader.BaseStream.Length == iBinaryReader.BaseStream.Position;
        }
        #endregion

        /// <summary>
        /// Example: 'Subject: a\r\n b\r\n' becomes 'Subject: a b', because the line break is
        /// followed by a space. An empty line returns an empty string, which ParserHeaders takes as
        /// the end of the headers; end of input returns whatever was collected.
        /// </summary>
        public static string ParseLine(BinaryReader iBodyData)
        {
            ELineParseState state = ELineParseState.parse;
            bool lineIsParsed = false;
            int readChar;

            StringBuilder builder = new StringBuilder();
            do
            {
                readChar = iBodyData.Read();
                char character = (char)readChar;

                switch (state)
                {
                    case ELineParseState.parse:
                        {
                            switch (readChar)
                            {
                                case -1: break;
                                // The paired CR is consumed so that LFCR counts as one line end
                                // instead of leaving an empty line behind.
                                case 10: if (iBodyData.PeekChar() == 13) { iBodyData.Read(); }
                                    if (builder.Length > 0 && CheckLWS(iBodyData)) // white space after a non-empty line continues it
                                    {
                                        builder.Append(' ');
                                        // The line break becomes one space, and the following run
                                        // of tabs and spaces is skipped in the overreadLWSP state.
                                        state = ELineParseState.overreadLWSP;
                                        break;
                                    }
                                    lineIsParsed = true;
                                    break;

                                case 13:
                                    if (iBodyData.PeekChar() == 10) { iBodyData.Read(); }
                                    if (builder.Length > 0 && CheckLWS(iBodyData)) // white space after a non-empty line continues it
                                    {
                                        builder.Append(' ');
                                        state = ELineParseState.overreadLWSP;
                                        break;
                                    }
                                    lineIsParsed = true;
                                    break;
                                default: builder.Append(character);
                                    break;
                            }
                        }
                        break;
                    case ELineParseState.overreadLWSP:
                        if (readChar == -1) { break; }
                        else if (readChar == 9 || readChar == 32)
                        {
                            // Switching back happens just before the first non-blank character, so
                            // that character is read in the parse state and appended.
                            if (CheckLWS(iBodyData) == false)
                            {
                                state = ELineParseState.parse;
                                break;
                            }
                        }
                        else
                        {
                            throw new Exception("MIMEEntity.ParseLine, parser failed");
                        }
                        break;

                }
            } while (readChar != -1 && lineIsParsed == false);

            return builder.ToString();
        }

        /// <summary>
        /// Returns the bytes before the next delimiter, or null if input ends before a delimiter
        /// line is complete; oIsLast is true when the delimiter carries exactly two trailing
        /// dashes.
        /// </summary>
        public static MemoryStream ReadUntilBoundary(string iBoundary, BinaryReader iBinaryReader, out bool oIsLast)
        {
            MemoryStream retStream = new MemoryStream();
            // When the CRLF form matches, the line break before a delimiter is left out of the
            // returned part.
            string compareString2nd = "\r\n--" + iBoundary;
            string compareString1st = "--" + iBoundary;
            string compareString = null;
            bool isSecond = true;

            bool endLineIsRead = false;
            int readChar;

            int charCounter = 0;
            int foundDashCounter = 0;

            // Holds bytes that may begin a delimiter; they are written out only if the match fails
            // and are dropped once it succeeds.
            List<byte> buffer = new List<byte>();

            EReadUntilState readUntilState = EReadUntilState.copying;
            do
            {
                readChar = iBinaryReader.Read();
                int testChar = iBinaryReader.PeekChar();
                char character = (char) readChar;
                switch (readUntilState)
                {
                    case EReadUntilState.copying:
                        {
                            // A '\r' starts a match against the CRLF form and a '-' against the
                            // plain form, so a match can start at any position in the data.
                            if (character == compareString2nd[charCounter])
                            {
                                buffer.Add((byte)readChar);
                                charCounter = charCounter + 1;
                                readUntilState = EReadUntilState.compareing;
                                compareString = compareString2nd;
                            }
                            else if (isSecond == true && character == compareString1st[charCounter])
                            {
                                buffer.Add((byte) readChar);
                                charCounter = charCounter + 1;
                                readUntilState = EReadUntilState.compareing;
                                compareString = compareString1st;
                            }
                            else
                            {
                                retStream.WriteByte((byte) readChar);
                                break;
                            }
                        }
                        break;
                    case EReadUntilState.compareing:
                        {
                            if (character == compareString[charCounter])
                            {
                                buffer.Add((byte) readChar);
                                charCounter = charCounter + 1;
                                // Once the whole delimiter has matched, every following byte up to
                                // the line end is handled by the finishing state.
                                if (charCounter == compareString.Length)
                                {
                                    readUntilState = EReadUntilState.finishing;
                                }
                            }
                            else
                            {
                                // The partial match turned out to be data, so its bytes are
                                // written in their original order before the current byte is
                                // checked again.
                                byte[] bytes = buffer.ToArray();
                                retStream.Write(bytes, 0, bytes.Length);

                                buffer.Clear();

                                charCounter = 0;
                                readUntilState = EReadUntilState.copying;
                                goto case EReadUntilState.copying; // the byte that ended the match is read as a new one
                            }
                        }
                        break;
                    case EReadUntilState.finishing:
                        {
                            // Tabs and spaces are skipped and dashes counted; the line ends at a
                            // CR or LF not followed by its partner, so CRLF and LFCR both end
                            // after their second byte. Any other byte, end of input (-1) included,
                            // throws, so the delimiter line must end with CR or LF.
                            switch (readChar)
                            {
                                case 9: break;
                                case 32: break;
                                case 13:
                                    if (iBinaryReader.PeekChar() != 10)
                                    {
                                        endLineIsRead = true;
                                    }
                                    break;
                                case 10:
                                    if (iBinaryReader.PeekChar() != 13)
                                    {
                                        endLineIsRead = true;
                                    }
                                    break;
                                case 45:
                                    foundDashCounter++;
                                    break;
                                default:
                                    throw new Exception("MIMEParser.ReadUntilBoundary, parser failed");
                            }
                            break;
                        }

                }

            } while (endLineIsRead == false && readChar != -1);

            retStream.Flush();
            // Rewinds so the caller reads the part from its first byte.
            retStream.Seek(0, SeekOrigin.Begin);

            // Example: '--xyz--\r\n' counts two dashes and marks the closing delimiter;
            // '--xyz\r\n' counts none.
            oIsLast = foundDashCounter == 2;
            if (endLineIsRead == false)
            {
                return null;
            }
            
            return retStream;
        }
    }
}
