/*
 * Keeps the launcher's choices between runs: the game folder, the last-picked server, the client
 * locale and two graphics toggles. Each is stored as one short text file in the per-user
 * application data folder that Dir returns. Every load reads and trims its file and turns any
 * failure, including a missing file, into a fixed default, so callers never see an exception.
 * Every save creates the folder first and swallows errors. Loads and saves are independent and can
 * be called in any order.
 */
using System.IO;

namespace ForeverLauncher
{
    // ---------------------------------------------------------------------
    // Settings — where the launcher remembers things between runs.
    //
    // Each value is kept in its own small plain text file.
    // ---------------------------------------------------------------------
    internal static class Settings
    {
        /// <summary>Directory for launcher settings.</summary>
        public static string Dir
        {
            get
            {
                // Recomputed on every access; only the Save methods create this folder, so it may
                // not exist yet when a Load runs.
                return Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData), "ForeverLauncher");
            }
        }

        static string GameDirFile { get { return Path.Combine(Dir, "gamedir.txt"); } }
        static string ServerFile { get { return Path.Combine(Dir, "server.txt"); } }

        /// <summary>The last-picked server name, or null if none has been picked yet.</summary>
        public static string LoadServer()
        {
            // A missing file throws and lands in the catch, which is what yields null; a saved
            // empty name comes back as "" rather than null.
            try { return File.ReadAllText(ServerFile).Trim(); } catch { return null; }
        }

        public static void SaveServer(string name)
        {
            try
            {
                Directory.CreateDirectory(Dir);
                File.WriteAllText(ServerFile, name ?? "");
            }
            catch { /* remembering is best-effort */ }
        }

        /// <summary>The saved game folder, or null if none is saved yet (or it no longer exists).</summary>
        public static string LoadGameDir()
        {
            try
            {
                string dir = File.ReadAllText(GameDirFile).Trim();
                // A saved folder is returned only while WowB.exe is still inside it, so a moved or
                // deleted install reads as null and the caller has to locate the game again.
                return File.Exists(Path.Combine(dir, "WowB.exe")) ? dir : null;
            }
            catch { return null; }
        }

        public static void SaveGameDir(string dir)
        {
            try
            {
                // GameDirFile's parent is Dir, so this creates the same folder as the other savers.
                Directory.CreateDirectory(Path.GetDirectoryName(GameDirFile));
                File.WriteAllText(GameDirFile, dir);
            }
            catch { /* remembering is best-effort */ }
        }

        static string GameLangFile { get { return Path.Combine(Dir, "gamelang.txt"); } }

        /// <summary>The chosen game client locale code ("enUS", "esES", ...), or "" if never
        /// set.</summary>
        public static string LoadGameLang()
        {
            try { return File.ReadAllText(GameLangFile).Trim(); }
            catch { return ""; }
        }

        public static void SaveGameLang(string code)
        {
            try
            {
                Directory.CreateDirectory(Dir);
                File.WriteAllText(GameLangFile, code ?? "");
            }
            catch { /* remembering is best-effort */ }
        }

        // --- Graphics toggles, each in its own plain file like gamelang.txt. ---
        static string NoFogFile { get { return Path.Combine(Dir, "nofog.txt"); } }

        /// <summary>Remove Fog: true when the saved value is "1". Default OFF.</summary>
        public static bool LoadRemoveFog()
        {
            // Only an exact "1" after trimming counts as on; "0", "true", other text or a missing
            // file all read as off.
            try { return File.ReadAllText(NoFogFile).Trim() == "1"; }
            catch { return false; }
        }

        public static void SaveRemoveFog(bool on)
        {
            try
            {
                Directory.CreateDirectory(Dir);
                File.WriteAllText(NoFogFile, on ? "1" : "0");
            }
            catch { /* remembering is best-effort */ }
        }

        static string SoftwareRenderFile { get { return Path.Combine(Dir, "softwarerender.txt"); } }

        /// <summary>Software rendering: true when the saved value is "1". Default OFF.</summary>
        public static bool LoadSoftwareRendering()
        {
            try { return File.ReadAllText(SoftwareRenderFile).Trim() == "1"; }
            catch { return false; }
        }

        public static void SaveSoftwareRendering(bool on)
        {
            try
            {
                Directory.CreateDirectory(Dir);
                File.WriteAllText(SoftwareRenderFile, on ? "1" : "0");
            }
            catch { /* remembering is best-effort */ }
        }
    }
}
