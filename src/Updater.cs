/*
 * Keeps the launcher current from the latest GitHub release. Latest reads the release JSON into a
 * LauncherRelease, and IsNewer compares its version with the running one. Download fetches the
 * signature and the exe, and writes the exe beside the running one with a .new suffix only after
 * Verify accepts it. InstallAndRestart renames the running exe to .old, moves the .new file into
 * its place and starts it. The restarted process then calls Cleanup to remove both leftovers,
 * since all three paths derive from ExePath.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using System.Net;

namespace ForeverLauncher
{
    // ── launcher updater (GitHub releases) ─────────────────────────
    public sealed class LauncherRelease { public string Version, ExeUrl, SigUrl, PageUrl; }

    // Check GitHub for a newer launcher, verify its signature against the public key
    // baked in below, swap the running exe in place and relaunch. Only releases signed
    // with the matching private key are accepted.
    public static class Updater
    {
        public const string Repo = "lorrozo/foreverlauncher-releases";
        public const string ExeAsset = "ForeverLauncher.exe";
        public const string SigAsset = "ForeverLauncher.exe.sig";
        /// <summary>
        /// InstallAndRestart puts this before the version on the new process's command line.
        /// </summary>
        public const string UpdatedArg = "--updated";
        // RSA public key. The matching private key signs each launcher release.
        const string PublicKey = "<RSAKeyValue><Modulus>6c444QSfzHlAX2gIlWxz3eRk0yG6m/ckt9+uN9CCZSFf68GJK/cKjusuOfovXcYN7lsnlK8gLpUtlMEtBpx6/x2CQQ9NUr1ATvz2vSuA1xVDVJAxPb+VY4PSimU6sKJiDv2YM2OLHURX0EnH2fDv5sVy1WE4Xp/2nNmjZRZHyLXd4ztQZnV/qjhyb9feK6NZsG7B2n+xHt+PDUGDuCxhJmmw0/8veT+1OmzlolUpUhTCMaermv7m5PXaHrd6SDTwMlm6BirHA3AbaN6Nm24lGtMTQlmApb/6LSgum8rLOXit02omFRzJugfiiBeOjoyyxjK8lQZoc1PI+xuUbltXOfO973j3ySX2R69R0PmjHyoW0DINzdnWJQU9hmzNxTAdiNR2YKbUDdr6ksOoYTZ6sjESQU42qD2MQvlpuwoegHCXkxTc9cnQ+tTfYsWNsczQ6tw+3iOnx5upQ76N/kgCX1gdE6C5xsDVorkRyUwIGoV2piHpOX3mqglqT2BCUfKh</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";

        /// <summary>
        /// Full path of the assembly holding this code, the launcher exe. For Launcher.exe, NewPath
        /// is Launcher.exe.new and OldPath is Launcher.exe.old.
        /// </summary>
        public static string ExePath { get { return Path.GetFullPath(System.Reflection.Assembly.GetExecutingAssembly().Location); } }
        static string NewPath { get { return ExePath + ".new"; } }
        static string OldPath { get { return ExePath + ".old"; } }

        /// <summary>
        /// Auto-update is off only when autoupdate.txt in Settings.Dir trims to exactly 0. A
        /// missing or unreadable file counts as on.
        /// </summary>
        public static bool AutoUpdate { get { try { return File.ReadAllText(Path.Combine(Settings.Dir, "autoupdate.txt")).Trim() != "0"; } catch { return true; } } }

        // GitHub requires a User-Agent.
        static WebClient Client()
        {
            var wc = new WebClient();
            wc.Headers[HttpRequestHeader.UserAgent] = "ForeverLauncher/" + App.Version;
            return wc;
        }

        /// <summary>
        /// Returns null on any network, parse or missing-key failure, so callers treat null as no
        /// usable release.
        /// </summary>
        public static LauncherRelease Latest()
        {
            try
            {
                string json;
                using (var wc = Client())
                {
                    wc.Headers[HttpRequestHeader.Accept] = "application/vnd.github+json";
                    json = wc.DownloadString(CommitFeed.ApiRoot + "/repos/" + Repo + "/releases/latest");
                }
                // The serializer turns JSON objects into Dictionary<string, object> and arrays
                // into ArrayList, which is why assets is read as an ArrayList of dictionaries.
                var rel = new System.Web.Script.Serialization.JavaScriptSerializer().Deserialize<Dictionary<string, object>>(json);
                var r = new LauncherRelease();
                // A tag such as v1.4.2 becomes 1.4.2. A non-string tag gives an empty version, and
                // a missing tag key throws into the catch below.
                r.Version = (rel["tag_name"] as string ?? "").TrimStart('v', 'V');
                r.PageUrl = rel.ContainsKey("html_url") ? rel["html_url"] as string : null;
                var assets = rel.ContainsKey("assets") ? rel["assets"] as System.Collections.ArrayList : null;
                if (assets != null)
                    foreach (Dictionary<string, object> a in assets)
                    {
                        // Names must match exactly and other assets are ignored. If a name appears
                        // twice, the later URL wins.
                        string name = a["name"] as string, url = a["browser_download_url"] as string;
                        if (name == ExeAsset) r.ExeUrl = url;
                        else if (name == SigAsset) r.SigUrl = url;
                    }
                // A release counts only when it carries both the exe and its signature.
                return r.ExeUrl != null && r.SigUrl != null ? r : null;
            }
            catch { return null; }
        }

        /// <summary>
        /// A null release is never newer, and the version comparison itself is left to
        /// StatusClient.IsNewer.
        /// </summary>
        public static bool IsNewer(LauncherRelease r) { return r != null && StatusClient.IsNewer(r.Version, App.Version); }

        /// <summary>
        /// Checks a PKCS#1 v1.5 RSA signature over the SHA-256 hash of all the bytes against the
        /// embedded public key. Any exception, such as a wrong-length signature, yields false.
        /// </summary>
        public static bool Verify(byte[] data, byte[] signature)
        {
            try
            {
                using (var rsa = new System.Security.Cryptography.RSACryptoServiceProvider())
                {
                    rsa.FromXmlString(PublicKey);
                    return rsa.VerifyData(data, signature, System.Security.Cryptography.HashAlgorithmName.SHA256,
                        System.Security.Cryptography.RSASignaturePadding.Pkcs1);
                }
            }
            catch { return false; }
        }

        // Download + verify the new exe (to NewPath). Reports 0-100 progress.
        public static async Task Download(LauncherRelease r, Action<int> progress)
        {
            byte[] sig, data;
            // Download exceptions are not caught here and reach the caller.
            using (var wc = Client()) sig = await wc.DownloadDataTaskAsync(r.SigUrl);
            using (var wc = Client())
            {
                // Progress covers only the exe download, not the signature.
                wc.DownloadProgressChanged += delegate(object s, DownloadProgressChangedEventArgs e) { progress(e.ProgressPercentage); };
                data = await wc.DownloadDataTaskAsync(r.ExeUrl);
            }
            // The file is written only after the check, so rejected bytes never reach disk.
            if (!Verify(data, sig)) throw new InvalidDataException("signature check failed");
            File.WriteAllBytes(NewPath, data);
        }

        // Swap the running exe and launch the new one. The caller should then exit.
        public static void InstallAndRestart(string version)
        {
            string cur = ExePath;
            // File.Move fails when the destination exists, so a previous .old is removed first. If
            // it is still locked, the failure is ignored here and the Move below throws instead.
            try { if (File.Exists(OldPath)) File.Delete(OldPath); } catch { }
            File.Move(cur, OldPath);                       // can rename a running exe
            // If the new file can't take the exe's place, the original is moved back before
            // rethrowing, so the launcher path still holds a runnable exe.
            try { File.Move(NewPath, cur); }
            catch { File.Move(OldPath, cur); throw; }      // roll back on failure
            // The command line is, for example, --updated 1.4.2. With shell execution off the exe
            // is started directly, in its own folder.
            var psi = new ProcessStartInfo(cur, UpdatedArg + " " + version)
            {
                UseShellExecute = false,
                WorkingDirectory = Path.GetDirectoryName(cur)
            };
            // Only starts the process without waiting; this one keeps running until the caller
            // exits.
            Process.Start(psi);
        }

        // Retry deleting the <exe>.old rename-trick backup once the late-exiting old
        // instance has released it. It was renamed aside while that instance was still
        // running (a running exe can be renamed but not deleted), so it lingers until
        // it exits; this waits it out. Best-effort, never fails startup.
        public static void Cleanup()
        {
            // Runs on the thread pool, so the caller returns at once.
            Task.Run(async delegate
            {
                // Twenty tries 500 ms apart give the old instance about ten seconds to exit; after
                // that the files stay until the next call.
                for (int i = 0; i < 20; i++)
                {
                    try
                    {
                        if (File.Exists(OldPath)) File.Delete(OldPath);
                        if (File.Exists(NewPath)) File.Delete(NewPath);
                        return;
                    }
                    catch { }
                    await Task.Delay(500);
                }
            });
        }

        // The running folder must be writable to swap the exe (it isn't for an admin-
        // only install like C:\Program Files under a standard user). Probe once.
        public static bool CanWriteHere()
        {
            // Writes and then deletes an empty probe file. Any exception, such as access denied,
            // means false.
            try { string probe = Path.Combine(Path.GetDirectoryName(ExePath), ".update-probe"); File.WriteAllText(probe, ""); File.Delete(probe); return true; }
            catch { return false; }
        }
    }
}
