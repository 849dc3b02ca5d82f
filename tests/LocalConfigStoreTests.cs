/*
 * Tests LocalConfigStore, which keeps one LocalConfig per server name in localservers.json under
 * Settings.Dir. Saving one server keeps the others, and every field survives a round trip. Loading
 * replaces bad or missing values with defaults. When a localservers.json sits beside the exe,
 * paths under the exe's folder are written as "{here}" and expanded again on load.
 */
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace ForeverLauncher.Tests
{
    public class LocalConfigStoreTests
    {
        /// <summary>
        /// The folder of the running exe. Portable mode is keyed on a file placed here.
        /// </summary>
        static string ExeDir { get { return Path.GetDirectoryName(Updater.ExePath); } }

        [Fact]
        public void SaveThenLoadKeepsEveryFieldAndTheOtherServers()
        {
            // Saved first so the later saves of "Mine" can be checked for keeping it.
            LocalConfigStore.Save("Other", new LocalConfig { BinDir = "/other" });
            var c = new LocalConfig
            {
                BinDir = "/srv/bin", MysqlExe = "/db/mysqld", MysqlArgs = "--port=3307",
                ConsoleUser = "admin", ConsolePassword = "secret",
                WebExe = "/web/web.exe", WebArgs = "-w", WebPort = 8443,
                BotExe = "/bot/bot.exe", BotArgs = "-b", BotPort = 9000,
                Realms = new List<RealmServerConfig>
                {
                    new RealmServerConfig { Name = "Normal", Config = "a.conf", Port = 8085 },
                    new RealmServerConfig { Name = "Fun", Config = "b.conf", Port = 8086, Enabled = false }
                }
            };
            LocalConfigStore.Save("Mine", c);

            LocalConfig back = LocalConfigStore.Load("Mine");
            // All the scalar fields are compared in one array, in the order they were set.
            Assert.Equal(new object[] { "/srv/bin", "/db/mysqld", "--port=3307", "admin", "secret", "/web/web.exe", "-w", 8443, "/bot/bot.exe", "-b", 9000 },
                new object[] { back.BinDir, back.MysqlExe, back.MysqlArgs, back.ConsoleUser, back.ConsolePassword, back.WebExe, back.WebArgs, back.WebPort, back.BotExe, back.BotArgs, back.BotPort });
            Assert.Equal(2, back.Realms.Count);
            // A realm saved as disabled stays disabled, and its name, config and port round-trip
            // too.
            Assert.Equal(new object[] { "Fun", "b.conf", 8086, false },
                new object[] { back.Realms[1].Name, back.Realms[1].Config, back.Realms[1].Port, back.Realms[1].Enabled });
            // Enabled was never set on the first realm, so it loads as true.
            Assert.True(back.Realms[0].Enabled);
            Assert.Equal("/other", LocalConfigStore.Load("Other").BinDir);

            // A file that is there but can't be read for a moment is not rewritten with this server alone.
            using (new FileStream(Path.Combine(Settings.Dir, "localservers.json"), FileMode.Open, FileAccess.Read, FileShare.Write))
                Assert.ThrowsAny<IOException>(() => LocalConfigStore.Save("Mine", c));
            // After the refused save, the "Other" entry is still in the file.
            Assert.Equal("/other", LocalConfigStore.Load("Other").BinDir);
        }

        [Fact]
        public void LoadingIsTolerant()
        {
            Directory.CreateDirectory(Settings.Dir);
            // The file holds a web port that is not a number, a negative bot port, two realm
            // entries that are not objects, and one realm with an empty name and a text port.
            File.WriteAllText(Path.Combine(Settings.Dir, "localservers.json"),
                @"{""Bad"": {""webPort"": ""abc"", ""botPort"": -5, ""realms"": [1, ""x"", {""name"": """", ""port"": ""y"", ""enabled"": false}]}}");
            LocalConfig bad = LocalConfigStore.Load("Bad");
            // Each bad port falls back to its default: 443 for web and 8190 for bot.
            Assert.Equal(443, bad.WebPort);
            Assert.Equal(8190, bad.BotPort);
            // Only the object entry survives. Its empty name becomes "Realm", its bad port becomes
            // 8085, and its explicit false is kept.
            Assert.Single(bad.Realms);
            Assert.Equal(new object[] { "Realm", 8085, false }, new object[] { bad.Realms[0].Name, bad.Realms[0].Port, bad.Realms[0].Enabled });

            // A name that is not in the file still gives a usable config, with an empty BinDir and
            // one default realm.
            LocalConfig unknown = LocalConfigStore.Load("Nobody");
            Assert.Equal("", unknown.BinDir);
            Assert.Equal(new object[] { "Normal", 8085 }, new object[] { unknown.Realms[0].Name, unknown.Realms[0].Port });
        }

        [Fact]
        public void PortableModeSavesPathsUnderTheExeAsHere()
        {
            string portable = Path.Combine(ExeDir, "localservers.json");
            // Even an empty object in this file switches saving to portable mode.
            File.WriteAllText(portable, "{}");
            try
            {
                string bin = Path.Combine(ExeDir, "server");
                LocalConfigStore.Save("Bundle", new LocalConfig { BinDir = bin });
                // The bin path lies under the exe folder, so it is stored relative to "{here}" and
                // not as an absolute path.
                Assert.Contains("{here}", File.ReadAllText(portable));
                Assert.DoesNotContain(ExeDir, File.ReadAllText(portable));
                // Loading expands "{here}" back to the exe folder, so the exact path returns.
                Assert.Equal(bin, LocalConfigStore.Load("Bundle").BinDir);
            }
            finally { File.Delete(portable); }
        }

        [Fact]
        public void EscapedQuotesSurvivePrettyJson()
        {
            // The string has escaped quotes, backslashes, braces, brackets, a colon and a trailing
            // backslash, which are all characters JSON writing and reading must carry through
            // unchanged.
            string args = "--init-file=\"C:\\a b\\x.sql\", {y}: [z] C:\\dir\\";
            LocalConfigStore.Save("Quotes", new LocalConfig { MysqlArgs = args });
            Assert.Equal(args, LocalConfigStore.Load("Quotes").MysqlArgs);
        }
    }
}
