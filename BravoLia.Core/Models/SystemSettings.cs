namespace BravoLia.Core.Models;

// ═══════════════════════════════════════════════════════════════════════════
// 3. PARAMÉTRAGE AVANCÉ DES SÉQUENCES ET DOCUMENTS
// ═══════════════════════════════════════════════════════════════════════════
public class DocumentSequenceItem
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid TenantId { get; set; }
    /// <summary>
    /// Scope narrows from tenant to store to terminal; a null here widens the sequence to the whole
    /// tenant.
    /// </summary>
    public Guid? StoreId { get; set; } // Null = Appliqué à toute l'entreprise
    public Guid? TerminalId { get; set; } // Null = Appliqué à tous les terminaux de la boutique

    public string DocumentType { get; set; } = "FACTURE"; // TICKET, FACTURE, BC, BL, BR, AVOIR, RECEPTION, RETOUR_ACHAT
    public string Prefix { get; set; } = "FAC-";          // Ex: FAC-, TIK-, BC-
    public string? Suffix { get; set; }                   // Ex: -2026
    public bool IncludeYear { get; set; } = true;
    /// <summary>
    /// Last number issued; the next document uses this value plus one, padded to CounterLength.
    /// </summary>
    public int CurrentCounter { get; set; } = 0;
    /// <summary>
    /// Padding width: counter 42 with length 6 gives 000042; values past 999999 need more digits
    /// than the width.
    /// </summary>
    public int CounterLength { get; set; } = 6;           // Ex: compteur jusqu'à 6 chiffres
    /// <summary>
    /// Yearly reset is decided by comparing the current year with LastResetYear, which must be
    /// updated when the counter is zeroed.
    /// </summary>
    public bool ResetYearly { get; set; } = true;         // Remet le compteur à zéro au 1er janvier
    public int LastResetYear { get; set; } = 2026;
    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
}

// ═══════════════════════════════════════════════════════════════════════════
// 4. PARAMÉTRAGE GÉNÉRAL D'IMPRIMANTES
// ═══════════════════════════════════════════════════════════════════════════
public class PrinterItem
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid TenantId { get; set; }
    public Guid StoreId { get; set; }
    /// <summary>
    /// Null shares the printer with every terminal of the store.
    /// </summary>
    public Guid? TerminalId { get; set; } // Null = Partagée au niveau boutique

    public string Name { get; set; } = "Imprimante Ticket Caisse";
    
    /// <summary>
    /// Type : THERMAL_80, THERMAL_58, A4_LASER, A4_INKJET.
    /// </summary>
    public string PrinterType { get; set; } = "THERMAL_80";
    
    /// <summary>
    /// Interface de liaison : USB, RESEAU, WINDOWS_DRIVER.
    /// </summary>
    public string InterfaceType { get; set; } = "USB";
    
    public string? IpAddress { get; set; }
    /// <summary>
    /// Used only with network interfaces; ignored for USB or a Windows driver.
    /// </summary>
    public int Port { get; set; } = 9100;
    public string? WindowsDriverName { get; set; }
    
    public bool IsDefaultPos { get; set; } = true;        // Imprimante Ticket Caisse par défaut
    public bool IsDefaultCommercial { get; set; } = false; // Imprimante A4 Factures par défaut
    public bool IsActive { get; set; } = true;
}

// ═══════════════════════════════════════════════════════════════════════════
// 5. PARAMÉTRAGE DES PARAMÈTRES ET JOBS DE SAUVEGARDE AUTOMATIQUES (V2.6)
// ═══════════════════════════════════════════════════════════════════════════
public class BackupSettingsItem
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid TenantId { get; set; }

    // ── Planification Fiduciaire NF525 ──
    public bool AutoBackupOnZClose { get; set; } = true;
    public bool AutoBackupDaily { get; set; } = true;
    /// <summary>
    /// Time of day kept as an "HH:mm" string, so it must be parsed before scheduling.
    /// </summary>
    public string AutoBackupTime { get; set; } = "02:00";

    // ── Volumes de Transit Tunisiens ──
    public string PrimaryBackupPath { get; set; } = @"D:\POS\Backups";
    public string SecondaryBackupPath { get; set; } = @"E:\POS_BACKUP";
    public bool BackupToUsbIfAvailable { get; set; } = true;

    // ── Fréquence & Rétention ──
    public int BackupFrequencyDays { get; set; } = 1;
    public string BackupDirectoryPath { get; set; } = string.Empty;

    // ── Rétention (Cleanup) ──
    public int RetentionDays { get; set; } = 30;
    public int MaxBackupsToKeep { get; set; } = 30;

    // ── Sécurité & Compression ──
    public bool CompressZip { get; set; } = true;
    public bool BackupBeforeRestore { get; set; } = true;
    public bool BackupBeforeUpdate { get; set; } = true;
    public bool AutoVerifyIntegrity { get; set; } = true;

    // ── Suivi Système ──
    public DateTime? LastBackupAt { get; set; }
    public string LastBackupStatus { get; set; } = "OK";
    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
}
