using System;
using System.Web;
using CyneZo;
using MqUtilsNET;

namespace MqCenCore
{
    /// <summary>
    /// The session token of a web request: the cookie VNSessionToken that the browser was given when
    /// its user logged on (LogonController), checked against the logons in the licence database.
    /// </summary>
    public static class SecurityToken
    {
        public const string COOKIE_NAME = "VNSessionToken";

        /// <summary>
        /// The request's token, "" when it has none.
        /// </summary>
        public static string Get(HttpRequestBase request)
        {
            return request.Cookies[COOKIE_NAME]?.Value ?? "";
        }

        /// <summary>
        /// The logon of the request's token, null when it has none, it is unknown or there is no
        /// licence database.
        /// </summary>
        public static LogonInfo GetLogon(HttpRequestBase request)
        {
            string token = Get(request);
            VNDataStore licDB = ViewSessionMgr.GetLicenseDataStore();
            return token == "" || licDB == null ? null : ViewSessionMgr.Get(licDB, token);
        }

        /// <summary>
        /// Whether the request's token is a logon that has not expired; info gets its user's name.
        /// </summary>
        public static bool IsValidNotExpired(HttpRequestBase request, ExternalLogonInfo info)
        {
            LogonInfo logon = GetLogon(request);
            if (logon == null || logon.IsExpired)
            {
                return false;
            }
            info.UserName = logon.LogonName;
            return true;
        }

        /// <summary>
        /// Whether the request's token is the logon of another user than userName; token then gets it.
        /// </summary>
        public static bool IsInUseForDifferentUser(HttpRequestBase request, string userName, ref string token)
        {
            LogonInfo logon = GetLogon(request);
            if (logon == null || string.Equals(logon.LogonName, userName ?? "", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            token = logon.Token;
            return true;
        }
    }

    /// <summary>
    /// Who a logon is for, as the web parts or an outside sign-in tell it: the user's name, and his
    /// account's details as the sign-in gives them.
    /// </summary>
    public class ExternalLogonInfo
    {
        public class Account
        {
            public string UserName { get; set; } = "";
            public string Email { get; set; } = "";
            public string FirstName { get; set; } = "";
            public string LastName { get; set; } = "";
            public string PictureURL { get; set; } = "";
            public string ExternalID { get; set; } = "";
            public int Authentication { get; set; }
            public string[] Groups { get; set; } = new string[0];
        }

        public string UserName { get; set; } = "";
        public Account UserAccount { get; } = new Account();
    }
}
