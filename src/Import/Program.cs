/*
 * Command-line entry point that uploads every file matching a mask from a folder to the
 * TrackOnline service and starts its import. Main prints a banner and shows help when no arguments
 * are given; otherwise it lets System.CommandLine parse the options and call ImportAsync. For each
 * file, ImportAsync computes a CRC32C hash, requests an upload key, uploads the file to blob
 * storage, and asks the service to start the import. When the import starts, it moves the file
 * into the done folder.
 */
using System;
using System.CommandLine;
using System.CommandLine.Invocation;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using Tordelin.TrackOnline.External.ImportTool.ExternalApi;
using Tordelin.TrackOnline.External.ImportTool.ExternalApi.Model;
using Colorful;
using Console = Colorful.Console;

namespace Tordelin.TrackOnline.External.ImportTool
{
    internal class Program
    {
        async static Task Main(string[] args)
        {
            WriteHeader();

            var importCommand = GetImportCommand();
            // With no arguments the help text is shown directly; ImportAsync would only print
            // usage anyway, because the key and path would be empty.
            if (args.Length == 0)
            {
                await WriteUsage(importCommand).ConfigureAwait(false);
                return;
            }
            await importCommand.InvokeAsync(args).ConfigureAwait(false);
        }

        private static RootCommand GetImportCommand()
        {
            TimeZoneInfo timeZoneInfo = TimeZoneInfo.Local;
            var importCommand = new RootCommand("Uploads xml or excel file(s) to TrackOnline Api and starts the import.")
            {
                new Option<string>(new[] { "--apikey", "--key", "-k" }, "The api key for TrackOnline. (required)"),
                new Option<string>(new[] { "--path", "-p" }, "The folder where the importfiles are. (required)"),
                new Option<string>(new[] { "--files", "-f" }, "The filemask of the files to import eg *.xlsx or *.xml. Default=*.xlsx"),
                new Option<string>(new[] { "--done", "-d" }, "A folder where to put the files that are done. Default =done"),
                new Option<string>(new[] { "--url", "-u" }, "The url of the external api. Default=https://api.TrackOnline.example"),
                new Option<string>(new[] { "--external-source", "-s" }, "The external source to use for import. Default=external"),
                new Option<string>(new[] { "--time-zone", "-t" }, "The timezone to use for date import. Default=" + timeZoneInfo.Id),
            };

            // The handler binds options to ImportAsync's parameters by name, so --external-source
            // fills externalSource; renaming a parameter breaks that binding.
            importCommand.Handler = CommandHandler.Create<string, string, string, string, string, string, string>(ImportAsync);
            // Unknown arguments then make parsing fail instead of being ignored.
            importCommand.TreatUnmatchedTokensAsErrors = true;

            return importCommand;
        }

        private static async Task ImportAsync(string apikey, string path, string files = "*.xlsx", string done = "done", string url = "https://api.TrackOnline.example", string externalSource = "external", string timeZone = "")
        {
            // A blank api key, path, mask, done folder, url or source prints help and stops before
            // any network call; only timeZone may be blank.
            if (string.IsNullOrWhiteSpace(apikey) ||
                string.IsNullOrWhiteSpace(path) ||
                string.IsNullOrWhiteSpace(files) ||
                string.IsNullOrWhiteSpace(done) ||
                string.IsNullOrWhiteSpace(url) ||
                string.IsNullOrWhiteSpace(externalSource))
            {
                await WriteUsage(GetImportCommand()).ConfigureAwait(false);
                return;
            }

            // An empty time zone falls back to the machine's local zone id, the same value the
            // help text shows as the default.
            if (string.IsNullOrWhiteSpace(timeZone))
            {
                timeZone = TimeZoneInfo.Local.Id;
            }

            var service = new UploadService(apikey, url);

            try
            {
                var importFolder = new DirectoryInfo(path);
                // A missing import folder is created, so a wrong path yields zero files rather
                // than an error.
                if (importFolder.Exists == false)
                {
                    importFolder.Create();
                }

                var importFiles = importFolder.GetFiles(files);
                Console.WriteLine($"Found {importFiles.Length} files to import");
                await service.LogMessage(LogLevel.Info, $"Found {importFiles.Length} files to import").ConfigureAwait(false);

                // A relative name such as "done" becomes a subfolder of the import folder; a fully
                // qualified path is used as given and created if absent.
                var doneFolder = Path.IsPathFullyQualified(done) ? new DirectoryInfo(done) : importFolder.CreateSubdirectory(done);
                if (!doneFolder.Exists)
                {
                    doneFolder.Create();
                }

                foreach (var file in importFiles)
                {
                    Console.Write($"\rCalc Hash {file.Name}...");
                    var crc = service.GetHash(file);

                    Console.Write($"\rGet upload key {file.Name}...");
                    var valet = await service.GetValetKey(file, crc).ConfigureAwait(false);
                    // A missing upload key ends the whole run and leaves this file and all later
                    // ones in place. Upload or start failures below only skip the current file.
                    if (valet == null)
                    {
                        Console.WriteLine($"\rFailed to create upload key. Stopping upload and processing of files", Color.Red);
                        await service.LogMessage(LogLevel.Error, $"Failed to create upload key. Stopping upload and processing of files.").ConfigureAwait(false);
                        return;
                    }

                    Console.Write($"\rUpload {file.Name}...");
                    // The progress callback receives the number of bytes sent so far.
                    var uploaded = await service.Upload(valet, file, progress: new Progress<long>(x => { Console.Write($"\rProgress: {x}"); })).ConfigureAwait(false);
                    if (uploaded)
                    {
                        Console.Write($"\rStart import {file.Name}...");
                        var blobImportFinished = await service.BlobUploadFinished(valet, file, externalSource, crc, timeZone).ConfigureAwait(false);
                        if (blobImportFinished)
                        {
                            Console.Write($"\rMove file {file.Name} to done folder.");
                            var destPath = Path.Combine(doneFolder.FullName, file.Name);
                            // The file moves only after the service accepted the import,
                            // overwriting any same-named file there; failed files stay put for the
                            // next run.
                            file.MoveTo(destPath, true);
                            Console.WriteLine($"\rDone file {file.Name}.");
                        }
                        else
                        {
                            Console.WriteLine($"\rFailed to import {file.Name}.", Color.Red);
                            await service.LogMessage(LogLevel.Error, $"\rFailed to import {file.Name}.").ConfigureAwait(false);
                        }
                    }
                    else
                    {
                        Console.WriteLine($"\rFailed to upload {file.Name}.", Color.Red);
                        await service.LogMessage(LogLevel.Error, $"\rFailed to upload {file.Name}.").ConfigureAwait(false);
                    }
                }

                if (importFiles.Length > 0)
                {
                    await service.LogMessage(LogLevel.Info, $"Finished uploading {importFiles.Length} files to import.").ConfigureAwait(false);
                }
            }
            catch (Exception ex)
            {
                // Any exception, such as an IO error while hashing or moving a file, ends the run
                // here; LogMessage catches its own failures and does not rethrow them.
                Console.WriteLine($"\r{ex.Message}", Color.Red);
                await service.LogMessage(LogLevel.Fatal, $"The import upload failed with message: {ex.Message} ").ConfigureAwait(false);
            }
        }

        private static void WriteHeader()
        {
            // The banner font comes from an embedded resource; if none matches, GetResource throws
            // and the program stops before parsing arguments.
            var fig = FigletFont.Load(GetResource("big.flf"));

            Console.WriteAscii("TrackOnline", fig, ColorTranslator.FromHtml("#cad6ef"));
            Console.WriteAscii("Import", fig, ColorTranslator.FromHtml("#cad6ef"));
            WriteVersionFile();
        }

        private static Stream GetResource(string fileName)
        {
            var assembly = Assembly.GetEntryAssembly();
            var resources = assembly.GetManifestResourceNames();
            foreach (var resource in resources)
            {
                // Manifest resource names carry a namespace prefix, so matching is by suffix and
                // the first matching name wins.
                if (resource.EndsWith(fileName))
                {
                    return assembly.GetManifestResourceStream(resource);
                }
            }
            throw new FileNotFoundException(fileName);
        }

        private static void WriteVersionFile()
        {
            var version = Assembly.GetEntryAssembly().GetName().Version;
            // Writes the entry assembly version to version.txt in the current working directory on
            // every start, overwriting any earlier file.
            File.WriteAllText("version.txt", version.ToString());
        }

        private static Task WriteUsage(RootCommand importCommand)
        {
            // Help is printed by running the command with --help, which System.CommandLine answers
            // itself without calling the handler.
            return importCommand.InvokeAsync(new string[] { "--help" });
        }
    }
}
