/*
 * Describes the local server set per server name and stores it in one JSON file. LocalConfig holds
 * paths, arguments and ports for the database, login, world, web and bot programs, plus a list of
 * RealmServerConfig entries. LocalConfigStore keeps one object per server name inside
 * localservers.json. The file lives beside the executable if one already exists there, otherwise
 * in Settings.Dir. In the portable case, path strings pass through the {here} token on save and
 * load. Loading is tolerant: absent or malformed values fall back to the field defaults.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace ForeverLauncher
{
    /// <summary>One realm for the local worldserver menu: a display label, the worldserver.conf
    /// to run, and the port the security checkbox targets.</summary>
    public sealed class RealmServerConfig
    {
        public string Name = "Normal";
        public string Config = "";
        /// <summary>
        /// Also serves as the fallback when a stored realm port does not parse.
        /// </summary>
        public int Port = 8085;
        public bool Enabled = true;
    }

    /// <summary>Per-server launcher configuration for the local-server menu -- binary folder,
    /// mysqld, plus one or more realms. Persisted in localservers.json: under the launcher's
    /// settings folder for a normal install, or beside the launcher .exe for a portable
    /// bundle.</summary>
    public sealed class LocalConfig
    {
        public string BinDir = "";
        public string MysqlExe = "";
        public string MysqlArgs = "";
        public string ConsoleUser = "";
        public string ConsolePassword = "";
        /// <summary>The realm list. Defaults to a single "Normal" realm on port 8085.</summary>
        public List<RealmServerConfig> Realms = new List<RealmServerConfig>
        {
            new RealmServerConfig()
        };
        /// <summary>The web server: executable, arguments and port.</summary>
        public string WebExe = "";
        public string WebArgs = "";
        public int WebPort = 443;
        /// <summary>The bot, same shape as WebExe/WebArgs/WebPort.</summary>
        public string BotExe = "";
        public string BotArgs = "";
        public int BotPort = 8190;

        // Taken from a "--port N" option in MysqlArgs; 3306 otherwise.
        public int MysqlPort
        {
            get
            {
                // Accepts either "--port=3307" or "--port 3307", both giving 3307; with no match,
                // or with MysqlArgs empty or null, the default 3306 is returned.
                var m = Regex.Match(MysqlArgs ?? "", @"--port[= ](\d+)");
                return m.Success ? int.Parse(m.Groups[1].Value) : 3306;
            }
        }
        /// <summary>
        /// Both paths derive from BinDir and are "" when it is unset, rather than a bare file name.
        /// </summary>
        public string BnetExe { get { return string.IsNullOrEmpty(BinDir) ? "" : Path.Combine(BinDir, "bnetserver.exe"); } }
        public string WorldExe { get { return string.IsNullOrEmpty(BinDir) ? "" : Path.Combine(BinDir, "worldserver.exe"); } }
    }

    /// <summary>File-backed store for localservers.json. A portable bundle is one with a
    /// localservers.json next to the launcher .exe; otherwise the file lives in Settings.Dir.
    ///
    /// In portable mode, strings containing the launcher's directory are saved with the
    /// {here} token instead, and expanded back to that path when loaded, so the bundle can be
    /// copied elsewhere. A normal install keeps the configured paths as-is.</summary>
    public static class LocalConfigStore
    {
        const string FileName = "localservers.json";
        const string HereToken = "{here}";

        static string ExeDir { get { return Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location); } }
        static string PortablePath { get { return Path.Combine(ExeDir, FileName); } }
        /// <summary>
        /// Checked on each access, so every store call tests again whether the file sits beside the
        /// executable.
        /// </summary>
        static bool Portable { get { return File.Exists(PortablePath); } }
        /// <summary>
        /// Save writes to this same path, so a normal install never creates the portable file, and
        /// the mode stays stable across saves.
        /// </summary>
        static string FilePath { get { return Portable ? PortablePath : Path.Combine(Settings.Dir, FileName); } }

        /// <summary>The launcher's directory when this is a portable bundle that ships a
        /// Setup.bat; null otherwise.</summary>
        public static string RepackDir
        {
            get { return Portable && File.Exists(Path.Combine(ExeDir, "Setup.bat")) ? ExeDir : null; }
        }
        /// <summary>Whether Setup.bat has completed for this portable bundle, judged by
        /// server/forever.cert.pem and data/maps being present. Always true when there is no
        /// RepackDir.</summary>
        public static bool RepackSetupDone
        {
            get
            {
                string d = RepackDir;
                // Both markers must exist; if either is missing, the bundle counts as not set up.
                return d == null || (File.Exists(Path.Combine(d, @"server\forever.cert.pem")) &&
                                     Directory.Exists(Path.Combine(d, @"data\maps")));
            }
        }
        static string Expand(string s)
        {
            // Example: with the launcher in C:\Bundle, "{here}\server\bin" expands to
            // "C:\Bundle\server\bin"; outside portable mode, tokens are left as they are.
            return Portable ? s.Replace(HereToken, ExeDir.TrimEnd('\\')) : s;
        }
        static string Collapse(string s)
        {
            string root = ExeDir.TrimEnd('\\');
            // The reverse of Expand. String.Replace is ordinal and case-sensitive, so a path whose
            // prefix differs from ExeDir in letter case is saved unchanged.
            return Portable && s.Length > 0 ? s.Replace(root, HereToken) : s;
        }

        static Dictionary<string, object> ReadAll(bool forSave = false)
        {
            // A missing file, unreadable JSON or a top-level value that is not an object all yield
            // an empty dictionary, so Load returns defaults and Save starts a fresh file. A file
            // that is there but can't be read (locked, say) does so only for Load: Save gets the
            // error rather than rewrite the file with its one server.
            try { return new JavaScriptSerializer().DeserializeObject(File.ReadAllText(FilePath, Encoding.UTF8)) as Dictionary<string, object> ?? new Dictionary<string, object>(); }
            catch (Exception e) when (!forSave || e is FileNotFoundException || e is DirectoryNotFoundException || !(e is IOException || e is UnauthorizedAccessException))
            { return new Dictionary<string, object>(); }
        }

        public static LocalConfig Load(string serverName)
        {
            var c = new LocalConfig();
            object raw;
            var d = ReadAll().TryGetValue(serverName ?? "", out raw) ? raw as Dictionary<string, object> : null;
            // An unknown server name, including null mapped to "", gives a LocalConfig with every
            // default, the single "Normal" realm on port 8085 included.
            if (d == null) return c;
            c.BinDir = Expand(Str(d, "binDir"));
            c.MysqlExe = Expand(Str(d, "mysqlExe"));
            c.MysqlArgs = Expand(Str(d, "mysqlArgs"));
            // Console credentials are stored verbatim and never pass through Expand or Collapse.
            c.ConsoleUser = Str(d, "consoleUser");
            c.ConsolePassword = Str(d, "consolePassword");
            c.WebExe = Expand(Str(d, "webExe"));
            c.WebArgs = Expand(Str(d, "webArgs"));
            int wp;
            // Ports are saved as JSON numbers and read back through Str's ToString; zero, negative
            // or non-numeric values keep the defaults 443 and 8190.
            if (int.TryParse(Str(d, "webPort"), out wp) && wp > 0) c.WebPort = wp;
            c.BotExe = Expand(Str(d, "botExe"));
            c.BotArgs = Expand(Str(d, "botArgs"));
            int bp;
            if (int.TryParse(Str(d, "botPort"), out bp) && bp > 0) c.BotPort = bp;
            object rawRealms;
            var realms = d.TryGetValue("realms", out rawRealms) ? rawRealms as object[] : null;
            // The default realm list is replaced only when a non-empty array is stored; entries
            // that are not objects are skipped, so an array holding only such entries leaves no
            // realms at all.
            if (realms != null && realms.Length > 0)
            {
                c.Realms = new List<RealmServerConfig>();
                foreach (var o in realms)
                {
                    var r = o as Dictionary<string, object>;
                    if (r == null) continue;
                    int port;
                    bool enabled;
                    // Per realm: a blank name becomes "Realm" and an unparseable port becomes
                    // 8085. Enabled stays true unless the value parses as false; a stored JSON
                    // boolean comes back as "True" or "False", which bool.TryParse accepts.
                    c.Realms.Add(new RealmServerConfig
                    {
                        Name = Str(r, "name").Length > 0 ? Str(r, "name") : "Realm",
                        Config = Str(r, "config"),
                        Port = int.TryParse(Str(r, "port"), out port) ? port : 8085,
                        Enabled = !bool.TryParse(Str(r, "enabled"), out enabled) || enabled
                    });
                }
            }
            return c;
        }

        public static void Save(string serverName, LocalConfig c)
        {
            // The other servers' entries are read first and written back untouched; only this
            // server's object is replaced, and the whole file is rewritten.
            var all = ReadAll(true);
            // Portable paths are stored with {here} substituted for the launcher's directory
            // (Collapse) instead of the machine-specific prefix that produced them.
            all[serverName ?? ""] = new Dictionary<string, object>
            {
                { "binDir", Collapse(c.BinDir) }, { "mysqlExe", Collapse(c.MysqlExe) }, { "mysqlArgs", Collapse(c.MysqlArgs) },
                { "consoleUser", c.ConsoleUser ?? "" }, { "consolePassword", c.ConsolePassword ?? "" },
                { "webExe", Collapse(c.WebExe ?? "") }, { "webArgs", Collapse(c.WebArgs ?? "") }, { "webPort", c.WebPort },
                { "botExe", Collapse(c.BotExe ?? "") }, { "botArgs", Collapse(c.BotArgs ?? "") }, { "botPort", c.BotPort },
                { "realms", c.Realms.Select(r =>
                    (object)new Dictionary<string, object> { { "name", r.Name }, { "config", r.Config }, { "port", r.Port }, { "enabled", r.Enabled } }).ToArray() }
            };
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            // Serialised compactly, reformatted by PrettyJson, and written as UTF-8 without a
            // byte-order mark.
            File.WriteAllText(FilePath, PrettyJson(new JavaScriptSerializer().Serialize(all)), new UTF8Encoding(false));
        }

        static string Str(Dictionary<string, object> d, string k)
        {
            object o;
            // Missing keys and JSON null both become "", so callers can test Length without null
            // checks.
            return d.TryGetValue(k, out o) && o != null ? o.ToString() : "";
        }

        // Whitespace-only pretty printing: readable, string contents left untouched.
        static string PrettyJson(string json)
        {
            var sb = new StringBuilder();
            int depth = 0;
            bool inStr = false;
            for (int i = 0; i < json.Length; i++)
            {
                char ch = json[i];
                if (ch == '"')
                {
                    // A quote delimits a string only when an even number of backslashes precedes
                    // it. In the JSON text "a\\" the closing quote has two before it and ends the
                    // string; in "a\"" the single backslash makes it a literal character.
                    int slashes = 0;
                    while (slashes < i && json[i - 1 - slashes] == '\\') slashes++;
                    if (slashes % 2 == 0) inStr = !inStr;
                }
                if (inStr) { sb.Append(ch); continue; }
                switch (ch)
                {
                    // Each opening bracket starts a new line indented two more spaces; the
                    // matching close steps back before it is written, so for valid input depth
                    // returns to 0 at the end.
                    case '{': case '[': sb.Append(ch).Append('\n').Append(' ', ++depth * 2); break;
                    case '}': case ']': sb.Append('\n').Append(' ', --depth * 2).Append(ch); break;
                    case ',': sb.Append(ch).Append('\n').Append(' ', depth * 2); break;
                    case ':': sb.Append(": "); break;
                    default: sb.Append(ch); break;
                }
            }
            return sb.ToString() + "\n";
        }
    }
}
