using System;
using Valvavan.Infrastructure;

namespace Valvavan.SDK
{
    /// <summary> The application or web page that asks for an account. </summary>
    public class AppInfo
    {
        public string Description { get; set; }
        public string Domain { get; set; }
        public string ProcessName { get; set; }
        public string Login { get; set; }

        /// <summary>
        /// True when the line names the domain's host or one of its parent domains, whatever the
        /// protocol, port or path: "example.com" matches "https://mail.example.com/inbox".
        /// </summary>
        public bool MatchesDomain(string line)
        {
            string domain = GetHost(Domain);
            string host = GetHost(line);

            if (domain.Length == 0 || host.Length == 0)
                return false;

            return domain.Equals(host, StringComparison.OrdinalIgnoreCase) ||
                domain.EndsWith("." + host, StringComparison.OrdinalIgnoreCase);
        }

        static string GetHost(string url)
        {
            string host = Utils.StripProtocol(url?.Trim() ?? "");
            int end = host.IndexOfAny(new[] { '/', ':', '?' });
            return end >= 0 ? host.Substring(0, end) : host;
        }
    }
}
