/*
 * Plain data holders for the backup and import screens: a drive entry that formats its sizes and
 * builds its own list label, a backup's metadata record, a history row with display formatting,
 * and a column mapping setup for spreadsheet imports. The classes hold no references to each
 * other, and none of them reads disks or files. Callers fill the values, and the computed
 * properties rebuild their text on every read.
 */
namespace BravoLia.Core.Models;

// ═══════════════════════════════════════════════════════════════════════════
// 1. LECTEUR DE STOCKAGE ET CLÉS USB AMOVIBLES TUNISIENS (V3.0)
// ═══════════════════════════════════════════════════════════════════════════
public class StorageDriveInfo
{
    public string DriveLetter { get; set; } = "C:";
    public string VolumeLabel { get; set; } = "Disque Système";
    public string DriveType { get; set; } = "Fixed"; // Removable, Fixed, Network
    public long TotalSizeBytes { get; set; }
    public long FreeSizeBytes { get; set; }

    /// <summary>
    /// A drive counts as USB when its type is "Removable" or its letter starts with E or F, all
    /// compared case-insensitively, so a fixed "F:" disk is also reported as USB.
    /// </summary>
    public bool IsUsb => DriveType.Equals("Removable", StringComparison.OrdinalIgnoreCase) 
                         || DriveLetter.StartsWith("E", StringComparison.OrdinalIgnoreCase) 
                         || DriveLetter.StartsWith("F", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Bytes are divided by 1024³ and shown with one decimal, e.g. 16106127360 bytes gives "15.0
    /// GB".
    /// </summary>
    public string FormattedTotal => $"{(TotalSizeBytes / (1024.0 * 1024.0 * 1024.0)):0.0} GB";
    public string FormattedFree => $"{(FreeSizeBytes / (1024.0 * 1024.0 * 1024.0)):0.0} GB libres";
    /// <summary>
    /// Same text as FormattedFree, under a second name.
    /// </summary>
    public string FormattedFreeSpace => FormattedFree;

    /// <summary>
    /// Built from the properties above, so it changes whenever the letter, label, type or sizes
    /// change.
    /// </summary>
    public string DisplayName => $"{DriveLetter} [{VolumeLabel}] — {FormattedFree} / {FormattedTotal} {(IsUsb ? "⚡ (USB Clé Flash)" : "💾 (Disque)")}";
}

// ═══════════════════════════════════════════════════════════════════════════
// 2. MÉTADONNÉES JSON PROFESSIONNELLES (NF525 READY)
// ═══════════════════════════════════════════════════════════════════════════
public class BackupMetadata
{
    /// <summary>
    /// Each new instance gets a fresh GUID string and a capture time; assigned values replace both.
    /// </summary>
    public string BackupId { get; set; } = Guid.NewGuid().ToString();
    public DateTime TimestampUtc { get; set; } = DateTime.UtcNow;
    public string AppVersion { get; set; } = "2.0.0";
    public string DbVersion { get; set; } = "2026.08";
    public string TenantName { get; set; } = "CyvaRia Retail Group";
    public string BackupType { get; set; } = "FULL";
    public long SizeBytes { get; set; }
    public string Sha256Checksum { get; set; } = string.Empty;
    /// <summary>
    /// Defaults to true; nothing in this class sets it false.
    /// </summary>
    public bool IsValid { get; set; } = true;

    // ── Statistiques d'archive fiduciaire ──
    public int ProductsCount { get; set; }
    public int SalesCount { get; set; }
    public int CustomersCount { get; set; }
    public int StockMovementsCount { get; set; }
    public int UsersCount { get; set; }
    public string? Notes { get; set; }
}

// ═══════════════════════════════════════════════════════════════════════════
// 3. HISTORIQUE DES SAUVEGARDES EFFECTUÉES (V3.0)
// ═══════════════════════════════════════════════════════════════════════════
public class BackupHistoryItem
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string FileName { get; set; } = string.Empty;
    public string FilePath { get; set; } = string.Empty;
    public long SizeBytes { get; set; }
    public string BackupType { get; set; } = "Manuel"; // Manuel, Automatique, Avant Mise à jour
    public string Destination { get; set; } = "D:"; // D:, E: (USB), Network
    public string Status { get; set; } = "SUCCESS"; // SUCCESS, FAILED, WARNING
    public string UserName { get; set; } = "Admin";
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;

    /// <summary>
    /// ToLocalTime treats a CreatedAt of unspecified kind as UTC, so the shown time is shifted into
    /// the machine's time zone.
    /// </summary>
    public string FormattedDate => CreatedAt.ToLocalTime().ToString("dd/MM/yyyy HH:mm");
    /// <summary>
    /// Bytes over 1024², two decimals: 5242880 bytes shows "5.00 MB".
    /// </summary>
    public string FormattedSize => $"{SizeBytes / (1024.0 * 1024.0):0.00} MB";
    /// <summary>
    /// Only the exact, case-sensitive "SUCCESS" gets the first color; FAILED, WARNING and any other
    /// text share the second.
    /// </summary>
    public string StatusBadgeColor => Status == "SUCCESS" ? "#10B981" : "#EF4444";
}

// ═══════════════════════════════════════════════════════════════════════════
// 4. ASSISTANT INTERACTIF DE MAPPING D'IMPORTATION EXCEL/CSV (V3.0)
// ═══════════════════════════════════════════════════════════════════════════
public class ImportMappingConfig
{
    public string TargetEntity { get; set; } = "PRODUCTS"; // PRODUCTS, CUSTOMERS, SUPPLIERS
    /// <summary>
    /// Uses the default case-sensitive string comparer, so "Article" and "article" would be
    /// separate keys.
    /// </summary>
    public Dictionary<string, string> ColumnMappings { get; set; } = new(); // Ex: "Article" -> "Reference"
    public string DuplicateStrategy { get; set; } = "UPDATE"; // IGNORE, UPDATE
    public bool SkipHeaderRow { get; set; } = true;
}
