/*
 * A stand-in for the world server's remote-access console, used by the tests as RaClient's peer. It
 * listens on a loopback port, asks for the account and password, accepts only the pair it was
 * given, and answers each command with a line naming it followed by the "TC> " prompt.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace ForeverLauncher.Tests
{
    public sealed class RaConsoleStub : IDisposable
    {
        readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        readonly string user, password;

        public int Port { get { return ((IPEndPoint)listener.LocalEndpoint).Port; } }

        public RaConsoleStub(string user, string password)
        {
            this.user = user;
            this.password = password;
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        void Serve()
        {
            try
            {
                while (true)
                {
                    TcpClient client = listener.AcceptTcpClient();
                    new Thread(() => Session(client)) { IsBackground = true }.Start();
                }
            }
            catch (Exception) { } // Dispose stopped the listener
        }

        void Session(TcpClient client)
        {
            // A client that goes away mid-session ends it; an exception here would end the test run.
            try
            {
                using (client)
                using (var reader = new StreamReader(client.GetStream()))
                using (var writer = new StreamWriter(client.GetStream()) { AutoFlush = true, NewLine = "\r\n" })
                {
                    writer.Write("Username: ");
                    string u = reader.ReadLine();
                    writer.Write("Password: ");
                    // A wrong pair is refused and the connection closed.
                    if (u != user || reader.ReadLine() != password)
                    {
                        writer.WriteLine("-Authentication failed");
                        return;
                    }
                    writer.WriteLine("+Logged in.");
                    string command;
                    writer.Write("TC> ");
                    while ((command = reader.ReadLine()) != null)
                    {
                        writer.WriteLine("Command received: " + command);
                        writer.Write("TC> ");
                    }
                }
            }
            catch (Exception) { }
        }

        public void Dispose() { listener.Stop(); }
    }
}
