using System;
using System.Diagnostics;
using System.IO;
using Tordelin.TrackOnline.External.ImportTool.ExternalApi;
using Xunit;

namespace Tordelin.TrackOnline.External.ImportTool.Tests
{
    // Runs the built program as a user does; the import tests need the stand-ins of stubs/run.sh.
    public class ProgramTests : IDisposable
    {
        public const string ApiKey = "local-api-key";
        public const string ApiUrl = "http://127.0.0.1:5080";

        /// <summary>
        /// xUnit makes a new instance for each test, so each test gets its own empty folder, and
        /// Dispose deletes it with everything in it.
        /// </summary>
        private readonly DirectoryInfo _work = Directory.CreateTempSubdirectory("import-test");

        public void Dispose() => _work.Delete(true);

        /// <summary>
        /// The tool's assembly is run through dotnet with the temporary folder as its working
        /// directory, so relative paths such as "in" and files such as version.txt resolve there;
        /// only standard output is captured.
        /// </summary>
        private string Run(params string[] args)
        {
            var start = new ProcessStartInfo("dotnet") { WorkingDirectory = _work.FullName, RedirectStandardOutput = true };
            start.ArgumentList.Add(typeof(UploadService).Assembly.Location);
            foreach (var arg in args)
            {
                start.ArgumentList.Add(arg);
            }
            using var process = Process.Start(start);
            // Reading to the end before WaitForExit keeps the child from blocking on a full output
            // pipe.
            var output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return output;
        }

        /// <summary>
        /// Every input file goes into the "in" subfolder; the returned full path lets a test check
        /// later whether the file is still there.
        /// </summary>
        private string AddFile(string name)
        {
            var path = Path.Combine(_work.FullName, "in", name);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, "content of " + name);
            return path;
        }

        [Fact]
        public void NoArguments_PrintsHeaderAndUsage_AndWritesVersionFile()
        {
            var output = Run();

            Assert.Contains(@"    |_|    |_|     \__,_|  \___| |_|\_\  \____/  |_| |_| |_| |_| |_| |_|  \___|", output);
            Assert.Contains(@" |_____| |_| |_| |_| | .__/   \___/  |_|     \__|", output);
            Assert.Contains("Usage:", output);
            Assert.Contains("--apikey", output);
            Assert.True(File.Exists(Path.Combine(_work.FullName, "version.txt")));
        }

        [Fact]
        public void MissingPath_PrintsUsage_AndTouchesNoFile()
        {
            var file = AddFile("a.xlsx");

            var output = Run("--apikey", ApiKey, "--url", ApiUrl);

            Assert.Contains("Usage:", output);
            // The xlsx file must be the only one found anywhere under the folder, so the tool
            // neither moved nor copied it.
            Assert.Equal(new[] { file }, Directory.GetFiles(_work.FullName, "*.xlsx", SearchOption.AllDirectories));
            Assert.False(Directory.Exists(Path.Combine(_work.FullName, "done")));
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void Import_MovesTheMaskedFilesToTheDoneFolder(bool absoluteDone)
        {
            AddFile("a.xlsx");
            AddFile("b.xlsx");
            var xml = AddFile("c.xml");
            // A relative --done value is expected to resolve against the input folder (in/done),
            // while an absolute one is used as given.
            var done = absoluteDone ? Path.Combine(_work.FullName, "finished") : Path.Combine(_work.FullName, "in", "done");

            // No --files mask is passed, so the assertions below show that the default picks up
            // the xlsx files but not the xml file.
            Run("--apikey", ApiKey, "--path", "in", "--url", ApiUrl, "--done", absoluteDone ? done : "done");

            Assert.True(File.Exists(Path.Combine(done, "a.xlsx")));
            Assert.True(File.Exists(Path.Combine(done, "b.xlsx")));
            Assert.Empty(Directory.GetFiles(Path.Combine(_work.FullName, "in"), "*.xlsx"));
            Assert.True(File.Exists(xml));
        }

        [Fact]
        public void Import_WithAnUnknownExternalSource_LeavesTheFile()
        {
            var xml = AddFile("c.xml");

            var output = Run("-k", ApiKey, "-p", "in", "-u", ApiUrl, "--files", "*.xml", "--external-source", "unknown");

            Assert.Contains("The external source is unknown.", output);
            Assert.True(File.Exists(xml));
        }

        [Fact]
        public void Import_WithAWrongApiKey_StopsAndLeavesTheFiles()
        {
            var file = AddFile("a.xlsx");

            var output = Run("-k", "wrong-key", "-p", "in", "-u", ApiUrl);

            Assert.Contains("Failed to create upload key", output);
            Assert.True(File.Exists(file));
        }
    }
}
