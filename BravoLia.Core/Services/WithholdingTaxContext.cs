using System;
using System.Collections.Generic;
using System.Linq;
using BravoLia.Core.Models;

namespace BravoLia.Core.Services
{
    /// <summary>
    /// Contexte transactionnel transportant les paramètres fiscaux requis pour déterminer 
    /// une retenue à la source applicable sur un document comptable.
    /// </summary>
    public class WithholdingTaxContext
    {
        /// <summary>
        /// Identifiant du tiers concerné (fournisseur, artiste, contribuable).
        /// </summary>
        public string? SupplierId { get; set; }

        /// <summary>
        /// Type sémantique du fournisseur (ex: Marchandises, Honoraires, Loyer).
        /// </summary>
        public string? SupplierType { get; set; }

        /// <summary>
        /// Statut de résidence du fournisseur (RESIDENT ou NON_RESIDENT).
        /// </summary>
        public string? ResidentStatus { get; set; }

        /// <summary>
        /// Catégorie professionnelle imposable (ex: PhysiqueRégime réel, MoraleSociété, Artisan).
        /// </summary>
        public string? TaxpayerType { get; set; }

        /// <summary>
        /// Indique si le document est émis au titre d'un marché public ou semi-public.
        /// </summary>
        public bool PublicMarket { get; set; }

        /// <summary>
        /// Montant Hors Taxe (HT) brut du document.
        /// </summary>
        public decimal AmountHT { get; set; }

        /// <summary>
        /// Montant de TVA collecté du document.
        /// </summary>
        public decimal AmountTVA { get; set; }

        /// <summary>
        /// Montant Toutes Taxes Comprises (TTC) brut du document.
        /// </summary>
        public decimal AmountTTC { get; set; }

        /// <summary>
        /// Type logique du document source (INVOICE, IMPORT_INVOICE, etc.).
        /// </summary>
        public string DocumentType { get; set; } = "PURCHASE_INVOICE";

        /// <summary>
        /// Catégorie métier normalisée de la prestation ou de la marchandise.
        /// </summary>
        public string OperationCategory { get; set; } = "HONORAIRES";

        /// <summary>
        /// Date comptable de la facture pour évaluer la validité de la règle fiscale.
        /// </summary>
        public DateTime InvoiceDate { get; set; } = DateTime.UtcNow;

        /// <summary>
        /// Identifiant ou code d'une règle spécifique à appliquer de force, sinon vide pour auto-résolution.
        /// </summary>
        public string? SpecificRuleId { get; set; }
    }

    /// <summary>
    /// Moteur de résolution déterministe des règles fiscales de retenue à la source.
    /// </summary>
    public static class WithholdingTaxRuleEngine
    {
        /// <summary>
        /// Résout et sélectionne la règle de retenue optimale parmi le référentiel fiscal tunisien.
        /// </summary>
        public static WithholdingTaxRule? ResolveApplicableRule(WithholdingTaxContext context, IEnumerable<WithholdingTaxRule> allRules)
        {
            // The context is not checked for null; only a null rule list gives a null result.
            if (allRules == null) return null;

            var active = allRules.Where(r => r.IsActive);
            // Only calendar dates are compared, so a rule ending on a given day still applies to
            // invoices from that same day at any hour.
            var invoiceDate = context.InvoiceDate.Date;

            // Filtrer par date d'effectivité fiscale
            active = active.Where(r => r.EffectiveFrom.Date <= invoiceDate && (!r.EffectiveTo.HasValue || r.EffectiveTo.Value.Date >= invoiceDate));

            // Si une règle spécifique est forcée
            if (!string.IsNullOrEmpty(context.SpecificRuleId))
            {
                // A forced rule is matched by exact Id or by Code ignoring case. It must still be
                // active and within its dates. If none is found, selection falls through to
                // automatic resolution rather than returning null.
                var specific = active.FirstOrDefault(r => r.Id == context.SpecificRuleId || string.Equals(r.Code, context.SpecificRuleId, StringComparison.OrdinalIgnoreCase));
                if (specific != null) return specific;
            }

            // Sélection par critères croisés et trié par priorité
            var candidates = active.Where(r =>
            {
                // Critère : Catégorie opérationnelle
                if (!string.IsNullOrWhiteSpace(r.Category) && !string.Equals(r.Category, "ALL", StringComparison.OrdinalIgnoreCase) &&
                    !string.Equals(r.Category, context.OperationCategory, StringComparison.OrdinalIgnoreCase))
                {
                    // A rule with an empty Category or "ALL" matches every operation category.
                    return false;
                }

                // Critère : Marchés publics
                if (r.PublicMarket != context.PublicMarket && !string.Equals(r.Category, "MARCHES_PUBLICS", StringComparison.OrdinalIgnoreCase))
                {
                    // Si la règle est spécifique aux marchés publics mais que la transaction ne l'est pas, exclure
                    if (r.PublicMarket && !context.PublicMarket) return false;
                }

                // Critère : Résidence
                if (!string.IsNullOrWhiteSpace(r.ResidentStatus) && !string.Equals(r.ResidentStatus, "ALL", StringComparison.OrdinalIgnoreCase) &&
                    !string.IsNullOrWhiteSpace(context.ResidentStatus) &&
                    !string.Equals(r.ResidentStatus, context.ResidentStatus, StringComparison.OrdinalIgnoreCase))
                {
                    // An empty status on the context matches any rule, as does an empty or "ALL"
                    // status on the rule. The same rule holds for the two criteria below.
                    return false;
                }

                // Critère : Profil de contribuable
                if (!string.IsNullOrWhiteSpace(r.TaxpayerType) && !string.Equals(r.TaxpayerType, "ALL", StringComparison.OrdinalIgnoreCase) &&
                    !string.IsNullOrWhiteSpace(context.TaxpayerType) &&
                    !string.Equals(r.TaxpayerType, context.TaxpayerType, StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }

                // Critère : Type de fournisseur
                if (!string.IsNullOrWhiteSpace(r.SupplierType) && !string.Equals(r.SupplierType, "ALL", StringComparison.OrdinalIgnoreCase) &&
                    !string.IsNullOrWhiteSpace(context.SupplierType) &&
                    !string.Equals(r.SupplierType, context.SupplierType, StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }

                // The public-market check only excludes a public-market rule on a non-public
                // transaction, unless the rule's category is "MARCHES_PUBLICS". A non-public rule
                // still applies to a public-market transaction.
                return true;
            }).ToList();

            // Retient la règle avec la plus haute priorité fiscale (plus petit chiffre de priorité = plus grande priorité)
            return candidates.OrderBy(r => r.Priority).FirstOrDefault();
        }
    }
}
