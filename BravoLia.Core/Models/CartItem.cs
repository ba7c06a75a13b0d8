/*
 * Holds one cart line: the product, quantity, prices, tax rate and discount, and derives the line
 * total and a promotion badge from them.
 */
using System;

namespace BravoLia.Core.Models;

/// <summary>Ligne de panier OOB avec les calculs calculés côté moteur C#</summary>
public class CartItem
{
    public Product Product { get; set; } = new();
    public decimal Quantity { get; set; } = 1m;
    public decimal UnitPrice { get; set; }
    public decimal OriginalUnitPrice { get; set; }
    public decimal TaxRate { get; set; } = 19m;
    public decimal DiscountAmount { get; set; } = 0m;
    public string? Notes { get; set; }
    public string? PromotionName { get; set; }
    public string? PromotionCode { get; set; }

    public bool IsPromotionApplied => DiscountAmount > 0;

    public string PromotionBadgeText =>
        string.IsNullOrEmpty(PromotionName)
            ? (DiscountAmount > 0 ? $"-{DiscountAmount:N3} DT" : "")
            : $"🏷 {PromotionName} (-{DiscountAmount:N3} DT)";

    /// <summary>
    /// The discount comes off the whole line, not each unit, and the result is floored at zero: 2 ×
    /// 5.000 − 12 gives 0, not −2.
    /// </summary>
    public decimal TotalLine => Math.Max(0, (Quantity * UnitPrice) - DiscountAmount);
}
