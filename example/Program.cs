// Does the part of the app around SignalingClient: reads the settings, registers, sends a
// heartbeat, looks up the target peer and unregisters when told to.
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using SecureRemoteWinUI;

var settings = JsonSerializer.Deserialize<AppSettingsModel>(File.ReadAllText(args[1]))!;
string localIp = Dns.GetHostAddresses(Dns.GetHostName()).First(a => a.AddressFamily == AddressFamily.InterNetwork).ToString();
var client = new SignalingClient(args[0]);

var (success, message) = await client.RegisterPeerAsync(settings.PeerId, localIp, settings.ListenPort, settings.ApiKey);
Console.WriteLine(message);
if (!success)
    return 1;

bool accepted = await client.HeartbeatAsync(settings.PeerId, settings.ApiKey);
Console.WriteLine(accepted ? "Heartbeat accepted." : "Heartbeat refused.");

var peer = await client.DiscoverPeerAsync(args[2]);
Console.WriteLine(peer == null
    ? $"Peer {args[2]} not found."
    : $"Peer {args[2]}: public IP {peer.PublicIp}, local IP {peer.LocalIp}, port {peer.Port}");

Console.WriteLine("Press Enter to unregister and exit.");
Console.ReadLine();
await client.UnregisterPeerAsync(settings.PeerId, settings.ApiKey);
client.Dispose();
Console.WriteLine("Unregistered and disconnected.");
return 0;
