namespace ElriVex.Common
{
    internal static class Mime
    {
        /// <summary>
        /// The MIME type of an extension such as ".pdf".
        /// </summary>
        public static string Type(string extension)
        {
            return System.Web.MimeMapping.GetMimeMapping(fileName: extension);
        }
    }
}
