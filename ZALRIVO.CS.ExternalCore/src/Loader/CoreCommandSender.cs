/*
 * Sends one text command to the core over a new TCP connection and returns its reply. Send
 * connects with retries, writes the request as ASCII followed by the terminator, then reads until
 * the terminator appears, and closes the connection whether it succeeds or throws. The timeout
 * given to the constructor is one budget in milliseconds for the connect retries and the reading
 * together, counted from the start of each call.
 */
using System;
using System.Net.Sockets;
using System.Text;
using System.Threading;


namespace ZALRIVO.CS.ExternalCore.Loader
{
    public class CoreCommandSender
    {
        /// <summary>
        /// Appended to every request and searched for in the reply; the reply is cut just before
        /// its first occurrence.
        /// </summary>
        private const string TERM_STRING = "\n\n"; //double empty line marks end of message

        private string host;
        private int port;
        private int timeout;

        public CoreCommandSender(string host, int port, int timeout)
        {
            this.host = host;
            this.port = port;
            this.timeout = timeout;
        }

        /// <summary>
        /// Example: req "ping" goes out as "ping\n\n", and a reply of "pong\n\n" returns "pong".
        /// Throws when no connection is made or no terminator arrives within the timeout.
        /// </summary>
        public string Send(string req)
        {
            DateTime startSendTime = DateTime.Now;

            TcpClient tcpc = new TcpClient();
            NetworkStream stream = null;

            try
            {
                #region Connect to server
                TimeSpan passed;
                bool connected = false;
                // Tries once even when the timeout is zero or negative, then again every 300 ms
                // until the budget is used up; connect errors are swallowed so only the final
                // failure is reported.
                do
                {
                    try
                    {
                        tcpc.Connect(host, port);
                        connected = true;
                        break;
                    }
                    catch
                    {}

                    Thread.Sleep(300);

                    passed = DateTime.Now - startSendTime;
                }
                while (passed.TotalMilliseconds < timeout);

                if (!connected)
                {
                    throw new Exception("Core not responding, connect failed.");
                }
                #endregion

                stream = tcpc.GetStream();
                // With zero or less, ReadTimeout keeps the stream's default, so a Read can block
                // without limit.
                if (timeout > 0)
                {
                    stream.ReadTimeout = timeout;
                }

                byte[] buf = System.Text.Encoding.ASCII.GetBytes(req + TERM_STRING);
                stream.Write(buf, 0, buf.Length);
                stream.Flush();

                byte[] recvbuf = new byte[1024];
                StringBuilder sb = new StringBuilder();

                bool found = false;
                do
                {
                    int bytesRead = stream.Read(recvbuf, 0, recvbuf.Length);
                    string input = Encoding.ASCII.GetString(recvbuf, 0, bytesRead);

                    sb.Append(input);

                    // Searches all text received so far, so a terminator split across two reads is
                    // still found.
                    if (sb.ToString().IndexOf(TERM_STRING) > -1)
                    {
                        found = true;
                        break;
                    }

                    // The deadline is checked only after a Read returns; a single blocking Read is
                    // bounded by ReadTimeout instead.
                    passed = DateTime.Now - startSendTime;
                }
                while (passed.TotalMilliseconds < timeout);

                if (!found)
                {
                    throw new Exception("Timeout receiving response from core. Got so far: '" +
                        sb.ToString() + "'");
                }

                string msg = sb.ToString();
                return msg.Substring(0, msg.IndexOf(TERM_STRING));
            }
            finally
            {
                // Close errors are ignored so they never replace the result or the exception of
                // the try block.
                if (stream != null)
                {
                    try { stream.Close(); }
                    catch { }
                    stream = null;
                }
                if (tcpc != null)
                {
                    try { tcpc.Close(); }
                    catch { }
                    tcpc = null;
                }
            }
        }
    }
}
