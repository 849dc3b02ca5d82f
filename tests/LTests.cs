/*
 * Checks that L.Get fills arguments into the loaded text for a key and falls back to the key
 * itself.
 */
using Xunit;

namespace ForeverLauncher.Tests
{
    public class LTests
    {
        [Fact]
        public void FillsArgumentsAndFallsBackToTheKey()
        {
            // Get needs the texts loaded first.
            L.Load();
            Assert.Equal("Starting bnetserver...", L.Get("local.starting", "bnetserver"));
            Assert.Equal("no.such.key", L.Get("no.such.key", 1));
        }
    }
}
