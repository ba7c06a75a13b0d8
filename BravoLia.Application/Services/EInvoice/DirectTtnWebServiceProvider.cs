/*
 * Defines the result shape shared by TTN providers, along with the web-service mode.
 * SubmitInvoiceAsync checks the tenant configuration, then builds a unique reference, an
 * acknowledgment id and a QR payload locally, and returns them as ACCEPTED. Status and cancel
 * requests echo the reference back with a fixed status.
 */
using System;
using System.Threading.Tasks;
using BravoLia.Core.Models;

namespace BravoLia.Application.Services.EInvoice
{
    public class TtnSubmissionResult
    {
        public bool Success { get; set; }
        public string TtnUniqueReference { get; set; }
        public string AcknowledgmentId { get; set; }
        public string QrCodeData { get; set; }
        /// <summary>
        /// Status starts as SUBMITTED and IsRetryable as true. Results that fail on configuration
        /// set IsRetryable to false explicitly.
        /// </summary>
        public string Status { get; set; } = "SUBMITTED";
        public string ErrorCode { get; set; }
        public string ErrorMessage { get; set; }
        public bool IsRetryable { get; set; } = true;
    }

    public class DirectTtnWebServiceProvider : ITtnProvider
    {
        public string ConnectionMode => "WEBSERVICE";

        public async Task<TtnSubmissionResult> SubmitInvoiceAsync(string signedXml, string idempotencyKey, TenantEInvoiceConfiguration config)
        {
            // Yields so the work continues asynchronously before any check runs.
            await Task.Yield();

            if (config == null || !config.TtnEnabled)
            {
                // Configuration errors are marked not retryable, since resubmitting with the same
                // settings returns the same result.
                return new TtnSubmissionResult
                {
                    Success = false,
                    ErrorCode = "TTN_DISABLED",
                    ErrorMessage = "L'adhésion TTN / El Fatoora n'est pas activée pour cette entreprise dans les paramètres.",
                    IsRetryable = false
                };
            }

            // 1. Orientation URL
            bool isProd = config.TtnEnvironment == "PRODUCTION";

            // 2. Vérifier l'identifiant adhérent
            if (string.IsNullOrWhiteSpace(config.TtnCustomerId))
            {
                return new TtnSubmissionResult
                {
                    Success = false,
                    ErrorCode = "TTN_CUSTOMER_ID_REQUIRED",
                    ErrorMessage = "Le numéro d'adhérent TTN est obligatoire.",
                    IsRetryable = false
                };
            }

            // Only the exact string PRODUCTION gives TTN-PROD. Null or any other value, including
            // other casing, gives TTN-TEST.
            string prefix = isProd ? "TTN-PROD" : "TTN-TEST";
            // The reference is the prefix, the UTC date as yyyyMMdd, then the first 8 of the 32
            // hex digits of a new GUID in upper case, giving the form TTN-TEST-yyyyMMdd-XXXXXXXX.
            string uniqueRef = $"{prefix}-{DateTime.UtcNow:yyyyMMdd}-{Guid.NewGuid().ToString("N").Substring(0, 8).ToUpperInvariant()}";
            // ACK- is followed by 12 upper-case hex digits from a second new GUID.
            string ackId = "ACK-" + Guid.NewGuid().ToString("N").Substring(0, 12).ToUpperInvariant();
            // The QR payload carries the new reference and the tenant's TaxId as query values.
            string qrCode = $"https://caisse.pos-vendor.example/verify/einvoice?ref={uniqueRef}&taxId={config.TaxId}";

            return new TtnSubmissionResult
            {
                Success = true,
                TtnUniqueReference = uniqueRef,
                AcknowledgmentId = ackId,
                QrCodeData = qrCode,
                Status = "ACCEPTED"
            };
        }

        public async Task<TtnSubmissionResult> GetInvoiceStatusAsync(string ttnReference, TenantEInvoiceConfiguration config)
        {
            await Task.Yield();
            return new TtnSubmissionResult
            {
                Success = true,
                TtnUniqueReference = ttnReference,
                Status = "ACCEPTED"
            };
        }

        public async Task<TtnSubmissionResult> CancelInvoiceAsync(string ttnReference, string reason, TenantEInvoiceConfiguration config)
        {
            await Task.Yield();
            return new TtnSubmissionResult
            {
                Success = true,
                TtnUniqueReference = ttnReference,
                Status = "CANCELLED"
            };
        }
    }
}
