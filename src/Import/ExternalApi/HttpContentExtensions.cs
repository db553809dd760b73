/*
 * JSON helpers over HttpClient and HttpContent built on System.Text.Json. ReadAsAsync turns a
 * response body into a model, and the two write methods serialize a model into a JSON string body
 * and send it by POST or PUT.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Threading.Tasks;

namespace Tordelin.TrackOnline.External.ImportTool.ExternalApi
{
    public static class HttpContentExtensions
    {
        public async static Task<T> ReadAsAsync<T>(this HttpContent content)
        {
            var stream = await content.ReadAsStreamAsync().ConfigureAwait(false);
            // Property matching ignores case, so a body key "storageUri" fills StorageUri; an
            // empty or non-JSON body makes DeserializeAsync throw.
            var model = await JsonSerializer.DeserializeAsync<T>(stream, new JsonSerializerOptions { PropertyNameCaseInsensitive = true }).ConfigureAwait(false);
            return model;
        }

        public static Task<HttpResponseMessage> PostAsJsonAsync<T>(this HttpClient httpClient, string url, T data)
        {
            var dataAsString = JsonSerializer.Serialize(data);
            var content = new StringContent(dataAsString);
            // This replaces the text/plain type that StringContent sets by default.
            content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
            return httpClient.PostAsync(url, content);
        }

        public static Task<HttpResponseMessage> PutAsJsonAsync<T>(this HttpClient httpClient, string url, T data)
        {
            string dataAsString = JsonSerializer.Serialize(data);
            var content = new StringContent(dataAsString);
            content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
            return httpClient.PutAsync(url, content);
        }
    }
}
