/*
 * Seeds one product row and, for stock-tracked product types, a matching stock row for one store,
 * both written with Dapper on the caller's open SQLite connection and sharing one UTC timestamp.
 */
using System;
using Microsoft.Data.Sqlite;
using Dapper;

namespace BravoLia.Persistence
{
    public partial class SqliteDatabaseContext
    {
        /// <summary>
        /// storeId is used only for the stock row, because the product row itself carries no store.
        /// </summary>
        private void InsertProduct(SqliteConnection conn, string id, string tenantId, string storeId, string sku, string barcode, string name, string categoryId, string unitId, decimal purchasePrice, decimal sellingPrice, decimal taxRate, string productType, decimal initialStock, decimal minStock, int isFavorite)
        {
            // The round-trip "o" format gives an ISO 8601 UTC string, used for created_at,
            // updated_at and the stock's updated_at.
            var now = DateTime.UtcNow.ToString("o");
            // track_stock is 0 for "Composite" or "Service" and 1 otherwise; negative stock is
            // disallowed and the product starts active.
            conn.Execute(@"
                INSERT INTO products (id, tenant_id, sku, barcode, name, category_id, unit_id, purchase_price, selling_price, tax_rate, product_type, track_stock, allow_negative_stock, is_active, is_favorite, created_at, updated_at)
                VALUES (@id, @tenantId, @sku, @barcode, @name, @categoryId, @unitId, @purchasePrice, @sellingPrice, @taxRate, @productType, @track, 0, 1, @isFav, @now, @now);
            ", new { 
                id, tenantId, sku, barcode, name, categoryId, unitId, purchasePrice, sellingPrice, taxRate, productType, 
                track = (productType == "Composite" || productType == "Service") ? 0 : 1,
                isFav = isFavorite,
                now 
            });

            // This repeats the track_stock test, so a "Service" product gets track 0 and no stock
            // row; tracked ones start with a fixed maximum of 2000 and pmp_cost equal to the
            // purchase price.
            if (productType != "Composite" && productType != "Service")
            {
                conn.Execute(@"
                    INSERT INTO stocks (id, store_id, product_id, current_quantity, min_quantity, max_quantity, pmp_cost, updated_at)
                    VALUES (@sId, @storeId, @prodId, @qty, @minQty, 2000, @pmp, @now);
                ", new { 
                    sId = Guid.NewGuid().ToString(), 
                    storeId, 
                    prodId = id, 
                    qty = initialStock, 
                    minQty = minStock,
                    pmp = purchasePrice,
                    now 
                });
            }
        }

    }
}
