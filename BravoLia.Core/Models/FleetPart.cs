/*
 * Describes one spare part in a tenant's stock, with its price, the quantity on hand, a minimum
 * threshold and a stock badge derived from both.
 */
using System;

namespace BravoLia.Core.Models
{
    public class FleetPart
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public Guid TenantId { get; set; }

        public string Reference { get; set; } = string.Empty;
        public string Designation { get; set; } = string.Empty;
        public string Category { get; set; } = "Filtre"; // Filtre, Plaquette, Courroie, Batterie, Pneu, Autre
        public string Unit { get; set; } = "Pièce";

        public decimal UnitPrice { get; set; } = 0m;

        public decimal StockQuantity { get; set; } = 0m;
        public decimal MinStockQuantity { get; set; } = 2m;

        public string? VehicleCompatibility { get; set; } // e.g., "DAF XF, MAN TGX, Renault T440"
        public bool IsActive { get; set; } = true;
        public DateTime CreatedAt { get; set; } = DateTime.UtcNow;

        /// <summary>
        /// Equality counts as low stock: stock 2 with minimum 2 shows the warning, and a new part
        /// (0 against the default minimum 2) starts as low.
        /// </summary>
        public string StockBadge => StockQuantity <= MinStockQuantity ? "⚠️ Stock Bas" : "✅ En Stock";
    }
}
