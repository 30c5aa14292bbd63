/*
 * Checks how Program.EnsureServer finds or starts the game server and judges its health reply. Use
 * swaps the static service address, remote flag and log folder before each call, so every call
 * logs into a fresh folder and a test reads only its own log lines.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace ZenvoVia.Tests
{
    public class ServerTests
    {
        [Fact]
        public async Task EnsureServerStartsTheServerAndWaitsForItsHealth()
        {
            Use("http://127.0.0.1:8765", false);
            await Program.EnsureServer();
            string started = File.ReadAllLines(Path.Combine(Program.LogDirectory, "client.log")).Single(line => line.Contains(" server-start pid="));
            // The process id is the text after pid= up to the end of the log line; the started
            // server must still be running, and the test then kills it.
            using (var server = Process.GetProcessById(int.Parse(started.Substring(started.IndexOf("pid=") + 4))))
            {
                Assert.False(server.HasExited);
                server.Kill();
            }
        }

        [Fact]
        public async Task OnlyTheGameServiceInTheExpectedLoginModeIsAcceptedAndADownCloudServerIsReported()
        {
            const string health = "{\"implementation\":\"go\",\"service\":\"ralrorex-phase-01\",\"login_mode\":\"online\"}";
            using (var online = new ReplyServer(Encoding.UTF8.GetBytes(health)))
            using (var other = new ReplyServer(Encoding.UTF8.GetBytes(health.Replace("go", "node"))))
            {
                Use(online.Url, true);
                await Program.EnsureServer();
                // The online reply is accepted for a remote server but refused locally, and a
                // reply naming the node implementation is refused even when remote.
                foreach (var wrong in new[] { new { Url = online.Url, Remote = false }, new { Url = other.Url, Remote = true } })
                {
                    Use(wrong.Url, wrong.Remote);
                    var error = await Assert.ThrowsAsync<InvalidOperationException>(() => Program.EnsureServer());
                    Assert.Contains("不是预期的神将世界服务", error.Message);
                }
            }
            // Nothing listens on a freshly probed port, so the remote health check fails; it must
            // report the connection error and write no client log.
            Use("https://localhost:" + ReplyServer.FreePort(), true);
            var down = await Assert.ThrowsAsync<InvalidOperationException>(() => Program.EnsureServer());
            Assert.Contains("暂时无法连接游戏服务器", down.Message);
            Assert.False(File.Exists(Path.Combine(Program.LogDirectory, "client.log")));
        }

        internal static void Use(string serviceUrl, bool remote)
        {
            Program.ServiceUrl = serviceUrl;
            Program.RemoteServer = remote;
            Program.LogDirectory = Path.Combine(Path.GetTempPath(), "client-log-" + Guid.NewGuid().ToString("N"));
        }
    }
}
