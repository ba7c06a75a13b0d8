/*
 * Records one fleet expense for a tenant, with amounts, a category, a payment method and status,
 * and optional links to a vehicle, driver, mission, supplier, cash movement, document and invoice.
 * Most of these links keep a name or number next to the Guid.
 */
using System;

namespace BravoLia.Core.Models
{
    public class FleetExpense
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public Guid TenantId { get; set; }

        public Guid? VehicleId { get; set; }
        public string? VehicleRegistration { get; set; }

        public Guid? DriverId { get; set; }
        public string? DriverName { get; set; }

        public Guid? MissionId { get; set; }
        public string? MissionNumber { get; set; }

        public string Category { get; set; } = "Carburant";
        public DateTime ExpenseDate { get; set; } = DateTime.UtcNow;

        public decimal Amount { get; set; } = 0m;
        public decimal TaxAmount { get; set; } = 0m;
        /// <summary>
        /// Computed on every read and never stored: Amount 100 and TaxAmount 19 give 119, and both
        /// amounts start at 0.
        /// </summary>
        public decimal TotalTtc => Amount + TaxAmount;

        public string PaymentMethod { get; set; } = "Espèces"; // Espèces, Carte, Virement, Avance, Société Fleet

        public Guid? CashMovementId { get; set; }
        public Guid? SupplierId { get; set; }
        public string? SupplierName { get; set; }

        public Guid? DocumentId { get; set; }
        public Guid? InvoiceId { get; set; }
        public string? InvoiceNumber { get; set; }

        public string? CostCenter { get; set; }
        public string? AccountingAccount { get; set; }

        public string? Reference { get; set; }
        public string? Notes { get; set; }
        /// <summary>
        /// Defaults to "PAID", so an expense counts as paid unless a caller sets another status.
        /// </summary>
        public string PaymentStatus { get; set; } = "PAID";

        public Guid? UserId { get; set; }
        public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    }
}
