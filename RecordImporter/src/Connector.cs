using MqCenCore;
using MqUtilsNET;
using Newtonsoft.Json;
using System;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace RecordImporter
{
    /// <summary>
    /// Static helpers for waiting on directory tasks and issuing raw GET requests.
    /// </summary>
    public class Connector
    {
        #region Constants
        // HTTP Request Headers & Content Types
        private const string AUTHORIZATION = "authorization";
        private const string ACCEPT = "accept";
        public const string APPLICATIONJSON = "application/json";
        public const string BEARER = "Bearer";

        // Connector TimeOut
        public static readonly int Max_Waiting = 300000; // In milliseconds

        // Single client reused by every request so connections are pooled
        private static readonly HttpClient SharedHttpClient = new HttpClient();
        #endregion

        // Constructor
        public Connector() { }

        /// <summary>
        /// Waits for a task of the Connector until it's ready, watching timeout limits
        /// </summary>
        /// <param name="task">The task to wait for</param>
        /// <returns>The errors found while waiting, empty if none</returns>
        public static string WaitForTask(System.Threading.Tasks.Task task, MqCensusSessionCore session = null)
        {
            // Polls in 100 ms steps up to Max_Waiting: 300000 / 100 = 3000 polls, about five
            // minutes. A timeout returns an empty string with the task still running, so callers
            // must check task.Status themselves.
            string errors = string.Empty;
            MqEventLog.LogInformationDebug(string.Format("Starting Task.{0}", task.Id));

            try
            {
                int total = 0;
                while (task.Status != TaskStatus.RanToCompletion && total < Max_Waiting)
                {
                    total = total + 100;
                    // A faulted or canceled task makes Wait throw. That is the only way the loop
                    // ends early other than completion.
                    task.Wait(100);
                }
            }
            catch (Exception e)
            {
                errors = AzureImporter.CheckExceptions(e, session);
                MqEventLog.LogError("WaitForTask crash:" + e);
            }

            MqEventLog.LogInformationDebug(string.Format("Finished Task.{0}", task.Id));

            return errors;
        }

        public static async Task<HttpResponseDto> DoRequestAsync(
        string serviceURL,
        string apiEndPoint,
        string authorization,
        string append = "",
        string accept = Connector.APPLICATIONJSON,
        CancellationToken ct = default(CancellationToken))
        {
            // Construir URL y request
            string url = new StringBuilder().Append(serviceURL).Append(apiEndPoint).Append(append).ToString();

            using (var req = new HttpRequestMessage(HttpMethod.Get, url))
            {
                // Added without validation so the caller's value is sent as given, for example the
                // BEARER scheme followed by a token.
                req.Headers.TryAddWithoutValidation(AUTHORIZATION, authorization);
                req.Headers.TryAddWithoutValidation(ACCEPT, accept);

                // Envía el request (no lanza por status ≠ 2xx)
                using (var resp = await SharedHttpClient.SendAsync(req, ct).ConfigureAwait(false))
                {
                    // Lee el contenido como string (puede ser JSON u otro)
                    string content = await resp.Content.ReadAsStringAsync();

                    // Mapea a tu DTO
                    var dto = new HttpResponseDto
                    {
                        StatusCode = (int)resp.StatusCode,
                        ReasonPhrase = resp.ReasonPhrase,
                        ResponseUri = resp.RequestMessage?.RequestUri?.ToString(),
                        Content = content
                    };

                    // Copia headers (response + content)
                    foreach (var h in resp.Headers)
                        dto.Headers[h.Key] = string.Join(",", h.Value);
                    // Content headers are copied after response headers, so a content header with the same
                    // key overwrites the earlier value.
                    foreach (var h in resp.Content.Headers)
                        dto.Headers[h.Key] = string.Join(",", h.Value);

                    return dto;
                }
            }
        }
        #region Helper Class/Functon

        // Clases para mapear la respuesta
        public class HttpResponseDto
        {
            public int StatusCode { get; set; }
            public string ReasonPhrase { get; set; }
            public string Content { get; set; }              // texto crudo (JSON, etc.)
            public string ResponseUri { get; set; }          // URL final solicitada
            /// <summary>
            /// True for status codes 200 through 299.
            /// </summary>
            public bool IsSuccessStatusCode => StatusCode >= 200 && StatusCode < 300;

            // Cabeceras de la respuesta y del contenido combinadas
            public System.Collections.Generic.Dictionary<string, string> Headers { get; set; }
                = new System.Collections.Generic.Dictionary<string, string>();
        }
        #endregion
    }
}
