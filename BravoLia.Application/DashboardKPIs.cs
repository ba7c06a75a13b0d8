/*
 * Holds the dashboard figures in plain settable properties, with no computation of its own.
 */
using Dapper;
using BravoLia.Persistence;
using BravoLia.Core.Models;

namespace BravoLia.Application;

public class DashboardKPIs
{
    public decimal DailyTurnover { get; set; }
    public int SalesCount { get; set; }
    public decimal AverageBasket { get; set; }
    public decimal GrossMarginAmount { get; set; }
    public decimal GrossMarginRate { get; set; }
    public decimal ItemsSold { get; set; }
    public int LowStockCount { get; set; }
    public decimal CashInDrawer { get; set; }
    public int PendingSyncCount { get; set; }
    /// <summary>
    /// Defaults to "ONLINE_SYNCED" unless something else assigns it.
    /// </summary>
    public string SyncStatus { get; set; } = "ONLINE_SYNCED";
}
