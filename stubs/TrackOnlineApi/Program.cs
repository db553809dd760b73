// Stands in for the TrackOnline external API, which can't be had here: only the three calls that the
// import tool's UploadService makes. Uploads go to Azure Blob Storage as served by the Azurite emulator.
using Azure.Storage.Blobs;
using Azure.Storage.Sas;
using Force.Crc32;

var app = WebApplication.CreateBuilder(args).Build();
string[] List(string key) => (app.Configuration[key] ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries);
var apiKeys = List("ApiKeys");
var externalSources = List("ExternalSources");
var storage = new BlobServiceClient("UseDevelopmentStorage=true");
var container = storage.GetBlobContainerClient("imports");

app.Use(async (context, next) =>
{
    if (apiKeys.Contains(context.Request.Query["apikey"].ToString()))
    {
        await next();
    }
    else
    {
        context.Response.StatusCode = StatusCodes.Status401Unauthorized;
    }
});

app.MapGet("api/v1/Import/{type}/valetkey/", async (int type, string fileName, string crc32) =>
{
    if (type == 0)
    {
        return Results.BadRequest();
    }
    await container.CreateIfNotExistsAsync();
    var blob = container.GetBlobClient(Guid.NewGuid().ToString("N") + Path.GetExtension(fileName));
    var sas = blob.GenerateSasUri(BlobSasPermissions.Create | BlobSasPermissions.Write, DateTimeOffset.UtcNow.AddHours(1));
    return Results.Ok(new
    {
        StorageUri = storage.Uri.ToString().TrimEnd('/'),
        Container = container.Name,
        FileName = blob.Name,
        StorageAccessToken = sas.Query,
    });
});

app.MapGet("api/v1/Import/{type}/start/", async (int type, string fileName, string crc32, string externalSource, string timeZone) =>
{
    if (!externalSources.Contains(externalSource))
    {
        return Results.BadRequest(new { externalSource, isUnknownExternalSource = true });
    }
    var blob = container.GetBlobClient(fileName);
    if (!await blob.ExistsAsync())
    {
        return Results.BadRequest();
    }
    using var stream = await blob.OpenReadAsync();
    if (Convert.ToHexStringLower(new Crc32CAlgorithm().ComputeHash(stream)) != crc32)
    {
        return Results.BadRequest();
    }
    Console.WriteLine($"Import of type {type} started: {fileName} from {externalSource}, time zone {timeZone}");
    return Results.NoContent();
});

app.MapPost("api/v1/Import/log", (LogMessage log) =>
{
    Console.WriteLine($"{log.LogLevel} {log.MachineName} {log.Application} {log.ApplicationVersion}: {log.Message}");
    return Results.Ok();
});

app.Run();

record LogMessage(string LogLevel, string MachineName, string Application, string ApplicationVersion, string Message);
