/*
 * Holds the data passed to and from a payment terminal adapter, and the contract that such
 * adapters implement. A caller fills a TpePaymentRequest and passes it with a TpeDevice to
 * ProcessPaymentAsync. That call can report TpeProgressStatus steps to an optional progress sink
 * and returns a TpePaymentResponse. TestConnectionAsync reports whether the device can be reached,
 * as a TpeTestResult.
 */
using System;
using System.IO.Ports;
using System.Net.Sockets;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using BravoLia.Core.Models;

namespace BravoLia.Hardware.Tpe
{
    public class TpeDetectionProgress
    {
        public int PercentComplete { get; set; }
        public string Message { get; set; } = "";
        /// <summary>
        /// Has no initializer, unlike the response timestamp, so it stays DateTime.MinValue unless
        /// the sender sets it.
        /// </summary>
        public DateTime Timestamp { get; set; }
    }

    #region DTOs de Transaction et Réponse (Modèles d'échanges de paiements)

    public class TpePaymentRequest
    {
        /// <summary>
        /// Each new request gets a distinct Guid at construction unless the caller overwrites it.
        /// </summary>
        public Guid TransactionId { get; set; } = Guid.NewGuid();
        public string TransactionNumber { get; set; } = string.Empty;
        public decimal Amount { get; set; }
        public string Currency { get; set; } = "DT"; // Devise par défaut en Tunisie
        public string CashierName { get; set; } = "Caissier";
        public Guid SaleId { get; set; }
        public string? CustomerReference { get; set; }
        public int TimeoutSeconds { get; set; } = 60;
    }

    public class TpePaymentResponse
    {
        public bool Success { get; set; }
        /// <summary>
        /// Together with Success defaulting to false, a response that is never filled in reads as a
        /// refusal, not an approval.
        /// </summary>
        public string Status { get; set; } = "DECLINED";
        public string? AuthorizationCode { get; set; }
        public string? ProviderTransactionId { get; set; }
        public string CardScheme { get; set; } = "CB";
        public string? CardMaskedPan { get; set; }
        public string? ResponseCode { get; set; }
        public string ResponseMessage { get; set; } = string.Empty;
        public decimal ApprovedAmount { get; set; }
        /// <summary>
        /// Holds the UTC time the object was created unless it is overwritten.
        /// </summary>
        public DateTime Timestamp { get; set; } = DateTime.UtcNow;
        public string? RawData { get; set; }
    }

    public class TpeTestResult
    {
        public bool Success { get; set; }
        /// <summary>
        /// An unpopulated test result reads as failed and offline.
        /// </summary>
        public string Status { get; set; } = "OFFLINE";
        public long LatencyMs { get; set; }
        public string Message { get; set; } = string.Empty;
        public string? DetectedModel { get; set; }
        public string? DetectedFirmware { get; set; }
        public string? DetectedTid { get; set; }
        public string? DetectedSerialNumber { get; set; }
    }

    public class TpeProgressStatus
    {
        public int Percentage { get; set; }
        public string StepCode { get; set; } = string.Empty;
        public string Message { get; set; } = string.Empty;
        public bool IsCompleted { get; set; }
        public bool IsSuccess { get; set; }
    }

    #endregion

    #region Interfaces des Adaptateurs TPE

    /// <summary>
    /// Contrat d'Adaptateur TPE (Interface Agnostique).
    /// </summary>
    public interface ITpeProviderAdapter
    {
        string ProtocolName { get; }
        Task<TpeTestResult> TestConnectionAsync(TpeDevice device, CancellationToken ct = default);
        /// <summary>
        /// Passing null for progress means no step updates are sent.
        /// </summary>
        Task<TpePaymentResponse> ProcessPaymentAsync(TpeDevice device, TpePaymentRequest request, IProgress<TpeProgressStatus>? progress = null, CancellationToken ct = default);
        /// <summary>
        /// Identifies the payment by a string reference rather than by the request object, and
        /// reports the outcome only as a bool.
        /// </summary>
        Task<bool> CancelPaymentAsync(TpeDevice device, string transactionRef, CancellationToken ct = default);
    }

    #endregion
}
