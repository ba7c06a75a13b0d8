using System.Text.Json;

namespace BravoLia.Core.Models;

// ═══════════════════════════════════════════════════════════════
//  APPROVAL RULE  (Règle d'approbation / double validation)
// ═══════════════════════════════════════════════════════════════

/// <summary>
/// Définit les règles d'approbation hiérarchique.
/// Ex: Correction de facture > threshold => Manager requis
/// </summary>
public class ApprovalRule
{
    public Guid Id { get; set; } = Guid.NewGuid();

    /// <summary>
    /// Rules are scoped per tenant. The default empty Guid belongs to no real tenant until
    /// assigned.
    /// </summary>
    public Guid TenantId { get; set; }

    /// <summary>
    /// Type d'action soumise à approbation.
    /// </summary>
    public string ActionCode { get; set; } = string.Empty;

    /// <summary>Rôle requis pour approuver cette action. Ex: MANAGER | ADMIN</summary>
    public string RequiredRoleCode { get; set; } = "MANAGER";

    /// <summary>Seuil numérique optionnel (ex: montant > 5000 => approbation requise)</summary>
    public decimal? ThresholdValue { get; set; }

    public bool IsActive { get; set; } = true;

    /// <summary>
    /// Stamped in UTC when the object is created, not when it is saved.
    /// </summary>
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
}

// ═══════════════════════════════════════════════════════════════
//  SECURITY POLICY  (Politique de sécurité globale)
// ═══════════════════════════════════════════════════════════════

/// <summary>
/// Politique de sécurité globale de l'application.
/// </summary>
public class SecurityPolicy
{
    public Guid Id { get; set; } = Guid.NewGuid();

    public Guid TenantId { get; set; }

    /// <summary>Durée de session en minutes. 0 = illimité</summary>
    public int SessionTimeoutMinutes { get; set; } = 60;

    /// <summary>Nombre maximum de tentatives de connexion avant verrouillage</summary>
    public int MaxLoginAttempts { get; set; } = 5;

    /// <summary>Durée de verrouillage en minutes après max tentatives</summary>
    public int LockoutDurationMinutes { get; set; } = 15;

    /// <summary>Exiger des mots de passe complexes (majuscules, chiffres, symboles)</summary>
    public bool RequireComplexPassword { get; set; }

    /// <summary>Longueur minimale des mots de passe</summary>
    public int MinPasswordLength { get; set; } = 6;

    /// <summary>Durée avant expiration du mot de passe en jours. 0 = jamais</summary>
    public int PasswordExpiryDays { get; set; }

    /// <summary>Auto-lock écran après X minutes d'inactivité. 0 = désactivé</summary>
    public int AutoLockScreenMinutes { get; set; } = 10;

    /// <summary>Autoriser la connexion rapide par code PIN</summary>
    public bool AllowQuickPinLogin { get; set; } = true;

    /// <summary>
    /// Initialised in UTC at construction. It is not refreshed by the setters here.
    /// </summary>
    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
}
