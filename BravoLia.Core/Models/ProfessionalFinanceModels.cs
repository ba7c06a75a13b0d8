/*
 * Describes the till-side finance records of a store: cash sessions, the cash movements, expenses
 * and bank deposits tied to a session through SessionId, denomination counts, parked sales,
 * manager approvals and the X and Z report snapshots. The classes hold stored fields plus
 * read-only display properties computed from them, such as local-time dates, status badge colors
 * and signed amount strings. Amounts are formatted with three decimals and a DT suffix, and N3
 * follows the current culture for group and decimal marks. Only DenominationCountItem raises
 * change notifications, so a bound counting grid can refresh line totals as quantities are typed.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace BravoLia.Core.Models
{
    /// <summary>
    /// A till session from opening to close. Id and OpeningAt are set when the object is
    /// constructed, with OpeningAt in UTC, and Status is a free string whose expected values are
    /// listed on its property.
    /// </summary>
    public class CashSession
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public Guid TenantId { get; set; }
        public Guid StoreId { get; set; }
        public Guid TerminalId { get; set; }
        public Guid? CashRegisterId { get; set; }
        public Guid UserId { get; set; }
        public string SessionNumber { get; set; } = string.Empty;
        public decimal OpeningAmount { get; set; }
        public DateTime OpeningAt { get; set; } = DateTime.UtcNow;
        /// <summary>
        /// ClosingAmount, ExpectedAmount and Difference can stay null. Nothing in this class
        /// computes Difference from the other two, and VarianceDisplay shows a null Difference as a
        /// dash.
        /// </summary>
        public decimal? ClosingAmount { get; set; }
        public decimal? ExpectedAmount { get; set; }
        public decimal? Difference { get; set; }
        public string? VarianceReason { get; set; }
        public string Status { get; set; } = "OPEN"; // OPEN | CLOSING | CLOSED | FORCED_CLOSED | CANCELLED
        public string Currency { get; set; } = "DT";
        public DateTime? ClosedAt { get; set; }
        public DateTime? LastMovementAt { get; set; }
        public string? ReportXDataJson { get; set; }
        public string? ReportZDataJson { get; set; }
        public Guid? ClosedByUserId { get; set; }
        public string? ForcedClosedReason { get; set; }
        public Guid? ManagerApprovalId { get; set; }

        /// <summary>
        /// Display names carried next to the ids; nothing here keeps them in step with UserId,
        /// TerminalId or StoreId.
        /// </summary>
        public string? UserName { get; set; }
        public string? TerminalName { get; set; }
        public string? StoreName { get; set; }

        /// <summary>
        /// Dates are kept in UTC and converted to the machine's local time only for display;
        /// ToLocalTime treats a value of unspecified kind as UTC.
        /// </summary>
        public string FormattedOpening => OpeningAt.ToLocalTime().ToString("dd/MM/yyyy HH:mm");
        /// <summary>
        /// With no ClosedAt the closing date shows as a dash.
        /// </summary>
        public string FormattedClosing => ClosedAt?.ToLocalTime().ToString("dd/MM/yyyy HH:mm") ?? "-";
        /// <summary>
        /// The match is exact and case sensitive, so any other status, including a lowercase one,
        /// gets the fallback color.
        /// </summary>
        public string StatusBadgeColor => Status switch 
        { 
            "OPEN" => "#10B981", 
            "CLOSING" => "#F59E0B", 
            "CLOSED" => "#64748B", 
            "FORCED_CLOSED" => "#EF4444", 
            "CANCELLED" => "#94A3B8", 
            _ => "#475569" 
        };
        /// <summary>
        /// Gives a signed, labelled variance: 1.25 shows as +1.250 DT (Excédent) and −2.5 as -2.500
        /// DT (Manquant), where the minus comes from the number format. Exactly zero returns a
        /// fixed 0.000 string that ignores the culture.
        /// </summary>
        public string VarianceDisplay
        {
            get
            {
                if (!Difference.HasValue) return "-";
                if (Difference.Value == 0) return "0.000 DT (Exact)";
                return Difference.Value > 0 ? $"+{Difference.Value:N3} DT (Excédent)" : $"{Difference.Value:N3} DT (Manquant)";
            }
        }
    }

    /// <summary>
    /// A single cash entry inside a session. Amount carries no sign of its own; Direction decides
    /// both the badge color and the sign in FormattedAmount.
    /// </summary>
    public class CashMovement
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public Guid TenantId { get; set; }
        public Guid StoreId { get; set; }
        public Guid TerminalId { get; set; }
        public Guid SessionId { get; set; }
        public Guid UserId { get; set; }
        public string MovementNumber { get; set; } = string.Empty;
        /// <summary>
        /// A new movement defaults to a manual cash expense going out of the drawer.
        /// </summary>
        public string Type { get; set; } = "EXPENSE";
        public string Direction { get; set; } = "OUT"; // IN | OUT
        public decimal Amount { get; set; }
        public string Currency { get; set; } = "DT";
        public string PaymentMethod { get; set; } = "CASH";
        public string ReferenceType { get; set; } = "MANUAL";
        public Guid? ReferenceId { get; set; }
        public string? DocumentNumber { get; set; }
        public string Reason { get; set; } = string.Empty;
        public string? Beneficiary { get; set; }
        public string? ReceiptNumber { get; set; }
        public string Status { get; set; } = "ACTIVE";
        public DateTime CreatedAt { get; set; } = DateTime.UtcNow;

        public string? UserName { get; set; }
        public string? TerminalName { get; set; }

        public string FormattedDate => CreatedAt.ToLocalTime().ToString("dd/MM/yyyy HH:mm");
        /// <summary>
        /// Only the exact value IN counts as incoming; any other Direction, lowercase in included,
        /// is shown as money out, so 10 with Direction in reads -10.000 DT.
        /// </summary>
        public string DirectionBadgeColor => Direction == "IN" ? "#10B981" : "#EF4444";
        public string FormattedAmount => Direction == "IN" ? $"+{Amount:N3} DT" : $"-{Amount:N3} DT";
    }

    /// <summary>
    /// A tenant's expense category; MaxAllowedWithoutApproval defaults to 50.0 and is only stored
    /// here.
    /// </summary>
    public class ExpenseCategory
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public Guid TenantId { get; set; }
        public string Code { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public string? Description { get; set; }
        public decimal MaxAllowedWithoutApproval { get; set; } = 50.0m;
        public bool IsActive { get; set; } = true;
        public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    }

    /// <summary>
    /// An expense paid out of a session. CategoryName is a copy kept beside CategoryId, a new
    /// expense starts as PAID rather than PENDING, and the approval fields stay null unless set.
    /// </summary>
    public class Expense
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public Guid TenantId { get; set; }
        public Guid StoreId { get; set; }
        public Guid TerminalId { get; set; }
        public Guid SessionId { get; set; }
        public Guid CategoryId { get; set; }
        public string ExpenseNumber { get; set; } = string.Empty;
        public string CategoryName { get; set; } = string.Empty;
        public decimal Amount { get; set; }
        public string Currency { get; set; } = "DT";
        public string Beneficiary { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
        public string? ReceiptNumber { get; set; }
        public string? ReceiptPath { get; set; }
        public string Status { get; set; } = "PAID"; // PENDING | APPROVED | PAID | REJECTED | CANCELLED
        public Guid? ApprovedByUserId { get; set; }
        public string? ApprovedByUserName { get; set; }
        public DateTime? ApprovedAt { get; set; }
        public Guid UserId { get; set; }
        public string? UserName { get; set; }
        public DateTime CreatedAt { get; set; } = DateTime.UtcNow;

        public string FormattedDate => CreatedAt.ToLocalTime().ToString("dd/MM/yyyy HH:mm");
        /// <summary>
        /// PAID and APPROVED share one color and REJECTED and CANCELLED another; any other value
        /// falls back to the default.
        /// </summary>
        public string StatusBadgeColor => Status switch 
        { 
            "PAID" => "#10B981", 
            "APPROVED" => "#10B981", 
            "PENDING" => "#F59E0B", 
            "REJECTED" => "#EF4444", 
            "CANCELLED" => "#EF4444", 
            _ => "#64748B" 
        };
    }

    /// <summary>
    /// A cash deposit from a session to the bank; it starts as VALIDATED with payment nature
    /// ESPECES.
    /// </summary>
    public class BankDeposit
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public Guid TenantId { get; set; }
        public Guid StoreId { get; set; }
        public Guid TerminalId { get; set; }
        public Guid SessionId { get; set; }
        public string DepositNumber { get; set; } = string.Empty;
        public string BankName { get; set; } = "Banque de Tunisie";
        public string AccountNumber { get; set; } = string.Empty;
        public string ReferenceSlip { get; set; } = string.Empty;
        public decimal Amount { get; set; }
        public string Currency { get; set; } = "DT";
        public string PaymentNature { get; set; } = "ESPECES";
        public string? DepositorName { get; set; }
        public string? Notes { get; set; }
        public string Status { get; set; } = "VALIDATED";
        public Guid UserId { get; set; }
        public string? UserName { get; set; }
        public DateTime CreatedAt { get; set; } = DateTime.UtcNow;

        public string FormattedDate => CreatedAt.ToLocalTime().ToString("dd/MM/yyyy HH:mm");
        /// <summary>
        /// Two-way badge: VALIDATED gets one color and every other status the other.
        /// </summary>
        public string StatusBadgeColor => Status == "VALIDATED" ? "#10B981" : "#EF4444";
    }

    /// <summary>
    /// One line of a drawer count. Label is an alias of Name, so initializers and bindings can use
    /// either name.
    /// </summary>
    public class DenominationCountItem : INotifyPropertyChanged
    {
        public string Type { get; set; } = "BILLET";
        public decimal UnitValue { get; set; }
        public string Name { get; set; } = string.Empty;
        public string Label { get => Name; set => Name = value; }
        private int _quantity;
        public int Quantity 
        { 
            get => _quantity;
            // Each assignment raises change events for Quantity and both total properties, even
            // when the value is unchanged, because Total and TotalAmount derive from it. UnitValue
            // raises nothing, so changing it after binding leaves displayed totals stale.
            set
            {
                _quantity = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Quantity)));
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(TotalAmount)));
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Total)));
            }
        }
        /// <summary>
        /// Line value: for example, 3 coins of 0.500 give 1.500. TotalAmount is the same value
        /// under a second name.
        /// </summary>
        public decimal Total => Quantity * UnitValue;
        public decimal TotalAmount => Total;
        public event PropertyChangedEventHandler? PropertyChanged;
    }

    /// <summary>
    /// Each instance gets its own fresh list of fourteen denominations, from 200 DT down to 10
    /// millimes, all with quantity zero.
    /// </summary>
    public class CashDenominationCount
    {
        public List<DenominationCountItem> Denominations { get; set; } = new()
        {
            new DenominationCountItem { UnitValue = 200.000m, Label = "200 DT" },
            new DenominationCountItem { UnitValue = 100.000m, Label = "100 DT" },
            new DenominationCountItem { UnitValue = 50.000m, Label = "50 DT" },
            new DenominationCountItem { UnitValue = 20.000m, Label = "20 DT" },
            new DenominationCountItem { UnitValue = 10.000m, Label = "10 DT" },
            new DenominationCountItem { UnitValue = 5.000m, Label = "5 DT" },
            new DenominationCountItem { UnitValue = 2.000m, Label = "2 DT" },
            new DenominationCountItem { UnitValue = 1.000m, Label = "1 DT" },
            new DenominationCountItem { UnitValue = 0.500m, Label = "500 millimes" },
            new DenominationCountItem { UnitValue = 0.200m, Label = "200 millimes" },
            new DenominationCountItem { UnitValue = 0.100m, Label = "100 millimes" },
            new DenominationCountItem { UnitValue = 0.050m, Label = "50 millimes" },
            new DenominationCountItem { UnitValue = 0.020m, Label = "20 millimes" },
            new DenominationCountItem { UnitValue = 0.010m, Label = "10 millimes" }
        };

        /// <summary>
        /// Sums each line's Total and returns 0 when the list is null; 2 × 200 plus 5 × 0.100 gives
        /// 400.500.
        /// </summary>
        public decimal TotalCalculated => Denominations?.Sum(d => d.Total) ?? 0m;
    }

    /// <summary>
    /// A sale parked at the till with its items serialized as JSON; CustomerName defaults to a
    /// walk-in placeholder and the payload to an empty JSON array.
    /// </summary>
    public class SuspendedSale
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public Guid TenantId { get; set; }
        public Guid StoreId { get; set; }
        public Guid TerminalId { get; set; }
        public Guid SessionId { get; set; }
        public string ReferenceNumber { get; set; } = string.Empty;
        public Guid? CustomerId { get; set; }
        public string CustomerName { get; set; } = "Client Passager";
        public string ItemsPayloadJson { get; set; } = "[]";
        /// <summary>
        /// ItemsJson is a second name for ItemsPayloadJson. The ! only silences the nullable
        /// warning, so assigning null through it does store null.
        /// </summary>
        public string? ItemsJson 
        { 
            get => ItemsPayloadJson; 
            set => ItemsPayloadJson = value!; 
        }
        public decimal SubTotal { get; set; }
        public decimal DiscountTotal { get; set; }
        public decimal TotalAmount { get; set; }
        public string? Notes { get; set; }
        public Guid UserId { get; set; }
        public string? UserName { get; set; }
        public DateTime CreatedAt { get; set; } = DateTime.UtcNow;

        public string FormattedDate => CreatedAt.ToLocalTime().ToString("dd/MM/yyyy HH:mm");
    }

    /// <summary>
    /// A request for a manager's approval. It starts as PENDING, and the approver fields,
    /// ManagerComment and RespondedAt stay null until set.
    /// </summary>
    public class ApprovalRequest
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public Guid TenantId { get; set; }
        public Guid StoreId { get; set; }
        public Guid TerminalId { get; set; }
        public Guid SessionId { get; set; }
        public string ActionType { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
        public string? OldValue { get; set; }
        public string? NewValue { get; set; }
        public decimal? Amount { get; set; }
        public Guid RequestedByUserId { get; set; }
        public string RequestedByUserName { get; set; } = string.Empty;
        public Guid? ApprovedByUserId { get; set; }
        public string? ApprovedByUserName { get; set; }
        public string Status { get; set; } = "PENDING";
        public string? ManagerComment { get; set; }
        public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
        public DateTime? RespondedAt { get; set; }
    }

    /// <summary>
    /// One row of the payment split in a report: a method code, its display name, the number of
    /// transactions and their total.
    /// </summary>
    public class PaymentBreakdownItem
    {
        public string Method { get; set; } = string.Empty;
        public string MethodName { get; set; } = string.Empty;
        public int TransactionCount { get; set; }
        public decimal TotalAmount { get; set; }
    }

    /// <summary>
    /// Snapshot for an X report. GeneratedAt defaults to construction time in UTC, and nothing here
    /// computes the totals.
    /// </summary>
    public class ReportXData
    {
        public Guid SessionId { get; set; }
        public string ReportNumber { get; set; } = string.Empty;
        public string SessionNumber { get; set; } = string.Empty;
        public string TerminalName { get; set; } = string.Empty;
        public string StoreName { get; set; } = string.Empty;
        public string UserName { get; set; } = string.Empty;
        public DateTime GeneratedAt { get; set; } = DateTime.UtcNow;
        public DateTime OpeningAt { get; set; }
        public decimal OpeningFloat { get; set; }
        public decimal GrossTurnover { get; set; }
        public decimal NetTurnover { get; set; }
        public decimal TotalTaxAmount { get; set; }
        public decimal TotalDiscounts { get; set; }
        public int TotalSalesCount { get; set; }
        public int TotalItemsSold { get; set; }
        public List<PaymentBreakdownItem> PaymentsByMethod { get; set; } = new();
        public decimal TotalRefunds { get; set; }
        public int TotalRefundsCount { get; set; }
        public decimal TotalExpenses { get; set; }
        public decimal TotalBankDeposits { get; set; }
        public decimal TotalCashIn { get; set; }
        public decimal TotalCashOut { get; set; }
        /// <summary>
        /// ExpectedCashInDrawer is stored as given; this class does not derive it from the opening
        /// float and the cash flows.
        /// </summary>
        public decimal ExpectedCashInDrawer { get; set; }
        public List<CashMovement> RecentMovements { get; set; } = new();
    }

    /// <summary>
    /// Closing snapshot for a Z report. Unlike ReportXData it carries company identity, the counted
    /// cash, a non-nullable Difference and the final status, which defaults to CLOSED.
    /// </summary>
    public class ReportZData
    {
        public Guid SessionId { get; set; }
        public string ReportNumber { get; set; } = string.Empty;
        public string SessionNumber { get; set; } = string.Empty;
        public string TerminalName { get; set; } = string.Empty;
        public string StoreName { get; set; } = string.Empty;
        public string CompanyName { get; set; } = string.Empty;
        public string CompanyTaxNumber { get; set; } = string.Empty;
        public string UserName { get; set; } = string.Empty;
        public DateTime OpeningAt { get; set; }
        public DateTime ClosedAt { get; set; }
        public decimal OpeningFloat { get; set; }
        public decimal GrossTurnover { get; set; }
        public decimal NetTurnover { get; set; }
        public decimal TotalTaxAmount { get; set; }
        public decimal TotalDiscounts { get; set; }
        public int TotalSalesCount { get; set; }
        public List<PaymentBreakdownItem> PaymentsByMethod { get; set; } = new();
        public decimal TotalRefunds { get; set; }
        public decimal TotalExpenses { get; set; }
        public decimal TotalBankDeposits { get; set; }
        public decimal ExpectedCashInDrawer { get; set; }
        public decimal CountedCashInDrawer { get; set; }
        public decimal Difference { get; set; }
        public string? VarianceReason { get; set; }
        public string SessionFinalStatus { get; set; } = "CLOSED";
        /// <summary>
        /// Starts empty, unlike CashDenominationCount.Denominations, which comes prefilled with the
        /// fourteen denominations.
        /// </summary>
        public List<DenominationCountItem> DenominationDetails { get; set; } = new();
    }
}
