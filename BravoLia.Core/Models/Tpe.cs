/*
 * Payment terminal models: a configured device with network and serial settings side by side, and
 * a transaction record tied to a device, sale, session and user by id. A search filter and a
 * template holding the subset of device settings a profile supplies complete the set. Display-only
 * names such as StoreName or TpeName sit beside the ids and are not looked up here.
 */
namespace BravoLia.Core.Models;

// ═══════════════════════════════════════════════════════════════════════════
// 1. TERMINAL PAIEMENT ÉLECTRONIQUE (TPE) PROFESSIONNEL TUNISIEN
// ═══════════════════════════════════════════════════════════════════════════
public class TpeDevice
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid TenantId { get; set; }
    public Guid StoreId { get; set; }
    public string InternalCode { get; set; } = "TPE-001";
    public string Name { get; set; } = "TPE Caisse 01";
    public string SerialNumber { get; set; } = string.Empty;
    public string Brand { get; set; } = "PAX";
    public string Model { get; set; } = "A920";
    public string DeviceType { get; set; } = "Bancaire";
    public string FirmwareVersion { get; set; } = "1.0.0";
    public string ProviderName { get; set; } = "Monétique";
    public string AcquirerBank { get; set; } = "BIAT";
    public string TerminalIdTid { get; set; } = "TID-001";
    public string MerchantIdMid { get; set; } = "MID-001";
    /// <summary>
    /// ConnectionType and ProtocolType both default to "SIMULATOR"; the IP, port, COM port and baud
    /// values keep their defaults whichever connection is chosen.
    /// </summary>
    public string ConnectionType { get; set; } = "SIMULATOR";
    public string IpAddress { get; set; } = "192.168.1.100";
    public int Port { get; set; } = 8080;
    public string ComPort { get; set; } = "COM3";
    public int BaudRate { get; set; } = 9600;
    public int TimeoutSeconds { get; set; } = 60;
    public string ProtocolType { get; set; } = "SIMULATOR";
    public string DriverPath { get; set; } = string.Empty;
    public string DriverVersion { get; set; } = "1.0.0";
    public string MiddlewareName { get; set; } = string.Empty;
    /// <summary>
    /// Nullable, so a device can exist without an assigned terminal.
    /// </summary>
    public Guid? AssignedTerminalId { get; set; }
    public bool IsBackupDevice { get; set; }
    public string Status { get; set; } = "CONNECTED";
    public bool IsActive { get; set; } = true;
    /// <summary>
    /// Optional free-form settings kept as text; this class does not parse it.
    /// </summary>
    public string? ConfigJson { get; set; }
    /// <summary>
    /// Null until a heartbeat time is recorded.
    /// </summary>
    public DateTime? LastHeartbeatAt { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;

    public string StoreName { get; set; } = string.Empty;
    public string AssignedTerminalName { get; set; } = string.Empty;
    /// <summary>
    /// IsActive is checked first, so an inactive device shows "⚪ Désactivé" even when Status is
    /// CONNECTED. An active one shows connected only for the exact text "CONNECTED"; anything else,
    /// including "connected", shows disconnected.
    /// </summary>
    public string StatusDisplay => IsActive ? (Status == "CONNECTED" ? "🟢 Connecté" : "🔴 Déconnecté") : "⚪ Désactivé";
}

// ═══════════════════════════════════════════════════════════════════════════
// 2. TRANSACTION MONÉTIQUE FISCALISÉE (NF525 READY)
// ═══════════════════════════════════════════════════════════════════════════
public class TpeTransaction
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid TenantId { get; set; }
    public Guid StoreId { get; set; }
    public Guid TerminalId { get; set; }
    public Guid TpeDeviceId { get; set; }
    /// <summary>
    /// Nullable, so a transaction can be recorded without a linked sale, unlike the required
    /// session and user ids.
    /// </summary>
    public Guid? SaleId { get; set; }
    public Guid SessionId { get; set; }
    public Guid UserId { get; set; }
    public string TransactionNumber { get; set; } = string.Empty;
    public string? ProviderTransactionId { get; set; }
    public string? AuthorizationCode { get; set; }
    public string? CardMaskedPan { get; set; }
    public string CardScheme { get; set; } = "CB";
    public decimal Amount { get; set; }
    public string Currency { get; set; } = "DT";
    /// <summary>
    /// Starts as PENDING; CompletedAt stays null until a completion time is set.
    /// </summary>
    public string Status { get; set; } = "PENDING";
    public string? ResponseCode { get; set; }
    public string? ResponseMessage { get; set; }
    /// <summary>
    /// Keeps a raw reply as text next to the separate ResponseCode and ResponseMessage fields.
    /// </summary>
    public string? RawResponse { get; set; }
    public DateTime? CompletedAt { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;

    public string TpeName { get; set; } = string.Empty;
    public string TpeModel { get; set; } = string.Empty;
    public string TerminalName { get; set; } = string.Empty;
    public string CashierName { get; set; } = string.Empty;
}

// ═══════════════════════════════════════════════════════════════════════════
// 3. RECHERCHES & FILTRES AVANCÉS TPE
// ═══════════════════════════════════════════════════════════════════════════
public class TpeReportFilter
{
    /// <summary>
    /// Every criterion is nullable and means no restriction when null; only Limit always has a
    /// value, 100 by default.
    /// </summary>
    public Guid? TenantId { get; set; }
    public Guid? StoreId { get; set; }
    public Guid? TerminalId { get; set; }
    public Guid? TpeDeviceId { get; set; }
    public string? Brand { get; set; }
    public string? Status { get; set; }
    public Guid? UserId { get; set; }
    public DateTime? StartDate { get; set; }
    public DateTime? EndDate { get; set; }
    public string? SearchQuery { get; set; }
    public int Limit { get; set; } = 100;
}

/// <summary>
/// A ready-made terminal profile offered by auto-detection (TpeAutoDetector.GetDefaultProfileTemplates);
/// CreateDeviceFromTemplate turns it into a TpeDevice.
/// </summary>
public class TpeProfileTemplate
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public string Brand { get; set; } = string.Empty;
    public string Model { get; set; } = string.Empty;
    public string ConnectionType { get; set; } = "SIMULATOR";
    public string ProtocolType { get; set; } = "SIMULATOR";
    /// <summary>
    /// Defaults to 0, unlike TpeDevice.Port's 8080, so a template that sets no port carries 0;
    /// DefaultComPort is nullable where the device's ComPort is not.
    /// </summary>
    public int DefaultPort { get; set; }
    public string? DefaultComPort { get; set; }
    /// <summary>
    /// Same defaults as the matching TpeDevice fields.
    /// </summary>
    public int BaudRate { get; set; } = 9600;
    public int TimeoutSeconds { get; set; } = 60;
    public string Icon { get; set; } = string.Empty;
    public string Color { get; set; } = string.Empty;
}
