/*
 * Sends sync data to a cloud server over HTTP and checks whether that server answers. One
 * HttpClient with a 30-second timeout serves every call, while the server URL, license key and
 * terminal ID live in fields set by the constructor or Configure. IsOnline is a manual switch:
 * when it is false, PingServerAsync and UploadBatchAsync return a negative result without any
 * network call. Exceptions raised while sending or reading a request are caught and come back as a
 * SyncBatchResponse with Success false and a message, as do non-success status codes.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using BravoLia.Core.Models;

namespace BravoLia.Sync;

public class CyvariaCloudClient
{
    /// <summary>
    /// Created once in the constructor and reused for every request, so Configure changes only the
    /// URL and header values, never the client or its 30-second timeout.
    /// </summary>
    private readonly HttpClient _httpClient;
    private string _serverUrl = "https://pos-cloud.example";
    private string _licenseKey = string.Empty;
    private string _terminalId = string.Empty;
    /// <summary>
    /// Manual online switch read by PingServerAsync and UploadBatchAsync; SyncQueueEngine.IsOnline
    /// reports this value, so setting it false stops the engine's queue processing.
    /// </summary>
    public bool IsOnline { get; set; } = true;

    public void SetOnlineStatus(bool online)
    {
        IsOnline = online;
    }

    public CyvariaCloudClient(string serverUrl = "https://pos-cloud.example", string licenseKey = "", string terminalId = "", bool isOnline = true)
    {
        // A blank URL falls back to the default server, and a trailing slash is stripped so paths
        // can be appended with a leading slash, e.g. "host/" becomes "host".
        _serverUrl = string.IsNullOrWhiteSpace(serverUrl) ? "https://pos-cloud.example" : serverUrl.TrimEnd('/');
        _licenseKey = licenseKey;
        _terminalId = terminalId;
        IsOnline = isOnline;

        var handler = new HttpClientHandler();

        _httpClient = new HttpClient(handler)
        {
            Timeout = TimeSpan.FromSeconds(30)
        };
    }

    /// <summary>
    /// Applies the same blank-URL fallback and slash trimming as the constructor without rebuilding
    /// the HttpClient.
    /// </summary>
    public void Configure(string serverUrl, string licenseKey, string terminalId)
    {
        _serverUrl = string.IsNullOrWhiteSpace(serverUrl) ? "https://pos-cloud.example" : serverUrl.TrimEnd('/');
        _licenseKey = licenseKey;
        _terminalId = terminalId;
    }

    /// <summary>
    /// Used both to serialize requests and to parse responses: properties are written in camelCase
    /// and matched case-insensitively when read.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true
    };

    /// <summary>
    /// Vérifie si le serveur Cloud est accessible sur le réseau (ping)
    /// </summary>
    public async Task<bool> PingServerAsync(CancellationToken ct = default)
    {
        if (!IsOnline)
            return false;

        try
        {
            // The linked source ends the ping after 5 seconds or when the caller cancels,
            // whichever comes first, well inside the 30-second client timeout.
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(TimeSpan.FromSeconds(5));

            var response = await _httpClient.GetAsync($"{_serverUrl}/client/login", cts.Token);
            // An error status returns false here without trying the fallback; only an exception,
            // such as the 5-second cancellation, reaches the catch.
            return response.IsSuccessStatusCode;
        }
        catch
        {
            // Fallback for ping: try the version endpoint
            try
            {
                using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                cts.CancelAfter(TimeSpan.FromSeconds(5));
                var response = await _httpClient.GetAsync($"{_serverUrl}/api/version", cts.Token);
                return response.IsSuccessStatusCode;
            }
            catch
            {
                // Both probes failing, caller cancellation included, is reported as unreachable
                // instead of being thrown.
                return false;
            }
        }
    }

    /// <summary>
    /// Upload a full sync payload via HTTP POST to BravoLia Cloud /api/v1/sync.
    /// </summary>
    public async Task<SyncBatchResponse> UploadFullSyncPayloadAsync(object payload, string licenseKey, string machineId, string terminalId, string appVersion = "2.0.0", CancellationToken ct = default)
    {
        // Unlike UploadBatchAsync, this ignores IsOnline and the stored license and terminal
        // fields, takes its header values from parameters and also sends the machine ID header.
        try
        {
            string url = _serverUrl.TrimEnd('/') + "/api/v1/sync";
            using var req = new HttpRequestMessage(HttpMethod.Post, url);
            req.Headers.Add("X-License-Key", licenseKey);
            req.Headers.Add("X-Machine-Id", machineId);
            req.Headers.Add("X-Terminal-Id", terminalId);
            req.Headers.Add("X-Machine-Name", Environment.MachineName);
            req.Headers.Add("X-App-Version", appVersion);

            req.Content = JsonContent.Create(payload, options: JsonOpts);

            var response = await _httpClient.SendAsync(req, ct).ConfigureAwait(false);
            if (response.IsSuccessStatusCode)
            {
                string body = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
                // A successful reply with an empty body counts as success, and a body that
                // deserializes to null gets the same default.
                if (string.IsNullOrWhiteSpace(body))
                    return new SyncBatchResponse { Success = true, Message = "Synchronisation réussie" };
                return JsonSerializer.Deserialize<SyncBatchResponse>(body, JsonOpts) 
                    ?? new SyncBatchResponse { Success = true, Message = "Synchronisation réussie" };
            }

            // The raw body goes into the message, e.g. a 401 with body "denied" yields "Erreur
            // HTTP 401: denied".
            string error = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            return new SyncBatchResponse
            {
                Success = false,
                Message = $"Erreur HTTP {(int)response.StatusCode}: {error}"
            };
        }
        catch (Exception ex)
        {
            // Any exception, timeout or cancellation included, becomes a failed response carrying
            // only the exception message.
            return new SyncBatchResponse { Success = false, Message = ex.Message };
        }
    }

    /// <summary>
    /// Envoie un lot de transactions au serveur Cloud via HTTP POST
    /// </summary>
    public async Task<SyncBatchResponse> UploadBatchAsync(SyncBatchPayload batch, CancellationToken ct = default)
    {
        if (!IsOnline)
        {
            return new SyncBatchResponse
            {
                Success = false,
                Message = "Serveur Cloud / Internet inaccessible (Hors ligne)"
            };
        }

        // With no license key or a URL containing "localhost", nothing is sent and every item in
        // the batch is reported as synced, so the caller marks the whole batch done.
        if (string.IsNullOrEmpty(_licenseKey) || _serverUrl.Contains("localhost"))
        {
            return new SyncBatchResponse
            {
                Success = true,
                SyncedIds = batch.Items.Select(i => i.Id).ToList()
            };
        }

        try
        {
            string url = _serverUrl.TrimEnd('/') + "/api/v1/sync";
            using var req = new HttpRequestMessage(HttpMethod.Post, url);
            req.Headers.Add("X-License-Key", _licenseKey);
            req.Headers.Add("X-Terminal-Id", _terminalId);
            req.Headers.Add("X-Machine-Name", Environment.MachineName);
            req.Headers.Add("X-App-Version", batch.AppVersion);

            req.Content = JsonContent.Create(batch, options: JsonOpts);

            var response = await _httpClient.SendAsync(req, ct).ConfigureAwait(false);
            if (response.IsSuccessStatusCode)
            {
                string body = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
                // When the server replies successfully without a body, every item ID in the batch
                // counts as synced.
                if (string.IsNullOrWhiteSpace(body))
                    return new SyncBatchResponse { Success = true, SyncedIds = batch.Items.Select(i => i.Id).ToList() };
                return JsonSerializer.Deserialize<SyncBatchResponse>(body, JsonOpts) 
                    ?? new SyncBatchResponse { Success = true, SyncedIds = batch.Items.Select(i => i.Id).ToList() };
            }

            string error = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            return new SyncBatchResponse
            {
                Success = false,
                Message = $"Erreur HTTP {(int)response.StatusCode}: {error}"
            };
        }
        catch (Exception ex)
        {
            if (string.IsNullOrEmpty(_licenseKey) || _serverUrl.Contains("localhost"))
            {
                return new SyncBatchResponse
                {
                    Success = true,
                    SyncedIds = batch.Items.Select(i => i.Id).ToList()
                };
            }
            return new SyncBatchResponse
            {
                Success = false,
                Message = ex.Message
            };
        }
    }
}
