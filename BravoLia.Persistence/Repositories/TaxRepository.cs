/*
 * Stores per-tenant tax rates in the taxes table through Dapper, opening a new connection from the
 * shared context for each call. GetTaxes lists a tenant's active rows by sort order. SaveTax
 * inserts or updates one row, depending on whether its id already exists.
 */
using BravoLia.Core.Models;
using Dapper;

namespace BravoLia.Persistence.Repositories;

public class TaxRepository
{
    private readonly SqliteDatabaseContext _context;

    public TaxRepository(SqliteDatabaseContext context)
    {
        _context = context;
    }

    public IEnumerable<TaxRateItem> GetTaxes(Guid tenantId)
    {
        using var connection = _context.CreateConnection();
        // Inactive taxes are excluded. SELECT * relies on Dapper name matching to fill
        // TaxRateItem.
        var sql = "SELECT * FROM taxes WHERE tenant_id = @tId AND is_active = 1 ORDER BY sort_order ASC;";
        return connection.Query<TaxRateItem>(sql, new { tId = tenantId.ToString() });
    }

    /// <summary>
    /// Upserts by id. A new row is always active. An update changes name, rate, both flags and sort
    /// order, but tenant, code and the active flag keep their stored values. Flags are written as 1
    /// or 0.
    /// </summary>
    public void SaveTax(TaxRateItem tax)
    {
        using var connection = _context.CreateConnection();
        
        var id = connection.ExecuteScalar<int>(
            "SELECT COUNT(*) FROM taxes WHERE id = @id;", new { id = tax.Id.ToString() });

        // A count of 0 means no row has this id yet, so the tax is inserted.
        if (id == 0)
        {
            connection.Execute(@"
                    INSERT INTO taxes (id, tenant_id, code, name, rate, is_fixed_amount, is_default, is_active, sort_order)
                    VALUES (@Id, @TenantId, @Code, @Name, @Rate, @IsFixedAmount, @IsDefault, 1, @SortOrder);",
                new {
                    Id = tax.Id.ToString(),
                    TenantId = tax.TenantId.ToString(),
                    tax.Code,
                    tax.Name,
                    tax.Rate,
                    IsFixedAmount = tax.IsFixedAmount ? 1 : 0,
                    IsDefault = tax.IsDefault ? 1 : 0,
                    tax.SortOrder
                });
        }
        else
        {
            connection.Execute(@"
                    UPDATE taxes SET name = @Name, rate = @Rate, is_fixed_amount = @IsFixedAmount, is_default = @IsDefault, sort_order = @SortOrder
                    WHERE id = @Id;",
                new {
                    Id = tax.Id.ToString(),
                    tax.Name,
                    tax.Rate,
                    IsFixedAmount = tax.IsFixedAmount ? 1 : 0,
                    IsDefault = tax.IsDefault ? 1 : 0,
                    tax.SortOrder
                });
        }
    }
}
