using System;
using System.Collections.Specialized;
using System.Net;
using System.Text;
using System.Text.Json;
using CyneZo;
using MqUtilsNET;
using Fields = MqCenCore.ConfigurationItem.DtsFields;

namespace MqCenCore
{
    /// <summary>
    /// The OAuth2 token of a configuration item of the Oauth2Token items: its access token, refresh
    /// token and expiry, and the application (client ID and secret, tenant, scope) and token endpoint it
    /// gets them from. The endpoint is the item's TokenEnd with {0} standing for its tenant, for example
    /// https://login.microsoftonline.com/{0}/oauth2/v2.0/token.
    /// </summary>
    public class Oauth2
    {
        private readonly MqCensusSessionCore _session;

        /// <summary>
        /// The token of the item; with useLiveDB an expired token is refreshed at the provider first.
        /// </summary>
        public Oauth2(int itemId, MqCensusSessionCore session, bool useLiveDB)
        {
            _session = session;
            ItemID = itemId;
            Record = session.Settings.GetRecord(ConfigurationItem.ConfigurationItemType.Oauth2Token, itemId);
            if (Record == null)
            {
                MqEventLog.LogWarning("There is no OAuth2 configuration item " + itemId + ".");
            }
            else if (useLiveDB && Record.GetFieldValueD(Fields.ExpirationDate) <= DateTime.Now && Record.GetFieldValueS(Fields.RefreshToken) != "")
            {
                RefreshToken();
            }
        }

        public int ItemID { get; }
        public DtsRecord Record { get; }

        public string AccessToken => Record?.GetFieldValueS(Fields.AccessToken) ?? "";

        /// <summary>
        /// Gets a new access token for the item's refresh token; false, with the reason logged, when the
        /// provider gives none.
        /// </summary>
        public bool RefreshToken()
        {
            return Request("refresh_token", new NameValueCollection { ["refresh_token"] = Record?.GetFieldValueS(Fields.RefreshToken) });
        }

        /// <summary>
        /// Gets an access token for the item's application itself (the client credentials grant).
        /// </summary>
        public bool Acquire()
        {
            return Request("client_credentials", new NameValueCollection());
        }

        private bool Request(string grantType, NameValueCollection values)
        {
            if (Record == null)
            {
                return false;
            }
            FieldValueCollection item = Record.GetMultipleFieldValues(Fields.MailClientID, Fields.MailSecret, Fields.TenantID, Fields.TokenEnd, Fields.Scope);
            string endpoint = string.Format(item.GetValueS(Fields.TokenEnd), item.GetValueS(Fields.TenantID));
            values["grant_type"] = grantType;
            values["client_id"] = item.GetValueS(Fields.MailClientID);
            values["client_secret"] = item.GetValueS(Fields.MailSecret);
            if (item.GetValueS(Fields.Scope) != "")
            {
                values["scope"] = item.GetValueS(Fields.Scope);
            }
            try
            {
                using (WebClient client = new WebClient())
                using (JsonDocument answer = JsonDocument.Parse(Encoding.UTF8.GetString(client.UploadValues(endpoint, values))))
                {
                    JsonElement token = answer.RootElement;
                    string refresh = token.TryGetProperty("refresh_token", out JsonElement r) ? r.GetString() : Record.GetFieldValueS(Fields.RefreshToken);
                    int seconds = token.TryGetProperty("expires_in", out JsonElement e) ? (e.ValueKind == JsonValueKind.Number ? e.GetInt32() : MqCenUtils.IfNullL(e.GetString())) : 0;
                    SaveToken(token.GetProperty("access_token").GetString(), refresh, Record, DateTime.Now.AddSeconds(seconds));
                    MqEventLog.LogInformation("Got a new OAuth2 token for item " + ItemID + ": " + MaskToken(AccessToken));
                    return true;
                }
            }
            catch (Exception ex)
            {
                string detail = (ex as WebException)?.Response is HttpWebResponse response ? " (" + (int)response.StatusCode + ")" : "";
                MqEventLog.LogError("No OAuth2 token for item " + ItemID + " from " + endpoint + detail + ": " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Stores the tokens in the record.
        /// </summary>
        public void SaveToken(string accessToken, string refreshToken, DtsRecord record)
        {
            SaveToken(accessToken, refreshToken, record, null);
        }

        /// <summary>
        /// Stores the tokens and their expiry in the record; false when it was not saved.
        /// </summary>
        public static bool SaveToken(string accessToken, string refreshToken, DtsRecord record, DateTime? expires)
        {
            FieldValueCollection values = record.FieldValuesToSave();
            values.Add(Fields.AccessToken, accessToken);
            values.Add(Fields.RefreshToken, refreshToken);
            if (expires.HasValue)
            {
                values.Add(Fields.ExpirationDate, expires.Value);
            }
            return record.Update(values);
        }

        /// <summary>
        /// The token for a log: its first and last four characters, the rest starred.
        /// </summary>
        public static string MaskToken(string token)
        {
            token = token ?? "";
            return token.Length <= 8 ? new string('*', token.Length) : token.Substring(0, 4) + new string('*', token.Length - 8) + token.Substring(token.Length - 4);
        }
    }
}
