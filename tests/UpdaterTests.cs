using System.IO;
using System.IO.Compression;
using UpdateTest;
using Xunit;

namespace Tests
{
    public class UpdaterTests
    {
        [Fact]
        public void VersionIsReadFromTheLocalVersionFile()
        {
            try
            {
                // Version.txt is read from the working directory.
                File.WriteAllText("Version.txt", "1.12.3");
                // Each dotted part is parsed as an integer, so "12" is 12.
                Assert.Equal(new[] { 1, 12, 3 }, new Downloader().GetVersion());

                // The check against the server (out of reach here) keeps the installed version.
                Assert.True(new Downloader().IsCurrentVersion());
                Assert.Equal("1.12.3", File.ReadAllText("Version.txt"));

                File.WriteAllText("Version.txt", "one.two.three");
                // A version that does not parse reads as 0.0.0 and leaves the file untouched.
                Assert.Equal(new[] { 0, 0, 0 }, new Downloader().GetVersion());
                Assert.Equal("one.two.three", File.ReadAllText("Version.txt"));
            }
            finally
            {
                File.Delete("Version.txt");
            }
        }

        [Fact]
        public void BuiltInReleasesHoldTorraNix()
        {
            // Both the 32-bit and 64-bit embedded archives must hold the executable and its
            // libraries.
            foreach (byte[] release in new[] { UpdateTest.Properties.Resources.Release32, UpdateTest.Properties.Resources.Release64 })
            {
                using ZipArchive zip = new ZipArchive(new MemoryStream(release));
                Assert.NotNull(zip.GetEntry("TorraNix.exe"));
                Assert.NotNull(zip.GetEntry("TorraNix.dll"));
                Assert.NotNull(zip.GetEntry("TagLibSharp.dll"));
            }
        }
    }
}
