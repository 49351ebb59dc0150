/*
 * Checks Util's path helpers, its version parsing and platform-suffix removal, and where Log
 * writes its file. The path tests follow the command-line route: ConvertPath strips quotes and
 * resolves relative paths, and IsValidFilePath then accepts or rejects the result. LogTests
 * derives from InstallerTest to get a temporary Dir for the log file.
 */
using System;
using System.IO;
using Xunit;

namespace SetupBootstrapper.Tests
{
    public class UtilTests
    {
        // --resultXML, --artifactInfo and --status-file take their value through ConvertPath, then IsValidFilePath.
        [Fact]
        public void ConvertPath_resolves_a_relative_path_against_the_current_folder_and_trims_quotes()
        {
            // A quoted relative name; the quotes go and the current folder is put in front.
            string converted = Util.ConvertPath("\"out.xml\"");

            Assert.Equal(Path.Combine(Directory.GetCurrentDirectory(), "out.xml"), converted);
            Assert.True(Util.IsValidFilePath(converted));
            // An absolute path keeps its space and loses only the quotes.
            Assert.Equal("/tmp/a b.xml", Util.ConvertPath("\"/tmp/a b.xml\""));
        }

        // exit codes 171-175: --installerDir takes no relative path; the others reject what converts to an empty or invalid path
        [Fact]
        public void An_empty_relative_or_invalid_path_is_rejected()
        {
            // A relative path is rejected as it stands.
            Assert.False(Util.IsValidFilePath("logs"));
            // An empty value, an empty quoted value and a path with a NUL character.
            foreach (string value in new[] { "", "\"\"", "/tmp/a\0b" })
            {
                Assert.False(Util.IsValidFilePath(Util.ConvertPath(value)));
            }
        }

        // MSIPatch splits a transform name "1_0_0To1_1_0" on "To" into source and target version
        [Fact]
        public void GetVersionFromString_reads_the_leading_version()
        {
            string[] parts = "1_0_0To1_1_0".Split(new[] { "To", "." }, StringSplitOptions.None);

            Assert.Equal(new Version(1, 0, 0), Util.GetVersionFromString(parts[0]));
            Assert.Equal(new Version(1, 1, 0), Util.GetVersionFromString(parts[1]));
            // Text after the version number is ignored.
            Assert.Equal(new Version(1, 2, 3), Util.GetVersionFromString("1.2.3 beta"));
        }

        [Theory]
        [InlineData("/d/App_64bit.msi")]
        [InlineData("/d/App_32bit.msi")]
        [InlineData("/d/App_Arm64.msi")]
        [InlineData("/d/App_Arm64EC.msi")]
        [InlineData("/d/App.msi")]
        public void RemovePlatformExtension_drops_the_platform_suffix(string file)
        {
            // Each suffix is removed, and a name without one stays as it is.
            Assert.Equal("/d/App.msi", Util.RemovePlatformExtension(file));
        }
    }

    public class LogTests : InstallerTest
    {
        [Fact]
        public void Dispose_removes_the_log_folder()
        {
            // Without a log path, the log keeps its own folder, which exists once something is
            // written.
            var log = new Log("setup");
            log.Write("scan");
            Assert.True(Directory.Exists(log.Directory));

            log.Dispose();

            Assert.False(Directory.Exists(log.Directory));
        }

        [Fact]
        public void With_a_log_path_the_log_is_written_there()
        {
            // With a path, the file is that folder plus the name and ".log".
            var log = new Log("setup", Dir);

            log.Write("scan: App.msi");

            Assert.Contains("scan: App.msi", File.ReadAllText(Path.Combine(Dir, "setup.log")));
        }
    }
}
