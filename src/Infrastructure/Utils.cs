using System;
using System.Linq;

namespace Valvavan.Infrastructure
{
    public static class Utils
    {
        static readonly char[] ListSeparators = { ',', '\n', '\r' };

        /// <summary>
        /// Items of an apps or URL list, trimmed, without empty ones; null for a null list.
        /// </summary>
        public static string[] SplitAppsToLines(string list)
        {
            return list?.Split(ListSeparators, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        }

        /// <summary>
        /// The list as stored on the key: comma-separated items without the protocol part and
        /// without a trailing slash. "https://Mail.example.com/, app" gives "Mail.example.com,app".
        /// </summary>
        public static string NormalizeUrlList(string list)
        {
            if (list == null)
                return null;

            var items = SplitAppsToLines(list)
                .Select(StripProtocol)
                .Select(x => x.TrimEnd('/'))
                .Where(x => x.Length > 0);

            return string.Join(",", items);
        }

        internal static string StripProtocol(string url)
        {
            int p = url.IndexOf("://", StringComparison.Ordinal);
            return p >= 0 ? url.Substring(p + 3) : url;
        }
    }
}
