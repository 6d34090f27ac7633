using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using MqCenCore;
using MqUtilsNET;
using Newtonsoft.Json.Linq;

namespace RecordImporter
{
    /// <summary>
    /// Runs the enabled PowerSchool users import rules that are due, one after the other, each with
    /// an access token that the rule's client ID and secret get from PowerSchool (the rule's
    /// TokenURL, else oauth/access_token under its ServiceURL).
    /// </summary>
    public class PowerSchoolConnector
    {
        public void ImportUsers(MqCensusSessionCore session)
        {
            foreach (ImportRule rule in ImportRuleCollection.LoadEnabled(ImportRule.ImportEntityType.User, ImportRule.SourceSystemType.PowerSchool, session).Where(r => r.IsTimeToRun()))
            {
                string token = GetToken(rule);
                if (string.IsNullOrEmpty(token))
                {
                    MqEventLog.LogError("No access token from PowerSchool for the rule " + rule);
                    continue;
                }
                MqEventLog.LogInformation("Importing the users of PowerSchool with the rule " + rule);
                new PowerSchoolImporter(new UserImportRule(session, rule), session, token).Import().Wait();
            }
        }

        /// <summary>
        /// The client-credentials grant, the client ID and secret in a Basic header; empty when
        /// PowerSchool refuses.
        /// </summary>
        private static string GetToken(ImportRule rule)
        {
            string url = string.IsNullOrEmpty(rule.TokenURL) ? new Uri(new Uri(rule.ServiceURL), "oauth/access_token").ToString() : rule.TokenURL;
            using (HttpClient client = new HttpClient())
            {
                HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, url)
                {
                    Content = new FormUrlEncodedContent(new[] { new KeyValuePair<string, string>("grant_type", "client_credentials") })
                };
                request.Headers.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(rule.ClientID + ":" + rule.SecretKey)));
                HttpResponseMessage response = client.SendAsync(request).Result;
                string body = response.Content.ReadAsStringAsync().Result;
                if (!response.IsSuccessStatusCode)
                {
                    MqEventLog.LogError("PowerSchool's token endpoint answered " + (int)response.StatusCode + ": " + body);
                    return "";
                }
                return MqCenUtils.IfNull(JObject.Parse(body)["access_token"]);
            }
        }
    }
}
