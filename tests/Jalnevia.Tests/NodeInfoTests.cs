/*
 * Feeds NodeInfo.Parse JSON messages along with a fixed loopback sender address. It then checks
 * the parsed fields, the leftover Table and the exception type and message for each kind of bad
 * input.
 */
using System;
using System.Net;
using Jalnevia.RegistryServer;
using Xunit;

namespace Jalnevia.Tests
{
    public class NodeInfoTests
    {
        static readonly IPEndPoint Remote = new IPEndPoint(IPAddress.Loopback, 5000);

        [Fact]
        public void ParsesAMessageWithItsHost()
        {
            var node = NodeInfo.Parse("{\"group\":\"web\",\"host\":\"10.1.2.3\",\"port\":8080,\"weight\":5}", Remote);

            Assert.Equal("web", node.Group);
            Assert.Equal("10.1.2.3", node.Host);
            Assert.Equal(8080, node.Port);
            Assert.Equal("10.1.2.3:8080", node.Id);
            Assert.Equal(NodeState.Initialize, node.State);
            // The group is taken out of Table, while other fields stay in it as longs (5L, 8080L),
            // even though Port itself reads as an int.
            Assert.False(node.Table.ContainsKey("group"));
            Assert.Equal(5L, node.Table["weight"]);
            Assert.Equal(8080L, node.Table["port"]);
        }

        [Fact]
        public void TakesTheSendersAddressWhenTheHostIsMissingAndAStringPort()
        {
            // No host is given, so the sender's address is used and also written into Table. A
            // port given as the string "81" is accepted.
            var node = NodeInfo.Parse("{\"group\":\"web\",\"port\":\"81\"}", Remote);

            Assert.Equal("127.0.0.1", node.Host);
            Assert.Equal("127.0.0.1", node.Table["host"]);
            Assert.Equal(81, node.Port);
            // HostName is expected to differ from the numeric address string.
            Assert.NotEqual("127.0.0.1", node.HostName);
        }

        [Theory]
        [InlineData(null)]
        [InlineData("")]
        public void RejectsEmptyData(string data)
        {
            // Null and "" both give ArgumentNullException, not the ArgumentOutOfRangeException
            // used for bad fields.
            Assert.Throws<ArgumentNullException>(() => NodeInfo.Parse(data, Remote));
        }

        /// <summary>
        /// Each case pairs a bad message with a fragment that the exception message must contain.
        /// An empty host or group counts as bad, and a port of 0 fails like a port that is not a
        /// number.
        /// </summary>
        [Theory]
        [InlineData("{\"port\":80}", "group property")]
        [InlineData("{\"group\":\"g\"}", "port property")]
        [InlineData("{\"group\":\"g\",\"port\":80,\"host\":\"\"}", "host illegal")]
        [InlineData("{\"group\":\"\",\"port\":80}", "group is empty")]
        [InlineData("{\"group\":\"g\",\"port\":\"eighty\"}", "port illegal")]
        [InlineData("{\"group\":\"g\",\"port\":0}", "port illegal")]
        public void RejectsAMissingOrBadField(string data, string message)
        {
            var ex = Assert.Throws<ArgumentOutOfRangeException>(() => NodeInfo.Parse(data, Remote));
            Assert.Contains(message, ex.Message);
        }
    }
}
