/*
 * Serves an authorized GET that opens a trusted session under a fixed service user, using the
 * session file named in the service logon info file. It then ends the web-session request and
 * returns a JSON-serialized list of Response objects. Any exception is written to the event log
 * and the serialized list is still returned, so callers never get an error status.
 */
using MqCenCore;
using MqUtilsNET;
using System;
using System.Collections.Generic;
using System.Web.Mvc;
using MqCenCore.AndroidApp;

namespace ServiceCensusCore.Controllers
{
    public class AndroidAppController : Controller
    {
        /// <summary>
        /// Gets any android updates
        /// </summary>
        /// <returns>System.String.</returns>
        [Authorize]
        public string Get()
        {
            List<Response> ret = new List<Response>();
            try
            {
                MqCensusSessionCore session = GetSession(true);

                WebSessionProxy.OnEndRequest(Request);
            }
            catch (System.Exception e)
            {
                MqEventLog.LogError(e);
            }
            return VNString.JSON_Serialize(ret);
        }

        /// <summary>
        /// With authorized true, builds a new trusted session on every call; otherwise returns the
        /// session the proxy ties to the current request.
        /// </summary>
        private MqCensusSessionCore GetSession(bool authorized)
        {
            if(authorized)
            {
                VNLogonInfoFile logonInfo = new VNLogonInfoFile(VNLogonInfoFile.GetServiceLogonInfoFile());
                MqCensusSessionCore session = new MqCensusSessionCore();
                session.OpenTrustedSession("intouchsvc", logonInfo.CenSessionFile, "TRUSTED_SESSION_KEY_PLACEHOLDER");
                return session;
            }

            return WebSessionProxy.Get(Request);
        }
    }
}
