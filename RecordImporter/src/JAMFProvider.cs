using MqCenCore;
using MqUtilsNET;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using static RecordImporter.JAMFProvider;

namespace RecordImporter
{
    public class JAMFProvider
    {
        private const string BASIC = "Basic";
        private const string ACCESSDENIED = "AccessDenied";
        private const string JAMFPRO = "JamfProClient/1.0";
        public HttpClient client;
        private readonly string _userName;
        private readonly string _password;
        private readonly string _serviceURL;
        private readonly ImportRule _rule;
        public int MAX_RESULTS_PER_QUERY_PAGE;
        private readonly string _apikey;

        public JAMFProvider(ImportRule rule)
        {
            // This is the page size for classic requests. It is public, so callers can lower it
            // before requesting.
            MAX_RESULTS_PER_QUERY_PAGE = 10000;
            _userName = rule.UserName;
            _password = MqCenUtils.Decrypt(rule.PassWord);
            _apikey = rule.SecretKey ?? string.Empty;
            // The trailing slash is trimmed so endpoint constants that start with "/" can be
            // appended by concatenation without doubling it.
            _serviceURL = rule.ServiceURL?.TrimEnd('/') ?? string.Empty;
            _rule = rule;
            // Authentication runs at construction. Failures are only logged, so the object is
            // always created and Token may still be null.
            StartAuth();
        }

        public DateTime Expires { get; internal set; }
        public string Token { get; internal set; }

        /// <summary>
        /// gets the first Bearer token
        /// </summary>
        public bool StartAuth()
        {
            bool res = false;
            MqEventLog.LogInformationDebug
                ($"JAMF ServiceURL:{_serviceURL} username:{_userName}");

            try
            {
                // Each authentication builds a new client, so the default headers added in
                // GetandSaveToken start empty and are never duplicated.
                client = new HttpClient
                {
                    BaseAddress = new Uri(_serviceURL)
                };

                res = GetandSaveToken();
            }
            catch (Exception e)
            {
                MqEventLog.LogError(e);
            }
            return res;
        }

        /// <summary>
        /// gets the user and password and generate the base 64 token then call the API to create the first Bearer then
        /// </summary>
        /// <returns>true if the token was obtained</returns>
        private bool GetandSaveToken()
        {
            bool res = false;

            try
            {
                string token = string.Empty;

                if (!IsSchoolEdition)
                {
                    token = Convert.ToBase64String(Encoding.ASCII.GetBytes($"{_userName}:{_password}"));

                    client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue
                        ( JAMFProvider.BASIC, token);
                    client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                    client.DefaultRequestHeaders.Add("User-Agent", JAMFPRO);

                    // This blocks on the request synchronously. A non-success status leaves res
                    // false and nothing is saved.
                    HttpResponseMessage response = client.PostAsync(Endpoint.TOKEN, null).Result;

                    MqEventLog.LogInformation("Classic API combo sent");
                    if (response.IsSuccessStatusCode)
                    {
                        ProcessResponse(response.Content.ReadAsStringAsync().Result);
                        res = true;
                    }
                }
                else
                {
                    // School edition makes no token call. The Base64 of "user:key" is itself the
                    // Basic credential and is saved as the access token.
                    token = Convert.ToBase64String(Encoding.ASCII.GetBytes($"{_userName}:{_apikey}"));
                    SaveToken(token, string.Empty);

                    this.Token = token;
                    res = true;
                }
            }
            catch (Exception e)
            {
                MqEventLog.LogError("Error Do Request:" + e.Message);
            }
            return res;
        }

        /// <summary>
        ///  process the bearer Token
        /// </summary>
        /// <param name="responseBody"></param>
        private void ProcessResponse(string responseBody)
        {
            // token= {"token":"eyJhbG…qg3NgKHWciMmI"},
            // "expires":"2020-06-10T21:24:05.497Z"}

            try
            {
                var jsonObj = JObject.Parse(responseBody);
                // A missing "token" or "expires" field throws here. It is caught below, and
                // nothing is saved to the rule.
                this.Token = jsonObj.GetValue("token").ToString();
                MqEventLog.LogInformation("Response success");


                CultureInfo culture = new CultureInfo("en-US");
                // A trailing "Z" in the expiry, as in the sample above, makes DateTime.Parse
                // return local time, which is what gets stored.
                this.Expires = DateTime.Parse(jsonObj.GetValue("expires").ToString(), culture);
                if (!string.IsNullOrWhiteSpace(this.Token))
                {
                    // The expiry is stored as text in the current culture and later read back as a
                    // date by CheckandSetToken.
                    SaveToken(this.Token, this.Expires.ToString());

                    MqEventLog.LogInformation("save success");
                }
                else
                {
                    MqEventLog.LogError("Accesstoken was Empty");
                }
            }
            catch (Exception e)
            {
                MqEventLog.LogError(e);
            }
        }

        /// <summary>
        /// Save the service and Token in to the Rule
        /// token = Vm/.....wc44bg33
        /// </summary>
        /// <param name="token">the token</param>
        private void SaveToken(string token, string expireDate)
        {

            MqEventLog.LogInformation("Saving new tokens");
            MqEventLog.LogInformation("Refresh date:" + expireDate);
            try
            {
                if (!string.IsNullOrEmpty(token))
                {
                    // save token and refresh date
                    
                    FieldValueCollection values = _rule.DtsRecord.FieldValuesToSave();
                    // The token and expiry are written together in one update, so the rule never
                    // holds a new token with an old expiry.
                    values.Add(ConfigurationItem.DtsFields.AccessToken, token);

                    // An empty expiry becomes today's date, so the field is never blank. With the
                    // check in CheckandSetToken, a school credential is rebuilt when it is next
                    // checked.
                    if(string.IsNullOrEmpty(expireDate))
                        expireDate = DateTime.Today.ToString();

                    values.Add(ConfigurationItem.DtsFields.ExpirationDate, expireDate);
                    _rule.DtsRecord.Update(values);                    
                }
            }
            catch (Exception e)
            {
                MqEventLog.LogError("Error on Saving token:" + e.Message);
            }
        }

        /// <summary>
        /// get the computers from the computers endpoint or from the import file
        /// </summary>
        /// <param name="importRule"></param>
        /// <returns></returns>
        internal JAMFComputers GetComputers(ImportRule importRule)
        {
            int start = 0;
            JAMFComputers computers = null;
            try
            {
                string json = string.Empty;

                //Apple School Communities does not have a JAMF API
                if (!IsSchoolEdition)
                {
                    // Only the classic edition has these endpoints. School imports of computers
                    // always come from the attached file.
                    json = RequestFromJAMF(JAMFProvider.Endpoint.Computers, start);
                }

                //if not Jamfpro school or jamfprocools and not any other product the response is empty
                //either the endpoints above did not work (use file instead)
                if(string.IsNullOrEmpty(json))
                {
                    json = GetJsonFromFile(importRule);
                }

                if (!string.IsNullOrEmpty(json))
                {
                    computers = new JAMFComputers(json);
                }
            }
            catch (Exception e)
            {
                MqEventLog.LogError(e, MqEventLog.EventLogLevel.Error);
            }
            return computers;
        }

        private DateTime GetToken()
        {
            DateTime refresDate = _rule.DtsRecord.GetFieldValueD(ConfigurationItem.DtsFields.ExpirationDate);
            if (DateTime.Compare(refresDate, DateTime.Now) > 0)
            {
                StartAuth();
            }
            return refresDate;
        }

        /// <summary>
        /// get the mobile devices from the mobiledevices endpoint
        /// </summary>
        /// <param name="importRule"></param>
        /// <returns></returns>
        public JAMFDevices GetDevices(ImportRule importRule)
        {
            int start = 0;
            JAMFDevices devices = null;
            try
            {
                // A null Token means no authentication succeeded yet. CheckandSetToken loads the
                // stored token or authenticates again.
                if(this.Token == null)
                {
                    CheckandSetToken();
                }

                string json = string.Empty;

                //for jamfpro 
                if (!IsSchoolEdition)
                {
                    json = RequestFromJAMF(Endpoint.MobileDevices, start);
                }
                else
                {
                    // RequestFromJAMFSchool always returns an empty string, so the v2 request
                    // below runs on every school import.
                    json = RequestFromJAMFSchool(Endpoint.MobileDevicesSchools, start);

                    //APPLE JAMF SCHOOLS connector
                    if (string.IsNullOrEmpty(json))
                    {

                        var result = RequestFromJAMFSchoolv2Async(Endpoint.MobileDevicesSchools, start);

                        Connector.WaitForTask(result);

                        // If the v2 task has not completed, the V1 request is started without
                        // being awaited. Its output goes to a devices.json file and does not feed
                        // json in this call.
                        if (result.IsCompleted)
                        {
                            json = result.Result;
                        }
                        else
                        {
                            RequestFromJAMFSchoolV1Async(Endpoint.MobileDevicesSchools);
                        }                        
                    }

                    if (string.IsNullOrEmpty(json))
                    {
                        json = GetJsonFromFile(importRule);
                    }
                }

                if (!string.IsNullOrEmpty(json))
                {
                    devices = new JAMFDevices(json);
                }

                //if message width invalid nodes
                
                if(devices != null)
                {
                    if(devices.List == null)
                    {
                        // A parse that yields no List is retried with the school flag, because the
                        // school response has a different shape.
                        devices = new JAMFDevices(json, IsSchoolEdition);
                    }
                }
            }
            catch (Exception e)
            {
                MqEventLog.LogError(e, MqEventLog.EventLogLevel.Error);
            }
            return devices;
        }

        public async void RequestFromJAMFSchoolV1Async(string entitie)
        {
            try
            {
                //setting the request
                string tokenCredential = "Basic " + Convert.ToBase64String(Encoding.ASCII.GetBytes($"{_rule.UserName}:{_apikey}"));

                var client = new HttpClient();
                var request = new HttpRequestMessage(HttpMethod.Get, _rule.ServiceURL + entitie);
                request.Headers.Add("Authorization", tokenCredential);

                var rescontent = await client.SendAsync(request);
                //checking response
                rescontent.EnsureSuccessStatusCode();

                //reading content
                string resString = await rescontent.Content.ReadAsStringAsync();

                resString = resString.Trim();
                // Every occurrence of the text is replaced, not only the property name, before the
                // result is written to the rule's import folder.
                resString = resString.Replace("devices", "JAMFSchooldevicesObject");

                Console.WriteLine(resString);
                using (StreamWriter outputFile = File.CreateText(@"C:\Program Files (x86)\ExampleVendor\ConnectServer\Configuration\Data\Import Files\" + _rule.ID + @"\devices.json"))
                {
                    outputFile.WriteLine(resString);
                }
            }
            catch (Exception e)
            {
                MqEventLog.LogError(e, MqEventLog.EventLogLevel.Error);
            }
        }

        /// <summary>
        /// when no use of the API, get the file with the computers to import
        /// </summary>
        /// <returns></returns>
        private string GetJsonFromFile(ImportRule importRule)
        {
            string json = string.Empty;
            try
            {
                //getting the place where the file should be
                VNAttachmentCollection attachments = new VNAttachmentCollection(importRule.Session.Projects.Get(VNProject.ProjTemplate.DTSFile));

                //getting the file from the location
                VNAttachmentCollection attachFiles = importRule.GetAttachmentImportFiles(new List<string> { ".json" });

                //if there's file attachment from import file section, add it to list
                if (attachFiles != null)
                {
                    attachments.Append(attachFiles);
                }

                MqEventLog.LogInformation("Files Found: " + attachments.Items.Count);

                if (attachments != null)
                {
                    //if the file exits and it's not empty, then read it
                    if (attachments.Items?.Count > 0)
                    {
                        // Only the first attachment is read. When both sources have files, a
                        // project attachment takes precedence over the rule's import file.
                        VNAttachment att = attachments.Items[0];

                        // Attachments from any other source are skipped, leaving json empty and
                        // the result null.
                        if (att.Source == AttachmentSource.FileSystem)
                        {
                            string strPath = att.Path(ConfigurationItem.DtsFields.ImportFiles.GID);
                            if (!string.IsNullOrWhiteSpace(strPath) && File.Exists(strPath))
                            {
                                json = File.ReadAllText(strPath);
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                MqEventLog.LogError(e);
            }
            return json;
        }

        /// <summary>
        /// Makes the request to the platform and gets the devices from jamf
        /// </summary>
        /// <param name="jamfObjectToImport">devices to import</param>
        /// <param name="start">page where starts</param>
        /// <returns></returns>
        private async Task<string> RequestFromJAMFSchoolv2Async(string jamfObjectToImport, int start)
        {
            string json = string.Empty;
            try
            {
                using (HttpClient client = new HttpClient())
                {
                    // Set connection timeout
                    // Some JAMF Schools instances take more time to answer
                    client.Timeout = TimeSpan.FromSeconds(30);
                    
                    //prepared the request
                    HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, this._serviceURL + Endpoint.MobileDevicesSchools);
                    // Here Token is the Base64 "user:key" credential, sent with the Basic scheme
                    // rather than as a bearer token.
                    request.Headers.Authorization = new AuthenticationHeaderValue(BASIC, this.Token);
                    // The header asks the school service for protocol version 2 of the device
                    // list.
                    request.Headers.Add("X-Server-Protocol-Version", "2");
                    request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

                    //getting the response
                    HttpResponseMessage response = await client.SendAsync(request);
                    // The body is read before the status check so that error responses can be
                    // logged with their content.
                    string responeBodyString = await response.Content.ReadAsStringAsync();
                    
                    if (response.IsSuccessStatusCode)
                    {
                        json = responeBodyString;
                        
                    }                    
                    else
                    {
                        MqEventLog.LogError("JAMF API Error: " + response.StatusCode + " - " + responeBodyString, MqEventLog.EventLogLevel.Error);
                    }
                }
            }
            catch (Exception e)
            {
                MqEventLog.LogError(e, MqEventLog.EventLogLevel.Error);
            }
            return json;
        }

        /// <summary>
        /// Makes the request to the platform and gets the devices from jamf
        /// </summary>
        /// <param name="JAMFobjectToImport">devices to import</param>
        /// <param name="start">page where starts</param>
        /// <returns></returns>
        private string RequestFromJAMFSchool(string JAMFobjectToImport, int start)
        {
            return string.Empty;
        }

        /// <summary>
        ///  Make the request to the platform and gets the devices from JAMF
        /// </summary>
        /// <param name="JAMFobjectToImport">/v1/devices</param>
        /// <param name="start">page where starts</param>
        /// <returns></returns>
        private string RequestFromJAMF(string JAMFobjectToImport, int startPage)
        {
            string json = string.Empty;

            if (CheckandSetToken())
            {
                // Classic requests use the bearer token obtained from the token endpoint or reused
                // from the rule.
                string token = $"{Connector.BEARER} {this.Token}";

                //Classic API Parameters 
                // Every caller passes start 0, so with the default size this is
                // "?page=0&page-size=10000", and only that first page is requested.
                string range = $"?page={startPage}&page-size={this.MAX_RESULTS_PER_QUERY_PAGE}";
                
                //getting the response
                Task<Connector.HttpResponseDto> result = Connector.DoRequestAsync(_serviceURL, JAMFobjectToImport, token, range, Connector.APPLICATIONJSON);
                Connector.WaitForTask(result);
                // If the task faulted or had not finished when the wait returned, json stays empty
                // and the caller uses the file fallback.
                if (result.Status == TaskStatus.RanToCompletion)
                {
                    // Access denied is detected by a substring in the body, not by the status
                    // code. In that case json stays empty, and GetComputers falls back to the
                    // import file.
                    if (!result.Result.Content.Contains(ACCESSDENIED))
                    {
                        json = result.Result.Content;
                        _rule.Logger.LogInformation($"JAMF Response Content{json}");
                    }
                    else
                    {
                        _rule.Logger.LogInformation($"Access denied to JAMF \n used={result.Result.ResponseUri} status code:{result.Result.StatusCode}");
                    }
                }
            }
            return json;
        }

        private bool CheckandSetToken()
        {
            bool success = false;
            try
            {
                DateTime refresh = _rule.DtsRecord.GetFieldValueD(ConfigurationItem.DtsFields.ExpirationDate);
                this.Token = _rule.DtsRecord.GetFieldValueS(ConfigurationItem.DtsFields.AccessToken);
                // The token is renewed when none is stored or the stored expiry has already
                // passed.
                if (String.IsNullOrEmpty(this.Token) || refresh.CompareTo(DateTime.Now) < 0)
                {
                    success = StartAuth();
                    return success;
                }
                else
                {
                    //saved token is current
                    success = true;
                    return success;
                }
            }
            catch (Exception e)
            {
                MqEventLog.LogError(e);
            }
            return success;
        }

        /// <summary>
        /// A non-empty secret key on the rule is the only thing that selects the school flow. The
        /// key then replaces the password in the credentials, and the classic token request is
        /// skipped.
        /// </summary>
        public bool IsSchoolEdition { get { return !string.IsNullOrEmpty(_apikey); } } 
        //returns true if the instance of the connector is of type school, only version 2 will be available

        public class Endpoint
        {
            /// Classic API endpoints 
            public const string Buildings = "/JSSResource/buildings";
            public const string Categories = "/JSSResource/categories";
            public const string Computers = "/JSSResource/computers/subset/basic";
            public const string ComputersSimple = "/JSSResource/computers";
            public const string Departments = "/JSSResource/departments";
            public const string MobileDevices = "/JSSResource/mobiledevices";
            public const string Packages = "/JSSResource/packages";
            public const string Policies = "/JSSResource/policies";
            public const string Scripts = "/JSSResource/scripts";
            public const string Sites = "/JSSResource/sites";
            public const string Users = "/JSSResource/users";
            /// End of Classic API endpoints

            /// School endpoints v2
            public const string MobileDevicesSchools = "/api/devices";
            public const string ComputersSchools = "/schools";
            public const string UTOKEN = "uapi/auth/tokens";
            public const string TOKEN = "api/v1/auth/token";
        }
        public enum Services
        {
            Computers = 0,
            MobileDevices = 1,
            Users = 2,
            Sofware = 3,
            Printers = 4,
            Departments = 5
        }

    }
}
