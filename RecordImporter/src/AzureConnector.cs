/*
 * Wraps Microsoft Graph access for one import rule. The constructor builds a GraphServiceClient
 * from the rule's tenant, client ID and secret through GetGraphClient, and reads the access token
 * stored on the rule's record. The request methods fetch devices, groups by name, Intune managed
 * devices (with retries), user details, and group member counts. Each request blocks on
 * Connector.WaitForTask, checks the task status, and returns null or an empty string on failure
 * after logging. The static RefreshToken and GetToken obtain OAuth tokens through a session, and
 * GetSpecialToken gets an app-only token through MSAL.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using System.Net.Http;
using System.Net.Http.Headers;
using Azure.Core;

using Azure.Identity;
using Newtonsoft.Json;
using MqCenCore;
using Microsoft.Graph;
using MqUtilsNET;
using System.Threading;

namespace RecordImporter
{
    public class AzureConnector
    {
        /// <summary>
        /// Set only by GetIntuneRequest when its work throws, so a caller that receives a null list
        /// can find out why here.
        /// </summary>
        public Exception Exception { get; set; }
        /// <summary>
        /// Starts false and becomes true only when GetGraphClient builds a client from a newly
        /// created credential, so callers can tell whether connection setup got that far.
        /// </summary>
        public bool ShouldContinue { get; private set; }
        public const int MAX_WAITING = 7200000; // 2 hours
        /// <summary>
        /// Caps the retry loop in ExecuteIntuneRequest. With DEFAULT_INITIAL_WAIT the pauses grow
        /// linearly: 2 s, 4 s, up to 40 s. That is 2000 × (1+…+20) = 420,000 ms, or 7 minutes of
        /// sleeping at most.
        /// </summary>
        public const int MAX_RETRIES = 20;
        public const int DEFAULT_INITIAL_WAIT = 2000; // 2 seconds
        /// <summary>
        /// Loaded from the rule's record in the constructor and replaced by GetSpecialToken; the
        /// Graph client built here authenticates through the credential, not through this value.
        /// </summary>
        public string AccessToken { get; internal set; }
        /// <summary>
        /// Cached credential; once set, GetGraphClient builds any later client from it instead of
        /// creating a new credential.
        /// </summary>
        private ClientSecretCredential _csc;
        private GraphServiceClient _graphSvcClient;
        private readonly ImportRule _rule;
        private bool doNotTryAgain = false;

        /// <summary>
        /// Matched as a substring of a non-retryable exception message in ExecuteIntuneRequest to
        /// decide whether to send the token-expired notification email.
        /// </summary>
        public string TOKEN_EXPIRED_TEXT = "Token has been expired or revoked";

        public AzureConnector(ImportRule rule)
        {
            // _rule must be assigned before GetGraphClient runs, because that method reads the
            // tenant, client, secret and logger from it.
            _rule = rule;
            this.ShouldContinue = false;
            // If client creation throws, GetGraphClient logs the error and returns null, so
            // _graphSvcClient can be null after construction and later calls on it throw into
            // their own catch blocks.
            _graphSvcClient = GetGraphClient();
            _rule.Logger.LogInformation("Connector Created with import rule:" + rule.ID, MqEventLog.EventLogLevel.DEBUG);
            this.AccessToken = rule.DtsRecord.GetFieldValueS(ConfigurationItem.DtsFields.AccessToken);

        }

        /// <summary>
        /// Gets the devices collection from Azure using the Graph Api
        /// </summary>
        /// <returns></returns>
        public IGraphServiceDevicesCollectionPage GetDevicesRequest()
        {
            // Stays null unless the request runs to completion; only the first page is returned,
            // because NextPageRequest is not followed.
            IGraphServiceDevicesCollectionPage devices = null;
            try
            {
                Task<IGraphServiceDevicesCollectionPage> realDevices = _graphSvcClient.Devices.Request().GetAsync();
                // The wait can end without the task finishing, so the status is checked before
                // Result is read.
                Connector.WaitForTask(realDevices);
                if (realDevices.Status == TaskStatus.RanToCompletion)
                {
                    _rule.Logger.LogInformation("Azure/Entra devices #:" + realDevices.Result.Count, MqEventLog.EventLogLevel.DEBUG);
                    IGraphServiceDevicesCollectionPage result = realDevices.Result;
                    if (result != null) devices = result;
                }
            }
            catch (Exception e)
            {
                // The exception is logged and swallowed; the caller gets null.
                MqEventLog.LogError(e, MqUtilsNET.MqEventLog.EventLogLevel.NORMAL);
            }
            return devices;
        }

        /// <summary>
        /// Lazy: returns the existing client at once if one is set, so the debug flag only has an
        /// effect on the call that actually creates the client.
        /// </summary>
        public GraphServiceClient GetGraphClient(bool debug = false)
        {
            if (_graphSvcClient == null)
            {
                try
                {
                    if (_csc == null)
                    {
                        // The secret key itself is kept out of the log; only tenant, client ID and
                        // rule ID are written.
                        _rule.Logger.LogInformation("Starting with the Tennant:" + _rule.TenantID + " clientID:" + _rule.ClientID + string.Format(" SecretKey: REDACTED,RuleId:{0}", _rule.ID), MqEventLog.EventLogLevel.DEBUG);
                        ClientSecretCredential csc = null;
                        // Targets the public Azure cloud authority for token requests.
                        var options = new TokenCredentialOptions
                        {
                            AuthorityHost = AzureAuthorityHosts.AzurePublicCloud
                        };
                        if(options != null)
                        {
                            csc =new ClientSecretCredential(_rule.TenantID, _rule.ClientID,  _rule.SecretKey, options);
                        }else
                        csc = new ClientSecretCredential(_rule.TenantID, _rule.ClientID, _rule.SecretKey);
                        // The client is built only when the credential's ToString() equals its
                        // full type name; otherwise a failure message is logged and ShouldContinue
                        // stays false.
                        if (csc.ToString() == "Azure.Identity.ClientSecretCredential")
                        {
                            // The ".default" scope asks for the application permissions already
                            // granted to the app registration, as the client-credentials flow
                            // requires.
                            var scopes = new[] { "https://graph.microsoft.com/.default" };
                            _csc = csc;    
                            _graphSvcClient = new GraphServiceClient(csc, scopes);
                            if (debug)
                            {

                                // Debug path: performs a test permission-grants request, saves any
                                // wait errors on the rule, and logs the result as a debug-level
                                // warning.
                                var task = _graphSvcClient.Me.Oauth2PermissionGrants.Request().GetAsync();
                                string errorList = Connector.WaitForTask(task, _rule.Session);
                                if (!string.IsNullOrWhiteSpace(errorList))
                                    AzureImporter.SaveErrorsToRule(_rule, $"DoFullRequest errors:{errorList}");

                                // Reading Result on a faulted task throws, which lands in the
                                // catch below and leaves the method returning the client already
                                // created.
                                var result = task.Result;

                                MqEventLog.LogWarning(result.ToString(), MqEventLog.EventLogLevel.DEBUG);
                            }
                            _rule.Logger.LogInformation("GraphServiceClient was created. Interval in minutes: " + _rule.ScheduledTask.IntervalInMinutes + "\nLastRun: " + _rule.ScheduledTask.LastRun + "\nGroups to synchronize: " + _rule.MappedGroups.List.Count, MqEventLog.EventLogLevel.DEBUG);
                            ShouldContinue = true;
                        }else
                            _rule.Logger.LogInformation("Couldn't establish a Connection with Azure.", MqEventLog.EventLogLevel.DEBUG);
                    }else
                        _graphSvcClient = new GraphServiceClient(_csc, null);
                }
                catch(Exception e)
                {
                    // Errors are logged twice (rule log and event log) and swallowed; the caller
                    // gets whatever client was set, possibly null.
                    _rule.Logger.LogInformation(e.ToString(), MqEventLog.EventLogLevel.DEBUG);
                    MqEventLog.LogError(e, MqUtilsNET.MqEventLog.EventLogLevel.NORMAL);
                }
            }
            return _graphSvcClient;
        }

        /// <summary>
        /// Returns the first page of groups whose displayName exactly equals the mapped group's
        /// external name, or null on failure.
        /// </summary>
        internal IGraphServiceGroupsCollectionPage GetGroupRequest(UserImportRule userImportRule, MappedEntity mappedUserGroup)
        {
            IGraphServiceGroupsCollectionPage groups = null;
            try
            {
                //CALL THE GRAPH SERVICE CLIENT TO GET THE GROUPS AZURE
                var realGroups = _graphSvcClient.Groups.Request().Filter("displayName eq '" + (mappedUserGroup.ExternalName ?? string.Empty).Replace("'", "''") + "'").GetAsync();

                Connector.WaitForTask(realGroups);
                if (realGroups.Status == TaskStatus.RanToCompletion)
                {
                    // Logged through the user rule's own logger, not _rule's.
                    userImportRule.ImpRuleDefinition.Logger.LogInformation("Azure/Entra devices #:" + realGroups.Result.Count, MqEventLog.EventLogLevel.DEBUG);
                    IGraphServiceGroupsCollectionPage result = realGroups.Result;
                    if (result != null) groups = result;
                }
            }
            catch (Exception e)
            {
                _rule.Logger.LogInformation(e.ToString(), MqEventLog.EventLogLevel.DEBUG);
                MqEventLog.LogError(e, MqUtilsNET.MqEventLog.EventLogLevel.NORMAL);
            }
            return groups;
        }

        /// <summary>
        /// Walks every page of groups and, for each group, counts its members across member pages,
        /// logging each count; nothing is returned or stored.
        /// </summary>
        public void LogAllGroups(ImportRule rule)
        {
            try
            {
                int totalMembers = 0;

                GraphServiceClient graphClient = null;
                
                // Passing true only triggers the debug permission request if no client exists yet.
                graphClient = GetGraphClient(true);
                try
                {
                    var iterator = graphClient.Groups.Request().GetAsync();
                    Connector.WaitForTask(iterator);
                    if (iterator.Status == TaskStatus.RanToCompletion)
                    {
                        IGraphServiceGroupsCollectionPage results = iterator.Result;
                        while (results != null)
                        {
                            if (results.Count > 0)
                            {
                                foreach (var group in results)
                                {
                                    rule.Logger.LogInformation("Starting getting Users from group " + group.DisplayName + " at: " + DateTime.Now.ToString(), MqEventLog.EventLogLevel.DEBUG);

                                    Task<IGroupMembersCollectionWithReferencesPage> members = null;

                                    members = graphClient.Groups[group.Id].Members.Request().GetAsync();
                                    // The session-aware wait returns error text that is used only
                                    // in the failure message below.
                                    string errorList = Connector.WaitForTask(members, _rule.Session);

                                    if (members.Status == TaskStatus.RanToCompletion)
                                    {
                                        IGroupMembersCollectionWithReferencesPage memResult = members.Result;
                                        // The running total is reset to this group's first page
                                        // count for each group, so the closing summary reports the
                                        // value left by the last group handled.
                                        totalMembers = memResult.Count;
                                        // Further member pages are requested only when the first
                                        // page holds exactly 100 entries; e.g. pages of 100, 100
                                        // and 50 give 250.
                                        if (memResult.Count == 100)
                                        {
                                            while (memResult.NextPageRequest != null)
                                            {
                                                var response = memResult.NextPageRequest.GetAsync();
                                                Connector.WaitForTask(response);
                                                // A page that does not complete ends paging for this
                                                // group, and the total so far is logged.
                                                if (response.Status == TaskStatus.RanToCompletion)
                                                {
                                                    memResult = response.Result;
                                                    totalMembers += memResult.Count;
                                                }
                                                else
                                                    break;
                                            }
                                        }
                                        rule.Logger.LogInformation("'" + group.DisplayName + "' has: " + totalMembers + " users to import from group: '", MqEventLog.EventLogLevel.NORMAL);
                                    }


                                    else
                                    {
                                        // When the member request does not run to completion, the
                                        // wait errors plus a timeout note are saved on the rule.
                                        string error = $"MSGraphImporter.LogrGroups: {errorList} " +
                                        $"Timeout exceeded getting Users from group {group.DisplayName}";
                                        AzureImporter.SaveErrorsToRule(rule, error);
                                    }
                                }
                            }

                            // Group paging stops on the last page or as soon as a next-page
                            // request fails to complete.
                            if (results.NextPageRequest == null)
                                break;

                            var nextPageRequest = results.NextPageRequest.GetAsync();
                            Connector.WaitForTask(nextPageRequest);
                            if (nextPageRequest.Status == TaskStatus.RanToCompletion)
                            {
                                results = nextPageRequest.Result;
                            }
                            else
                                break;
                        }
                    }
                }
                catch (Exception e)
                {
                    // This inner catch keeps the closing summary line reachable after a failure
                    // partway through the groups.
                    _rule.Logger.LogInformation(e.ToString(), MqEventLog.EventLogLevel.DEBUG);
                    MqEventLog.LogError(e, MqUtilsNET.MqEventLog.EventLogLevel.DEBUG);

                }

                rule.Logger.LogInformation("All groups found (" + totalMembers + "):\n", MqEventLog.EventLogLevel.NORMAL);

            }
            catch (Exception e)
            {
                // The outer catch covers failures outside the paging, such as in GetGraphClient.
                _rule.Logger.LogInformation(e.ToString(), MqEventLog.EventLogLevel.DEBUG);
                MqEventLog.LogError(e);

            }
        }

        /// <summary>
        /// Returns the first page of Intune managed devices (at most 100), or null on failure,
        /// setting Exception if anything throws.
        /// </summary>
        internal IDeviceManagementManagedDevicesCollectionPage GetIntuneRequest()
        {
            IDeviceManagementManagedDevicesCollectionPage list = null;
            try
            {
                if (!string.IsNullOrEmpty(_rule.Filter))
                {
                    string filter = _rule.Source_Filter_2;
                }

                // Retries and token-expiry handling happen inside ExecuteIntuneRequest; this
                // method only inspects the task it hands back.
                var realdevices = ExecuteIntuneRequest();
                if (realdevices.Status == TaskStatus.RanToCompletion)
                {
                    _rule.Logger.LogInformation("Intune devices #:" + realdevices.Result.Count, MqEventLog.EventLogLevel.DEBUG);
                    IDeviceManagementManagedDevicesCollectionPage result = realdevices.Result;
                    if (result != null) list = result;
                }
                else
                {
                    _rule.Logger.LogInformation("Intune Error:"+realdevices.Result);
                }
            }
            catch(Exception e)
            {
                _rule.Logger.LogInformation(e.ToString(), MqEventLog.EventLogLevel.DEBUG);
                MqEventLog.LogError(e, MqUtilsNET.MqEventLog.EventLogLevel.NORMAL);
                // Kept on the instance so callers can inspect the failure after receiving null.
                Exception = e;
            }

            return list;
        }

        /// <summary>
        /// Starts the managed-devices request and retries only when the thrown exception is judged
        /// transient; the last task created is returned, or null if none was.
        /// </summary>
        private Task<IDeviceManagementManagedDevicesCollectionPage> ExecuteIntuneRequest()
        {
            int retryCount = 0;
            Task<IDeviceManagementManagedDevicesCollectionPage> deviceManagement = null;

            while (retryCount < MAX_RETRIES)
            {
                try
                {
                    // Top(100) limits the page to 100 devices.
                    deviceManagement = _graphSvcClient.DeviceManagement.ManagedDevices.Request().Top(100).GetAsync();
                    string errorList = Connector.WaitForTask(deviceManagement, _rule.Session);
                    // Wait errors are recorded on the rule but do not trigger a retry.
                    if (!string.IsNullOrWhiteSpace(errorList))
                        AzureImporter.SaveErrorsToRule(_rule, $"ExcuteIntuneRequest errors:{errorList}");

                    // The loop ends here whether the task completed (faulted and cancelled
                    // included) or the wait ran out; the task is returned as it is. Only
                    // exceptions thrown inside the try lead to a retry.
                    break;
                }
                catch (Exception e)
                {
                    // Only exceptions whose message mentions an internal server error are retried,
                    // up to MAX_RETRIES times.
                    if (this.ShouldRetryOnException(e))
                    {
                        retryCount++;

                        // Linear backoff: attempt n sleeps 2000 × n ms, e.g. 6 s after the third
                        // failure.
                        Thread.Sleep(DEFAULT_INITIAL_WAIT * retryCount);

                        continue;
                    }
                    else
                    {
                        // Any other exception ends the loop. An expired or revoked token
                        // additionally sends a system notification email.
                        MqEventLog.LogError(e);
                        if (e.Message.Contains(TOKEN_EXPIRED_TEXT))
                        {
                            var mailMessage = new SystemNotificationEmail(_rule.Session);
                            mailMessage.Send("Azure Token Expired", "Azure Token Expired in the system:\n<Local Computer Info>\nPlease attend.", false);
                            doNotTryAgain = true;
                        }
                        break;

                    }
                }
            }

            return deviceManagement;
        }

        /// <summary>
        /// Case-insensitive substring test: lowering the message lets "InternalServerError" match
        /// in any casing.
        /// </summary>
        private bool ShouldRetryOnException(Exception e)
        {
            bool retry = false;

            if (e.Message.ToLower().Contains(("internalservererror")))
            {
                retry = true;
            }

            return retry;
        }

        /// <summary>
        /// Builds a text block of the user's serialized data followed by the names of the groups on
        /// the first memberOf page; returns an empty string on failure.
        /// </summary>
        private string GetInfoUser(string email)
        {
            string ret = string.Empty;
            try
            {

                // Select limits the response to the listed profile properties.
                var user = _graphSvcClient.Users[email].Request().Select("displayName,givenName,surname,mail,userPrincipalName,id,jobTitle,department,officeLocation,mobilePhone,businessPhones,accountEnabled").GetAsync();

                string errorList = Connector.WaitForTask(user, _rule.Session);

                if (!string.IsNullOrWhiteSpace(errorList))
                    AzureImporter.SaveErrorsToRule(_rule, $"GetInfoUser errors:{errorList}");


                // The memberOf request is started before the user check, but it is only awaited
                // when the user request succeeded.
                var groups = _graphSvcClient.Users[email].MemberOf.Request().GetAsync();

                if (user.IsCompleted && !user.IsFaulted)
                {
                    List<string> uGroups = new List<string>();
                    var groupsResult = Connector.WaitForTask(groups);

                    if (groups.IsCompleted && !groups.IsFaulted)
                    {
                        // Only Group entries are kept; other directory objects in memberOf, such
                        // as roles, are skipped.
                        foreach (DirectoryObject dir in groups.Result)
                        {
                            if (dir is Group group)
                                uGroups.Add(group.DisplayName);
                        }
                    }


                    ret = Newtonsoft.Json.JsonConvert.SerializeObject(user, Newtonsoft.Json.Formatting.Indented);
                    // The group names are appended after the label and joined by "; ", e.g. groups
                    // A and B give "…Users Groups:A; B".
                    ret += "Users Groups:";
                    ret += string.Join("; ", uGroups);

                    MqEventLog.LogInformationDebug("user task finished");
                }
                else
                {
                    MqEventLog.LogInformationDebug(user.Exception.InnerException.Message);
                }
            }
            catch (Exception e)
            {
                MqEventLog.LogError(e);
            }

            return ret;
        }

        /// <summary>
        /// Opens a trusted session from the service logon file, activates Chilkat, and reads an
        /// access token through Oauth2. Returns true only when a non-empty token came back; it
        /// returns false if the session fails to open, activation returns 0 or less, or an
        /// exception occurs.
        /// </summary>
        public static object RefreshToken(int configID, MqCenCore.MqCensusSessionCore session)
        {
            bool ok = false;

            MqCenCore.VNLogonInfoFile li = new MqCenCore.VNLogonInfoFile(MqCenCore.VNLogonInfoFile.GetServiceLogonInfoFile());
            if (li == null)
            {

                Console.WriteLine("null LogonInfo");
                return ok;
            }

            if (session.OpenTrustedSession(li.User, li.CenSessionFile, "<TRUSTED_SESSION_PASSWORD>"))
            {
                MqRulesNET.MqChilkat chilkat = new MqRulesNET.MqChilkat();

                try
                {
                    // Activate returning a value above zero is treated as success; otherwise no
                    // token is requested.
                    int chilkatOk = chilkat.Activate();

                    if (chilkatOk > 0)
                    {
                        string token = new MqCenCore.Oauth2(configID, session, true).AccessToken;
                        ok = !string.IsNullOrEmpty(token);

                        // Only whether a token exists is logged, never the token itself.
                        MqEventLog.LogInformation("Token:" + (string.IsNullOrEmpty(token) ? "none" : "REDACTED"), MqEventLog.EventLogLevel.DEBUG, "RefreshToken", "V:\\2.5.2.319 SP11\\Dlls\\RecordImporter\\AzureConnector.cs");
                    }


                }
                catch (Exception e)
                {

                    MqEventLog.LogError("Error on refreshtoken:" + e, MqEventLog.EventLogLevel.RULE_ERROR);
                }
            }

            return ok;
        }


        /// <summary>
        /// Acquires a token through Oauth2 for the given configuration and returns the result of
        /// Acquire. It returns false for a null session, failed Chilkat activation or any
        /// exception.
        /// </summary>
        public static bool GetToken(int configId, MqCenCore.MqCensusSessionCore session)
        {
            bool ok = false;
            if (session != null)
            {
                var importConfigRecord = session.Projects.Get(VNProject.ProjTemplate.ExternalDataExchange).Records.GetRecord(configId, false);
                try
                {
                    MqRulesNET.MqChilkat chilkat = new MqRulesNET.MqChilkat();
                    if (chilkat.Activate() > 0)
                    {
                        Oauth2 oauth = new Oauth2(configId, session, true);
                        bool result = oauth.Acquire();
                        ok = result;
                        if (result)
                            MqEventLog.LogInformation("Token:" + (string.IsNullOrEmpty(oauth.AccessToken) ? "none" : "REDACTED"), MqEventLog.EventLogLevel.DEBUG, "GetToken", "V:\\2.5.2.319 SP11\\Dlls\\RecordImporter\\AzureConnector.cs");
                    }
                }
                catch (Exception e)
                {
                    MqEventLog.LogError("Error on GetToken:" + e.Message, MqEventLog.EventLogLevel.RULE_ERROR);
                }

            }
            return ok;
        }

        /// <summary>
        /// Makes sure a client exists, then delegates to GetInfoUser. It returns an empty string
        /// when no client could be built or anything throws.
        /// </summary>
        public string GetUserDetailsFromAzure(string userEmail)
        {
            string user = string.Empty;
            try
            {
                if (_graphSvcClient == null)
                    _graphSvcClient = GetGraphClient();

                if (_graphSvcClient != null)
                {
                    user = GetInfoUser(userEmail);
                }

            }
            catch (Exception e)
            {
                MqEventLog.LogError(e);
            }

            return user;
        }

        /// <summary>
        /// Runs the MSAL client-credentials flow with tenant, client and secret read from the
        /// rule's record, rather than from the ImportRule properties GetGraphClient uses. The token
        /// is stored in AccessToken and returned.
        /// </summary>
        internal string GetSpecialToken()
        {
            string token = string.Empty;
            try
            {

                string tenantId = _rule.DtsRecord.GetFieldValueS(ConfigurationItem.DtsFields.TenantID);
                string clientId = _rule.DtsRecord.GetFieldValueS(ConfigurationItem.DtsFields.ClientID);
                string clientSecret = _rule.DtsRecord.GetFieldValueS(ConfigurationItem.DtsFields.SecretKey);
                string[] scopes = new string[] { "https://graph.microsoft.com/.default" };
                var authenticationResult = Microsoft.Identity.Client.ConfidentialClientApplicationBuilder.Create(clientId)
              .WithClientSecret(clientSecret)
              .WithTenantId(tenantId)
              .Build()
              .AcquireTokenForClient(scopes)
              .ExecuteAsync();
                string errorList = Connector.WaitForTask(authenticationResult, _rule.Session);
                if (!string.IsNullOrWhiteSpace(errorList))
                    AzureImporter.SaveErrorsToRule(_rule, $"GetSpecialToken errors:{errorList}");

               // If the task faulted, reading Result throws into the catch, AccessToken keeps its
               // previous value, and an empty string is returned.
               AccessToken= authenticationResult.Result.AccessToken;
                token = AccessToken;
            }
            catch (Exception e)
            {
                MqEventLog.LogError(e);
            }

            return token;
        }

    }
}
