/*
 * Reads and writes store rows in a SQLite database through Dapper, opening a new connection from
 * the shared context in each method and disposing it when the method returns. The two read methods
 * use the same projection, which maps snake_case columns onto Store properties and left-joins
 * warehouses to get the default warehouse name. SaveStore chooses between insert and update by
 * counting rows with the same id. DeleteStore only sets is_active to 0, so a deleted store drops
 * out of GetStores but can still be read by id.
 */
using System;
using System.Collections.Generic;
using Dapper;
using BravoLia.Core.Models;
using BravoLia.Persistence;

namespace BravoLia.Persistence.Repositories
{
    public class StoreRepository
    {
        /// <summary>
        /// Used only to open connections; no connection is kept between calls.
        /// </summary>
        private readonly SqliteDatabaseContext _context;
        public StoreRepository(SqliteDatabaseContext context) { _context = context; }

        public IEnumerable<Store> GetStores(Guid tenantId)
        {
            using var conn = _context.CreateConnection();
            // COALESCE puts 'BOUTIQUE' in place of a null type, and puts 'Aucun' when the left
            // join finds no warehouse, for example when default_warehouse_id is null. Rows come
            // back with the default store first, then by name.
            string sql = @"
                SELECT 
                    s.id AS Id,
                    s.tenant_id AS TenantId,
                    s.code AS Code,
                    s.name AS Name,
                    COALESCE(s.type, 'BOUTIQUE') AS Type,
                    s.address AS Address,
                    s.city AS City,
                    s.postal_code AS PostalCode,
                    s.phone AS Phone,
                    s.email AS Email,
                    s.manager_name AS ManagerName,
                    s.manager_phone AS ManagerPhone,
                    s.opening_hours AS OpeningHours,
                    s.description AS Description,
                    s.is_default AS IsDefault,
                    s.default_warehouse_id AS DefaultWarehouseId,
                    s.is_active AS IsActive,
                    COALESCE(w.name, 'Aucun') AS DefaultWarehouseName
                FROM stores s
                LEFT JOIN warehouses w ON s.default_warehouse_id = w.id
                WHERE (s.tenant_id = @tId OR @tId = '00000000-0000-0000-0000-000000000000' OR s.tenant_id = '11111111-1111-1111-1111-111111111111') 
                  AND s.is_active = 1
                ORDER BY s.is_default DESC, s.name ASC;";
            // The Guid is sent as text in Guid.ToString form (lowercase, hyphenated), so it only
            // matches ids stored in that same form. The WHERE clause also accepts rows through two
            // fixed literals besides the caller's tenant, so the result is not limited to
            // tenantId. Only rows with is_active = 1 are returned.
            return conn.Query<Store>(sql, new { tId = tenantId.ToString() });
        }

        public Store GetStoreById(Guid id)
        {
            using var conn = _context.CreateConnection();
            // There is no is_active filter here, so a store soft-deleted by DeleteStore is still
            // returned.
            string sql = @"
                SELECT 
                    s.id AS Id,
                    s.tenant_id AS TenantId,
                    s.code AS Code,
                    s.name AS Name,
                    COALESCE(s.type, 'BOUTIQUE') AS Type,
                    s.address AS Address,
                    s.city AS City,
                    s.postal_code AS PostalCode,
                    s.phone AS Phone,
                    s.email AS Email,
                    s.manager_name AS ManagerName,
                    s.manager_phone AS ManagerPhone,
                    s.opening_hours AS OpeningHours,
                    s.description AS Description,
                    s.is_default AS IsDefault,
                    s.default_warehouse_id AS DefaultWarehouseId,
                    s.is_active AS IsActive,
                    COALESCE(w.name, 'Aucun') AS DefaultWarehouseName
                FROM stores s
                LEFT JOIN warehouses w ON s.default_warehouse_id = w.id
                WHERE s.id = @id;";
            // Returns null when no row has this id.
            return conn.QueryFirstOrDefault<Store>(sql, new { id = id.ToString() });
        }

        public void SaveStore(Store s)
        {
            using var conn = _context.CreateConnection();
            // A count above zero means the id is already stored, which sends the save down the
            // UPDATE branch.
            bool exists = conn.ExecuteScalar<int>("SELECT COUNT(*) FROM stores WHERE id = @id;", new { id = s.Id.ToString() }) > 0;

            if (s.IsDefault)
            {
                // Clears the flag on every store of the tenant, including this one, before the
                // write below sets this store's flag back to 1. This leaves at most one default
                // among that tenant's rows.
                conn.Execute("UPDATE stores SET is_default = 0 WHERE tenant_id = @tId;", new { tId = s.TenantId.ToString() });
            }

            if (!exists)
            {
                string sql = @"
                    INSERT INTO stores (
                        id, tenant_id, code, name, type, address, city, postal_code, 
                        phone, email, manager_name, manager_phone, opening_hours, 
                        description, is_default, default_warehouse_id, is_active, 
                        created_at, updated_at
                    ) VALUES (
                        @Id, @TenantId, @Code, @Name, @Type, @Address, @City, @PostalCode,
                        @Phone, @Email, @ManagerName, @ManagerPhone, @OpeningHours,
                        @Description, @IsDefault, @DefaultWarehouseId, 1,
                        datetime('now'), datetime('now')
                    );";
                // On insert, a blank Type becomes "BOUTIQUE" and blank OpeningHours becomes "08:00
                // - 20:00". is_active is always written as 1, whatever s.IsActive holds. Booleans
                // are sent as 1 or 0, and a null DefaultWarehouseId is stored as NULL.
                conn.Execute(sql, new {
                    Id = s.Id.ToString(),
                    TenantId = s.TenantId.ToString(),
                    Code = s.Code,
                    Name = s.Name,
                    Type = string.IsNullOrWhiteSpace(s.Type) ? "BOUTIQUE" : s.Type,
                    Address = s.Address,
                    City = s.City,
                    PostalCode = s.PostalCode,
                    Phone = s.Phone,
                    Email = s.Email,
                    ManagerName = s.ManagerName,
                    ManagerPhone = s.ManagerPhone,
                    OpeningHours = string.IsNullOrWhiteSpace(s.OpeningHours) ? "08:00 - 20:00" : s.OpeningHours,
                    Description = s.Description,
                    IsDefault = s.IsDefault ? 1 : 0,
                    DefaultWarehouseId = s.DefaultWarehouseId?.ToString()
                });
            }
            else
            {
                string sql = @"
                    UPDATE stores SET 
                        code = @Code,
                        name = @Name,
                        type = @Type,
                        address = @Address,
                        city = @City,
                        postal_code = @PostalCode,
                        phone = @Phone,
                        email = @Email,
                        manager_name = @ManagerName,
                        manager_phone = @ManagerPhone,
                        opening_hours = @OpeningHours,
                        description = @Description,
                        is_default = @IsDefault,
                        default_warehouse_id = @DefaultWarehouseId,
                        is_active = @IsActive,
                        updated_at = datetime('now')
                    WHERE id = @Id;";
                // tenant_id is not in the SET list, so an update never moves a store to another
                // tenant. Unlike the insert, blank OpeningHours is written as given. IsActive !=
                // false writes 1 for anything except false.
                conn.Execute(sql, new {
                    Id = s.Id.ToString(),
                    Code = s.Code,
                    Name = s.Name,
                    Type = string.IsNullOrWhiteSpace(s.Type) ? "BOUTIQUE" : s.Type,
                    Address = s.Address,
                    City = s.City,
                    PostalCode = s.PostalCode,
                    Phone = s.Phone,
                    Email = s.Email,
                    ManagerName = s.ManagerName,
                    ManagerPhone = s.ManagerPhone,
                    OpeningHours = s.OpeningHours,
                    Description = s.Description,
                    IsDefault = s.IsDefault ? 1 : 0,
                    DefaultWarehouseId = s.DefaultWarehouseId?.ToString(),
                    IsActive = s.IsActive != false ? 1 : 0
                });
            }
        }

        public void DeleteStore(Guid id)
        {
            using var conn = _context.CreateConnection();
            // Soft delete: the row stays in place and only is_active and updated_at change.
            conn.Execute("UPDATE stores SET is_active = 0, updated_at = datetime('now') WHERE id = @id;", new { id = id.ToString() });
        }
    }
}
