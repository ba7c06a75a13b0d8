/*
 * Plain data holders: a dossier groups one customer with lists of their quotes, delivery notes,
 * invoices, credit notes, sales, returns, account entries and loyalty ledger rows, and a tier
 * defines a loyalty level by points threshold and discount rate. Every list starts as an empty
 * list rather than null, so callers can add to it or enumerate it without a null check.
 */
using System;
using System.Collections.Generic;

namespace BravoLia.Core.Models
{
    public class CustomerDossier
    {
        public Customer Customer { get; set; } = new();
        public List<Quote> Quotes { get; set; } = new();
        public List<DeliveryNote> DeliveryNotes { get; set; } = new();
        public List<Invoice> Invoices { get; set; } = new();
        public List<CreditNote> CreditNotes { get; set; } = new();
        public List<Sale> Sales { get; set; } = new();
        public List<ReturnRecord> Returns { get; set; } = new();
        public List<CustomerAccountEntry> AccountEntries { get; set; } = new();
        public List<LoyaltyLedger> LoyaltyLedgers { get; set; } = new();
    }

    public class LoyaltyTier
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public string Name { get; set; } = "BRONZE";
        /// <summary>
        /// With no initializer, a new tier requires 0 points and gives a 0 percent discount until
        /// both are set.
        /// </summary>
        public int MinPointsRequired { get; set; }
        public decimal DiscountRatePercent { get; set; }
        public string Color { get; set; } = "#CD7F32";
        public bool IsActive { get; set; } = true;
    }

    public class LoyaltyLedger
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public Guid CustomerId { get; set; }
        public string? CustomerName { get; set; }
        public string? CustomerPhone { get; set; }
        public Guid? SaleId { get; set; }
        /// <summary>
        /// Points earned and points spent are kept as two separate non-negative-looking counts on
        /// one row rather than a signed delta, and SaleId is nullable so a row need not be tied to
        /// a sale.
        /// </summary>
        public int PointsEarned { get; set; }
        public int PointsSpent { get; set; }
        public string Reason { get; set; } = string.Empty;
        public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    }
}
