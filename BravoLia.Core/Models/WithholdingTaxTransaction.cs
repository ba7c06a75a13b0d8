/*
 * One withholding-tax deduction on a document, holding the supplier, the applied rule's
 * identifiers, amounts, fiscal period and links to a declaration and a certificate. Status and
 * DeclarationStatus are separate string fields with their own defaults, and lifecycle timestamps
 * stay null until set.
 */
using System;

namespace BravoLia.Core.Models;

public class WithholdingTaxTransaction
{
    public string Id { get; set; } = Guid.NewGuid().ToString();
    public string TenantId { get; set; } = "default";
    public string? Number { get; set; }
    public string? SupplierId { get; set; }
    public string? SupplierName { get; set; }
    public string? SupplierTaxId { get; set; }
    public string? DocumentNumber { get; set; }
    public DateTime? DocumentDate { get; set; }
    public string? DocumentId { get; set; }
    public DateTime Date { get; set; } = DateTime.UtcNow;
    public string Direction { get; set; } = "SUPPLIER";
    public string Category { get; set; } = "HONORAIRES";
    /// <summary>
    /// The rule is stored by id and also by code and name, so the record still reads after the rule
    /// changes, but nothing here keeps them consistent.
    /// </summary>
    public string? RuleId { get; set; }
    public string? RuleCode { get; set; }
    public string? RuleName { get; set; }
    public string ResidentStatus { get; set; } = "RESIDENT";
    public string TaxpayerType { get; set; } = "REEL";
    public string? LegalReference { get; set; }
    public string DocumentType { get; set; } = "INVOICE";
    public string CalculationBaseType { get; set; } = "HT";
    /// <summary>
    /// TaxableBase, TaxRate and WithholdingAmount are stored values; no code here computes the
    /// withholding from base times rate.
    /// </summary>
    public decimal TaxableBase { get; set; }
    public decimal TaxRate { get; set; }
    public decimal WithholdingAmount { get; set; }
    /// <summary>
    /// Document amounts before tax, tax and with tax, plus the net actually paid, are all set by
    /// the caller.
    /// </summary>
    public decimal AmountHT { get; set; }
    public decimal TaxAmount { get; set; }
    public decimal AmountTTC { get; set; }
    public decimal NetPaid { get; set; }
    public string Currency { get; set; } = "TND";
    public string Status { get; set; } = "VALIDATED";
    /// <summary>
    /// Tracks the declaration side on its own, defaulting to UNPAID while Status defaults to
    /// VALIDATED.
    /// </summary>
    public string DeclarationStatus { get; set; } = "UNPAID";
    public string? DeclarationId { get; set; }
    public string? CertificateId { get; set; }
    public string? CertificateNumber { get; set; }
    /// <summary>
    /// Year and month default to zero until a caller sets the fiscal period.
    /// </summary>
    public int FiscalPeriodYear { get; set; }
    public int FiscalPeriodMonth { get; set; }
    /// <summary>
    /// Kept as raw JSON text; unlike the documentation article there is no typed view parsing it
    /// here.
    /// </summary>
    public string? FiscalSnapshotJson { get; set; }
    public string? Notes { get; set; }
    public DateTime? ValidatedAt { get; set; }
    public DateTime? DeclaredAt { get; set; }
    public DateTime? PaidAt { get; set; }
    public DateTime? CancelledAt { get; set; }
    public string? CancellationReason { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
}
