namespace BravoLia.Backup.Services
{
    /// <summary>
    /// Outcome of BackupService.CreateBackup, read by the backup settings screen.
    /// </summary>
    public class BackupResult
    {
        public bool Success { get; set; }
        public string BackupFilePath { get; set; } = string.Empty;
        public long SizeBytes { get; set; }
        public string? ErrorMessage { get; set; }
    }
}
