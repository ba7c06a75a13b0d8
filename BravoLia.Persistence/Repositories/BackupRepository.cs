/*
 * Persists backup history entries and the backup settings row in SQLite via Dapper, each method on
 * its own short-lived connection from the shared context. History rows are listed newest first,
 * added with a generated id when none is set, and deleted by id. Settings are read from the first
 * row found, with built-in defaults when the table is empty. They are saved by tenant:
 * SaveSettings inserts when that tenant has no row and otherwise updates the existing row in
 * place.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Dapper;
using Microsoft.Data.Sqlite;
using BravoLia.Core.Models;

namespace BravoLia.Persistence.Repositories
{
    public class BackupRepository
    {
        private readonly SqliteDatabaseContext _context;

        public BackupRepository(SqliteDatabaseContext context)
        {
            _context = context;
        }

        /// <summary>
        /// AddHistoryItem stores created_at as round-trip "o" text, so ordering by that column
        /// gives newest first when the stored times share an offset. At most limit rows come back.
        /// </summary>
        public IEnumerable<BackupHistoryItem> GetHistory(int limit = 100)
        {
            using var conn = _context.CreateConnection();
            return conn.Query<BackupHistoryItem>(
                "SELECT * FROM backup_history ORDER BY created_at DESC LIMIT @limit;",
                new { limit });
        }

        /// <summary>
        /// An empty Id gets a fresh GUID so the row has a key; a non-empty Id is written unchanged.
        /// CreatedAt is stored as "o" text for the ordering in GetHistory.
        /// </summary>
        public void AddHistoryItem(BackupHistoryItem item)
        {
            using var conn = _context.CreateConnection();
            conn.Execute(@"
                INSERT INTO backup_history (id, file_name, file_path, backup_type, destination, size_bytes, status, user_name, created_at)
                VALUES (@Id, @FileName, @FilePath, @BackupType, @Destination, @SizeBytes, @Status, @UserName, @CreatedAt);",
                new
                {
                    Id = item.Id == Guid.Empty ? Guid.NewGuid().ToString() : item.Id.ToString(),
                    item.FileName,
                    item.FilePath,
                    item.BackupType,
                    item.Destination,
                    item.SizeBytes,
                    item.Status,
                    item.UserName,
                    CreatedAt = item.CreatedAt.ToString("o")
                });
        }

        public void DeleteHistoryItem(Guid id)
        {
            using var conn = _context.CreateConnection();
            // The id is passed as text to match how ids are stored; an unknown id deletes nothing.
            conn.Execute("DELETE FROM backup_history WHERE id = @id;", new { id = id.ToString() });
        }

        /// <summary>
        /// The default object is only returned, never written. It holds a fixed TenantId and a
        /// backup folder under the user's local application data, and its other properties keep
        /// their model defaults until SaveSettings stores it.
        /// </summary>
        public BackupSettingsItem GetSettings()
        {
            using var conn = _context.CreateConnection();
            // Takes whichever row SQLite returns first, with no tenant filter; null means the
            // table has no rows.
            var setting = conn.QueryFirstOrDefault<BackupSettingsItem>("SELECT * FROM backup_settings LIMIT 1;");
            if (setting != null) return setting;

            // Default generic settings if no row exists yet
            return new BackupSettingsItem
            {
                TenantId = Guid.Parse("11111111-1111-1111-1111-111111111111"),
                BackupDirectoryPath = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BravoLia", "Backups")
            };
        }

        public void SaveSettings(BackupSettingsItem s)
        {
            using var conn = _context.CreateConnection();
            
            // The branch is chosen by tenant_id, not Id. For example, default settings saved once
            // are inserted, and saved again with the same TenantId they are updated.
            var hasItem = conn.ExecuteScalar<int>("SELECT COUNT(*) FROM backup_settings WHERE tenant_id = @tId;", new { tId = s.TenantId.ToString() }) > 0;
            // One timestamp is shared by both branches and written to updated_at.
            var now = DateTime.UtcNow.ToString("o");

            if (!hasItem)
            {
                conn.Execute(@"
                    INSERT INTO backup_settings (id, tenant_id, auto_backup_on_z_close, backup_frequency_days, backup_directory_path, retention_days, compress_zip, last_backup_at, last_backup_status, updated_at)
                    VALUES (@Id, @TenantId, @AutoBackupOnZClose, @BackupFrequencyDays, @BackupDirectoryPath, @RetentionDays, @CompressZip, @LastBackupAt, @LastBackupStatus, @now);",
                    new
                    {
                        Id = s.Id.ToString(),
                        TenantId = s.TenantId.ToString(),
                        s.AutoBackupOnZClose,
                        s.BackupFrequencyDays,
                        s.BackupDirectoryPath,
                        s.RetentionDays,
                        s.CompressZip,
                        LastBackupAt = s.LastBackupAt?.ToString("o"),
                        s.LastBackupStatus,
                        now
                    });
            }
            else
            {
                // The update leaves id and tenant_id unchanged, so a different s.Id for an
                // existing tenant has no effect. A null LastBackupAt clears last_backup_at.
                conn.Execute(@"
                    UPDATE backup_settings 
                    SET auto_backup_on_z_close = @AutoBackupOnZClose, backup_frequency_days = @BackupFrequencyDays, backup_directory_path = @BackupDirectoryPath, retention_days = @RetentionDays, compress_zip = @CompressZip, last_backup_at = @LastBackupAt, last_backup_status = @LastBackupStatus, updated_at = @now
                    WHERE tenant_id = @TenantId;",
                    new
                    {
                        TenantId = s.TenantId.ToString(),
                        s.AutoBackupOnZClose,
                        s.BackupFrequencyDays,
                        s.BackupDirectoryPath,
                        s.RetentionDays,
                        s.CompressZip,
                        LastBackupAt = s.LastBackupAt?.ToString("o"),
                        s.LastBackupStatus,
                        now
                    });
            }
        }
    }
}
