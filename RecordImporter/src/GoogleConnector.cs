/*
 * Connects one import rule to the Google Admin Directory API and moves ChromeOS device and user
 * data between Google and the local asset and user records, in both directions. The constructor
 * captures the rule, the directory service and the rule's session, and the instance methods work
 * on that shared state. Device work mostly follows one path: a ListRequest is built with an OU
 * filter, an ordering and a Google query string. It then runs through the static ExecuteRequest
 * retry wrapper and is paged by copying NextPageToken into PageToken until the token is empty or
 * doNotTryAgain reports an authorization failure. On that path sit full and single-item sync, OU
 * moves in Google, deprovisioned-status checks, health reports and user reconciliation. Most
 * methods catch and log their own exceptions, so callers learn of failure through null, false or
 * empty results.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Google;
using Google.Apis.Admin.Directory.directory_v1;
using Google.Apis.Admin.Directory.directory_v1.Data;
using Google.Apis.Requests;
using MqCenCore;
using MqUtilsNET;
using CyneZo;

namespace RecordImporter
{
    /// <summary>
    /// Each instance serves the tenant of one import rule; apart from the rule, the service and the
    /// session, its only state is the lazily built action executer.
    /// </summary>
    public class GoogleConnector
    {
        /// <summary>
        /// Timestamps in Google search terms use this pattern with no zone suffix, so each caller
        /// first converts with ToUniversalTime, and the query logs label times as UTC.
        /// </summary>
        private const string GOOGLE_DATETIME_SEARCH_FORMAT = "yyyy-MM-dd'T'HH:mm:ss";

        /// <summary>
        /// Search keys that are joined as key:value, such as status:managed or sync:&lt;from&gt;..,
        /// in the query strings built below.
        /// </summary>
        private const string QRY_STATUS = "status";
        private const string QRY_SYNC = "sync";

        /// <summary>
        /// Prefix for a serial-number search: a serial abc123 becomes the term id:abc123. It is
        /// used both for single-item imports and for single-device lookups.
        /// </summary>
        public const string QRY_SN = "id:";

        /// <summary>
        /// Retry defaults for ExecuteRequest. The wait grows linearly as 2000 ms times the retry
        /// number, so a request that keeps failing with transient errors is tried 20 times and
        /// sleeps 2+4+...+40 = 420 seconds in all before it gives up.
        /// </summary>
        public const int DEFAULT_MAX_RETRIES = 20;
        public const int DEFAULT_INITIAL_WAIT = 2000; // 2 seconds

        public const string DEFAULT_URL_PAGE_TO_AUTHORIZE = "gsuite/SyncWhatever";

        /// <summary>
        /// The rule supplies the tenant ID, filters, limits and logger, and also the session, so
        /// the constructor needs it to be non-null.
        /// </summary>
        private ImportRule _importRule;
        private DirectoryService _directoryService;
        private MqCensusSessionCore _session;

        /// <summary>
        /// Built lazily by ActionExecuter and then reused for the life of this connector.
        /// </summary>
        private GoogleActionExecuter _gActionExec;

        /// <summary>
        /// Age threshold in days. Integrations not run for longer, and assets not imported since
        /// midnight today minus 5 days, count as stale in the health check and in the not-synced
        /// verification.
        /// </summary>
        public const int MAX_INACTIVITY_DAYS = 5;

        public GoogleConnector(ImportRule importRule, DirectoryService directoryService)
        {
            _importRule = importRule;
            _directoryService = directoryService;
            // The session is read from the rule, so this connector and its rule always share one
            // session.
            _session = _importRule.Session;
        }

        public ImportRule ImportRule
        {
            get { return _importRule; }
        }

        public DirectoryService DirectoryService
        {
            get { return _directoryService; }
        }

        public GoogleActionExecuter ActionExecuter
        {
            get
            {
                // The first access builds the executer with this connector and the shared session;
                // later calls return the same instance.
                if (_gActionExec == null)
                {
                    _gActionExec = new GoogleActionExecuter(this, _session);
                }
                return _gActionExec;
            }
        }

        // For one organization OU
        public ChromeosdevicesResource.ListRequest GetDevicesRequest(string forOrgUnit = "",
            ChromeosdevicesResource.ListRequest.ProjectionEnum projection = ChromeosdevicesResource.ListRequest.ProjectionEnum.FULL)
        {
            // Convenience overload with a fresh parameter object and child OUs included, so the
            // Google query depends only on the rule filter and on the defaults of
            // ImportProcessParameters.
            ImportProcessParameters parameters = new ImportProcessParameters();
            return GetDevicesRequest(forOrgUnit, projection, parameters, true);
        }

        // For one organization OU
        public ChromeosdevicesResource.ListRequest GetDevicesRequest(string forOrgUnit, ChromeosdevicesResource.ListRequest.ProjectionEnum projection,
            ImportProcessParameters parameters, bool includeChildrenOUs)
        {
            // Stays null if building the request throws; the catch below logs the error and the
            // method returns that null or a partly configured request.
            ChromeosdevicesResource.ListRequest chromeRequest = null;
            try
            {
                chromeRequest = _directoryService.Chromeosdevices.List(_importRule.TenantID);
                // Pages hold 100 devices; callers fetch the rest through NextPageToken.
                chromeRequest.MaxResults = 100;
                // An empty or slash-only OU leaves the request unscoped, so it lists devices of
                // the whole tenant.
                SetOUFilter(chromeRequest, forOrgUnit, includeChildrenOUs);
                chromeRequest.OrderBy = ChromeosdevicesResource.ListRequest.OrderByEnum.SerialNumber;
                chromeRequest.Projection = projection;
                chromeRequest.SortOrder = ChromeosdevicesResource.ListRequest.SortOrderEnum.ASCENDING;

                // MaxValue is treated as no start time and is rewritten to MinValue on the
                // caller's own parameter object. MinValue then fails the 1900 check below, so no
                // sync window is added.
                if (parameters.ImportFromTS == DateTime.MaxValue)
                {
                    parameters.ImportFromTS = DateTime.MinValue;
                }

                // Source_Filter_2 holds raw Google search terms that start every device query
                // built for this rule.
                String queryParams = _importRule.Source_Filter_2;

                if (!string.IsNullOrEmpty(queryParams))
                {
                    // Terms are separated by whitespace; the extra spaces keep the rule's terms
                    // apart from the ones appended below.
                    queryParams += "  ";
                }
                // Only one of three filters is added, in this priority order: new registrations
                // since ImportFromTS, a single serial, or a last-sync window. A new-only query
                // gets register:<UTC from>.., an open-ended range.
                if (parameters.QueryNewEntitiesOnly)
                {
                    queryParams += " register:" + (parameters.ImportFromTS.ToUniversalTime().ToString(GOOGLE_DATETIME_SEARCH_FORMAT)) +
                        "..";
                }
                else if (!string.IsNullOrEmpty(parameters.ImportItemOnly))
                {
                    // Single-item mode appends id:<serial> and uses no time filter.
                    queryParams += " " + QRY_SN + parameters.ImportItemOnly;
                }
                else if (parameters.ImportFromTS > new DateTime(1900, 1, 1))
                {
                    // Open-ended range sync:<from>..; the optional end bound below closes it into
                    // from..until.
                    queryParams += " sync:" + (parameters.ImportFromTS.ToUniversalTime().ToString(GOOGLE_DATETIME_SEARCH_FORMAT)) + "..";

                    // MaxValue means no upper bound, so the range stays open.
                    if (parameters.ImportUntilTS != DateTime.MaxValue)
                    {
                        queryParams += (parameters.ImportUntilTS.ToUniversalTime().ToString(GOOGLE_DATETIME_SEARCH_FORMAT));
                    }
                }

                chromeRequest.Query = queryParams;
                // The log text mirrors the request's scope and filter; it is built only for
                // logging and does not change the request.
                String queryLog = "\n" + DateTime.Now + ": Querying devices from Google";
                if (!String.IsNullOrEmpty(forOrgUnit))
                {
                    if (includeChildrenOUs)
                    {
                        queryLog += ", inside the OU:'" + forOrgUnit + "' and all its children OUs,";
                    }
                    else
                    {
                        // For a single OU without children, this assignment replaces the
                        // timestamped text with a short tab-indented line, which matches the
                        // debug-level logging chosen below.
                        queryLog = "\tOU:'" + forOrgUnit + "' (not including children OUs)";
                    }
                }
                else
                {
                    queryLog += " from the root / and all children OUs,";
                }

                if (string.IsNullOrEmpty(queryParams))
                {
                    queryLog += " with NO additional filter/query for Google (all devices)";
                }
                else
                {
                    queryLog += "\t\t[filter: '" + queryParams + "'  (Times are UTC) ]";
                }

                // Queries for one OU without children are logged only at debug level. The other
                // scopes are logged at normal level, with a note that more filtering happens after
                // the query.
                if (!String.IsNullOrEmpty(forOrgUnit) && !includeChildrenOUs)
                {
                    _importRule.Logger.LogInformation(queryLog, MqEventLog.EventLogLevel.DBG_DISPLAY);
                }
                else
                {
                    queryLog += ". Other filters might be applied after on the BRAVOVIO side.";
                    _importRule.Logger.LogInformation(queryLog);
                }
            }
            catch (Exception e)
            {
                // Errors are logged and swallowed, so the caller must check the returned request
                // for null.
                MqEventLog.LogError(e);
            }
            return chromeRequest;
        }

        // Only one org unit
        public ChromeosdevicesResource.ListRequest GetAllDevicesRequest(string forOrgUnit, ChromeosdevicesResource.ListRequest.ProjectionEnum projection,
            bool includeChildrenOUs, bool onlyActive)
        {
            ChromeosdevicesResource.ListRequest chromeRequest = null;
            try
            {
                chromeRequest = _directoryService.Chromeosdevices.List(_importRule.TenantID);
                chromeRequest.MaxResults = 300; // maximum allowed by google
                SetOUFilter(chromeRequest, forOrgUnit, includeChildrenOUs);
                chromeRequest.OrderBy = ChromeosdevicesResource.ListRequest.OrderByEnum.SerialNumber;
                chromeRequest.Projection = projection;
                chromeRequest.SortOrder = ChromeosdevicesResource.ListRequest.SortOrderEnum.ASCENDING;

                // Unlike GetDevicesRequest, no time or serial terms are added here, only the
                // rule's raw filter and, when requested, the status term.
                String queryParams = _importRule.Source_Filter_2;

                if (onlyActive)
                {
                    if (!string.IsNullOrEmpty(queryParams))
                    {
                        queryParams += "  ";
                    }
                    // onlyActive limits the list to managed devices. For example, a rule filter X
                    // becomes "X   status:managed ", and an empty filter becomes " status:managed
                    // ".
                    queryParams += $" {QRY_STATUS}:managed ";
                }

                chromeRequest.Query = queryParams;
                // Same scope logging as in GetDevicesRequest, including the shorter debug-only
                // line for a single OU without children.
                String queryLog = "\n" + DateTime.Now + ": Querying devices from Google";
                if (!String.IsNullOrEmpty(forOrgUnit))
                {
                    if (includeChildrenOUs)
                    {
                        queryLog += ", inside the OU:'" + forOrgUnit + "' and all its children OUs,";
                    }
                    else
                    {
                        queryLog = "\tOU:'" + forOrgUnit + "' (not including children OUs)";
                    }
                }
                else
                {
                    queryLog += " from the root / and all children OUs,";
                }

                if (string.IsNullOrEmpty(queryParams))
                {
                    queryLog += " with NO additional filter/query for Google (all devices)";
                }
                else
                {
                    queryLog += "\t\t[filter: '" + queryParams + "'  (Times are UTC) ]";
                }

                if (!String.IsNullOrEmpty(forOrgUnit) && !includeChildrenOUs)
                {
                    _importRule.Logger.LogInformation(queryLog, MqEventLog.EventLogLevel.DBG_DISPLAY);
                }
                else
                {
                    queryLog += ". Other filters might be applied after on the BRAVOVIO side.";
                    _importRule.Logger.LogInformation(queryLog);
                }
            }
            catch (Exception e)
            {
                MqEventLog.LogError(e);
            }
            return chromeRequest;
        }

        public int CountDevices()
        {
            int total = 0;
            try
            {
                // Both the rule and the directory service must be set; otherwise only a notice is
                // logged.
                if (_importRule != null && _directoryService != null)
                {
                    // Source_Filter_1 lists the OUs to count as a multi-choice value. Each OU is
                    // counted on its own with its children included, so when a parent and a child
                    // OU are both listed, the child's devices appear in both counts.
                    MultiChoiceValues ous = new MultiChoiceValues(_importRule.Source_Filter_1);
                    _importRule.Logger.LogInformation("Counting the number of devices per Org Unit for tenant:" + _importRule.TenantID + ". Number of OUs: " +
                                                      ous.Values.Count);
                    // The header is committed to the log so it is saved before the per-OU requests
                    // run.
                    _importRule.CommitLog(MqCensusSessionConfig.CONFIRMATION_MSG_TYPE);


                    foreach (string ou in ous.Values)
                    {
                        CountDevicesInOU(_importRule, ou, _directoryService);
                    }

                    _importRule.Logger.LogInformation("Finished counting devices per Org Unit");
                }
                else
                {
                    MqEventLog.LogInformation("The Google Directory Service is null");
                }
                // The returned total is the rule's TotalProcessed; the per-OU counts are only
                // written to the log.
                total = _importRule.TotalProcessed;
                _importRule.CommitLog(MqCensusSessionConfig.CONFIRMATION_MSG_TYPE);
            }
            catch (Exception e)
            {
                MqEventLog.LogError(e);
            }
            return total;
        }

        private void CountDevicesInOU(ImportRule importRule, string orgUnit, DirectoryService directoryService)
        {
            try
            {
                if (null != directoryService)
                {
                    // Only TotalProcessed of this progress object is used, as a running device
                    // count for this OU.
                    ProgressOfItemsProcessed progress = new ProgressOfItemsProcessed
                    {
                        CurrentPage = 0,
                        LastItemProcessed = "",
                        PageSize = 100,
                        TotalProcessed = 0
                    };

                    // The BASIC projection is enough for counting and returns fewer fields per
                    // device. Child OUs are included through the two-argument overload.
                    var getDevicesRequest = GetDevicesRequest(orgUnit, ChromeosdevicesResource.ListRequest.ProjectionEnum.BASIC);
                    bool doNotTryAgain;
                    var chromeDevices = ExecuteRequest(getDevicesRequest, importRule, out doNotTryAgain);
                    IList<ChromeOsDevice> devicesPage = chromeDevices.Chromeosdevices;
                    // Loops page by page: for example, 230 devices at 100 per page come back as
                    // 100, 100 and 30, giving 230. The loop ends when no NextPageToken is left or
                    // when ExecuteRequest reports an authorization failure.
                    while (devicesPage != null && !doNotTryAgain)
                    {
                        progress.TotalProcessed += devicesPage.Count;
                        if (!string.IsNullOrEmpty(chromeDevices.NextPageToken))
                        {
                            // Reusing the same request with the next token fetches the following
                            // page with identical filters.
                            getDevicesRequest.PageToken = chromeDevices.NextPageToken;
                            chromeDevices = GoogleConnector.ExecuteRequest(getDevicesRequest, importRule, out doNotTryAgain);
                            devicesPage = chromeDevices.Chromeosdevices;
                        }
                        else
                        {
                            devicesPage = null;
                        }
                    }

                    string count = "The number of devices in Org Unit :" + orgUnit + " is: " + progress.TotalProcessed;
                    importRule.Logger.LogInformation(count);
                    importRule.CommitLog(MqCensusSessionConfig.CONFIRMATION_MSG_TYPE);
                }
            }
            catch (Exception e)
            {
                MqEventLog.LogError(e);
            }
        }

        private static bool ShouldRetryOnException(Exception e)
        {
            bool needToRetry = false;
            // Matching is done on the lowercased exception message, so only the server, rate-limit
            // and quota errors listed below are retried, and any other failure ends the attempts
            // at once. The ratelimitexceeded check also covers userratelimitexceeded, because it
            // is a substring of it.
            string message = e.Message.ToLower();

            if (message.Contains("internalservererror") || //"The service reports its state is Internal Server Error. The reason is: Internal Error."
                message.Contains("userratelimitexceeded") || //"userRateLimitExceeded"
                message.Contains("ratelimitexceeded") || //"Rate Limit Exceeded
                message.Contains("request rate higher") || //"Request rate higher than configured."
                message.Contains("quotaexceeded")) //"quotaExceeded"
            {
                needToRetry = true;
            }
            return needToRetry;
        }

        /// <summary>
        /// Executes the google request and handled transient failures with automatic retry
        /// </summary>
        public static TResponse ExecuteRequest<TResponse>(DirectoryBaseServiceRequest<TResponse> request, ImportRule importRule, out bool doNotTryAgain)
        {
            // Uses 20 attempts with a 2000 ms base wait; see the constants above.
            return ExecuteRequest(request, GoogleConnector.DEFAULT_MAX_RETRIES, GoogleConnector.DEFAULT_INITIAL_WAIT, importRule, out doNotTryAgain);
        }

        /// <summary>
        /// Executes the google request and handled transient failures with automatic retry
        /// </summary>
        public static TResponse ExecuteRequest<TResponse>(DirectoryBaseServiceRequest<TResponse> request, int maxRetries, int initialWaitBeforeRetry, ImportRule importRule, out bool doNotTryAgain)
        {
            // Counts only transient failures; a successful call or a non-transient error leaves
            // the loop through break.
            int retryCount = 0;
            doNotTryAgain = false;
            // Returned unchanged, as default (null for the API's response classes), when every
            // attempt fails or a non-transient error occurs. doNotTryAgain then tells the caller
            // whether to stop sending further requests.
            TResponse response = default(TResponse);
            while (retryCount < maxRetries)
            {
                // Rebuilt for each attempt. It carries the serialized REST path and is used for
                // debug logging and for the error and notification text.
                string requestDetail = "Sending request to Google method:" + request.MethodName + " for the Integration ID:" + importRule.ID + ", Request: " + request.RestPath.JSON_Serialize();
                try
                {
                    MqEventLog.LogInformation(requestDetail, MqEventLog.EventLogLevel.DBG_DISPLAY);

                    // Execute is synchronous; on success the loop breaks with the response.
                    response = request.Execute();
                    break;
                }
                catch (Exception e)
                {
                    if (ShouldRetryOnException(e))
                    {
                        retryCount++;
                        // Linear backoff: with the default 2000 ms base, retry 1 waits 2 s, retry
                        // 2 waits 4 s and retry 3 waits 6 s. The calling thread is blocked during
                        // each wait.
                        Thread.Sleep(initialWaitBeforeRetry * retryCount);
                    }
                    else
                    { // Any other error, stop and notify us. 
                        MqEventLog.LogError(e, requestDetail);

                        // Authorization-type failures raise a system notification and set
                        // doNotTryAgain. The paging loops and batch loops in this class check that
                        // flag and stop sending requests that would fail the same way.
                        if (ResetAuthenticationNeeded(e.Message))
                        {
                            var systemNotifier = new SystemNotification(importRule.Session);
                            string notificationMessage = "Invalid Google Token. Invalid Grant or Expired in the system:\n" +
                                                         $"{SystemNotification.COMPUTER_INFO} {requestDetail}\nPlease attend.";
                            string notificationTitle = "Invalid Google Token";
                            systemNotifier.NotifyVector(notificationTitle, notificationMessage, VZClientVNS.Category.WEB_BASED_UI, VZClientVNS.Subcategory.GOOGLE);
                            doNotTryAgain = true;
                            break;
                        }
                        // Other non-transient errors end the retries but leave doNotTryAgain
                        // false, so a caller goes on with its next request.
                        break;
                    }
                }
            }
            return response;
        }

        public static string CheckAssetSyncIsHealthy(MqCensusSessionCore session)
        {
            string log = "";
            try
            {
                // The health check fills log with its findings. Only an unhealthy result leads to
                // a support ticket, and the log is returned either way.
                if (!AssetSyncIsHealthy(session, ref log))
                {
                    String subject = "Google Sync may need to be verified";
                    string info = "Please verify the synchronization of Google assets is functioning correctly in the computer:\n" +
                                       "<Local Computer Info>" + log + "\nPlease attend.";

                    VZClientVNS vns = new VZClientVNS();
                    // The customer ID is looked up by the session's public URL, and the ticket is
                    // filed under the web UI and Google categories.
                    int customerID = vns.GetCustomerID(session.PublicURL(), session);
                    vns.SubmitTicket(customerID, session.PublicURL(), subject, info,
                         VZClientVNS.Category.WEB_BASED_UI, VZClientVNS.Subcategory.GOOGLE);
                }
            }
            catch (Exception e)
            {
                MqEventLog.LogError(e);
            }
            return log;
        }


        private static bool AssetSyncIsHealthy(MqCensusSessionCore session, ref string log)
        {
            bool hasProblem = false;
            // Overwrites whatever the caller passed in, so the log holds only this run's report.
            log = "\nAnalyzing the Google integrations...\n";
            try
            {
                var assetsProject = session.Projects.Get(VNProject.ProjTemplate.ASSETS);
                // The record counts below must see all assets regardless of the session's access
                // rules. The accessibility context is therefore switched off here and restored at
                // the end of the try block.
                bool oldAccContext = assetsProject.Records.QueryEngine.AddAccessibilityContext;
                assetsProject.Records.QueryEngine.AddAccessibilityContext = false;

                // Each Google integration of the session is checked; disabled ones are only listed
                // with their last run time.
                var importRuleIDs = session.ConfigurationItems.GetGoogleIntegrationIDs();
                foreach (int importRuleID in importRuleIDs)
                {
                    var importRule = ImportRuleCollection.Get(importRuleID, session);
                    if (importRule != null && importRule.Enabled)
                    {
                        log += "\nIntegration ID: " + importRuleID + ".\nThe last time it ran was on " + importRule.ScheduledTask.LastRun;
                        // TimeSpan.Days counts whole days. A last run 5 days and 20 hours ago
                        // gives 5 and passes, while a run 6 days ago gives 6 and marks a problem.
                        if ((DateTime.Now - importRule.ScheduledTask.LastRun).Days > MAX_INACTIVITY_DAYS)
                        {
                            log += "... NOT OK";
                            hasProblem = true;
                        }
                        else
                        {
                            log += "...OK";
                        }
                        // Total_Processed2, Total_Added2 and Total_Synchronized2 are the rule's
                        // stored counters from its last run. They are reported but not judged,
                        // apart from the zero warning below.
                        int processedCi = importRule.DtsRecord.GetFieldValueL(ConfigurationItem.DtsFields.Total_Processed2);
                        log += "\nTotal processed last time (Configuration Item):" + processedCi;

                        int changes = importRule.DtsRecord.GetFieldValueL(ConfigurationItem.DtsFields.Total_Added2) +
                                      importRule.DtsRecord.GetFieldValueL(ConfigurationItem.DtsFields.Total_Synchronized2);
                        log += "\nTotal added or synchronized last time (Configuration Item):" + changes;

                        DateTime daysAgo = DateTime.Today.AddDays(-MAX_INACTIVITY_DAYS);

                        // Counts the assets this rule imported since midnight five days ago; this
                        // count is the numerator of the percentage check.
                        int totalImportedInVZ = importRule.CountImportedSince_Assets(assetsProject, daysAgo);
                        log += "\nTotal imported in the assets project since " + MAX_INACTIVITY_DAYS + " days ago (" + DateTime.Today.AddDays(-MAX_INACTIVITY_DAYS) + "): " + totalImportedInVZ;
                        if (processedCi == 0)
                        {
                            log += "\nTotal processed last time: 0 ??? ... Not necessarily a problem if they have not been updated or only users are imported.";
                        }

                        // Active assets whose integration source is this rule form the denominator
                        // of the ratio.
                        ConditionExpressionCollection conditions = new ConditionExpressionCollection();
                        conditions.AndEquals(assetsProject.Fields.GetField(Asset.DtsFields.IntegrationSource), importRule.ID);
                        conditions.AndEquals(assetsProject.Fields.GetField(Asset.DtsFields.State), Asset.StateAsInt.ACTIVE);
                        int totalActive = assetsProject.Records.GetCount(conditions);

                        log += "\nTotal active in the assets project from this Google source:" + totalActive;

                        int percent = 0;
                        if (totalActive > 0)
                        {
                            // Integer percentage of recently imported assets against active ones:
                            // 170 of 200 gives 85 and passes, while 169 of 200 gives 84 and marks
                            // a problem. The ratio is skipped when no asset is active, which
                            // avoids dividing by zero.
                            percent = Math.Abs(totalImportedInVZ * 100 / totalActive);
                            if (percent >= 85)
                            {
                                log += $"\nThe % of assets synchronized recently vs the total active is good ({percent}%) ...OK";
                            }
                            else
                            {
                                log += $"\nThe % of assets synchronized recently vs the total active is NOT great ({percent}%). Maybe this is Not OK unless these assets are retired in Google but not in BRAVOVIO.";
                                hasProblem = true;
                            }
                        }
                    }
                    else
                    {
                        // The null-conditional keeps a missing rule from throwing; the date part
                        // then prints as empty.
                        log += "\nThe integration ID: " + importRuleID + " is not enabled and was last run on:" + importRule?.ScheduledTask.LastRun;
                    }
                }
                MqEventLog.LogInformation(log, MqEventLog.EventLogLevel.DBG_DISPLAY);
                assetsProject.Records.QueryEngine.AddAccessibilityContext = oldAccContext;
            }
            catch (Exception e)
            {
                MqEventLog.LogError(e);
            }
            // True means healthy: no stale run and no low ratio was found.
            return !hasProblem;
        }

        public bool SuspendUser(UserAccount user)
        {
            bool revoked = false;
            try
            {
                // Only users linked to Google through ExternalID are touched; other users are
                // skipped without any log entry.
                if (!string.IsNullOrWhiteSpace(user.ExternalID))
                {
                    // A User object with only Suspended set to true is sent for the Google user
                    // whose id is the local ExternalID.
                    User googleUser = new User();
                    googleUser.Suspended = true;

                    _directoryService.Users.Update(googleUser, user.ExternalID).Execute();
                    MqEventLog.LogInformation("Google user with ID=" + user.ExternalID + " was suspended, VZ user: " + user.ID);
                }
            }
            catch (Exception e)
            {
                MqEventLog.LogError(e);
            }
            return revoked;
        }

        public void LoadOrganization()
        {
            try
            {
                // Needs both a directory service and a tenant; without either, the rule's
                // organization stays as it is.
                if (_directoryService != null && !string.IsNullOrEmpty(_importRule.TenantID))
                {

                    // Resolves only when the rule has no organization yet; an existing link is
                    // kept.
                    if (_importRule.Organization == null)
                    {
                        // First looks for a local organization whose external ID equals the Google
                        // tenant. On a hit it is linked and saved on the rule record; otherwise
                        // Google customer data is used to find one by email domain.
                        OrganizationAccount org = _session.Organizations.FindWithExternalID(_importRule.TenantID);
                        if (org == null)
                        {
                            LinkToOrganizationIfPossible(_directoryService, _importRule);
                        }
                        else
                        {
                            _importRule.Organization = org;
                            _importRule.DtsRecord.UpdateField(ConfigurationItem.DtsFields.Organization, org.ID);
                        }
                    }

                    if (_importRule.Organization != null)
                    {
                        MqEventLog.LogInformationDebug($"Using organization: {_importRule.Organization.ID} for Google tenant " +
                                                       $"{_importRule.TenantID}");
                    }
                    else
                    {
                        MqEventLog.LogInformation($"Organization is null for this Google tenant {_importRule.TenantID}");
                    }
                }
            }
            catch (Exception e)
            {
                MqEventLog.LogError(e);
            }
        }

        private void LinkToOrganizationIfPossible(DirectoryService directoryService, ImportRule importRule)
        {
            try
            {
                // Resolution goes through up to three sources while the email stays blank: the
                // customer record's domain, then the tenant's first domain, then the user-email
                // route.
                UserAccountBase org = ResolveOrganizationFromGoogleCustomer(directoryService, importRule.TenantID);
                if (string.IsNullOrWhiteSpace(org.Email))
                {
                    ResolveOrganizationDomainFromGoogleDomains(directoryService, org, importRule.TenantID);
                }
                if (string.IsNullOrWhiteSpace(org.Email))
                {
                    ResolveOrganizationDomainFromGoogleUserEmail(directoryService, org);
                }
                if (!string.IsNullOrEmpty(org.Email))
                {
                    // A bare domain is prefixed with info@, so the lookup by member email receives
                    // an address on that domain.
                    if (!org.Email.Contains("@"))
                    {
                        org.Email = "info@" + org.Email;
                    }
                    OrganizationAccount existingOrg = _session.Organizations.FindFromMemberEmail(org.Email);
                    if (existingOrg != null)
                    {
                        // An organization already bound to a different tenant is not relinked, and
                        // the warning asks for a manual choice in the UI. Otherwise the tenant ID
                        // is written as its ExternalID, so LoadOrganization finds it directly by
                        // external ID on later runs, and it is linked to the rule.
                        if (!string.IsNullOrEmpty(existingOrg.ExternalID) && existingOrg.ExternalID != ImportRule.TenantID)
                        {
                            MqEventLog.LogWarning("The organization :" + existingOrg.Name + " is using the email domain "
                                                  + org.Email + " but using a different the external customer id (Tenant) from Google: " + existingOrg.ExternalID + " instead of the one of the current Google integration " +
                                                  importRule.TenantID + "\nPlease set the Organization of the Google integration from the UI.");
                        }
                        else
                        {
                            MqEventLog.LogWarning("The organization :" + existingOrg.Name + " is already using the email domain " + org.Email +
                                                  " but not using the external customer id (Tenant) from Google: " + importRule.TenantID +
                                                  "\nUpdating the organization to have the external id for faster lookup.");
                            existingOrg.DtsRec.UpdateField(UserAccount.DtsFields.ExternalID, importRule.TenantID);
                            importRule.Organization = existingOrg;

                        }
                    }
                    else
                    {
                        // No local organization uses the domain, so the rule stays unlinked and
                        // only a warning is logged.
                        MqEventLog.LogWarning("No organization found that uses the email domain " + org.Email +
                                              ", which we need to link to the current Google integration " + importRule.TenantID +
                                              "\nPlease set the Organization of the Google integration from the UI.");
                    }


                }
            }
            catch (Exception e)
            {
                MqEventLog.LogError(e);
            }

        }

        /// <summary>
        /// Get the customer domain from the Google Api customer.Get
        /// </summary>
        private UserAccountBase ResolveOrganizationFromGoogleCustomer(DirectoryService directoryService, string tenantID)
        {
            // Returned even on failure, so callers test its Email rather than null. After an
            // exception it keeps whatever fields were set before the error.
            UserAccountBase org = new UserAccountBase();
            try
            {
                bool doNotTryAgain;
                // Runs through the retrying executor. The customer's domain goes into Email and
                // the tenant becomes the ExternalID.
                Customer customer = ExecuteRequest(directoryService.Customers.Get(tenantID), ImportRule, out doNotTryAgain);
                org.Email = customer.CustomerDomain;
                org.ExternalID = tenantID;
                org.Name = customer.PostalAddress?.OrganizationName;
                // Without a postal organization name, the domain is used instead, giving
                // "Organization: <domain>".
                if (string.IsNullOrEmpty(org.Name))
                {
                    org.Name = "Organization: " + org.Email;
                }
                // The postal country code is mapped to a country name and then to a local location
                // by short name; an unknown country leaves LocationID unset.
                string countryName = VNLocationCollection.GetCountryName(customer.PostalAddress?.CountryCode);
                if (!string.IsNullOrEmpty(countryName))
                {
                    var location = _session.Locations.GetByShortName(countryName, null);
                    if (location != null)
                    {
                        org.LocationID = location.ID;
                    }

                }
                MqEventLog.LogInformation("Customer domain from customers is:" + org.Email +
                                            $"\nExternal ID: {org.ExternalID} Alt email: {customer.AlternateEmail} " +
                                              $"\nOrg name: {org.Name} \nCountry: {countryName}");
            }
            catch (Exception e)
            {
                MqEventLog.LogError("Error using Google customer entity. Error:" + e);
            }
            return org;
        }

        /// <summary>
        /// Get the domain from the Google Api domains.List
        /// </summary>
        private void ResolveOrganizationDomainFromGoogleDomains(DirectoryService directoryService, UserAccountBase org, string tenantID)
        {
            try
            {
                MqEventLog.LogInformation("Trying to get the domains from the Google account (may fail due to permissions):" + tenantID);
                // Called without the retry wrapper. A permission error is caught below and leaves
                // Email unchanged, so the next fallback can run.
                Domains2 resultDomains = directoryService.Domains.List(tenantID).Execute();

                // Takes the first domain returned; an empty list throws here and is handled in the
                // same way.
                org.Email = resultDomains.Domains[0].DomainName;
                MqEventLog.LogInformation("Got the Google account Customer domains:" + org.Email);
            }
            catch (Exception e)
            {
                MqEventLog.LogError("Error using Google domains:" + e);
            }


        }

        private void ResolveOrganizationDomainFromGoogleUserEmail(DirectoryService directoryService,
            UserAccountBase org)
        {
        }

        public string GetOUID(string ouName)
        {
            try
            {
                // Slashes are trimmed at both ends, so /Sales/ becomes Sales, before Google is
                // asked for the OU; its details are written to the rule log.
                ouName = ouName.Trim('/');
                OrgUnit orgU = _directoryService.Orgunits.Get(_importRule.TenantID, ouName).Execute();
                _importRule.Logger.LogInformation("OrgUnit details:" + orgU.JSON_Serialize());
                var ouid = orgU.OrgUnitId;
            }
            catch (Exception e)
            {
                MqEventLog.LogError(e);
            }
            return ouName;
        }

        public IEnumerable<string> GetAllOUChildren(string ouName)
        {
            IEnumerable<string> subOUs = null;
            try
            {
                ouName = ouName.Trim('/');
                OrgunitsResource.ListRequest orgunitsListRequest = _directoryService.Orgunits.List(_importRule.TenantID);
                // Type All asks for every descendant OU below the path, not only the direct
                // children.
                orgunitsListRequest.Type = OrgunitsResource.ListRequest.TypeEnum.All;
                orgunitsListRequest.OrgUnitPath = ouName;
                IList<OrgUnit> subOrgUnits = orgunitsListRequest.Execute().OrganizationUnits;
                int numChildren = 0;
                if (subOrgUnits != null)
                {
                    // Select is deferred: Count enumerates it once here and callers enumerate it
                    // again. The result stays null when Google returns no OUs or the request
                    // fails, so callers must handle null.
                    subOUs = subOrgUnits.Select(x => x.OrgUnitPath);
                    numChildren = subOUs.Count();
                }
                _importRule.Logger.LogInformation($"OrgUnit [{ouName}] has a total of {numChildren} child OUs.", MqEventLog.EventLogLevel.DBG_DISPLAY);
            }
            catch (Exception e)
            {
                MqEventLog.LogError(e);
            }

            return subOUs;
        }

        // Heavy object SDK
        private ChromeOsDevice GetDeviceFromGoogle(string sn, ChromeosdevicesResource.ListRequest.ProjectionEnum projection, string inOrgUnit,
            out bool doNotTryAgain)
        {
            ChromeOsDevice device = null;
            doNotTryAgain = false;
            try
            {
                // Without a serial, no request is sent and null is returned.
                if (!string.IsNullOrEmpty(sn))
                {
                    ChromeosdevicesResource.ListRequest request = _directoryService.Chromeosdevices.List(_importRule.TenantID);
                    request.OrderBy = ChromeosdevicesResource.ListRequest.OrderByEnum.SerialNumber;
                    request.Projection = projection;
                    request.SortOrder = ChromeosdevicesResource.ListRequest.SortOrderEnum.ASCENDING;
                    // An empty OU leaves the search tenant-wide; a given OU is searched without
                    // its children.
                    SetOUFilter(request, inOrgUnit, false);
                    // Searches by serial with id:<sn> and returns only the first match. If several
                    // devices match, the one first in ascending serial order is returned.
                    request.Query = QRY_SN + sn;
                    String log = "\n" + DateTime.Now + ": Querying the device from Google with SN: " + sn;
                    ChromeOsDevices googleDevices = GoogleConnector.ExecuteRequest(request, ImportRule, out doNotTryAgain);
                    int googleCount = 0;
                    // An authorization stop or an empty result leaves the count at 0, so null is
                    // returned; the caller can read doNotTryAgain to tell the two cases apart.
                    if (googleDevices != null && googleDevices.Chromeosdevices != null && !doNotTryAgain)
                    {
                        googleCount = googleDevices.Chromeosdevices.Count;
                    }
                    log += "Google returned: " + googleCount + " devices ";
                    if (googleCount > 0)
                    {
                        device = googleDevices.Chromeosdevices[0];
                    }
                }
                else
                {
                    MqEventLog.LogWarning("Getting device details from Google but no Serial Number specified.");
                }
            }
            catch (Exception e)
            {
                MqEventLog.LogError(e);
            }
            return device;
        }

        // Heavy object SDK
        public ChromeOsDevice GetDeviceDetailsFromGoogle(string sn, out bool doNotTryAgain)
        {
            // Full device details, searched across the whole tenant.
            return GetDeviceFromGoogle(sn, ChromeosdevicesResource.ListRequest.ProjectionEnum.FULL, "", out doNotTryAgain);
        }

        // Light object SDK
        public ChromeOsDevice GetBasicDeviceFromGoogle(string sn, out bool doNotTryAgain)
        {
            // Basic fields only, searched across the whole tenant.
            return GetDeviceFromGoogle(sn, ChromeosdevicesResource.ListRequest.ProjectionEnum.BASIC, "", out doNotTryAgain);
        }

        /// <summary>
        /// Walks every device of the tenant. For devices linked to a local asset with a different
        /// OU, it moves the device in Google to the local OU, provided the asset is allowed to
        /// sync; in this pass the local OU wins.
        /// </summary>
        public void UpdateOUOfDevicesInGoogle()
        {
            try
            {
                if (_directoryService != null)
                {
                    MqEventLog.LogInformation("Getting list for Directory Name:" + _directoryService.Name, MqEventLog.EventLogLevel.DBG_DISPLAY);
                    ProgressOfItemsProcessed progress = new ProgressOfItemsProcessed
                    {
                        CurrentPage = 0,
                        LastItemProcessed = "",
                        PageSize = 100,
                        TotalProcessed = 0
                    };

                    // Default request: all OUs with children, 100 per page, with the query built
                    // from the rule filter and default parameters.
                    ChromeosdevicesResource.ListRequest getDevicesRequest = GetDevicesRequest();

                    // Pages here are fetched with Execute directly, so there is no retry and no
                    // doNotTryAgain, and an exception ends the whole run in the catch below.
                    ChromeOsDevices chromeDevices = getDevicesRequest.Execute();
                    if (chromeDevices != null)
                    {
                        while (chromeDevices != null && chromeDevices.Chromeosdevices != null)
                        {
                            progress.CurrentPage++;

                            UpdateOUOfDevicesInGoogle(chromeDevices.Chromeosdevices, progress);

                            progress.OnPageComplete("Update OU Of Devices In Google", _importRule);

                            // Stops after the last page or once TotalProcessed reaches
                            // MaxToProcess, where 0 means no limit. The check runs only after a
                            // whole page, so a limit of 250 stops after the third page with 300
                            // processed.
                            if (!string.IsNullOrEmpty(chromeDevices.NextPageToken) && (progress.TotalProcessed < _importRule.MaxToProcess || _importRule.MaxToProcess == 0))
                            {
                                // Get next pages
                                getDevicesRequest.PageToken = chromeDevices.NextPageToken;
                                chromeDevices = getDevicesRequest.Execute();
                            }
                            else
                            {
                                // Reached both when the limit is hit and after the last page, so
                                // this message appears in either case.
                                MqEventLog.LogInformation("Limit of " + _importRule.MaxToProcess + " items to process. 0 means no limit.");
                                break;
                            }

                        }
                    }
                    MqEventLog.LogInformation("Finished for Tenant:" + _importRule.TenantID + ", total items processed: " + progress.TotalProcessed, MqEventLog.EventLogLevel.DBG_DISPLAY);
                }
                else
                {
                    MqEventLog.LogInformation("The Google Directory Service is null");
                }
            }
            catch (Exception e)
            {
                MqEventLog.LogError(e);
            }
        }

        private void UpdateOUOfDevicesInGoogle(IList<ChromeOsDevice> chromeDevicesPage, ProgressOfItemsProcessed processProgress)
        {
            try
            {
                // The assets project is fetched once per page.
                var assetsProject = _session.Projects.Get(VNProject.ProjTemplate.ASSETS);

                foreach (ChromeOsDevice device in chromeDevicesPage)
                {
                    String currentOU = device.OrgUnitPath;

                    // Assets are matched by an ExternalID equal to the Google DeviceId, not by
                    // serial.
                    DtsRecord assetRec = assetsProject.Records.GetRecordWithExternalID(device.DeviceId);
                    UpdateOUDeviceInGoogle(device, assetRec);

                    processProgress.LastItemProcessed = device.SerialNumber;
                    // Counted even when no asset matched, so the limit counts devices seen rather
                    // than assets changed.
                    processProgress.TotalProcessed++;

                }
            }
            catch (Exception e)
            {
                MqEventLog.LogError(e);
            }
        }

        private void UpdateOUDeviceInGoogle(ChromeOsDevice device, DtsRecord assetRec)
        {
            try
            {
                string googleOU = device.OrgUnitPath;
                // Devices with no linked asset are skipped.
                if (assetRec != null)
                {
                    var vzOU = assetRec.GetFieldValueS(Asset.DtsFields.Organizational_Unit);
                    // The OUs are compared with DtsField_Text.Equal. When they differ, the Google
                    // device is moved to the local OU, not the other way round.
                    if (!DtsField_Text.Equal(googleOU, vzOU))
                    {
                        MqEventLog.LogInformation("Asset ID:" + assetRec.ID + " has an OU in VZ:\n" + vzOU + " but the OU in Google is:\n" + googleOU,
                            MqEventLog.EventLogLevel.LOGLEV_INFO_DATA_MOVEMENTS);
                        Asset asset = new Asset(assetRec);
                        // ExternalID is set from the Google device, so the move targets this exact
                        // device.
                        asset.ExternalID = device.DeviceId;
                        UpdateOUOfDeviceInGoogleIfAllowed(asset, vzOU);
                    }
                    else
                    {
                        MqEventLog.LogInformation("Asset ID:" + assetRec.ID + " has an OU in VZ:\n" + vzOU + " and it is in sync with the OU in Google.",
                            MqEventLog.EventLogLevel.DBG_DISPLAY);
                    }
                }
            }
            catch (Exception e)
            {
                MqEventLog.LogError(e);
            }
        }

        public bool UpdateOUOfDeviceInGoogleIfAllowed(Asset asset, string newOU)
        {
            bool moved = false;
            // Moves happen only for assets that match the stored query
            // QUERY_ASSETS_IS_ALLOWED_SYNC_IN_GOOGLE; otherwise false is returned and Google is
            // left untouched.
            VNQuery query = asset.DtsRecAsset.Project.Queries.Get(VNQuery.QUERY_ASSETS_IS_ALLOWED_SYNC_IN_GOOGLE);
            if (asset.DtsRecAsset.InQuery(query))
            {
                moved = UpdateOUOfDeviceInGoogle(asset.ExternalID, newOU);
            }
            return moved;
        }

        public bool UpdateOUOfDeviceInGoogle(string deviceID, string newOU)
        {
            bool moved = false;
            MqEventLog.LogInformation("Moving Google device:" + deviceID + " to OU:" + newOU);
            try
            {
                if (_importRule != null)
                {
                    ChromeOsMoveDevicesToOu ouObj = new ChromeOsMoveDevicesToOu();
                    // MoveDevicesToOu accepts a batch of IDs; here the batch holds a single device
                    // ID.
                    ouObj.DeviceIds = new[] { deviceID };
                    string response = _directoryService.Chromeosdevices.MoveDevicesToOu(ouObj, _importRule.TenantID, newOU).Execute();
                    // An empty response string counts as success; any text is logged as an error
                    // and false is returned.
                    if (string.IsNullOrEmpty(response))
                    {
                        moved = true;
                    }
                    else
                    {
                        MqEventLog.LogError("Error: " + response);
                    }
                }
            }
            catch (Exception e)
            {
                MqEventLog.LogError(e);
            }
            return moved;
        }


        public void UpdateOUOfDevicesInGoogle_ModifiedSince(DateTime modifiedSinceTS)
        {
            try
            {
                VNProject assetsProject = _session.Projects.Get(VNProject.ProjTemplate.ASSETS);
                ConditionExpressionCollection conditions = new ConditionExpressionCollection();
                // Candidates are assets from this rule that were updated on or after
                // modifiedSinceTS and also satisfy the allowed-sync query.
                conditions.AndEquals(assetsProject.Fields.GetField(Asset.DtsFields.IntegrationSource), _importRule.ID);
                conditions.AndGTE(assetsProject.Fields.GetField(Asset.DtsFields.UpdatedDate), modifiedSinceTS);
                // The stored query's conditions are cloned before being appended, so the shared
                // query object stays unchanged.
                ConditionExpressionCollection qryExpressionAllowed = assetsProject.Queries.Get(VNQuery.QUERY_ASSETS_IS_ALLOWED_SYNC_IN_GOOGLE).ConditionExpressions.Clone();
                conditions.AppendWithParentheses(qryExpressionAllowed);

                int totalOfRecords = 0;
                List<DtsRecord> assetRecords = assetsProject.Records.GetRecords(conditions, 0, false);
                if (assetRecords != null && assetRecords.Count > 0)
                {
                    totalOfRecords = assetRecords.Count;
                }
                MqEventLog.LogInformation("Starting to update the OU of devices in Google for assets modified since " +
                                          modifiedSinceTS + ". Number of assets to check:" + totalOfRecords);

                if (totalOfRecords > 0)
                {
                    foreach (var device in assetRecords)
                    {
                        // Each asset costs one Google lookup by serial with full projection,
                        // followed by the same OU comparison and move used in the tenant-wide
                        // pass.
                        ChromeOsDevice gDevice = GetDeviceDetailsFromGoogle(device.GetFieldValueS(Asset.DtsFields.SerialNumber), out bool doNotTryAgain);
                        if (gDevice != null)
                        {
                            UpdateOUDeviceInGoogle(gDevice, device);
                        }

                        // An authorization failure stops the loop, so the remaining assets do not
                        // trigger the same error.
                        if (doNotTryAgain)
                        {
                            break;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                MqEventLog.LogError(e);
            }
        }

        //This method receives a list of assetids in BRAVOVIO that are in status Lost after they exceed the max of auto gen
        public bool OnLostDevices(int[] assetIDs)
        {
            bool done = false;
            try
            {
                MqEventLog.LogInformation("For assset id:" + string.Join(",", assetIDs));
                if (assetIDs != null && assetIDs.Count() > 0)
                {
                    VNProject assetsProject = _session.Projects.Get(VNProject.ProjTemplate.ASSETS);
                    FieldValueCollection newValues = new FieldValueCollection(assetsProject);

                    // All assets share one empty FieldValueCollection passed to
                    // OnAfterSave_ToLost; done becomes true once any asset is handled.
                    foreach (int assetID in assetIDs)
                    {
                        Asset asset = new Asset(assetsProject.Records.GetRecord(assetID));
                        if (asset != null)
                        {
                            AssetOnAfterSave.OnAfterSave_ToLost(newValues, asset);
                            done = true;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                MqEventLog.LogError(e);
            }
            return done;
        }

        public void SyncDevice(AssetBase asset)
        {
            try
            {
                ImportProcessParameters parameters = new ImportProcessParameters();
                SyncDevice(asset, parameters);
            }
            catch (Exception e)
            {
                MqEventLog.LogError(e);
            }
        }

        public void SyncDevice(AssetBase asset, ImportProcessParameters parameters)
        {
            try
            {
                // A blank serial is reloaded from the stored asset by its ID before syncing.
                if (String.IsNullOrWhiteSpace(asset.SerialNumber.Trim()))
                {
                    Asset asset1 = new Asset(_session.Projects.Get(VNProject.ProjTemplate.ASSETS), asset.ID);
                    asset.SerialNumber = asset1.SerialNumber;
                }
                // Only assets with no integration source (0) or owned by this rule are synced; an
                // asset owned by another integration only produces a warning.
                if (asset.IntegrationSource == 0 || asset.IntegrationSource == _importRule.ID)
                {
                    SyncDevice(asset.SerialNumber, parameters);
                }
                else
                {
                    MqEventLog.LogWarning("Cannot sync the device with Google serial number:" + asset.SerialNumber + " because the integration source is " + asset.IntegrationSource);
                }
            }
            catch (Exception e)
            {
                MqEventLog.LogError(e);
            }
        }

        private void SyncDevice(string serialNumber, ImportProcessParameters parameters)
        {
            try
            {
                if (!string.IsNullOrWhiteSpace(serialNumber))
                {
                    _importRule.Logger.LogInformation("Synchronizing with Google the asset with serial number: " + serialNumber,
                        MqEventLog.EventLogLevel.LOGLEV_INFO_IMPORTS);
                    // Changes the caller's parameters: the time window is cleared and
                    // ImportItemOnly holds the trimmed serial. SyncDevices then runs a single-item
                    // import, and GetDevicesRequest queries id:<serial> unless
                    // QueryNewEntitiesOnly is set, which takes priority there. Callers that reuse
                    // the object, like SyncDevices with a list, end up with the last serial in it.
                    parameters.ImportFromTS = DateTime.MinValue;
                    parameters.ImportItemOnly = serialNumber.Trim();
                    SyncDevices(parameters);
                }
            }
            catch (Exception e)
            {
                MqEventLog.LogError(e);
            }
        }

        public void SyncDevices(ImportProcessParameters parameters)
        {
            try
            {
                MqEventLog.LogInformation("Starting to sync devices with Google.", MqEventLog.EventLogLevel.DBG_DISPLAY);
                if (_importRule != null)
                {
                    // SYNC OUs
                    if (string.IsNullOrEmpty(parameters.ImportItemOnly) && !parameters.QueryNewEntitiesOnly)
                    {
                        // Full runs only: OU paths are refreshed in the OU choice list before the
                        // import, so the paths of imported assets already exist as choices.
                        SyncOUs(false);
                    }
                    GoogleAssetImporter assetImporter = new GoogleAssetImporter(_directoryService, _session, _importRule);
                    // Continuation is switched off on the caller's parameters before the importer
                    // runs.
                    parameters.UseImportContinuation = false;
                    assetImporter.Import(parameters);

                    if (string.IsNullOrEmpty(parameters.ImportItemOnly) && !parameters.QueryNewEntitiesOnly)
                    {
                        // Full runs then check deprovisioned devices. MinValue makes that pass
                        // start from the rule's Start_Date or, when that is unset, from its
                        // LastDeprovisionedTS.
                        SyncOldDeprovisionedDevicesOnly(DateTime.MinValue);
                    }

                    // The rule's import is finalized with the confirmation message type, after
                    // single-item runs as well.
                    _importRule.FinalizeImport(MqCensusSessionConfig.CONFIRMATION_MSG_TYPE);
                }
            }
            catch (Exception e)
            {
                MqEventLog.LogError(e);
            }
        }

        public bool OnLostAllDevices(DateTime onlyIfModifiedSince)
        {
            bool done = false;
            try
            {
                MqEventLog.LogInformation("Processing all the assets that are in status Lost, modified since:" + onlyIfModifiedSince);
                VNProject assetsProject = _session.Projects.Get(VNProject.ProjTemplate.ASSETS);

                ConditionExpressionCollection conditions = new ConditionExpressionCollection();
                // Selects LOST assets updated on or after the given time that also match the
                // allowed-sync query, then hands their IDs to OnLostDevices.
                conditions.AndEquals(assetsProject.Fields.GetField(Asset.DtsFields.Status), Asset.StatusAsInt.LOST);
                conditions.AndGTE(assetsProject.Fields.GetField(Asset.DtsFields.UpdatedDate), onlyIfModifiedSince);
                ConditionExpressionCollection qryExpressionAllowed = assetsProject.Queries.Get(VNQuery.QUERY_ASSETS_IS_ALLOWED_SYNC_IN_GOOGLE).ConditionExpressions.Clone();
                conditions.AppendWithParentheses(qryExpressionAllowed);

                int[] assetIds = assetsProject.Records.GetIDs(conditions, 0);
                OnLostDevices(assetIds);
            }
            catch (Exception e)
            {
                MqEventLog.LogError(e);
            }
            return done;
        }

        public void SyncOUs(bool logList = false)
        {
            try
            {
                _importRule.Logger.LogInformation("Starting to synchronize the list of OUs for the tenant ID:" + _importRule.TenantID + " at " + DateTime.Now);
                OrgunitsResource.ListRequest listReq = _directoryService.Orgunits.List(_importRule.TenantID);
                // Type All lists every OU of the tenant. Only paths are stored, and OUs removed in
                // Google are not taken off the choice list.
                listReq.Type = OrgunitsResource.ListRequest.TypeEnum.All;
                IList<OrgUnit> items = listReq.Execute().OrganizationUnits;
                // OU paths are kept as choice values of the assets' Organizational_Unit field.
                CyneZo.ChoiceTable cTable = _session.Projects.Get(VNProject.ProjTemplate.ASSETS).Fields.GetField(Asset.DtsFields.Organizational_Unit).ChoiceValues;
                foreach (var ou in items)
                {
                    if (logList)
                    {
                        _importRule.Logger.LogInformation(ou.OrgUnitPath + ", " + ou.Name + ", " + ou.OrgUnitId);
                    }
                    var orgPath = ou.OrgUnitPath;
                    // A path not yet present is added to the database; an existing one only has
                    // its imported timestamp refreshed.
                    ChoiceValue cv = cTable.GetChoice(orgPath);
                    if (cv == null)
                    {
                        cTable.AddChoiceToDB(orgPath);
                    }
                    else
                    {
                        cv.SetImportedTS(cTable);
                    }
                }

                // With logList set, the rule log is committed so the listing is saved.
                if (logList)
                {
                    _importRule.Logger.LogInformation("Finished listing all OUs.");
                    _importRule.CommitLog(MqCensusSessionConfig.CONFIRMATION_MSG_TYPE);
                }
            }
            catch (Exception e)
            {
                MqEventLog.LogError(e);
            }
        }

        public void ReconcileGoogleDevicesWithVZAssets(bool importMissingItems)
        {
            try
            {
                GoogleAssetImporter assetImporter = new GoogleAssetImporter(_directoryService, _session, _importRule);
                // Preset reconciliation: existing assets are reconciled and linked, no detail
                // report is produced, differing OUs are taken from Google, and missing devices are
                // imported only when requested.
                GoogleAssetImporter.ReconciliationParams reconParams = new GoogleAssetImporter.ReconciliationParams
                {
                    ReconcileExistingAssets = true,
                    LinkAssetWithGoogle = true,
                    ReportDetails = false,
                    IfOUIsDifferentGetFromGoogle = true,
                    ImportMissingItems = importMissingItems
                };
                assetImporter.ReconcileAndAddIfMissing(reconParams);
            }
            catch (Exception e)
            {
                MqEventLog.LogError(e);
            }
        }

        public void ReconcileGoogleDevicesWithVZAssets(GoogleAssetImporter.ReconciliationParams reconParams)
        {
            try
            {
                GoogleAssetImporter assetImporter = new GoogleAssetImporter(_directoryService, _session, _importRule);
                assetImporter.ReconcileAndAddIfMissing(reconParams);
            }
            catch (Exception e)
            {
                MqEventLog.LogError(e);
            }
        }

        /// <summary>
        /// IMPORTANT: Use this with the condition check in ALLOWED queries for Google sync. Otherwise it is dangerous.
        /// </summary>
        public bool UpdateDeviceInGoogle(DtsRecord assetRec, bool onlyUpdateIfGoogleValueEmpty, bool checkAssetIsInAllowedQuery)
        {
            bool wasUpdated = false;
            try
            {
                if (assetRec != null)
                {
                    // Loads only the listed fields; these are the values available to
                    // LoadFromAsset_ToUpdateInGoogle below.
                    AssetBase asset = new AssetBase(assetRec, Asset.DtsFields.Location, Asset.DtsFields.Allocated_To_Person,
                        Asset.DtsFields.AssetTag, Asset.DtsFields.Notes, Asset.DtsFields.Primary_User, Asset.DtsFields.Top_Console_User, Asset.DtsFields.SerialNumber, Asset.DtsFields.ExternalID);
                    MqEventLog.LogInformation("Device with Google id:" + asset.ExternalID, MqEventLog.EventLogLevel.DBG_DISPLAY);

                    bool allowedToUpdate = true;
                    // Callers that already filtered by the allowed-sync query pass false to skip
                    // this per-record check, as UpdateDevicesInGoogle does.
                    if (checkAssetIsInAllowedQuery)
                    {
                        VNQuery query = assetRec.Project.Queries.Get(VNQuery.QUERY_ASSETS_IS_ALLOWED_SYNC_IN_GOOGLE);
                        allowedToUpdate = assetRec.InQuery(query);
                    }

                    if (allowedToUpdate)
                    {
                        // Falls back to the stored serial when the loaded AssetBase has none.
                        if (string.IsNullOrEmpty(asset.SerialNumber))
                        {
                            asset.SerialNumber = assetRec.GetFieldValueS(Asset.DtsFields.SerialNumber);
                        }
                        ChromeOsDevice existingDevice = null;
                        bool doNotTryAgain = false;
                        // The current Google device is fetched only when empty-only updates are
                        // requested, so that existing Google values can be compared; otherwise the
                        // update starts from a null device.
                        if (onlyUpdateIfGoogleValueEmpty)
                        {
                            existingDevice = GetDeviceDetailsFromGoogle(asset.SerialNumber, out doNotTryAgain);
                        }
                        // After an authorization failure, nothing is sent.
                        if (!doNotTryAgain)
                        {
                            string deviceID = asset.ExternalID;
                            GoogleDevice gDevice = new GoogleDevice(existingDevice, _importRule, _session);
                            // The loader decides whether there is anything to send, and a false
                            // result skips the call. The update targets the Google device ID held
                            // in ExternalID, not the serial.
                            if (gDevice.LoadFromAsset_ToUpdateInGoogle(asset, true, onlyUpdateIfGoogleValueEmpty))
                            {
                                existingDevice = _directoryService.Chromeosdevices.Update(gDevice.Device, _importRule.TenantID, deviceID).Execute();
                                // A non-null response from Update counts as success.
                                if (existingDevice != null)
                                {
                                    wasUpdated = true;
                                    MqEventLog.LogWarning("Updated Device with Google id:" + asset.ExternalID, MqEventLog.EventLogLevel.DBG_DISPLAY);
                                }
                                else
                                {
                                    MqEventLog.LogError("Could not update Device with Google id:" + asset.ExternalID);
                                }
                            }
                        }
                    }

                }
            }

            catch (Exception e)
            {
                MqEventLog.LogError(e);
            }

            return wasUpdated;
        }

        public void UpdateDevicesInGoogle(bool onlyUpdateIfGoogleValueEmpty, DateTime onlyIfUpdateSince, bool checkHistoryChangesOfCustomFields)
        {
            try
            {
                var assetsProject = _session.Projects.Get(VNProject.ProjTemplate.ASSETS);
                // Runs only when the rule's SyncCustomFields option is
                // REFRESH_EXISTING_FIELDS_HISTORY; any other setting does nothing.
                if (_importRule.DtsRecord.GetSingleChoiceFieldValueID(ConfigurationItem.DtsFields.SyncCustomFields) == ConfigurationItem.SyncCustomFieldsOptions.REFRESH_EXISTING_FIELDS_HISTORY)
                {
                    // Get the assets that are part of the allowed query for Google sync
                    ConditionExpressionCollection conditions = assetsProject.Queries.Get(VNQuery.QUERY_ASSETS_IS_ALLOWED_SYNC_IN_GOOGLE).ConditionExpressions.Clone();
                    var extraCondition = new SQLStatementBuilder();
                    // Extra SQL narrows the allowed-sync query to this rule's assets updated on or
                    // after onlyIfUpdateSince.
                    extraCondition.AddEqualCondition(assetsProject.MainDataTable, Asset.DtsFields.IntegrationSource.Name, _importRule.ID);
                    extraCondition.AddGTECondition(assetsProject.MainDataTable, Asset.DtsFields.UpdatedDate.Name, onlyIfUpdateSince, true);
                    // Optionally also requires history entries since that time for the location,
                    // allocation, tag or notes fields, so assets whose only changes were to other
                    // fields are skipped.
                    if (checkHistoryChangesOfCustomFields)
                    {
                        extraCondition.AddINSubquery(assetsProject.MainDataTable, Asset.DtsFields.ID.Name,
                            assetsProject.HistoryManager.Query.GetSubQuery_FieldsChanged(onlyIfUpdateSince, Asset.DtsFields.Location, Asset.DtsFields.LocationMainTab, Asset.DtsFields.Allocated_To_Person, Asset.DtsFields.Allocated_To_Person_RequestTab, Asset.DtsFields.Allocated_To_Person_MainTab, Asset.DtsFields.AssetTag, Asset.DtsFields.Notes));
                    }

                    var listOfAssets = assetsProject.Records.GetRecords_ANDExtraWhere(conditions, 0, extraCondition);

                    if (listOfAssets?.Count > 0)
                    {
                        foreach (var assetRec in listOfAssets)
                        {
                            // The allowed-query check is skipped because the selection already
                            // includes those conditions.
                            bool wasUpdated = UpdateDeviceInGoogle(assetRec, onlyUpdateIfGoogleValueEmpty, false);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                MqEventLog.LogError(e);
            }
        }

        public string GetUserDetailsFromGoogle(string emailPartialMatch)
        {
            string log = "";
            try
            {
                MqEventLog.LogInformation("Getting user with email address or name : " + emailPartialMatch + " from the integrationID ID:" + _importRule.ID, MqEventLog.EventLogLevel.DBG_DISPLAY);
                var parameters = new ImportProcessParameters();
                // ImportItemOnly drives the name or email search terms built in GetUsersRequest.
                parameters.ImportItemOnly = emailPartialMatch;
                var usersRequest = GetUsersRequest("", parameters, UsersResource.ListRequest.ProjectionEnum.Full);
                bool doNotTryAgain;
                // Only the first page, of up to 100 matches, is read.
                var usersList = GoogleConnector.ExecuteRequest(usersRequest, ImportRule, out doNotTryAgain);

                if (usersList != null && !doNotTryAgain)
                {
                    foreach (var user in usersList.UsersValue)
                    {
                        log += user.JSON_Serialize_ForDisplay() + "\n\n";

                        // Each user's groups are fetched separately and appended to the report.
                        var groups = GoogleUser.GetGoogleGroups(user.Id, _directoryService);
                        if (groups != null)
                        {
                            log += "\nGroups: " + string.Join(",", groups);
                        }
                    }
                }

            }
            catch (Exception e)
            {
                MqEventLog.LogError(e);
            }
            return log;
        }

        internal UsersResource.ListRequest GetUsersRequest(string forOrgUnit, ImportProcessParameters parameters, UsersResource.ListRequest.ProjectionEnum projection)
        {
            UsersResource.ListRequest orgUsersList = null;
            String queryParams = "";
            String queryLog = DateTime.Now + ": Querying users from the Google tenant:" +
                              _importRule.TenantID;
            try
            {
                // Users are listed for the customer given by the tenant ID, in admin view, 100 per
                // page, ordered by email.
                orgUsersList = _directoryService.Users.List();
                orgUsersList.ViewType = UsersResource.ListRequest.ViewTypeEnum.AdminView;
                orgUsersList.Customer = _importRule.TenantID;
                orgUsersList.MaxResults = 100;
                orgUsersList.OrderBy = UsersResource.ListRequest.OrderByEnum.Email;
                orgUsersList.Projection = projection;
                // The rule's Filter field starts the query, followed by isArchived=false and then
                // the optional OU and search terms.
                queryParams = _importRule.DtsRecord.GetFieldValueS(ConfigurationItem.DtsFields.Filter);

                if (!string.IsNullOrEmpty(queryParams))
                {
                    queryParams += " ";
                }
                // isArchived=false becuase apparently this is what google calls "suspended"
                // Suspended
                // Indicates whether the user is suspended. Optional when creating, true or false when present.
                // Archived
                // Indicates if user has been archived. Optional when creating user, must be set to false when set.
                queryParams += "isArchived=false";

                if (!String.IsNullOrWhiteSpace(forOrgUnit))
                {
                    // A trailing slash is removed and the path is passed through
                    // SurroundSingleQuote before being added as orgUnitPath=.
                    forOrgUnit = forOrgUnit.TrimEnd('/');
                    queryParams += " orgUnitPath=" + forOrgUnit.SurroundSingleQuote(false);
                }

                // name:A  , email:A*
                if (!string.IsNullOrEmpty(parameters.ImportItemOnly))
                {
                    // A single word searches email prefixes, so ab gives email:ab*. Two or more
                    // words search first-name and last-name prefixes from the first two words, so
                    // ab cd gives givenName:ab* familyName:cd*, and any later words are ignored.
                    if (!parameters.ImportItemOnly.Trim().Contains(' '))
                    {
                        queryParams += $" {"email:"}{parameters.ImportItemOnly}* "; // partial matching is allowed by google only with 3 letters or more
                    }
                    else
                    {
                        string firstName = parameters.ImportItemOnly.Trim().Split(' ')[0].Trim();
                        string lastName = parameters.ImportItemOnly.Trim().Split(' ')[1].Trim();
                        queryParams += $" givenName:{firstName}* familyName:{lastName}* ";
                    }

                }

                orgUsersList.Query = queryParams;


                queryLog += ", With the query for Google: '" + queryParams + "'  (Times are UTC). Other filters might be applied after on the BRAVOVIO side.";
                _importRule.Logger.LogInformation(queryLog);
            }
            catch (Exception e)
            {
                // On error the request may be null or lack its query, and callers pass it on to
                // ExecuteRequest as returned.
                MqEventLog.LogError(e);
            }
            return orgUsersList;
        }

        public String GetUsersInOUandChildOUs(string ou, bool reconcileUpdateVZ, bool full = false)
        {
            string log = "";
            try
            {
                MqEventLog.LogInformation("Getting users in OU: " + ou + " from the integrationID ID:" + _importRule.ID, MqEventLog.EventLogLevel.DBG_DISPLAY);
                var parameters = new ImportProcessParameters();
                var projection = UsersResource.ListRequest.ProjectionEnum.Basic;
                if (full)
                {
                    projection = UsersResource.ListRequest.ProjectionEnum.Full;
                }
                var usersRequest = GetUsersRequest(ou, parameters, projection);
                bool doNotTryAgain;
                var usersList = GoogleConnector.ExecuteRequest(usersRequest, ImportRule, out doNotTryAgain);
                int nPage = 1;
                // Pages until no NextPageToken remains or an authorization failure stops requests;
                // each user adds a line of the form email,OU to the returned text.
                while (usersList != null && !doNotTryAgain)
                {
                    foreach (var user in usersList.UsersValue)
                    {
                        log += user.PrimaryEmail + "," + user.OrgUnitPath + Environment.NewLine;
                        if (reconcileUpdateVZ)
                        {
                            // With reconcileUpdateVZ set, each listed user is also matched against
                            // local users and created or corrected there.
                            ReconcileUser_AddIfMissing(user);
                        }
                    }

                    // Get next pages
                    if (!string.IsNullOrEmpty(usersList.NextPageToken))
                    {
                        _importRule.Logger.LogInformation(DateTime.Now + ": Finish synchronizing page " + nPage + ". There are more users to sync.");
                        usersRequest.PageToken = usersList.NextPageToken;
                        usersList = GoogleConnector.ExecuteRequest(usersRequest, ImportRule, out doNotTryAgain);
                    }
                    else
                    {
                        _importRule.Logger.LogInformation(DateTime.Now + ": Finish synchronizing page " + nPage + ". No more users");
                        usersList = null;
                        break;
                    }

                    nPage++;

                }

            }
            catch (Exception e)
            {
                MqEventLog.LogError(e);
            }
            return log;
        }


        private void ReconcileUser_AddIfMissing(User gUser)
        {
            try
            {
                string log = "";
                // The log text is built piece by piece. With ExtraLogging off, a user already in
                // sync leaves it empty, while mismatches and additions are logged in every case.
                if (_importRule.Logger.ExtraLogging)
                {
                    log += "Verifying if Google user " + gUser.PrimaryEmail + " exists in VZ ";
                }
                // Local regular users are matched by primary email only.
                var existingVZUser = _session.UserAccounts.FirstWithEmail(gUser.PrimaryEmail, UserAccount.SecurityType.REGULAR_USER);
                if (existingVZUser != null)
                {
                    var vzOU = existingVZUser.DtsRecUser.GetFieldValueS(UserAccount.DtsFields.Organizational_Unit);
                    // Exact string comparison; on any difference, Google's OU overwrites the local
                    // one.
                    if (gUser.OrgUnitPath == vzOU)
                    {
                        if (_importRule.Logger.ExtraLogging)
                        {
                            log += "...user exists and has the same OU";
                        }
                    }
                    else
                    {
                        log += "...user exists but the OU in Google is " + gUser.OrgUnitPath + " and in VZ is " + vzOU;
                        existingVZUser.DtsRecUser.UpdateField(UserAccount.DtsFields.Organizational_Unit, gUser.OrgUnitPath);
                    }
                }
                else
                {
                    log += "...user does not exist and will add it to VZ.";
                    // Missing users are created through the user importer, one at a time.
                    GoogleUserImporter userImporter = new GoogleUserImporter(_directoryService, _session, _importRule);
                    userImporter.SyncOneUser(gUser);
                }
                _importRule.Logger.LogInformation(log);


            }
            catch (Exception e)
            {
                MqEventLog.LogError(e);
            }

        }

        public void ReconcileUsersFromOUsAndChildren()
        {
            try
            {
                // Runs only when the rule syncs users; the OUs come from the rule's mapped groups.
                if (_importRule != null && _importRule.SyncUsers)
                {
                    var ous = _importRule.MappedGroups.GetExternalOUs();
                    if (ous != null)
                    {
                        foreach (string ou in ous)
                        {
                            _importRule.Logger.LogInformation(DateTime.Now + ": Reconciling all users from the OU and children OUs: " + ou);
                            GetUsersInOUandChildOUs(ou, true);
                            // The log is committed after each OU as a notification, so progress is
                            // saved per OU.
                            _importRule.CommitLog(MqCensusSessionConfig.NOTIFICATION_TYPE);
                        }

                    }

                }
            }
            catch (Exception e)
            {
                MqEventLog.LogError(e);
            }

        }

        public void ExecuteForEachDeviceInOU(string orgUnit, Action<GoogleDevice, string[]> callBack, params string[] parameter)
        {
            // Uses the basic projection.
            ExecuteForEachDeviceInOU(orgUnit, ChromeosdevicesResource.ListRequest.ProjectionEnum.BASIC, callBack, parameter);
        }

        // Heavy load SDK
        private void ExecuteForEachDeviceInOU(string orgUnit, ChromeosdevicesResource.ListRequest.ProjectionEnum projection, Action<GoogleDevice, string[]> callBack, params string[] parameter)
        {
            try
            {
                if (_directoryService != null)
                {
                    // Uses default parameters, so the OU is searched with its children and the
                    // rule filter applies.
                    var request = GetDevicesRequest(orgUnit, projection);
                    var chromeDevices = GoogleConnector.ExecuteRequest(request, ImportRule, out bool doNotTryAgain);
                    var devicesPage = chromeDevices.Chromeosdevices;
                    while (devicesPage != null && !doNotTryAgain)
                    {
                        foreach (ChromeOsDevice googleDevice in devicesPage)
                        {
                            GoogleDevice gDevice = new GoogleDevice(googleDevice, ImportRule, _session);
                            // The callback receives each device wrapped in a GoogleDevice,
                            // together with the extra string parameters as passed.
                            callBack.Invoke(gDevice, parameter);
                        }

                        if (!string.IsNullOrEmpty(chromeDevices.NextPageToken))
                        {
                            request.PageToken = chromeDevices.NextPageToken;
                            chromeDevices = GoogleConnector.ExecuteRequest(request, ImportRule, out doNotTryAgain);
                            devicesPage = chromeDevices.Chromeosdevices;
                        }
                        else
                        {
                            devicesPage = null;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                MqEventLog.LogError(e);
            }
        }

        public void VerifyIfNotSyncedAssetsExistInGoogle()
        {
            try
            {
                DateTime daysAgo = DateTime.Today.AddDays(-MAX_INACTIVITY_DAYS);
                var assetsProject = _session.Projects.Get(VNProject.ProjTemplate.ASSETS);
                bool oldAccContext = assetsProject.Records.QueryEngine.AddAccessibilityContext;
                // The counts and record lookups in the loop must cover all assets, so the access
                // filter stays off until the loop ends.
                assetsProject.Records.QueryEngine.AddAccessibilityContext = false;

                // Works in batches of up to 100 active assets of this rule that were last imported
                // on or before midnight five days ago.
                int[] assetIDs = GetNotSyncedRecentlyAssets(100);
                // Process multiple times or until no results
                int cycles = 0;
                bool needToStopAllProcessing = false;
                while (assetIDs != null && assetIDs.Count() > 0)
                {
                    int totalToCheck = assetIDs.Count();
                    cycles++;
                    int totalImportedInVZ = _importRule.CountImportedSince_Assets(assetsProject, daysAgo);
                    string log = "Verifying if " + assetIDs.Count() + " assets that have not synced with Google still exist. The total active assets in VZ imported recently is: " + totalImportedInVZ + " . Cycles so far: " + cycles;
                    foreach (var assetID in assetIDs)
                    {
                        // Devices found in Google get Last_Imported_Date set to now and drop out
                        // of the next batch. Devices missing in Google are only flagged, so they
                        // come back in later batches.
                        VerifyIfOneNotSyncedAssetsExistInGoogle(assetID, ref log, out needToStopAllProcessing);
                        if (needToStopAllProcessing)
                        {
                            MqEventLog.LogWarning(log + ". Leaving the verification for now. Will not try again to avoid multiple errors in the logs.");
                            break;
                        }
                    }

                    // Pauses 5 seconds between batches, only during the session's working time.
                    if (_session.IsWorkingTime)
                    {
                        Thread.Sleep(5000);
                    }

                    assetIDs = GetNotSyncedRecentlyAssets(100);

                    int newTotal = 0;
                    if (assetIDs != null)
                    {
                        newTotal = assetIDs.Count();
                    }
                    MqEventLog.LogInformation(log);

                    // Stops on an authorization failure, after 100000 cycles, or when a partial
                    // batch keeps the same size. For example, a batch of 40 that leaves 10
                    // continues; if none of those 10 is found, the new total equals 10 and the
                    // loop ends.
                    if (needToStopAllProcessing || cycles > 100000 || (newTotal < 100 && newTotal == totalToCheck))
                    {
                        break;
                    }
                }

                // Restores the caller's access setting after the loop.
                assetsProject.Records.QueryEngine.AddAccessibilityContext = oldAccContext;
            }
            catch (Exception e)
            {
                MqEventLog.LogError(e);
            }
        }

        private int[] GetNotSyncedRecentlyAssets(int topN)
        {
            int[] listIDs = null;
            try
            {
                VNProject assetsProject = _session.Projects.Get(VNProject.ProjTemplate.ASSETS);
                DateTime daysAgo = DateTime.Today.AddDays(-MAX_INACTIVITY_DAYS);

                ConditionExpressionCollection conditions = new ConditionExpressionCollection();
                conditions.AndEquals(assetsProject.Fields.GetField(Asset.DtsFields.IntegrationSource), _importRule.ID);
                conditions.AndEquals(assetsProject.Fields.GetField(Asset.DtsFields.State), Asset.StateAsInt.ACTIVE);
                // A Last_Imported_Date on or before the cutoff selects assets this rule has not
                // refreshed within MAX_INACTIVITY_DAYS; topN caps the batch size.
                conditions.AndLTE(assetsProject.Fields.GetField(Asset.DtsFields.Last_Imported_Date), daysAgo);
                listIDs = assetsProject.Records.GetIDs(conditions, topN);
            }
            catch (Exception e)
            {
                MqEventLog.LogError(e);
            }
            return listIDs;
        }

        private void VerifyIfOneNotSyncedAssetsExistInGoogle(int assetID, ref string log, out bool doNotTryAgain)
        {
            doNotTryAgain = false;
            try
            {
                VNProject assetsProject = _session.Projects.Get(VNProject.ProjTemplate.ASSETS);
                DtsRecord assetRecord = assetsProject.Records.GetRecord(assetID);

                // Looks the asset up in Google by serial, with full projection, across all OUs.
                var device = GetDeviceDetailsFromGoogle(assetRecord.GetFieldValueS(Asset.DtsFields.SerialNumber), out doNotTryAgain);
                if (device != null)
                {
                    log += "\nAsset [" + device.SerialNumber + "] (ID in BRAVOVIO: " + assetID + ") ";
                    // A device that never synced gets MinValue, so it takes the branch that treats
                    // the local record as current.
                    var googleTime = device.LastSyncDateTimeOffset ?? DateTimeOffset.MinValue;
                    // The local time is converted to UTC before it is compared with Google's
                    // offset time.
                    var vzTime = assetRecord.GetFieldValueD(Asset.DtsFields.Last_Imported_Date).ToUniversalTime();

                    if (googleTime <= vzTime)
                    {
                        log += " Last Sync'ed with Google: " + googleTime +
                             "; Last Sync'ed with VZ: " + vzTime + ". It is correct that it has not sync'ed with VZ since it has not changed. Will reset the Last Imported Date in VZ to know it's active";
                    }
                    else
                    {
                        log += " Last Sync'ed with Google: " + googleTime + "; Last Sync'ed with VZ: " + vzTime + ". ??? check further.";
                    }

                    // Whichever branch was taken, the record is stamped as imported now, together
                    // with Google's last-sync time and status; this removes it from the not-synced
                    // batches.
                    FieldValueCollection valuesToUpdate = assetRecord.FieldValuesToSave();
                    valuesToUpdate.Add(Asset.DtsFields.Last_Imported_Date, DateTime.Now);
                    valuesToUpdate.Add(Asset.DtsFields.Source_Timestamp, googleTime);
                    valuesToUpdate.Add(Asset.DtsFields.Google_Status, device.Status);
                    assetRecord.Update(valuesToUpdate, false);
                }
                else
                {
                    log += " does not exist in Google. Setting to Not seen recently.";
                    // Missing devices are only flagged as not seen recently, and
                    // Last_Imported_Date is left as it is.
                    assetRecord.UpdateField(Asset.DtsFields.NeedsAttention_NotSeenRecently, Asset.NotSeenRecentlyAsInt.YES);
                }
            }
            catch (Exception e)
            {
                MqEventLog.LogError(e);
            }
        }

        public void SyncDevices(List<Asset> assetsToSync, ImportProcessParameters parameters)
        {
            try
            {
                if (assetsToSync != null)
                {
                    int count = 0;
                    foreach (var asset in assetsToSync)
                    {
                        SyncDevice(asset, parameters);
                        count++;
                        // A MaxToProcess above 0 caps the number of assets synced, so a cap of 3
                        // on 10 assets stops after the third; 0 syncs them all. The same
                        // parameters object is reused for each asset.
                        if (_importRule.MaxToProcess > 0 && count >= _importRule.MaxToProcess)
                        {
                            break;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                MqEventLog.LogError(e);
            }
        }

        public void ReconcileGoogleDevicesWithVZAssets_FromIntune()
        {
            try
            {
                // A second connector on the same rule and service performs the Google lookups.
                var googleConnector = new GoogleConnector(ImportRule, DirectoryService);
                // Selects up to 12000 non-retired assets matching the constant integration-source
                // and asset-type filters, and checks each one against Google by serial.
                SQLStatementBuilder conditions = new SQLStatementBuilder();
                // 5 = Intune 
                conditions.AddEqualCondition(Asset.DtsFields.IntegrationSource, 5);
                // 7180	Endpoint Device                
                conditions.AddEqualCondition(Asset.DtsFields.AssetType, 7180);
                conditions.AddNotEqualCondition(Asset.DtsFields.Status, (int)Asset.StatusAsInt.RETIRED);

                var assetsProject = _session.Projects.Get(VNProject.ProjTemplate.ASSETS);
                int[] assetIDs = assetsProject.Records.GetIDs(conditions, 12000);

                List<string> notFound = new List<string>();
                foreach (int assetID in assetIDs)
                {
                    Asset asset = new Asset(_session.Projects.Get(VNProject.ProjTemplate.ASSETS), assetID);

                    var fieldsToSave = asset.DtsRecAsset.FieldValuesToSave();
                    var gDevice = googleConnector.GetBasicDeviceFromGoogle(asset.SerialNumber, out bool doNotTryAgain);
                    string comment = "";
                    if (gDevice != null)
                    {
                        // A device deprovisioned in Google retires the asset. A device found in
                        // any other state, or not found at all, sets the asset to VERIFY. The
                        // comment is recorded with the status change and in the activity log.
                        if (gDevice.Status == Asset.GoogleStatus.DEPROVISIONED)
                        {
                            comment = "Device is Deprovisioned in Google Admin. Retiring it in BRAVOVIO.";
                            fieldsToSave.Add(Asset.DtsFields.Status, Asset.StatusAsInt.RETIRED, comment);
                        }
                        else
                        {
                            comment = "Device exists in Google Admin with external id:" + gDevice.DeviceId +
                                             "\nTo investigate.";
                            fieldsToSave.Add(Asset.DtsFields.Status, Asset.StatusAsInt.VERIFY, comment);
                        }

                    }
                    else
                    {
                        notFound.Add(asset.SerialNumber);
                        comment = "Device Not Found in Google Admin. To be verified with customer.";
                        fieldsToSave.Add(Asset.DtsFields.Status, Asset.StatusAsInt.VERIFY, comment);

                    }
                    fieldsToSave.Add(Asset.DtsFields.ActivityLog, comment);
                    // Saves per asset, so an exception part way through leaves the earlier assets
                    // already updated.
                    asset.DtsRecAsset.Update(fieldsToSave);
                }
            }
            catch (Exception e)
            {
                MqEventLog.LogError(e);
            }
        }



        /// <summary>
        /// This method checks which assets were modified in a specific field since a specific date,
        /// indicating that they were modified by a user and not sync'ed by google
        /// they will be sync'ed again
        /// </summary>
        public bool SyncAssetsWithFieldModified(DeclaredDtsField fieldUpdated, DateTime fieldUpdatedSinceTS)
        {
            bool synced = false;
            var assetsToSync = new List<Asset>();
            try
            {
                VNProject _projAssets = _session.Projects.Get(VNProject.ProjTemplate.ASSETS);
                // History entries for the given field since fieldUpdatedSinceTS supply the asset
                // IDs. Each asset is loaded, and the list is synced one asset at a time with fresh
                // default parameters.
                _projAssets.HistoryManager.Query.LoadRecIDs(fieldUpdatedSinceTS, 0, new[] { fieldUpdated.ID });
                List<int> assetIDsList = _projAssets.HistoryManager.Query.IDs;
                if (assetIDsList != null)
                {
                    foreach (int assetID in assetIDsList)
                    {
                        Asset asset = new Asset(_projAssets.Records.GetRecord(assetID));
                        assetsToSync.Add(asset);
                    }
                    var parameters = new ImportProcessParameters();
                    SyncDevices(assetsToSync, parameters);
                }
            }
            catch (Exception e)
            {
                MqEventLog.LogError(e);
            }
            return synced;
        }

        public static bool AnyIntegrationEnabled(MqCensusSessionCore session)
        {
            bool anyEnabled = false;
            try
            {
                var importRuleIDs = session.ConfigurationItems.GetGoogleIntegrationIDs();
                // Stops at the first enabled Google integration.
                foreach (int importRuleID in importRuleIDs)
                {
                    var importRule = ImportRuleCollection.Get(importRuleID, session);
                    if (importRule != null && importRule.Enabled)
                    {
                        anyEnabled = true;
                        break;
                    }
                }
            }
            catch (Exception e)
            {
                MqEventLog.LogError(e);
            }
            return anyEnabled;
        }

        private static bool ResetAuthenticationNeeded(String msg)
        {
            bool result = false;
            msg = msg.ToLower();
            // Lowercased substring match: an invalid grant, an expired or revoked token, or any
            // message containing forbidden, privileges or deleted counts as needing new
            // authentication.
            if (msg.Contains("invalid_grant") ||
                msg.Contains("token has been expired or revoked") ||
                msg.Contains("forbidden") || msg.Contains("privileges")
                || msg.Contains("deleted")
                )
            {
                result = true;
            }

            return result;
        }

        public bool IsAssetInOU(string sn, string OU, out bool doNotTryAgain)
        {
            // Drops the device that was found and returns only the yes/no answer.
            return IsAssetInOU(sn, OU, out doNotTryAgain, out ChromeOsDevice _);
        }

        public bool IsAssetInOU(string sn, string OU, out bool doNotTryAgain, out ChromeOsDevice device)
        {
            bool exists = false;
            device = null;
            doNotTryAgain = false;
            try
            {
                // The search is limited to the given OU without children, so a device in a child
                // OU returns false; a blank OU searches the whole tenant.
                device = GetDeviceFromGoogle(sn, ChromeosdevicesResource.ListRequest.ProjectionEnum.BASIC, OU, out doNotTryAgain);
                if (device != null)
                {
                    exists = true;
                }
                else
                {
                    MqEventLog.LogInformationDebug($"No device found in Google for SN:{sn} in OU:{OU}");
                }
            }
            catch (Exception e)
            {
                MqEventLog.LogError(e);
            }
            return exists;
        }

        // IMPORTANT: if a OU is not provided, will get all devices from all OUs!
        private void SetOUFilter(ChromeosdevicesResource.ListRequest chromeRequest, string forOrgUnit, bool includeChildrenOUs)
        {
            try
            {
                if (!string.IsNullOrWhiteSpace(forOrgUnit))
                {
                    // Slashes are trimmed at both ends, so /Sales/ becomes Sales. A path made only
                    // of slashes becomes empty and, like a blank input, leaves the request
                    // tenant-wide.
                    forOrgUnit = forOrgUnit.Trim('/');
                    if (!string.IsNullOrWhiteSpace(forOrgUnit))
                    {
                        chromeRequest.OrgUnitPath = forOrgUnit;
                        // IncludeChildOrgunits is only set together with an OU path.
                        chromeRequest.IncludeChildOrgunits = includeChildrenOUs;
                    }
                }
            }
            catch (Exception e)
            {
                MqEventLog.LogError(e);
            }
        }
        public ChromeosdevicesResource.ListRequest GetDeprovisionedDevicesRequest(DateTime syncFromTS)
        {
            ImportProcessParameters parameters = new ImportProcessParameters();
            ChromeosdevicesResource.ListRequest chromeRequest = null;
            try
            {
                chromeRequest = _directoryService.Chromeosdevices.List(_importRule.TenantID);
                chromeRequest.MaxResults = 100;
                SetOUFilter(chromeRequest, "", true);
                // Ordered by last sync ascending, so each page's highest sync time is at least
                // that of the previous page.
                chromeRequest.OrderBy = ChromeosdevicesResource.ListRequest.OrderByEnum.LastSync;
                chromeRequest.Projection = ChromeosdevicesResource.ListRequest.ProjectionEnum.FULL;
                chromeRequest.SortOrder = ChromeosdevicesResource.ListRequest.SortOrderEnum.ASCENDING;

                var queryParams = _importRule.Source_Filter_2;
                if (!string.IsNullOrEmpty(queryParams))
                {
                    queryParams += "  ";
                }

                // Any start other than MinValue is moved 180 days back, so devices whose
                // deprovisioned sync time is older than the stored mark are still returned.
                // MinValue stays as it is and lists all deprovisioned devices.
                syncFromTS = syncFromTS == DateTime.MinValue ? syncFromTS : syncFromTS.AddDays(-180);

                // Appends status:<deprovisioned value> sync:<UTC from>.. after the rule's own
                // filter.
                queryParams += string.Format("{0}:{1} {2}:{3}..", QRY_STATUS, Asset.GoogleStatus.DEPROVISIONED, QRY_SYNC,
                    syncFromTS.ToUniversalTime().ToString(GOOGLE_DATETIME_SEARCH_FORMAT));

                chromeRequest.Query = queryParams;
                string queryLog = string.Format("\n {0}: Querying devices [filter: '{1}'  (Times are UTC)", DateTime.Now, queryParams);
                _importRule.Logger.LogInformation(queryLog, MqEventLog.EventLogLevel.DBG_DISPLAY);
            }
            catch (Exception e)
            {
                MqEventLog.LogError(e);
            }
            return chromeRequest;
        }

        // This is needed to solve the new Google bug for deprovisioned times not up to date
        public void SyncOldDeprovisionedDevicesOnly(DateTime lastDeprovTS)
        {
            try
            {
                if (_directoryService != null)
                {

                    // Without an explicit start, the rule's Start_Date is used, then
                    // LastDeprovisionedTS when Start_Date is unset.
                    if (lastDeprovTS == DateTime.MinValue)
                    {
                        lastDeprovTS = _importRule.DtsRecord.GetFieldValueD(ConfigurationItem.DtsFields.Start_Date);
                        if (lastDeprovTS == DateTime.MinValue)
                        {
                            lastDeprovTS = _importRule.DtsRecord.GetFieldValueD(ConfigurationItem.DtsFields.LastDeprovisionedTS);
                        }
                    }
                    DateTime prevLastDeprovTS = lastDeprovTS;

                    DateTime maxDeprovTSSoFar = DateTime.MinValue;

                    ProgressOfItemsProcessed progress = new ProgressOfItemsProcessed
                    {
                        CurrentPage = 0,
                        LastItemProcessed = "",
                        PageSize = 100,
                        TotalProcessed = 0
                    };

                    ChromeosdevicesResource.ListRequest getDevicesRequest = GetDeprovisionedDevicesRequest(lastDeprovTS);

                    var chromeDevices = GoogleConnector.ExecuteRequest(getDevicesRequest, _importRule, out bool doNotTryAgain);
                    IList<ChromeOsDevice> devicesPage = chromeDevices.Chromeosdevices;
                    while (devicesPage != null && !doNotTryAgain)
                    {
                        progress.TotalProcessed += devicesPage.Count;

                        // Each page returns its highest last-sync time, and lastDeprovTS keeps the
                        // highest value seen across all pages.
                        maxDeprovTSSoFar = SyncDeprovisionedDevicesStatus_Page(devicesPage);
                        if (maxDeprovTSSoFar > lastDeprovTS)
                        {
                            lastDeprovTS = maxDeprovTSSoFar;
                        }

                        if (!string.IsNullOrEmpty(chromeDevices.NextPageToken))
                        {
                            getDevicesRequest.PageToken = chromeDevices.NextPageToken;
                            chromeDevices = GoogleConnector.ExecuteRequest(getDevicesRequest, _importRule, out doNotTryAgain);
                            devicesPage = chromeDevices.Chromeosdevices;
                        }
                        else
                        {
                            devicesPage = null;
                        }

                    }

                    // The mark is stored only when it moved forward, set one second past the
                    // newest sync seen: a newest sync at 10:00:00 is stored as 10:00:01. When the
                    // value is later used as the start, the request still reaches back 180 days
                    // before it.
                    if (lastDeprovTS > prevLastDeprovTS)
                    {
                        lastDeprovTS = lastDeprovTS.AddSeconds(1);
                        _importRule.DtsRecord.UpdateField(ConfigurationItem.DtsFields.LastDeprovisionedTS, lastDeprovTS);
                    }

                    string log = "Total deprovisioned devices processed: " + progress.TotalProcessed;
                    _importRule.Logger.LogInformation(log);
                    _importRule.CommitLog(MqCensusSessionConfig.CONFIRMATION_MSG_TYPE);
                }
            }
            catch (Exception e)
            {
                MqEventLog.LogError(e);
            }
        }

        // This refreshes the Google Status "DEPROVISIONED" for newly deprovisioned assets
        private DateTime SyncDeprovisionedDevicesStatus_Page(IList<ChromeOsDevice> devices)
        {
            DateTime maxSyncSearched = DateTime.MinValue;
            try
            {
                VNProject assetsProject = _session.Projects.Get(VNProject.ProjTemplate.ASSETS);
                // The highest last-sync time on the page is returned to the caller as progress;
                // IfNullDate supplies a value for devices that have none.
                maxSyncSearched = devices.Max(order => order.LastSyncDateTimeOffset.IfNullDate());

                assetsProject.FieldValuesToSave().Add(Asset.DtsFields.Google_Status, Asset.GoogleStatus.DEPROVISIONED, $"Queried Google with Status Deprovisioned, last sync before {maxSyncSearched} ");

                // Check devices that are marked as Deprovisioned, but are not
                var deprovisioned = devices.Where(d => d.Status == Asset.GoogleStatus.DEPROVISIONED).Select(d => d.SerialNumber);
                var sns = devices.Select(d => d.DeviceId);
                SQLStatementBuilder conditions = new SQLStatementBuilder();
                // Looks for local assets whose serial is among the page's deprovisioned devices
                // but whose Google_Status is not DEPROVISIONED; these assets are not updated here.
                conditions.AddNotEqualCondition(Asset.DtsFields.Google_Status.Name, Asset.GoogleStatus.DEPROVISIONED);
                conditions.AddINCondition(Asset.DtsFields.SerialNumber.Name, deprovisioned);
                int[] notUpdatedInVZ = assetsProject.Records.GetIDs(conditions);
                if (notUpdatedInVZ != null && notUpdatedInVZ.Count() > 0)
                {
                    string logAndNotification = $" The total of {notUpdatedInVZ.Count()} assets are to be deprovisioned after quering Google are these: {string.Join(",", notUpdatedInVZ)}." +
                                                $"\n\nThe full page of deprovisioned SNs returned from Google that were checked is: {string.Join(",", deprovisioned)}" +
                                                $"\nThese assets have the Google device ids: {string.Join(",", sns)}" +
                                                $". Queried Google Status Deprovisioned with last sync before {maxSyncSearched} ";
                    MqEventLog.LogInformation(logAndNotification, MqEventLog.EventLogLevel.LOGLEV_INFO_DATA_MOVEMENTS);
                    VZClientVNS vns = new VZClientVNS();

                    // Any such assets are reported in a support ticket, with their IDs and the
                    // page's serials and device IDs, for manual correction.
                    vns.SubmitTicket(_session.PublicURL(), "Assets to set to Google Status Deprovisioned manually", logAndNotification + "<Local Computer Info>",
                         VZClientVNS.Category.GOOGLE_INTEGRATION, VZClientVNS.Subcategory.OTHER);

                }
                else
                {
                    MqEventLog.LogInformation($"No assets in VZ needed to be updated to Google Status Deprovisioned with last sync before {maxSyncSearched} ", MqEventLog.EventLogLevel.LOGLEV_INFO_DATA_MOVEMENTS);
                }

            }
            catch (Exception e)
            {
                MqEventLog.LogError(e);
            }
            return maxSyncSearched;
        }

        /// <summary>
        /// Builds the same request as GetDeprovisionedDevicesRequest with the status value written
        /// literally, and returns null on error.
        /// </summary>
        public ChromeosdevicesResource.ListRequest GetDeprovisionedDevicesRequest_TestBug(DateTime syncFromTS)
        {
            ImportProcessParameters parameters = new ImportProcessParameters();
            ChromeosdevicesResource.ListRequest chromeRequest = null;
            try
            {
                chromeRequest = _directoryService.Chromeosdevices.List(_importRule.TenantID);
                chromeRequest.MaxResults = 100;
                SetOUFilter(chromeRequest, "", true);
                chromeRequest.OrderBy = ChromeosdevicesResource.ListRequest.OrderByEnum.LastSync;
                chromeRequest.Projection = ChromeosdevicesResource.ListRequest.ProjectionEnum.FULL;
                chromeRequest.SortOrder = ChromeosdevicesResource.ListRequest.SortOrderEnum.ASCENDING;

                var queryParams = _importRule.Source_Filter_2;
                if (!string.IsNullOrEmpty(queryParams))
                {
                    queryParams += "  ";
                }
                // Getting all the deprovisioned when this is the first execution is heavy, subtract 180 days from the last deprov TS
                if (syncFromTS != DateTime.MinValue)
                {
                    syncFromTS = syncFromTS.AddDays(-180);
                }
                queryParams += string.Format("{0}:deprovisioned {1}:{2}..", QRY_STATUS, QRY_SYNC,
                    syncFromTS.ToUniversalTime().ToString(GOOGLE_DATETIME_SEARCH_FORMAT));

                chromeRequest.Query = queryParams;
                string queryLog = string.Format("\n {0}: Querying devices [filter: '{1}'  (Times are UTC)", DateTime.Now, queryParams);
                _importRule.Logger.LogInformation(queryLog, MqEventLog.EventLogLevel.DBG_DISPLAY);
            }
            catch (Exception e)
            {
                chromeRequest = null;
                MqEventLog.LogError(e);
            }
            return chromeRequest;
        }


        /// <summary>
        /// Dumps every page of deprovisioned devices, from the earliest time, as JSON files in the
        /// server logs folder; nothing in the assets project is changed.
        /// </summary>
        public void SyncDeprovisionedDevicesStatus_TestBug()
        {
            try
            {
                if (_directoryService != null)
                {

                    DateTime lastCheckedTS = _importRule.DtsRecord.GetFieldValueD(ConfigurationItem.DtsFields.Start_Date);
                    // The start is forced to MinValue, so the request covers all deprovisioned
                    // devices.
                    lastCheckedTS = DateTime.MinValue;

                    ProgressOfItemsProcessed progress = new ProgressOfItemsProcessed
                    {
                        CurrentPage = 0,
                        LastItemProcessed = "",
                        PageSize = 100,
                        TotalProcessed = 0
                    };

                    ChromeosdevicesResource.ListRequest getDevicesRequest = GetDeprovisionedDevicesRequest_TestBug(lastCheckedTS);

                    var chromeDevices = GoogleConnector.ExecuteRequest(getDevicesRequest, _importRule, out bool doNotTryAgain);

                    IList<ChromeOsDevice> devicesPage = chromeDevices.Chromeosdevices;
                    while (devicesPage != null && !doNotTryAgain)
                    {
                        // Each file name carries the page counter and the current time to the
                        // second.
                        var fs =
                            new FileStream(Path.Combine(BRAVOVIOInstallationPaths.ServerFolder(), "logs", $"GoogleDeprovisioned_{progress.CurrentPage}_{DateTime.Now.ToString("yyyyMMddHHmmss")}.txt"), FileMode.Create, FileAccess.Write);
                        var encodedText = new UTF8Encoding(true).GetBytes(devicesPage.JSON_Serialize());
                        fs.Write(encodedText, 0, encodedText.Length);
                        fs.Flush();
                        fs.Close();

                        progress.TotalProcessed += devicesPage.Count;

                        if (!string.IsNullOrEmpty(chromeDevices.NextPageToken))
                        {
                            getDevicesRequest.PageToken = chromeDevices.NextPageToken;
                            chromeDevices = GoogleConnector.ExecuteRequest(getDevicesRequest, _importRule, out doNotTryAgain);
                            devicesPage = chromeDevices.Chromeosdevices;
                        }
                        else
                        {
                            devicesPage = null;
                        }

                    }

                    string log = "Total deprovisioned devices processed: " + progress.TotalProcessed;
                    _importRule.Logger.LogInformation(log);
                    _importRule.CommitLog(MqCensusSessionConfig.CONFIRMATION_MSG_TYPE);
                }
            }
            catch (Exception e)
            {
                MqEventLog.LogError(e);
            }
        }

        public void SyncDevicesStatus_ForGoogleDeprovisionedInVZ(bool sendReportToVNS, int maxDevicesToProcess)
        {
            string log = $"Synchronizing with Google assets that have in VZ Google Status = DEPROVISIONED. Max to process: {maxDevicesToProcess}";
            bool doNotTryAgain = false;
            int processed = 0;
            try
            {
                // Works on the resources project and selects assets of this rule whose
                // Google_Status is DEPROVISIONED.
                var assetsProject = _session.Projects.GetResourcesProject();

                ConditionExpressionCollection conditions = new ConditionExpressionCollection();
                conditions.AndEquals(assetsProject.Fields.GetField(Asset.DtsFields.Google_Status),
                    Asset.GoogleStatus.DEPROVISIONED, true);
                conditions.AndEquals(assetsProject.Fields.GetField(Asset.DtsFields.IntegrationSource),
                    _importRule.ID);
                int assetsNeededToSync = 0;

                // A positive maxDevicesToProcess caps both the fetch and the loop, so 50 fetches
                // and checks at most 50 assets. Otherwise up to 10000 IDs are fetched, and the
                // loop cap of 20000 is never reached.
                int topMax = 10000;
                if (maxDevicesToProcess > 0)
                {
                    topMax = maxDevicesToProcess;
                }
                else
                {
                    maxDevicesToProcess = 20000;
                }
                int[] notUpdatedInVZIDs = assetsProject.Records.GetIDs(conditions, topMax);
                if (notUpdatedInVZIDs != null && notUpdatedInVZIDs.Count() > 0)
                {
                    log += $"\nChecking assets with IDs in VZ: {string.Join(",", notUpdatedInVZIDs)}";
                    foreach (int id in notUpdatedInVZIDs)
                    {
                        Asset asset = new Asset(_session.Projects.Get(VNProject.ProjTemplate.ASSETS), id);
                        bool needSync = SyncDeviceStatus(asset, out doNotTryAgain, ref log);
                        processed++;
                        // Stops after an authorization failure or once the cap is reached.
                        if (doNotTryAgain || processed >= maxDevicesToProcess)
                        {
                            break;
                        }
                        if (needSync)
                        {
                            assetsNeededToSync++;
                        }
                    }
                }
                else
                {
                    log += $"==>No assets in Google Status = DEPROVISIONED to check. ";
                }

                log += $"\nFinished {assetsNeededToSync} devices Needed To Sync/Change the Google Status.";
                MqEventLog.LogInformation(log);
                // Optionally files the report as a support ticket, with the count in its subject.
                if (sendReportToVNS)
                {
                    VZClientVNS vns = new VZClientVNS();
                    vns.SubmitTicket(_session.PublicURL(), $"Google Status of Assets Synchronized: {assetsNeededToSync}", log + "<Local Computer Info>",
                         VZClientVNS.Category.ESP_NORMALIZATION, VZClientVNS.Subcategory.OTHER);
                }
            }
            catch (Exception e)
            {
                MqEventLog.LogError(e);
            }
        }

        private bool SyncDeviceStatus(Asset asset, out bool doNotTryAgain, ref string log)
        {
            bool sync = false;
            doNotTryAgain = false;
            try
            {
                // Basic lookup by serial across all OUs.
                var gDevice = GetBasicDeviceFromGoogle(asset.SerialNumber, out doNotTryAgain);
                if (gDevice != null)
                {
                    // If the device is still deprovisioned in Google, nothing changes. Any other
                    // Google status is copied into the local Google_Status and the method returns
                    // true. A device not found only adds a log line.
                    if (gDevice.Status == Asset.GoogleStatus.DEPROVISIONED)
                    {
                        log += string.Format("\nDevice SN:{0}, ExtID:{1} is Deprovisioned in Google Admin and in BRAVOVIO..all good.", asset.SerialNumber, gDevice.DeviceId);
                    }
                    else
                    {
                        sync = true;
                        var info = string.Format("\nTo Sync: Device SN:{0}, ExtID:{1} is {2}", asset.SerialNumber, gDevice.DeviceId, Asset.GoogleStatus.DEPROVISIONED) +
                                        string.Format(" in VZ but has the status {0} in Google.", gDevice.Status);
                        log += info;
                        asset.DtsRecAsset.UpdateField(Asset.DtsFields.Google_Status, gDevice.Status, "Sync'ed");

                    }

                }
                else
                {
                    log += string.Format("\nDevice SN:{0} was not Found in Google Admin. To be verified with customer.", asset.SerialNumber);
                }
            }
            catch (Exception e)
            {
                MqEventLog.LogError(e);
            }
            return sync;
        }

        public void ExecuteOnChromeOSDevices(ChromeosdevicesResource.ListRequest chromeRequest, ImportProcessParameters parameters, Action<ChromeOsDevice, GoogleAssetConverter, VNProject> methodToCall, VNProject assetsProject, params object[] functionParameters)
        {
            try
            {
                // Setup chromeosDevices Items
                IList<ChromeOsDevice> chromeosDevices = null;
                var thisGoogleConnector = new GoogleConnector(_importRule, _directoryService);
                // One converter is built for the whole run and passed to every callback call,
                // across all pages.
                var gCvrt = new GoogleAssetConverter(assetsProject, _importRule, parameters);

                // The caller's request is executed and paged in place, so its PageToken changes.
                var chromeDevices = GoogleConnector.ExecuteRequest(chromeRequest, _importRule, out bool doNotTryAgain);

                int count = 0;
                int countnext = 0;
                if (chromeDevices != null && chromeDevices.Chromeosdevices != null)
                {
                    count = chromeDevices.Chromeosdevices.Count;
                    chromeosDevices = chromeDevices.Chromeosdevices;
                }
                _importRule.Logger.LogInformation($"Google returned: {count} devices in the first page for the specified query.",
                    MqEventLog.EventLogLevel.DBG_DISPLAY);

                // Pages until no token remains or an authorization failure occurs; null devices
                // are skipped but still counted.
                while (chromeosDevices != null && !doNotTryAgain)
                {
                    MqEventLog.LogInformation($"Preparing to execute the method {methodToCall} on {count} ChromeOSdevices."); // To allow debug

                    foreach (ChromeOsDevice device in chromeosDevices)
                    {
                        if (device != null)
                        {
                            methodToCall(device, gCvrt, assetsProject);
                        }
                        countnext++;
                        // Progress is logged at the first call and at every 400th call after it:
                        // 1, 400, 800 and so on.
                        if (countnext == 1 || countnext % 400 == 0)
                        {
                            MqEventLog.LogInformation($"The method {methodToCall} has been executed {countnext}/{count} times ",
                                MqEventLog.EventLogLevel.DBG_DISPLAY);
                        }
                    }

                    if (!string.IsNullOrEmpty(chromeDevices.NextPageToken))
                    {
                        chromeRequest.PageToken = chromeDevices.NextPageToken;
                        chromeDevices = GoogleConnector.ExecuteRequest(chromeRequest, _importRule, out doNotTryAgain);
                        chromeosDevices = chromeDevices.Chromeosdevices;
                    }
                    else
                    {
                        chromeosDevices = null;
                    }

                    // The rule log is committed after each page, under the parameters' LogNumber.
                    _importRule.CommitLog(parameters.LogNumber);
                }
            }
            catch (Exception e)
            {
                MqEventLog.LogError(e);
            }
        }

        public AssetBase Import_CustomFields_RegardlessOfSyncCustomFieldsSetting(VNProject assetsProject, bool onlySaveFieldsIfEmptyInTheDB, params int[] onlyImportTheseFields)
        {

            AssetBase asset = null;
            try
            {
                // Parameters for a full add-and-sync pass limited to onlyImportTheseFields,
                // optionally writing only the fields that are empty locally; LogNumber 2 is the
                // log used for the page commits.
                var parameters = new ImportProcessParameters()
                {
                    ImportItemOnly = "",
                    ImportNewItemsAndSync = ImportRule.ImportNewItemsAndSyncEnum.ADD_AND_SYNC,
                    ImportMinimumSourceInfo = false,
                    LogNumber = 2,
                    OnlyImportTheseFields = onlyImportTheseFields,
                    QueryNewEntitiesOnly = false,
                    UseImportContinuation = false,
                    OnlySaveFieldsIfEmptyInTheDB = onlySaveFieldsIfEmptyInTheDB
                };
                ChromeosdevicesResource.ListRequest.ProjectionEnum projection = ChromeosdevicesResource.ListRequest.ProjectionEnum.FULL;
                // Covers all OUs with children at full projection. With ImportItemOnly empty and
                // QueryNewEntitiesOnly false, GetDevicesRequest adds a sync window only if the
                // parameters' ImportFromTS is later than 1900 and not MaxValue.
                var chromeRequest = GetDevicesRequest("", projection, parameters, true);
                // Each device goes through
                // ImportOne_CustomFields_RegardlessOfSyncCustomFieldsSetting, together with the
                // shared converter and the assets project.
                this.ExecuteOnChromeOSDevices(chromeRequest, parameters, GoogleAssetImporter.ImportOne_CustomFields_RegardlessOfSyncCustomFieldsSetting, assetsProject);

            }
            catch (Exception e)
            {
                MqEventLog.LogError(e);
            }

            return asset;
        }

    }
}
