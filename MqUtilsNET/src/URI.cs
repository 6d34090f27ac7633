using System;

namespace MqUtilsNET
{
    /// <summary>
    /// Parts of addresses, and addresses put together.
    /// </summary>
    public static class URI
    {
        public enum URLPartEnum
        {
            Host
        }

        /// <summary>
        /// The part of the address, "" when the text is no absolute address.
        /// </summary>
        public static string GetPart(string url, URLPartEnum part)
        {
            if (!Uri.TryCreate(url ?? "", UriKind.Absolute, out Uri uri))
            {
                return "";
            }
            switch (part)
            {
                case URLPartEnum.Host:
                    return uri.Host;
            }
            return "";
        }

        /// <summary>
        /// The first label of a host with three or more ("acme" of acme.example.org); "" for a shorter
        /// host or an IP address.
        /// </summary>
        public static string GetSubDomain(string host)
        {
            string[] labels = (host ?? "").Split('.');
            return labels.Length < 3 || System.Net.IPAddress.TryParse(host, out _) ? "" : labels[0];
        }

        /// <summary>
        /// The two parts joined by one slash: Combine("https://host/connect/", "/MSAuth") gives
        /// https://host/connect/MSAuth.
        /// </summary>
        public static string Combine(string baseUrl, string relative)
        {
            if (string.IsNullOrEmpty(baseUrl))
            {
                return relative ?? "";
            }
            if (string.IsNullOrEmpty(relative))
            {
                return baseUrl;
            }
            return baseUrl.TrimEnd('/') + "/" + relative.TrimStart('/');
        }
    }
}
