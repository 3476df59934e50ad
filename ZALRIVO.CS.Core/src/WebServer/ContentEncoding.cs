namespace ZALRIVO.CS.Core.WebServer
{
    /// <summary>
    /// The Content-Encoding of files stored compressed, by their extension.
    /// </summary>
    public static class ContentEncoding
    {
        /// <summary>
        /// "gzip" for ".gz"/".gzip", "deflate" for ".zz"; null for any other extension.
        /// </summary>
        public static string GetEncodingType(string extension)
        {
            switch ((extension ?? "").ToLowerInvariant())
            {
                case ".gz":
                case ".gzip":
                    return "gzip";
                case ".zz":
                    return "deflate";
                default:
                    return null;
            }
        }
    }
}
