/*
 * Reads and writes suppliers and purchase orders in a SQLite store through Dapper, opening a fresh
 * connection from the shared context in every method and disposing it when the method returns.
 * Guids are passed as strings and booleans as 1 or 0 to match the column formats. SaveSupplier
 * acts as an upsert keyed on the supplier id, and DeactivateSupplier soft-deletes rows that
 * GetSuppliers then hides by default.
 */
using System;
using System.Collections.Generic;
using Dapper;
using BravoLia.Core.Models;

namespace BravoLia.Persistence.Repositories;

/// <summary>
/// Repository for purchase/procurement workflows. Manages suppliers list and purchase orders.
/// </summary>
public class SupplierRepository
{
    private readonly SqliteDatabaseContext _context;

    public SupplierRepository(SqliteDatabaseContext context)
    {
        _context = context;
    }

    public IEnumerable<Supplier> GetSuppliers(string? query = null, bool includeInactive = false)
    {
        using var conn = _context.CreateConnection();
        // A null query turns off the text filter; otherwise it matches a substring of name, code
        // or phone, so "55" finds the phone "0555". Inactive rows are left out unless
        // includeInactive is sent as 1.
        string sql = @"
                SELECT * FROM suppliers 
                WHERE (is_active = 1 OR @includeInactive = 1)
                  AND (@query IS NULL OR name LIKE '%' || @query || '%' OR code LIKE '%' || @query || '%' OR phone LIKE '%' || @query || '%')
                ORDER BY name ASC;";
        // Dapper buffers results by default, so the rows are read before the connection is
        // disposed.
        return conn.Query<Supplier>(sql, new { query, includeInactive = includeInactive ? 1 : 0 });
    }

    public Supplier? GetSupplierById(Guid id)
    {
        using var conn = _context.CreateConnection();
        return conn.QueryFirstOrDefault<Supplier>("SELECT * FROM suppliers WHERE id = @id;", new { id = id.ToString() });
    }

    public void SaveSupplier(Supplier s)
    {
        using var conn = _context.CreateConnection();
        // Whether a row with this id already exists decides between the insert and the update
        // branch.
        bool exists = conn.ExecuteScalar<int>("SELECT COUNT(*) FROM suppliers WHERE id = @id;", new { id = s.Id.ToString() }) > 0;
        string now = DateTime.UtcNow.ToString("o");

        if (!exists)
        {
            // Auto-generate code if not provided (e.g., FRN-0001)
            if (string.IsNullOrEmpty(s.Code))
            {
                // Counts every supplier row, active or not, so with 41 rows the next code is
                // FRN-0042; D4 pads to four digits, and a count of 10000 yields FRN-10000.
                int count = conn.ExecuteScalar<int>("SELECT COUNT(*) FROM suppliers;") + 1;
                s.Code = $"FRN-{count:D4}";
            }

            conn.Execute(@"
                    INSERT INTO suppliers (id, tenant_id, code, name, contact_person, phone, email, address, tax_number, payment_terms, balance_due, notes, is_active, created_at)
                    VALUES (@Id, @TenantId, @Code, @Name, @ContactPerson, @Phone, @Email, @Address, @TaxNumber, @PaymentTerms, @BalanceDue, @Notes, @IsActive, @CreatedAt);",
                new
                {
                    Id = s.Id.ToString(),
                    TenantId = s.TenantId.ToString(),
                    s.Code,
                    s.Name,
                    s.ContactPerson,
                    s.Phone,
                    s.Email,
                    s.Address,
                    s.TaxNumber,
                    s.PaymentTerms,
                    s.BalanceDue,
                    s.Notes,
                    IsActive = s.IsActive ? 1 : 0,
                    CreatedAt = now
                });
        }
        else
        {
            // Code, tenant id, balance due and creation time are not written here, so they keep
            // the values set at insert.
            conn.Execute(@"
                    UPDATE suppliers 
                    SET name = @Name, contact_person = @ContactPerson, phone = @Phone, email = @Email, 
                        address = @Address, tax_number = @TaxNumber, payment_terms = @PaymentTerms, notes = @Notes, is_active = @IsActive
                    WHERE id = @Id;",
                new
                {
                    Id = s.Id.ToString(),
                    s.Name,
                    s.ContactPerson,
                    s.Phone,
                    s.Email,
                    s.Address,
                    s.TaxNumber,
                    s.PaymentTerms,
                    s.Notes,
                    IsActive = s.IsActive ? 1 : 0
                });
        }
    }

    public void DeactivateSupplier(Guid id)
    {
        using var conn = _context.CreateConnection();
        // An unknown id updates no row and raises no error.
        conn.Execute("UPDATE suppliers SET is_active = 0 WHERE id = @id;", new { id = id.ToString() });
    }

    public IEnumerable<PurchaseOrder> GetPurchaseOrders()
    {
        using var conn = _context.CreateConnection();
        // Returns all orders, newest first.
        return conn.Query<PurchaseOrder>("SELECT * FROM purchase_orders ORDER BY created_at DESC;");
    }
}
