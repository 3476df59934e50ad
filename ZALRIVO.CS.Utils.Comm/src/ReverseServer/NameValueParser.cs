/*
 * Parses a name=value block one byte at a time as a small state machine. name is null until a line
 * starts, and value stays null while the name is being read. The first '=' switches to reading the
 * value, and a newline commits the pair. A second consecutive newline sets done, after which Parse
 * throws and GetResult returns the collection.
 */
using System;
using System.Collections.Specialized;
using System.Text;

namespace ZALRIVO.CS.Utils.Comm.ReverseServer {
    /// <summary>
    /// Parses a stream of bytes along defined character sequences.
    /// This is a byte by byte parser, which wants to read a stream of
    /// name - value pairs that are seperated by a defined character.
    /// 
    /// Each name=value line ends with "\n", and an empty line marks the
    /// end of the sequence. A valid name=value sequence would therefore
    /// look like:
    /// 
    /// foo=bar\n
    /// zebra=20445fd0aa\n
    /// homer=fishy\n
    /// \n
    /// 
    /// As the nvc array might get growing this parser could use a lot
    /// of ram. In this case it would be wise to create a new parser instance
    /// for the next sequence.
    /// </summary>
    public class NameValueParser {
        private readonly Encoding encoding;
        private readonly NameValueCollection nvc;
        private bool done;
        private string name;
        private string value;
        /// <summary>
        /// Remembers the previous char so that a blank line, a newline right after a newline, can
        /// be detected.
        /// </summary>
        private char lastChar;

        /// <summary>
        /// Creates a new NameValueParser instance with default settings.
        /// </summary>
        public NameValueParser() {
            this.encoding = System.Text.Encoding.GetEncoding(28591);
            // Names are compared ignoring case, so a later "Foo" overwrites an earlier "foo".
            this.nvc = new NameValueCollection(StringComparer.InvariantCultureIgnoreCase);
            this.done = false;
        }

        /// <summary>
        /// Tests if all data was parsed.
        /// </summary>
        public bool IsParsingComplete {
            get { return done;  }
        }

        public void Parse(byte b) {
            if (done)
                throw new InvalidOperationException("Cannot add new characters once parsing is done.");
            // Each byte is decoded on its own with the encoding chosen in the constructor, and the
            // first resulting char is used.
            char c = encoding.GetChars(new byte[] { b })[0];
            if (c == '\n') {
                // the char alone shows a newline or the last two were newlines
                if (lastChar == '\n')
                    done = true;
                else if (name != null) {
                    if (value == null)
                        throw new ParserException("Incomplete line. Missing '='.");
                    if (!IsNameValid(name))
                        throw new ParserException("Name '" + name + "'consists invalid characters");
                    nvc[name] = value;
                    name = value = null;
                }
            } else if (c == '=' && value == null) {
                if (name == null)
                    throw new ParserException("Name cannot be empty");
                // An empty string marks that the value has begun, so "k=\n" stores an empty value.
                value = String.Empty;
            } else if (value == null) {
                // we are still in name, so add this character
                if (name == null)
                    name = c.ToString();
                else
                    name = name + c;
            } else { // adding to value
                value = value + c;
            }
            lastChar = c;
        }

        private static bool IsNameValid(string name) {
            // Allows only letters, digits, '-' and '_'; the check runs when the line ends, not as
            // each char arrives.
            foreach (char c in name)
                if (!Char.IsLetterOrDigit(c) && c != '-' && c != '_')
                    return false;
            return true;
        }

        public NameValueCollection GetResult() {
            if (!done)
                throw new InvalidOperationException("Result is only available once parsing is done.");
            return nvc;
        }
    }
}
