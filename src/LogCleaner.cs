/*
 * Clears the log files of the local server programs for the page's "Clear logs" button.
 */
using System.IO;

namespace ForeverLauncher
{
    internal static class LogCleaner
    {
        /// <summary>Deletes the *.log files in the program folder and returns the line the page shows.
        /// A file that a running program holds open can't be deleted and is kept.</summary>
        public static string Run(LocalServer local)
        {
            int deleted = 0, kept = 0;
            long freed = 0;
            foreach (string file in Directory.GetFiles(local.Config.BinDir, "*.log"))
            {
                long size = new FileInfo(file).Length;
                try
                {
                    File.Delete(file);
                    deleted++;
                    freed += size;
                }
                catch (IOException) { kept++; }
                catch (System.UnauthorizedAccessException) { kept++; }
            }
            return L.Get("local.logscleared", deleted, freed / (1024.0 * 1024.0), kept);
        }
    }
}
