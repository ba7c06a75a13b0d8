/*
 * Data contracts for a restaurant meal-card payment. The request carries tenant, store, terminal,
 * session and operator context, the amount and the capture details; the result reports the
 * outcome, transaction identifiers, amount, commission and net, and an optional stored transaction
 * record.
 */
using System;

namespace BravoLia.Application
{
    /// <summary>
    /// SaleId is nullable, so a request need not be tied to a sale; CardNumberOrToken and Barcode
    /// are both optional.
    /// </summary>
    public class RestaurantCardPaymentRequest
    {
        public Guid TenantId { get; set; }
        public Guid StoreId { get; set; }
        public Guid TerminalId { get; set; }
        public Guid SessionId { get; set; }
        public Guid? SaleId { get; set; }
        public Guid OperatorId { get; set; }
        public string OperatorCode { get; set; } = string.Empty;
        public string DocumentNumber { get; set; } = string.Empty;
        public decimal Amount { get; set; }
        
        /// <summary>
        /// Unless the caller sets them, these default to TPE-001 and SCAN, the same defaults the
        /// result class uses.
        /// </summary>
        public string PosTerminalIdentifier { get; set; } = "TPE-001";
        public string CaptureMethod { get; set; } = "SCAN";
        
        public string? CardNumberOrToken { get; set; }
        public string? Barcode { get; set; }
        
        public Guid UserId { get; set; }
        public string UserName { get; set; } = string.Empty;
    }

    public class RestaurantCardPaymentResult
    {
        public bool IsSuccess { get; set; }
        public string Status { get; set; } = "COMPLETED";
        public string OperatorCode { get; set; } = string.Empty;
        public string OperatorName { get; set; } = string.Empty;
        public string CardType { get; set; } = "Carte Repas";
        public string TransactionNumber { get; set; } = string.Empty;
        public string AuthorizationCode { get; set; } = string.Empty;
        
        public string PosTerminalIdentifier { get; set; } = "TPE-001";
        public string CaptureMethod { get; set; } = "SCAN";
        
        public decimal Amount { get; set; }
        public decimal CommissionAmount { get; set; }
        public decimal NetAmount { get; set; }
        
        /// <summary>
        /// Defaults to the UTC time at which the result object is created.
        /// </summary>
        public DateTime Timestamp { get; set; } = DateTime.UtcNow;
        public string? ErrorMessage { get; set; }
        
        public global::BravoLia.Core.Models.RestaurantCardTransaction? TransactionRecord { get; set; }
    }
}
