// STAND-IN, not part of the product: a payment terminal (TPE) reached over TCP, as the
// GENERIC_IP_JSON protocol of GenericEthernetIpTpeAdapter expects. It listens on 127.0.0.1 only,
// reads one JSON line per connection ({command, txnId, amount, currency, tid, mid, cashier}) and
// answers one JSON line: APPROVED with an authorization code for an amount above zero and within
// the card's limit, DECLINED otherwise.
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

namespace BravoLia.Stubs;

public sealed class TerminalStandIn : IDisposable
{
    private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
    private readonly decimal _cardLimit;
    private readonly CancellationTokenSource _stop = new();
    private int _authorizations;

    /// <summary>Requests received, as the JSON lines the terminal read.</summary>
    public List<string> Received { get; } = new();

    public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

    public TerminalStandIn(decimal cardLimit)
    {
        _cardLimit = cardLimit;
        _listener.Start();
        _ = Task.Run(AcceptLoop);
    }

    private async Task AcceptLoop()
    {
        while (!_stop.IsCancellationRequested)
        {
            TcpClient client;
            try { client = await _listener.AcceptTcpClientAsync(_stop.Token); }
            catch { return; }
            using (client)
            using (var stream = client.GetStream())
            {
                var reader = new StreamReader(stream, Encoding.UTF8);
                var line = await reader.ReadLineAsync();
                if (line == null) continue;
                lock (Received) Received.Add(line);
                using var doc = JsonDocument.Parse(line);
                var request = doc.RootElement;
                decimal amount = request.GetProperty("amount").GetDecimal();
                bool approved = request.GetProperty("command").GetString() == "SALE" && amount > 0 && amount <= _cardLimit;
                var reply = JsonSerializer.Serialize(new
                {
                    status = approved ? "APPROVED" : "DECLINED",
                    responseCode = approved ? "00" : "51",
                    message = approved ? "APPROUVE" : "PROVISION INSUFFISANTE",
                    authCode = approved ? (++_authorizations).ToString("D6") : null,
                    txnId = request.GetProperty("txnId").GetString(),
                    amount
                });
                var bytes = Encoding.UTF8.GetBytes(reply + "\n");
                await stream.WriteAsync(bytes);
            }
        }
    }

    public void Dispose()
    {
        _stop.Cancel();
        _listener.Stop();
    }
}
