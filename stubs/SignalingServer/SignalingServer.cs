// Stand-in for the signaling server that SignalingClient talks to, which is not in this project.
// It keeps peers in memory and answers the actions the client sends on any path.
using System.Collections.Specialized;
using System.Net;
using System.Text.Json;
using System.Web;

namespace SignalingServer
{
    public class SignalingServer : IDisposable
    {
        private record Peer(string PublicIp, string LocalIp, int Port, DateTime Seen);

        private readonly HttpListener _listener = new HttpListener();
        private readonly Dictionary<string, Peer> _peers = new Dictionary<string, Peer>();
        private readonly string _apiKey;
        private readonly TimeSpan _expiry;
        private readonly Task _loop;

        public SignalingServer(string prefix, string apiKey, int expirySeconds = 60)
        {
            _apiKey = apiKey;
            _expiry = TimeSpan.FromSeconds(expirySeconds);
            _listener.Prefixes.Add(prefix);
            _listener.Start();
            _loop = ServeAsync();
        }

        public static async Task Main(string[] args)
        {
            using var server = new SignalingServer(args[0], args[1], args.Length > 2 ? int.Parse(args[2]) : 60);
            Console.WriteLine("Signaling stand-in listening on " + args[0]);
            await server._loop;
        }

        private async Task ServeAsync()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = await _listener.GetContextAsync();
                }
                catch (Exception) when (!_listener.IsListening)
                {
                    return;
                }
                // Requests are answered one at a time, so the peer table needs no lock.
                var request = context.Request;
                using var reader = new StreamReader(request.InputStream);
                var form = HttpUtility.ParseQueryString(reader.ReadToEnd());
                var (status, body) = Answer(request.QueryString, form, request.RemoteEndPoint.Address.ToString());
                context.Response.StatusCode = status;
                context.Response.ContentType = "application/json";
                context.Response.OutputStream.Write(JsonSerializer.SerializeToUtf8Bytes(body));
                context.Response.Close();
            }
        }

        private (int, object) Answer(NameValueCollection query, NameValueCollection form, string remoteIp)
        {
            string action = query["action"] ?? string.Empty;
            if (action == "discover")
            {
                return _peers.TryGetValue(query["peer_id"] ?? string.Empty, out var found) && DateTime.UtcNow - found.Seen < _expiry
                    ? (200, new { status = "found", peer = new { public_ip = found.PublicIp, local_ip = found.LocalIp, port = found.Port } })
                    : (404, new { status = "not_found" });
            }
            if (action is not ("register" or "heartbeat" or "unregister"))
                return (400, new { error = "Unknown action" });
            if (form["api_key"] != _apiKey)
                return (401, new { error = "Invalid API key" });

            string peerId = form["peer_id"] ?? string.Empty;
            if (action == "unregister")
            {
                _peers.Remove(peerId);
                return (200, new { status = "unregistered" });
            }
            if (action == "heartbeat")
            {
                if (!_peers.TryGetValue(peerId, out var peer))
                    return (404, new { error = "Peer not registered" });
                _peers[peerId] = peer with { Seen = DateTime.UtcNow };
                return (200, new { status = "ok" });
            }
            if (peerId.Length == 0 || !int.TryParse(form["port"], out int port) || port < 1 || port > 65535)
                return (400, new { error = "peer_id and a port from 1 to 65535 are required" });
            _peers[peerId] = new Peer(remoteIp, form["local_ip"] ?? string.Empty, port, DateTime.UtcNow);
            return (200, new { status = "registered" });
        }

        public void Dispose()
        {
            _listener.Close();
        }
    }
}
