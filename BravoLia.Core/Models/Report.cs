/*
 * Report models: a filter whose nullable fields mean no restriction, a per-sale row that derives
 * margin and formatted amounts from its stored totals, and a generic summary row with numbered
 * metric slots. The rows only format what they are given; totals and cost are filled by the
 * caller.
 */
namespace BravoLia.Core.Models;

// ═══════════════════════════════════════════════════════════════════════════
// 1. FILTRE UNIVERSEL DE RAPPORTS MULTI-ENTITÉS (V2.5 / V3.0 DEV EPRESS)
// ═══════════════════════════════════════════════════════════════════════════
public class UniversalReportFilter
{
    public string? PeriodPreset { get; set; } // TODAY, YESTERDAY, 7_DAYS, MONTH, YEAR, CUSTOM
    /// <summary>
    /// Not nullable, so an unset start or end is DateTime.MinValue rather than null; PeriodPreset
    /// does not fill them here.
    /// </summary>
    public DateTime StartDate { get; set; }
    public DateTime EndDate { get; set; }

    public Guid? StoreId { get; set; }
    public Guid? CategoryId { get; set; }
    public Guid? CustomerId { get; set; }
    public Guid? SupplierId { get; set; }
    public Guid? UserId { get; set; }
    public Guid? ProductId { get; set; }

    public string? PaymentMethod { get; set; } // CASH, CARD, CHEQUE, VIREMENT, TRAITE, CREDIT
    public string? SaleType { get; set; } // COMMERCIAL, POS, RETURN
    public string? SearchQuery { get; set; }
    public string? ViewMode { get; set; }
}

// ═══════════════════════════════════════════════════════════════════════════
// 2. RAPPORT ANALYTIQUE DES VENTES DÉTAILLÉ
// ═══════════════════════════════════════════════════════════════════════════
public class DetailedSaleReportRow
{
    public Guid Id { get; set; }
    public string DocumentNumber { get; set; } = string.Empty;
    public DateTime CreatedAt { get; set; }
    /// <summary>
    /// Formats the stored time as is, with no time zone conversion.
    /// </summary>
    public string FormattedDate => CreatedAt.ToString("dd/MM/yyyy HH:mm");

    public Guid? CustomerId { get; set; }
    public string CustomerName { get; set; } = "Client Passager";
    public int LoyaltyPoints { get; set; }
    /// <summary>
    /// Points appear only when positive: "Client Passager" with 120 points gives "Client Passager
    /// (🎁 120 pts)", with 0 just the name.
    /// </summary>
    public string CustomerLoyaltyInfo => LoyaltyPoints > 0 ? $"{CustomerName} (🎁 {LoyaltyPoints} pts)" : CustomerName;

    public Guid UserId { get; set; }
    public string UserName { get; set; } = "Administrateur";
    public int ItemCount { get; set; }
    public decimal TotalQuantity { get; set; }

    public decimal SubTotal { get; set; }
    public decimal DiscountTotal { get; set; }
    public decimal TaxTotal { get; set; }
    public decimal TotalAmount { get; set; }

    public decimal TotalCostPmp { get; set; }
    /// <summary>
    /// Clamped at zero: a total of 100 with a cost of 120 gives 0, not -20.
    /// </summary>
    public decimal MarginAmount => Math.Max(0, TotalAmount - TotalCostPmp);
    /// <summary>
    /// Percentage of the clamped margin over the total, e.g. total 100 and cost 60 give 40; a zero
    /// or negative total returns 0 and so avoids dividing by zero.
    /// </summary>
    public decimal MarginRate => TotalAmount > 0 ? (MarginAmount / TotalAmount) * 100 : 0;

    public string PrimaryPaymentMethod { get; set; } = "Espèces";
    public string PaymentBadge { get; set; } = "💵 Espèces";
    public string PaymentBadgeColor { get; set; } = "#059669";

    public string ItemsSummary { get; set; } = string.Empty;
    public string Status { get; set; } = "COMPLETED";

    public string FormattedTotal => $"{TotalAmount:N3} DT";
    /// <summary>
    /// The "0.#" format drops a trailing zero, so a rate of 40 prints as "40%" and 12.5 as "12.5%".
    /// </summary>
    public string FormattedMargin => $"{MarginAmount:N3} DT ({MarginRate:0.#}%)";
    /// <summary>
    /// Any discount of zero or less prints the fixed text "0.000 DT", whose dot does not follow the
    /// current culture the way N3 does.
    /// </summary>
    public string FormattedDiscount => DiscountTotal > 0 ? $"-{DiscountTotal:N3} DT" : "0.000 DT";
    public string FormattedTax => $"{TaxTotal:N3} DT";
    public string StatusLabel => Status == "COMPLETED" ? "Complétée" : Status == "CANCELLED" ? "Annulée" : Status;
    /// <summary>
    /// Only COMPLETED gets the first color; CANCELLED and every other status share the second.
    /// </summary>
    public string StatusColor => Status == "COMPLETED" ? "#10B981" : "#EF4444";
}

// ═══════════════════════════════════════════════════════════════════════════
// 3. LIGNE DE RAPPORT SYNTHÉTIQUE (RÉSUMÉ JOURNALIER / PRODUITS)
// ═══════════════════════════════════════════════════════════════════════════
public class UniversalReportRow
{
    public string Dimension { get; set; } = string.Empty;
    public string SubDimension { get; set; } = string.Empty;

    public decimal Metric1 { get; set; }
    public decimal Metric2 { get; set; }
    public decimal Metric3 { get; set; }
    public decimal Metric4 { get; set; }
    public decimal Metric5 { get; set; }

    /// <summary>
    /// Set by the caller, not derived from Metric1–3; Metric4 and Metric5 have no formatted
    /// counterpart.
    /// </summary>
    public string FormattedMetric1 { get; set; } = string.Empty;
    public string FormattedMetric2 { get; set; } = string.Empty;
    public string FormattedMetric3 { get; set; } = string.Empty;

    public string ExtraDetails { get; set; } = string.Empty;
    public string BadgeColor { get; set; } = "#3B82F6";
}
