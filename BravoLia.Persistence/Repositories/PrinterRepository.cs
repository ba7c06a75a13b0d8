/*
 * Lists a tenant's active printers by name and saves one printer by id. It inserts a new row when
 * the id is unknown and updates the existing row otherwise. Each call uses its own connection and
 * sends Guids as text and flags as 1 or 0.
 */
using System;
using System.Collections.Generic;
using Dapper;
using BravoLia.Core.Models;

namespace BravoLia.Persistence.Repositories
{
    public class PrinterRepository
    {
        private readonly SqliteDatabaseContext _context;

        public PrinterRepository(SqliteDatabaseContext context)
        {
            _context = context;
        }

        public IEnumerable<PrinterItem> GetPrinters(Guid tenantId)
        {
            using var conn = _context.CreateConnection();
            // Printers whose is_active is not 1 are omitted from the list.
            string sql = @"SELECT * FROM printers WHERE tenant_id = @tId AND is_active = 1 ORDER BY name ASC;";
            return conn.Query<PrinterItem>(sql, new { tId = tenantId.ToString() });
        }

        public void SavePrinter(PrinterItem p)
        {
            using var conn = _context.CreateConnection();
            string checkSql = "SELECT COUNT(*) FROM printers WHERE id = @id;";
            // The lookup is by id only, so the tenant on the item plays no part in choosing
            // between insert and update.
            bool exists = conn.ExecuteScalar<int>(checkSql, new { id = p.Id.ToString() }) > 0;

            if (!exists)
            {
                // is_active is written as 1 whatever the item holds, and a null TerminalId is
                // stored as NULL.
                string insertSql = @"
                    INSERT INTO printers (id, tenant_id, store_id, terminal_id, name, printer_type, interface_type, ip_address, port, windows_driver_name, is_default_pos, is_default_commercial, is_active)
                    VALUES (@Id, @TenantId, @StoreId, @TerminalId, @Name, @PrinterType, @InterfaceType, @IpAddress, @Port, @WindowsDriverName, @IsDefaultPos, @IsDefaultCommercial, 1);";

                conn.Execute(insertSql, new
                {
                    Id = p.Id.ToString(),
                    TenantId = p.TenantId.ToString(),
                    StoreId = p.StoreId.ToString(),
                    TerminalId = p.TerminalId?.ToString(),
                    p.Name,
                    p.PrinterType,
                    p.InterfaceType,
                    p.IpAddress,
                    p.Port,
                    p.WindowsDriverName,
                    IsDefaultPos = p.IsDefaultPos ? 1 : 0,
                    IsDefaultCommercial = p.IsDefaultCommercial ? 1 : 0
                });
            }
            else
            {
                // Tenant, store, terminal and is_active are not touched here, so this method
                // cannot move a printer to another store or terminal. The two default flags are
                // set only on this row and are not cleared on other printers.
                string updateSql = @"
                    UPDATE printers SET name = @Name, printer_type = @PrinterType, interface_type = @InterfaceType, ip_address = @IpAddress, port = @Port, windows_driver_name = @WindowsDriverName, is_default_pos = @IsDefaultPos, is_default_commercial = @IsDefaultCommercial
                    WHERE id = @Id;";

                conn.Execute(updateSql, new
                {
                    Id = p.Id.ToString(),
                    p.Name,
                    p.PrinterType,
                    p.InterfaceType,
                    p.IpAddress,
                    p.Port,
                    p.WindowsDriverName,
                    IsDefaultPos = p.IsDefaultPos ? 1 : 0,
                    IsDefaultCommercial = p.IsDefaultCommercial ? 1 : 0
                });
            }
        }
    }
}
