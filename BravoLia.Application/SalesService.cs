/*
 * Records point-of-sale sales, parked carts and refunds in a SQLite store. A checkout recomputes
 * every total from the raw cart lines and enforces per-role discount limits and payment
 * sufficiency. Inside a single RunTransaction it then numbers the sale and writes the header,
 * lines, payments, cash drawer entry, loyalty points, promotion usage, audit log and sync queue
 * entry. For each line it calls HandleStockDeduction, which picks a deduction path by product
 * type. A refund reads back the negative stock movements that checkout wrote under the sale id,
 * restores them as RETURN movements and books a cash OUT. GenerateDocumentNumber takes the
 * caller's connection and transaction so that its lookup runs inside the transaction that inserts
 * the sale.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using Dapper;
using Microsoft.Data.Sqlite;
using System.Text.Json;
using BravoLia.Core.Models;
using BravoLia.Persistence;
using BravoLia.Persistence.Repositories;

namespace BravoLia.Application
{
    /// <summary>
    /// Holds no state beyond the injected context and repositories, so its public methods can be
    /// called in any order.
    /// </summary>
    public class SalesService
    {
        /// <summary>
        /// ProcessCheckout and ProcessRefund hand all their writes to this context's RunTransaction
        /// as one lambda, and every repository call inside is passed the same connection and
        /// transaction.
        /// </summary>
        private readonly SqliteDatabaseContext _context;
        private readonly ProductRepository _productRepo;
        private readonly StockRepository _stockRepo;
        private readonly CashMovementRepository _mvmtRepo;
        private readonly SuspendedSaleRepository _suspRepo;
        private readonly SyncQueueRepository _syncRepo;
        private readonly AuditRepository _auditRepo;

        public SalesService(
            SqliteDatabaseContext context,
            ProductRepository productRepo,
            StockRepository stockRepo,
            CashMovementRepository mvmtRepo,
            SuspendedSaleRepository suspRepo,
            SyncQueueRepository syncRepo,
            AuditRepository auditRepo)
        {
            _context = context;
            _productRepo = productRepo;
            _stockRepo = stockRepo;
            _mvmtRepo = mvmtRepo;
            _suspRepo = suspRepo;
            _syncRepo = syncRepo;
            _auditRepo = auditRepo;
        }

        /// <summary>
        /// Generates the next sequential document number for the current year.
        /// </summary>
        public string GenerateDocumentNumber(SqliteConnection conn, SqliteTransaction tran, string prefix = "VTE")
        {
            // The year comes from the UTC clock, so the sequence restarts when the UTC year
            // changes, not the local one.
            int year = DateTime.UtcNow.Year;
            string pattern = $"{prefix}-{year}-%";

            string lastDocQuery = "SELECT document_number FROM sales WHERE document_number LIKE @pattern ORDER BY document_number DESC LIMIT 1;";
            string lastDoc = conn.QueryFirstOrDefault<string>(lastDocQuery, new { pattern }, transaction: tran);

            int sequence = 1;
            // Example: if the last stored number is VTE-<year>-000041, the split gives three
            // parts, the tail parses to 41, and the next number is VTE-<year>-000042.
            if (!string.IsNullOrEmpty(lastDoc))
            {
                var parts = lastDoc.Split('-');
                // With no sale for this prefix and year, or with a last number that doesn't split
                // into exactly three parts ending in an integer, the sequence starts at 1.
                if (parts.Length == 3 && int.TryParse(parts[2], out int lastSeq))
                {
                    sequence = lastSeq + 1;
                }
            }

            return $"{prefix}-{year}-{sequence:D6}";
        }

        /// <summary>
        /// Processes a complete checkout sale 100% synchronously under a single ACID SQLite transaction.
        /// </summary>
        public Sale ProcessCheckout(CheckoutRequest request, string userRole = null, bool hasManagerApproval = false)
        {
            // Enforce backend RBAC security
            string role = (userRole ?? "CASHIER").Trim().ToUpperInvariant();
            // Any role containing ADMIN or SUPERVISOR anywhere in its upper-cased text counts as
            // approved, so the per-line discount limits below are skipped for it.
            if (role.Contains("ADMIN") || role.Contains("SUPERVISOR"))
            {
                hasManagerApproval = true;
            }

            // This is checked before the session lookup and the payment check, so an empty or null
            // cart fails first.
            if (request.Items == null || !request.Items.Any())
            {
                throw new InvalidOperationException("Le panier est vide. Impossible de valider la vente.");
            }

            // Verify active session terminal state
            using (var verifyConn = _context.CreateConnection())
            {
                // This runs on its own short-lived connection outside the checkout transaction.
                // The session status is not read again when the sale is written.
                var session = verifyConn.QueryFirstOrDefault<CashSession>(
                    "SELECT * FROM cash_sessions WHERE id = @id AND status = 'OPEN';",
                    new { id = request.SessionId.ToString() });
                
                if (session == null)
                {
                    throw new InvalidOperationException("Aucune session de caisse ouverte trouvée. Vous devez d'abord ouvrir une session.");
                }
            }

            // 1. Calculate totals from raw cart items to ensure no data tampering on client
            decimal calculatedSubTotal = 0m;
            decimal calculatedDiscountTotal = 0m;
            decimal calculatedTaxTotal = 0m;

            // A promotion only exempts a line when the request lists it among the applied
            // promotions. A PromotionName on a line alone is not enough.
            bool hasAutoPromotions = request.AppliedPromotions != null && request.AppliedPromotions.Any();

            foreach (var item in request.Items)
            {
                // The discount percentage is taken from the raw amounts. Example: 2 × 10.000 gives
                // a gross of 20.000, and a discount of 1.500 is 7.5%. A zero gross line counts as
                // 0%.
                decimal grossLine = item.Quantity * item.UnitPrice;
                decimal discountPct = grossLine > 0 ? (item.DiscountAmount / grossLine) * 100m : 0m;

                // Only a line carrying one of the applied promotions is exempt from the role limits.
                bool lineFromPromotion = hasAutoPromotions && !string.IsNullOrEmpty(item.PromotionName) && request.AppliedPromotions.Any(p => p.PromotionName == item.PromotionName);
                // Approved requests, zero-discount lines and promotion lines skip the checks.
                // Otherwise a cashier is capped at 5% and a manager at 20%, each compared per line
                // and not on the whole cart.
                if (discountPct > 0 && !hasManagerApproval && !lineFromPromotion)
                {
                    // The English and French role names are matched alike, after the trimming and
                    // upper-casing done when the role was read.
                    if (role == "CASHIER" || role == "CAISSIER")
                    {
                        if (discountPct > 5.0m)
                        {
                            throw new InvalidOperationException($"Remise de {discountPct:N1}% non autorisée pour le rôle Caissier (Limite max: 5%). Approbation requise.");
                        }
                    }
                    else if (role == "MANAGER" || role == "GERANT")
                    {
                        if (discountPct > 20.0m)
                        {
                            throw new InvalidOperationException($"Remise de {discountPct:N1}% non autorisée pour le rôle Manager (Limite max: 20%). Approbation requise.");
                        }
                    }
                }

                // Prices include tax, so the tax is taken out of the net rather than added to it.
                // Example: a net of 110 at a 10% rate gives 110 × 10 / 110 = 10. A negative net
                // counts as zero.
                decimal lineTax = Math.Max(0m, grossLine - item.DiscountAmount) * item.TaxRate / (100m + item.TaxRate);
                calculatedSubTotal += grossLine;
                calculatedDiscountTotal += item.DiscountAmount;
                calculatedTaxTotal += lineTax;
            }

            // The total is gross minus discounts, clamped at zero. The client's own totals are
            // never read.
            decimal calculatedTotalAmount = Math.Max(0m, calculatedSubTotal - calculatedDiscountTotal);
            
            // Sum payments and compute change
            decimal totalPaid = request.Payments.Sum(p => p.Amount);
            // Example: a total of 42.5 paid with 50 gives a change of 7.5. Underpayment gives 0
            // change, not a negative value.
            decimal changeAmount = Math.Max(0m, totalPaid - calculatedTotalAmount);
            // Underpayment is accepted only when the first payment's method is CREDIT. Later
            // payments' methods are not considered here.
            if (totalPaid < calculatedTotalAmount && (request.Payments.FirstOrDefault()?.Method ?? "CASH") != "CREDIT")
            {
                throw new InvalidOperationException("Montant payé insuffisant pour valider la vente.");
            }

            // The lambda's return value, the built Sale, becomes the result of ProcessCheckout.
            // Any exception thrown inside leaves nothing of the sale in place.
            return _context.RunTransaction((conn, tran) =>
            {
                var now = DateTime.UtcNow;
                string nowIso = now.ToString("o");
                var saleId = Guid.NewGuid();
                // The number is generated inside the transaction, just before the header that
                // stores it is inserted.
                string docNumber = GenerateDocumentNumber(conn, tran, "VTE");
                // Only the first payment's method is stored on the header, while every payment
                // gets its own row in step 4. With no payments it defaults to CASH.
                string paymentMethod = request.Payments.FirstOrDefault()?.Method ?? "CASH";

                // Fallback for client quick versions that do not send sale source yet
                string saleSource = string.IsNullOrWhiteSpace(request.SaleSource) ? "POS" : request.SaleSource;
                // CREDIT sales get their own status. ProcessRefund accepts only COMPLETED, so it
                // rejects them.
                string status = paymentMethod == "CREDIT" ? "CREDIT" : "COMPLETED";

                // 2. Insert Sale Header
                string sqlSale = @"
                    INSERT INTO sales (
                        id, tenant_id, store_id, terminal_id, session_id, document_number,
                        customer_id, user_id, sub_total, discount_total, tax_total,
                        total_amount, paid_amount, change_amount, status, sale_source, payment_method, notes, created_at
                    ) VALUES (
                        @Id, @TenantId, @StoreId, @TerminalId, @SessionId, @DocNumber,
                        @CustomerId, @UserId, @SubTotal, @DiscountTotal, @TaxTotal,
                        @TotalAmount, @PaidAmount, @ChangeAmount, @Status, @SaleSource, @PaymentMethod, @Notes, @CreatedAt
                    );";

                // All monetary columns come from the server-side recalculation above. CustomerId
                // is written as NULL when absent.
                conn.Execute(sqlSale, new
                {
                    Id = saleId.ToString(),
                    TenantId = request.TenantId.ToString(),
                    StoreId = request.StoreId.ToString(),
                    TerminalId = request.TerminalId.ToString(),
                    SessionId = request.SessionId.ToString(),
                    DocNumber = docNumber,
                    CustomerId = request.CustomerId?.ToString(),
                    UserId = request.UserId.ToString(),
                    SubTotal = calculatedSubTotal,
                    DiscountTotal = calculatedDiscountTotal,
                    TaxTotal = calculatedTaxTotal,
                    TotalAmount = calculatedTotalAmount,
                    PaidAmount = totalPaid,
                    ChangeAmount = changeAmount,
                    Status = status,
                    SaleSource = saleSource,
                    PaymentMethod = paymentMethod,
                    Notes = request.Notes ?? "",
                    CreatedAt = nowIso
                }, transaction: tran);

                // This list is built while the lines are inserted and is reused in the sync
                // payload and the returned Sale.
                var saleItems = new List<SaleItem>();

                // 3. Insert Sale Items & Deduct Stock
                foreach (var cartItem in request.Items)
                {
                    var saleItemId = Guid.NewGuid();
                    // This net is not clamped, unlike the header total.
                    decimal lineNet = (cartItem.Quantity * cartItem.UnitPrice) - cartItem.DiscountAmount;
                    decimal lineTax = lineNet * cartItem.TaxRate / (100m + cartItem.TaxRate);

                    // Fetch unit cost (PMP) for historical margin rendering
                    string costSql = "SELECT pmp_cost FROM stocks WHERE store_id = @sId AND product_id = @pId;";
                    // The weighted average cost comes from the store's stock row. When there is no
                    // row or the value is NULL, the product's purchase price is used instead. It
                    // is frozen on the line so that later cost changes don't alter past margins.
                    decimal? dbCost = conn.ExecuteScalar<decimal?>(costSql, new { sId = request.StoreId.ToString(), pId = cartItem.Product.Id.ToString() }, transaction: tran);
                    decimal unitCost = dbCost ?? cartItem.Product.PurchasePrice;

                    string sqlItem = @"
                        INSERT INTO sale_items (
                            id, sale_id, product_id, product_name, product_barcode,
                            quantity, unit_price, discount_amount, tax_rate, tax_amount,
                            total_line, unit_cost_pmp
                        ) VALUES (
                            @Id, @SaleId, @ProductId, @ProductName, @ProductBarcode,
                            @Quantity, @UnitPrice, @DiscountAmount, @TaxRate, @TaxAmount,
                            @TotalLine, @UnitCostPmp
                        );";

                    // The product name and barcode are copied onto the line, so the sale keeps
                    // them even if the product is later renamed.
                    conn.Execute(sqlItem, new
                    {
                        Id = saleItemId.ToString(),
                        SaleId = saleId.ToString(),
                        ProductId = cartItem.Product.Id.ToString(),
                        ProductName = cartItem.Product.Name,
                        ProductBarcode = cartItem.Product.Barcode ?? "",
                        Quantity = cartItem.Quantity,
                        UnitPrice = cartItem.UnitPrice,
                        DiscountAmount = cartItem.DiscountAmount,
                        TaxRate = cartItem.TaxRate,
                        TaxAmount = lineTax,
                        TotalLine = lineNet,
                        UnitCostPmp = unitCost
                    }, transaction: tran);

                    // After the in-memory line is added, the stock for that cart line is deducted
                    // on the same transaction before the next line is processed.
                    saleItems.Add(new SaleItem
                    {
                        Id = saleItemId,
                        SaleId = saleId,
                        ProductId = cartItem.Product.Id,
                        ProductName = cartItem.Product.Name,
                        ProductBarcode = cartItem.Product.Barcode ?? "",
                        Quantity = cartItem.Quantity,
                        UnitPrice = cartItem.UnitPrice,
                        DiscountAmount = cartItem.DiscountAmount,
                        TaxRate = cartItem.TaxRate,
                        TaxAmount = lineTax,
                        TotalLine = lineNet,
                        UnitCostPmp = unitCost
                    });

                    // Deduct stocks based on Product Type
                    HandleStockDeduction(conn, tran, request.StoreId, request.UserId, saleId, cartItem);
                }

                // 4. Record Payments & Register cash movements
                var salePayments = new List<SalePayment>();
                // Only payments whose method is exactly "CASH" count toward the drawer. Card or
                // credit payments never move the drawer.
                decimal cashReceived = 0m;

                foreach (var pay in request.Payments)
                {
                    var payId = Guid.NewGuid();
                    string sqlPay = @"
                        INSERT INTO sale_payments (id, sale_id, method, amount, reference_number, created_at)
                        VALUES (@Id, @SaleId, @Method, @Amount, @RefNum, @CreatedAt);";

                    conn.Execute(sqlPay, new
                    {
                        Id = payId.ToString(),
                        SaleId = saleId.ToString(),
                        Method = pay.Method,
                        Amount = pay.Amount,
                        RefNum = pay.ReferenceNumber,
                        CreatedAt = nowIso
                    }, transaction: tran);

                    salePayments.Add(new SalePayment
                    {
                        Id = payId,
                        SaleId = saleId,
                        Method = pay.Method,
                        Amount = pay.Amount,
                        ReferenceNumber = pay.ReferenceNumber,
                        CreatedAt = now
                    });

                    // The method is compared with case and spelling taken as they are, so any
                    // other spelling of cash is left out of the drawer total.
                    if (pay.Method == "CASH")
                    {
                        cashReceived += pay.Amount;
                    }
                }

                // 5. Record cash drawer movement if any CASH payment received
                if (cashReceived > 0)
                {
                    // The change given back comes out of the cash received. Example: card 30 plus
                    // cash 20 on a total of 42.5 gives a change of 7.5, so 12.5 goes into the
                    // drawer. When the change uses up all the cash, no movement is written.
                    decimal effectiveCashIn = Math.Max(0m, cashReceived - changeAmount);
                    if (effectiveCashIn > 0)
                    {
                        // The movement number combines the UTC day with six characters of a fresh
                        // GUID, which are upper-cased.
                        _mvmtRepo.RecordCashMovement(conn, tran, new CashMovement
                        {
                            Id = Guid.NewGuid(),
                            MovementNumber = $"MV-{DateTime.UtcNow:yyyyMMdd}-{Guid.NewGuid().ToString().Substring(0, 6).ToUpper()}",
                            TenantId = request.TenantId,
                            StoreId = request.StoreId,
                            TerminalId = request.TerminalId,
                            SessionId = request.SessionId,
                            UserId = request.UserId,
                            Type = "SALE",
                            Direction = "IN",
                            Amount = effectiveCashIn,
                            PaymentMethod = "CASH",
                            ReferenceType = "SALE",
                            ReferenceId = saleId,
                            DocumentNumber = docNumber,
                            Reason = "Encaissement Vente " + docNumber,
                            Status = "ACTIVE",
                            CreatedAt = now
                        });
                    }
                }

                // 6. Update Customer Loyalty Points
                if (request.CustomerId.HasValue)
                {
                    // One point is earned per whole currency unit of the net total, rounded down.
                    // Example: a total of 42.5 earns 42 points, and a total under 1 earns 0,
                    // though a ledger row is still written.
                    int pts = (int)Math.Floor(calculatedTotalAmount);
                    conn.Execute("UPDATE customers SET loyalty_points = loyalty_points + @pts WHERE id = @cId;",
                        new { pts, cId = request.CustomerId.Value.ToString() }, transaction: tran);

                    // Record in loyalty_ledgers
                    conn.Execute(@"
                        INSERT INTO loyalty_ledgers (id, customer_id, sale_id, points_earned, points_spent, reason, created_at)
                        VALUES (@id, @cId, @saleId, @pts, 0, @reason, @now);",
                        new { id = Guid.NewGuid().ToString(), cId = request.CustomerId.Value.ToString(), saleId = saleId.ToString(), pts, reason = "Vente " + docNumber, now = nowIso }, transaction: tran);
                }

                // 7. Record promotion usages
                if (request.AppliedPromotions != null && request.AppliedPromotions.Any())
                {
                    // Each applied promotion gets its own usage row and counter update. Gross and
                    // net are whole-sale figures, so each promotion is credited with the full sale
                    // net as revenue.
                    foreach (var promo in request.AppliedPromotions)
                    {
                        // Both statements run in one Execute call with the same parameters.
                        // DiscountAmount is this promotion's own amount, not the sale's discount
                        // total.
                        conn.Execute(@"
                            INSERT INTO promotion_usages (
                                id, tenant_id, promotion_id, promotion_name, promotion_code, sale_id, order_id,
                                customer_id, customer_name, user_id, session_id, terminal_id, gross_amount, discount_amount, net_amount, used_at
                            ) VALUES (
                                @Id, @TenantId, @PromotionId, @PromotionName, @PromotionCode, @SaleId, NULL,
                                @CustomerId, @CustomerName, @UserId, @SessionId, @TerminalId, @GrossAmount, @DiscountAmount, @NetAmount, @UsedAt
                            );

                            UPDATE promotions 
                            SET times_used = times_used + 1,
                                total_discount_given = total_discount_given + @DiscountAmount,
                                total_revenue_generated = total_revenue_generated + @NetAmount,
                                updated_at = @UsedAt
                            WHERE id = @PromotionId;
                        ", new
                        {
                            Id = Guid.NewGuid().ToString(),
                            TenantId = request.TenantId.ToString(),
                            PromotionId = promo.PromotionId.ToString(),
                            PromotionName = promo.PromotionName,
                            PromotionCode = promo.PromotionCode ?? string.Empty,
                            SaleId = saleId.ToString(),
                            CustomerId = request.CustomerId?.ToString(),
                            CustomerName = request.CustomerName ?? string.Empty,
                            UserId = request.UserId.ToString(),
                            SessionId = request.SessionId.ToString(),
                            TerminalId = request.TerminalId.ToString(),
                            GrossAmount = calculatedSubTotal,
                            DiscountAmount = promo.DiscountAmount,
                            NetAmount = calculatedTotalAmount,
                            UsedAt = nowIso
                        }, transaction: tran);
                    }
                }

                // 8. Record audit log
                _auditRepo.Log(conn, tran, new AuditLog
                {
                    UserId = request.UserId,
                    TerminalId = request.TerminalId,
                    Action = "SALE_COMPLETED",
                    EntityType = "SALE",
                    EntityId = saleId,
                    NewValue = JsonSerializer.Serialize(new { DocNumber = docNumber, Total = calculatedTotalAmount, Items = request.Items.Count }),
                    DeviceId = "LOCAL_TERMINAL",
                    CreatedAt = now
                });

                // 9. Enqueue Sync item
                string saleSyncPayload = JsonSerializer.Serialize(new
                {
                    Id = saleId,
                    DocumentNumber = docNumber,
                    TenantId = request.TenantId,
                    StoreId = request.StoreId,
                    TerminalId = request.TerminalId,
                    SessionId = request.SessionId,
                    UserId = request.UserId,
                    CustomerId = request.CustomerId,
                    SubTotal = calculatedSubTotal,
                    DiscountTotal = calculatedDiscountTotal,
                    TaxTotal = calculatedTaxTotal,
                    TotalAmount = calculatedTotalAmount,
                    PaidAmount = totalPaid,
                    ChangeAmount = changeAmount,
                    CreatedAt = nowIso,
                    Items = saleItems,
                    Payments = salePayments
                });

                // The sale is queued as PENDING with the full serialized sale, lines and payments,
                // so whatever processes the queue gets everything it needs from this row alone.
                _syncRepo.Enqueue(conn, tran, new SyncQueueItem
                {
                    EntityType = "SALE",
                    EntityId = saleId,
                    Operation = "CREATE",
                    Payload = saleSyncPayload,
                    CreatedAt = now,
                    Status = "PENDING"
                });

                // This mirrors the inserted header, except that Notes keeps the request's value,
                // which may be null, while the database got an empty string.
                return new Sale
                {
                    Id = saleId,
                    TenantId = request.TenantId,
                    StoreId = request.StoreId,
                    TerminalId = request.TerminalId,
                    SessionId = request.SessionId,
                    DocumentNumber = docNumber,
                    CustomerId = request.CustomerId,
                    UserId = request.UserId,
                    SubTotal = calculatedSubTotal,
                    DiscountTotal = calculatedDiscountTotal,
                    TaxTotal = calculatedTaxTotal,
                    TotalAmount = calculatedTotalAmount,
                    PaidAmount = totalPaid,
                    ChangeAmount = changeAmount,
                    Status = status,
                    SaleSource = saleSource,
                    PaymentMethod = paymentMethod,
                    Notes = request.Notes,
                    CreatedAt = now,
                    Items = saleItems,
                    Payments = salePayments
                };
            });
        }

        /// <summary>
        /// Numbers a parked cart, stores it and logs the action. The connection opened here serves
        /// only the numbering query. The save and the audit log go through repository overloads
        /// that are not given it.
        /// </summary>
        public void SuspendSale(SuspendedSale sale)
        {
            // Generate ref number SUSP-YYYY-XXXXXX
            using (var conn = _context.CreateConnection())
            {
                // Next after the highest stored number: a count would repeat a number still held once a resumed sale is deleted.
                int count = conn.ExecuteScalar<int>("SELECT COALESCE(MAX(CAST(substr(reference_number, 11) AS INTEGER)), 0) FROM suspended_sales;") + 1;
                // The next number is taken from the highest stored tail across all rows, whatever
                // their year, so the six-digit counter does not restart each year, though the year
                // part changes.
                sale.ReferenceNumber = $"SUSP-{DateTime.UtcNow:yyyy}-{count:D6}";
                sale.CreatedAt = DateTime.UtcNow;
                // CreatedAt is overwritten with the current UTC time, so any value supplied by the
                // caller is discarded.
                _suspRepo.SaveSuspendedSale(sale);

                // A missing user name is logged as "Caissier". The total is formatted with three
                // decimals.
                _auditRepo.Log(new AuditLog
                {
                    TenantId = sale.TenantId,
                    UserId = sale.UserId,
                    UserName = sale.UserName ?? "Caissier",
                    Action = "SALE_SUSPENDED",
                    Module = "POS",
                    Details = $"Vente {sale.ReferenceNumber} mise en attente pour {sale.CustomerName} (Total: {sale.TotalAmount:N3} DT)"
                });
            }
        }

        /// <summary>
        /// Passes straight through to the repository. Filtering by terminal happens there.
        /// </summary>
        public IEnumerable<SuspendedSale> GetSuspendedSales(Guid terminalId)
        {
            return _suspRepo.GetSuspendedSales(terminalId);
        }

        /// <summary>
        /// Deleting a parked cart frees no number for reuse, because numbering takes the highest
        /// stored tail plus one.
        /// </summary>
        public void DeleteSuspendedSale(Guid id)
        {
            _suspRepo.DeleteSuspendedSale(id);
        }

        /// <summary>
        /// Reverses a completed sale within one transaction: status, stock, drawer and audit log
        /// together.
        /// </summary>
        public void ProcessRefund(Guid saleId, Guid userId, string userName, string reason)
        {
            _context.RunTransaction((conn, tran) =>
            {
                // Query sale record
                var sale = conn.QueryFirstOrDefault<Sale>("SELECT * FROM sales WHERE id = @id;", new { id = saleId.ToString() }, tran);
                // Only COMPLETED sales qualify. A second refund of the same sale fails here,
                // because the first one sets the status to REFUNDED.
                if (sale == null || sale.Status != "COMPLETED")
                {
                    throw new InvalidOperationException("Vente introuvable ou non finalisée. Remboursement impossible."); // Invalid sale state
                }

                // What the sale took out of stock: the sold product, or a recipe's ingredients, and nothing for a service.
                var items = conn.Query<StockMovement>("SELECT product_id AS ProductId, -quantity AS Quantity, unit_cost AS UnitCost FROM stock_movements WHERE reference_id = @id AND reference_type IN ('SALE', 'SALE_BOM_RECIPE') AND quantity < 0;", new { id = saleId.ToString() }, tran).ToList();
                // Payments are read only to work out the cash refunded. Non-cash payments produce
                // no movement here.
                var payments = conn.Query<SalePayment>("SELECT * FROM sale_payments WHERE sale_id = @id;", new { id = saleId.ToString() }, tran).ToList();

                // Update Sale Status
                conn.Execute("UPDATE sales SET status = 'REFUNDED' WHERE id = @id;", new { id = saleId.ToString() }, tran);

                // Restore stock and record return movements
                foreach (var item in items)
                {
                    // Quantities were negated in the query, so they arrive positive and add the
                    // stock back. A recipe sale restores the ingredients it consumed, not the
                    // finished product.
                    _stockRepo.UpdateStockQuantity(conn, tran, sale.StoreId, item.ProductId, item.Quantity);
                    // Each return keeps the unit cost recorded at sale time, and its reference
                    // type SALE_REFUND keeps it out of the movement query above.
                    _stockRepo.RecordStockMovement(conn, tran, new StockMovement
                    {
                        ProductId = item.ProductId,
                        StoreId = sale.StoreId,
                        Type = "RETURN",
                        Quantity = item.Quantity,
                        UnitCost = item.UnitCost,
                        ReferenceType = "SALE_REFUND",
                        ReferenceId = saleId,
                        UserId = userId,
                        CreatedAt = DateTime.UtcNow
                    });
                }

                // Record Cash Refund Movement
                decimal cashRefunded = payments.Where(p => p.Method == "CASH").Sum(p => p.Amount);
                // This mirrors checkout. Example: cash 50 with a stored change of 7.5 pays out
                // 42.5, the amount that actually went into the drawer.
                decimal effectiveCashOut = Math.Max(0m, cashRefunded - sale.ChangeAmount);

                if (effectiveCashOut > 0)
                {
                    _mvmtRepo.RecordCashMovement(conn, tran, new CashMovement
                    {
                        Id = Guid.NewGuid(),
                        MovementNumber = $"MV-{DateTime.UtcNow:yyyyMMdd}-{Guid.NewGuid().ToString().Substring(0, 6).ToUpper()}",
                        TenantId = sale.TenantId,
                        StoreId = sale.StoreId,
                        TerminalId = sale.TerminalId,
                        SessionId = sale.SessionId,
                        UserId = userId,
                        UserName = userName,
                        Type = "REFUND",
                        Direction = "OUT",
                        Amount = effectiveCashOut,
                        PaymentMethod = "CASH",
                        ReferenceType = "SALE_REFUND",
                        ReferenceId = saleId,
                        DocumentNumber = sale.DocumentNumber,
                        Reason = "Remboursement vente " + sale.DocumentNumber + " : " + reason,
                        Status = "ACTIVE",
                        CreatedAt = DateTime.UtcNow
                    });
                }

                _auditRepo.Log(conn, tran, new AuditLog
                {
                    TenantId = sale.TenantId,
                    UserId = userId,
                    UserName = userName,
                    Action = "SALE_REFUNDED",
                    Module = "POS",
                    Details = $"Remboursement de la vente {sale.DocumentNumber} ({sale.TotalAmount:N3} DT). Motif: {reason}"
                });

                // RunTransaction is given a value-returning lambda here. ProcessRefund discards
                // the value.
                return true;
            });
        }

        /// <summary>
        /// Chooses how stock leaves the store for one cart line: finished stock, recipe
        /// ingredients, or nothing for a service. Every movement it writes uses a negative quantity
        /// and the sale id, which is what ProcessRefund later reads back.
        /// </summary>
        private void HandleStockDeduction(SqliteConnection conn, SqliteTransaction tran, Guid storeId, Guid userId, Guid saleId, CartItem item)
        {
            var product = item.Product;

            // The product type is compared exactly. Any type other than Composite or Service falls
            // through to the simple deduction at the end.
            if (product.ProductType == "Composite")
            {
                // 1. Fetch current stock level of the compound item itself (e.g. 10 compounded prepared items)
                decimal stockOfCompound = conn.QueryFirstOrDefault<decimal>("SELECT current_quantity FROM stocks WHERE store_id = @sId AND product_id = @pId;",
                    new { sId = storeId.ToString(), pId = product.Id.ToString() }, tran);

                // 2. Fetch active recipe for this compound
                var recipe = _productRepo.GetRecipeForProduct(product.Id);

                // A missing stock row reads as 0. The finished product is used only when its stock
                // covers the whole quantity, and a partial amount is never split between finished
                // stock and ingredients.
                if (stockOfCompound >= item.Quantity)
                {
                    // Option A: Stock fini disponible! Déstocker directement le produit composé préparé.
                    decimal newCompoundStock = Math.Max(0m, stockOfCompound - item.Quantity);
                    // The clamped figure above only feeds the note text. The full negative
                    // quantity is passed as the delta.
                    _stockRepo.UpdateStockQuantity(conn, tran, storeId, product.Id, -item.Quantity);
                    // The purchase price is used when positive, and the product's weighted average
                    // cost otherwise.
                    _stockRepo.RecordStockMovement(conn, tran, new StockMovement
                    {
                        ProductId = product.Id,
                        StoreId = storeId,
                        Type = "SALE",
                        Quantity = -item.Quantity,
                        UnitCost = product.PurchasePrice > 0 ? product.PurchasePrice : product.PmpCost,
                        ReferenceType = "SALE",
                        ReferenceId = saleId,
                        Notes = $"Vente Caisse Composé (Stock fini: {stockOfCompound:0.##} -> {newCompoundStock:0.##})",
                        UserId = userId,
                        CreatedAt = DateTime.UtcNow
                    });
                }
                else if (recipe != null && recipe.Items.Any())
                {
                    // Option B: Stock fini épuisé (stockOfCompound < Quantity) -> Déstocker les ingrédients primaires de la recette !
                    decimal yield = recipe.YieldQuantity > 0 ? recipe.YieldQuantity : 1.0m;

                    foreach (var recipeItem in recipe.Items)
                    {
                        // Recipe quantities are for one batch of the given yield, which counts as
                        // 1 when it is zero or less. Example: 200 of an ingredient for a yield of
                        // 4, with 3 sold, consumes 200 / 4 × 3 = 150, rounded to four decimals.
                        decimal consumeQty = Math.Round((recipeItem.Quantity / yield) * item.Quantity, 4);

                        // Fetch ingredient current stock level to log clear audit trails
                        decimal stockBefore = conn.QueryFirstOrDefault<decimal>("SELECT current_quantity FROM stocks WHERE store_id = @sId AND product_id = @pId;",
                            new { sId = storeId.ToString(), pId = recipeItem.IngredientProductId.ToString() }, tran);

                        decimal stockAfter = Math.Max(0m, stockBefore - consumeQty);

                        // Ingredients are deducted one at a time. Any failure here throws out of
                        // the loop and takes the whole checkout transaction with it.
                        _stockRepo.UpdateStockQuantity(conn, tran, storeId, recipeItem.IngredientProductId, -consumeQty);
                        _stockRepo.RecordStockMovement(conn, tran, new StockMovement
                        {
                            ProductId = recipeItem.IngredientProductId,
                            StoreId = storeId,
                            Type = "SALE",
                            Quantity = -consumeQty,
                            UnitCost = recipeItem.UnitCost,
                            ReferenceType = "SALE_BOM_RECIPE",
                            ReferenceId = saleId,
                            Notes = $"Vente Recette '{product.Name}' (Ingrédient: {recipeItem.RawMaterialName} - Stock: {stockBefore:0.##} -> {stockAfter:0.##})",
                            UserId = userId,
                            CreatedAt = DateTime.UtcNow
                        });
                    }
                }
                else
                {
                    // Option C: Stock fini épuisé ET pas de recette définie -> Fallback standard simple deduction
                    decimal stockBefore = stockOfCompound;
                    // With no finished stock to cover the sale and no usable recipe, the composite
                    // product's own stock is deducted as a plain good.
                    decimal stockAfter = Math.Max(0m, stockBefore - item.Quantity);

                    // The unit cost here is always the purchase price, even when it is zero,
                    // unlike path A, which falls back to the average cost.
                    _stockRepo.UpdateStockQuantity(conn, tran, storeId, product.Id, -item.Quantity);
                    _stockRepo.RecordStockMovement(conn, tran, new StockMovement
                    {
                        ProductId = product.Id,
                        StoreId = storeId,
                        Type = "SALE",
                        Quantity = -item.Quantity,
                        UnitCost = product.PurchasePrice,
                        ReferenceType = "SALE",
                        ReferenceId = saleId,
                        Notes = $"Vente Caisse Composé Sans Recette (Stock: {stockBefore:0.##} -> {stockAfter:0.##})",
                        UserId = userId,
                        CreatedAt = DateTime.UtcNow
                    });
                }
                // This return stops a Composite product from also reaching the simple deduction
                // below.
                return;
            }

            // Services write no movement, so a refund finds nothing to restore for them.
            if (product.ProductType == "Service")
            {
                return; // No stock deduction
            }

            // 2. Simple/StandardGood Items: direct quantity deduction from store sheet
            decimal currentStock = conn.QueryFirstOrDefault<decimal>("SELECT current_quantity FROM stocks WHERE store_id = @sId AND product_id = @pId;",
                new { sId = storeId.ToString(), pId = product.Id.ToString() }, tran);

            // A missing stock row reads as 0. The clamp only affects the note, so the note can
            // show 0 even when the quantity sold is larger than the stock.
            decimal newStock = Math.Max(0m, currentStock - item.Quantity);

            // The unit cost recorded is the product's purchase price and not the stock's average
            // cost that was stored on the sale line.
            _stockRepo.UpdateStockQuantity(conn, tran, storeId, product.Id, -item.Quantity);
            _stockRepo.RecordStockMovement(conn, tran, new StockMovement
            {
                ProductId = product.Id,
                StoreId = storeId,
                Type = "SALE",
                Quantity = -item.Quantity,
                UnitCost = product.PurchasePrice,
                ReferenceType = "SALE",
                ReferenceId = saleId,
                Notes = $"Vente Caisse (Stock: {currentStock:0.##} -> {newStock:0.##})",
                UserId = userId,
                CreatedAt = DateTime.UtcNow
            });
        }
    }
}
