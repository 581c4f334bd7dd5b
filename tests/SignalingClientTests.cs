using System.Net;
using System.Net.Sockets;
using System.Text;
using Xunit;

namespace SecureRemoteWinUI.Tests
{
    public class SignalingClientTests : IDisposable
    {
        private const string ApiKey = "test-key";
        private readonly SignalingServer.SignalingServer _server;
        private readonly SignalingClient _client;

        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets its own server with an
        /// empty peer table, and the client is pointed at that server's URL.
        /// </summary>
        public SignalingClientTests()
        {
            string url = FreeLoopbackUrl();
            _server = new SignalingServer.SignalingServer(url, ApiKey);
            _client = new SignalingClient(url);
        }

        public void Dispose()
        {
            _client.Dispose();
            _server.Dispose();
        }

        private static string FreeLoopbackUrl()
        {
            // Port 0 makes the OS pick an unused port, which is read back and then released so the
            // listener can bind it.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return $"http://127.0.0.1:{port}/";
        }

        [Fact]
        public async Task RegisteredPeerIsDiscovered()
        {
            Assert.Equal((true, "Registered successfully."), await _client.RegisterPeerAsync("alice", "192.168.1.20", 4445, ApiKey));
            var peer = await _client.DiscoverPeerAsync("alice");
            Assert.Equal(("127.0.0.1", "192.168.1.20", 4445), (peer!.PublicIp, peer.LocalIp, peer.Port));
        }

        [Fact]
        public async Task HeartbeatIsAcceptedOnlyForRegisteredPeer()
        {
            await _client.RegisterPeerAsync("alice", "192.168.1.20", 4445, ApiKey);
            Assert.True(await _client.HeartbeatAsync("alice", ApiKey));
            Assert.False(await _client.HeartbeatAsync("bob", ApiKey));
        }

        [Fact]
        public async Task UnregisteredPeerIsNoLongerFound()
        {
            await _client.RegisterPeerAsync("alice", "192.168.1.20", 4445, ApiKey);
            await _client.UnregisterPeerAsync("alice", ApiKey);
            // Unregister removes the entry, so discover gets 404 and the client returns null.
            Assert.Null(await _client.DiscoverPeerAsync("alice"));
        }

        [Fact]
        public async Task WrongKeyIsRefusedAndUnknownPeerIsNotFound()
        {
            Assert.Equal((false, "Invalid API key"), await _client.RegisterPeerAsync("alice", "192.168.1.20", 4445, "wrong"));
            Assert.Null(await _client.DiscoverPeerAsync("nobody"));
        }

        [Fact]
        public async Task ServerThatIsNotThereGivesFailures()
        {
            // Nothing listens on this fresh port, so every call fails to connect.
            using var client = new SignalingClient(FreeLoopbackUrl());
            var (success, message) = await client.RegisterPeerAsync("alice", "192.168.1.20", 4445, ApiKey);
            Assert.False(success);
            Assert.StartsWith("Network error: ", message);
            Assert.Null(await client.DiscoverPeerAsync("alice"));
            Assert.False(await client.HeartbeatAsync("alice", ApiKey));
        }

        // Replies the stand-in never gives, served by a listener that answers one request as told.
        [Theory]
        [InlineData(500, "not json", "HTTP 500: Registration failed.")]
        [InlineData(400, "{\"error\":null}", "Unknown error")]
        [InlineData(200, "{\"status\":\"found\",\"peer\":{\"public_ip\":\"a\",\"local_ip\":\"b\"}}", null)]
        public async Task UnusualRepliesAreHandled(int status, string body, string? expected)
        {
            string url = FreeLoopbackUrl();
            using var listener = new HttpListener();
            listener.Prefixes.Add(url);
            listener.Start();
            // The task answers only the first request, so each case makes exactly one client call.
            _ = Task.Run(async () =>
            {
                var context = await listener.GetContextAsync();
                context.Response.StatusCode = status;
                context.Response.OutputStream.Write(Encoding.UTF8.GetBytes(body));
                context.Response.Close();
            });
            using var client = new SignalingClient(url);
            // A null expected message selects the discover path, where the reply has no port.
            if (expected == null)
                Assert.Null(await client.DiscoverPeerAsync("alice"));
            else
                Assert.Equal((false, expected), await client.RegisterPeerAsync("alice", "192.168.1.20", 4445, ApiKey));
        }
    }
}
