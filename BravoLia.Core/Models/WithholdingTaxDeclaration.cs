/*
 * A withholding-tax declaration for a year and optional month or quarter, with totals, payment
 * details and a status that starts as DRAFT.
 */
using System;

namespace BravoLia.Core.Models;

public class WithholdingTaxDeclaration
{
    public string Id { get; set; } = Guid.NewGuid().ToString();
    public string TenantId { get; set; } = "default";
    public string? DeclarationNumber { get; set; }
    public int Year { get; set; }
    /// <summary>
    /// Month and Quarter are both optional and nothing here stops both, or neither, from being set.
    /// </summary>
    public int? Month { get; set; }
    public int? Quarter { get; set; }
    public int TotalTransactions { get; set; }
    public decimal TotalTaxableBase { get; set; }
    public decimal TotalAmount { get; set; }
    public DateTime? DeclarationDate { get; set; }
    public DateTime? DeclaredAt { get; set; }
    public DateTime? PaidAt { get; set; }
    public decimal? PaidAmount { get; set; }
    public string Status { get; set; } = "DRAFT";
    public string? Reference { get; set; }
    public string? Notes { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
}
