using System.Collections.Generic;
using System.IO;
using System.Text;
using Xunit;
using ZALRIVO.CS.Utils.Comm.HttpClient;

namespace ZALRIVO.Tests.UtilsComm
{
    public class HttpResponseTests
    {
        // Feeds the response in pieces of the given size, as a socket might deliver it.
        static HttpResponse Feed(string raw, int piece, List<ResponseState> states)
        {
            HttpResponse response = new HttpResponse();
            response.StateChanged += (sender, state) => states.Add(state);
            byte[] all = Encoding.ASCII.GetBytes(raw);
            for (int i = 0; i < all.Length; i += piece)
            {
                byte[] part = new byte[piece];
                int n = System.Math.Min(piece, all.Length - i);
                System.Array.Copy(all, i, part, 0, n);
                response.ProcessData(part, n);
            }
            return response;
        }

        static string Body(HttpResponse response)
        {
            return new StreamReader(response.GetNewBodyStream(), Encoding.ASCII).ReadToEnd();
        }

        [Fact]
        public void ChunkedResponseInPieces()
        {
            List<ResponseState> states = new List<ResponseState>();
            HttpResponse r = Feed("HTTP/1.1 200 OK\r\nTransfer-Encoding: chunked\r\n\r\n"
                + "5;x=1\r\nhello\r\nc\r\n, pieces all\r\n0\r\nX-Sum: 17\r\n\r\n", 3, states);

            Assert.Equal(ResponseState.Done, r.State);
            Assert.Equal("hello, pieces all", Body(r));
            Assert.Equal("17", r.Footers["X-Sum"].Trim());
            Assert.Null(r.Headers["Transfer-Encoding"]);
            Assert.Equal(new[] { ResponseState.ReceivedStatusLine, ResponseState.ReceivingHeader, ResponseState.ReceivingBody,
                ResponseState.ReceivingFooter, ResponseState.Done }, states.ToArray());
        }

        [Fact]
        public void ContentLengthResponseInPieces()
        {
            List<ResponseState> states = new List<ResponseState>();
            HttpResponse r = Feed("HTTP/1.0 404 Not Found\r\nContent-Length: 8\r\nConnection: keep-alive\r\n\r\nnot here", 5, states);

            Assert.Equal(ResponseState.Done, r.State);
            Assert.Equal("404", r.StatusCode);
            Assert.Equal("Not Found", r.Reason);
            Assert.Equal("not here", Body(r));
            Assert.True(r.KeepAlive);
        }

        [Fact]
        public void NoContentResponseEndsWithItsHeader()
        {
            HttpResponse r = Feed("HTTP/1.1 204 No Content\r\nConnection: keep-alive\r\n\r\n", 4, new List<ResponseState>());
            Assert.Equal(ResponseState.Done, r.State);
        }
    }
}
