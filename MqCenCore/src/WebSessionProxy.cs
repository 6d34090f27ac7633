using System;
using System.Collections.Generic;
using System.Web;
using System.Web.Caching;
using System.Web.SessionState;
using CyneZo;
using MqUtilsNET;

namespace MqCenCore
{
    /// <summary>
    /// The program's session of a web request, opened for the user whose logon the request's token is
    /// (SecurityToken) with the data stores of the service logon info file's session file. A request
    /// keeps its session until it ends (OnEndRequest); where the web part has ASP.NET session state,
    /// the sessions are kept there, by token (VecSessionCore), for the browser's next requests, until
    /// Close or CloseAll.
    /// </summary>
    public static class WebSessionProxy
    {
        public const string SESSION_VAR_VEC_SESSION = "VecSessionCore";
        private const string ITEM_SESSION = "MqCenCore.WebSessionProxy.Session";

        /// <summary>
        /// What a web part does when it starts: brings the databases up to the schema and sets the
        /// licence database (LicConStr) from the session file that the service logon info file names.
        /// </summary>
        public static void StartProgram()
        {
            try
            {
                new ApplicationSetup().Setup(new SetupParams());
                VNLogonInfoFile logonInfo = new VNLogonInfoFile(VNLogonInfoFile.GetServiceLogonInfoFile());
                VNDataStore licDB = MqCensusSessionCore.ReadDataStores(logonInfo.CenSessionFile).Get(VNDataStore.DataStoreType.License);
                GlobalVariables.Set(ViewSessionMgr.LIC_CON_STR, licDB?.ConnectionString ?? "");
                MqEventLog.LogInformation(MqEventLog.Source + " started; licence database: " + (licDB?.DatabaseFullName ?? "none"));
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }

        /// <summary>
        /// The request's session; null when its token is no valid logon or the session can't be opened.
        /// </summary>
        public static MqCensusSessionCore Get(HttpRequestBase request)
        {
            HttpContextBase context = request.RequestContext.HttpContext;
            if (context.Items[ITEM_SESSION] is MqCensusSessionCore session)
            {
                return session;
            }
            ExternalLogonInfo info = new ExternalLogonInfo();
            if (!SecurityToken.IsValidNotExpired(request, info))
            {
                MqEventLog.LogInformation("WebSessionProxy: the request has no valid session token.");
                return null;
            }
            string token = SecurityToken.Get(request);
            Dictionary<string, MqCensusSessionCore> kept = Kept(context.Session, true);
            if (kept == null || !kept.TryGetValue(token, out session) || session.GetUserName() != info.UserName)
            {
                VNLogonInfoFile logonInfo = new VNLogonInfoFile(VNLogonInfoFile.GetServiceLogonInfoFile());
                session = new MqCensusSessionCore();
                if (!session.OpenTrustedSession(info.UserName, logonInfo.CenSessionFile, LogonInfo.TRUSTED_CODE))
                {
                    return null;
                }
                if (kept != null)
                {
                    kept[token] = session;
                }
            }
            context.Items[ITEM_SESSION] = session;
            return session;
        }

        public static MqCensusSessionCore Get(HttpRequest request)
        {
            return Get(new HttpRequestWrapper(request));
        }

        /// <summary>
        /// The request is done with its session: closed unless session state keeps it.
        /// </summary>
        public static void OnEndRequest(HttpRequestBase request)
        {
            HttpContextBase context = request.RequestContext.HttpContext;
            if (context.Items[ITEM_SESSION] is MqCensusSessionCore session)
            {
                context.Items.Remove(ITEM_SESSION);
                Dictionary<string, MqCensusSessionCore> kept = Kept(context.Session, false);
                if (kept == null || !kept.ContainsValue(session))
                {
                    session.CloseSession();
                }
            }
        }

        public static void OnEndRequest(HttpRequest request)
        {
            OnEndRequest(new HttpRequestWrapper(request));
        }

        /// <summary>
        /// Closes the request's session, and the one kept for its token, so that the next request opens
        /// a new one.
        /// </summary>
        public static void Close(HttpRequestBase request)
        {
            HttpContextBase context = request.RequestContext.HttpContext;
            (context.Items[ITEM_SESSION] as MqCensusSessionCore)?.CloseSession();
            context.Items.Remove(ITEM_SESSION);
            Dictionary<string, MqCensusSessionCore> kept = Kept(context.Session, false);
            string token = SecurityToken.Get(request);
            if (kept != null && kept.TryGetValue(token, out MqCensusSessionCore session))
            {
                session.CloseSession();
                kept.Remove(token);
            }
        }

        /// <summary>
        /// Closes every session that the browser's session state keeps.
        /// </summary>
        public static void CloseAll(HttpSessionState sessionState)
        {
            if (sessionState?[SESSION_VAR_VEC_SESSION] is Dictionary<string, MqCensusSessionCore> kept)
            {
                foreach (MqCensusSessionCore session in kept.Values)
                {
                    session.CloseSession();
                }
                sessionState.Remove(SESSION_VAR_VEC_SESSION);
            }
        }

        private static Dictionary<string, MqCensusSessionCore> Kept(HttpSessionStateBase sessionState, bool create)
        {
            if (sessionState == null)
            {
                return null;
            }
            if (!(sessionState[SESSION_VAR_VEC_SESSION] is Dictionary<string, MqCensusSessionCore> kept) && create)
            {
                kept = new Dictionary<string, MqCensusSessionCore>();
                sessionState[SESSION_VAR_VEC_SESSION] = kept;
            }
            return sessionState[SESSION_VAR_VEC_SESSION] as Dictionary<string, MqCensusSessionCore>;
        }
    }

    public static class WebSessionHelper
    {
        /// <summary>
        /// The address of the client: the first one a proxy names in X-Forwarded-For, else the one
        /// the request came from.
        /// </summary>
        public static string GetClientIpAddress(HttpRequest request)
        {
            string forwarded = request.Headers["X-Forwarded-For"];
            return string.IsNullOrWhiteSpace(forwarded) ? request.UserHostAddress ?? "" : forwarded.Split(',')[0].Trim();
        }
    }

    /// <summary>
    /// Values a web part works out once and keeps for all its requests (in the application's cache).
    /// </summary>
    public static class WebCache
    {
        private const string PREFIX = "MqCenCore.WebCache.";

        /// <summary>
        /// The value kept under the key; isSaved tells whether one is.
        /// </summary>
        public static bool GetB(string key, out bool isSaved)
        {
            object value = HttpRuntime.Cache[PREFIX + key];
            isSaved = value is bool;
            return isSaved && (bool)value;
        }

        public static void SetB(string key, bool value)
        {
            HttpRuntime.Cache.Insert(PREFIX + key, value, null, Cache.NoAbsoluteExpiration, Cache.NoSlidingExpiration);
        }
    }
}
