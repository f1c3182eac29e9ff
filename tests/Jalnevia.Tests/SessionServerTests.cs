/*
 * Tests the session-server client against live server processes. SessionServerFixture starts one
 * server on ports 19900 and 19901, which every test in SessionServerTests shares through the
 * default client instance. Tests that need another setting start a further server and reach it
 * with a ConfiguredClient, whose configuration name picks its settings. Each test uses its own
 * session ids, so data left on the shared server by one test does not disturb another.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using Xunit;

namespace Jalnevia.Tests
{
    /// <summary>A caller's own client over another configuration name, as a program may have.</summary>
    class ConfiguredClient : SessionServerClientBase
    {
        /// <summary>
        /// Exposes the base constructor, so a test can choose a configuration name.
        /// </summary>
        public ConfiguredClient(string configName) : base(configName) { }
    }

    public sealed class SessionServerFixture : IDisposable
    {
        /// <summary>
        /// xUnit creates the fixture once for the class, so this server lives until the last test
        /// of the class is done.
        /// </summary>
        public readonly ServerProcess Server = Start("19900", "19901", "60", "false");

        /// <summary>
        /// Every argument is a string because it goes straight into appSettings; Start fails the
        /// test if "started" does not appear within 20 seconds.
        /// </summary>
        public static ServerProcess Start(string port, string httpPort, string expires, string singleMode)
        {
            var server = new ServerProcess("Jalnevia.SessionServer.exe", new Dictionary<string, string>
            {
                ["Port"] = port, ["HttpPort"] = httpPort, ["Expires"] = expires, ["SingleMode"] = singleMode,
            });
            Assert.True(server.WaitFor("started"), server.Output);
            return server;
        }

        public void Dispose() => Server.Dispose();
    }

    public class SessionServerTests : IClassFixture<SessionServerFixture>
    {
        readonly SessionServerFixture fixture;
        /// <summary>
        /// One client instance is shared by every test in the class and points at the fixture's
        /// server.
        /// </summary>
        readonly SessionServerClient client = SessionServerClient.Instance;

        public SessionServerTests(SessionServerFixture fixture)
        {
            this.fixture = fixture;
        }

        [Fact]
        public void SessionsAreAddedRefreshedRemovedAndKilled()
        {
            Assert.True(client.AddSession(101, "a"));
            Assert.True(client.AddSession(101, "b"));
            // Adding a token that already exists still returns true without a second copy, so
            // adding a, b and a leaves a and b.
            Assert.True(client.AddSession(101, "a"));
            Assert.Equal(new[] { "a", "b" }, client.GetTokens(101));
            Assert.True(client.Refresh(101, "a"));
            // Refresh returns false for a token the id does not have.
            Assert.False(client.Refresh(101, "c"));

            Assert.True(client.RemoveSession(101, "a"));
            Assert.False(client.RemoveSession(101, "a"));
            Assert.Equal(new[] { "b" }, client.GetTokens(101));

            client.AddSession(101, "c");
            // Kill returns how many tokens it removed: b and c give 2. After that, GetTokens gives
            // null rather than an empty list, and a second Kill gives 0.
            Assert.Equal(2, client.Kill(101));
            Assert.Null(client.GetTokens(101));
            Assert.Equal(0, client.Kill(101));
        }

        [Fact]
        public void DataIsAddedWithoutOverwriteSetReadAndRemoved()
        {
            client.AddSession(102, "t");
            Assert.True(client.AddData(102, "t", "k", new byte[] { 1 }));
            // AddData never overwrites, so the second add returns false and the value stays { 1 };
            // SetData does overwrite.
            Assert.False(client.AddData(102, "t", "k", new byte[] { 2 }));
            Assert.Equal(new byte[] { 1 }, client.GetData(102, "t", "k"));
            Assert.True(client.SetData(102, "t", "k", new byte[] { 3 }));
            Assert.Equal(new byte[] { 3 }, client.GetData(102, "t", "k"));
            Assert.True(client.RemoveData(102, "t", "k"));
            Assert.False(client.RemoveData(102, "t", "k"));
            Assert.Null(client.GetData(102, "t", "k"));

            // For a token that does not exist, AddData returns false and GetData returns null.
            Assert.False(client.AddData(102, "no such token", "k", new byte[] { 1 }));
            Assert.Null(client.GetData(102, "no such token", "k"));
        }

        [Fact]
        public void ObjectsGoThroughTheSerializer()
        {
            client.AddSession(103, "t");
            Assert.True(client.AddObject(103, "t", "list", new List<string> { "x", "y" }));
            // The list is stored as bytes and read back as the requested type, giving an equal
            // list.
            Assert.Equal(new List<string> { "x", "y" }, client.GetObject(typeof(List<string>), 103, "t", "list"));
            Assert.True(client.SetObject(103, "t", "n", 42));
            Assert.Equal(42, client.GetObject(typeof(int), 103, "t", "n"));
            // A missing key gives the type's default: 0 for int, null for string.
            Assert.Equal(0, client.GetObject(typeof(int), 103, "t", "missing"));
            Assert.Null(client.GetObject(typeof(string), 103, "t", "missing"));
        }

        [Fact]
        public void ZeroIdAndNullKeyAreRefusedBeforeSending()
        {
            // The client checks its arguments itself and throws for id 0 or a null key, so no
            // request is sent.
            Assert.Throws<ArgumentOutOfRangeException>(() => client.AddSession(0, "t"));
            Assert.Throws<ArgumentOutOfRangeException>(() => client.GetTokens(0));
            Assert.Throws<ArgumentNullException>(() => client.SetData(1, "t", null, null));
        }

        [Fact]
        public void AdminPageListsSearchesAndRemoves()
        {
            client.AddSession(104, "p");
            client.AddSession(104, "q r");
            client.AddSession(105, "s");
            client.AddData(104, "p", "k", new byte[0]);
            // The admin page is served on the fixture's HttpPort, 19901.
            var web = new WebClient();

            string home = web.DownloadString("http://127.0.0.1:19901/");
            Assert.Contains("Last 100 Session List:", home);
            // The home page shows each id as link text, so ">104</a>" means id 104 is listed.
            Assert.Contains(">104</a>", home);
            Assert.Contains(">105</a>", home);

            string search = web.DownloadString("http://127.0.0.1:19901/?id=104&act=search");
            Assert.Contains("Search 104 All Session Result:", search);
            Assert.Contains("<td align=\"left\">q r</td>", search);
            Assert.Contains("<td align=\"center\">1</td>", search);
            // A search for one id lists only that id's sessions.
            Assert.DoesNotContain(">105</a>", search);
            Assert.Contains("Search 104,p Result:", web.DownloadString("http://127.0.0.1:19901/?id=104&token=p&act=search"));

            // In the query, "+" decodes to a space, so token=q+r removes the token "q r".
            Assert.Contains("Del 104,q r Result:", web.DownloadString("http://127.0.0.1:19901/?id=104&token=q+r&act=remove"));
            Assert.Equal(new[] { "p" }, client.GetTokens(104));
            // A remove with no token takes every session of the id.
            web.DownloadString("http://127.0.0.1:19901/?id=105&act=remove");
            Assert.Null(client.GetTokens(105));
        }

        [Fact]
        public void SingleModeKeepsOneTokenAnId()
        {
            using (var server = SessionServerFixture.Start("19910", "0", "60", "true"))
            {
                var single = new ConfiguredClient("SingleModeServer");
                single.AddSession(7, "old");
                single.AddSession(7, "new");
                // With SingleMode true, adding a second token for an id replaces the first.
                Assert.Equal(new[] { "new" }, single.GetTokens(7));
            }
        }

        [Fact]
        public void EachIdAlwaysReachesTheSameOfTwoServers()
        {
            using (var first = SessionServerFixture.Start("19920", "19921", "60", "false"))
            using (var second = SessionServerFixture.Start("19930", "0", "60", "false"))
            {
                var both = new ConfiguredClient("TwoServers");
                // Twenty ids, 1 to 20, so an even split over the two servers is very likely.
                var ids = Enumerable.Range(1, 20).Select(i => (long)i).ToList();
                foreach (long id in ids) both.AddSession(id, "t" + id);

                int onFirst = 0;
                foreach (long id in ids)
                {
                    // Each id must get back exactly its own token, which only works if reads go to
                    // the server that stored it.
                    Assert.Equal(new[] { "t" + id }, both.GetTokens(id));
                    Assert.True(both.Refresh(id, "t" + id));
                    // Only the first server has an admin page to check, so an id counts as stored
                    // there if its link appears.
                    if (new WebClient().DownloadString("http://127.0.0.1:19921/").Contains(">" + id + "</a>")) onFirst++;
                }
                // A count from 1 to 19 shows that both servers received some ids.
                Assert.InRange(onFirst, 1, 19);
            }
        }

        [Fact]
        public void ExpiredSessionsCannotBeRefreshed()
        {
            // Expires of 1 with the 1.5 second wait below is enough for the session to expire.
            using (var server = SessionServerFixture.Start("19940", "19941", "1", "false"))
            {
                var shortLived = new ConfiguredClient("ShortLivedServer");
                shortLived.AddSession(9, "t");
                Assert.True(shortLived.Refresh(9, "t"));
                Thread.Sleep(1500);
                Assert.False(shortLived.Refresh(9, "t"));
                // The admin page keeps showing the expired session, with the status Expired.
                Assert.Contains("<td align=\"center\">Expired</td>", new WebClient().DownloadString("http://127.0.0.1:19941/"));
            }
        }
    }
}
