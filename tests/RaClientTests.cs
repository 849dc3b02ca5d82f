/*
 * Tests RaClient against RaConsoleStub on a loopback port. It covers login, sending commands,
 * refusing a wrong password, CloseAll, and reading the console port from a realm's config file.
 */
using System.IO;
using Xunit;

namespace ForeverLauncher.Tests
{
    public class RaClientTests
    {
        [Fact]
        public void LogsInAndReturnsACommandsAnswerWithoutThePrompt()
        {
            using (var stub = new RaConsoleStub("admin", "secret"))
            {
                var client = new RaClient();
                // Connect returns the console's login reply, which starts with "+" on success.
                Assert.StartsWith("+", client.Connect(stub.Port, "admin", "secret"));
                // Send returns the answer line with the trailing "TC> " prompt removed.
                Assert.Equal("Command received: server info", client.Send("server info"));
                client.Close();
            }
        }

        [Fact]
        public void RefusesAWrongPasswordWithTheServersText()
        {
            using (var stub = new RaConsoleStub("admin", "secret"))
            {
                // A refused login throws IOException carrying the console's "-" line as its
                // message.
                var ex = Assert.Throws<IOException>(() => new RaClient().Connect(stub.Port, "admin", "wrong"));
                Assert.Equal("-Authentication failed", ex.Message);
            }
        }

        [Fact]
        public void CloseAllClosesAnOpenConnection()
        {
            using (var stub = new RaConsoleStub("admin", "secret"))
            {
                var client = new RaClient();
                client.Connect(stub.Port, "admin", "secret");
                // The static CloseAll reaches this instance's connection, so sending on it
                // afterwards throws.
                RaClient.CloseAll();
                Assert.Throws<IOException>(() => client.Send("server info"));
            }
        }

        [Fact]
        public void ReadsThePortFromTheRealmsConfig()
        {
            string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(dir);
            try
            {
                var config = new LocalConfig { BinDir = dir };
                var realm = new RealmServerConfig { Config = "realm2.conf" };
                // With no realm2.conf in BinDir, the port falls back to 3443.
                Assert.Equal(3443, RaClient.PortOf(config, realm));
                // A commented-out Ra.Port line is ignored, so the file still gives 3443.
                File.WriteAllText(Path.Combine(dir, "realm2.conf"), "# Ra.Port = 1\nRa.Enable = 1\n");
                Assert.Equal(3443, RaClient.PortOf(config, realm));
                // An active Ra.Port line wins over the commented one.
                File.WriteAllText(Path.Combine(dir, "realm2.conf"), "# Ra.Port = 1\nRa.Port = 3444\n");
                Assert.Equal(3444, RaClient.PortOf(config, realm));
            }
            finally { Directory.Delete(dir, true); }
        }
    }
}
