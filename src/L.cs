/*
 * The launcher's texts. Load reads the strings table embedded in the exe, one key=value a line, and
 * Get returns a text by key with its {0}-style arguments filled in.
 */
using System.Collections.Generic;
using System.IO;

namespace ForeverLauncher
{
    internal static class L
    {
        static readonly Dictionary<string, string> table = new Dictionary<string, string>();

        public static void Load()
        {
            using (Stream s = typeof(L).Assembly.GetManifestResourceStream("ForeverLauncher.strings.txt"))
            using (var reader = new StreamReader(s))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    int eq = line.IndexOf('=');
                    if (eq > 0) table[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
                }
            }
        }

        /// <summary>An unknown key comes back as itself, so a missing text shows its key.</summary>
        public static string Get(string key, params object[] args)
        {
            string text;
            if (!table.TryGetValue(key, out text)) return key;
            return args.Length > 0 ? string.Format(text, args) : text;
        }
    }
}
