/*
 * Drives a payment terminal through a serial COM port. TestConnectionAsync checks that the port
 * exists and can be opened. ProcessPaymentAsync opens the port, writes one ASCII sale frame,
 * blocks on a single read and maps the reply's leading response code to an approved, declined,
 * timeout or error response. Both methods run their blocking port work inside Task.Run and default
 * a blank ComPort to COM1. Port settings are fixed at 8 data bits, no parity and one stop bit,
 * with 9600 baud when BaudRate is zero or less.
 */
using BravoLia.Core.Models;
using System;
using System.Diagnostics;
using System.IO.Ports;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace BravoLia.Hardware.Tpe
{
    /// <summary>
    /// Adaptateur TPE USB-Série (COM)
    /// </summary>
    public class SerialComTpeAdapter : ITpeProviderAdapter
    {
        public string ProtocolName => "CONCERT_CB52_SERIAL";

        public async Task<TpeTestResult> TestConnectionAsync(TpeDevice device, CancellationToken ct = default)
        {
            var sw = Stopwatch.StartNew();
            string portName = string.IsNullOrWhiteSpace(device.ComPort) ? "COM1" : device.ComPort.ToUpperInvariant();

            // The token passed to Task.Run only stops the work from starting, and nothing inside
            // the lambda observes it. A token cancelled beforehand makes the await throw rather
            // than return a result.
            return await Task.Run(() =>
            {
                try
                {
                    // Checking the installed port names first yields an OFFLINE message that lists
                    // the ports which do exist, instead of relying on the exception from Open.
                    var availablePorts = SerialPort.GetPortNames();
                    if (!Array.Exists(availablePorts, p => p.Equals(portName, StringComparison.OrdinalIgnoreCase)))
                    {
                        sw.Stop();
                        return new TpeTestResult
                        {
                            Success = false,
                            Status = "OFFLINE",
                            Message = $"Port série {portName} introuvable sur ce poste. Ports disponibles : {string.Join(", ", availablePorts)}",
                            LatencyMs = sw.ElapsedMilliseconds
                        };
                    }

                    // Nothing is read or written here, so success only means that Open worked;
                    // disposal at the end of the lambda closes the port again.
                    using var port = new SerialPort(portName, device.BaudRate > 0 ? device.BaudRate : 9600, Parity.None, 8, StopBits.One)
                    {
                        ReadTimeout = 2000,
                        WriteTimeout = 2000
                    };

                    port.Open();
                    sw.Stop();

                    return new TpeTestResult
                    {
                        Success = true,
                        Status = "ONLINE",
                        Message = $"Port série {portName} ouvert avec succès à {port.BaudRate} bauds.",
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
                        Message = $"Erreur accès port série {portName} : {ex.Message}",
                        LatencyMs = sw.ElapsedMilliseconds
                    };
                }
            }, ct);
        }

        public async Task<TpePaymentResponse> ProcessPaymentAsync(TpeDevice device, TpePaymentRequest request, IProgress<TpeProgressStatus>? progress = null, CancellationToken ct = default)
        {
            string portName = string.IsNullOrWhiteSpace(device.ComPort) ? "COM1" : device.ComPort.ToUpperInvariant();

            return await Task.Run(() =>
            {
                try
                {
                    progress?.Report(new TpeProgressStatus { StepCode = "CONNECTING", Message = $"Ouverture port {portName}...", Percentage = 20 });

                    // ReadTimeout bounds the wait for the terminal's reply: TimeoutSeconds 45
                    // gives 45000 ms, and 0 or less gives 60000 ms. Writes give up after 3 s.
                    using var port = new SerialPort(portName, device.BaudRate > 0 ? device.BaudRate : 9600, Parity.None, 8, StopBits.One)
                    {
                        ReadTimeout = (device.TimeoutSeconds > 0 ? device.TimeoutSeconds : 60) * 1000,
                        WriteTimeout = 3000
                    };

                    port.Open();

                    progress?.Report(new TpeProgressStatus { StepCode = "WAITING_CARD", Message = $"Montant {request.Amount:0.000} {request.Currency} transmis au TPE ({portName}). Présentez la carte.", Percentage = 45 });

                    // Message série envoyé au TPE (Code transaction VENTE + Montant + Devise)
                    long amountMillimes = (long)Math.Round(request.Amount * 1000);
                    // The frame is 01, then the amount in thousandths padded to at least eight
                    // digits, then the currency text, with no terminator: 12.345 becomes 12345, so
                    // the frame starts 0100012345. Math.Round uses its default half-to-even mode.
                    // Amounts of 100000.000 or more produce a longer amount field, since D8 pads
                    // but does not truncate.
                    string cmd = $"01{amountMillimes:D8}{request.Currency}";
                    byte[] buffer = Encoding.ASCII.GetBytes(cmd);
                    port.Write(buffer, 0, buffer.Length);

                    progress?.Report(new TpeProgressStatus { StepCode = "AUTHORIZING", Message = "En attente de saisie carte/PIN sur le TPE...", Percentage = 70 });

                    // Attente lecture retour TPE (bloquant jusqu'au timeout série ou retour TPE)
                    byte[] readBuffer = new byte[256];
                    // Read returns as soon as any bytes are available, up to 256 of them. If
                    // nothing arrives within ReadTimeout it throws TimeoutException, which the
                    // first catch turns into TIMEOUT.
                    int bytesRead = port.Read(readBuffer, 0, readBuffer.Length);
                    string responseStr = Encoding.ASCII.GetString(readBuffer, 0, bytesRead);

                    // Le TPE répond par son code réponse : « 00 » est un accord ; tout autre code,
                    // ou une réponse trop courte pour en porter un, est un refus.
                    if (!responseStr.StartsWith("00"))
                    {
                        progress?.Report(new TpeProgressStatus { StepCode = "DECLINED", Message = "Transaction refusée par le TPE.", Percentage = 100, IsCompleted = true, IsSuccess = false });
                        // ResponseCode keeps the first two characters when there are at least two,
                        // so a reply starting 05 gives 05, while a one-character or empty reply
                        // gives null.
                        return new TpePaymentResponse { Success = false, Status = "DECLINED", ResponseCode = responseStr.Length >= 2 ? responseStr.Substring(0, 2) : null, ResponseMessage = "REFUS CARTE", RawData = responseStr, Timestamp = DateTime.UtcNow };
                    }

                    progress?.Report(new TpeProgressStatus { StepCode = "APPROVED", Message = "Paiement TPE série validé !", Percentage = 100, IsCompleted = true, IsSuccess = true });

                    // The reply is used only for the status check and RawData. The provider id
                    // comes from the UTC date and a random number, and the other fields are fixed
                    // values.
                    return new TpePaymentResponse
                    {
                        Success = true,
                        Status = "APPROVED",
                        ProviderTransactionId = $"SER-{DateTime.UtcNow:yyyyMMdd}-{new Random().Next(1000, 9999)}",
                        CardScheme = "CB",
                        ApprovedAmount = request.Amount,
                        ResponseCode = "00",
                        ResponseMessage = "ACCORD CARTE",
                        RawData = responseStr,
                        Timestamp = DateTime.UtcNow
                    };
                }
                catch (TimeoutException)
                {
                    progress?.Report(new TpeProgressStatus { StepCode = "TIMEOUT", Message = "Délai d'attente du TPE dépassé.", Percentage = 100, IsCompleted = true, IsSuccess = false });
                    return new TpePaymentResponse { Success = false, Status = "TIMEOUT", ResponseCode = "TO", ResponseMessage = "Timeout port série TPE", Timestamp = DateTime.UtcNow };
                }
                catch (Exception ex)
                {
                    // A write that exceeds its 3 s timeout is reported as TIMEOUT above. Other
                    // failures, such as Open failing on a busy or missing port, arrive here as
                    // ERROR with the exception text.
                    progress?.Report(new TpeProgressStatus { StepCode = "ERROR", Message = $"Erreur port série : {ex.Message}", Percentage = 100, IsCompleted = true, IsSuccess = false });
                    return new TpePaymentResponse { Success = false, Status = "ERROR", ResponseCode = "EX", ResponseMessage = ex.Message, Timestamp = DateTime.UtcNow };
                }
            }, ct);
        }

        public Task<bool> CancelPaymentAsync(TpeDevice device, string transactionRef, CancellationToken ct = default)
        {
            return Task.FromResult(true);
        }
    }
}
