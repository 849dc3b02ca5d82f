/*
 * Compares dotted version numbers for the self-update.
 */
using System;

namespace ForeverLauncher
{
    internal static class StatusClient
    {
        /// <summary>True when candidate is a higher dotted version than current, compared number by
        /// number ("2.3.10" is newer than "2.3.9"); a missing part counts as 0.</summary>
        public static bool IsNewer(string candidate, string current)
        {
            int[] a = Parse(candidate), b = Parse(current);
            // An empty or unparseable version is never newer.
            if (a == null || b == null) return false;
            for (int i = 0; i < Math.Max(a.Length, b.Length); i++)
            {
                int x = i < a.Length ? a[i] : 0, y = i < b.Length ? b[i] : 0;
                if (x != y) return x > y;
            }
            return false;
        }

        static int[] Parse(string version)
        {
            string[] parts = (version ?? "").Trim().Split('.');
            var numbers = new int[parts.Length];
            for (int i = 0; i < parts.Length; i++)
                if (!int.TryParse(parts[i], out numbers[i]) || numbers[i] < 0) return null;
            return numbers;
        }
    }
}
