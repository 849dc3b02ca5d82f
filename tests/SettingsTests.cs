/*
 * Tests Settings persistence: the game folder found beside the exe, the language, the server,
 * Remove Fog and software rendering.
 */
using System.IO;
using Xunit;

namespace ForeverLauncher.Tests
{
    public class SettingsTests
    {
        [Fact]
        public void FindsTheGameBesideTheExeAndForgetsItOnceGone()
        {
            string exeDir = Path.GetDirectoryName(Updater.ExePath);
            // A WowB.exe beside the launcher is what GameLocator.Find looks for.
            string game = Path.Combine(exeDir, "WowB.exe");
            File.WriteAllText(game, "");
            try
            {
                // Find returns the full path of the exe folder.
                Assert.Equal(Path.GetFullPath(exeDir), GameLocator.Find());
                Settings.SaveGameDir(exeDir);
                Assert.Equal(exeDir, Settings.LoadGameDir());
            }
            finally { File.Delete(game); }
            // The saved game folder is still stored, but once the game exe is deleted the load
            // reports null.
            Assert.Null(Settings.LoadGameDir());
        }

        [Fact]
        public void KeepsTheGameChoicesAndTheServer()
        {
            Settings.SaveGameLang("esES");
            Settings.SaveServer("Forever");
            Settings.SaveRemoveFog(true);
            Assert.Equal("esES", Settings.LoadGameLang());
            Assert.Equal("Forever", Settings.LoadServer());
            // Each value round-trips through its own save and load pair.
            Assert.True(Settings.LoadRemoveFog());

            // Remove Fog is on only for "1".
            File.WriteAllText(Path.Combine(Settings.Dir, "nofog.txt"), "true");
            // "true" is not "1", so the setting reads as off.
            Assert.False(Settings.LoadRemoveFog());

            Settings.SaveSoftwareRendering(true);
            // Software rendering is checked in both directions, so a stuck value would fail one of
            // the two asserts.
            Assert.True(Settings.LoadSoftwareRendering());
            Settings.SaveSoftwareRendering(false);
            Assert.False(Settings.LoadSoftwareRendering());
        }
    }
}
