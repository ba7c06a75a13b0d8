/*
 * Tracks the QR code issued for a sale ticket: its token, verification URL, status and scan count
 * with the last scan time. It also holds the cashback amount and loyalty points attached to the
 * code. Each of those has its own claimed flag and nullable claim time, so cashback and points can
 * be claimed separately.
 */
using System;
using System.Collections.Generic;

namespace BravoLia.Core.Models
{
    public class SaleQrCode
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public Guid TenantId { get; set; }
        public Guid SaleId { get; set; }
        public string TicketNumber { get; set; } = string.Empty;
        public string QrToken { get; set; } = string.Empty;
        public string Status { get; set; } = string.Empty;
        public string VerificationUrl { get; set; } = string.Empty;
        public decimal CashbackAmount { get; set; }
        public bool CashbackClaimed { get; set; }
        public DateTime? CashbackClaimedAt { get; set; }
        public int LoyaltyPoints { get; set; }
        public bool LoyaltyClaimed { get; set; }
        public DateTime? LoyaltyClaimedAt { get; set; }
        public int ScanCount { get; set; }
        public DateTime? LastScannedAt { get; set; }
        public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
        public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
    }
}
