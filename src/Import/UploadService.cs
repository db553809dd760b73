/*
 * Client for the TrackOnline import API built on RestClient. Program calls it for each file in
 * this order: GetHash, GetValetKey, Upload, then BlobUploadFinished, with LogMessage posting
 * status lines. Each network method catches its own exceptions, prints them in red and returns
 * null or false instead, so the caller decides whether to stop or continue. The import type in
 * each URL path comes from the file extension.
 */
using Azure.Storage.Blobs.Specialized;
using Tordelin.TrackOnline.DataExchange.Client.Helpers;
using Tordelin.TrackOnline.External.ImportTool.ExternalApi.Model;
using Force.Crc32;
using System;
using System.Drawing;
using System.IO;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using Console = Colorful.Console;

namespace Tordelin.TrackOnline.External.ImportTool.ExternalApi
{
    public class UploadService : RestClient
    {
        public UploadService(string apiKey, string apiUrl) : base(apiKey, apiUrl)
        {
        }

        public async Task<ValetKeyDto> GetValetKey(FileInfo file, string crc32)
        {
            try
            {
                var type = GetImportType(file);
                // The file name is escaped but the hash is not, since it holds only hex digits.
                // GetRequestAs throws on a non-success status, which lands in the catch below and
                // gives a null result.
                var valetKey = await GetRequestAs<ValetKeyDto>($"api/v1/Import/{(int)type}/valetkey/?fileName={Escape(file.Name)}&crc32={crc32}").ConfigureAwait(false);

                return valetKey;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Could not get an valetkey for {file.Name}.", Color.Red);
                Console.WriteLine(ex.Message, Color.Red);
            }
            return null;
        }

        public async Task<bool> Upload(ValetKeyDto key, FileInfo file, IProgress<long> progress)
        {
            try
            {
                // The access token is appended straight after the file name with no separator, so
                // any query marker has to come from the token itself.
                var uri = new Uri($"{key.StorageUri}/{key.Container}/{key.FileName}{key.StorageAccessToken}");
                var blobClient = new BlockBlobClient(uri);
                using var stream = file.OpenRead();
                var blob = await blobClient.UploadAsync(stream, new Azure.Storage.Blobs.Models.BlobUploadOptions() { ProgressHandler = progress }).ConfigureAwait(false);
                
                // A response without a value counts as a failed upload.
                return blob.Value != null;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Could not upload {file.Name}.", Color.Red);
                Console.WriteLine(ex.Message, Color.Red);
            }
            return false;
        }

        public async Task<bool> BlobUploadFinished(ValetKeyDto key, FileInfo file, string externalSource, string crc32, string timeZone)
        {
            try
            {
                var type = GetImportType(file);
                // Here the blob FileName from the key is sent, not the local name used when asking
                // for the key; GetRequest does not throw on a failure status.
                var apiResult = await GetRequest($"api/v1/Import/{(int)type}/start/?fileName={Escape(key.FileName)}&crc32={crc32}&externalSource={Escape(externalSource)}&timeZone={Escape(timeZone)}").ConfigureAwait(false);

                // Only 204 No Content counts as started; any other status, including 200, falls to
                // the else branch.
                if (apiResult.IsSuccessStatusCode && apiResult.StatusCode == HttpStatusCode.NoContent)
                {
                    Console.WriteLine($"\rUploaded {file.Name}, and started import.", Color.Green);
                    return true;
                }
                else
                {
                    Console.WriteLine($"\rUploaded {file.Name}, but could not start the import.", Color.Red);
                    // A body that is empty or not JSON makes this read throw, which the catch
                    // turns into a printed message and false.
                    var result = await apiResult.Content.ReadAsAsync<ImportValidationDto>().ConfigureAwait(false);
                    if (result != null && result.IsUnknownExternalSource)
                    {
                        Console.WriteLine($"\rThe external source is unknown.", Color.Red);
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message, Color.Red);
            }
            return false;
        }

        public async Task<bool> LogMessage(LogLevel logLevel, string message)
        {
            try
            {
                var assemblyName = Assembly.GetEntryAssembly().GetName();
                var logMessage = new ExternalLogMessageDto
                {
                    LogLevel = logLevel.ToString(),
                    MachineName = Environment.MachineName,
                    Application = assemblyName.Name,
                    ApplicationVersion = assemblyName.Version.ToString(),
                    Message = message
                };

                await PostRequest("api/v1/Import/log", logMessage).ConfigureAwait(false);

                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Failed to send a log message.", Color.Red);
                Console.WriteLine(ex.Message, Color.Red);
            }

            return false;
        }

        private static ImportType GetImportType(FileInfo file)
        {
            var type = ImportType.Undefined;
            // Extension matching ignores case, so "Data.XLSX" gives TrackOnlineExcel; any other
            // extension, such as ".csv", gives Undefined, sent as 0.
            switch (file.Extension.ToLower())
            {
                case ".xml":
                    type = ImportType.AvalancheXml;
                    break;
                case ".xls":
                case ".xlsx":
                    type = ImportType.TrackOnlineExcel;
                    break;
                default:
                    break;
            }

            return type;
        }

        private static string Escape(string value)
        {
            // Null becomes an empty query value instead of throwing.
            return value == null ? string.Empty : Uri.EscapeDataString(value);
        }

        public string GetHash(FileInfo file)
        {
            using var stream = file.OpenRead();
            stream.Position = 0;
            using var crc32 = new Crc32CAlgorithm();
            var hash = crc32.ComputeHash(stream);
            var sb = new StringBuilder();
            for (var i = 0; i < hash.Length; i++)
            {
                // A CRC32C hash is four bytes, so the result is eight lowercase hex digits, two
                // per byte; for example, 0x0A is written as "0a".
                sb.Append(hash[i].ToString("x2"));
            }
            return sb.ToString();
        }
    }
}
