using System;
using System.Collections.Generic;
using BravoLia.Core.Models;

namespace BravoLia.Sync;

/// <summary>
/// One batch of pending sync queue items posted to /api/v1/sync by SyncQueueEngine.
/// </summary>
public class SyncBatchPayload
{
    public Guid BatchId { get; set; }
    public List<SyncQueueItem> Items { get; set; } = new();
    public string MachineName { get; set; } = string.Empty;
    public string AppVersion { get; set; } = string.Empty;
    public int RemainingPendingCount { get; set; }
}
