/*
 * Searches a fixed set of likely places for a game folder that holds WowB.exe, and returns the
 * first match as a full path, or null. Candidate folders are collected in priority order: beside
 * the launcher, then from two install-path registry keys, then a list of common folder shapes on
 * every ready fixed drive. Only after collection are they checked, in that order, so earlier
 * sources win. Every probe swallows its own errors, so a bad registry value, an unreadable drive
 * or a malformed path just skips that candidate.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Microsoft.Win32;

namespace ForeverLauncher
{
    internal static class GameLocator
    {
        /// <summary>Looks for the _classic_beta_ folder automatically. Returns null if it can't.</summary>
        public static string Find()
        {
            var candidates = new List<string>();

            string launcherDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            candidates.Add(launcherDir);                                   // the folder beside the .exe
            candidates.Add(Path.Combine(launcherDir, "_classic_beta_"));   // the _classic_beta_ folder itself
            // GetDirectoryName returns null for a drive root, so in that case launcherDir itself
            // stands in as the parent.
            candidates.Add(Path.Combine(Path.GetDirectoryName(launcherDir) ?? launcherDir, "_classic_beta_")); // a _classic_beta_ folder next to this one

            // The registry knows where other Blizzard games are installed; a
            // _classic_beta_ folder often lives one folder above the install dir.
            string[] regKeys = { @"SOFTWARE\WOW6432Node\Blizzard Entertainment\World of Warcraft",
                                 @"SOFTWARE\Blizzard Entertainment\World of Warcraft" };
            foreach (string key in regKeys)
            {
                try
                {
                    // Only the local-machine hive is opened; a missing key gives null and is
                    // skipped without an exception.
                    using (RegistryKey k = Registry.LocalMachine.OpenSubKey(key))
                    {
                        if (k == null) continue;
                        foreach (string valueName in new[] { "InstallPath", "GamePath" })
                        {
                            string path = k.GetValue(valueName) as string;
                            if (string.IsNullOrEmpty(path)) continue;
                            if (File.Exists(path)) path = Path.GetDirectoryName(path);  // a GamePath may point at a file
                            // Trailing backslashes are removed so GetDirectoryName yields the real
                            // parent; for "C:\Games\X\" it would otherwise return "C:\Games\X"
                            // itself.
                            path = path.TrimEnd('\\');
                            string parent = Path.GetDirectoryName(path);
                            if (parent != null) candidates.Add(Path.Combine(parent, "_classic_beta_"));
                            candidates.Add(Path.Combine(path, "_classic_beta_"));
                        }
                    }
                }
                catch { /* registry probing is best-effort */ }
            }

            // Common spots across every fixed drive: the same handful of folder shapes
            // is probed on every ready fixed drive.
            foreach (var drive in DriveInfo.GetDrives().Where(d => { try { return d.DriveType == DriveType.Fixed && d.IsReady; } catch { return false; } }))
            {
                string driveRoot = drive.RootDirectory.FullName;
                foreach (string rel in new[] { "World of Warcraft", "Program Files (x86)\\World of Warcraft",
                                               "Program Files\\World of Warcraft", "Games\\World of Warcraft",
                                               "Juegos\\World of Warcraft", "Battle.net\\World of Warcraft",
                                               "Blizzard\\World of Warcraft", "Program Files (x86)\\Battle.net\\World of Warcraft" })
                {
                    // For drive D:\ each relative shape becomes a path like
                    // "D:\<rel>\_classic_beta_", eight candidates per drive.
                    candidates.Add(Path.Combine(driveRoot, rel, "_classic_beta_"));
                }
            }

            foreach (string c in candidates)
            {
                // GetFullPath normalises the returned folder; a path with illegal characters
                // throws inside Combine or Exists, and that candidate is skipped.
                try { if (File.Exists(Path.Combine(c, "WowB.exe"))) return Path.GetFullPath(c); }
                catch { /* skip odd paths */ }
            }
            return null;
        }
    }
}
