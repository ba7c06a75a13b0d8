/*
 * Records stock movements and keeps the per-store quantity in stocks in step with them, and lists
 * movements and low-stock products through Dapper over SQLite. RecordMovement wraps the movement
 * insert and the quantity change in one transaction, using two public helpers that take the
 * caller's connection and transaction so they can also join a larger unit of work. The quantity
 * change is the movement's own Quantity added to the current stock, so the sign of Quantity
 * decides whether stock goes up or down.
 */
using System;
using System.Collections.Generic;
using Dapper;
using BravoLia.Core.Models;
using Microsoft.Data.Sqlite;

namespace BravoLia.Persistence.Repositories
{
    public class StockRepository
    {
        private readonly SqliteDatabaseContext _context;

        public StockRepository(SqliteDatabaseContext context)
        {
            _context = context;
        }

        /// <summary>
        /// Commits the insert and the stock update together or neither; any exception rolls back
        /// and is rethrown to the caller.
        /// </summary>
        public void RecordMovement(StockMovement mvmt)
        {
            using var conn = _context.CreateConnection();
            // The connection must be open before BeginTransaction can be called.
            conn.Open();
            using var tran = conn.BeginTransaction();
            try
            {
                RecordStockMovement(conn, tran, mvmt);
                // Adds mvmt.Quantity as a signed delta. If no stocks row exists for the store and
                // product, the UPDATE matches nothing and the movement is still committed.
                UpdateStockQuantity(conn, tran, mvmt.StoreId, mvmt.ProductId, mvmt.Quantity);
                tran.Commit();
            }
            catch
            {
                tran.Rollback();
                throw;
            }
        }

        /// <summary>
        /// Inserts only the movement row; the caller supplies the connection and transaction and
        /// must update stocks separately.
        /// </summary>
        public void RecordStockMovement(SqliteConnection conn, SqliteTransaction tran, StockMovement mvmt)
        {
            string query = @"
                INSERT INTO stock_movements (id, product_id, store_id, warehouse_id, type, quantity, unit_cost, reference_type, reference_id, notes, user_id, created_at)
                VALUES (@Id, @ProductId, @StoreId, @WarehouseId, @Type, @Quantity, @UnitCost, @ReferenceType, @ReferenceId, @Notes, @UserId, @CreatedAt);";
            
            conn.Execute(query, new { 
                Id = mvmt.Id.ToString(), 
                ProductId = mvmt.ProductId.ToString(), 
                StoreId = mvmt.StoreId.ToString(), 
                WarehouseId = mvmt.WarehouseId?.ToString(),
                 Type = mvmt.Type, 
                Quantity = mvmt.Quantity, 
                UnitCost = mvmt.UnitCost, 
                ReferenceType = mvmt.ReferenceType, 
                ReferenceId = mvmt.ReferenceId.ToString(), 
                Notes = mvmt.Notes, 
                UserId = mvmt.UserId.ToString(), 
                CreatedAt = mvmt.CreatedAt.ToString("o")
            }, tran);
        }

        /// <summary>
        /// Clamps the result at zero: with 3 in stock and a delta of -5, current_quantity becomes
        /// MAX(0.0, -2) = 0, so the excess is not kept as negative stock.
        /// </summary>
        public void UpdateStockQuantity(SqliteConnection conn, SqliteTransaction tran, Guid storeId, Guid productId, decimal deltaQuantity)
        {
            var nowIso = System.DateTime.UtcNow.ToString("o");
            string query = @"
                UPDATE stocks 
                SET current_quantity = MAX(0.0, current_quantity + @delta), updated_at = @now
                WHERE store_id = @storeId AND product_id = @productId;";
            
            conn.Execute(query, new { delta = deltaQuantity, now = nowIso, storeId = storeId.ToString(), productId = productId.ToString() }, tran);
        }

        /// <summary>
        /// Returns at most limit movements, newest first; the inner JOIN on products drops
        /// movements whose product row is missing, and a null typeFilter disables the type filter.
        /// </summary>
        public IEnumerable<StockMovement> GetMovements(Guid storeId, string typeFilter = null, int limit = 100)
        {
            using var conn = _context.CreateConnection();
            string query = @"
                SELECT 
                    sm.id AS Id,
                    sm.product_id AS ProductId,
                    sm.store_id AS StoreId,
                    sm.type AS Type,
                    sm.quantity AS Quantity,
                    sm.unit_cost AS UnitCost,
                    sm.reference_type AS ReferenceType,
                    sm.reference_id AS ReferenceId,
                    sm.notes AS Notes,
                    sm.user_id AS UserId,
                    sm.created_at AS CreatedAt,
                    p.name AS ProductName,
                    p.barcode AS ProductBarcode,
                    u.full_name AS UserName
                FROM stock_movements sm
                JOIN products p ON sm.product_id = p.id
                LEFT JOIN users u ON sm.user_id = u.id
                WHERE sm.store_id = @storeId
                  AND (@typeFilter IS NULL OR sm.type = @typeFilter)
                ORDER BY sm.created_at DESC
                LIMIT @limit;";
            
            return conn.Query<StockMovement>(query, new { storeId = storeId.ToString(), typeFilter, limit = limit });
        }

        /// <summary>
        /// Returns untyped rows carrying the aliased columns; a product is listed when its current
        /// quantity is at or below its minimum and its track_stock flag is 1.
        /// </summary>
        public IEnumerable<dynamic> GetLowStockAlerts(Guid storeId)
        {
            using var conn = _context.CreateConnection();
            string query = @"
                SELECT 
                    p.id AS ProductId,
                    p.name AS ProductName,
                    p.sku AS Sku,
                    p.barcode AS Barcode,
                    s.current_quantity AS CurrentStock,
                    s.min_quantity AS MinStock,
                    c.name AS CategoryName
                FROM stocks s
                JOIN products p ON s.product_id = p.id
                LEFT JOIN categories c ON p.category_id = c.id
                WHERE (@storeId = '00000000-0000-0000-0000-000000000000' OR s.store_id = @storeId OR s.store_id IS NULL OR s.store_id = '') AND s.current_quantity <= s.min_quantity AND p.track_stock = 1;";
            
            // Dapper's non-generic Query yields dynamic rows, so callers read the alias names such
            // as CurrentStock and MinStock directly.
            return conn.Query(query, new { storeId = storeId.ToString() });
        }
    }
}
