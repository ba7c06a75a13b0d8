/*
 * Plain data carriers for licensing: the outcome of a local validation, the reply from an online
 * activation, and preformatted text fields for showing license details. Both offline-day values
 * default to 30. The display fields default to a not-activated state with dash placeholders.
 */
using System;
using BravoLia.Core;
using BravoLia.Core.Models;

namespace BravoLia.Licensing;

public class LicenseValidationResult
{
    public bool IsValid { get; set; }
    public LicenseInfo? License { get; set; }
    public bool IsDifferentMachine { get; set; }
    /// <summary>
    /// Empty when no failure code has been assigned.
    /// </summary>
    public string FailureCode { get; set; } = string.Empty;
    public string StatusMessage { get; set; } = string.Empty;
    public int OfflineDaysRemaining { get; set; } = 30;
}

public class OnlineActivationResult
{
    public bool Success { get; set; }
    public string Message { get; set; } = string.Empty;
    /// <summary>
    /// Nullable fields stay null when the activation reply did not supply them.
    /// </summary>
    public string? LicenseKey { get; set; }
    public string? Status { get; set; }
    public DateTime? ExpiresAt { get; set; }
    public int OfflineGraceDays { get; set; } = 30;
}

public class LicenseDisplayDetails
{
    public int DaysRemaining { get; set; }
    public bool IsActive { get; set; }
    /// <summary>
    /// Defaults describe an inactive license, so an object that is never filled still renders as
    /// "Non activée".
    /// </summary>
    public string Status { get; set; } = "Non activée";
    public string StatusColor { get; set; } = "#EF4444";
    public string LicenseKey { get; set; } = "—";
    public string ClientName { get; set; } = "—";
    public string ClientEmail { get; set; } = "";
    public string ShopName { get; set; } = "—";
    public string PointOfSaleName { get; set; } = "—";
    public string MachineId { get; set; } = "—";
    public string MachineFingerprint { get; set; } = "—";
    public string MacAddress { get; set; } = "—";
    public string Hostname { get; set; } = "—";
    public string ActivatedAt { get; set; } = "—";
    public string LastCheckAt { get; set; } = "—";
    public string ExpiresAt { get; set; } = "—";
    /// <summary>
    /// Defaults to the running application's version constant rather than a license-supplied value.
    /// </summary>
    public string AppVersion { get; set; } = AppVersionInfo.Version;
    public string SyncStatus { get; set; } = "Non connecté";
}
