/*
 * Loads and updates a tenant's company profile row in SQLite via Dapper, opening and disposing a
 * connection per call and binding the Guid id as text.
 */
using System;
using Dapper;
using BravoLia.Core.Models;

namespace BravoLia.Persistence.Repositories
{
    public class TenantSettingsRepository
    {
        private readonly SqliteDatabaseContext _context;

        public TenantSettingsRepository(SqliteDatabaseContext context)
        {
            _context = context;
        }

        /// <summary>
        /// Returns null when no tenant row has this id.
        /// </summary>
        public Tenant? GetTenant(Guid tenantId)
        {
            using var connection = _context.CreateConnection();
            return connection.QueryFirstOrDefault<Tenant>("SELECT * FROM tenants WHERE id = @id;", new { id = tenantId.ToString() });
        }

        /// <summary>
        /// Only updates an existing row: an Id with no matching tenant changes nothing and raises
        /// no error. Every listed column is overwritten from the object, so null properties clear
        /// the stored values.
        /// </summary>
        public void SaveTenant(Tenant t)
        {
            using var connection = _context.CreateConnection();
            // updated_at takes the UTC time of this call in round-trip ISO 8601 text.
            string now = DateTime.UtcNow.ToString("o");
            connection.Execute(@"
                UPDATE tenants SET
                    name = @Name,
                    trade_name = @TradeName,
                    tax_number = @TaxNumber,
                    legal_id = @LegalId,
                    address = @Address,
                    city = @City,
                    postal_code = @PostalCode,
                    country = @Country,
                    phone = @Phone,
                    email = @Email,
                    website = @Website,
                    currency = @Currency,
                    timezone = @Timezone,
                    date_format = @DateFormat,
                    number_format = @NumberFormat,
                    decimal_separator = @DecimalSeparator,
                    bank_details = @BankDetails,
                    general_terms = @GeneralTerms,
                    document_footer = @DocumentFooter,
                    logo_url = @LogoUrl,
                    updated_at = @now
                WHERE id = @Id;", new {
                    Id = t.Id.ToString(), t.Name, t.TradeName, t.TaxNumber, t.LegalId, t.Address, t.City, t.PostalCode,
                    t.Country, t.Phone, t.Email, t.Website, t.Currency, t.Timezone, t.DateFormat, t.NumberFormat,
                    t.DecimalSeparator, t.BankDetails, t.GeneralTerms, t.DocumentFooter, t.LogoUrl, now
                });
        }
    }
}
