/*
 * Turns a declaration header and employee withholding records into one fixed-width text file. It
 * writes an E line, then for each record, ordered by OrderNumber, an L line with identity fields
 * and a 2 line with the period and amounts. Text passes through CleanText or CleanAlphaNumeric and
 * is padded and cut to fixed widths, while amounts pass through FormatMillimes. Running totals of
 * gross, withheld tax and net paid are returned with the content in a TejExportResult.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using BravoLia.Core.Models;

namespace BravoLia.Application.Services.TaxWithholding
{
    /// <summary>
    /// Generates TEJ compliant fixed-width TXT declaration files for Annexe 1 (Salaires).
    /// Amounts are in millimes, 16 digits padded with zeroes, AlphaNumeric fields are left-aligned and space-padded,
    /// Numeric fields are zero-padded on the left.
    /// </summary>
    public class TejWithholdingTxtGenerator
    {
        /// <summary>
        /// Amounts are scaled by 1000 so the last three digits of each amount field hold the
        /// fraction.
        /// </summary>
        private const int MillimesMultiplier = 1000;

        /// <summary>
        /// Compiles Annexe 1 TXT content. Line E (Header), L (Beneficiary Details), and 2 (Salary Details).
        /// </summary>
        public TejExportResult GenerateAnnexe1(TejDeclarationHeader header, IEnumerable<EmployeeWithholdingRecord> records)
        {
            var result = new TejExportResult();
            // A null records sequence is treated as empty, which gives a file with only the E
            // line. The header argument is modified, since its TotalBeneficiaries is overwritten
            // with the count.
            var list = records?.OrderBy(r => r.OrderNumber).ToList() ?? new List<EmployeeWithholdingRecord>();
            header.TotalBeneficiaries = list.Count;
            result.BeneficiaryCount = list.Count;

            var sb = new StringBuilder();

            // --- LINE E : DECLARATION HEADER ---
            string matriculeFiscal = CleanAlphaNumeric(header.TaxNumber).PadRight(9, ' ').Substring(0, 9);
            // A non-blank category keeps only its first character, uppercased.
            string vatCategory = string.IsNullOrWhiteSpace(header.VatCategory) ? "M" : header.VatCategory.Trim().ToUpperInvariant().Substring(0, 1);
            // Null becomes 000. Shorter codes are left-padded, e.g. 7 gives 007, and longer codes
            // keep their first three characters.
            string vatCode = (header.VatCode ?? "000").Trim().PadLeft(3, '0').Substring(0, 3);
            string fiscalYear = header.FiscalYear.ToString("0000");
            string typeDec = (header.AnnexType ?? "An1").PadRight(3, ' ').Substring(0, 3);
            // The count is written as seven digits, e.g. 42 becomes 0000042.
            string nbBenef = list.Count.ToString("0000000");
            // Padding before Substring keeps the cut in range. A 12-character name becomes those
            // 12 characters plus 28 spaces, while a longer one is cut to 40.
            string desg = CleanText(header.CompanyName).PadRight(40, ' ').Substring(0, 40);
            string activite = CleanText(header.BusinessActivity).PadRight(40, ' ').Substring(0, 40);
            string ville = CleanText(header.City).PadRight(40, ' ').Substring(0, 40);
            string adr = CleanText(header.Address).PadRight(40, ' ').Substring(0, 40);
            string tel = CleanAlphaNumeric(header.PhoneNumber).PadRight(15, ' ').Substring(0, 15);

            sb.Append("E");
            sb.Append(matriculeFiscal);
            sb.Append(vatCategory);
            sb.Append(vatCode);
            sb.Append(fiscalYear);
            sb.Append(typeDec);
            sb.Append(nbBenef);
            sb.Append(desg);
            sb.Append(activite);
            sb.Append(ville);
            sb.Append(adr);
            // The phone is the last field, so its trailing spaces are dropped and the E line ends
            // at the last phone character.
            sb.Append(tel.TrimEnd());
            sb.AppendLine();

            // --- LINE L & 2 : BENEFICIARY DETAILS & SALARY RECORDS ---
            int counter = 1;
            // The totals add the raw decimal amounts, not the rounded millime values written to
            // the file.
            decimal totalGross = 0m;
            decimal totalTaxWithheld = 0m;
            decimal totalNetPaid = 0m;

            // Employer's TaxNumber + VatCategory + VatCode prefix
            string employerPrefix = matriculeFiscal + vatCategory + vatCode;

            foreach (var emp in list)
            {
                // A positive OrderNumber is written as is. Otherwise the 1-based position in the
                // sorted list is used, e.g. a third record with OrderNumber 0 gets 000003.
                int rowNum = emp.OrderNumber > 0 ? emp.OrderNumber : counter;
                var numOrdStr = rowNum.ToString("000000");

                // A blank IdType defaults to 2; otherwise only its first character is kept.
                var idType = string.IsNullOrWhiteSpace(emp.IdType) ? "2" : emp.IdType.Trim().Substring(0, 1);
                var idRef = CleanAlphaNumeric(emp.NationalId).PadRight(13, ' ').Substring(0, 13);

                var nomPrenom = CleanText(emp.FullName).PadRight(40, ' ').Substring(0, 40);
                var fonction = CleanText(emp.JobTitle).PadRight(40, ' ').Substring(0, 40);
                var villeEmp = CleanText(emp.City).PadRight(40, ' ').Substring(0, 40);

                sb.Append("L");
                sb.Append(employerPrefix);
                sb.Append(fiscalYear);
                sb.Append(numOrdStr);
                sb.Append(idType);
                sb.Append(idRef);
                sb.Append(nomPrenom);
                sb.Append(fonction);
                // As on the E line, the last field is trimmed so the L line carries no trailing
                // spaces.
                sb.Append(villeEmp.TrimEnd());
                sb.AppendLine();

                // Null becomes 01, and a one-character code is zero-padded.
                var familySituCode = (emp.FamilySituationCode ?? "01").PadLeft(2, '0').Substring(0, 2);

                // An unset period start or end (default DateTime) falls back to 1 January or 31
                // December of the declaration year, written as ddMMyyyy.
                DateTime refStart = emp.PeriodStartDate != default(DateTime) ? emp.PeriodStartDate : new DateTime(header.FiscalYear, 1, 1);
                var dateDebutStr = refStart.ToString("ddMMyyyy");
                DateTime refEnd = emp.PeriodEndDate != default(DateTime) ? emp.PeriodEndDate : new DateTime(header.FiscalYear, 12, 31);
                var dateFinStr = refEnd.ToString("ddMMyyyy");

                // Days worked of zero or less default to 312.
                var nbJours = emp.DaysWorked > 0 ? emp.DaysWorked : 312;
                var nbJStr = nbJours.ToString("000");

                var salBrut = FormatMillimes(emp.GrossSalary);
                var avantagesNature = FormatMillimes(emp.BenefitsInKind);
                // When taxable income is not positive, it falls back to gross salary plus benefits
                // in kind. For example, 1200 and 100 give 1300, written as 0000000001300000.
                var brutTaxable = FormatMillimes(emp.GrossTaxableIncome > 0 ? emp.GrossTaxableIncome : emp.GrossSalary + emp.BenefitsInKind);
                var chefFamille = FormatMillimes(emp.HeadOfHouseholdDeduction);
                var cotPers = FormatMillimes(emp.SocialSecurityContributions);
                var autresDeductions = FormatMillimes(emp.OtherDeductions);
                var retenue = FormatMillimes(emp.TaxWithheld);
                // When net paid is not positive, it falls back to gross minus social contributions
                // minus tax withheld. The same expression feeds totalNetPaid below.
                var netPaye = FormatMillimes(emp.NetSalaryPaid > 0 ? emp.NetSalaryPaid : (emp.GrossSalary - emp.SocialSecurityContributions - emp.TaxWithheld));

                sb.Append("2");
                sb.Append(familySituCode);
                sb.Append(dateDebutStr);
                sb.Append(dateFinStr);
                sb.Append(nbJStr);
                sb.Append(salBrut);
                sb.Append(avantagesNature);
                sb.Append(brutTaxable);
                sb.Append(chefFamille);
                sb.Append(cotPers);
                sb.Append(autresDeductions);
                sb.Append(retenue);
                sb.Append(netPaye);
                sb.AppendLine();

                totalGross += emp.GrossSalary;
                totalTaxWithheld += emp.TaxWithheld;
                totalNetPaid += emp.NetSalaryPaid > 0 ? emp.NetSalaryPaid : (emp.GrossSalary - emp.SocialSecurityContributions - emp.TaxWithheld);

                counter++;
            }

            result.Success = true;
            result.FileContent = sb.ToString();
            // LineCount is the E line plus two lines per record, e.g. 3 employees give 7.
            result.LineCount = 1 + (list.Count * 2);
            result.TotalGrossSalary = totalGross;
            result.TotalTaxWithheld = totalTaxWithheld;
            result.TotalNetPaid = totalNetPaid;
            // The file name uses the cleaned tax number with its padding spaces removed.
            result.FileName = $"RS_Annexe1_Salaries_{fiscalYear}_{matriculeFiscal.Trim()}.txt";

            return result;
        }

        /// <summary>
        /// Amounts are rounded half away from zero at the millime, e.g. 12.3455 becomes 12346
        /// millimes, written as 0000000000012346. A negative result is written as zero.
        /// </summary>
        private static string FormatMillimes(decimal amount)
        {
            // TEJ software (Tunisia) strictly expects 13 integers and 3 decimals (16 chars total).
            long millimes = (long)Math.Round(amount * MillimesMultiplier, MidpointRounding.AwayFromZero);
            if (millimes < 0) millimes = 0;
            return millimes.ToString("0000000000000000");
        }

        /// <summary>
        /// Keeps only letters and digits, uppercased, so spaces and punctuation disappear; a phone
        /// typed with spaces or dashes collapses to its digits. Blank input yields an empty string.
        /// </summary>
        private static string CleanAlphaNumeric(string input)
        {
            if (string.IsNullOrWhiteSpace(input)) return string.Empty;
            StringBuilder sb = new StringBuilder();
            foreach (var c in input)
            {
                if (char.IsLetterOrDigit(c))
                {
                    sb.Append(char.ToUpperInvariant(c));
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Decomposes accented letters (FormD) and drops the combining marks, so an accented e
        /// becomes E. Letters, digits, whitespace, hyphens and periods are kept uppercased, every
        /// other character becomes a space, and the result is trimmed.
        /// </summary>
        private static string CleanText(string input)
        {
            if (string.IsNullOrWhiteSpace(input)) return string.Empty;
            var normalized = input.Normalize(NormalizationForm.FormD);
            var sb = new StringBuilder();
            foreach (var c in normalized)
            {
                var cat = System.Globalization.CharUnicodeInfo.GetUnicodeCategory(c);
                if (cat != System.Globalization.UnicodeCategory.NonSpacingMark)
                {
                    if (char.IsLetterOrDigit(c) || char.IsWhiteSpace(c) || c == '-' || c == '.')
                    {
                        sb.Append(char.ToUpperInvariant(c));
                    }
                    else
                    {
                        sb.Append(' ');
                    }
                }
            }
            return sb.ToString().Trim();
        }
    }
}
