/*
 * Wraps one local server executable so the launcher can find its running instances, start it and
 * stop it. Executable, arguments and port come from delegates read on every access, so changes to
 * the configuration behind them apply without rebuilding the object. Running finds processes
 * either through TcpListeners, by the owner of a listening IPv4 port, or by exact executable path;
 * Start and Stop build on it. Stop sends Ctrl+C through the nested Console helper, which briefly
 * attaches this process to the target's console under a lock. It kills the process if it does not
 * exit in time.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;

namespace ForeverLauncher
{
    /// <summary>
    /// One controllable program of the local server set (MySQL / bnetserver / worldserver /
    /// web server / bot). Knows how to find itself, start itself, and
    /// shut itself down gracefully.
    /// </summary>
    public sealed class ServerProgram
    {
        public readonly string Name;
        readonly Func<string> exe;
        readonly Func<string> args;
        public readonly int StopTimeoutSeconds;
        readonly Func<int> port; // 0 = not port-identifiable (the match falls back to image path)
        public ServerProgram(string name, Func<string> exe, Func<string> args, int stopTimeoutSeconds, Func<int> port = null)
        { Name = name; this.exe = exe; this.args = args; StopTimeoutSeconds = stopTimeoutSeconds; this.port = port ?? (() => 0); }

        public string ExePath { get { return exe() ?? ""; } }
        /// <summary>The TCP port this program listens on, when it has one of its own; the
        /// running processes are then found by that port. 0 = no port identity; those keep the
        /// exact-image-path match.</summary>
        public int Port { get { return port(); } }
        /// <summary>
        /// Needs a non-empty path that names an existing file; Start throws unless this holds.
        /// </summary>
        public bool Configured { get { return ExePath.Length > 0 && File.Exists(ExePath); } }

        /// <summary>The live processes -- matched by the TCP port the service listens on when it
        /// has one (TcpListeners), and otherwise by image name plus exact full image path, so
        /// other copies of the same program elsewhere on the machine are not matched.</summary>
        public List<Process> Running()
        {
            var list = new List<Process>();
            string exe = ExePath;
            if (exe.Length == 0) return list;
            if (Port > 0)
            {
                // Any process listening on the port is matched, whatever its executable; the list
                // is empty while the service is not yet listening.
                foreach (int pid in TcpListeners.Pids(Port))
                    try { list.Add(Process.GetProcessById(pid)); } catch { /* exited between the checks */ }
                return list;
            }
            string target = Path.GetFullPath(exe);
            // Candidates are first narrowed by process name, then compared on their full
            // main-module path ignoring case, so "C:\srv\worldserver.exe" does not match a copy
            // under another folder.
            foreach (Process p in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(exe)))
            {
                try
                {
                    if (string.Equals(Path.GetFullPath(p.MainModule.FileName), target, StringComparison.OrdinalIgnoreCase))
                        list.Add(p);
                }
                catch { /* exited or access denied */ }
            }
            return list;
        }
        public bool IsRunning { get { return Running().Count > 0; } }

        /// <summary>Start the program minimized in its own folder if it isn't running
        /// already.</summary>
        public void Start()
        {
            if (!Configured) throw new InvalidOperationException(Name + ": " + ExePath + " not found");
            // No second copy is started; with a port set, this only checks that something already
            // listens on that port.
            if (IsRunning) return;
            // UseShellExecute opens the program in its own minimized window, and the working
            // directory is the executable's folder, so files it opens by relative path resolve
            // there.
            var psi = new ProcessStartInfo(ExePath, args() ?? "")
            {
                WorkingDirectory = Path.GetDirectoryName(ExePath),
                UseShellExecute = true,
                WindowStyle = ProcessWindowStyle.Minimized
            };
            Process.Start(psi);
        }

        /// <summary>Gracefully shut the program down -- attach to its console and send ctrl+C,
        /// then wait up to the configured timeout for a clean exit and kill it otherwise.
        /// Returns the problems met, an empty list on success.</summary>
        public List<string> Stop()
        {
            var problems = new List<string>();
            RaClient.CloseAll(); // close the remote-console connections first
            foreach (var p in Running())
            {
                // A process whose console cannot be attached is only reported and never killed.
                if (!Console.SendCtrlC(p.Id))
                    problems.Add(L.Get("local.noconsole", Name, p.Id));
                else if (!p.WaitForExit(StopTimeoutSeconds * 1000))
                {
                    try
                    {
                        // Reached only after StopTimeoutSeconds pass without an exit; 30 gives a
                        // 30000 ms wait, then up to 5 s more for the kill. Errors from Kill are
                        // ignored, but the problem is still reported.
                        p.Kill();
                        p.WaitForExit(5000);
                    }
                    catch { }
                    problems.Add(L.Get("local.killed", Name));
                }
            }
            return problems;
        }

        /// <summary>Console signal helpers: detach from our own console, attach to the
        /// target's, ignore ctrl+C ourselves, broadcast ctrl+C, then detach again and restore
        /// ctrl+C handling. Unmanaged calls only.</summary>
        static class Console
        {
            [DllImport("kernel32.dll", SetLastError = true)] static extern bool AttachConsole(uint pid);
            [DllImport("kernel32.dll", SetLastError = true)] static extern bool FreeConsole();
            [DllImport("kernel32.dll", SetLastError = true)] static extern bool SetConsoleCtrlHandler(IntPtr handler, bool add);
            [DllImport("kernel32.dll", SetLastError = true)] static extern bool GenerateConsoleCtrlEvent(uint ctrlEvent, uint group);
            static readonly object gate = new object(); // console attach/detach is process-wide
            public static bool SendCtrlC(int pid)
            {
                lock (gate)
                {
                    // A process can be attached to only one console, so any current one is
                    // released first.
                    FreeConsole();
                    if (!AttachConsole((uint)pid)) return false;
                    // A null handler with true makes this process ignore Ctrl+C while it shares
                    // the target's console.
                    SetConsoleCtrlHandler(IntPtr.Zero, true);   // never take down our own process
                    // Process group 0 sends the event to every process attached to that console,
                    // the target included.
                    bool ok = GenerateConsoleCtrlEvent(0 /*CTRL_C*/, 0);
                    // Gives the signal time to arrive before this process detaches and restores
                    // its normal Ctrl+C handling.
                    Thread.Sleep(500);
                    FreeConsole();
                    SetConsoleCtrlHandler(IntPtr.Zero, false);
                    return ok;
                }
            }
        }
    }

    /// <summary>TCP listeners on a port -> owning process ids, via the OS connection table
    /// (iphlpapi GetExtendedTcpTable).</summary>
    static class TcpListeners
    {
        const int AF_INET = 2, TCP_TABLE_OWNER_PID_LISTENER = 3;
        [DllImport("iphlpapi.dll", SetLastError = true)]
        static extern uint GetExtendedTcpTable(IntPtr table, ref int size, bool order, int af, int tableClass, uint reserved);

        public static List<int> Pids(int port)
        {
            var pids = new List<int>();
            int size = 0;
            // The first call, with no buffer, only reports the required size in bytes.
            GetExtendedTcpTable(IntPtr.Zero, ref size, false, AF_INET, TCP_TABLE_OWNER_PID_LISTENER, 0);
            IntPtr table = Marshal.AllocHGlobal(size);
            try
            {
                // Any non-zero result, such as the table growing between the two calls, yields an
                // empty list.
                if (GetExtendedTcpTable(table, ref size, false, AF_INET, TCP_TABLE_OWNER_PID_LISTENER, 0) != 0)
                    return pids;
                // struct is 6 DWORDs: state, localAddr, localPort, remoteAddr, remotePort, pid
                int count = Marshal.ReadInt32(table);
                for (int i = 0; i < count; i++)
                {
                    // The table starts with a 4-byte entry count, followed by rows of 24 bytes
                    // each.
                    IntPtr row = IntPtr.Add(table, 4 + i * 24);
                    int raw = Marshal.ReadInt32(row, 8);
                    // The port occupies the low 16 bits in network byte order, so its bytes are
                    // swapped: 8085 (0x1F95) is read as 0x951F and restored to 0x1F95.
                    int p = ((raw & 0xff) << 8) | ((raw >> 8) & 0xff);
                    int pid = Marshal.ReadInt32(row, 20);
                    // A process listening on the same port on several addresses is listed once.
                    if (p == port && !pids.Contains(pid)) pids.Add(pid);
                }
            }
            finally { Marshal.FreeHGlobal(table); }
            return pids;
        }
    }
}
