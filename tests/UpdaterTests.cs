/*
 * Tests the self-updater. It covers reading the latest release from the API, comparing versions,
 * refusing a download whose signature fails, rolling back an install with no new file, and reading
 * the auto-update switch file.
 */
using System;
using System.IO;
using Xunit;

namespace ForeverLauncher.Tests
{
    public class UpdaterTests
    {
        /// <summary>
        /// Builds a latest-release reply tagged "v2.4.0" with the given asset objects.
        /// </summary>
        static string Release(string assets)
        {
            return @"{""tag_name"": ""v2.4.0"", ""html_url"": ""https://example.test/rel"", ""assets"": [" + assets + "]}";
        }
        const string Exe = @"{""name"": ""ForeverLauncher.exe"", ""browser_download_url"": ""https://example.test/exe""}";
        const string Sig = @"{""name"": ""ForeverLauncher.exe.sig"", ""browser_download_url"": ""https://example.test/sig""}";

        [Fact]
        public void LatestNeedsTheExeAndItsSignature()
        {
            string reply = null;
            // Only the exact latest-release path for Updater.Repo is answered; anything else gets
            // a 500.
            using (var server = new Loopback(path => path == "/repos/" + Updater.Repo + "/releases/latest" ? reply : null))
            {
                // The updater reads its API root from CommitFeed.ApiRoot, so both point at this
                // server.
                CommitFeed.ApiRoot = server.Root;
                reply = Release(Exe + "," + Sig);
                LauncherRelease r = Updater.Latest();
                // The leading "v" of the tag is dropped.
                Assert.Equal("2.4.0", r.Version);
                Assert.Equal("https://example.test/exe", r.ExeUrl);
                Assert.Equal("https://example.test/sig", r.SigUrl);
                Assert.Equal("https://example.test/rel", r.PageUrl);

                reply = Release(Exe);
                // A release that has the exe but no ".sig" asset is not offered.
                Assert.Null(Updater.Latest());
            }
        }

        [Fact]
        public void IsNewerComparesVersionsNumberByNumber()
        {
            Assert.True(Updater.IsNewer(new LauncherRelease { Version = "2.3.11" }));
            // A release at the running version is not newer, and a null release is never newer.
            Assert.False(Updater.IsNewer(new LauncherRelease { Version = App.Version }));
            Assert.False(Updater.IsNewer(null));
            Assert.True(StatusClient.IsNewer("2.3.10", "2.3.9"));
            Assert.True(StatusClient.IsNewer("2.4", "2.3.10"));
            // Trailing zeros compare equal: [2,3,10,0] against [2,3,10] pads the shorter one with
            // 0.
            Assert.False(StatusClient.IsNewer("2.3.10.0", "2.3.10"));
            Assert.False(StatusClient.IsNewer("", "2.3.10"));
            // An empty version or one with a non-numeric part parses to null, which is never
            // newer.
            Assert.False(StatusClient.IsNewer("3.x", "2.3.10"));
        }

        [Fact]
        public void DownloadRefusesBytesWhoseSignatureFails()
        {
            // "/sig" gets text that is not a signature, and every other path gets bytes that are
            // not the launcher.
            using (var server = new Loopback(path => path == "/sig" ? "not a signature" : "not the launcher"))
            {
                var r = new LauncherRelease { Version = "9.9.9", ExeUrl = server.Root + "/exe", SigUrl = server.Root + "/sig" };
                // Download returns a task, so Wait wraps the failure in an AggregateException.
                var ex = Assert.Throws<AggregateException>(() => Updater.Download(r, percent => { }).Wait());
                Assert.IsType<InvalidDataException>(ex.InnerException);
                // The refused bytes are not left behind as the ".new" file.
                Assert.False(File.Exists(Updater.ExePath + ".new"));
            }
        }

        [Fact]
        public void InstallWithoutANewFileRollsBack()
        {
            // No ".new" file exists, so installing throws an IOException.
            Assert.ThrowsAny<IOException>(() => Updater.InstallAndRestart("9.9.9"));
            Assert.True(File.Exists(Updater.ExePath));
            // The rollback leaves the exe in place, with no ".old" copy left over.
            Assert.False(File.Exists(Updater.ExePath + ".old"));
        }

        [Fact]
        public void AutoUpdateIsOffOnlyForZero()
        {
            string file = Path.Combine(Settings.Dir, "autoupdate.txt");
            Directory.CreateDirectory(Settings.Dir);
            try
            {
                File.Delete(file);
                // With no switch file, auto-update is on.
                Assert.True(Updater.AutoUpdate);
                File.WriteAllText(file, " 0\n");
                // Surrounding whitespace is ignored, so " 0\n" reads as 0 and turns auto-update
                // off.
                Assert.False(Updater.AutoUpdate);
                File.WriteAllText(file, "1");
                Assert.True(Updater.AutoUpdate);
            }
            finally { File.Delete(file); }
        }
    }
}
