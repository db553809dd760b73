using System;
using System.Net.Http;
using System.Threading.Tasks;
using Tordelin.TrackOnline.External.ImportTool.ExternalApi;

namespace Tordelin.TrackOnline.DataExchange.Client.Helpers
{
    /// <summary>
    /// It is a rest client to interact with TrackOnline Service
    /// </summary>
    public abstract class RestClient
    {
        /// <summary>
        /// Gets the API key.
        /// </summary>
        /// <value>
        /// The API key.
        /// </value>
        public string ApiKey { get; private set; }

        /// <summary>
        /// Gets or sets the API URL.
        /// </summary>
        /// <value>
        /// The API URL.
        /// </value>
        public string ApiUrl { get; set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="RestClient"/> class.
        /// </summary>
        /// <param name="apiKey">The API key.</param>
        /// <param name="apiUrl">The API URL.</param>
        public RestClient(string apiKey, string apiUrl = "")
        {
            // A null or empty URL falls back to the default service address. The trailing slash is
            // enforced so GetUrl can append a relative path such as "api/v1/Import/log" without
            // merging it into the last segment.
            ApiUrl = string.IsNullOrEmpty(apiUrl) ? "https://api.trackonline.example/" : apiUrl;
            if (!ApiUrl.EndsWith("/"))
            {
                ApiUrl += "/";
            }
            ApiKey = apiKey;
        }

        /// <summary>
        /// Gets the URL with the API key.
        /// </summary>
        /// <param name="relativeUrl">The relative URL.</param>
        private string GetUrl(string relativeUrl)
        {
            // Adds the key as the last query parameter. "api/x" becomes "api/x?apikey=…" and
            // "api/x?a=1" becomes "api/x?a=1&apikey=…". A relative URL starting with "/" would
            // give a double slash.
            string url = ApiUrl + relativeUrl;
            url = url.Contains("?") ? url + "&" : url + "?";
            url = url + "apikey=" + Uri.EscapeDataString(ApiKey);
            return url;
        }

        /// <summary>
        /// Returns the response whatever its status, so callers must check it.
        /// </summary>
        protected virtual async Task<HttpResponseMessage> GetRequest(string relativeUrl)
        {
            var url = GetUrl(relativeUrl);
            using var client = NewClient();
            var result = await client.GetAsync(url).ConfigureAwait(false);
            return result;
        }

        protected virtual async Task<T> GetRequestAs<T>(string relativeUrl)
        {
            var url = GetUrl(relativeUrl);
            using var client = NewClient();
            var response = await client.GetAsync(url).ConfigureAwait(false);
            // Throws HttpRequestException on any non-success status that remains after
            // RetryHandler has finished retrying.
            response.EnsureSuccessStatusCode();

            var result = await response.Content.ReadAsAsync<T>().ConfigureAwait(false);
            return result;
        }

        protected virtual async Task<System.Net.HttpStatusCode> PostRequest<T>(string relativeUrl, T model)
        {
            var url = GetUrl(relativeUrl);
            using var client = NewClient();
            var response = await client.PostAsJsonAsync(url, model).ConfigureAwait(false);
            response.EnsureSuccessStatusCode();
            return response.StatusCode;
        }

        /// <summary>
        /// Each request gets a new client, which the calling method disposes. The 10-minute timeout
        /// covers all retries of one request together.
        /// </summary>
        private HttpClient NewClient()
        {
            var handler = new RetryHandler(new HttpClientHandler(), System.Net.HttpStatusCode.TooManyRequests);
            var client = new HttpClient(handler)
            {
                Timeout = new TimeSpan(0, 10, 00),
            };
            return client;
        }
    }
}
