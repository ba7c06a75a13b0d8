/*
 * One withholding-tax rule: rate, calculation base, amount limits, matching criteria, priority and
 * validity window. Fields are only stored here; choosing which rule applies is left to callers.
 */
using System;

namespace BravoLia.Core.Models;

public class WithholdingTaxRule
{
    public string Id { get; set; } = Guid.NewGuid().ToString();
    public string TenantId { get; set; } = "default";
    /// <summary>
    /// Code and Name default to null, and the null-forgiving operator only hides the compiler
    /// warning, so they must be set before use.
    /// </summary>
    public string Code { get; set; } = null!;
    public string Name { get; set; } = null!;
    public string? Description { get; set; }
    public string Category { get; set; } = "HONORAIRES";
    public string TaxType { get; set; } = "IRPP_IS";
    public decimal Rate { get; set; }
    public string CalculationBase { get; set; } = "HT";
    public decimal MinimumAmount { get; set; }
    public decimal? MaximumAmount { get; set; }
    public string? ResidentStatus { get; set; }
    public string? TaxpayerType { get; set; }
    public string? SupplierType { get; set; }
    public bool PublicMarket { get; set; }
    public int Priority { get; set; } = 100;
    /// <summary>
    /// A new rule starts from this fixed effective date, not its creation time.
    /// </summary>
    public DateTime EffectiveFrom { get; set; } = new DateTime(2026, 1, 1);
    public DateTime? EffectiveTo { get; set; }
    public bool IsActive { get; set; } = true;
    public string? LegalReference { get; set; }
    public string? Notes { get; set; }
    public bool IsDemoSeed { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
}
