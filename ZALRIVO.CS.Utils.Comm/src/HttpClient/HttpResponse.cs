/*
 * Parses an HTTP response that arrives in pieces of any size, keeping bytes it has not yet
 * consumed in a buffer between calls to ProcessData. A state machine moves from the status line
 * through the headers to the body and ends in Done or Error. The body can be limited by
 * Content-Length, read until the connection closes, or chunked and followed by footers. Every
 * state change goes through the State setter, which raises StateChanged. Public entry points lock
 * syncRoot, and the private parsing helpers assume the caller already holds it. HandleEndOfData
 * decides whether a closed connection completes the response or makes it an error.
 */
using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;

namespace ZALRIVO.CS.Utils.Comm.HttpClient
{
    public class HttpResponse : IHttpResponse
    {
        /// <summary>
        /// Lock shared by ProcessData, HandleEndOfData and the option setters; the private helpers,
        /// including HandleErrorUnLocked, take no lock of their own and rely on it being held.
        /// </summary>
        private readonly Object syncRoot = new Object();

        /// <summary>
        /// Raised synchronously from the State setter, so handlers run inside the lock while
        /// parsing is paused, including on the switch to Error.
        /// </summary>
        public event ResponseStateChangedHandler StateChanged;

        /// <summary>
        /// Encoding.Default is the system ANSI code page; it is used only to turn status, header,
        /// footer and chunk-size lines into strings, never for body bytes.
        /// </summary>
        private readonly Encoding encoding = Encoding.Default;

        private ResponseState state;
        private Version version;
        private string statusCode;
        private string reason;
        private readonly WebHeaderCollection headers;
        private readonly WebHeaderCollection footers;
        /// <summary>
        /// Name of the most recent header or footer field, used to append folded continuation lines
        /// to the right entry; reset to null before footers are parsed.
        /// </summary>
        private string lastHeaderFooterName;

        private bool chunked;
        private ChunkState chunkState;
        /// <summary>
        /// Bytes of the current chunk still to be copied into the body; this count survives across
        /// ProcessData calls when a chunk is split over several reads.
        /// </summary>
        private int chunkDataToRead;

        /// <summary>
        /// A value of -1 means no Content-Length was seen, so the body ends only when the
        /// connection closes; a chunked response sets it to 0.
        /// </summary>
        private int contentLength;
        private readonly BodyData bodyData;

        /// <summary>
        /// Index in dataBuffer of the first byte not yet parsed; bytes before it are dropped at the
        /// next merge.
        /// </summary>
        private int nextByteToRead;
        /// <summary>
        /// Null before the first data arrives and again after an error.
        /// </summary>
        private byte[] dataBuffer;
        private Exception error;

        private bool allowStatusLineOnlyResponse;
        private bool isResponseToHeadRequest;

        /// <summary>
        /// Initializes a new instance of the HttpResponse class.
        /// </summary>
        public HttpResponse()
        {
            headers = new WebHeaderCollection();
            footers = new WebHeaderCollection();
            state = ResponseState.ReceivingStatusLine;
            chunkState = ChunkState.SizeLine;
            bodyData = new BodyData();
            // -1 marks that no Content-Length has been parsed yet; HandleEndOfData and GetBody
            // depend on this marker.
            contentLength = -1;
        }

        /// <summary>
        /// The current response state which determines - among other things - methods allowed to be called.
        /// </summary>
        public ResponseState State
        {
            get { return state; }
            // Private, so every transition, including Error, notifies subscribers.
            private set
            {
                state = value;

                if (StateChanged != null)
                {
                    StateChanged(this, state);
                }
            }
        }

        /// <summary>
        /// The HTTP version in the response. Valid once the HTTP status line has been received as determined by <see cref="State"/>.
        /// </summary>
        public Version Version
        {
            get { return version; }
        }

        /// <summary>
        /// The HTTP statuscode in the response. Valid once the HTTP status line has been received as determined by <see cref="State"/>.
        /// </summary>
        public string StatusCode
        {
            get { return statusCode; }
        }

        /// <summary>
        /// The 'reason' or 'status text' that the server sends back along with the status code. Valid once the HTTP status line has been received as determined by <see cref="State"/>.
        /// </summary>
        public string Reason
        {
            get { return reason; }
        }

        /// <summary>
        /// The headers received in the response. Valid once the headers have been received as determined by <see cref="State"/>.
        /// </summary>
        public WebHeaderCollection Headers
        {
            get { return headers; }
        }

        /// <summary>
        /// The footers received in the response. A footer is like a header but is sent at the end of a message. Only when the body has been completely received (<see cref="State"/>) an empty footer collection means that no footers are present otherwise it is always an empty collection.
        /// </summary>
        public WebHeaderCollection Footers
        {
            get { return footers; }
        }

        public Exception Error
        {
            get { return error; }
        }

        /// <summary>
        /// Only a fully received response can keep the connection open; partial or failed responses
        /// always give false.
        /// </summary>
        public bool KeepAlive
        {
            get
            {
                if (state != ResponseState.Done)
                {
                    return false;
                }

                // HTTP/1.0 is persistent only when the server sends "Connection: Keep-Alive"
                // (case-insensitive); a missing header compares unequal and gives false.
                if (version == HttpVersion.Version10)
                {
                    return
                        string.Compare(headers["Connection"], "Keep-Alive", true, CultureInfo.InvariantCulture) == 0;
                }
                else
                {
                    // HTTP/1.1 is persistent unless "Connection: close" is sent, but a response
                    // with no headers at all, such as one that ended after the status line, is
                    // treated as not persistent.
                    return headers.Count != 0 ? string.Compare(headers["Connection"], "close", true, CultureInfo.InvariantCulture) != 0 : false;
                }
            }
        }

        /// <summary>
        /// Delegates to BodyData without taking syncRoot.
        /// </summary>
        public Stream GetNewBodyStream()
        {
            return bodyData.GetStream();
        }

        /// <summary>
        /// When true, a connection closed directly after the status line produces Done instead of
        /// an error; see HandleEndOfData.
        /// </summary>
        public bool AllowStatusLineOnlyResponse
        {
            get
            {
                return allowStatusLineOnlyResponse;
            }
            set
            {
                lock (syncRoot)
                {
                    AssurePropertyChangeAllowed();
                    allowStatusLineOnlyResponse = value;
                }
            }
        }

        /// <summary>
        /// Throws once the state has left ReceivingStatusLine, that is, after a complete status
        /// line or an error; a partial status line still held in the buffer does not block changes.
        /// </summary>
        private void AssurePropertyChangeAllowed()
        {
            if (state != ResponseState.ReceivingStatusLine)
            {
                throw new InvalidOperationException("Property cannot be changed once data is processed.");
            }
        }

        /// <summary>
        /// When true, parsing stops at the blank line after the headers, ignoring Content-Length
        /// and chunking, because such a response has no body.
        /// </summary>
        public bool IsResponseToHeadRequest
        {
            get
            {
                return isResponseToHeadRequest;
            }
            set
            {
                lock (syncRoot)
                {
                    // Setting the value it already has returns early, so it succeeds even after
                    // parsing has started.
                    if (value == isResponseToHeadRequest)
                    {
                        return;
                    }

                    AssurePropertyChangeAllowed();
                    isResponseToHeadRequest = value;
                }
            }
        }

        /// <summary>
        /// All data has been provided by HTTP client so move internal state to finished state.
        /// </summary>
        public void HandleEndOfData(string why)
        {
            lock (syncRoot)
            {
                // Set before any state check, so the body is marked complete whether the response
                // ends as Done or as Error.
                bodyData.IsBodyComplete = true;
                // A response that already finished ignores a later close.
                if (state == ResponseState.Done)
                {
                    return;
                }

                //The other side is free to close the connection on any packet boundary. 
                //If we already have the statusline - that is a complete response.
                if (state == ResponseState.ReceivedStatusLine && allowStatusLineOnlyResponse)
                {
                    State = ResponseState.Done;
                    return;
                }

                //Protocol does not define end of message other than connection closed.
                //So if Content-Length is not present, a closed connection means end of message.
                if (state == ResponseState.ReceivingBody && contentLength == -1)
                {
                    State = ResponseState.Done;
                    return;
                }

                string errorMsg;
                if (string.IsNullOrEmpty(why))
                {
                    errorMsg = "Received no or incomplete HTTP response.";
                }
                else
                {
                    errorMsg = "Received no or incomplete HTTP response (" + why + ").";
                }

                // Adds where the stream stopped, for example " [State: ReceivingBody/ChunkData]".
                // Every other unfinished state, such as missing headers, a short Content-Length
                // body or an unfinished chunk, ends here as an error.
                errorMsg += " [State: " + state + "/" + chunkState + "]";
                //Was incomplete. End of data is an error.
                HandleErrorUnLocked(new ProtocolViolationException(errorMsg));
            }
        }

        /// <summary>
        /// New data from HTTP client. Parse it and determine if the message is finished or not.
        /// </summary>
        /// <param name="newData">newly read bytes</param>
        /// <param name="count">number of bytes read</param>
        public void ProcessData(byte[] newData, int count)
        {
            // A count of zero or less is ignored completely, without taking the lock.
            if (count > 0)
            {
                lock (syncRoot)
                {
                    // Copying into a buffer owned by this object lets the caller reuse newData
                    // once the call returns.
                    MergeLeftOverWithNewData(newData, count);
                    ProcessData();
                }
            }
        }

        /// <summary>
        /// Appends the new data to the not yet processed data of the buffer.
        /// </summary>
        /// <param name="newData">newly read bytes</param>
        /// <param name="count">number of bytes read</param>
        private void MergeLeftOverWithNewData(byte[] newData, int count)
        {
            // Example: 10 buffered bytes with nextByteToRead at 7, plus 5 new bytes, give an
            // 8-byte buffer whose first 3 bytes are the old leftovers.
            if (dataBuffer != null)
            {
                int leftOver = dataBuffer.Length - nextByteToRead;
                byte[] merged = new byte[leftOver + count];
                Array.Copy(dataBuffer, nextByteToRead, merged, 0, leftOver);
                Array.Copy(newData, 0, merged, leftOver, count);
                dataBuffer = merged;
            }
            else
            {
                // Only the first count bytes of newData are taken.
                dataBuffer = new byte[count];
                Array.Copy(newData, dataBuffer, count);
            }

            // The merged buffer starts with unconsumed bytes, so reading restarts at index 0.
            nextByteToRead = 0;
        }

        /// <summary>
        /// Performs state dependent actions with new data.
        /// </summary>
        private void ProcessData()
        {
            // These are separate if statements rather than else-if, so one call can move from the
            // status line through the headers into the body when the bytes are there. A parser
            // that needs more data returns without changing state.
            if (state == ResponseState.ReceivingStatusLine)
            {
                ParseStatusLine();
            }

            // ReceivedStatusLine is included so header parsing can start in the same call that
            // finished the status line.
            if (state == ResponseState.ReceivingHeader || state == ResponseState.ReceivedStatusLine)
            {
                ParseHeaderOrFooter();
            }

            if (state == ResponseState.ReceivingBody)
            {
                GetBody();
            }

            // Checked after the body because ParseChunkBody switches to ReceivingFooter when it
            // reads the zero-size chunk, and the footers may already be buffered.
            if (state == ResponseState.ReceivingFooter)
            {
                ParseHeaderOrFooter();
            }
        }

        /// <summary>
        /// Reads and parses the status line (first line in HTTP response) from the received data.
        /// </summary>
        private void ParseStatusLine()
        {
            // A null result means no complete line has arrived yet; the bytes stay buffered for
            // the next call.
            string line = GetLine();
            if (line == null)
            {
                return;
            }

            // The shortest accepted line is "HTTP/1.1 200 ", which is 13 characters, so the space
            // after the code is required even when the reason is empty.
            if (line.Length < 13)
            {
                HandleErrorUnLocked(new ProtocolViolationException("Invalid status line."));
                return;
            }

            int idx = line.IndexOf(' ');
            // Rejects a line with no space, or one that starts with a space.
            if (idx <= 0)
            {
                HandleErrorUnLocked(new ProtocolViolationException("Invalid status line."));
                return;
            }

            string httpVersion = line.Substring(0, idx);

            Version version;

            // Only the exact strings HTTP/1.0 and HTTP/1.1 are accepted.
            if (httpVersion == "HTTP/1.0")
            {
                version = HttpVersion.Version10;
            }
            else if (httpVersion == "HTTP/1.1")
            {
                version = HttpVersion.Version11;
            }
            else
            {
                HandleErrorUnLocked(new ProtocolViolationException("Unsupported version: " + httpVersion));
                return;
            }

            line = line.Substring(idx + 1);

            idx = line.IndexOf(' ');
            // After the version is removed, the code must end at index 3. For example, "200 OK"
            // gives statusCode "200" and reason "OK". The characters of the code are not checked
            // to be digits.
            if (idx != 3)
            {
                // Status codes have 3 digits (100, 200, 404 etc.)
                HandleErrorUnLocked(new ProtocolViolationException("Invalid status line. Status code invalid."));
                return;
            }

            // Fields are assigned only after every check passes, so an invalid line leaves
            // Version, StatusCode and Reason unset.
            this.version = version;
            this.statusCode = line.Substring(0, idx);

            this.reason = line.Substring(idx + 1);
            this.State = ResponseState.ReceivedStatusLine;
        }

        /// <summary>
        /// Parses header or footer, based on <see cref="State"/>.
        /// </summary>
        private void ParseHeaderOrFooter()
        {
            // Handles one line per pass until no complete line is buffered, a blank line ends the
            // section, or an error occurs.
            while (true)
            {
                // Read a line
                string line = GetLine();

                if (line == null)
                {
                    return;
                }

                // Check if we're waiting for the first header line and switch to receiving header
                if (state == ResponseState.ReceivedStatusLine)
                {
                    // The switch happens only once a complete line is available, so
                    // ReceivedStatusLine stays visible to HandleEndOfData when nothing has arrived
                    // after the status line.
                    this.State = ResponseState.ReceivingHeader;
                }

                if (line == string.Empty)
                {
                    // A blank line in the footer section ends the whole message.
                    if (state == ResponseState.ReceivingFooter)
                    {
                        bodyData.IsBodyComplete = true;
                        this.State = ResponseState.Done;
                    }
                    else
                    {
                        // We're at the end of the headers
                        if (!GetContentLengthFromHeader())
                        {
                            return;
                        }

                        // The !chunked test is needed because chunking sets contentLength to 0.
                        // For example, "Content-Length: 0" finishes immediately, while no
                        // Content-Length leaves contentLength at -1 and reads until the connection
                        // closes.
                        if ((contentLength == 0 && !chunked) || isResponseToHeadRequest ||
                            statusCode == "204" || statusCode == "304" || statusCode[0] == '1')
                        {
                            // We're done
                            bodyData.IsBodyComplete = true;
                            this.State = ResponseState.Done;
                        }
                        else
                        {
                            // Start receiving the body
                            this.State = ResponseState.ReceivingBody;
                        }
                    }

                    // Returns even if more lines are buffered, so ProcessData can pass the
                    // remaining bytes to the body or footer parser.
                    return;
                }
                else
                {
                    // A line starting with a space is always a continuation and is an error
                    // without a previous name; a tab counts as a continuation only when a previous
                    // name exists, otherwise it goes through the colon check as a new field.
                    if ((line[0] == ' ') || (line[0] == '\t' && lastHeaderFooterName != null))
                    {
                        // Header line continuation (uses 'lastHeaderFooterName')
                        if (lastHeaderFooterName == null)
                        {
                            HandleErrorUnLocked(new ProtocolViolationException("Invalid header/footer line. Missing header name."));
                            return;
                        }

                        if (state == ResponseState.ReceivingHeader)
                        {
                            // The continuation is trimmed at the start and joined to the stored
                            // value with a single space.
                            headers[lastHeaderFooterName] = headers[lastHeaderFooterName] + " " + line.TrimStart();
                        }
                        else
                        {
                            footers[lastHeaderFooterName] = footers[lastHeaderFooterName] + " " + line.TrimStart();
                        }
                    }
                    else
                    {
                        // New header field
                        int idx = line.IndexOf(':');
                        // The colon must be present and cannot be the first character, so the name
                        // is never empty.
                        if (idx <= 0)
                        {
                            HandleErrorUnLocked(new ProtocolViolationException("Invalid header/footer line. Missing colon."));
                            return;
                        }

                        // The name is everything before the first colon, and the value is
                        // everything after it, so later colons stay in the value.
                        lastHeaderFooterName = line.Substring(0, idx);
                        string value = line.Substring(idx + 1);

                        // Add header or footer to the collection
                        try
                        {
                            if (state == ResponseState.ReceivingHeader)
                            {
                                // The indexer replaces any earlier entry, so a repeated field name
                                // keeps only its last value.
                                headers[lastHeaderFooterName] = value;
                            }
                            else
                            {
                                footers[lastHeaderFooterName] = value;
                            }
                        }
                        catch (ArgumentException)
                        {
                            HandleErrorUnLocked(new ProtocolViolationException("Invalid header/footer line."));
                            return;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Reads the content of the body.
        /// </summary>
        private void GetBody()
        {
            if (chunked)
            {
                ParseChunkBody();
                return;
            }

            // Every buffered byte from nextByteToRead onward belongs to the body in both
            // non-chunked modes.
            int available = dataBuffer.Length - nextByteToRead;
            if (contentLength == -1)
            {
                bodyData.Append(dataBuffer, nextByteToRead, available);
            }
            else
            {
                // Example: with Content-Length 100, 90 bytes held and 25 available, remain is 10;
                // those 10 bytes are appended and the extra 15 cause an error.
                int remain = (int)(contentLength - bodyData.Length);
                bodyData.Append(dataBuffer, nextByteToRead, Math.Min(available, remain));
                if (remain < available)
                {
                    HandleErrorUnLocked(new ProtocolViolationException("Server sent too much body content."));
                    return;
                }

                // The response completes on the exact byte count, not on connection close.
                if (contentLength == bodyData.Length)
                {
                    bodyData.IsBodyComplete = true;

                    // have received all
                    this.State = ResponseState.Done;
                }
            }

            // Everything buffered has been consumed, so the next merge starts with no leftovers.
            nextByteToRead = dataBuffer.Length;
        }

        /// <summary>
        /// In chunked mode, body data is preceded by its length on a separate line. Meaning we need to parse that.
        /// </summary>
        private void ParseChunkBody()
        {
            // Driven by chunkState, which persists between calls. Each state returns when it needs
            // bytes that have not arrived, and the loop resumes at the same point on the next
            // call.
            while (true)
            {
                switch (chunkState)
                {
                    // Reached after the zero-size chunk. The body is complete, and ProcessData
                    // parses the footers next; clearing the name stops a footer continuation from
                    // attaching to a header.
                    case ChunkState.Footer:
                        lastHeaderFooterName = null;
                        bodyData.IsBodyComplete = true;
                        this.State = ResponseState.ReceivingFooter;
                        return;

                    case ChunkState.SizeLine:
                        string line = GetLine();

                        if (line == null)
                        {
                            return;
                        }

                        int idx = line.IndexOf(';');

                        // A chunk extension after ';' is dropped, so "1a;name=v" gives a size of
                        // 0x1a, which is 26 bytes.
                        if (idx > 0)
                        {
                            // Ignore comment
                            line = line.Substring(0, idx);
                        }

                        try
                        {
                            // HexNumber allows surrounding whitespace but no "0x" prefix. An empty
                            // line, bad digits or a value beyond Int32 throws and becomes an
                            // error, and a size of 0 starts the footer section.
                            chunkDataToRead = int.Parse(line, NumberStyles.HexNumber);
                            if (chunkDataToRead < 0)
                            {
                                HandleErrorUnLocked(new ProtocolViolationException("Invalid chunk length."));
                                return;
                            }
                            chunkState = chunkDataToRead == 0 ? ChunkState.Footer : ChunkState.ChunkData;
                        }
                        catch
                        {
                            HandleErrorUnLocked(new ProtocolViolationException("Invalid chunk length."));
                            return;
                        }

                        break;

                    case ChunkState.ChunkData:
                        // Copies as much of the current chunk as is buffered; if the chunk is not
                        // finished, it keeps the remaining count and waits for more data.
                        int available = dataBuffer.Length - nextByteToRead;
                        int toRead = Math.Min(available, chunkDataToRead);
                        bodyData.Append(dataBuffer, nextByteToRead, toRead);
                        chunkDataToRead -= toRead;
                        nextByteToRead += toRead;

                        if (chunkDataToRead <= 0)
                        {
                            chunkState = ChunkState.EndOfDataLine;
                        }
                        else
                        {
                            return;
                        }

                        continue;

                    // The line ending after the chunk data must be empty; any bytes before it mean
                    // the chunk was longer than its declared size.
                    case ChunkState.EndOfDataLine:
                        string line2 = GetLine();

                        if (line2 == null)
                        {
                            return;
                        }

                        if (line2.Length > 0)
                        {
                            HandleErrorUnLocked(new ProtocolViolationException("Too much data in chunk."));
                            return;
                        }

                        chunkState = ChunkState.SizeLine;
                        continue;
                }
            }
        }

        /// <summary>
        /// Parse the Content-Length header
        /// </summary>
        /// <returns>false if parsing fails</returns>
        private bool GetContentLengthFromHeader()
        {
            string contentLengthStr = headers["Content-Length"];

            // parse the Content-Length
            if (!string.IsNullOrEmpty(contentLengthStr))
            {
                // int.Parse fails on text that is not numeric or is larger than Int32.MaxValue,
                // and either case becomes an Error state.
                try
                {
                    contentLength = int.Parse(contentLengthStr);
                    if (contentLength < 0)
                    {
                        HandleErrorUnLocked(new ProtocolViolationException("Content-Length negative."));
                        return false;
                    }
                }
                catch
                {
                    HandleErrorUnLocked(new ProtocolViolationException("Content-Length header invalid."));
                    return false;
                }
            }

            // parse the transfer encoding type because we need it in handling the connection
            string transferEncodingStr = headers["Transfer-Encoding"];
            // Matches "chunked" case-insensitively anywhere in the header; chunking then takes
            // priority over any Content-Length by resetting it to 0.
            if (transferEncodingStr != null && transferEncodingStr.ToLower(CultureInfo.InvariantCulture).IndexOf("chunked") >= 0)
            {
                contentLength = 0;
                chunked = true;
                RemoveChunkedFromTransferEncoding(transferEncodingStr);
            }

            return true;
        }

        /// <summary>
        /// <see cref="chunked"/> field is already set. "chunked" is removed from the parts of the "Transfer-Encoding" header; the header is removed if no part remains.
        /// </summary>
        private void RemoveChunkedFromTransferEncoding(string encStr)
        {
            bool first = true;
            string newEncoding = null;

            // Splits on ',' and keeps every trimmed part except "chunked" (any case), joined with ", ". For
            // example, "gzip, chunked" becomes "gzip", and "chunked" alone removes the header.
            string[] parts = encStr.Split(',');
            foreach (string part in parts)
            {
                string trimmedPart = part.Trim();

                if (string.Compare(trimmedPart, "chunked", true, CultureInfo.InvariantCulture) == 0)
                {
                    continue;
                }

                if (first)
                {
                    first = false;
                    newEncoding = trimmedPart;
                }
                else
                {
                    newEncoding += ", " + trimmedPart;
                }
            }

            if (newEncoding == null)
            {
                headers.Remove("Transfer-Encoding");
            }
            else
            {
                headers["Transfer-Encoding"] = newEncoding;
            }
        }

        /// <summary>
        /// Returns a line from the response data that has been received already.
        /// </summary>
        /// <returns>Either the received line or null if no complete line has been received yet.</returns>
        private string GetLine()
        {
            // Searches from nextByteToRead and consumes nothing when no line feed is buffered, so
            // a partial line waits for the next merge.
            int start = nextByteToRead;
            int limit = dataBuffer.Length;

            int idxLF = FindChar(start, limit, '\n');
            if (idxLF == -1)
            {
                return null;
            }

            int nextLine = idxLF + 1;

            // Strips a CR before the LF, so both CRLF and a bare LF end a line. The idxLF > start
            // test stops the check from reading before the line when the line is empty. Example:
            // "OK\r\n" at index 0 returns "OK" and moves nextByteToRead to 4.
            if (idxLF > start && dataBuffer[idxLF - 1] == '\r')
            {
                idxLF--;
            }

            string ret = encoding.GetString(dataBuffer, start, idxLF - start);
            nextByteToRead = nextLine;

            return ret;
        }

        /// <summary>
        /// Linear scan of [start, end) comparing each byte to the character; returns -1 when it is
        /// not found.
        /// </summary>
        private int FindChar(int start, int end, char charToFind)
        {
            int ret = -1;

            for (int cnt = start; cnt < end; cnt++)
            {
                if (dataBuffer[cnt] == charToFind)
                {
                    ret = cnt;
                    break;
                }
            }

            return ret;
        }

        /// <summary>
        /// The caller must hold syncRoot. It records only the first exception, drops the buffered
        /// bytes, marks the body complete, and raises StateChanged with Error.
        /// </summary>
        private void HandleErrorUnLocked(Exception exception)
        {
            if (state == ResponseState.Error)
            {
                return; // first error "wins"
            }

            error = exception;
            dataBuffer = null;
            bodyData.IsBodyComplete = true;
            this.State = ResponseState.Error;
        }
    }
}
