/*
 * Stands in for a real payment terminal by implementing ITpeProviderAdapter with timed delays and
 * made-up results. TestConnectionAsync waits 250 ms and reports the device online, echoing its
 * configured identifiers. ProcessPaymentAsync reports five progress steps with fixed delays, then
 * returns an approval with a random authorization code, reference and card suffix. Cancellation or
 * any other exception becomes a failed response rather than being thrown. CancelPaymentAsync
 * returns true without using its arguments.
 */
using BravoLia.Core.Models;
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

namespace BravoLia.Hardware.Tpe
{
    public class SimulatedTpeAdapter : ITpeProviderAdapter
    {
        public string ProtocolName => "SIMULATOR_TEST";

        public async Task<TpeTestResult> TestConnectionAsync(TpeDevice device, CancellationToken ct = default)
        {
            // LatencyMs is measured around the delay, so it is at least about 250 ms. Cancelling
            // ct throws out of this method, since nothing here catches it.
            var sw = Stopwatch.StartNew();
            await Task.Delay(250, ct); // Latency simulation
            sw.Stop();

            // When Model or SerialNumber is null or empty, fixed simulator values are used
            // instead. The firmware is always the same constant.
            return new TpeTestResult
            {
                Success = true,
                Status = "ONLINE",
                Message = $"Connexion réussie avec le simulateur {device.Brand} {device.Model} (TID: {device.TerminalIdTid})",
                LatencyMs = sw.ElapsedMilliseconds,
                DetectedModel = string.IsNullOrEmpty(device.Model) ? "SIM-A920" : device.Model,
                DetectedFirmware = "v2.4.1-SIM",
                DetectedTid = device.TerminalIdTid,
                DetectedSerialNumber = string.IsNullOrEmpty(device.SerialNumber) ? "SN-SIM-998877" : device.SerialNumber
            };
        }

        public async Task<TpePaymentResponse> ProcessPaymentAsync(TpeDevice device, TpePaymentRequest request, IProgress<TpeProgressStatus>? progress = null, CancellationToken ct = default)
        {
            // Every delay takes ct, so cancelling at any step ends in the
            // OperationCanceledException handler. The delays add up to 2.6 s before approval.
            try
            {
                progress?.Report(new TpeProgressStatus { StepCode = "CONNECTING", Message = $"Connexion au TPE ({device.Name} - {device.Brand} {device.Model})...", Percentage = 15 });
                await Task.Delay(400, ct);

                progress?.Report(new TpeProgressStatus { StepCode = "WAITING_CARD", Message = "Veuillez insérer ou présenter la carte bancaire (Sans Contact / Puce)...", Percentage = 35 });
                await Task.Delay(600, ct);

                progress?.Report(new TpeProgressStatus { StepCode = "READING_CHIP", Message = "Lecture de la puce EMV en cours... Patientez.", Percentage = 55 });
                await Task.Delay(500, ct);

                progress?.Report(new TpeProgressStatus { StepCode = "PIN_ENTRY", Message = "Saisie du code confidentiel sur le terminal TPE... [****]", Percentage = 75 });
                await Task.Delay(600, ct);

                progress?.Report(new TpeProgressStatus { StepCode = "AUTHORIZING", Message = $"Demande d'autorisation bancaire auprès de {device.AcquirerBank} ({request.Amount:0.000} {request.Currency})...", Percentage = 90 });
                await Task.Delay(500, ct);

                // Simulation response approved
                var random = new Random();
                // Next excludes its upper bound, so the authorization number always has six
                // digits, and the reference and PAN suffixes have four. The masked PAN is twelve
                // asterisks plus those four digits, sixteen characters in all.
                string authCode = $"AUTH-{random.Next(100000, 999999)}";
                string txnRef = $"TXN-{DateTime.UtcNow:yyyyMMdd}-{random.Next(1000, 9999)}";
                string panSuffix = random.Next(1000, 9999).ToString();

                progress?.Report(new TpeProgressStatus { StepCode = "APPROVED", Message = "Paiement validé par le terminal TPE !", Percentage = 100, IsCompleted = true, IsSuccess = true });

                return new TpePaymentResponse
                {
                    Success = true,
                    Status = "APPROVED",
                    AuthorizationCode = authCode,
                    ProviderTransactionId = txnRef,
                    CardScheme = "CB / VISA",
                    CardMaskedPan = "************" + panSuffix,
                    ApprovedAmount = request.Amount,
                    ResponseCode = "00",
                    ResponseMessage = "TRANSACTION APPROUVEE",
                    Timestamp = DateTime.UtcNow,
                    RawData = $"SIM_EMV_APPROVED|AUTH={authCode}|TID={device.TerminalIdTid}|MID={device.MerchantIdMid}"
                };
            }
            catch (OperationCanceledException)
            {
                // Reached when ct is cancelled during any delay, because the TaskCanceledException
                // from Task.Delay derives from OperationCanceledException. The response carries
                // code 99 and no amount or card data.
                progress?.Report(new TpeProgressStatus { StepCode = "CANCELLED", Message = "Paiement annulé par l'opérateur.", Percentage = 100, IsCompleted = true, IsSuccess = false });
                return new TpePaymentResponse { Success = false, Status = "CANCELLED", ResponseCode = "99", ResponseMessage = "Transaction annulée à la caisse", Timestamp = DateTime.UtcNow };
            }
            catch (Exception ex)
            {
                // Any other failure is reported with code 96 and the exception text instead of
                // propagating. One example is a null device or request dereferenced while building
                // a progress message.
                progress?.Report(new TpeProgressStatus { StepCode = "ERROR", Message = $"Erreur TPE : {ex.Message}", Percentage = 100, IsCompleted = true, IsSuccess = false });
                return new TpePaymentResponse { Success = false, Status = "ERROR", ResponseCode = "96", ResponseMessage = ex.Message, Timestamp = DateTime.UtcNow };
            }
        }

        public Task<bool> CancelPaymentAsync(TpeDevice device, string transactionRef, CancellationToken ct = default)
        {
            // Ignores the device, reference and ct, and completes synchronously with true.
            return Task.FromResult(true);
        }
    }
}
