/*
 * Manages an outgoing synchronisation queue in SQLite: items are enqueued, fetched in batches for
 * sending, then marked synced or failed. Enqueue can join a caller's transaction, so a queued
 * change commits with the data it describes, or it can run on its own connection. Pending
 * selection takes PENDING rows plus FAILED rows tried fewer than ten times, lowest priority value
 * first and oldest first within a priority. MarkAsFailed raises the attempt count until a row
 * drops out, and ResetFailedItems returns every failed row to the queue. Counters and a history
 * read support status display.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Dapper;
using Microsoft.Data.Sqlite;
using BravoLia.Core.Models;

namespace BravoLia.Persistence.Repositories
{
    public class SyncQueueRepository
    {
        private readonly SqliteDatabaseContext _context;

        public SyncQueueRepository(SqliteDatabaseContext context)
        {
            _context = context;
        }

        /// <summary>
        /// The caller owns conn and tran. Passing tran makes the insert part of that transaction,
        /// so a rollback removes the queued item along with the rest of the work.
        /// </summary>
        public void Enqueue(SqliteConnection conn, SqliteTransaction tran, SyncQueueItem item)
        {
            var sql = @"
                INSERT INTO sync_queue (id, entity_type, entity_id, operation, payload, priority, created_at, status)
                VALUES (@Id, @EntityType, @EntityId, @Operation, @Payload, @Priority, @CreatedAt, @Status);";
            
            // An empty Id gets a fresh GUID. Status and Priority are written as given, so Status
            // must be PENDING or FAILED for GetPendingItems to pick the item up. attempt_count,
            // last_attempt_at and the other columns are not written here.
            conn.Execute(sql, new
            {
                Id = item.Id == Guid.Empty ? Guid.NewGuid().ToString() : item.Id.ToString(),
                item.EntityType,
                EntityId = item.EntityId.ToString(),
                item.Operation,
                item.Payload,
                item.Priority,
                CreatedAt = item.CreatedAt.ToString("o"),
                item.Status
            }, tran);
        }

        /// <summary>
        /// Same insert as the transactional overload, but on its own connection, committed
        /// independently of any other work.
        /// </summary>
        public void Enqueue(SyncQueueItem item)
        {
            using var conn = _context.CreateConnection();
            var sql = @"
                INSERT INTO sync_queue (id, entity_type, entity_id, operation, payload, priority, created_at, status)
                VALUES (@Id, @EntityType, @EntityId, @Operation, @Payload, @Priority, @CreatedAt, @Status);";
            
            conn.Execute(sql, new
            {
                Id = item.Id == Guid.Empty ? Guid.NewGuid().ToString() : item.Id.ToString(),
                item.EntityType,
                EntityId = item.EntityId.ToString(),
                item.Operation,
                item.Payload,
                item.Priority,
                CreatedAt = item.CreatedAt.ToString("o"),
                item.Status
            });
        }

        /// <summary>
        /// Retry rule by example: a row that failed nine times (attempt_count 9) is still returned,
        /// but its tenth failure sets attempt_count to 10 and it is skipped until ResetFailedItems.
        /// Priority sorts ascending, so 1 goes before 5, and ties go oldest created_at first. The
        /// aliases map snake_case columns to the model's properties.
        /// </summary>
        public IEnumerable<SyncQueueItem> GetPendingItems(int limit = 50)
        {
            using var conn = _context.CreateConnection();
            var sql = @"
                SELECT 
                    id AS Id,
                    entity_type AS EntityType,
                    entity_id AS EntityId,
                    operation AS Operation,
                    payload AS Payload,
                    priority AS Priority,
                    created_at AS CreatedAt,
                    attempt_count AS AttemptCount,
                    last_attempt_at AS LastAttemptAt,
                    status AS Status,
                    error_message AS ErrorMessage,
                    synced_at AS SyncedAt,
                    payload_type AS PayloadType
                FROM sync_queue 
                WHERE status = 'PENDING' OR (status = 'FAILED' AND attempt_count < 10)
                ORDER BY priority ASC, created_at ASC
                LIMIT @limit;";
            
            return conn.Query<SyncQueueItem>(sql, new { limit });
        }

        /// <summary>
        /// Uses the same condition as GetPendingItems but without the limit, so the count can
        /// exceed one batch.
        /// </summary>
        public int GetPendingCount()
        {
            using var conn = _context.CreateConnection();
            return conn.ExecuteScalar<int>("SELECT COUNT(*) FROM sync_queue WHERE status = 'PENDING' OR (status = 'FAILED' AND attempt_count < 10);");
        }

        public int GetSyncedCount()
        {
            using var conn = _context.CreateConnection();
            return conn.ExecuteScalar<int>("SELECT COUNT(*) FROM sync_queue WHERE status = 'SYNCED';");
        }

        /// <summary>
        /// Counts every FAILED row, including those past the retry limit that GetPendingCount
        /// excludes, so a retryable failed row is counted by both methods.
        /// </summary>
        public int GetFailedCount()
        {
            using var conn = _context.CreateConnection();
            return conn.ExecuteScalar<int>("SELECT COUNT(*) FROM sync_queue WHERE status = 'FAILED';");
        }

        public DateTime? GetLastSyncTime()
        {
            using var conn = _context.CreateConnection();
            // MAX on the "o" text works because MarkAsSynced writes UTC times in one fixed format,
            // so text order matches time order. With no synced rows the scalar is null, TryParse
            // fails and null is returned. A parsed value ending in Z is converted to local time by
            // DateTime.TryParse.
            var dateStr = conn.ExecuteScalar<string>("SELECT MAX(synced_at) FROM sync_queue WHERE status = 'SYNCED';");
            if (DateTime.TryParse(dateStr, out var dt))
            {
                return dt;
            }
            return null;
        }

        public void MarkAsSynced(IEnumerable<Guid> ids)
        {
            using var conn = _context.CreateConnection();
            var idList = ids.Select(i => i.ToString()).ToList();
            var now = DateTime.UtcNow.ToString("o");
            var sql = "UPDATE sync_queue SET status = 'SYNCED', synced_at = @now, last_attempt_at = @now, error_message = NULL WHERE id IN @idList;";
            conn.Execute(sql, new { now, idList });
        }

        /// <summary>
        /// Each call adds one attempt, and GetPendingItems stops returning the row once the count
        /// reaches 10. An unknown id updates nothing.
        /// </summary>
        public void MarkAsFailed(Guid id, string errorMessage)
        {
            using var conn = _context.CreateConnection();
            var now = DateTime.UtcNow.ToString("o");
            conn.Execute("UPDATE sync_queue SET status = 'FAILED', attempt_count = attempt_count + 1, last_attempt_at = @now, error_message = @err WHERE id = @id;", new
            {
                now,
                err = errorMessage,
                id = id.ToString()
            });
        }

        /// <summary>Repasse tous les éléments en FAILED en PENDING avec un compteur remis à zéro pour forcer un repush.</summary>
        public void ResetFailedItems()
        {
            // error_message and last_attempt_at are kept, so the last failure stays visible after
            // the reset. The rows are then picked up again in their original priority and
            // created_at order.
            using var conn = _context.CreateConnection();
            conn.Execute("UPDATE sync_queue SET status = 'PENDING', attempt_count = 0 WHERE status = 'FAILED';");
        }

        /// <summary>
        /// Lists the newest queue entries of every status, whereas GetPendingItems filters by
        /// status and takes the oldest first.
        /// </summary>
        public IEnumerable<SyncQueueItem> GetRecentSyncHistory(int limit = 20)
        {
            using var conn = _context.CreateConnection();
            var sql = @"
                SELECT 
                    id AS Id,
                    entity_type AS EntityType,
                    entity_id AS EntityId,
                    operation AS Operation,
                    payload AS Payload,
                    priority AS Priority,
                    created_at AS CreatedAt,
                    attempt_count AS AttemptCount,
                    last_attempt_at AS LastAttemptAt,
                    status AS Status,
                    error_message AS ErrorMessage,
                    synced_at AS SyncedAt,
                    payload_type AS PayloadType
                FROM sync_queue 
                ORDER BY created_at DESC
                LIMIT @limit;";
            
            return conn.Query<SyncQueueItem>(sql, new { limit });
        }
    }
}
