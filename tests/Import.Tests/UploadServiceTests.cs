using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Tordelin.TrackOnline.External.ImportTool.ExternalApi;
using Tordelin.TrackOnline.External.ImportTool.ExternalApi.Model;
using Xunit;

namespace Tordelin.TrackOnline.External.ImportTool.Tests
{
    public class UploadServiceTests
    {
        [Fact]
        public void GetHash_GivesTheCrc32cCheckValueOfAFileAnotherReaderHasOpen()
        {
            var file = new FileInfo(Path.GetTempFileName());
            // "123456789" is the standard check input, and e3069283 is the published CRC-32C check
            // value for it.
            File.WriteAllText(file.FullName, "123456789");
            // This stream allows other readers only, so GetHash passes only if it opens the file
            // for reading while sharing read access.
            using var otherReader = file.OpenRead();

            Assert.Equal("e3069283", new UploadService(ProgramTests.ApiKey, ProgramTests.ApiUrl).GetHash(file));
        }

        [Fact]
        public void EmptyApiUrl_FallsBackToTheDefaultApi()
        {
            Assert.Equal("https://api.trackonline.example/", new UploadService(ProgramTests.ApiKey, "").ApiUrl);
        }

        [Theory]
        [InlineData(ProgramTests.ApiKey, true)]
        [InlineData("wrong-key", false)]
        public async Task LogMessage_TellsWhetherTheApiTookIt(string apiKey, bool expected)
        {
            var service = new UploadService(apiKey, ProgramTests.ApiUrl);

            Assert.Equal(expected, await service.LogMessage(LogLevel.Info, "a test message"));
        }

        /// <summary>
        /// It answers every request with the same status and never touches the network, so the test
        /// can count how often RetryHandler sends.
        /// </summary>
        private class CountingHandler : HttpMessageHandler
        {
            private readonly HttpStatusCode _status;
            public int Calls { get; private set; }

            public CountingHandler(HttpStatusCode status) => _status = status;

            protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
            {
                Calls++;
                return Task.FromResult(new HttpResponseMessage(_status));
            }
        }

        /// <summary>
        /// A 429 leads to three sends in total, and the last 429 still reaches the caller. A 500 or
        /// a 200 is passed back after a single send.
        /// </summary>
        [Theory]
        [InlineData(HttpStatusCode.TooManyRequests, 3)]
        [InlineData(HttpStatusCode.InternalServerError, 1)]
        [InlineData(HttpStatusCode.OK, 1)]
        public async Task RetryHandler_TriesAgainOnlyOnTooManyRequests(HttpStatusCode status, int expectedCalls)
        {
            var inner = new CountingHandler(status);
            using var client = new HttpClient(new RetryHandler(inner));

            var response = await client.GetAsync("http://127.0.0.1/");

            Assert.Equal(status, response.StatusCode);
            Assert.Equal(expectedCalls, inner.Calls);
        }
    }
}
