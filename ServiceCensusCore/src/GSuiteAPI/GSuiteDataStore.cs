/*
 * Implements Google's IDataStore so the OAuth flow keeps tokens in the static
 * SessionGsuite.Credentials list, backed by the integration's import-rule record in the database.
 * Values are JSON-serialized. StoreAsync always writes the cache and, for keys not containing
 * oauth_, also the record's Configuration field; GetAsync falls back to that field on a cache miss
 * for such keys. Each database access opens and closes its own trusted session from the service
 * logon file. Because the list is static, constructing a store or calling ClearToken or ClearAsync
 * empties cached entries for every integration.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Google.Apis.Util.Store;
using MqCenCore;
using MqUtilsNET;
using Newtonsoft.Json;
using CyneZo;

namespace GSuiteAPI
{
    public class GSuiteDataStore : IDataStore
    {
        /// <summary>
        /// Import rule record ID. A value of 0 makes GetTokenFromDB read the first
        /// GoogleWorkspaceAPI users rule instead.
        /// </summary>
        private int _integrationRecID;
        /// <summary>
        /// Construction replaces the shared cache with an empty list.
        /// </summary>
        public GSuiteDataStore(int integrationRecID, string token)
        {
            MqEventLog.LogInformation("GSuiteDataStore.GSuiteDataStore being created.");
            SessionGsuite.Credentials = new List<Item>();
            _integrationRecID = integrationRecID;
        }

        public async Task ClearAsync()
        {
            try
            {
                MqEventLog.LogInformation("GSuiteDataStore.ClearAsync: ");
                await Task.Run(() =>
                {
                    SessionGsuite.Credentials = null;
                    SessionGsuite.Credentials = new List<Item>();
                });
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }

        /// <summary>
        /// An empty key is thrown and caught here, so callers only see a log entry. An absent key
        /// leaves the list unchanged, since Remove(null) finds nothing.
        /// </summary>
        public async Task DeleteAsync<T>(string key)
        {
            try
            {
                MqEventLog.LogInformation("GSuiteDataStore.DeleteAsync: " + key);
                if (string.IsNullOrEmpty(key)) {
                    throw new ArgumentException("Key MUST have a value");
                }
                await Task.Run(() =>
                {
                    var item = SessionGsuite.Credentials.Where(y => y.Key == key).FirstOrDefault();

                    SessionGsuite.Credentials.Remove(item);
                });
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }

        /// <summary>
        /// Not async, so an empty key throws ArgumentException straight to the caller rather than
        /// in a returned task. A cache hit deserializes the stored JSON; a miss on a key without
        /// oauth_ reads the database token, and any other miss returns default(T).
        /// </summary>
        public Task<T> GetAsync<T>(string key)
        {
            T result = default(T);
            try
            {
                MqEventLog.LogInformation("GSuiteDataStore.GetAsync: external key:" + key);
                if (string.IsNullOrEmpty(key)) {
                    throw new ArgumentException("Key MUST have a value");
                }
                var item = SessionGsuite.Credentials.Where(x => x.Key == key).FirstOrDefault();
                if (item != null)
                {
                    MqEventLog.LogInformation("GSuiteDataStore.GetAsync, value found for key: " + key);
                    result = item != null ? JsonConvert.DeserializeObject<T>(item.Value) : default(T);
                }
                else {
                    MqEventLog.LogInformation("GSuiteDataStore.GetAsync, no entry found for key: " + key);
                    string value = null;
                    if (!key.Contains("oauth_"))
                    {
                        value = GetTokenFromDB(_integrationRecID);
                        if (!string.IsNullOrEmpty(value))
                        {
                            result = JsonConvert.DeserializeObject<T>(value);
                        }
                    }
                }
            }
            catch (Exception ex) {
                MqEventLog.LogError(ex);
                throw;
            }
            return Task.FromResult<T>(result);
        }

        /// <summary>
        /// Exceptions are logged and rethrown inside Task.Run, so awaiting callers see a faulted
        /// task.
        /// </summary>
        public async Task StoreAsync<T>(string key, T value)
        {
            await Task.Run(() =>
            {
                try
                {
                    MqEventLog.LogInformation("GSuiteDataStore.StoreAsync, key: " +key);
                    var serialized = JsonConvert.SerializeObject(value);
                    AddTokenToCache(serialized, key);
                    if (!key.Contains("oauth_"))
                    {
                        SaveTokenToDB(serialized);
                    }
                }
                catch(Exception ex){
                    MqEventLog.LogError(ex);
                    MqEventLog.LogError( "GSuiteDataStore.StoreAsync:" + ex.InnerException?.Message);
                    throw ex;
                }
            });
        }

        /// <summary>
        /// Upserts by key. In the code here only this method adds entries, so keys stay unique,
        /// which SingleOrDefault relies on.
        /// </summary>
        public void AddTokenToCache(string token, string key)
        {
            MqEventLog.LogInformation("Adding the token to the cache with key: " + key);
            var item = SessionGsuite.Credentials.SingleOrDefault(x => x.Key == key);
            if (item == null)
            {
                SessionGsuite.Credentials.Add(new Item
                {
                    Key = key,
                    Value = token
                });
            }
            else item.Value = token;
        }
        /// <summary>
        /// Clear the store
        /// </summary>
        public void ClearToken() {
            MqEventLog.LogInformation("GSuiteDataStore.ClearToken for integration:" + _integrationRecID, MqEventLog.EventLogLevel.Error);
            SessionGsuite.Credentials = null;
            SessionGsuite.Credentials = new List<Item>();
            // Writing an empty string erases the persisted token, so GetAsync's database fallback
            // then yields default(T).
            SaveTokenToDB("");
        }

        /// <summary>
        /// Returns the rule's Configuration field, or an empty string when no rule is found or any
        /// step fails.
        /// </summary>
        private string GetTokenFromDB(int integrationRecordID)
        {
            string token = "" ;
            ImportRule importRule = null;
            try {
                MqCensusSessionCore session = new MqCensusSessionCore();
                VNLogonInfoFile logonInfo = new VNLogonInfoFile(VNLogonInfoFile.GetServiceLogonInfoFile());
                session.OpenTrustedSession(logonInfo.User, logonInfo.CenSessionFile, "<TRUSTED_SESSION_KEY>");
                if (integrationRecordID != 0)
                {
                    importRule = ImportRuleCollection.Get(integrationRecordID, session);
                }
                else {
                    importRule = ImportRuleCollection.GetFirst(ImportRule.ImportEntityType.Users, ImportRule.SourceSystemType.GoogleWorkspaceAPI, session);
                }
                if (importRule != null)
                {
                    token = importRule.DtsRecord.GetFieldValueS(ConfigurationItem.DtsFields.Configuration);
                    MqEventLog.LogInformation("GSuiteDataStore.GetTokenFromDB, token retrieved.");
                }
                session.CloseSession();
            }
            catch (Exception ex) {
                MqEventLog.LogError(ex);
            }
            return token;
        }

        /// <summary>
        /// Overwrites the Configuration field of this store's import rule. Returns false when the
        /// rule is missing or an error is logged.
        /// </summary>
        private bool SaveTokenToDB(string token) {
            bool success = false;
            try
            {
                MqEventLog.LogInformation("Updating the Google config token");

                MqCensusSessionCore session = new MqCensusSessionCore();
                VNLogonInfoFile logonInfo = new VNLogonInfoFile(VNLogonInfoFile.GetServiceLogonInfoFile());
                session.OpenTrustedSession(logonInfo.User, logonInfo.CenSessionFile, "<TRUSTED_SESSION_KEY>");

                ImportRule impRec = ImportRuleCollection.Get(_integrationRecID,session);

                if (impRec!=null) {
                    FieldValueCollection fields = new FieldValueCollection(session.Projects.Get(VNProject.ProjTemplate.Configurations));
                    fields.Add(ConfigurationItem.DtsFields.Configuration, token);
                    success = impRec.DtsRecord.Update(fields);
                }
                session.CloseSession();
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
            return success;
        }
    }
}
