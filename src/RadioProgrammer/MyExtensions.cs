namespace RadioProgrammer
{
    /// <summary>
    /// String helpers for the module's replies.
    /// </summary>
    static class MyExtensions
    {
        /// <summary>
        /// Returns the part of text after the first occurrence of marker, so "Mac Addr=00:06:66:6D:50:B7"
        /// with "=" gives "00:06:66:6D:50:B7"; an empty string when marker is not in text.
        /// </summary>
        public static string FetchStringAfter(this string text, string marker)
        {
            int idx = text.IndexOf(marker, System.StringComparison.Ordinal);
            if (idx == -1)
                return "";
            return text.Substring(idx + marker.Length);
        }
    }
}
