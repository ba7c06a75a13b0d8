/*
 * Reads and writes point-of-sale sales in a SQLite database through Dapper, and each method opens
 * its own connection from the shared context. SaveSale fills in empty scope IDs from existing rows
 * or fixed fallback values. It then upserts the sale header, rewrites its lines and payments,
 * creates missing products and queues a sync record, all in one transaction that is rolled back on
 * any exception. GetSales lists headers with joined customer and user names, while GetSaleDetail
 * and GetSaleByDocumentNumber load one header plus its lines and payments. CancelSale marks a sale
 * cancelled inside the context's transaction helper, returns its quantities to stock, and writes
 * stock movement, audit and sync rows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Dapper;
using BravoLia.Core.Models;
using BravoLia.Persistence;

namespace BravoLia.Persistence.Repositories
{
    /// <summary>
    /// Holds no state apart from the context, and each public method opens and disposes its own
    /// connection, so separate calls never share a transaction.
    /// </summary>
    public class SalesRepository
    {
        /// <summary>
        /// Supplies connections to the query methods and the RunTransaction helper used by
        /// CancelSale.
        /// </summary>
        private readonly SqliteDatabaseContext _context;

        /// <summary>
        /// Only stores the context; no connection is opened here.
        /// </summary>
        public SalesRepository(SqliteDatabaseContext context)
        {
            _context = context;
        }

        /// <summary>
        /// Returns at most limit headers, newest first by created_at. A null query or status
        /// disables that filter, and a status of "ALL" or "TOUS" also matches every status. The
        /// query is a substring match on document number or customer name, so "012" matches
        /// "VNT-00123".
        /// </summary>
        public IEnumerable<Sale> GetSales(Guid storeId, string query = null, string status = null, int limit = 5000)
        {
            using var connection = _context.CreateConnection();
            // Columns are aliased to Sale property names. Rows whose store_id is null or empty
            // pass the store filter for any store. When sale_source is null, a document number
            // starting with VNT yields NORMAL and any other yields POS. PaymentMethod prefers the
            // header column and then a payment row, while PrimaryPaymentMethod prefers a payment
            // row and then the header; both end at 'ESPECES'. Customer and user names fall back to
            // fixed labels when the join finds nothing.
            var sql = @"
                SELECT 
                    s.id AS Id,
                    s.tenant_id AS TenantId,
                    s.store_id AS StoreId,
                    s.terminal_id AS TerminalId,
                    s.session_id AS SessionId,
                    s.document_number AS DocumentNumber,
                    s.customer_id AS CustomerId,
                    s.user_id AS UserId,
                    s.sub_total AS SubTotal,
                    s.discount_total AS DiscountTotal,
                    s.tax_total AS TaxTotal,
                    s.total_amount AS TotalAmount,
                    s.paid_amount AS PaidAmount,
                    s.change_amount AS ChangeAmount,
                    s.status AS Status,
                    COALESCE(s.sale_source, CASE WHEN s.document_number LIKE 'VNT%' THEN 'NORMAL' ELSE 'POS' END) AS SaleSource,
                    COALESCE(s.payment_method, (SELECT method FROM sale_payments WHERE sale_id = s.id LIMIT 1), 'ESPECES') AS PaymentMethod,
                    s.original_sale_id AS OriginalSaleId,
                    s.void_reason AS VoidReason,
                    s.voided_at AS VoidedAt,
                    s.voided_by AS VoidedBy,
                    s.notes AS Notes,
                    s.created_at AS CreatedAt,
                    COALESCE(c.name, 'Client Passager') AS CustomerName,
                    COALESCE(u.full_name, u.username, 'Caissier') AS UserName,
                    COALESCE((SELECT method FROM sale_payments WHERE sale_id = s.id LIMIT 1), s.payment_method, 'ESPECES') AS PrimaryPaymentMethod
                FROM sales s
                LEFT JOIN customers c ON s.customer_id = c.id
                LEFT JOIN users u ON s.user_id = u.id
                WHERE (@storeId = '00000000-0000-0000-0000-000000000000' OR s.store_id = @storeId OR s.store_id IS NULL OR s.store_id = '')
                  AND (@status IS NULL OR @status = 'ALL' OR @status = 'TOUS' OR s.status = @status)
                  AND (@query IS NULL OR s.document_number LIKE '%' || @query || '%' OR c.name LIKE '%' || @query || '%')
                ORDER BY s.created_at DESC
                LIMIT @limit;";

            // Map empty GUID directly as "all stores"
            return connection.Query<Sale>(sql, new { storeId = storeId.ToString(), query, status, limit });
        }

        /// <summary>
        /// Mutates the Sale it is given. Empty IDs, unknown customers and empty item product IDs
        /// are replaced on the object itself, so the caller sees the values that were stored, and
        /// the JSON sync payload written at the end carries them too.
        /// </summary>
        public void SaveSale(Sale sale)
        {
            using var connection = _context.CreateConnection();
            // Opened explicitly because BeginTransaction needs an open connection. Every statement
            // below passes this transaction, so a rollback covers all of them.
            connection.Open();
            using var transaction = connection.BeginTransaction();
            try
            {
                // 0. Retrieve actual POS scope IDs and robust defaults from database to avoid Foreign Key Constraints errors
                if (sale.TenantId == Guid.Empty)
                {
                    // Each empty scope ID takes the first row of its table, or a fixed fallback
                    // GUID when that table is empty. Tenant, store and terminal are settled first
                    // because a session inserted below uses them.
                    var tenantStr = connection.QueryFirstOrDefault<string>("SELECT id FROM tenants LIMIT 1;", transaction: transaction);
                    sale.TenantId = !string.IsNullOrEmpty(tenantStr) ? Guid.Parse(tenantStr) : Guid.Parse("11111111-1111-1111-1111-111111111111");
                }
                if (sale.StoreId == Guid.Empty)
                {
                    var storeStr = connection.QueryFirstOrDefault<string>("SELECT id FROM stores LIMIT 1;", transaction: transaction);
                    sale.StoreId = !string.IsNullOrEmpty(storeStr) ? Guid.Parse(storeStr) : Guid.Parse("22222222-2222-2222-2222-222222222222");
                }
                if (sale.TerminalId == Guid.Empty)
                {
                    var termStr = connection.QueryFirstOrDefault<string>("SELECT id FROM terminals LIMIT 1;", transaction: transaction);
                    sale.TerminalId = !string.IsNullOrEmpty(termStr) ? Guid.Parse(termStr) : Guid.Parse("33333333-3333-3333-3333-333333333333");
                }

                if (sale.SessionId == Guid.Empty)
                {
                    // Prefers the newest OPEN session by opening_at, and otherwise takes the
                    // newest session of any status.
                    var sessionStr = connection.QueryFirstOrDefault<string>("SELECT id FROM cash_sessions WHERE status = 'OPEN' ORDER BY opening_at DESC LIMIT 1;", transaction: transaction);
                    if (sessionStr == null)
                    {
                        sessionStr = connection.QueryFirstOrDefault<string>("SELECT id FROM cash_sessions ORDER BY opening_at DESC LIMIT 1;", transaction: transaction);
                    }

                    if (!string.IsNullOrEmpty(sessionStr))
                    {
                        sale.SessionId = Guid.Parse(sessionStr);
                    }
                    else
                    {
                        // Auto-insert a default session if none exists in DB!
                        var newSessionId = Guid.NewGuid();
                        // Runs only when cash_sessions has no rows at all. It creates an OPEN
                        // session with an opening amount of 150.0 and a number made of SES-
                        // followed by the UTC time formatted yyyyMMdd-HHmmss. Its user is
                        // sale.UserId or a fixed fallback, because the user lookup below has not
                        // run yet.
                        connection.Execute(@"
                            INSERT OR IGNORE INTO cash_sessions (
                                id, session_number, tenant_id, store_id, terminal_id, user_id, opening_amount,
                                status, opening_at
                            ) VALUES (
                                @Id, @SessionNum, @TenantId, @StoreId, @TerminalId, @UserId, 150.0,
                                'OPEN', @OpenedAt
                            );", new { 
                                Id = newSessionId.ToString(), 
                                SessionNum = "SES-" + DateTime.UtcNow.ToString("yyyyMMdd-HHmmss"),
                                TenantId = sale.TenantId.ToString(),
                                StoreId = sale.StoreId.ToString(),
                                TerminalId = sale.TerminalId.ToString(),
                                UserId = sale.UserId != Guid.Empty ? sale.UserId.ToString() : "55555555-5555-5555-5555-555555555555",
                                OpenedAt = DateTime.UtcNow.ToString("o")
                            }, transaction: transaction);
                        sale.SessionId = newSessionId;
                    }
                }

                // The user is resolved after the session step, taking the first users row or a
                // fixed fallback GUID.
                if (sale.UserId == Guid.Empty)
                {
                    var userStr = connection.QueryFirstOrDefault<string>("SELECT id FROM users LIMIT 1;", transaction: transaction);
                    sale.UserId = !string.IsNullOrEmpty(userStr) ? Guid.Parse(userStr) : Guid.Parse("55555555-5555-5555-5555-555555555555");
                }

                // A customer ID is kept only when a matching customers row exists. An empty or
                // unknown ID becomes null, so the header stores no customer.
                if (sale.CustomerId.HasValue && sale.CustomerId.Value != Guid.Empty)
                {
                    var customerExists = connection.QueryFirstOrDefault<int>("SELECT COUNT(1) FROM customers WHERE id = @id;", new { id = sale.CustomerId.Value.ToString() }, transaction: transaction) > 0;
                    if (!customerExists)
                    {
                        sale.CustomerId = null;
                    }
                }
                else
                {
                    sale.CustomerId = null;
                }

                // A blank SaleSource follows the same VNT prefix rule as GetSales. A blank
                // PaymentMethod takes PrimaryPaymentMethod, and then "CASH".
                var saleSource = !string.IsNullOrWhiteSpace(sale.SaleSource) ? sale.SaleSource : (sale.DocumentNumber.StartsWith("VNT") ? "NORMAL" : "POS");
                var paymentMethod = string.IsNullOrWhiteSpace(sale.PaymentMethod) ? (sale.PrimaryPaymentMethod ?? "CASH") : sale.PaymentMethod;

                // 1. Save Sale on POS Receipt Matrix
                var saleSql = @"
                    INSERT OR REPLACE INTO sales (
                        id, tenant_id, store_id, terminal_id, session_id, document_number,
                        customer_id, user_id, sub_total, discount_total, tax_total,
                        total_amount, paid_amount, change_amount, status,
                        sale_source, payment_method, notes, created_at
                    ) VALUES (
                        @Id, @TenantId, @StoreId, @TerminalId, @SessionId, @DocumentNumber,
                        @CustomerId, @UserId, @SubTotal, @DiscountTotal, @TaxTotal,
                        @TotalAmount, @PaidAmount, @ChangeAmount, @Status,
                        @SaleSource, @PaymentMethod, @Notes, @CreatedAt
                    );";

                // INSERT OR REPLACE means saving an existing Id overwrites the whole header row.
                // GUIDs are stored as text and dates as round-trip "o" strings.
                connection.Execute(saleSql, new
                {
                    Id = sale.Id.ToString(),
                    TenantId = sale.TenantId.ToString(),
                    StoreId = sale.StoreId.ToString(),
                    TerminalId = sale.TerminalId.ToString(),
                    SessionId = sale.SessionId.ToString(),
                    DocumentNumber = sale.DocumentNumber,
                    CustomerId = sale.CustomerId?.ToString(),
                    UserId = sale.UserId.ToString(),
                    SubTotal = sale.SubTotal,
                    DiscountTotal = sale.DiscountTotal,
                    TaxTotal = sale.TaxTotal,
                    TotalAmount = sale.TotalAmount,
                    PaidAmount = sale.PaidAmount,
                    ChangeAmount = sale.ChangeAmount,
                    Status = sale.Status,
                    SaleSource = saleSource,
                    PaymentMethod = paymentMethod,
                    Notes = sale.Notes,
                    CreatedAt = sale.CreatedAt.ToString("o")
                }, transaction: transaction);

                // 2. Save Sale Items and Ensure Product Exists
                if (sale.Items != null && sale.Items.Any())
                {
                    // Lines are deleted and reinserted only when the sale carries at least one
                    // item. Saving with a null or empty Items list leaves earlier lines in place.
                    connection.Execute("DELETE FROM sale_items WHERE sale_id = @id;", new { id = sale.Id.ToString() }, transaction: transaction);

                    foreach (var item in sale.Items)
                    {
                        if (item.ProductId == Guid.Empty)
                        {
                            // An item without a product gets a fresh ID, which cannot already be
                            // in products, so a product row is always created for it below.
                            item.ProductId = Guid.NewGuid();
                        }

                        var productExists = connection.QueryFirstOrDefault<int>("SELECT COUNT(1) FROM products WHERE id = @id;", new { id = item.ProductId.ToString() }, transaction: transaction) > 0;
                        if (!productExists)
                        {
                            // Missing products are created active, in category CAT-001 (else the first
                            // category) and unit 'u' (else the first unit), so the sale line's product_id
                            // has a matching row.
                            var sqlInsertProduct = @"
                                INSERT OR IGNORE INTO products (
                                    id, tenant_id, category_id, name, barcode, selling_price, purchase_price,
                                    sku, unit_id, is_active, created_at, updated_at
                                ) VALUES (
                                    @Id, @TenantId, COALESCE((SELECT id FROM categories WHERE id = @CategoryId), (SELECT id FROM categories ORDER BY sort_order LIMIT 1)),
                                    @Name, @Barcode, @Price, @CostPrice,
                                    @Barcode, (SELECT id FROM units ORDER BY code = 'u' DESC LIMIT 1), 1, @CreatedAt, @CreatedAt
                                );";
                            // The sku column receives the same barcode value. That barcode falls
                            // back from ProductBarcode to Barcode to "000000", the same chain the
                            // line insert uses. The selling price comes from the item's UnitPrice
                            // and the purchase price from UnitCostPmp.
                            connection.Execute(sqlInsertProduct, new
                            {
                                Id = item.ProductId.ToString(),
                                TenantId = sale.TenantId.ToString(),
                                CategoryId = "CAT-001",
                                Name = !string.IsNullOrEmpty(item.ProductName) ? item.ProductName : "Article Vente",
                                Barcode = !string.IsNullOrEmpty(item.ProductBarcode) ? item.ProductBarcode : (!string.IsNullOrEmpty(item.Barcode) ? item.Barcode : "000000"),
                                Price = item.UnitPrice,
                                CostPrice = item.UnitCostPmp,
                                CreatedAt = DateTime.UtcNow.ToString("o")
                            }, transaction: transaction);
                        }

                        var itemSql = @"
                            INSERT INTO sale_items (
                                id, sale_id, product_id, product_name, product_barcode, quantity,
                                unit_price, discount_amount, tax_rate, tax_amount, total_line, unit_cost_pmp
                            ) VALUES (
                                @Id, @SaleId, @ProductId, @ProductName, @ProductBarcode, @Quantity,
                                @UnitPrice, @DiscountAmount, @TaxRate, @TaxAmount, @TotalLine, @UnitCostPmp
                            );";

                        // A missing line ID is generated. TotalLine is used when it is positive
                        // and TotalPrice otherwise, so TotalLine 0 with TotalPrice 12.5 stores
                        // 12.5.
                        connection.Execute(itemSql, new
                        {
                            Id = item.Id != Guid.Empty ? item.Id.ToString() : Guid.NewGuid().ToString(),
                            SaleId = sale.Id.ToString(),
                            ProductId = item.ProductId.ToString(),
                            ProductName = item.ProductName,
                            ProductBarcode = !string.IsNullOrEmpty(item.ProductBarcode) ? item.ProductBarcode : (!string.IsNullOrEmpty(item.Barcode) ? item.Barcode : "000000"),
                            Quantity = item.Quantity,
                            UnitPrice = item.UnitPrice,
                            DiscountAmount = item.DiscountAmount,
                            TaxRate = item.TaxRate,
                            TaxAmount = item.TaxAmount,
                            TotalLine = item.TotalLine > 0 ? item.TotalLine : item.TotalPrice,
                            UnitCostPmp = item.UnitCostPmp
                        }, transaction: transaction);
                    }
                }

                // 3. Save Sale Payments (Full multiple-payment splitting)
                if (sale.Payments != null && sale.Payments.Any())
                {
                    // As with items, payments are replaced only when the new list is non-empty.
                    connection.Execute("DELETE FROM sale_payments WHERE sale_id = @id;", new { id = sale.Id.ToString() }, transaction: transaction);

                    foreach (var pay in sale.Payments)
                    {
                        var paySql = @"
                            INSERT INTO sale_payments (
                                id, sale_id, method, amount, amount_received, change_given,
                                check_number, bank_name, drawer_name, check_issued_date, check_due_date,
                                wire_reference, emitting_bank, iban, card_terminal_id, card_terminal_name,
                                transaction_reference, authorization_number, card_type, payment_status,
                                notes, created_at
                            ) VALUES (
                                @Id, @SaleId, @Method, @Amount, @AmountReceived, @ChangeGiven,
                                @CheckNumber, @BankName, @DrawerName, @CheckIssuedDate, @CheckDueDate,
                                @WireReference, @EmittingBank, @Iban, @CardTerminalId, @CardTerminalName,
                                @TransactionReference, @AuthorizationNumber, @CardType, @PaymentStatus,
                                @Notes, @CreatedAt
                            );";

                        // Method defaults to "CASH" and PaymentStatus to "RECU". Cheque dates stay
                        // null when unset and are otherwise stored as "o" strings.
                        connection.Execute(paySql, new
                        {
                            Id = pay.Id != Guid.Empty ? pay.Id.ToString() : Guid.NewGuid().ToString(),
                            SaleId = sale.Id.ToString(),
                            Method = pay.Method ?? "CASH",
                            Amount = pay.Amount,
                            AmountReceived = pay.AmountReceived,
                            ChangeGiven = pay.ChangeGiven,
                            CheckNumber = pay.CheckNumber,
                            BankName = pay.BankName,
                            DrawerName = pay.DrawerName,
                            CheckIssuedDate = pay.CheckIssuedDate?.ToString("o"),
                            CheckDueDate = pay.CheckDueDate?.ToString("o"),
                            WireReference = pay.WireReference,
                            EmittingBank = pay.EmittingBank,
                            Iban = pay.Iban,
                            WireDate = pay.WireDate?.ToString("o"),
                            CardTerminalId = pay.CardTerminalId,
                            CardTerminalName = pay.CardTerminalName,
                            TransactionReference = pay.TransactionReference,
                            AuthorizationNumber = pay.AuthorizationNumber,
                            CardType = pay.CardType,
                            PaymentStatus = pay.PaymentStatus ?? "RECU",
                            Notes = pay.Notes,
                            CreatedAt = pay.CreatedAt.ToString("o")
                        }, transaction: transaction);
                    }
                }

                // 4. Add Sync Queue
                var syncSql = @"
                    INSERT INTO sync_queue (id, entity_type, entity_id, operation, payload, priority, created_at, status)
                    VALUES (@id, 'SALE', @entityId, 'INSERT', @payload, 1, @now, 'PENDING');";

                // Each save queues a new PENDING row with operation INSERT and priority 1, even
                // when the header was replaced. Its payload is the whole Sale serialized as JSON
                // after the defaults above were applied.
                connection.Execute(syncSql, new
                {
                    id = Guid.NewGuid().ToString(),
                    entityId = sale.Id.ToString(),
                    payload = System.Text.Json.JsonSerializer.Serialize(sale),
                    now = DateTime.UtcNow.ToString("o")
                }, transaction: transaction);

                // Commit comes last, so the header, lines, payments, created products, any new
                // session and the sync row become visible together.
                transaction.Commit();
            }
            catch
            {
                // The rollback discards everything done in this call, including any session or
                // product rows created for it. The rethrow passes the original exception on to the
                // caller.
                transaction.Rollback();
                throw;
            }
        }

        /// <summary>
        /// Returns null when no header matches. Otherwise the header, lines and payments come from
        /// three separate queries on one connection, with no transaction around them.
        /// </summary>
        public Sale GetSaleDetail(Guid saleId)
        {
            using var connection = _context.CreateConnection();
            // Selects s.* rather than the aliased list in GetSales. UserName here is null when the
            // user row or its full_name is missing, whereas GetSales falls back to username and
            // then to a label.
            var sqlHeader = @"
                SELECT 
                    s.*,
                    COALESCE(c.name, 'Client Passager') AS CustomerName,
                    u.full_name AS UserName
                FROM sales s
                LEFT JOIN customers c ON s.customer_id = c.id
                LEFT JOIN users u ON s.user_id = u.id
                WHERE s.id = @id LIMIT 1;";

            var sale = connection.QueryFirstOrDefault<Sale>(sqlHeader, new { id = saleId.ToString() });
            if (sale == null) return null;

            var sqlItems = "SELECT * FROM sale_items WHERE sale_id = @id;";
            // Lines and payments come back as empty lists, not null, when the sale has none.
            sale.Items = connection.Query<SaleItem>(sqlItems, new { id = saleId.ToString() }).ToList();

            var sqlPayments = "SELECT * FROM sale_payments WHERE sale_id = @id;";
            sale.Payments = connection.Query<SalePayment>(sqlPayments, new { id = saleId.ToString() }).ToList();

            return sale;
        }

        /// <summary>
        /// Loads a sale the same way as GetSaleDetail but keys on document number, then fetches the
        /// children with the ID of the header it found. If several sales share a number, LIMIT 1
        /// with no ORDER BY returns whichever row SQLite yields first.
        /// </summary>
        public Sale GetSaleByDocumentNumber(string documentNumber)
        {
            using var connection = _context.CreateConnection();
            var sqlHeader = @"
                SELECT 
                    s.*,
                    COALESCE(c.name, 'Client Passager') AS CustomerName,
                    u.full_name AS UserName
                FROM sales s
                LEFT JOIN customers c ON s.customer_id = c.id
                LEFT JOIN users u ON s.user_id = u.id
                WHERE s.document_number = @docNum LIMIT 1;";

            var sale = connection.QueryFirstOrDefault<Sale>(sqlHeader, new { docNum = documentNumber });
            if (sale == null) return null;

            var sqlItems = "SELECT * FROM sale_items WHERE sale_id = @id;";
            sale.Items = connection.Query<SaleItem>(sqlItems, new { id = sale.Id.ToString() }).ToList();

            var sqlPayments = "SELECT * FROM sale_payments WHERE sale_id = @id;";
            sale.Payments = connection.Query<SalePayment>(sqlPayments, new { id = sale.Id.ToString() }).ToList();

            return sale;
        }

        /// <summary>
        /// The lambda returns false before any write when the sale does not exist or is already
        /// CANCELLED, so a repeated call adds no second stock return. It returns true only after
        /// all rows are written.
        /// </summary>
        public void CancelSale(Guid saleId, Guid userId, string reason)
        {
            _context.RunTransaction((conn, tran) =>
            {
                // 1. Get sale header (no double cancellation)
                var sale = conn.QueryFirstOrDefault<Sale>("SELECT * FROM sales WHERE id = @id;", new { id = saleId.ToString() }, transaction: tran);
                if (sale == null || sale.Status == "CANCELLED")
                    return false;

                // 2. Update Sale Status
                conn.Execute("UPDATE sales SET status = 'CANCELLED' WHERE id = @id;", new { id = saleId.ToString() }, transaction: tran);

                // 3. Rollback Stock Inventory
                var items = conn.Query<SaleItem>("SELECT * FROM sale_items WHERE sale_id = @id;", new { id = saleId.ToString() }, transaction: tran);
                // One timestamp is shared by the stock updates, movements, audit row and sync row,
                // so they all carry the same time.
                var now = DateTime.UtcNow;
                foreach (var item in items)
                {
                    // Adds each line's quantity back to the sale's store, so a line of 3 over a
                    // current 10 gives 13. When no stocks row exists for that store and product
                    // nothing changes, yet the RETOUR movement is still inserted. That movement
                    // records the line's UnitCostPmp, reference SALE_CANCEL and a note made of the
                    // document number and the reason.
                    conn.Execute(@"
                        UPDATE stocks 
                        SET current_quantity = current_quantity + @qty, updated_at = @now
                        WHERE store_id = @sId AND product_id = @pId;", new
                    {
                        qty = item.Quantity,
                        now = now.ToString("o"),
                        sId = sale.StoreId.ToString(),
                        pId = item.ProductId.ToString()
                    }, transaction: tran);

                    // Insert Stock movement RETOUR
                    conn.Execute(@"
                        INSERT INTO stock_movements (id, product_id, store_id, type, quantity, unit_cost, reference_type, reference_id, notes, user_id, created_at)
                        VALUES (@id, @pId, @sId, 'RETOUR', @qty, @cost, 'SALE_CANCEL', @saleId, @notes, @uId, @now);", new
                    {
                        id = Guid.NewGuid().ToString(),
                        pId = item.ProductId.ToString(),
                        sId = sale.StoreId.ToString(),
                        qty = item.Quantity,
                        cost = item.UnitCostPmp,
                        saleId = saleId.ToString(),
                        notes = $"Annulation vente {sale.DocumentNumber}: {reason}",
                        uId = userId.ToString(),
                        now = now.ToString("o")
                    }, transaction: tran);
                }

                // 4. Insert audit logs for cancellation
                var auditId = Guid.NewGuid();
                // The audit row always records COMPLETED as the old value and a fixed device ID,
                // whatever status the sale had before.
                conn.Execute(@"
                    INSERT INTO audit_logs (id, user_id, terminal_id, action, entity_type, entity_id, old_value, new_value, device_id, created_at)
                    VALUES (@id, @uId, @termId, 'CANCEL', 'SALE', @saleId, 'COMPLETED', 'CANCELLED', 'POS-TERM', @now);", new
                {
                    id = auditId.ToString(),
                    uId = userId.ToString(),
                    termId = sale.TerminalId.ToString(),
                    saleId = saleId.ToString(),
                    now = now.ToString("o")
                }, transaction: tran);

                // 5. Queue background cloud synchronization event
                conn.Execute(@"
                    INSERT INTO sync_queue (id, entity_type, entity_id, operation, payload, created_at, status)
                    VALUES (@id, 'SALE', @saleId, 'CANCEL', @payload, @now, 'PENDING');", new
                {
                    id = Guid.NewGuid().ToString(),
                    saleId = saleId.ToString(),
                    payload = System.Text.Json.JsonSerializer.Serialize(new { SaleId = saleId, Reason = reason, ChangedAt = now }),
                    now = now.ToString("o")
                }, transaction: tran);

                // Reached only after the status update, the stock returns, the audit row and the
                // CANCEL sync row have all been written. The sync row's payload holds the sale ID,
                // the reason and the shared timestamp.
                return true;
            });
        }
    }
}
