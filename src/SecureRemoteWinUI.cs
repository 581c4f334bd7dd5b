/*
 * Defines the data models for peer endpoints, mouse and keyboard input messages and app settings,
 * plus a client for an HTTP signaling server. SignalingClient sends one request per call:
 * register, discover, heartbeat and unregister. Each request names its action in the query string.
 * Register, heartbeat and unregister send their fields as form data, and discover sends the peer
 * id in the URL. All four calls share one HttpClient and report failures through their return
 * values instead of throwing. Dispose releases that shared client.
 */
using System;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Net.Http;
using System.Threading.Tasks;
using System.Threading;
using System.Security.Cryptography;
using System.Drawing.Imaging;
using System.Runtime.InteropServices.WindowsRuntime;
using WindowsInput;
using WindowsInput.Native;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Dispatching;
using Windows.Media.Capture;
using Windows.Media.Capture.Frames;
using Windows.Media.MediaProperties;
using Windows.Graphics.Imaging;
using Windows.Storage.Streams;

namespace SecureRemoteWinUI
{
    // ================================================================
    // Models
    // ================================================================
    public class PeerModel
    {
        /// <summary>
        /// Filled from the discover response, where a JSON null becomes an empty string.
        /// </summary>
        public string PublicIp { get; set; } = string.Empty;
        public string LocalIp { get; set; } = string.Empty;
        public int Port { get; set; }
    }

    public class MouseInputModel
    {
        public string Action { get; set; } = string.Empty;
        public double X { get; set; }
        public double Y { get; set; }
    }

    public class KeyboardInputModel
    {
        public string Action { get; set; } = string.Empty;
        public int KeyCode { get; set; }
    }

    public class AppSettingsModel
    {
        public string PeerId { get; set; } = string.Empty;
        public string Password { get; set; } = string.Empty;
        public int ListenPort { get; set; } = 4445;
        public string ApiKey { get; set; } = string.Empty;
    }

    // ================================================================
    // Signaling Client
    // ================================================================
    public class SignalingClient : IDisposable
    {
        /// <summary>
        /// Created once and reused by every request, so the timeout set in the constructor applies
        /// to each call.
        /// </summary>
        private readonly HttpClient _httpClient;
        private readonly string _signalingServerUrl;

        public SignalingClient(string signalingServerUrl)
        {
            _httpClient = new HttpClient();
            // A request that runs past 15 seconds ends with a TaskCanceledException.
            // RegisterPeerAsync reports it as a timeout, and the other methods fold it into their
            // general failure result.
            _httpClient.Timeout = TimeSpan.FromSeconds(15);
            _signalingServerUrl = signalingServerUrl;
        }

        /// <summary>
        /// Returns a success flag with a message the user can read. Network and HTTP failures are
        /// turned into messages rather than thrown.
        /// </summary>
        public async Task<(bool success, string message)> RegisterPeerAsync(string peerId, string localIp, int port, string apiKey)
        {
            string url = _signalingServerUrl + "?action=register";
            var content = new FormUrlEncodedContent(new[] {
                new System.Collections.Generic.KeyValuePair<string, string>("peer_id", peerId),
                new System.Collections.Generic.KeyValuePair<string, string>("local_ip", localIp),
                new System.Collections.Generic.KeyValuePair<string, string>("port", port.ToString()),
                new System.Collections.Generic.KeyValuePair<string, string>("api_key", apiKey)
            });

            try
            {
                var response = await _httpClient.PostAsync(url, content);
                var responseText = await response.Content.ReadAsStringAsync();
                // Any 2xx status counts as success, whatever the body contains.
                if (response.IsSuccessStatusCode)
                    return (true, "Registered successfully.");

                // Try to parse server error message
                try
                {
                    // If the body is not JSON or has no "error" property, the parse or lookup
                    // throws and the inner catch falls back to a status message. For example, a
                    // 500 reply with an HTML body yields "HTTP 500: Registration failed.".
                    using var doc = JsonDocument.Parse(responseText);
                    string err = doc.RootElement.GetProperty("error").GetString() ?? "Unknown error";
                    return (false, err);
                }
                catch
                {
                    return (false, $"HTTP {(int)response.StatusCode}: Registration failed.");
                }
            }
            catch (TaskCanceledException)
            {
                // This catch sits ahead of the general Exception catch because
                // TaskCanceledException derives from Exception and would otherwise be handled
                // there.
                return (false, "Connection timed out. Check your internet connection.");
            }
            catch (Exception ex)
            {
                return (false, "Network error: " + ex.Message);
            }
        }

        /// <summary>
        /// Returns null when the peer is not found, when the status is not 2xx, when the JSON is
        /// malformed or lacks fields, and when the network fails. Callers cannot tell these cases
        /// apart.
        /// </summary>
        public async Task<PeerModel?> DiscoverPeerAsync(string targetPeerId)
        {
            // The target id is escaped so characters such as '&' or spaces cannot add or split
            // query parameters.
            string url = _signalingServerUrl + "?action=discover&peer_id=" + Uri.EscapeDataString(targetPeerId);
            try
            {
                var response = await _httpClient.GetAsync(url);
                if (response.IsSuccessStatusCode)
                {
                    var json = await response.Content.ReadAsStringAsync();
                    using var doc = JsonDocument.Parse(json);
                    var root = doc.RootElement;
                    // Only a status of exactly "found" yields a peer. A non-string status makes
                    // GetString throw, and the outer catch turns that into null.
                    if (root.TryGetProperty("status", out var statusEl) && statusEl.GetString() == "found")
                    {
                        var peerEl = root.GetProperty("peer");
                        return new PeerModel
                        {
                            PublicIp = peerEl.GetProperty("public_ip").GetString() ?? string.Empty,
                            LocalIp  = peerEl.GetProperty("local_ip").GetString() ?? string.Empty,
                            Port     = peerEl.GetProperty("port").GetInt32()
                        };
                    }
                }
                return null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Returns true only for a 2xx reply. Timeouts and network errors return false.
        /// </summary>
        public async Task<bool> HeartbeatAsync(string peerId, string apiKey)
        {
            string url = _signalingServerUrl + "?action=heartbeat";
            var content = new FormUrlEncodedContent(new[] {
                new System.Collections.Generic.KeyValuePair<string, string>("peer_id", peerId),
                new System.Collections.Generic.KeyValuePair<string, string>("api_key", apiKey)
            });
            try
            {
                var response = await _httpClient.PostAsync(url, content);
                return response.IsSuccessStatusCode;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// The response is not checked, and every exception is swallowed, so this call never
        /// reports or throws a failure.
        /// </summary>
        public async Task UnregisterPeerAsync(string peerId, string apiKey)
        {
            string url = _signalingServerUrl + "?action=unregister";
            var content = new FormUrlEncodedContent(new[] {
                new System.Collections.Generic.KeyValuePair<string, string>("peer_id", peerId),
                new System.Collections.Generic.KeyValuePair<string, string>("api_key", apiKey)
            });
            try
            {
                await _httpClient.PostAsync(url, content);
            }
            catch { }
        }

        public void Dispose()
        {
            // The null-conditional call guards the field, which the constructor always sets.
            _httpClient?.Dispose();
        }
    }
}
