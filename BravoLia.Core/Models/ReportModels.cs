using System;
using System.Collections.Generic;

namespace BravoLia.Core.Models
{
    /// <summary>Indicateurs du tableau de bord (ReportingRepository.GetDashboardSummary).</summary>
    public class DashboardSummary
    {
        public decimal DailyTurnover { get; set; }
        public int DailySalesCount { get; set; }
        public decimal AverageBasket { get; set; }
        public decimal GrossMarginAmount { get; set; }
        public decimal GrossMarginRate { get; set; }
        public decimal ActiveCashDrawerAmount { get; set; }
        public int ActiveOrdersCount { get; set; }
        public int PendingDeliveriesCount { get; set; }
        public int LowStockAlertsCount { get; set; }
        public int SyncQueuePendingCount { get; set; }
        public string LicenseStatus { get; set; } = string.Empty;
        public int OfflineGraceDaysRemaining { get; set; }
        public List<TopProductItem> TopProducts { get; set; } = new List<TopProductItem>();
    }

    /// <summary>Article le plus vendu (quantité et chiffre d'affaires cumulés).</summary>
    public class TopProductItem
    {
        public string ProductName { get; set; } = string.Empty;
        public decimal TotalQuantitySold { get; set; }
        public decimal TotalRevenue { get; set; }
    }

    /// <summary>Ligne de vente lue pour le rapport détaillé (SaleId en texte).</summary>
    public class SaleItemReportDto
    {
        public string SaleId { get; set; } = string.Empty;
        public string ProductName { get; set; } = string.Empty;
        public decimal Quantity { get; set; }
        public decimal UnitCostPmp { get; set; }
        public decimal TotalLine { get; set; }
    }

    /// <summary>Règlement d'une vente lu pour le rapport détaillé (SaleId en texte).</summary>
    public class SalePaymentReportDto
    {
        public string SaleId { get; set; } = string.Empty;
        public string? Method { get; set; }
        public decimal Amount { get; set; }
    }
}
