using System;
using System.Collections.Generic;
using System.Linq;

namespace BravoLia.Core.Models
{
    /// <summary>
    /// Profil de configuration du métier actif du tenant (entreprise).
    /// </summary>
    public class TenantBusinessProfile
    {
        /// <summary>
        /// Identifiant unique.
        /// </summary>
        public Guid Id { get; set; } = Guid.NewGuid();

        /// <summary>
        /// Identifiant du tenant concerné.
        /// </summary>
        public Guid TenantId { get; set; }

        /// <summary>
        /// Code du secteur d'activité actuellement actif.
        /// </summary>
        public string ActiveSectorCode { get; set; } = "RESTAURANT_FAST_FOOD";

        /// <summary>
        /// Liste des codes de modules fonctionnels autorisés et visibles dans la navigation.
        /// </summary>
        public List<string> EnabledModules { get; set; } = new List<string>();

        /// <summary>
        /// Dictionnaire des paramètres personnalisés chargés.
        /// </summary>
        public Dictionary<string, string> CustomSettings { get; set; } = new Dictionary<string, string>();

        /// <summary>
        /// Date de mise à jour.
        /// </summary>
        public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;

        /// <summary>
        /// Vérifie si un module métier spécifique est actif et autorisé.
        /// </summary>
        public bool HasModule(string moduleCode)
        {
            // An empty or null list means the profile sets no restriction, so every module is
            // reported as enabled. Removing the last entry therefore enables everything instead of
            // disabling it.
            if (EnabledModules == null || EnabledModules.Count == 0)
                return true; // Par défaut tout est actif si non restrictif
            // Module codes are matched ignoring case.
            return EnabledModules.Contains(moduleCode, StringComparer.OrdinalIgnoreCase);
        }
    }
}
