/*
 * Describes a sellable or stocked item with pricing, tax, stock thresholds and kitchen routing,
 * and derives margin, stock status and type labels for display. The derived members read only
 * stored fields of the same object. Changing SellingPrice, PmpCost, PurchasePrice, CurrentStock,
 * MinStock or ProductType therefore changes their results immediately.
 */
using System;

namespace BravoLia.Core.Models
{
    public class Product
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public Guid TenantId { get; set; }
        public string Sku { get; set; } = string.Empty;
        public string Barcode { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public string? Description { get; set; }
        public Guid CategoryId { get; set; }
        public Guid? BrandId { get; set; }
        public Guid UnitId { get; set; }
        public decimal PurchasePrice { get; set; }
        public decimal SellingPrice { get; set; }
        public decimal TaxRate { get; set; } = 19.0m;
        public string ProductType { get; set; } = "Simple"; // Simple, RawMaterial, Composite, Pack, Service, Variant
        public Guid? ParentProductId { get; set; }
        public string? AttributesJson { get; set; }
        public bool TrackStock { get; set; } = true;
        public bool AllowNegativeStock { get; set; }
        public bool IsActive { get; set; } = true;
        public string? ImageUrl { get; set; }
        public bool IsFavorite { get; set; }
        public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
        public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;

        // Kitchen Broadcast Station code
        public bool RequiresPreparation { get; set; }
        public string KitchenStationCode { get; set; } = "CUISINE"; // Default fallback

        // Professional Stock & Logistics Mapping (v6 Migration)
        public decimal CurrentStock { get; set; }
        public decimal MinStock { get; set; } = 5.0m;
        public decimal MaxStock { get; set; } = 500.0m;
        public decimal ConversionFactor { get; set; } = 1.0m;
        public int LeadTimeDays { get; set; } = 2;
        public decimal PmpCost { get; set; }
        public int ExpiryAlertDays { get; set; } = 30;
        public bool ManageExpiry { get; set; }
        public bool AvailableForSale { get; set; } = true;
        public bool AvailableInPos { get; set; } = true;
        public string BomDeductionMode { get; set; } = "AT_FABRICATION";

        // Dynamic UI UX Properties
        public string? CategoryName { get; set; }
        public string? UnitCode { get; set; }
        public string? BrandName { get; set; }
        /// <summary>
        /// Cost falls back to PurchasePrice when PmpCost is zero or less. Example: SellingPrice 10
        /// and PmpCost 6 give 4.000; PmpCost 0 and PurchasePrice 7 give 3.000. A SellingPrice of
        /// zero or less yields 0.
        /// </summary>
        public decimal MarginAmount => SellingPrice > 0 ? Math.Round(SellingPrice - (PmpCost > 0 ? PmpCost : PurchasePrice), 3) : 0;
        /// <summary>
        /// Uses the same cost choice as MarginAmount, divided by SellingPrice; the SellingPrice
        /// check also prevents division by zero. Example: price 10 and cost 6 give 40.0, rounded to
        /// one decimal.
        /// </summary>
        public decimal MarginPercent => SellingPrice > 0 ? Math.Round(((SellingPrice - (PmpCost > 0 ? PmpCost : PurchasePrice)) / SellingPrice) * 100, 1) : 0;
        /// <summary>
        /// The checks run in order, so stock at or below zero wins over the low threshold. With
        /// MinStock 5, stock of 0 gives red, 5 gives amber and 6 gives green. StockStatusText uses
        /// the same thresholds.
        /// </summary>
        public string StockStatusBadgeColor => CurrentStock <= 0 ? "#EF4444" : (CurrentStock <= MinStock ? "#F59E0B" : "#10B981");
        public string StockStatusText => CurrentStock <= 0 ? "Rupture" : (CurrentStock <= MinStock ? "Stock Faible" : "Normal");
        /// <summary>
        /// Matching is exact and case-sensitive. "Simple", "Variant" and any unknown value share
        /// the default colour, while ProductTypeDisplay gives "Variant" its own label.
        /// </summary>
        public string ProductTypeBadgeColor => ProductType switch
        {
            "RawMaterial" => "#F59E0B", // Amber
            "Composite" => "#8B5CF6",   // Violet
            "Pack" => "#EC4899",         // Rose
            "Service" => "#06B6D4",      // Cyan
            _ => "#3B82F6"               // Blue
        };
        public string ProductTypeDisplay => this.ProductType switch
        {
            "RawMaterial" => "🌾 Matière Première",
            "Composite" => "🥣 Produit Composé (BOM)",
            "Pack" => "🎁 Pack Commercial",
            "Service" => "⚡ Service",
            "Variant" => "🎨 Variante",
            _ => "📦 Produit Simple"
        };

        // Procurement & Book Lot Metrics
        public Guid? SupplierId { get; set; }
        public string? SupplierName { get; set; }
        public string? SupplierSku { get; set; }
        public string? Location { get; set; }
        public string? PurchaseUnit { get; set; }
        public decimal WholesalePrice { get; set; }
    }
}
