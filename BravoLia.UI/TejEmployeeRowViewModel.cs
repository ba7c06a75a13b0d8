/*
 * Holds one employee's withholding row for display: decimal amounts for calculations, preformatted
 * strings defaulting to "0.000 DT", and an optional source record. Nothing here derives the
 * strings from the decimals, so whoever fills a row must set both and keep them consistent.
 */
using System;

namespace BravoLia.UI
{
    public class TejEmployeeRowViewModel
    {
        public Guid Id { get; set; }
        public string EmployeeCin { get; set; } = string.Empty;
        public string EmployeeFullName { get; set; } = string.Empty;
        public string JobTitle { get; set; } = string.Empty;
        public string PeriodDisplay { get; set; } = string.Empty;
        
        // Numérique pour calculs
        public decimal GrossSalary { get; set; }
        public decimal SocialSecurity { get; set; }
        public decimal TaxWithheld { get; set; }
        public decimal NetPaid { get; set; }

        // Déjà formatés pour l'affichage
        public string GrossAmountFormatted { get; set; } = "0.000 DT";
        public string SocialSecurityAmountFormatted { get; set; } = "0.000 DT";
        /// <summary>
        /// Unlike the other formatted amounts, this one has no decimal counterpart in the class.
        /// </summary>
        public string NetTaxableAmountFormatted { get; set; } = "0.000 DT";
        public string WithholdingTaxAmountFormatted { get; set; } = "0.000 DT";
        public string NetPaidAmountFormatted { get; set; } = "0.000 DT";

        // Référence optionnelle à l'enregistrement source
        public BravoLia.Core.Models.EmployeeWithholdingRecord? SourceRecord { get; set; }
    }
}
