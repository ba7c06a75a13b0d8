/*
 * Data shapes for restaurant meal-card payments. An operator record carries integration settings,
 * commission terms and computed display strings; statement entries hold the operator's reported
 * lines; and a summary stores totals for one reconciliation period. No type here computes
 * reconciliation figures, so callers fill every count and amount.
 */
using System;
using System.Text.Json.Serialization;

namespace BravoLia.Core.Models;

public class RestaurantCardOperator
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid TenantId { get; set; }
    public Guid StoreId { get; set; }
    public string Code { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string CardType { get; set; } = "Carte Repas";
    public string ColorHex { get; set; } = "#0284C7";
    public string? LogoUrl { get; set; }
    public bool IsActive { get; set; } = true;
    public bool AllowOffline { get; set; }
    public string IntegrationMode { get; set; } = "TPE";
    public string IntegrationStatus { get; set; } = "READY_FOR_INTEGRATION"; // MANUAL, READY_FOR_INTEGRATION, SANDBOX, REAL_INTEGRATION
    /// <summary>
    /// Any IntegrationStatus outside the three listed values, including MANUAL and misspellings,
    /// shows as MANUAL.
    /// </summary>
    public string StatusBadge => IntegrationStatus switch
    {
        "REAL_INTEGRATION" => "🟢 REAL INTEGRATION",
        "READY_FOR_INTEGRATION" => "🟢 READY FOR INTEGRATION",
        "SANDBOX" => "🟡 SANDBOX",
        _ => "⚪ MANUAL"
    };

    // CONFIGURATION TECHNIQUE & COMMERCIALE
    public string MerchantId { get; set; } = string.Empty;
    public string TerminalId { get; set; } = string.Empty;
    public string ApiUrl { get; set; } = string.Empty;
    /// <summary>
    /// This default is a badge-style label, not one of the IntegrationStatus codes, so the two
    /// fields are not compared as equal values.
    /// </summary>
    public string Environment { get; set; } = "🟡 SANDBOX";
    public string ApiKeyEncrypted { get; set; } = string.Empty;
    public string ApiSecretEncrypted { get; set; } = string.Empty;
    public int TimeoutSeconds { get; set; } = 30;
    public bool AutoRetry { get; set; } = true;
    public string WebhookUrl { get; set; } = string.Empty;

    // COMMISSIONS PARAMETRABLES
    public decimal CommissionRatePercent { get; set; } = 2.500m;
    public decimal FixedFeePerTransaction { get; set; } = 0.000m;
    
    /// <summary>
    /// Example: rate 2.500 and fee 0 give "2.5%"; with a fee of 0.5 it becomes "2.5% + 0.500 DT",
    /// the fee shown with three decimals in the current culture's number format.
    /// </summary>
    public string CommissionDisplay => $"{CommissionRatePercent:0.##}%" + (FixedFeePerTransaction > 0 ? $" + {FixedFeePerTransaction:N3} DT" : "");
    /// <summary>
    /// Empty merchant and terminal give "Non configuré"; only a terminal gives the terminal alone;
    /// a merchant without a terminal gives "merchant / N/A".
    /// </summary>
    public string MerchantTerminalDisplay => string.IsNullOrEmpty(MerchantId) 
        ? (string.IsNullOrEmpty(TerminalId) ? "Non configuré" : TerminalId) 
        : $"{MerchantId} / {(string.IsNullOrEmpty(TerminalId) ? "N/A" : TerminalId)}";
    public DateTime? LastDocVerificationDate { get; set; }

    public string OfficialWebsite { get; set; } = string.Empty;
    public string TechnicalContact { get; set; } = string.Empty;
    public string DocumentationNotes { get; set; } = string.Empty;
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;

    /// <summary>
    /// Same mapping as StatusBadge, but excluded from System.Text.Json output, where StatusBadge, a
    /// public getter, is written; a change to one mapping must be copied to the other to keep them
    /// in step.
    /// </summary>
    [JsonIgnore]
    public string DisplayStatusBadge => IntegrationStatus switch
    {
        "REAL_INTEGRATION" => "🟢 REAL INTEGRATION",
        "READY_FOR_INTEGRATION" => "🟢 READY FOR INTEGRATION",
        "SANDBOX" => "🟡 SANDBOX",
        _ => "⚪ MANUAL"
    };
}

/// <summary>
/// One line from an operator statement; the reconciliation status defaults to MATCHED until a
/// caller sets it otherwise.
/// </summary>
public class RestaurantCardStatementEntry
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public DateTime StatementDate { get; set; } = DateTime.UtcNow;
    public string OperatorCode { get; set; } = string.Empty;
    public string TransactionRef { get; set; } = string.Empty;
    public string AuthorizationCode { get; set; } = string.Empty;
    public decimal GrossAmount { get; set; }
    public decimal CommissionAmount { get; set; }
    public decimal NetAmount { get; set; }
    public Guid? MatchedTransactionId { get; set; }
    public string ReconciliationStatus { get; set; } = "MATCHED"; // MATCHED, DISCREPANCY, MISSING_IN_POS
    public string? DiscrepancyNotes { get; set; }
}

/// <summary>
/// All totals and counts are plain stored values; nothing here checks that matched plus discrepancy
/// amounts add up to the statement total.
/// </summary>
public class RestaurantCardReconciliationSummary
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid TenantId { get; set; }
    public Guid StoreId { get; set; }
    public Guid OperatorId { get; set; }
    public string OperatorCode { get; set; } = string.Empty;
    public Guid CreatedByUserId { get; set; }
    public DateTime PeriodStart { get; set; }
    public DateTime PeriodEnd { get; set; }

    // POS Details
    public int TotalPosTransactions { get; set; }
    public decimal TotalPosAmount { get; set; }

    // Statement Details
    public int TotalStatementTransactions { get; set; }
    public decimal TotalStatementAmount { get; set; }

    // Discrepancies
    public decimal MatchedAmount { get; set; }
    public decimal DiscrepancyAmount { get; set; }
    public int MatchedCount { get; set; }
    public int DiscrepancyCount { get; set; }
    public int MissingInPosCount { get; set; }
    public decimal TotalCommissionExpected { get; set; }
    public decimal TotalNetExpected { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
}
