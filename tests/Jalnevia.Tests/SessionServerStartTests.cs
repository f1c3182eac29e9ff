/*
 * Checks the session server's startup. It must accept TCP connections on both configured ports and
 * exit with code 0 after SIGINT. An invalid Port or Expires must instead make it exit with a
 * nonzero code and a configuration error, without ever printing "started".
 */
using System.Collections.Generic;
using System.Net.Sockets;
using Xunit;

namespace Jalnevia.Tests
{
    public class SessionServerStartTests
    {
        [Fact]
        public void StartsListensOnBothPortsAndStopsOnCtrlC()
        {
            using (var server = SessionServerFixture.Start("19950", "19951", "60", "false"))
            {
                // The TcpClient constructor throws if nothing listens, so just connecting and
                // closing proves the port is open.
                new TcpClient("127.0.0.1", 19950).Close();
                new TcpClient("127.0.0.1", 19951).Close();

                server.Interrupt();
                // Output is the failure message, so a failing test shows what the program printed.
                Assert.True(server.WaitForExit(10), server.Output);
                Assert.Contains("Jalnevia.SessionServer stopped", server.Output);
                Assert.Equal(0, server.ExitCode);
            }
        }

        [Theory]
        [InlineData("0", "60", "appSetting Port invalid")]
        [InlineData("19960", "0", "appSetting Expres invalid")]
        public void BadPortOrExpiresStopsTheStart(string port, string expires, string message)
        {
            // ServerProcess is used directly because SessionServerFixture.Start asserts that
            // "started" appears, which these cases must never reach.
            using (var server = new ServerProcess("Jalnevia.SessionServer.exe", new Dictionary<string, string> { ["Port"] = port, ["Expires"] = expires }))
            {
                Assert.True(server.WaitForExit(), server.Output);
                Assert.Contains("System.Configuration.ConfigurationErrorsException: " + message, server.Output);
                Assert.NotEqual(0, server.ExitCode);
                // Confirms that the failure came before the server reported a start.
                Assert.DoesNotContain("started", server.Output);
            }
        }
    }
}
