/*
 * Writes and reads rows of the audit_logs table through Dapper over SQLite. Three Log overloads
 * insert the same ten columns. One of them joins a caller's open connection and transaction, so
 * the audit row commits or rolls back with the surrounding work; the other two open their own
 * connection from the shared context. The AuditLog-based overloads fill blank fields from fixed
 * fallbacks, while the string-based one writes Guid.Empty for a missing user or terminal. The two
 * readers join users to add a display name and return the newest rows first.
 */
using System;
using System.Collections.Generic;
using Dapper;
using Microsoft.Data.Sqlite;
using BravoLia.Core.Models;

namespace BravoLia.Persistence.Repositories
{
    public class AuditRepository
    {
        private readonly SqliteDatabaseContext _context;

        public AuditRepository(SqliteDatabaseContext context)
        {
            _context = context;
        }

        /// <summary>
        /// Runs on the caller's connection and passes tran to Execute, so the insert belongs to
        /// that transaction. The caller owns commit, rollback and disposal; nothing here opens or
        /// closes the connection.
        /// </summary>
        public void Log(SqliteConnection conn, SqliteTransaction tran, AuditLog log)
        {
            var sql = @"
                INSERT INTO audit_logs (id, user_id, terminal_id, action, entity_type, entity_id, old_value, new_value, device_id, created_at)
                VALUES (@Id, @UserId, @TerminalId, @Action, @EntityType, @EntityId, @OldValue, @NewValue, @DeviceId, @CreatedAt);";
            
            // Ids and dates are stored as text, CreatedAt in round-trip "o" format. An empty
            // UserId or TerminalId is replaced with a fixed GUID. An empty EntityType falls back
            // to Module, an empty NewValue to Details, and an empty DeviceId to "TERMINAL-01".
            // EntityId stays NULL when it has no value.
            conn.Execute(sql, new
            {
                Id = log.Id.ToString(),
                UserId = log.UserId == Guid.Empty ? Guid.Parse("44444444-4444-4444-4444-444444444444").ToString() : log.UserId.ToString(),
                TerminalId = log.TerminalId == Guid.Empty ? Guid.Parse("33333333-3333-3333-3333-333333333333").ToString() : log.TerminalId.ToString(),
                log.Action,
                EntityType = string.IsNullOrEmpty(log.EntityType) ? log.Module : log.EntityType,
                EntityId = log.EntityId?.ToString(),
                log.OldValue,
                NewValue = string.IsNullOrEmpty(log.NewValue) ? log.Details : log.NewValue,
                DeviceId = string.IsNullOrEmpty(log.DeviceId) ? "TERMINAL-01" : log.DeviceId,
                CreatedAt = log.CreatedAt.ToString("o")
            }, tran);
        }

        /// <summary>
        /// Builds the row from loose arguments: a new GUID id, the current UTC time, the device id
        /// "POS-MAIN" and no old value. A missing userId or terminalId is written as Guid.Empty
        /// text rather than the fixed GUIDs used by the AuditLog overloads. A missing entityId
        /// becomes an empty string rather than NULL.
        /// </summary>
        public void Log(string action, string entityType, Guid? entityId, string details, Guid? userId = null, Guid? terminalId = null)
        {
            // Each call opens and disposes its own connection, so the insert runs as its own
            // statement, outside any caller transaction.
            using var conn = _context.CreateConnection();
            var sql = @"
                INSERT INTO audit_logs (id, user_id, terminal_id, action, entity_type, entity_id, old_value, new_value, device_id, created_at)
                VALUES (@Id, @UserId, @TerminalId, @Action, @EntityType, @EntityId, @OldValue, @NewValue, @DeviceId, @CreatedAt);";
            
            conn.Execute(sql, new
            {
                Id = Guid.NewGuid().ToString(),
                UserId = userId.HasValue ? userId.Value.ToString() : Guid.Empty.ToString(),
                TerminalId = terminalId.HasValue ? terminalId.Value.ToString() : Guid.Empty.ToString(),
                Action = action,
                EntityType = entityType,
                EntityId = entityId?.ToString() ?? string.Empty,
                OldValue = (string?)null,
                NewValue = details,
                DeviceId = "POS-MAIN",
                CreatedAt = DateTime.UtcNow.ToString("o")
            });
        }

        /// <summary>
        /// Same mapping and fallbacks as the transactional overload, but on a fresh connection with
        /// no transaction, so the row is committed on its own.
        /// </summary>
        public void Log(AuditLog log)
        {
            using var conn = _context.CreateConnection();
            var sql = @"
                INSERT INTO audit_logs (id, user_id, terminal_id, action, entity_type, entity_id, old_value, new_value, device_id, created_at)
                VALUES (@Id, @UserId, @TerminalId, @Action, @EntityType, @EntityId, @OldValue, @NewValue, @DeviceId, @CreatedAt);";
            
            conn.Execute(sql, new
            {
                Id = log.Id.ToString(),
                UserId = log.UserId == Guid.Empty ? Guid.Parse("44444444-4444-4444-4444-444444444444").ToString() : log.UserId.ToString(),
                TerminalId = log.TerminalId == Guid.Empty ? Guid.Parse("33333333-3333-3333-3333-333333333333").ToString() : log.TerminalId.ToString(),
                log.Action,
                EntityType = string.IsNullOrEmpty(log.EntityType) ? log.Module : log.EntityType,
                EntityId = log.EntityId?.ToString(),
                log.OldValue,
                NewValue = string.IsNullOrEmpty(log.NewValue) ? log.Details : log.NewValue,
                DeviceId = string.IsNullOrEmpty(log.DeviceId) ? "TERMINAL-01" : log.DeviceId,
                CreatedAt = log.CreatedAt.ToString("o")
            });
        }

        /// <summary>
        /// Returns at most limit rows, newest created_at first. The LEFT JOIN keeps entries whose
        /// user_id matches no user; their UserName becomes the literal 'Utilisateur', as it does
        /// when full_name and username are both NULL. Dapper's default buffered Query reads all
        /// rows before the using disposes the connection.
        /// </summary>
        public IEnumerable<AuditLog> GetAuditLogs(int limit = 100)
        {
            using var conn = _context.CreateConnection();
            var sql = @"
                SELECT 
                    a.*,
                    COALESCE(u.full_name, u.username, 'Utilisateur') AS UserName
                FROM audit_logs a
                LEFT JOIN users u ON a.user_id = u.id
                ORDER BY a.created_at DESC
                LIMIT @limit;";
            
            return conn.Query<AuditLog>(sql, new { limit });
        }

        /// <summary>
        /// LIKE '%LOGIN%' matches any action containing LOGIN, so an action such as LOGIN_FAILED is
        /// included along with LOGIN, plus the exact 'LOGOUT'. Ordering, limit and UserName work as
        /// in GetAuditLogs.
        /// </summary>
        public IEnumerable<AuditLog> GetLoginHistory(int limit = 100)
        {
            using var conn = _context.CreateConnection();
            var sql = @"
                SELECT 
                    a.*,
                    COALESCE(u.full_name, u.username, 'Utilisateur') AS UserName
                FROM audit_logs a
                LEFT JOIN users u ON a.user_id = u.id
                WHERE a.action LIKE '%LOGIN%' OR a.action = 'LOGOUT'
                ORDER BY a.created_at DESC
                LIMIT @limit;";
            
            return conn.Query<AuditLog>(sql, new { limit });
        }
    }
}
