/*
 * Stands in for the MiniHttpd library's ContentTypes: the MIME type of a file extension, from a
 * fixed table (no registry lookup).
 */
using System;
using System.Collections.Generic;

namespace MiniHttpd
{
	public static class ContentTypes
	{
		private static readonly Dictionary<string, string> types = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
		{
			{ ".html", "text/html" }, { ".htm", "text/html" }, { ".txt", "text/plain" }, { ".log", "text/plain" },
			{ ".css", "text/css" }, { ".js", "application/javascript" }, { ".json", "application/json" },
			{ ".xml", "text/xml" }, { ".csv", "text/csv" },
			{ ".png", "image/png" }, { ".gif", "image/gif" }, { ".jpg", "image/jpeg" }, { ".jpeg", "image/jpeg" },
			{ ".ico", "image/x-icon" }, { ".svg", "image/svg+xml" }, { ".bmp", "image/bmp" },
			{ ".pdf", "application/pdf" }, { ".zip", "application/zip" }, { ".gz", "application/gzip" },
		};

		/// <summary>The MIME type for an extension such as ".html" (with or without the dot).</summary>
		public static string GetExtensionType(string extension)
		{
			string type;
			if (extension == null)
				return "application/octet-stream";
			if (!extension.StartsWith("."))
				extension = "." + extension;
			return types.TryGetValue(extension, out type) ? type : "application/octet-stream";
		}
	}
}
