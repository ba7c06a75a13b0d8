// STAND-IN, not part of the product: the licence server that LicenseManager calls
// (POST {api}/license/activate, /license/validate, /license/deactivate). It listens on 127.0.0.1
// only and ALWAYS REFUSES: every request gets HTTP 403 with {success:false, message}. It makes no
// key and never activates anything.
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace BravoLia.Stubs;

public sealed class LicenceServerStandIn : IDisposable
{
    private readonly HttpListener _listener = new();

    /// <summary>Paths of the requests received, in order.</summary>
    public List<string> Requests { get; } = new();

    /// <summary>Base address to give the program as its api_url, e.g. http://127.0.0.1:5123/api.</summary>
    public string ApiUrl { get; }

    public LicenceServerStandIn()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        ApiUrl = $"http://127.0.0.1:{port}/api";
        _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        _listener.Start();
        _ = Task.Run(Serve);
    }

    private async Task Serve()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext ctx;
            try { ctx = await _listener.GetContextAsync(); }
            catch { return; }
            lock (Requests) Requests.Add(ctx.Request.Url!.AbsolutePath);
            var body = Encoding.UTF8.GetBytes("{\"success\":false,\"message\":\"Licence refusée par le serveur.\"}");
            ctx.Response.StatusCode = 403;
            ctx.Response.ContentType = "application/json";
            await ctx.Response.OutputStream.WriteAsync(body);
            ctx.Response.Close();
        }
    }

    public void Dispose()
    {
        _listener.Stop();
        _listener.Close();
    }
}
