using System;

namespace BravoLia.Sync;

/// <summary>
/// Outcome of one full cloud sync (CloudSyncService.TriggerSyncAsync); counts are rows sent.
/// </summary>
public class CloudSyncResult
{
    public bool Success { get; set; }
    public string? Message { get; set; }
    public int SalesCount { get; set; }
    public int StockCount { get; set; }
    public int PurchasesCount { get; set; }
    public int CashFlowsCount { get; set; }
    public int CommandsCount { get; set; }
    public DateTime Timestamp { get; set; }
}
