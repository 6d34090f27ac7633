using MqCenCore;
using MqUtilsNET;
using Newtonsoft.Json.Linq;
using System;
using System.Net.Http;
using System.Threading.Tasks;

namespace RecordImporter
{
    /// <summary>
    /// A client of the installation's own web API (ServiceCensusCore, at /connect/ under the address given, or the
    /// session's PublicURL when none is).
    /// </summary>
    public class BRAVOVIOWebAPIClient
    {
        private const string MS_SYNC_PATH = "connect/MSAuth/SyncAll";

        private static readonly HttpClient _httpClient = new HttpClient();
        private readonly string _address;

        public BRAVOVIOWebAPIClient(MqCensusSessionCore session, string address)
        {
            _address = string.IsNullOrEmpty(address) ? session.PublicURL() : address;
        }

        /// <summary>
        /// Asks the web API to run the Entra and Intune import of its due rules. Unless inBackground,
        /// waits for the answer: true when it says the import was done; in the background, true once
        /// asked.
        /// </summary>
        public bool syncMS(bool inBackground)
        {
            string url = _address.TrimEnd('/') + "/" + MS_SYNC_PATH;
            try
            {
                Task<string> answer = _httpClient.GetStringAsync(url);
                if (inBackground)
                {
                    return true;
                }
                bool done = (bool?)JObject.Parse(answer.Result)["Result"] ?? false;
                MqEventLog.LogInformation("The web API at " + url + " answered the Azure sync: " + answer.Result);
                return done;
            }
            catch (Exception ex)
            {
                MqEventLog.LogError("The web API at " + url + " did not run the Azure sync: " + ex);
                return false;
            }
        }
    }
}
