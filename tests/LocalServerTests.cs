/*
 * Tests LocalServer's program order, its world list, refusal to start a missing exe, and
 * LogCleaner. Each test builds a fresh temp folder of empty files to act as the server's bin
 * directory. Setting Config rebuilds the programs and worlds from the config.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace ForeverLauncher.Tests
{
    public class LocalServerTests
    {
        /// <summary>
        /// Creates a uniquely named temp folder holding an empty file for each given name, and
        /// returns its path.
        /// </summary>
        static string Folder(params string[] files)
        {
            string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            foreach (string f in files) File.WriteAllText(Path.Combine(dir, f), "");
            return dir;
        }

        [Fact]
        public void StartsAndStopsInOrder()
        {
            string bin = Folder("bnetserver.exe", "worldserver.exe", "mysqld.exe", "web.exe", "bot.exe");
            var local = new LocalServer();
            local.Config = new LocalConfig
            {
                BinDir = bin,
                MysqlExe = Path.Combine(bin, "mysqld.exe"),
                WebExe = Path.Combine(bin, "web.exe"),
                BotExe = Path.Combine(bin, "bot.exe"),
                Realms = new List<RealmServerConfig>
                {
                    new RealmServerConfig { Name = "A" },
                    new RealmServerConfig { Name = "B", Enabled = false },
                    new RealmServerConfig { Name = "C" }
                }
            };
            // Worlds has one entry per realm, including the disabled B as w[1].
            ServerProgram[] w = local.Worlds.ToArray();
            // The start order is bot, MySQL, bnet, the enabled worlds in list order (A and C),
            // then web. Disabled B is left out.
            Assert.Equal(new[] { local.Bot, local.Mysql, local.Bnet, w[0], w[2], local.Web }, local.StartOrder);
            // The stop order reverses this but includes every world, disabled B too, so that
            // anything running is stopped.
            Assert.Equal(new[] { local.Web, w[2], w[1], w[0], local.Bnet, local.Mysql, local.Bot }, local.StopOrder);

            // Unconfigured programs drop out of the start order.
            local.Config = new LocalConfig { BinDir = bin, WebExe = Path.Combine(bin, "missing.exe") };
            // No MySQL, web or bot exe can be found, so only bnet and the single default world
            // remain.
            Assert.Equal(new[] { local.Bnet, local.Worlds[0] }, local.StartOrder);
        }

        [Fact]
        public void AnEmptyRealmListStillGivesOneWorld()
        {
            var local = new LocalServer();
            local.Config = new LocalConfig { Realms = new List<RealmServerConfig>() };
            Assert.Single(local.Worlds);
            // The one world is bound to the realm object added to Config.Realms itself, not to a
            // copy.
            Assert.Same(local.Config.Realms[0], local.WorldRealms[local.Worlds[0]]);
        }

        [Fact]
        public void StartOfAMissingProgramThrowsAndStartsNothing()
        {
            var local = new LocalServer();
            // The folder has worldserver.exe but no bnetserver.exe.
            local.Config = new LocalConfig { BinDir = Folder("worldserver.exe") };
            Assert.Throws<InvalidOperationException>(() => local.Bnet.Start());
            // No process is left running after the failed start.
            Assert.Empty(local.Bnet.Running());
        }

        [Fact]
        public void ClearLogsDeletesTheLogFilesAndReportsThem()
        {
            L.Load();
            string bin = Folder("Server.log", "DBErrors.log", "worldserver.conf");
            // Server.log gets 1 MiB (1024 * 1024 bytes) of zeros, so the report has a size to
            // show.
            File.WriteAllBytes(Path.Combine(bin, "Server.log"), new byte[1024 * 1024]);
            var local = new LocalServer();
            local.Config = new LocalConfig { BinDir = bin };
            // The expected report is the same localized text built with 2, 1.0 and 0, so the test
            // follows the text's wording.
            Assert.Equal(L.Get("local.logscleared", 2, 1.0, 0), LogCleaner.Run(local));
            // Both .log files are gone, and the .conf file is untouched.
            Assert.Equal(new[] { Path.Combine(bin, "worldserver.conf") }, Directory.GetFiles(bin));
        }
    }
}
