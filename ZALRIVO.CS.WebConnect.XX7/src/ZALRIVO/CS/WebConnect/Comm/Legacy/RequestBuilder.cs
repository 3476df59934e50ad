using System;
using System.IO;
using System.Text;
using ZALRIVO.CS.Core.Interfaces.WebServer;

namespace ZALRIVO.CS.WebConnect.Comm.Legacy
{
	[Flags]
	public enum RequestFeatures
	{
		// the path loses its first segment, "/<station name>", by which WebConnect routes the request to the station
		RemovePortalCode = 1,
		// the request line names path and query only, without the scheme, host and port in front of them
		RemovePrefix = 2,
		// the lines of the request head end in LF instead of CR LF
		ReplaceCrLf = 4,
	}

	// Builds the bytes of the HTTP request that goes on to a PCD's web server from the request WebConnect received.
	public static class RequestBuilder
	{
		public static byte[] BuildRequest (IHttpRequest request, RequestFeatures features, string stationName)
		{
			string path = request.Uri.AbsolutePath;
			if ((features & RequestFeatures.RemovePortalCode) != 0) {
				int end = path.IndexOf ('/', 1);
				if (end < 0)
					end = path.Length;
				if (string.Equals (Uri.UnescapeDataString (path.Substring (1, end - 1)), stationName, StringComparison.OrdinalIgnoreCase))
					path = end < path.Length ? path.Substring (end) : "/";
			}
			string target = path + request.Uri.Query;
			if ((features & RequestFeatures.RemovePrefix) == 0)
				target = request.Uri.GetLeftPart (UriPartial.Authority) + target;

			string eol = (features & RequestFeatures.ReplaceCrLf) != 0 ? "\n" : "\r\n";
			StringBuilder head = new StringBuilder ();
			head.Append (request.Method).Append (' ').Append (target).Append (" HTTP/").Append (request.HttpVersion).Append (eol);
			foreach (string name in request.Headers.AllKeys) {
				foreach (string value in request.Headers.GetValues (name))
					head.Append (name).Append (": ").Append (value).Append (eol);
			}
			head.Append (eol);

			MemoryStream result = new MemoryStream ();
			byte[] headBytes = Encoding.GetEncoding (28591).GetBytes (head.ToString ());
			result.Write (headBytes, 0, headBytes.Length);
			if (request.PostData != null)
				request.PostData.CopyTo (result);
			return result.ToArray ();
		}
	}
}
