namespace ElriVex.Common
{
    internal static class Utilities
    {
        /// <summary>
        /// The value of the key, or an empty string when the key is absent.
        /// </summary>
        public static string GetValue(
            System.Collections.Generic.IDictionary<string, string> dictionary, string key)
        {
            return dictionary.TryGetValue(key: key, value: out var value) ? value : string.Empty;
        }
    }
}
