/*
 * Message handler that sends a request up to three times in total, back to back, while the
 * response is a failure with the chosen status code, by default 429 Too Many Requests. A success
 * or any other failure status is returned at once; if every attempt fails, the last response is
 * returned.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace Tordelin.TrackOnline.External.ImportTool.ExternalApi
{
    public class RetryHandler : DelegatingHandler
    {
        private const int MaxRetries = 3;
        /// <summary>
        /// When this is null, every non-success status is retried.
        /// </summary>
        private readonly HttpStatusCode? _onlyOnStatusCode;

        public RetryHandler(HttpMessageHandler innerHandler, HttpStatusCode? onlyOnStatusCode = HttpStatusCode.TooManyRequests) : base(innerHandler)
        {
            _onlyOnStatusCode = onlyOnStatusCode;
        }

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            HttpResponseMessage response = null;
            for (int i = 0; i < MaxRetries; i++)
            {
                response = await base.SendAsync(request, cancellationToken).ConfigureAwait(false);
                if (response.IsSuccessStatusCode)
                {
                    return response;
                }

                if (_onlyOnStatusCode != null && response.StatusCode != _onlyOnStatusCode.Value)
                {
                    return response;
                }
            }
            return response;
        }
    }
}
