using System;
using BravoLia.Core.Models;

namespace BravoLia.Core.Services
{
    /// <summary>
    /// Résultat détaillé du calcul d'une retenue à la source.
    /// </summary>
    public class WithholdingCalculationResult
    {
        /// <summary>
        /// Identifiant de la règle de retenue appliquée.
        /// </summary>
        public string? RuleId { get; set; }

        /// <summary>
        /// Code de la règle de retenue.
        /// </summary>
        public string? RuleCode { get; set; }

        /// <summary>
        /// Libellé de la règle de retenue.
        /// </summary>
        public string? RuleName { get; set; }

        /// <summary>
        /// Assiette fiscale réelle assujettie (souvent Montant HT ou TVA seule).
        /// </summary>
        public decimal TaxableBase { get; set; }

        /// <summary>
        /// Base de calcul utilisée (HT, TVA_ONLY).
        /// </summary>
        public string CalculationBaseType { get; set; } = "HT";

        /// <summary>
        /// Taux de retenue final appliqué (ex: 14.0 pour 14%).
        /// </summary>
        public decimal TaxRate { get; set; }

        /// <summary>
        /// Montant exact de la retenue à la source calculée et arrondie à 3 décimales.
        /// </summary>
        public decimal WithholdingAmount { get; set; }

        /// <summary>
        /// Montant HT documenté.
        /// </summary>
        public decimal AmountHT { get; set; }

        /// <summary>
        /// Montant TVA documenté.
        /// </summary>
        public decimal AmountTVA { get; set; }

        /// <summary>
        /// Montant TTC total documenté.
        /// </summary>
        public decimal AmountTTC { get; set; }

        /// <summary>
        /// Montant net à payer au fournisseur après retenue (Montant TTC - Retenue).
        /// </summary>
        public decimal NetPayable { get; set; }

        /// <summary>
        /// Explication textuelle de la formule mathématique.
        /// </summary>
        public string Explanation { get; set; } = string.Empty;

        /// <summary>
        /// Référence légale en vigueur (Code IRPP tunisien ou CGI marocain).
        /// </summary>
        public string? LegalReference { get; set; }

        /// <summary>
        /// Instantané JSON sérialisé pour audit fiscal immuable.
        /// </summary>
        public string FiscalSnapshotJson { get; set; } = string.Empty;

        /// <summary>
        /// Indique si un seuil minimum a empêché le calcul de retenue.
        /// </summary>
        public bool ThresholdApplied { get; set; }
    }

    /// <summary>
    /// Moteur de calcul déterministe des retenues à la source avec arrondi strict 3 décimales.
    /// </summary>
    public static class WithholdingTaxCalculator
    {
        /// <summary>
        /// Calcule la retenue à la source de manière déterministe et arrondit chaque élément financier.
        /// </summary>
        public static WithholdingCalculationResult Calculate(WithholdingTaxContext context, WithholdingTaxRule? rule, decimal? customBase = null)
        {
            // A null rule or a null CalculationBase falls back to "HT". The value is upper-cased
            // so that the switch matches "tva" or "ttc" whatever their case.
            var baseType = rule?.CalculationBase?.ToUpperInvariant() ?? "HT";

            // Any unknown base string also falls back to the amount excluding tax. "CUSTOM" uses
            // customBase only when the caller passes one, otherwise the HT amount.
            decimal taxableBase = baseType switch
            {
                "TTC" => context.AmountTTC,
                "TVA_ONLY" or "TVA" => context.AmountTVA,
                "CUSTOM" => customBase ?? context.AmountHT,
                _ => context.AmountHT, // HT par défaut
            };

            // Arrondi à 3 décimales de la base imposable
            taxableBase = MoneyRoundingService.RoundMoney(taxableBase);

            // Arrondi de précision du taux (5 décimales)
            var taxRate = MoneyRoundingService.RoundRate(rule?.Rate ?? 0.00000M);

            // With no rule, the withholding stays 0 and the net payable equals the rounded TTC.
            decimal withholdingAmount = 0.000M;
            bool thresholdApplied = false;

            // The threshold is compared against the rounded base. A base of 999.9996 rounds to
            // 1000.000 and so meets a minimum of 1000.
            if (rule != null && rule.MinimumAmount > 0 && taxableBase < rule.MinimumAmount)
            {
                // This is already 0; the threshold branch only records why no withholding applies.
                withholdingAmount = 0.000M;
                thresholdApplied = true;
            }
            else if (rule != null)
            {
                // Formule exacte : Base × (Taux/100)
                withholdingAmount = MoneyRoundingService.RoundMoney(taxableBase * taxRate / 100.0M);
            }

            // Montant net à payer au fournisseur, arrondi à 3 décimales
            var ttc = MoneyRoundingService.RoundMoney(context.AmountTTC);
            // Both operands are already rounded, so this second rounding keeps the three-decimal
            // invariant of the result. For example, a TTC of 1190.000 minus a withholding of
            // 15.000 gives 1175.000.
            var netPayable = MoneyRoundingService.RoundMoney(ttc - withholdingAmount);

            string explanation;
            // When there is no rule, thresholdApplied is false, so this text is used with an empty
            // rule code and a 0,000 result.
            if (!thresholdApplied)
            {
                explanation = $"Règle [{rule?.Code}] : {MoneyRoundingService.FormatTnd(taxableBase)} (Base {baseType}) × {MoneyRoundingService.FormatRate(taxRate)} = {MoneyRoundingService.FormatTnd(withholdingAmount)}.";
            }
            else
            {
                // The "!" relies on thresholdApplied being set only inside the branch that checked
                // rule != null.
                explanation = $"Seuil minimum de {MoneyRoundingService.FormatTnd(rule!.MinimumAmount)} non atteint (Base: {MoneyRoundingService.FormatTnd(taxableBase)}). Retenue appliquée : 0,000 TND.";
            }

            // FiscalSnapshotJson is left empty here.
            return new WithholdingCalculationResult
            {
                RuleId = rule?.Id,
                RuleCode = rule?.Code,
                RuleName = rule?.Name,
                CalculationBaseType = baseType,
                TaxableBase = taxableBase,
                TaxRate = taxRate,
                WithholdingAmount = withholdingAmount,
                AmountHT = MoneyRoundingService.RoundMoney(context.AmountHT),
                AmountTVA = MoneyRoundingService.RoundMoney(context.AmountTVA),
                AmountTTC = ttc,
                NetPayable = netPayable,
                LegalReference = rule?.LegalReference,
                ThresholdApplied = thresholdApplied,
                Explanation = explanation,
            };
        }
    }
}
