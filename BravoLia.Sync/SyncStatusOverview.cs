using System;

namespace BravoLia.Sync;

/// <summary>
/// Snapshot of the sync queue state (SyncQueueEngine.GetOverview).
/// </summary>
public class SyncStatusOverview
{
    public bool IsOnline { get; set; }
    public bool IsSyncing { get; set; }
    public int PendingCount { get; set; }
    public int SyncedCount { get; set; }
    public int FailedCount { get; set; }
    public DateTime? LastSyncAt { get; set; }
    public string? LastError { get; set; }
    /// <summary>
    /// Starts as an empty string rather than null, so it can be displayed before any status has
    /// been set.
    /// </summary>
    public string CurrentStatusText { get; set; } = string.Empty;
}
