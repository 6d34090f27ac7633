using System.Text.RegularExpressions;

namespace MqUtilsNET
{
    /// <summary>
    /// E-mail addresses as the program keeps them in its texts: "address" or "Display Name &lt;address&gt;",
    /// several separated by ';'.
    /// </summary>
    public static class Email
    {
        private static readonly Regex Named = new Regex(@"^\s*""?(?<display>[^""<]*?)""?\s*<(?<address>[^<>]*)>\s*$");
        private static readonly Regex Address = new Regex(@"^[^@\s<>;,""]+@[^@\s<>;,""]+\.[^@\s<>;,"".]+$");

        /// <summary>
        /// Splits one address text into its display name (empty when it has none) and its address.
        /// </summary>
        public static void Parse(string input, ref string display, ref string address)
        {
            Match named = Named.Match(input ?? "");
            display = named.Success ? named.Groups["display"].Value.Trim() : "";
            address = named.Success ? named.Groups["address"].Value.Trim() : (input ?? "").Trim();
        }

        /// <summary>
        /// Whether the text is one e-mail address (name@domain.tld), alone or with a display name
        /// ("Display Name &lt;address&gt;"), and nothing else.
        /// </summary>
        public static bool IsValidEmailAddressText(string text)
        {
            string display = "", address = "";
            Parse(text, ref display, ref address);
            return Address.IsMatch(address);
        }

        /// <summary>
        /// Whether the address lies in a domain reserved for examples (RFC 2606: example.com, example.net,
        /// example.org and the .example domain), as the addresses of demonstration data do: no mail can
        /// reach it.
        /// </summary>
        public static bool IsDemoEmail(string text)
        {
            string display = "", address = "";
            Parse(text, ref display, ref address);
            string domain = address.Substring(address.LastIndexOf('@') + 1).ToLowerInvariant();
            return address.Contains("@") && (domain == "example" || domain.EndsWith(".example")
                || Regex.IsMatch(domain, @"(^|\.)example\.(com|net|org)$"));
        }
    }
}
