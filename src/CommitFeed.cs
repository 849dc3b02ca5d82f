/*
 * Fetches the latest commits of one branch from the public GitHub REST API and turns each into a
 * CommitInfo for display. GetAsync is the only entry point. It serves the cached list for thirty
 * minutes; otherwise it starts one FetchAsync, whose task every caller shares until it ends.
 * FetchAsync parses the JSON loosely, skips entries without a commit object, and stores the result
 * and fetch time in static fields. On any error it hands back the previous list, which is null if
 * no fetch has ever succeeded. Split derives each title and paragraph from the raw message.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace ForeverLauncher
{
    /// <summary>
    /// One entry of the News tab's "Updates" section: a recent commit to the forever
    /// branch, fetched from the public GitHub API (with a short in-memory cache so flipping
    /// between tabs doesn't re-hit the network). The first line of the message is the title,
    /// up to four further non-blank lines are the paragraph below it.
    /// </summary>
    public sealed class CommitInfo
    {
        /// <summary>
        /// Left at DateTime.MinValue when the committer date is missing or unparseable.
        /// </summary>
        public DateTime Date;   // local time
        public string Title;    // first line of the commit message
        public string Text;     // up to four following lines, joined by newline
        public string Url;      // html_url -- opened in the browser when clicked
    }

    public static class CommitFeed
    {
        public const string Repo = "lorrozo/TrinityCore";
        public const string Branch = "forever";
        /// <summary>Root of the web API that CommitFeed and Updater ask; tests point it at a loopback server.</summary>
        internal static string ApiRoot = "https://api.github.com";
        const int Count = 10;
        static readonly TimeSpan CacheTime = TimeSpan.FromMinutes(30);

        static List<CommitInfo> cached;
        static DateTime fetched = DateTime.MinValue;
        static Task<List<CommitInfo>> pending; // a fetch in progress is shared by every caller

        public static string BranchUrl { get { return "https://github.com/" + Repo + "/commits/" + Branch; } }

        public static Task<List<CommitInfo>> GetAsync()
        {
            // fetched is set to UtcNow at the moment of success, so with the 30-minute CacheTime a
            // list fetched at 10:00 UTC is reused until 10:30 and fetched again after that.
            if (cached != null && DateTime.UtcNow - fetched < CacheTime) return Task.FromResult(cached);
            // Concurrent callers reuse the running task, so only one request is ever in flight;
            // the finally block in FetchAsync clears it, so the next cache miss starts a new
            // fetch. A fetch that fails fast can end before its task is stored here, so a
            // finished task counts as none.
            if (pending == null || pending.IsCompleted) pending = FetchAsync();
            return pending;
        }

        static async Task<List<CommitInfo>> FetchAsync()
        {
            try
            {
                // per_page limits the response to Count (10) commits.
                string url = ApiRoot + "/repos/" + Repo + "/commits?sha=" + Branch + "&per_page=" + Count;
                string json;
                using (var wc = new WebClient())
                {
                    wc.Encoding = Encoding.UTF8;
                    // A User-Agent header is sent because the GitHub API requires one on every
                    // request.
                    wc.Headers[HttpRequestHeader.UserAgent] = "ForeverLauncher/" + App.Version;
                    wc.Headers[HttpRequestHeader.Accept] = "application/vnd.github+json";
                    json = await wc.DownloadStringTaskAsync(url);
                }

                var infos = new List<CommitInfo>();
                // Raises the deserializer's default length limit so that a large response does not
                // throw.
                var ser = new JavaScriptSerializer { MaxJsonLength = 8 * 1024 * 1024 };
                // A top-level JSON array comes back as object[]; anything else, such as an error
                // object, leaves the list empty, and that empty list is still cached.
                var doc = ser.DeserializeObject(json) as object[];
                if (doc != null)
                    foreach (var o in doc)
                    {
                        var d = o as Dictionary<string, object>;
                        var commitObj = d != null && d.ContainsKey("commit") ? d["commit"] as Dictionary<string, object> : null;
                        if (commitObj == null) continue;
                        var committer = commitObj.ContainsKey("committer") ? commitObj["committer"] as Dictionary<string, object> : null;
                        string message = commitObj.ContainsKey("message") ? (commitObj["message"] as string ?? "") : "";

                        var info = new CommitInfo { Url = d.ContainsKey("html_url") ? d["html_url"] as string : null };
                        DateTime when; // committer.date is already UTC ("Z" suffix) -- convert to local for display
                        // The two styles make the parsed value a UTC DateTime, so ToLocalTime
                        // shifts it into the machine's time zone.
                        if (committer != null && committer.ContainsKey("date") && DateTime.TryParse(committer["date"] as string, null, System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal, out when))
                            info.Date = when.ToLocalTime();

                        Split(message, out info.Title, out info.Text);
                        infos.Add(info);
                    }

                cached = infos;
                fetched = DateTime.UtcNow;
                return infos;
            }
            catch
            {
                // best-effort -- the caller shows an empty Updates box rather than an error
                return cached; // last-good fetch if there was one, null otherwise
            }
            finally
            {
                // Runs on success and on failure alike; without it GetAsync would keep returning
                // the finished task, including its stale or null result.
                pending = null;
            }
        }

        /// <summary>Title = first line; text = the next up-to-four non-empty lines (blank lines ignored), cut at 320 characters.</summary>
        static void Split(string message, out string title, out string text)
        {
            // CRLF becomes LF before splitting; an empty message gives a single empty line, so the
            // title and the text are both empty.
            var lines = message.Replace("\r", "").Split('\n');
            title = lines[0].Trim();

            var joined = new StringBuilder();
            for (int taken = 0, i = 1; i < lines.Length && taken < 4; i++)
            {
                string line = lines[i].Trim();
                if (line.Length == 0) continue;
                if (joined.Length > 0) joined.Append('\n');
                joined.Append(line);
                taken++;
            }
            // Example: 400 characters of text become the first 317 plus "...", exactly 320 in all;
            // text of 320 characters or fewer is kept whole.
            text = joined.Length > 320 ? joined.ToString(0, 317) + "..." : joined.ToString();
        }
    }
}
