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

    /// <summary>
    /// A log-on through an outside sign-in (Entra ID, Google): the signed-in user is logged on in the
    /// licence database as the web API's log-on does, and the browser gets the session token's cookie.
    /// </summary>
    public class ExternalLogon
    {
        private readonly HttpRequestBase _request;

        public ExternalLogon(HttpRequestBase request)
        {
            _request = request;
        }

        /// <summary>
        /// The web API's log-on page (its root, as /connect/), where a signed-in user is sent on.
        /// </summary>
        public static string GetDefaultLogonURL(HttpRequestBase request)
        {
            return request.Url.GetLeftPart(UriPartial.Authority) + request.ApplicationPath.TrimEnd('/') + "/";
        }

        /// <summary>
        /// Logs the user on (the browser's logon when its token has one, else a new one) and gives
        /// the browser the session token's cookie; url gets the page, relative to the log-on page,
        /// that checks the token for the user. False, with the reason logged, when the sign-in gave no
        /// user name or there is no licence database.
        /// </summary>
        public bool SignIn(ExternalLogonInfo info, out string url)
        {
            url = "";
            VNDataStore licDB = ViewSessionMgr.GetLicenseDataStore();
            if (string.IsNullOrEmpty(info?.UserName) || licDB == null)
            {
                MqEventLog.LogWarning("ExternalLogon: no log-on " + (licDB == null ? "without a licence database." : "for a sign-in that gave no user name."));
                return false;
            }
            LogonInfo logon = new LogonInfo { LogonName = info.UserName, Token = SecurityToken.Get(_request) };
            if (!new ViewSessionMgr().Logon(licDB, logon))
            {
                return false;
            }
            _request.RequestContext.HttpContext.Response.Cookies.Set(new HttpCookie(SecurityToken.COOKIE_NAME, logon.Token) { HttpOnly = true });
            url = "Logon/ValidateToken?userName=" + HttpUtility.UrlEncode(info.UserName);
            MqEventLog.LogInformation("ExternalLogon: " + info.UserName + " signed in.");
            return true;
        }
    }
}
