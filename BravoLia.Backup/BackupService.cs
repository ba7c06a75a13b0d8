/*
 * Creates a consistent copy of the local SQLite database in a chosen folder, either as a .db file
 * or as a .zip that holds it, and records the attempt in the backup history. CreateBackup reads
 * the live database through a connection from the shared context and copies it into a new file
 * with SQLite's online backup. It then changes that copy's journal mode and, when zipping,
 * archives it and deletes the loose file. Any failure removes partial files, writes a FAILED
 * history row and returns a failed result.
 */
using System;
using System.IO;
using System.IO.Compression;
using Microsoft.Data.Sqlite;
using BravoLia.Backup.Services;
using BravoLia.Core.Models;
using BravoLia.Persistence;
using BravoLia.Persistence.Repositories;

namespace BravoLia.Backup
{
    /// <summary>
    /// Sauvegarde de la base SQLite locale. La base tourne en mode WAL : la copie passe par l'API
    /// de sauvegarde en ligne de SQLite, jamais par une copie brute du fichier.
    /// </summary>
    public class BackupService
    {
        private readonly SqliteDatabaseContext _context;
        private readonly BackupRepository _backupRepo;

        public BackupService(SqliteDatabaseContext context, BackupRepository? backupRepo = null)
        {
            _context = context;
            // Without an injected repository, one is built on the same context the backup reads
            // from.
            _backupRepo = backupRepo ?? new BackupRepository(context);
        }

        /// <summary>
        /// Copie cohérente de la base dans le dossier donné (.db, ou .zip contenant le .db), puis
        /// inscription dans l'historique des sauvegardes.
        /// </summary>
        public BackupResult CreateBackup(string directory, bool zip)
        {
            // Local time down to milliseconds keeps names distinct within the same second, while
            // history rows store UTC.
            string baseName = $"bravolia_backup_{DateTime.Now:yyyyMMdd_HHmmss_fff}";
            string dbFileName = baseName + ".db";
            // Paths are built before the blank check so the catch block can still use them, and a
            // null directory becomes an empty string here.
            string dbFilePath = Path.Combine(directory ?? string.Empty, dbFileName);
            string finalPath = zip ? Path.Combine(directory ?? string.Empty, baseName + ".zip") : dbFilePath;
            long size;

            try
            {
                // Thrown inside the try, so a missing folder yields a FAILED result and history
                // row rather than an exception for the caller.
                if (string.IsNullOrWhiteSpace(directory))
                    throw new ArgumentException("Dossier de sauvegarde non renseigné.", nameof(directory));

                Directory.CreateDirectory(directory);

                // Instantané cohérent (WAL compris) via sqlite3_backup
                var destBuilder = new SqliteConnectionStringBuilder
                {
                    DataSource = dbFilePath,
                    Mode = SqliteOpenMode.ReadWriteCreate,
                    Pooling = false
                };
                // Pooling is off for the destination, so disposing dest closes the new file before
                // it is zipped or deleted.
                using (var source = _context.CreateConnection())
                using (var dest = new SqliteConnection(destBuilder.ToString()))
                {
                    dest.Open();
                    source.BackupDatabase(dest);
                    // La copie doit tenir seule dans un fichier : pas de journal WAL à côté
                    using var cmd = dest.CreateCommand();
                    cmd.CommandText = "PRAGMA journal_mode = DELETE;";
                    cmd.ExecuteNonQuery();
                }

                if (zip)
                {
                    using (var archive = ZipFile.Open(finalPath, ZipArchiveMode.Create))
                    {
                        archive.CreateEntryFromFile(dbFilePath, dbFileName, CompressionLevel.Optimal);
                    }
                    // Deleted only after the archive is disposed, so the zip entry is complete
                    // before the loose .db is removed.
                    File.Delete(dbFilePath);
                }

                size = new FileInfo(finalPath).Length;
            }
            catch (Exception ex)
            {
                try
                {
                    // The zip is deleted only in zip mode, where it differs from dbFilePath.
                    // Cleanup errors are ignored so the original message is the one returned.
                    if (File.Exists(dbFilePath)) File.Delete(dbFilePath);
                    if (zip && File.Exists(finalPath)) File.Delete(finalPath);
                }
                catch { }

                try
                {
                    _backupRepo.AddHistoryItem(new BackupHistoryItem
                    {
                        FileName = Path.GetFileName(finalPath),
                        FilePath = finalPath,
                        SizeBytes = 0,
                        BackupType = "Manuel",
                        Destination = directory ?? string.Empty,
                        Status = "FAILED",
                        CreatedAt = DateTime.UtcNow
                    });
                }
                catch { }

                return new BackupResult { Success = false, BackupFilePath = finalPath, ErrorMessage = ex.Message };
            }

            // Le fichier est écrit : un échec d'écriture de l'historique ne l'annule pas
            var result = new BackupResult { Success = true, BackupFilePath = finalPath, SizeBytes = size };
            try
            {
                // Destination is the root of the full path, for example C:\ for a file under
                // C:\Backups, falling back to the directory when there is no root. The failure row
                // stores the directory itself.
                _backupRepo.AddHistoryItem(new BackupHistoryItem
                {
                    FileName = Path.GetFileName(finalPath),
                    FilePath = finalPath,
                    SizeBytes = size,
                    BackupType = "Manuel",
                    Destination = Path.GetPathRoot(Path.GetFullPath(finalPath)) ?? directory,
                    Status = "SUCCESS",
                    CreatedAt = DateTime.UtcNow
                });
            }
            catch (Exception ex)
            {
                // Success stays true, and only the message reports the history error.
                result.ErrorMessage = "Historique non enregistré : " + ex.Message;
            }
            return result;
        }
    }
}
