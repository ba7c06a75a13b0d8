/*
 * Holds a batch's success flag and a list of Guid identifiers.
 */
using System;
using System.Collections.Generic;

namespace BravoLia.Sync;

public class SyncBatchResult
{
    public bool Success { get; set; }
    /// <summary>
    /// Starts as an empty list, so it is non-null unless a caller assigns null.
    /// </summary>
    public List<Guid> SyncedIds { get; set; } = new();
}
