/*
 * The result returned for a sale looked up by QR token, including validity, message, sale totals,
 * cashback and loyalty state, line items and warranty summary.
 */
namespace BravoLia.Core.Models;

public class SaleVerificationResult
{
    public bool IsValid { get; set; }
    public string Message { get; set; } = string.Empty;
    public string QrToken { get; set; } = string.Empty;
    public string TicketNumber { get; set; } = string.Empty;
    public DateTime SaleDate { get; set; }
    public string SaleStatus { get; set; } = "COMPLETED";
    public string StoreName { get; set; } = string.Empty;
    public string CustomerName { get; set; } = string.Empty;
    public decimal TotalAmount { get; set; }
    public decimal PaidAmount { get; set; }
    public decimal CashbackAvailable { get; set; }
    public bool CashbackClaimed { get; set; }
    public int LoyaltyPointsAvailable { get; set; }
    public bool LoyaltyClaimed { get; set; }
    /// <summary>
    /// Starts as an empty list, never null; TotalItemsCount is a separate stored value, not derived
    /// from this list.
    /// </summary>
    public List<SaleItemVerificationDto> Items { get; set; } = new();
    public int TotalItemsCount { get; set; }
    public bool HasWarrantyProducts { get; set; }
    public string WarrantySummary { get; set; } = string.Empty;
}
