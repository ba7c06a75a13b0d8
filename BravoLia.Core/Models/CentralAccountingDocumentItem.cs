using System;

namespace BravoLia.Core.Models
{
    /// <summary>
    /// Représentation unifiée et normalisée d'un document comptable ou financier
    /// appartenant à n'importe quel module de l'application (Caisse, Achat, Gestion Commerciale).
    /// </summary>
    public class CentralAccountingDocumentItem
    {
        /// <summary>
        /// Identifiant unique UUID partagé par tous les formats de l'interface.
        /// </summary>
        public Guid Id { get; set; } = Guid.NewGuid();

        /// <summary>
        /// Sens du flux comptable : VENTE, ACHAT ou LOGISTIQUE.
        /// </summary>
        public string FlowDirection { get; set; } = "VENTE";

        /// <summary>
        /// Libellé visuel du flux (Vente / Achat / Logistique).
        /// </summary>
        public string FlowDirectionLabel => FlowDirection switch { "ACHAT" => "Achat", "LOGISTIQUE" => "Logistique", _ => "Vente" };

        /// <summary>
        /// Couleur hexadécimale du badge d'indicateur de flux.
        /// </summary>
        public string FlowBadgeBg => FlowDirection switch { "ACHAT" => "#DC2626", "LOGISTIQUE" => "#0284C7", _ => "#059669" };

        /// <summary>
        /// Type sémantique du document.
        /// </summary>
        public string DocumentType { get; set; } = "FACTURE";

        /// <summary>
        /// Libellé visuel du type de document (ex: Facture, Devis, Bon de Commande).
        /// </summary>
        public string DocumentTypeLabel { get; set; } = "Facture";

        /// <summary>
        /// Couleur hexadécimale du badge de type de document.
        /// </summary>
        public string DocumentTypeBadgeBg { get; set; } = "#2563EB";

        /// <summary>
        /// Référence ou numéro unique du document.
        /// </summary>
        public string DocumentNumber { get; set; } = string.Empty;

        /// <summary>
        /// Date d'émission comptable du document.
        /// </summary>
        public DateTime DocumentDate { get; set; } = DateTime.UtcNow;

        /// <summary>
        /// Date de début de la période fiscale (utilisé pour les factures périodiques).
        /// </summary>
        public DateTime? PeriodStartDate { get; set; }

        /// <summary>
        /// Date de fin de la période fiscale (utilisé pour les factures périodiques).
        /// </summary>
        public DateTime? PeriodEndDate { get; set; }

        /// <summary>
        /// Date formatée avec logique fiscale (ex: 'Du 01/05/2026 jusqu'au 31/05/2026' pour les factures périodiques).
        /// </summary>
        public string DateFormatted
        {
            // The period end is shown only together with a start date; an end date on its own is
            // ignored and DocumentDate is shown instead.
            get
            {
                // The dates use the current culture's date separator, whereas "/" in the format is
                // culture-dependent in .NET.
                if (PeriodStartDate.HasValue && PeriodEndDate.HasValue)
                    return $"Du {PeriodStartDate.Value:dd/MM/yyyy} jusqu'au {PeriodEndDate.Value:dd/MM/yyyy}";
                if (PeriodStartDate.HasValue)
                    return $"Du {PeriodStartDate.Value:dd/MM/yyyy}";
                return DocumentDate.ToString("dd/MM/yyyy");
            }
        }

        /// <summary>
        /// Nom du client, fournisseur ou tiers concerné.
        /// </summary>
        public string ThirdPartyName { get; set; } = "Client Passager";

        /// <summary>
        /// Rôle comptable du tiers (Client / Fournisseur).
        /// </summary>
        public string ThirdPartyRole { get; set; } = "Client";

        /// <summary>
        /// Montant total TTC normalisé du document.
        /// </summary>
        public decimal? AmountTtc { get; set; }

        /// <summary>
        /// Montant formaté en Dinars (ex: 125,000 DT).
        /// </summary>
        public string FormattedAmount => AmountTtc.HasValue ? $"{AmountTtc.Value:N3} DT" : "—";

        /// <summary>
        /// Module source où le document est généré (Caisse, Achat, Gestion Commerciale).
        /// </summary>
        public string OriginModule { get; set; } = "Ventes";

        /// <summary>
        /// Couleur hexadécimale du badge du module source.
        /// </summary>
        public string OriginBadgeBg { get; set; } = "#1E293B";

        /// <summary>
        /// Statut opérationnel ou comptable actuel.
        /// </summary>
        public string Status { get; set; } = "VALIDÉ";

        /// <summary>
        /// Couleur hexadécimale du badge de statut opérationnel.
        /// </summary>
        public string StatusBadgeBg { get; set; } = "#10B981";

        /// <summary>
        /// Notes complémentaires ou motif du document.
        /// </summary>
        public string? Notes { get; set; }

        /// <summary>
        /// Référence à l'entité métier source pour les actions détaillées.
        /// </summary>
        public object? OriginalEntity { get; set; }
    }
}
