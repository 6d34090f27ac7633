/*
 * Connects the census application to Google. It validates Google sign-in ID tokens against a
 * client ID chosen by the request's subdomain, and publishes those per-domain client IDs into
 * GlobalVariables from enabled import rules. It also opens dispatcher sessions and reuses their
 * service credentials to build Drive clients for uploading and listing files.
 * ConfigureAuthentication must run before GetClientID can find a domain-specific entry; until then
 * GetClientID falls back to the unsuffixed key. Reset clears one integration's cached OAuth token
 * and flow data, then runs ConfigureAuthentication again. Many methods log every exception instead
 * of throwing, returning null, false or a failure response where a value is due.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web;
using System.Web.Mvc;
using Google.Apis.Admin.Directory.directory_v1.Data;
using Google.Apis.Drive.v3;
using Google.Apis.Drive.v3.Data;
using Google.Apis.Services;
using Google.Apis.Upload;
using MqCenCore;
using MqUtilsNET;
using ServiceCensusCore;
using ServiceCensusCore.RequestResponseEntities;
using CyneZo;
using Owin;
using Google.Apis.Auth.OAuth2.Flows;
using System.Security.Cryptography;
using Google.Apis.Util.Store;
using Google.Apis.Json;
using Google.Apis.Auth;
using Newtonsoft.Json;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Auth.OAuth2.Mvc;
using System.Threading;
using RecordImporter;

namespace GSuiteAPI {
    public class GSuiteClient{
        /// <summary>
        /// Upper bound in milliseconds (60 seconds) for blocking waits on token validation and
        /// interactive session opening. A wait that times out counts as a failure.
        /// </summary>
        const int MAX_WAITING = 60000 ;

        /// <summary>
        /// GlobalVariables key prefix. ConfigureAuthentication appends an import rule's Domain and
        /// GetClientID appends the request subdomain, so both must produce the same suffix for a
        /// domain-specific client ID to be found.
        /// </summary>
        public const string GLOBAL_GOOGLE_CLIENTID = "GoogleClientID";
        public const string GLOBAL_GOOGLE_APIKEY = "GoogleAPIKey";

        private const string CHROMEBOOK_IMPORT_FILE = "ChromeOSDevices.xml";
        private const int MAX_RESULTS_PER_QUERY_PAGE = 100;

        private MqCensusSessionCore _session;

        public bool Simulation = false;

        /// <summary>
        /// Holds Google sessions keyed by import rule ID. Get(id) returns the service whose
        /// HttpClientInitializer and ApplicationName are reused here to build Drive clients.
        /// </summary>
        public  GSessionDispatcher SessionDispatcher { get; set; }


        public GSuiteClient(MqCensusSessionCore session) {
            _session = session;
            SessionDispatcher = new GSessionDispatcher(session);
        }

        private async Task<IList<MobileDevice>> GetMobileDevices()
        {
            IList<MobileDevice> mobileDevices = null;

            return mobileDevices;
        }

        /// <summary>
        /// Reads the client ID stored under the prefix plus the request host's subdomain. If none
        /// is stored, it falls back to the unsuffixed global key, which may itself be empty.
        /// </summary>
        public static string GetClientID(HttpRequestBase Request) {
            string domain = URI.GetSubDomain(Request.Url.Host);
            string clientId = GlobalVariables.Get(GLOBAL_GOOGLE_CLIENTID+ domain);
            if (string.IsNullOrEmpty(clientId)) {
                MqEventLog.LogInformation( string.Format("Did not find a ClientID using domain: {0} from Host: {1}", domain, Request.Url.Host) );
                clientId = GlobalVariables.Get(GLOBAL_GOOGLE_CLIENTID);
            }
            MqEventLog.LogInformation(string.Format("Google ClientID for the domain: {0}, from Host: {1}, is: {2} ", domain, Request.Url.Host, clientId));
            return clientId;
        }

        /// <summary>
        /// Runs a user sync for one import rule through GoogleUserImporter, using the dispatcher's
        /// session for that rule's ID and default ImportProcessParameters. Any failure is logged,
        /// not thrown.
        /// </summary>
        public void SyncUsers(ImportRule importRule) {
            try
            {
                GoogleUserImporter importer = new GoogleUserImporter(SessionDispatcher.Get(importRule.ID), _session, importRule);
                ImportProcessParameters parameters = new ImportProcessParameters();
                importer.Sync(parameters);
            }
            catch (Exception ex) {
                MqEventLog.LogError(ex);
            }
        }

        /// <summary>
        /// Reads the ID token from the "credential" request parameter and hands it to the overload
        /// that validates it.
        /// </summary>
        public static ExternalLogonInfo GetLogonInfo(HttpRequestBase request) {
            string token = MqCenUtils.IfNull(request.Params["credential"]);
            return GetLogonInfo(token, request);
        }

        /// <summary>
        /// Returns the ID segment after /d/ in a Drive-style link; for example,
        /// .../file/d/abc_12-3/view yields abc_12-3. Returns null when the pattern is absent, and
        /// also for null input, since the resulting exception is caught.
        /// </summary>
        public string ExtractFileId(string file) {
            try {
                Match match = Regex.Match(file, "/d/([a-zA-Z0-9_-]+)");
                return match.Success ? match.Groups[1].Value : null;
            }
            catch (Exception ex) {
                MqEventLog.LogError(ex);
            }
            return null;
        }

        /// <summary>
        /// Returns a new ExternalLogonInfo in every case. Its user fields are filled from the token
        /// payload only when IsValidToken succeeds, so callers must inspect them, such as UserName,
        /// to detect a failed sign-in.
        /// </summary>
        public static ExternalLogonInfo GetLogonInfo(string token, HttpRequestBase request)
        {
            ExternalLogonInfo logonInfo = new ExternalLogonInfo();
            try
            {
                MqEventLog.LogInformation("GetLogonInfo. token received.");
                GoogleJsonWebSignature.Payload results = null;
                if (IsValidToken(token, request,ref results))
                {
                    MqEventLog.LogInformation("GetLogonInfo. token is valid. User ID:"+results.Subject);
                    logonInfo.UserName = results.Email;
                    logonInfo.UserAccount.UserName = logonInfo.UserName;
                    logonInfo.UserAccount.Email = results.Email;
                    logonInfo.UserAccount.FirstName = results.GivenName;
                    logonInfo.UserAccount.LastName = results.FamilyName;
                    logonInfo.UserAccount.PictureURL = results.Picture;
                    logonInfo.UserAccount.ExternalID = results.Subject;
                    logonInfo.UserAccount.Authentication = 99;
                    // Every Google-authenticated user gets only the built-in Employees group.
                    logonInfo.UserAccount.Groups = new string[] { MqCenCore.UserGroup.BuiltinGroups.Employees.Name};
                }
            }
            catch (Exception ex) {
                MqEventLog.LogError(ex);
            }
            return logonInfo;
        }

        /// <summary>
        /// Validates the Google ID token in up to two passes and sets payload only when a pass
        /// succeeds.
        /// </summary>
        public static bool IsValidToken(string token, HttpRequestBase request,ref GoogleJsonWebSignature.Payload payload) {
            bool result = false;

            try {
                GoogleJsonWebSignature.ValidationSettings settings = new GoogleJsonWebSignature.ValidationSettings();


                // First pass: the token's audience must equal the client ID resolved for this
                // request's subdomain.
                settings.Audience = new List<string>() { GetClientID(request) };

                var t = GoogleJsonWebSignature.ValidateAsync(token, settings);
                // An invalid token surfaces as an exception from Wait and lands in the catch. A
                // timeout after MAX_WAITING just leaves result false.
                if (t.Wait(MAX_WAITING)) {
                    MqEventLog.LogInformation("token validated with result:"+t.Result);
                    payload = t.Result;  
                    result = true;
                }
                else {
                    result = false;
                }
            }
            catch (Exception ex) {
                MqEventLog.LogError(ex);
                MqEventLog.LogError("Ensure the Date Time of the VZ server is automatically set in Windows, so the clocks with Google are exactly in sync.");
            }
            try { 
                //3rd party
                if (!result) {
                    MqEventLog.LogInformation("Trying with token validated method 2");


                    string clientId = MqUtilsNET.GlobalVariables.Get(GSuiteClient.GLOBAL_GOOGLE_CLIENTID);

                    GoogleJsonWebSignature.ValidationSettings settings = new GoogleJsonWebSignature.ValidationSettings();
                    // The second pass runs whenever the first failed or timed out. It accepts the
                    // unsuffixed global client ID with the suffix appended; for example, a stored
                    // 1234 becomes 1234.apps.googleusercontent.com.
                    settings.Audience = new List<string>() { clientId + ".apps.googleusercontent.com" };
                    var t = GoogleJsonWebSignature.ValidateAsync(token, settings);
                    if (t.Wait(MAX_WAITING)) {
                        MqEventLog.LogInformation("token validated with result:"+t.Result);
                        payload = t.Result;
                        result = true;
                    }
                    else {
                        result = false;
                    }

                }
            }
            catch (Exception ex) {
                MqEventLog.LogError(ex);
            }
            return result;
        }

        /// <summary>
        /// Copies the GSuiteIntegration Yes/No setting into GlobalVariables as an int. When the
        /// setting is Yes, registers each enabled GSuite users import rule's ClientID under the
        /// prefix plus the rule's Domain. Rules with SyncUsers off are skipped, and a later rule
        /// with the same Domain overwrites an earlier one.
        /// </summary>
        public void ConfigureAuthentication() {
            try {
                YesNo.Values gSuiteIntegrationSetting = _session.Settings.GetSettingValueYN(ConfigurationItemManager.Setting.GSuiteIntegration);
                MqEventLog.LogInformation("Initializing Authentication in BRAVOVIO via Google. Should enable?:" + gSuiteIntegrationSetting);
                GlobalVariables.Set(ConfigurationItemManager.Setting.GSuiteIntegration.ToString(), (int)gSuiteIntegrationSetting);

                if (gSuiteIntegrationSetting == YesNo.Values.Yes) {

                    //Get all ImportRules for this BRAVOVIO.
                    List<ImportRule> gSuiteInteg = ImportRuleCollection.LoadEnabled(ImportRule.ImportEntityType.Users, ImportRule.SourceSystemType.GSuite, _session);
                    if (gSuiteInteg != null) {
                        foreach (ImportRule importRule in gSuiteInteg) {
                            if (importRule.SyncUsers) {
                                MqEventLog.LogInformation("GSuiteClient.Startup Initializing Auth with params tenantId:" + importRule.ClientID);
                                MqEventLog.LogInformation("ConfigureAuthentication setting gSuiteInteg.Domain=" + importRule.Domain);
                                GlobalVariables.Set(GSuiteClient.GLOBAL_GOOGLE_CLIENTID + importRule.Domain, importRule.ClientID);
                            }
                        }
                    }
                }
            }
            catch (Exception ex) {
                MqEventLog.LogError(ex);
            }
        }

        /// <summary>
        /// Clears the stored token and flow for one integration, then republishes client IDs from
        /// the current settings and import rules.
        /// </summary>
        public void Reset(int integrationRecID) {
            try {
                ClearCachedSecurity(integrationRecID);

                ConfigureAuthentication();
            }
            catch (Exception ex) {
                MqEventLog.LogError(ex);
            }
        }

        /// <summary>
        /// Prefers the data store attached to the integration's cached flow; otherwise it builds a
        /// fresh GSuiteDataStore, whose constructor also empties the shared credential list.
        /// ClearToken then empties the cache and writes an empty token to the integration's record
        /// before the flow data is removed.
        /// </summary>
        private void ClearCachedSecurity(int integrationRecID) {
            GSuiteDataStore store = null;
            try {
                if (AuthResources.GoogleAppFlowMetadataList != null)
                {
                    AppFlowMetadata data = AuthResources.GetFlowData(integrationRecID, "","","");
                    if (data != null)
                    {
                        store = (GSuiteDataStore)data.Flow.DataStore;
                    }
                }
                if (store == null)
                {
                    store = new GSuiteDataStore(integrationRecID, "");
                }
                if (store != null) {
                    store.ClearToken();
                }
                AuthResources.ClearFlowData(integrationRecID);
                MqEventLog.LogInformation("Cleared credentials for integration:" + integrationRecID);
            }
            catch (Exception ex) {
                MqEventLog.LogError(ex);
            }
        }

        /// <summary>
        /// Builds a randomized name from the range; for example, range 1-100 with random 123456
        /// gives ChromeOSDevices.xml_1-100_123456.xml. The random part always has six digits
        /// because Next excludes its upper bound.
        /// </summary>
        private string GetFileName(int startRange, int EndRange) {
            Random random = new Random();

            string filename = CHROMEBOOK_IMPORT_FILE+"_" +
                        + startRange +
                        "-" + EndRange +
                        "_" + random.Next(100000, 999999) +
                        ".xml";
            return filename;
        }

        /// <summary>
        /// Returns IDs of Configurations records whose Type is GSuiteIntegration and whose
        /// SourceType is GSuite; both conditions must match.
        /// </summary>
        public static int[] GetIntegrationIDs(MqCensusSessionCore session) {
            VNProject configProj = session.Projects.Get(VNProject.ProjTemplate.Configurations);
            SQLStatementBuilder builder = new SQLStatementBuilder();
            builder.AddEqualCondition(ConfigurationItem.DtsFields.Type, (int)ConfigurationItem.ConfigurationType.GSuiteIntegration);
            builder.AddEqualCondition(ConfigurationItem.DtsFields.SourceType, (int)ConfigurationItem.SourceSystemType.GSuite);
            return configProj.Records.GetIDs(builder);
        }

        /// <summary>
        /// Uploads a local file to Drive with the credentials of the rule's dispatcher session.
        /// Being async void, it cannot be awaited and its errors are only logged here. A missing
        /// source file does nothing.
        /// </summary>
        public async void UploadFile(ImportRule importRule,string sourceFilePath, string gParentFolderID) { 

            string log = "Uploading file " + sourceFilePath + " to Google folder: "+ gParentFolderID;
            try {
                if (System.IO.File.Exists(sourceFilePath))
                {
                    var directoryService = SessionDispatcher.Get(importRule.ID);
                    var driveService = new DriveService(new BaseClientService.Initializer()
                    {
                        HttpClientInitializer = directoryService.HttpClientInitializer,
                        ApplicationName = directoryService.ApplicationName,
                    });

                    var fileMetadata = new Google.Apis.Drive.v3.Data.File()
                    {
                        Name = Path.GetFileName(sourceFilePath),
                    };
                    // A blank folder ID leaves Parents unset, so no parent folder is named in the
                    // request.
                    if (!string.IsNullOrWhiteSpace(gParentFolderID)) {
                        fileMetadata.Parents = new List<string>() { gParentFolderID };
                    }

                    string fileId = null;
                    using (var fsSource = new FileStream(sourceFilePath, FileMode.Open, FileAccess.Read))
                    {
                        var request = driveService.Files.Create(fileMetadata, fsSource, "");
                        request.Fields = "*";
                        var results = await request.UploadAsync(CancellationToken.None);
                        // A failed upload is logged but execution continues. fileId is null
                        // whenever no response body came back, and it is then logged as such.
                        if (results.Status == UploadStatus.Failed)
                        {
                            MqEventLog.LogError(log + "\n" + results.Exception.Message);
                        }
                        fileId = request.ResponseBody?.Id;
                    }
                    log = log + "Uploaded file.Id" + fileId;
                    MqEventLog.LogInformation(log, MqEventLog.EventLogLevel.UserInformation);
                }
            }
            catch (Exception ex) {
                MqEventLog.LogError(ex);
            }
        }

        /// <summary>
        /// Lists at most 10 files from the first result page visible to the rule's Drive
        /// credentials and logs their names and IDs. No file content is fetched, and exceptions
        /// propagate to the caller.
        /// </summary>
        public void DownloadFiles(ImportRule importRule) {

            var directoryService = SessionDispatcher.Get(importRule.ID);
            var driveService = new DriveService(new BaseClientService.Initializer()
            {
                HttpClientInitializer = directoryService.HttpClientInitializer,
                ApplicationName = directoryService.ApplicationName,
            });

            // Define parameters of request.
            FilesResource.ListRequest listRequest = driveService.Files.List();
            listRequest.PageSize = 10;
            listRequest.Fields = "nextPageToken, files(id, name)";

            // List files.
            IList<Google.Apis.Drive.v3.Data.File> files = listRequest.Execute()
                .Files;
            string log = "Files:";
            if (files != null && files.Count > 0) {
                foreach (var file in files) {
                    log = log + file.Name + " " + file.Id;
                }
            }
            else {
                log = log +"No files found.";
            }
            MqEventLog.LogInformation(log, MqEventLog.EventLogLevel.UserInformation);
        }

        /// <summary>
        /// Starts with a failure response that redirects to the NotEnabled page, so any exception
        /// or an open that exceeds MAX_WAITING returns that default. The integration ID comes from
        /// the asset's IntegrationSource field, and the out parameters keep whatever was assigned
        /// before a failure.
        /// </summary>
        internal StandardResponse OpenSession(int assetID, out ImportRule importRule, out Asset asset, out int integrationID,System.Web.Mvc.Controller controller) {
            importRule = null;
            asset = null;
            integrationID = 0;
            StandardResponse response = new StandardResponse() { Result = false, Redirect = "/connect/GSuite/NotEnabled.htm" };
            try {
                var record = _session.Projects.Get(VNProject.ProjTemplate.Assets).Records.GetRecord(assetID, false);
                asset = new Asset(record);
                integrationID = asset.DtsRecAsset.GetFieldValueL(Asset.DtsFields.IntegrationSource);
                importRule = ImportRuleCollection.Get(integrationID,_session);

                var t = SessionDispatcher.OpenSession(importRule,controller);
                if (t.Wait(MAX_WAITING)) {
                    response = t.Result;
                }
            }
            catch (Exception ex) {
                MqEventLog.LogError(ex);
            }
            return response;
        }

        /// <summary>
        /// Opens a non-interactive session for the integration and returns a connector for it.
        /// </summary>
        /// <param name="integrationID"></param>
        /// <returns></returns>
        public GoogleConnector GetGoogleConnector_OpenSession(int integrationID)
        {
            GoogleConnector connector = null;
            try
            {
                Uri uri = new Uri(_session.PublicURL() + "gsuite/SyncWhatever");
                ImportRule importRule = ImportRuleCollection.Get(integrationID, _session);
                var t = SessionDispatcher.OpenSessionNonInteractive(importRule, this, uri);
                // Waits up to 180000 ms (three minutes), longer than MAX_WAITING. Returns null
                // unless the open completes in time and reports true.
                if (t.Wait(180000) && t.Result)
                {
                    connector = new GoogleConnector(importRule, SessionDispatcher.Get(integrationID));
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
            return connector;
        }
    }

    /// <summary>
    /// Process-wide static credential cache shared by every GSuiteDataStore instance, and so by all
    /// integrations. It is replaced with a new empty list whenever a store is constructed or
    /// cleared.
    /// </summary>
    public static class SessionGsuite {
        public static List<Item> Credentials { get; set; }
    }

    /// <summary>
    /// Entry in that cache. Value holds the JSON-serialized token object.
    /// </summary>
    public class Item
    {
        public string Key { get; set; }
        public string Value { get; set; }
    }
}
