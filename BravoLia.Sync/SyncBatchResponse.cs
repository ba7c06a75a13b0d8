using System;
using System.Collections.Generic;

namespace BravoLia.Sync;

/// <summary>
/// Server answer to a sync upload: {success, message, syncedIds, failedItems[{itemId, errorMessage}]}.
/// </summary>
public class SyncBatchResponse : SyncBatchResult
{
    public string? Message { get; set; }
    public List<SyncFailedItem>? FailedItems { get; set; } = new();
}

public class SyncFailedItem
{
    public Guid ItemId { get; set; }
    public string ErrorMessage { get; set; } = string.Empty;
}
