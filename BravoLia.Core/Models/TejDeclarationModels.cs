/*
 * Models an employer's annual withholding declaration. It holds one record per employee with
 * identity, family situation, period, salary, deductions and tax withheld, a header that
 * identifies the declaring company, and the result of exporting them to a file. Amounts are stored
 * as given; nothing here computes taxable income, deductions or net pay from one another. The
 * export result exposes several totals under two names each.
 */
using System;

namespace BravoLia.Core.Models
{
    public class EmployeeWithholdingRecord
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public Guid TenantId { get; set; }

        /// <summary>
        /// Defaults to the current UTC year at construction, and the period dates below default to
        /// January 1 and December 31 of that year.
        /// </summary>
        public int FiscalYear { get; set; } = DateTime.UtcNow.Year;
        public int OrderNumber { get; set; } = 1;

        public string IdType { get; set; } = "2"; // 1=MF, 2=CIN/Passport, 3=Matricule, 4=Autres

        public string NationalId { get; set; } = string.Empty; // CIN or MF
        public string FullName { get; set; } = string.Empty;
        public string JobTitle { get; set; } = string.Empty; // Poste
        public string City { get; set; } = "TUNIS";
        public string Address { get; set; } = string.Empty;

        /// <summary>
        /// The codes are two-digit strings with a leading zero, so compare them as text, not as
        /// numbers.
        /// </summary>
        public string FamilySituationCode { get; set; } = "01"; // 01=Célibataire, 02=Marié, 03=Veuf, 04=Divorcé, 05=Veuve

        public int DependentChildren { get; set; } = 0;

        public DateTime PeriodStartDate { get; set; } = new DateTime(DateTime.UtcNow.Year, 1, 1);
        public DateTime PeriodEndDate { get; set; } = new DateTime(DateTime.UtcNow.Year, 12, 31);

        /// <summary>
        /// Defaults to 312 days for a full year; nothing here checks it against the period dates.
        /// </summary>
        public int DaysWorked { get; set; } = 312;

        public decimal GrossSalary { get; set; } = 0m;
        public decimal BenefitsInKind { get; set; } = 0m; // Avantages en nature

        public decimal GrossTaxableIncome { get; set; } = 0m;
        public decimal HeadOfHouseholdDeduction { get; set; } = 0m;
        public decimal ChildrenDeduction { get; set; } = 0m;
        public decimal SocialSecurityContributions { get; set; } = 0m; // CNSS
        public decimal OtherDeductions { get; set; } = 0m;

        public decimal TaxWithheld { get; set; } = 0m; // Retenue IRPP
        public decimal NetSalaryPaid { get; set; } = 0m;

        public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
        public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
    }

    public class TejDeclarationHeader
    {
        public string TaxNumber { get; set; } = string.Empty;
        public string VatCategory { get; set; } = "M";
        public string VatCode { get; set; } = "000";
        public int FiscalYear { get; set; } = DateTime.UtcNow.Year;
        public string AnnexType { get; set; } = "An1";
        public int TotalBeneficiaries { get; set; }

        public string CompanyName { get; set; } = string.Empty;
        public string BusinessActivity { get; set; } = string.Empty;
        public string City { get; set; } = string.Empty;
        public string Address { get; set; } = string.Empty;
        public string PhoneNumber { get; set; } = string.Empty;
    }

    public class TejExportResult
    {
        public bool Success { get; set; }
        public string FileName { get; set; } = string.Empty;
        /// <summary>
        /// Each alias is read-only and returns the stored property next to it, so setting FileName
        /// also changes SuggestedFileName; callers set only the stored ones.
        /// </summary>
        public string SuggestedFileName => FileName;
        public string FileContent { get; set; } = string.Empty;
        public int LineCount { get; set; }
        public int TotalLines => LineCount;
        public int BeneficiaryCount { get; set; }
        public int TotalBeneficiaries => BeneficiaryCount;

        public decimal TotalGrossSalary { get; set; }
        public decimal TotalGrossAmount => TotalGrossSalary;

        public decimal TotalTaxWithheld { get; set; }
        public decimal TotalWithheldAmount => TotalTaxWithheld;

        /// <summary>
        /// Unlike the other totals, TotalNetPaid has no alias.
        /// </summary>
        public decimal TotalNetPaid { get; set; }
        public string? ErrorMessage { get; set; }
    }
}
