/*
 * Handles sign-in without the Authorize filter. A caller presenting the expected access token gets
 * a view-session logon recorded in the licenses data store and receives the resulting token. Other
 * routes refresh a session's timestamp when the request carries a valid, unexpired security token,
 * and report whether a token is already in use for a different user. The licenses store is built
 * on demand from the LicConStr global variable each time it is needed.
 */
using MqCenCore;
using MqUtilsNET;
using Newtonsoft.Json;
using CyneZo;
using System;
using System.Web.Mvc;

namespace ServiceCensusCore.Controllers
{
    /// <summary>
    /// This is used to logon. It should not have the authorize part.
    /// It will also have its own session handling.
    /// </summary>
    public class LogonController : Controller  
    {
        /// <summary>
        /// Indexes the specified s.
        /// </summary>
        /// <param name="s">The s.</param>
        /// <param name="UN">The un.</param>
        /// <returns>System.String.</returns>
        public string Index(string s, string UN)
        {
            string ret = "";
            // security check
            string callerToken = "";
            if(!string.IsNullOrEmpty(s))
            {
                callerToken = s;
            }

            // Any other value, including a missing s, logs a mismatch and returns an empty string,
            // so the caller cannot tell a bad token from a failed logon.
            if (callerToken == "CALLER_ACCESS_TOKEN_PLACEHOLDER")
            {
                string logonUser = "";
                if (!string.IsNullOrEmpty(UN))
                {
                    logonUser = UN;
                }

                // An absent UN passes an empty logon name on to the view-session logon.
                ret = AddLogonTokenEntry(logonUser);
            }
            else
            {
                MqEventLog.LogInformation(@"LogonController - Caller token doesn't match");
            }
            return ret;
        }

        /// <summary>
        /// Updates the status of the session.
        /// </summary>
        /// <param name="sessionID">The session identifier.</param>
        /// <returns>System.String.</returns>
        [HttpGet]
        public string UpdateSessionStatus(string sessionID)
        {
            // int.Parse runs outside any try, so a missing or non-numeric sessionID throws from
            // the route; otherwise the reply is "True" or "False".
            return UpdateSessionExpiration(int.Parse(sessionID)).ToString();
        }

        /// <summary>
        /// Validates the token.
        /// </summary>
        /// <param name="userName">Name of the user.</param>
        /// <returns>System.String.</returns>
        [HttpGet]
        public string ValidateToken(string userName)
        {
            MqEventLog.LogInformation("In validate token for " + userName);
            
            // A non-empty value means another user holds the token, and that token is returned as
            // is.
            string ret = ValidateTokenForUser(userName);
            // Because this method initially returns null, it causes an error,
            // which does not allow the user to proceed.
            if (ret == "")
            {
                ret = "VNTrue"; // this is the magic value which says it
            }
            return ret;
        }
        /// <summary>
        /// Need to get the session created from the external session cookie. Will need to be somewhere.
        /// </summary>
        /// <param name="logonUser">The logon user.</param>
        /// <returns>System.String.</returns>
        private string AddLogonTokenEntry(string logonUser)
        {
            // Returns the token that the view-session logon leaves in logonInfo. Returns an empty
            // string when the store is unavailable, the logon fails, or no token was produced.
            string ret = "";
            VNDataStore licDB = GetLicDB();
            if (licDB != null)
            {
                LogonInfo logonInfo = new LogonInfo();
                // added this to address the issues where users could not login when one user logged in and was logged in and another user logged in.
                // see ValidateToken routine.
                string existingToken = MqCenCore.SecurityToken.Get(Request);

                logonInfo.LogonName = logonUser;
                // The token already on the request is handed to Logon first; the value read back
                // afterwards is whatever Logon leaves in place.
                logonInfo.Token = existingToken;
                
                ViewSessionMgr sessMgr = new ViewSessionMgr();
                // user does not have to pass creds because the API user / key already handles this. might have to change
                if (sessMgr.Logon(licDB, logonInfo))
                {
                    string token = logonInfo.Token;
                    if(!string.IsNullOrEmpty(token))
                    {
                        ret = token;
                    }
                    else
                    {
                        MqEventLog.LogInformation("Token is empty");
                    }
                }
                else
                {
                    MqEventLog.LogWarning(@"LogonController.AddLogonTokenEntry - Failed to logon to the view session with " + logonUser);
                }
            }
            else
            {
                MqEventLog.LogWarning("LogonController.AddLogonTokenEntry - licDB is null");
            }

            return ret;
        }

        /// <summary>
        /// Updates the session expiration.
        /// Need to get the session created from the external session cookie. Will need to be somewhere.
        /// </summary>
        /// <returns>System.Boolean.</returns>
        private bool UpdateSessionExpiration(int sessionID)
        {
            // Returns true only when the request token is valid and unexpired and the timestamp
            // update for the given session ID succeeds; errors are logged and give false.
            bool ret = false;
            try
            {
                ExternalLogonInfo info = new ExternalLogonInfo();

                if (MqCenCore.SecurityToken.IsValidNotExpired(Request, info))
                {
                    VNDataStore licDB = GetLicDB();
                    ViewSessionMgr sessMgr = new ViewSessionMgr();
                    LogonInfo logonInfo = new LogonInfo();
                    // Only the session ID is filled in before the timestamp update.
                    logonInfo.ID = sessionID;
                    if (sessMgr.UpdateTimestamp(licDB, logonInfo))
                    {
                        ret = true;
                    }
                }

                else
                {
                    MqEventLog.LogInformation("Token is not valid");
                }
            }
            catch (Exception e)
            {
                MqEventLog.LogError(e);
            }
            return ret;
        }

        /// <summary>
        /// Validates the token for user.
        /// </summary>
        /// <param name="userName">Name of the user.</param>
        /// <returns>System.String.</returns>
        private string ValidateTokenForUser(string userName)
        {
            // The token is copied out only when the check reports use by a different user.
            // Otherwise, and on any exception, the result is an empty string, which ValidateToken
            // maps to its success value.
            string ret = "";
            try
            {
                string token = "";
                if(SecurityToken.IsInUseForDifferentUser(Request, userName, ref token))
                {
                    ret = token;
                }
                else
                {
                    ret = "";
                }
            }
            catch (Exception e)
            {
                MqEventLog.LogError(e);
            }
            return ret;
        }

        /// <summary>
        /// Builds a new data store on each call. An empty or missing LicConStr yields null, which
        /// AddLogonTokenEntry checks before use.
        /// </summary>
        private VNDataStore GetLicDB()
        {
            VNDataStore licDB = null;
            string licConStr = GlobalVariables.Get(@"LicConStr");
            if(!string.IsNullOrEmpty(licConStr))
            {
                licDB = new VNDataStore(licConStr, @"Licenses_mdb");
                MqEventLog.LogInformation("licConStr loaded.");
            }
            else
            {
                MqEventLog.LogWarning("LogonController.GetLicDB, connection string is empty.");
            }
            return licDB;
        }
    }
}
