/*
 * Drains a persistent queue of pending sync items to the cloud client in batches, driven by a
 * periodic background loop, network-reconnect events and manual triggers. Each trigger goes
 * through CheckConnectivityAndSyncAsync, which pings the server, stores the result in _isOnline
 * and, when the server is reachable, calls ProcessQueueAsync. A semaphore keeps one queue pass
 * running at a time, and listeners get a fresh SyncStatusOverview built from repository counts
 * after each state change. Two online flags coexist: IsOnline reports the cloud client's manual
 * switch and gates queue processing, while GetOverview reports the last ping result.
 */
using System;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;
using BravoLia.Core.Models;
using BravoLia.Persistence.Repositories;

namespace BravoLia.Sync;

public class SyncQueueEngine
{
    private readonly SyncQueueRepository _syncRepo;
    private readonly CyvariaCloudClient _cloudClient;
    private CancellationTokenSource? _cts;
    private bool _isOnline;
    private bool _isSyncing;
    /// <summary>
    /// Allows one ProcessQueueAsync pass at a time; a second caller waits at most 100 ms and then
    /// returns 0 instead of queuing.
    /// </summary>
    private readonly SemaphoreSlim _syncLock = new(1, 1);

    private string? _lastError;
    private DateTime? _lastSyncAt;
    private int _intervalSeconds = 60;
    private bool _autoSyncOnReconnect = true;

    public event Action<SyncStatusOverview>? OnStatusOverviewChanged;
    public event Action<SyncBatchResponse>? OnBatchProcessed;

    /// <summary>
    /// Returns the client's manual flag, not the ping result in _isOnline; _isOnline is used only
    /// when the client reference is null.
    /// </summary>
    public bool IsOnline => _cloudClient?.IsOnline ?? _isOnline;
    public bool IsSyncing => _isSyncing;
    public int IntervalSeconds => _intervalSeconds;
    public bool AutoSyncOnReconnect => _autoSyncOnReconnect;

    public SyncQueueEngine(SyncQueueRepository syncRepo, CyvariaCloudClient cloudClient)
    {
        _syncRepo = syncRepo;
        _cloudClient = cloudClient;

        // Seeded from storage so the overview shows a last sync time before the first upload of
        // this session.
        _lastSyncAt = _syncRepo.GetLastSyncTime();

        // Listen to Windows network availability
        try
        {
            // On reconnect with auto-sync enabled, a non-forced check runs on a thread-pool task
            // after a 1.5-second delay; the flag is read when the event fires, so
            // SetAutoSyncOnReconnect takes effect at once.
            NetworkChange.NetworkAvailabilityChanged += (s, e) =>
            {
                if (e.IsAvailable && _autoSyncOnReconnect)
                {
                    // Dès que le réseau revient, on vérifie la connexion et on lance la synchro
                    _ = Task.Run(async () =>
                    {
                        await Task.Delay(1500); // wait for DNS & routes
                        await CheckConnectivityAndSyncAsync(forceSync: false);
                    });
                }
            };
        }
        catch { }
    }

    /// <summary>
    /// Démarre le worker de synchronisation en arrière-plan.
    /// </summary>
    public void StartWorker(int intervalSeconds = 60)
    {
        // Intervals below 15 seconds are raised to 15, e.g. StartWorker(5) polls every 15 s;
        // cancelling the previous token makes an older loop stop at its next wait.
        _intervalSeconds = Math.Max(15, intervalSeconds);
        _cts?.Cancel();
        _cts = new CancellationTokenSource();
        var token = _cts.Token;

        _ = Task.Run(async () =>
        {
            while (!token.IsCancellationRequested)
            {
                try
                {
                    // A sync runs at once on start, before the first wait.
                    await CheckConnectivityAndSyncAsync();
                }
                catch (Exception ex)
                {
                    _lastError = ex.Message;
                    NotifyStatus();
                }

                try
                {
                    // The interval is reread on each pass, and cancelling the token during the
                    // wait ends the loop.
                    await Task.Delay(TimeSpan.FromSeconds(_intervalSeconds), token);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
            }
        }, token);
    }

    public void StopWorker()
    {
        _cts?.Cancel();
    }

    public void SetInterval(int seconds)
    {
        _intervalSeconds = Math.Max(15, seconds);
        // Restarting the worker means a new interval also triggers an immediate sync pass.
        StartWorker(_intervalSeconds);
    }

    public void SetAutoSyncOnReconnect(bool enabled)
    {
        _autoSyncOnReconnect = enabled;
    }

    public void TriggerImmediateSync()
    {
        _ = Task.Run(async () => await CheckConnectivityAndSyncAsync(forceSync: true));
    }

    public void ResetFailedItems()
    {
        _syncRepo.ResetFailedItems();
        NotifyStatus();
    }

    /// <summary>
    /// Vérifie si le serveur est actif et lance la synchro
    /// </summary>
    public async Task CheckConnectivityAndSyncAsync(bool forceSync = false)
    {
        // The ping result updates _isOnline for the overview, but ProcessQueueAsync still checks
        // the client's IsOnline flag.
        bool canConnect = await _cloudClient.PingServerAsync();
        _isOnline = canConnect;

        if (_isOnline)
        {
            _lastError = null;
            await ProcessQueueAsync();
        }
        else
        {
            _lastError = "Serveur Cloud / Internet inaccessible";
        }

        NotifyStatus();
    }

    /// <summary>
    /// Traite les éléments en attente de synchronisation par lots
    /// </summary>
    public async Task<int> ProcessQueueAsync()
    {
        if (!IsOnline) return 0;
        if (!await _syncLock.WaitAsync(100)) return 0; // Skip if already syncing

        _isSyncing = true;
        NotifyStatus();

        int totalSynced = 0;

        try
        {
            while (true)
            {
                // Batches hold at most 50 items; e.g. 120 pending items that all sync go out as
                // 50, 50 and 20, then an empty read ends the loop and 120 is returned.
                var pendingItems = _syncRepo.GetPendingItems(50).ToList();
                if (!pendingItems.Any()) break;

                var batch = new SyncBatchPayload
                {
                    BatchId = Guid.NewGuid(),
                    Items = pendingItems,
                    MachineName = Environment.MachineName,
                    AppVersion = "2.0.0",
                    RemainingPendingCount = _syncRepo.GetPendingCount()
                };

                var response = await _cloudClient.UploadBatchAsync(batch);

                // A success with null or empty SyncedIds takes the failure branch and marks the
                // whole batch failed.
                if (response.Success && response.SyncedIds != null && response.SyncedIds.Any())
                {
                    _syncRepo.MarkAsSynced(response.SyncedIds);
                    totalSynced += response.SyncedIds.Count;
                    _lastSyncAt = DateTime.UtcNow;

                    // Per-item failures sent back by the server are recorded only when at least
                    // one ID synced.
                    if (response.FailedItems != null)
                    {
                        foreach (var failed in response.FailedItems)
                        {
                            _syncRepo.MarkAsFailed(failed.ItemId, failed.ErrorMessage);
                        }
                    }

                    OnBatchProcessed?.Invoke(response);
                }
                else
                {
                    // Mark as failed to avoid constant hammering
                    string errorStr = response.Message ?? "Échec de transmission du lot";
                    _lastError = errorStr;
                    // Every item in the batch gets the same error and the loop stops, so later
                    // batches wait for the next pass.
                    foreach (var item in pendingItems)
                    {
                        _syncRepo.MarkAsFailed(item.Id, errorStr);
                    }
                    break;
                }
            }
        }
        catch (Exception ex)
        {
            // A repository or upload exception ends the pass, and the total counted so far is
            // still returned.
            _lastError = ex.Message;
        }
        finally
        {
            // Runs on every exit, so the lock is freed and listeners see that syncing has stopped.
            _isSyncing = false;
            _syncLock.Release();
            NotifyStatus();
        }

        return totalSynced;
    }

    public SyncStatusOverview GetOverview()
    {
        int pending = _syncRepo.GetPendingCount();
        int synced = _syncRepo.GetSyncedCount();
        int failed = _syncRepo.GetFailedCount();

        // Status text priority is syncing, then offline, then pending work; e.g. idle, online and
        // 3 pending gives "En ligne - 3 opération(s) en attente".
        string status = "Prêt";
        if (_isSyncing)
        {
            status = $"Synchronisation en cours ({pending} en attente)...";
        }
        else if (!_isOnline)
        {
            status = $"Hors ligne ({pending} en attente)";
        }
        else if (pending > 0)
        {
            status = $"En ligne - {pending} opération(s) en attente";
        }
        else
        {
            status = "En ligne - Synchronisé à 100%";
        }

        return new SyncStatusOverview
        {
            IsOnline = _isOnline,
            IsSyncing = _isSyncing,
            PendingCount = pending,
            SyncedCount = synced,
            FailedCount = failed,
            LastSyncAt = _lastSyncAt,
            LastError = _lastError,
            CurrentStatusText = status
        };
    }

    /// <summary>
    /// Each notification queries the repository for three counts and invokes listeners
    /// synchronously on the calling thread, which for the worker and triggers is a thread-pool
    /// thread.
    /// </summary>
    private void NotifyStatus()
    {
        var overview = GetOverview();
        OnStatusOverviewChanged?.Invoke(overview);
    }
}
