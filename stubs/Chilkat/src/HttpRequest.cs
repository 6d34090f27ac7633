// Stand-in for Chilkat's HttpRequest, which can't be had (see Licence.cs): the request parameters, kept in
// the order they were added and given back URL-encoded, as the sign-in redirects put them in a URL.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Chilkat
{
    public class HttpRequest
    {
        private readonly List<KeyValuePair<string, string>> _params = new List<KeyValuePair<string, string>>();

        public void AddParam(string name, string value)
        {
            _params.Add(new KeyValuePair<string, string>(name, value ?? ""));
        }

        /// <summary>"name=value" pairs joined by '&amp;', each part percent-encoded.</summary>
        public string GetUrlEncodedParams()
        {
            return string.Join("&", _params.Select(p => Uri.EscapeDataString(p.Key) + "=" + Uri.EscapeDataString(p.Value)));
        }
    }
}
