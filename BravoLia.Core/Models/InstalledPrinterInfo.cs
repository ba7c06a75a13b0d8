/*
 * Describes one printer found on the machine for a selection list; only the name, default flag and
 * detected type appear in its label.
 */
namespace BravoLia.Core.Models;

// ═══════════════════════════════════════════════════════════════════════════
// 1. INVENTAIRE DES IMPRIMANTES LOCALES POUR COMBOBOX (V3.0)
// ═══════════════════════════════════════════════════════════════════════════
public class InstalledPrinterInfo
{
    public string PrinterName { get; set; } = string.Empty;
    public bool IsDefault { get; set; }
    public string DetectedType { get; set; } = "A4_OFFICE"; // Automatique : THERMAL_80, THERMAL_58, A4_OFFICE
    public string Status { get; set; } = "Prête";
    public bool IsNetwork { get; set; }

    /// <summary>
    /// A default printer "Caisse1" of type THERMAL_80 shows "Caisse1 (⭐ Par Défaut — THERMAL_80)",
    /// otherwise "Caisse1 (THERMAL_80)".
    /// </summary>
    public string DisplayName => $"{PrinterName} ({(IsDefault ? "⭐ Par Défaut — " : "")}{DetectedType})";
}
