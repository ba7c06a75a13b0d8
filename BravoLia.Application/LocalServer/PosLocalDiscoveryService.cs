/*
 * Answers UDP probes so that clients on the LAN can find the local HTTP server. Start launches one
 * background loop that binds the discovery port and waits for datagrams. When a payload contains
 * the discovery keyword, the loop replies to the sender with JSON carrying this machine's IPv4
 * address, the HTTP port and the server name. Stop cancels the loop's token and closes the socket,
 * which ends the pending receive, and Dispose does the same.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace BravoLia.Application.LocalServer
{
    public class PosLocalDiscoveryService : IDisposable
    {
        private readonly int _discoveryPort;
        private readonly int _httpPort;
        private readonly string _serverName;
        private UdpClient? _udpListener;
        private CancellationTokenSource? _cts;
        /// <summary>
        /// Stops Start from launching a second loop. It is cleared by Stop or by the loop's own
        /// failure handler.
        /// </summary>
        private bool _isRunning = false;

        public PosLocalDiscoveryService(int discoveryPort = 8086, int httpPort = 8085, string serverName = "CYLAFEN Master Server")
        {
            _discoveryPort = discoveryPort;
            _httpPort = httpPort;
            _serverName = serverName;
        }

        public void Start()
        {
            if (_isRunning) return;
            _isRunning = true;
            // The captured local copy lets the failure handler check whether it still belongs to
            // the current run, since a Stop and restart replace _cts.
            var cts = _cts = new CancellationTokenSource();

            _ = Task.Run(async () =>
            {
                try
                {
                    _udpListener = new UdpClient();
                    // ReuseAddress is set before Bind so the bind can share a port that another
                    // socket already holds.
                    _udpListener.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                    _udpListener.Client.Bind(new IPEndPoint(IPAddress.Any, _discoveryPort));

                    while (!_cts.Token.IsCancellationRequested)
                    {
                        var result = await _udpListener.ReceiveAsync(_cts.Token);
                        var requestBody = Encoding.UTF8.GetString(result.Buffer);

                        // The check uses Contains, so the keyword may sit inside other text.
                        // Datagrams without it get no reply, and the loop keeps waiting.
                        if (requestBody.Contains("CYLAFEN_DISCOVER"))
                        {
                            var replyObj = new
                            {
                                ServerIp = GetLocalIpAddress(),
                                HttpPort = _httpPort,
                                ServerName = _serverName,
                                Status = "ONLINE",
                                Timestamp = DateTime.UtcNow
                            };
                            var replyJson = JsonSerializer.Serialize(replyObj);
                            var replyBytes = Encoding.UTF8.GetBytes(replyJson);

                            // The reply goes to the probe's source endpoint, not to a broadcast
                            // address.
                            await _udpListener.SendAsync(replyBytes, replyBytes.Length, result.RemoteEndPoint);
                        }
                    }
                }
                catch (OperationCanceledException)
                {
                    // stopped normally
                }
                catch (Exception ex)
                {
                    // OS may block socket if in use; the service is marked stopped so Start can run again
                    if (ReferenceEquals(_cts, cts) && !cts.IsCancellationRequested)
                    {
                        // State is reset only when this task still belongs to the current run and
                        // was not cancelled. A failure after Stop or a restart leaves the newer
                        // run's fields alone.
                        System.Diagnostics.Debug.WriteLine($"Discovery listener stopped: {ex.Message}");
                        _isRunning = false;
                        _udpListener?.Close();
                        _udpListener = null;
                    }
                }
            });
        }

        public void Stop()
        {
            _isRunning = false;
            _cts?.Cancel();
            _udpListener?.Close();
            _udpListener = null;
        }

        /// <summary>
        /// Tries three sources in order: the interface the OS would use for outside traffic, then
        /// the first non-loopback IPv4 entry for the host name, then loopback. Each step swallows
        /// its own errors, so the method itself does not throw.
        /// </summary>
        public static string GetLocalIpAddress()
        {
            try
            {
                {
                    using var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.IP);
                    // Connecting a datagram socket sends no packet. It only makes the OS choose
                    // the outgoing interface, whose address then appears in LocalEndPoint.
                    socket.Connect("8.8.8.8", 65530);
                    if (socket.LocalEndPoint is IPEndPoint endPoint)
                    {
                        return endPoint.Address.ToString();
                    }
                }
            }
            catch { }

            try
            {
                var host = Dns.GetHostEntry(Dns.GetHostName());
                foreach (var ipAddr in host.AddressList)
                {
                    if (ipAddr.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(ipAddr))
                    {
                        return ipAddr.ToString();
                    }
                }
            }
            catch { }

            // Reached when there is no route and no non-loopback IPv4 entry, for example when no
            // network is attached.
            return "127.0.0.1";
        }

        public void Dispose()
        {
            Stop();
        }
    }
}
