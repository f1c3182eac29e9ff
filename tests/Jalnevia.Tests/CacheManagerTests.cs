/*
 * Tests the session cache in four ways: expiry, growth and reuse of freed slots, survival across a
 * tick-count wrap, and reads of one key while other keys change. The first three use CacheManager
 * directly. The last one goes through SessionServer, after it replaces the static
 * Program.CacheManagers with HASH_POOL_SIZE fresh caches, so it changes shared state that any
 * other test reading Program.CacheManagers would see.
 */
using System;
using System.Linq;
using System.Threading;
using Jalnevia.SessionServer;
using Xunit;

namespace Jalnevia.Tests
{
    public class CacheManagerTests
    {
        [Fact]
        public void CleanExpiredRemovesExpiredSessionsWithTheirData()
        {
            // The argument is treated as seconds in these tests. With 1, the 1200 ms sleep lets
            // session 1 and session 2's first token expire, and session 2 then gets a new token.
            var cache = new CacheManager(1);
            cache.Set(1, "old");
            cache.GetData(1, "old", true)["k"] = new byte[] { 1 };
            cache.Set(2, "old");
            Thread.Sleep(1200);
            cache.Set(2, "new");

            // Two entries are expected to be removed. One live session remains, holding only the
            // token set after the sleep, and session 1's data goes with it.
            Assert.Equal(2, cache.CleanExpired());
            Assert.Equal(1, cache.Count);
            Assert.Null(cache.GetData(1, "old", false));
            Assert.Null(cache.GetTokens(1));
            Assert.Equal(new[] { "new" }, cache.GetTokens(2));
            Assert.True(cache.Refresh(2, "new"));
            Assert.Equal(0, cache.CleanExpired());
        }

        [Fact]
        public void GrowsPastItsFirstCapacityAndReusesFreedSlots()
        {
            var cache = new CacheManager(60);
            // 10001 sessions push the cache past the capacity it starts with, and every one must
            // still refresh afterwards.
            for (int i = 1; i <= 10001; i++) cache.Set(i, "t");
            Assert.Equal(10001, cache.Count);
            Assert.True(Enumerable.Range(1, 10001).All(i => cache.Refresh(i, "t")));

            Assert.True(cache.Remove(5, "t"));
            Assert.False(cache.Refresh(5, "t"));
            // Set returns 2 when it adds session 20000 and 1 when the same session and token are
            // set again. Count stays 10001 because removing session 5 freed one place and 20000
            // takes it.
            Assert.Equal(2, cache.Set(20000, "t"));
            Assert.Equal(1, cache.Set(20000, "t"));
            Assert.True(cache.Refresh(20000, "t"));
            Assert.Equal(10001, cache.Count);
        }

        [Fact]
        public void ASessionStaysAliveWhenTheTickCountWrapsBeforeItExpires()
        {
            // This Expires carries the expiry past uint's end from now on, as any Expires does
            // once the machine has run about 49.7 days.
            uint now = (uint)Environment.TickCount;
            // For example, if now is 4,000,000,000, then (4,294,967,295 − 4,000,000,000) / 1000 +
            // 5 = 294,972 seconds. That puts the expiry about 4.7 s past the counter's wrap.
            var cache = new CacheManager((uint.MaxValue - now) / 1000 + 5);
            cache.Set(1, "t");
            Assert.True(cache.Refresh(1, "t"));
            Assert.Equal(0, cache.CleanExpired());
        }

        [Fact]
        public void GetDataFindsItsKeyWhileOtherKeysOfTheSessionAreSetAndRemoved()
        {
            Program.CacheManagers = Enumerable.Range(0, Program.HASH_POOL_SIZE).Select(i => new CacheManager(60)).ToArray();
            var server = new Jalnevia.SessionServer.SessionServer();
            server.AddSession(1, "t");
            server.SetData(1, "t", "keep", new byte[] { 1 });
            // The writer stops when done turns true after the two-second read loop, and Join waits
            // for it before the assert.
            bool done = false;
            var writer = new Thread(() =>
            {
                for (int n = 0; !done; n++)
                {
                    // Six other keys of the same session are set and removed over and over, while
                    // "keep" is never touched after its first SetData.
                    server.SetData(1, "t", "k" + n % 6, new byte[0]);
                    server.RemoveData(1, "t", "k" + n % 6);
                }
            });
            writer.Start();
            int misses = 0;
            for (var until = DateTime.UtcNow.AddSeconds(2); DateTime.UtcNow < until; )
                if (server.GetData(1, "t", "keep") == null) misses++;
            done = true;
            writer.Join();
            Assert.Equal(0, misses);
        }
    }
}
