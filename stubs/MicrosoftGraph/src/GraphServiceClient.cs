// Stand-in for the Microsoft Graph v4 client library, whose Graph.Core 2.x can't be restored here:
// the client and the members the program calls. Each request goes to Graph's v1.0 address over
// HTTPS with a bearer token, from the TokenCredential the client is given (asked for the scopes it
// is given, Graph's .default without them) or put on the request by the IAuthenticationProvider;
// the answer's JSON is read with Newtonsoft.Json. A failed request throws with the status and
// Graph's error code and message.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using Azure.Core;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Microsoft.Graph
{
    /// <summary>
    /// Puts the credentials on a request before it is sent.
    /// </summary>
    public interface IAuthenticationProvider
    {
        Task AuthenticateRequestAsync(HttpRequestMessage request);
    }

    /// <summary>
    /// Sends the client's requests.
    /// </summary>
    public interface IHttpProvider
    {
        Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, HttpCompletionOption completionOption, CancellationToken cancellationToken);
    }

    public class GraphServiceClient
    {
        internal const string BASE_URL = "https://graph.microsoft.com/v1.0";
        private const string DEFAULT_SCOPE = "https://graph.microsoft.com/.default";

        private readonly TokenCredential _tokenCredential;
        private readonly string[] _scopes;
        private readonly IAuthenticationProvider _authenticationProvider;
        private readonly IHttpProvider _httpProvider;

        public GraphServiceClient(TokenCredential tokenCredential, IEnumerable<string> scopes)
        {
            _tokenCredential = tokenCredential;
            _scopes = scopes?.ToArray() ?? new[] { DEFAULT_SCOPE };
            _httpProvider = new HttpClientProvider();
        }

        public GraphServiceClient(IAuthenticationProvider authenticationProvider, IHttpProvider httpProvider)
        {
            _authenticationProvider = authenticationProvider;
            _httpProvider = httpProvider;
        }

        public virtual IGraphServiceDevicesCollectionRequestBuilder Devices => new GraphServiceDevicesCollectionRequestBuilder(this, BASE_URL + "/devices");

        public virtual IDeviceManagementRequestBuilder DeviceManagement => new DeviceManagementRequestBuilder(this, BASE_URL + "/deviceManagement");

        public virtual IGraphServiceGroupsCollectionRequestBuilder Groups => new GraphServiceGroupsCollectionRequestBuilder(this, BASE_URL + "/groups");

        public virtual IGraphServiceUsersCollectionRequestBuilder Users => new GraphServiceUsersCollectionRequestBuilder(this, BASE_URL + "/users");

        public virtual IUserRequestBuilder Me => new UserRequestBuilder(this, BASE_URL + "/me");

        /// <summary>
        /// GETs the URL and reads the answer's JSON as a T.
        /// </summary>
        internal async Task<T> GetAsync<T>(string url, CancellationToken cancellationToken)
        {
            using (var request = new HttpRequestMessage(HttpMethod.Get, url))
            {
                if (_tokenCredential != null)
                {
                    AccessToken token = await _tokenCredential.GetTokenAsync(new TokenRequestContext(_scopes), cancellationToken).ConfigureAwait(false);
                    request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token.Token);
                }
                if (_authenticationProvider != null)
                {
                    await _authenticationProvider.AuthenticateRequestAsync(request).ConfigureAwait(false);
                }
                using (HttpResponseMessage response = await _httpProvider.SendAsync(request, HttpCompletionOption.ResponseContentRead, cancellationToken).ConfigureAwait(false))
                {
                    string body = response.Content == null ? "" : await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    if (!response.IsSuccessStatusCode)
                    {
                        throw new HttpRequestException(ErrorText(response, body));
                    }
                    return JsonConvert.DeserializeObject<T>(body, JsonSettings);
                }
            }
        }

        /// <summary>
        /// "Code: {Graph's error code}\nMessage: {its message}\nStatus Code: {status name}", from
        /// Graph's {"error":{"code","message"}} answer, or the answer's text when it is not that.
        /// </summary>
        private static string ErrorText(HttpResponseMessage response, string body)
        {
            string code = "", message = body;
            try
            {
                if (JObject.Parse(body)["error"] is JObject error)
                {
                    code = (string)error["code"];
                    message = (string)error["message"];
                }
            }
            catch (JsonReaderException)
            {
            }
            return $"Code: {code}\nMessage: {message}\nStatus Code: {response.StatusCode}";
        }

        // Dates are kept as the text Graph sends wherever a property isn't typed as a date.
        internal static readonly JsonSerializerSettings JsonSettings = new JsonSerializerSettings
        {
            DateParseHandling = DateParseHandling.None,
            Converters = { new DirectoryObjectConverter() }
        };

        /// <summary>
        /// Sends over one shared HttpClient, as the client does when it is given no IHttpProvider.
        /// </summary>
        private class HttpClientProvider : IHttpProvider
        {
            private static readonly HttpClient _httpClient = new HttpClient();

            public Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, HttpCompletionOption completionOption, CancellationToken cancellationToken)
            {
                return _httpClient.SendAsync(request, completionOption, cancellationToken);
            }
        }
    }
}
