/*
 * Tests the commit feed against a local web server. GetAsync returns null while the server fails
 * and does not cache that failure. Once the server answers, it parses the commits and skips
 * entries without a commit object. It cleans up the message text and fills in a missing date.
 * Later calls reuse the cached list without a new request.
 */
using System;
using Xunit;

namespace ForeverLauncher.Tests
{
    public class CommitFeedTests
    {
        const string Json = @"[
          {""html_url"": ""https://example.test/c1"", ""commit"": {
            ""message"": ""Fix the login\r\n\r\none\ntwo\n\nthree\nfour\nfive"",
            ""committer"": {""date"": ""2026-01-02T03:04:05Z""}}},
          {""html_url"": ""https://example.test/nocommit""},
          {""commit"": {""message"": ""Long\n" + "__LONG__" + @"""}}
        ]";

        [Fact]
        public void FailsToNullThenParsesThenServesTheCache()
        {
            // A null reply makes the Loopback server answer 500, so the feed starts out failing.
            string reply = null;
            // Only the commits path for CommitFeed.Repo and CommitFeed.Branch gets the reply; any
            // other path fails.
            using (var server = new Loopback(path => path.StartsWith("/repos/" + CommitFeed.Repo + "/commits?sha=" + CommitFeed.Branch) ? reply : null))
            {
                CommitFeed.ApiRoot = server.Root;
                // A failure that ends before GetAsync stores its task must not stick.
                for (int i = 0; i < 50; i++) Assert.Null(CommitFeed.GetAsync().Result);

                // The third entry's message is "Long" plus 400 x's on its second line, which tests
                // truncation.
                reply = Json.Replace("__LONG__", new string('x', 400));
                var list = CommitFeed.GetAsync().Result;
                // Three entries go in but two come out, because the entry without a "commit"
                // object is dropped.
                Assert.Equal(2, list.Count);
                Assert.Equal("Fix the login", list[0].Title);
                // Blank lines are removed and only the first four body lines are kept, so "five"
                // is lost.
                Assert.Equal("one\ntwo\nthree\nfour", list[0].Text);
                Assert.Equal("https://example.test/c1", list[0].Url);
                // The UTC committer date is converted to local time.
                Assert.Equal(new DateTime(2026, 1, 2, 3, 4, 5, DateTimeKind.Utc).ToLocalTime(), list[0].Date);
                // An entry with no committer date gets DateTime.MinValue.
                Assert.Equal(DateTime.MinValue, list[1].Date);
                // The 400 x's are cut to 317 characters plus "...", which is 320 characters in
                // all.
                Assert.Equal(new string('x', 317) + "...", list[1].Text);

                int asked = server.Requests;
                // The same list instance comes back, and the request count does not change.
                Assert.Same(list, CommitFeed.GetAsync().Result);
                Assert.Equal(asked, server.Requests);
            }
        }
    }
}
