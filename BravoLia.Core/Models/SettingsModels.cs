/*
 * Models for the configurable settings system and a few related local tables. A SettingDefinition
 * belongs to a SettingCategory through CategoryId and declares a key, data type, default value and
 * the scopes allowed to hold values. Each SettingValue stores the value for one scope and an
 * optional ScopeId, and SettingHistoryItem records the old and new value of one change. The file
 * also holds per-tenant feature flags, the licence row with joined names, a sync queue entry and a
 * help module summary. Every setting value is kept as text, whatever DataType says.
 */
using System;

namespace BravoLia.Core.Models
{
    /// <summary>Rubrique de paramètres (table setting_categories).</summary>
    public class SettingCategory
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public string Code { get; set; } = string.Empty;
        public string Title { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
        /// <summary>
        /// The icon defaults to the name Gear, and a new category starts active at Level 1 with
        /// SortOrder 0.
        /// </summary>
        public string Icon { get; set; } = "Gear";
        public int Level { get; set; } = 1;
        public int SortOrder { get; set; }
        public bool IsActive { get; set; } = true;
    }

    /// <summary>Définition d'un paramètre (table setting_definitions).</summary>
    public class SettingDefinition
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public Guid CategoryId { get; set; }
        public string Key { get; set; } = string.Empty;
        public string Title { get; set; } = string.Empty;
        public string? Description { get; set; }
        /// <summary>
        /// With these defaults, a definition created without a type describes a STRING setting with
        /// an empty default value.
        /// </summary>
        public string DataType { get; set; } = "STRING";
        public string DefaultValue { get; set; } = string.Empty;
        /// <summary>
        /// This is raw JSON text that the class does not parse.
        /// </summary>
        public string? AllowedValuesJson { get; set; }
        /// <summary>
        /// All allowed scopes sit in one comma-separated string, and by default it lists all four.
        /// Nothing here parses it, so any scope check must split it on commas.
        /// </summary>
        public string AllowedScopes { get; set; } = "GLOBAL,COMPANY,STORE,TERMINAL";
        public bool IsSensitive { get; set; }
        public bool IsReadOnly { get; set; }
        public int SortOrder { get; set; }

        /// <summary>Code et titre de la rubrique (jointure setting_categories).</summary>
        public string? CategoryCode { get; set; }
        public string? CategoryTitle { get; set; }
    }

    /// <summary>Valeur d'un paramètre pour une portée (table setting_values).</summary>
    public class SettingValue
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public Guid SettingId { get; set; }

        /// <summary>GLOBAL, COMPANY, STORE ou TERMINAL.</summary>
        public string Scope { get; set; } = "GLOBAL";
        /// <summary>
        /// ScopeId is nullable, so a value can be stored without any company, store or terminal id.
        /// </summary>
        public Guid? ScopeId { get; set; }
        /// <summary>
        /// The value is always text, even for non-STRING data types.
        /// </summary>
        public string Value { get; set; } = string.Empty;
        /// <summary>
        /// UpdatedBy is a string here, while SettingHistoryItem identifies the user with a Guid
        /// UserId plus a UserName.
        /// </summary>
        public string UpdatedBy { get; set; } = string.Empty;
        public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
    }

    /// <summary>Trace d'une modification de paramètre (table setting_history).</summary>
    public class SettingHistoryItem
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public string SettingKey { get; set; } = string.Empty;
        public string Scope { get; set; } = string.Empty;
        public Guid? ScopeId { get; set; }
        /// <summary>
        /// OldValue is nullable but NewValue is not, so a history entry can record a first
        /// assignment that had no earlier value.
        /// </summary>
        public string? OldValue { get; set; }
        public string NewValue { get; set; } = string.Empty;
        public Guid UserId { get; set; }
        public string UserName { get; set; } = string.Empty;
        public Guid TerminalId { get; set; }
        public string? Reason { get; set; }
        public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    }

    /// <summary>Module activable par société (table feature_flags).</summary>
    public class FeatureFlagItem
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public Guid TenantId { get; set; }
        public string FeatureKey { get; set; } = string.Empty;
        public string Title { get; set; } = string.Empty;
        public string? Description { get; set; }
        /// <summary>
        /// IsEnabled defaults to true, so a newly built flag starts enabled.
        /// </summary>
        public bool IsEnabled { get; set; } = true;
        public string? RequiresLicensePlan { get; set; }
        public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
    }

    /// <summary>Licence enregistrée sur le poste (table licenses) avec les noms joints.</summary>
    public class LicenseInfo
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public Guid TenantId { get; set; }
        public Guid StoreId { get; set; }
        public Guid TerminalId { get; set; }
        public string LicenseKey { get; set; } = string.Empty;
        /// <summary>
        /// The token payload is kept encrypted and the device identity as a hash. This class
        /// neither decrypts nor hashes anything.
        /// </summary>
        public string? TokenPayloadEncrypted { get; set; }
        public string? DeviceIdHash { get; set; }
        public DateTime IssuedAt { get; set; }
        public DateTime ExpiresAt { get; set; }
        /// <summary>
        /// The grace period defaults to 30 days. The class does not compute remaining days from
        /// LastServerContactUtc.
        /// </summary>
        public int OfflineGraceDays { get; set; } = 30;
        public DateTime LastServerContactUtc { get; set; }
        public string Status { get; set; } = "ACTIVE";

        /// <summary>Noms de la société, du magasin et du poste (jointures).</summary>
        public string? TenantName { get; set; }
        public string? StoreName { get; set; }
        public string? TerminalName { get; set; }
    }

    /// <summary>Élément de la file de synchronisation cloud (table sync_queue).</summary>
    public class SyncQueueItem
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public string EntityType { get; set; } = string.Empty;
        public Guid EntityId { get; set; }

        /// <summary>CREATE, UPDATE, DELETE.</summary>
        public string Operation { get; set; } = string.Empty;
        public string Payload { get; set; } = string.Empty;

        /// <summary>1 = la plus urgente ; 3 par défaut.</summary>
        public int Priority { get; set; } = 3;
        public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
        /// <summary>
        /// AttemptCount starts at 0 and LastAttemptAt at null. Nothing in this class increments or
        /// stamps them.
        /// </summary>
        public int AttemptCount { get; set; }
        public DateTime? LastAttemptAt { get; set; }

        /// <summary>PENDING, SYNCED, FAILED.</summary>
        public string Status { get; set; } = "PENDING";
        public string? ErrorMessage { get; set; }
        /// <summary>
        /// SyncedAt stays null until it is set, and a new item starts in the PENDING status.
        /// </summary>
        public DateTime? SyncedAt { get; set; }
        public string? PayloadType { get; set; }
    }

    /// <summary>Module de l'aide en ligne avec son nombre d'articles publiés.</summary>
    public class DocumentationModuleSummary
    {
        public string Key { get; set; } = string.Empty;
        public string Title { get; set; } = string.Empty;
        public string Icon { get; set; } = string.Empty;
        public string Color { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
        public int ArticleCount { get; set; }
    }
}
