/*
 * Lists a tenant's active payment methods and saves one method by id. It inserts the method when
 * no row has that id and updates the row otherwise. Booleans are sent as 1 or 0 and Guids as text
 * to match the table's columns, and each call opens its own connection.
 */
using System;
using System.Collections.Generic;
using Dapper;
using BravoLia.Core.Models;

namespace BravoLia.Persistence.Repositories
{
    public class PaymentMethodRepository
    {
        private readonly SqliteDatabaseContext _context;

        public PaymentMethodRepository(SqliteDatabaseContext context)
        {
            _context = context;
        }

        public IEnumerable<PaymentMethodItem> GetPaymentMethods(Guid tenantId)
        {
            using var conn = _context.CreateConnection();
            // Rows whose is_active is anything other than 1 are left out of the list.
            string sql = @"SELECT * FROM payment_methods WHERE tenant_id = @tId AND is_active = 1 ORDER BY sort_order ASC;";
            return conn.Query<PaymentMethodItem>(sql, new { tId = tenantId.ToString() });
        }

        public void SavePaymentMethod(PaymentMethodItem method)
        {
            using var conn = _context.CreateConnection();
            string checkSql = "SELECT COUNT(*) FROM payment_methods WHERE id = @id;";
            // Existence is checked by id alone and not by tenant, so any id already in the table
            // goes to the update branch.
            bool exists = conn.ExecuteScalar<int>(checkSql, new { id = method.Id.ToString() }) > 0;

            if (!exists)
            {
                // A new method always starts active, because is_active is written as 1 and not
                // taken from the item.
                string insertSql = @"
                    INSERT INTO payment_methods (id, tenant_id, code, name, opens_cash_drawer, requires_reference, is_allowed_in_pos, is_allowed_in_commercial, is_active, sort_order)
                    VALUES (@Id, @TenantId, @Code, @Name, @OpensCashDrawer, @RequiresReference, @IsAllowedInPos, @IsAllowedInCommercial, 1, @SortOrder);";

                conn.Execute(insertSql, new
                {
                    Id = method.Id.ToString(),
                    TenantId = method.TenantId.ToString(),
                    method.Code,
                    method.Name,
                    OpensCashDrawer = method.OpensCashDrawer ? 1 : 0,
                    RequiresReference = method.RequiresReference ? 1 : 0,
                    IsAllowedInPos = method.IsAllowedInPos ? 1 : 0,
                    IsAllowedInCommercial = method.IsAllowedInCommercial ? 1 : 0,
                    method.SortOrder
                });
            }
            else
            {
                // The update leaves tenant_id, code and is_active unchanged. A method's code and
                // tenant therefore stay fixed once it is inserted, and this method cannot
                // deactivate it.
                string updateSql = @"
                    UPDATE payment_methods SET name = @Name, opens_cash_drawer = @OpensCashDrawer, requires_reference = @RequiresReference, is_allowed_in_pos = @IsAllowedInPos, is_allowed_in_commercial = @IsAllowedInCommercial, sort_order = @SortOrder
                    WHERE id = @Id;";

                conn.Execute(updateSql, new
                {
                    Id = method.Id.ToString(),
                    method.Name,
                    OpensCashDrawer = method.OpensCashDrawer ? 1 : 0,
                    RequiresReference = method.RequiresReference ? 1 : 0,
                    IsAllowedInPos = method.IsAllowedInPos ? 1 : 0,
                    IsAllowedInCommercial = method.IsAllowedInCommercial ? 1 : 0,
                    method.SortOrder
                });
            }
        }
    }
}
