/*
 * Stores per-employee annual salary withholding records in tax_withholding_employees and turns one
 * tenant's records for a fiscal year into an Annexe 1 TXT export. Every method opens its own
 * connection from the shared context. GetEmployees feeds ExportAnnexe1ToTxt, which builds a
 * declaration header from the tenant and passes both to the generator created in the constructor.
 * SaveEmployee acts as an upsert keyed on the record id, and dates and Guids are stored as text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Dapper;
using BravoLia.Core.Models;
using BravoLia.Persistence;

namespace BravoLia.Application.Services.TaxWithholding
{
    public class TaxWithholdingService
    {
        private readonly SqliteDatabaseContext _context;
        /// <summary>
        /// The generator keeps no per-call state, because GenerateAnnexe1 works only on locals and
        /// its arguments, so this one instance serves every export.
        /// </summary>
        private readonly TejWithholdingTxtGenerator _generator;

        /// <summary>
        /// Only the context is injected, and a null context fails here rather than at the first
        /// query.
        /// </summary>
        public TaxWithholdingService(SqliteDatabaseContext context)
        {
            _context = context ?? throw new ArgumentNullException(nameof(context));
            _generator = new TejWithholdingTxtGenerator();
        }

        /// <summary>
        /// Returns the tenant's records for one fiscal year sorted by order_number. Snake_case
        /// columns are aliased to EmployeeWithholdingRecord properties for Dapper, and period_start
        /// and period_end map to PeriodStartDate and PeriodEndDate, whose names differ from the
        /// columns. A tenant with no rows gets an empty list.
        /// </summary>
        public List<EmployeeWithholdingRecord> GetEmployees(Guid tenantId, int fiscalYear)
        {
            using var connection = _context.CreateConnection();
            const string sql = @"
                SELECT 
                    id AS Id,
                    tenant_id AS TenantId,
                    fiscal_year AS FiscalYear,
                    order_number AS OrderNumber,
                    id_type AS IdType,
                    national_id AS NationalId,
                    full_name AS FullName,
                    job_title AS JobTitle,
                    city AS City,
                    address AS Address,
                    family_situation_code AS FamilySituationCode,
                    dependent_children AS DependentChildren,
                    period_start AS PeriodStartDate,
                    period_end AS PeriodEndDate,
                    days_worked AS DaysWorked,
                    gross_salary AS GrossSalary,
                    benefits_in_kind AS BenefitsInKind,
                    gross_taxable_income AS GrossTaxableIncome,
                    head_of_household_deduction AS HeadOfHouseholdDeduction,
                    children_deduction AS ChildrenDeduction,
                    social_security_contributions AS SocialSecurityContributions,
                    other_deductions AS OtherDeductions,
                    tax_withheld AS TaxWithheld,
                    net_salary_paid AS NetSalaryPaid,
                    created_at AS CreatedAt,
                    updated_at AS UpdatedAt
                FROM tax_withholding_employees
                WHERE tenant_id = @tenantId AND fiscal_year = @fiscalYear
                ORDER BY order_number ASC;";

            // The tenant id is compared as text, matching the string form SaveEmployee writes.
            return connection.Query<EmployeeWithholdingRecord>(sql, new { tenantId = tenantId.ToString(), fiscalYear }).ToList();
        }

        /// <summary>
        /// A null record is ignored without error. Existence is checked by id alone, so the first
        /// save of a new Id inserts and later saves update that same row.
        /// </summary>
        public void SaveEmployee(EmployeeWithholdingRecord emp)
        {
            if (emp == null) return;
            using var connection = _context.CreateConnection();
            
            var existsSql = "SELECT COUNT(*) FROM tax_withholding_employees WHERE id = @id;";
            // Any positive count takes the update branch.
            var exists = connection.ExecuteScalar<int>(existsSql, new { id = emp.Id.ToString() }) > 0;

            if (!exists)
            {
                const string insert = @"
                    INSERT INTO tax_withholding_employees (
                        id, tenant_id, fiscal_year, order_number, id_type, national_id, full_name,
                        job_title, city, address, family_situation_code, dependent_children,
                        period_start, period_end, days_worked, gross_salary, benefits_in_kind,
                        gross_taxable_income, head_of_household_deduction, children_deduction,
                        social_security_contributions, other_deductions, tax_withheld, net_salary_paid,
                        created_at, updated_at
                    ) VALUES (
                        @id, @tenant_id, @fiscal_year, @order_number, @id_type, @national_id, @full_name,
                        @job_title, @city, @address, @family_situation_code, @dependent_children,
                        @period_start, @period_end, @days_worked, @gross_salary, @benefits_in_kind,
                        @gross_taxable_income, @head_of_household_deduction, @children_deduction,
                        @social_security_contributions, @other_deductions, @tax_withheld, @net_salary_paid,
                        @created_at, @updated_at
                    );";
                // Period dates are written as yyyy-MM-dd text. created_at and updated_at are both
                // set from the current UTC time in round-trip format.
                connection.Execute(insert, new
                {
                    id = emp.Id.ToString(),
                    tenant_id = emp.TenantId.ToString(),
                    fiscal_year = emp.FiscalYear,
                    order_number = emp.OrderNumber,
                    id_type = emp.IdType,
                    national_id = emp.NationalId,
                    full_name = emp.FullName,
                    job_title = emp.JobTitle,
                    city = emp.City,
                    address = emp.Address,
                    family_situation_code = emp.FamilySituationCode,
                    dependent_children = emp.DependentChildren,
                    period_start = emp.PeriodStartDate.ToString("yyyy-MM-dd"),
                    period_end = emp.PeriodEndDate.ToString("yyyy-MM-dd"),
                    days_worked = emp.DaysWorked,
                    gross_salary = emp.GrossSalary,
                    benefits_in_kind = emp.BenefitsInKind,
                    gross_taxable_income = emp.GrossTaxableIncome,
                    head_of_household_deduction = emp.HeadOfHouseholdDeduction,
                    children_deduction = emp.ChildrenDeduction,
                    social_security_contributions = emp.SocialSecurityContributions,
                    other_deductions = emp.OtherDeductions,
                    tax_withheld = emp.TaxWithheld,
                    net_salary_paid = emp.NetSalaryPaid,
                    created_at = DateTime.UtcNow.ToString("o"),
                    updated_at = DateTime.UtcNow.ToString("o")
                });
            }
            else
            {
                // The update leaves id, tenant_id, fiscal_year and created_at untouched. A change
                // to TenantId or FiscalYear on an existing record is therefore not stored, and the
                // row stays with its original tenant and year.
                const string update = @"
                    UPDATE tax_withholding_employees SET
                        order_number = @order_number,
                        id_type = @id_type,
                        national_id = @national_id,
                        full_name = @full_name,
                        job_title = @job_title,
                        city = @city,
                        address = @address,
                        family_situation_code = @family_situation_code,
                        dependent_children = @dependent_children,
                        period_start = @period_start,
                        period_end = @period_end,
                        days_worked = @days_worked,
                        gross_salary = @gross_salary,
                        benefits_in_kind = @benefits_in_kind,
                        gross_taxable_income = @gross_taxable_income,
                        head_of_household_deduction = @head_of_household_deduction,
                        children_deduction = @children_deduction,
                        social_security_contributions = @social_security_contributions,
                        other_deductions = @other_deductions,
                        tax_withheld = @tax_withheld,
                        net_salary_paid = @net_salary_paid,
                        updated_at = @updated_at
                    WHERE id = @id;";
                // Only updated_at is refreshed, so created_at keeps the value from the insert.
                connection.Execute(update, new
                {
                    id = emp.Id.ToString(),
                    order_number = emp.OrderNumber,
                    id_type = emp.IdType,
                    national_id = emp.NationalId,
                    full_name = emp.FullName,
                    job_title = emp.JobTitle,
                    city = emp.City,
                    address = emp.Address,
                    family_situation_code = emp.FamilySituationCode,
                    dependent_children = emp.DependentChildren,
                    period_start = emp.PeriodStartDate.ToString("yyyy-MM-dd"),
                    period_end = emp.PeriodEndDate.ToString("yyyy-MM-dd"),
                    days_worked = emp.DaysWorked,
                    gross_salary = emp.GrossSalary,
                    benefits_in_kind = emp.BenefitsInKind,
                    gross_taxable_income = emp.GrossTaxableIncome,
                    head_of_household_deduction = emp.HeadOfHouseholdDeduction,
                    children_deduction = emp.ChildrenDeduction,
                    social_security_contributions = emp.SocialSecurityContributions,
                    other_deductions = emp.OtherDeductions,
                    tax_withheld = emp.TaxWithheld,
                    net_salary_paid = emp.NetSalaryPaid,
                    updated_at = DateTime.UtcNow.ToString("o")
                });
            }
        }

        /// <summary>
        /// Matches on id only. An unknown id affects no rows and raises no error.
        /// </summary>
        public void DeleteEmployee(Guid id)
        {
            using var connection = _context.CreateConnection();
            connection.Execute("DELETE FROM tax_withholding_employees WHERE id = @id;", new { id = id.ToString() });
        }

        /// <summary>
        /// tenantId selects the records while tenant supplies the header text. When tenant is null,
        /// or one of its fields is null, fixed fallback values fill the tax number, company name,
        /// city, address and phone. VAT category, VAT code, annex type and business activity are
        /// always these fixed values here.
        /// </summary>
        public TejExportResult ExportAnnexe1ToTxt(Guid tenantId, int fiscalYear, Tenant tenant)
        {
            // Records are loaded before the header is built. A year with no records still produces
            // a file holding only the E line.
            var employees = GetEmployees(tenantId, fiscalYear);
            
            var header = new TejDeclarationHeader
            {
                TaxNumber = tenant?.TaxNumber ?? "10349695A",
                VatCategory = "M",
                VatCode = "000",
                FiscalYear = fiscalYear,
                AnnexType = "An1",
                CompanyName = tenant?.CompanyName ?? "ENTREPRISE COMMERCE",
                BusinessActivity = "COMMERCE ET SERVICES",
                City = tenant?.City ?? "TUNIS",
                Address = tenant?.Address ?? "TUNIS",
                PhoneNumber = tenant?.Phone ?? "01234567"
            };

            // The generator sorts by OrderNumber again, overwrites header.TotalBeneficiaries, and
            // returns the file text with counts and totals.
            return _generator.GenerateAnnexe1(header, employees);
        }
    }
}
