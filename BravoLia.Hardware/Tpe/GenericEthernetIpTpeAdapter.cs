/*
 * Drives a payment terminal over a plain TCP socket. TestConnectionAsync only opens a connection
 * and times it. ProcessPaymentAsync connects, sends one newline-terminated JSON SALE request,
 * reads one JSON line back and maps it to an approved, declined, timeout or error response. Both
 * methods return a result object for every failure instead of throwing. The payment path reports
 * progress at 15, 40 and 75 percent before a final 100 percent step.
 */
using BravoLia.Core.Models;
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace BravoLia.Hardware.Tpe
{
    /// <summary>
    /// Adaptateur TPE IP générique basé sur des Sockets TCP/IP
    /// </summary>
    public class GenericEthernetIpTpeAdapter : ITpeProviderAdapter
    {
        public string ProtocolName => "ETHERNET_IP_JSON";

        /// <summary>
        /// No bytes are sent, so ONLINE only proves that the port accepts connections. Any
        /// exception, including the cancellation raised when the timer fires, gives OFFLINE with
        /// the elapsed time.
        /// </summary>
        public async Task<TpeTestResult> TestConnectionAsync(TpeDevice device, CancellationToken ct = default)
        {
            var sw = Stopwatch.StartNew();
            try
            {
                using var client = new TcpClient();
                // The test deadline is capped at five seconds: TimeoutSeconds 30 gives 5 s, 3
                // gives 3 s, and 0 or less falls back to 5 s.
                using var timeoutCts = new CancellationTokenSource(TimeSpan.FromSeconds(Math.Min(5, device.TimeoutSeconds > 0 ? device.TimeoutSeconds : 5)));
                using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(ct, timeoutCts.Token);

                await client.ConnectAsync(device.IpAddress, device.Port, linkedCts.Token);
                sw.Stop();

                return new TpeTestResult
                {
                    Success = true,
                    Status = "ONLINE",
                    Message = $"Connexion socket TCP/IP réussie sur {device.IpAddress}:{device.Port} ({sw.ElapsedMilliseconds} ms)",
                    LatencyMs = sw.ElapsedMilliseconds,
                    DetectedModel = device.Model,
                    DetectedTid = device.TerminalIdTid
                };
            }
            catch (Exception ex)
            {
                sw.Stop();
                return new TpeTestResult
                {
                    Success = false,
                    Status = "OFFLINE",
                    Message = $"Impossible de joindre le TPE sur {device.IpAddress}:{device.Port} : {ex.Message}",
                    LatencyMs = sw.ElapsedMilliseconds
                };
            }
        }

        public async Task<TpePaymentResponse> ProcessPaymentAsync(TpeDevice device, TpePaymentRequest request, IProgress<TpeProgressStatus>? progress = null, CancellationToken ct = default)
        {
            try
            {
                progress?.Report(new TpeProgressStatus { StepCode = "CONNECTING", Message = $"Connexion au terminal {device.IpAddress}:{device.Port}...", Percentage = 15 });

                using var client = new TcpClient();
                // The payment deadline is not capped and covers connect, write and read together,
                // so slow card entry uses the same budget: TimeoutSeconds 90 allows 90 s, and 0 or
                // less gives 60 s.
                using var timeoutCts = new CancellationTokenSource(TimeSpan.FromSeconds(device.TimeoutSeconds > 0 ? device.TimeoutSeconds : 60));
                using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(ct, timeoutCts.Token);

                await client.ConnectAsync(device.IpAddress, device.Port, linkedCts.Token);

                using var stream = client.GetStream();

                progress?.Report(new TpeProgressStatus { StepCode = "WAITING_CARD", Message = $"Envoi du montant {request.Amount:0.000} {request.Currency} au TPE. Présentez la carte.", Percentage = 40 });

                // Format d'envoi JSON sur socket
                var payloadJson = JsonSerializer.Serialize(new
                {
                    command = "SALE",
                    txnId = request.TransactionId.ToString(),
                    amount = request.Amount,
                    currency = request.Currency,
                    tid = device.TerminalIdTid,
                    mid = device.MerchantIdMid,
                    cashier = request.CashierName
                });

                // The trailing newline frames the request as one line, matching the line-based
                // read of the reply.
                byte[] requestBytes = Encoding.UTF8.GetBytes(payloadJson + "\n");
                await stream.WriteAsync(requestBytes, 0, requestBytes.Length, linkedCts.Token);

                progress?.Report(new TpeProgressStatus { StepCode = "AUTHORIZING", Message = "Traitement et autorisation de la transaction sur le TPE...", Percentage = 75 });

                using var reader = new StreamReader(stream, Encoding.UTF8);
                // Only the first reply line is read. A connection closed without data yields null,
                // which becomes the empty-reply IOException and is reported as ERROR.
                string? responseLine = await reader.ReadLineAsync(linkedCts.Token);

                if (string.IsNullOrWhiteSpace(responseLine))
                {
                    throw new IOException("Réponse vide reçue du terminal TPE.");
                }

                // Le terminal répond une ligne JSON : un statut absent ou autre que APPROVED est un refus.
                string? authCode;
                // Invalid JSON throws JsonException, and a status or authCode that is present but
                // not a string makes GetString throw; both end as ERROR rather than DECLINED.
                using (var replyDoc = JsonDocument.Parse(responseLine))
                {
                    var reply = replyDoc.RootElement;
                    string replyStatus = reply.TryGetProperty("status", out var st) ? st.GetString() ?? "" : "";
                    authCode = reply.TryGetProperty("authCode", out var ac) ? ac.GetString() : null;
                    // Case is ignored, so approved also passes, and a missing status becomes an
                    // empty string and therefore a refusal. On refusal, a message property holding
                    // null gives an empty ResponseMessage, while no message property at all gives
                    // REFUSE PAR TPE.
                    if (!string.Equals(replyStatus, "APPROVED", StringComparison.OrdinalIgnoreCase))
                    {
                        progress?.Report(new TpeProgressStatus { StepCode = "DECLINED", Message = "Transaction refusée par le TPE.", Percentage = 100, IsCompleted = true, IsSuccess = false });
                        return new TpePaymentResponse { Success = false, Status = "DECLINED", ResponseCode = reply.TryGetProperty("responseCode", out var rc) ? rc.GetString() : null, ResponseMessage = reply.TryGetProperty("message", out var msg) ? msg.GetString() ?? "" : "REFUSE PAR TPE", RawData = responseLine, Timestamp = DateTime.UtcNow };
                    }
                }

                progress?.Report(new TpeProgressStatus { StepCode = "APPROVED", Message = "Transaction TPE validée avec succès !", Percentage = 100, IsCompleted = true, IsSuccess = true });

                // On approval only authCode comes from the reply. The provider id is built locally
                // from the UTC date and a random number from 1000 to 9998, and the remaining
                // fields are fixed values.
                return new TpePaymentResponse
                {
                    Success = true,
                    Status = "APPROVED",
                    AuthorizationCode = authCode,
                    ProviderTransactionId = $"IP-{DateTime.UtcNow:yyyyMMdd}-{new Random().Next(1000, 9999)}",
                    CardScheme = "CB / VISA",
                    ApprovedAmount = request.Amount,
                    ResponseCode = "00",
                    ResponseMessage = "APPROUVE PAR TPE",
                    RawData = responseLine,
                    Timestamp = DateTime.UtcNow
                };
            }
            catch (OperationCanceledException)
            {
                // Caller cancellation and expiry of the device deadline both surface as
                // OperationCanceledException, so either one is reported as TIMEOUT with code TO.
                progress?.Report(new TpeProgressStatus { StepCode = "TIMEOUT", Message = "Délai d'attente du TPE dépassé ou annulé.", Percentage = 100, IsCompleted = true, IsSuccess = false });
                return new TpePaymentResponse { Success = false, Status = "TIMEOUT", ResponseCode = "TO", ResponseMessage = "Délai d'attente dépassé pour la réponse du TPE", Timestamp = DateTime.UtcNow };
            }
            catch (Exception ex)
            {
                // Any other failure, such as a refused connection, a socket error or a parse
                // error, becomes ERROR carrying the exception text.
                progress?.Report(new TpeProgressStatus { StepCode = "ERROR", Message = $"Erreur communication TPE : {ex.Message}", Percentage = 100, IsCompleted = true, IsSuccess = false });
                return new TpePaymentResponse { Success = false, Status = "ERROR", ResponseCode = "EX", ResponseMessage = ex.Message, Timestamp = DateTime.UtcNow };
            }
        }

        public Task<bool> CancelPaymentAsync(TpeDevice device, string transactionRef, CancellationToken ct = default)
        {
            return Task.FromResult(true);
        }
    }
}
