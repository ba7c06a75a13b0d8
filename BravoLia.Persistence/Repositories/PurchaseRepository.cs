/*
 * Reads and writes the purchasing side of a store in a SQLite database through Dapper. It covers
 * purchase invoices, purchase orders, goods receipts, supplier returns, supplier payments and the
 * supplier ledger. Each read takes a new connection from the shared context, filters by store or
 * id, and maps rows onto the model types; list queries return the newest first. Each save opens a
 * connection and runs all its inserts and updates inside one transaction, then either commits or
 * rolls back and rethrows. Saves that move goods keep the stocks table and the stock_movements log
 * in step. Saves that change what is owed adjust suppliers.balance_due before writing a
 * supplier_account_entries row whose balance_after reads that updated balance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Dapper;
using BravoLia.Core.Models;
using BravoLia.Persistence;
using BravoLia.Persistence.Repositories;

namespace BravoLia.Persistence.Repositories;

/// <summary>
/// Guids are stored as text through ToString(), and timestamps as round-trip ISO 8601 strings ("o"
/// format). Every query therefore passes ids as strings, not Guid values.
/// </summary>
public class PurchaseRepository
{
    /// <summary>
    /// The context is the only state the class holds. Every method asks it for a fresh connection,
    /// so no connection or transaction is shared between calls.
    /// </summary>
    private readonly SqliteDatabaseContext _context;

    public PurchaseRepository(SqliteDatabaseContext context)
    {
        _context = context;
    }

    public IEnumerable<PurchaseInvoice> GetPurchaseInvoices(Guid storeId, string? status = null, string? query = null)
    {
        using var conn = _context.CreateConnection();
        var sql = @"
                SELECT * FROM purchase_invoices 
                WHERE store_id = @storeId 
                  AND (@status IS NULL OR status = @status)
                  AND (@query IS NULL OR document_number LIKE '%' || @query || '%' OR supplier_name LIKE '%' || @query || '%')
                ORDER BY created_at DESC;";

        // Dapper's default Query is buffered, so all rows are read into memory before the using
        // declaration disposes the connection at method exit.
        return conn.Query<PurchaseInvoice>(sql, new { storeId = storeId.ToString(), status, query });
    }

    /// <summary>
    /// Returns null when no invoice has this id. Otherwise it returns the header with its line
    /// items loaded by a second query on the same connection.
    /// </summary>
    public PurchaseInvoice? GetPurchaseInvoiceDetail(Guid id)
    {
        using var conn = _context.CreateConnection();
        var invoice = conn.QueryFirstOrDefault<PurchaseInvoice>(
            "SELECT * FROM purchase_invoices WHERE id = @id;", new { id = id.ToString() });

        if (invoice != null)
        {
            // Items is set only when a header was found, so the item query never runs for a
            // missing id.
            invoice.Items = conn.Query<PurchaseInvoiceItem>(
                "SELECT * FROM purchase_invoice_items WHERE purchase_invoice_id = @id;", new { id = id.ToString() }).ToList();
        }

        return invoice;
    }

    /// <summary>
    /// Writes a new invoice and applies its side effects: item rows, weighted average cost, product
    /// price, stock, movement log, supplier balance, ledger entries and an optional cash payment.
    /// If a row with invoice.Id already exists, the whole block is skipped and the empty
    /// transaction is simply committed.
    /// </summary>
    public void SavePurchaseInvoice(PurchaseInvoice invoice)
    {
        using var conn = _context.CreateConnection();
        // The connection must be open before BeginTransaction can be called. Every command below
        // passes the transaction so that they all commit or roll back together.
        conn.Open();
        using var transaction = conn.BeginTransaction();

        try
        {
            // A single UTC timestamp is shared by every row written in this save, so the header,
            // items, movements and ledger entries carry the same created_at.
            var now = DateTime.UtcNow.ToString("o");

            // If new invoice, assign document number sequence if empty
            if (conn.ExecuteScalar<int>("SELECT COUNT(*) FROM purchase_invoices WHERE id = @id;", new { id = invoice.Id.ToString() }, transaction) == 0)
            {
                // Numbering applies only to new invoices that arrive without a document number; a
                // number supplied by the caller is kept as is.
                if (string.IsNullOrEmpty(invoice.DocumentNumber))
                {
                    // The count is taken inside the transaction and covers every invoice of this
                    // store, in any year, plus one. With 41 existing invoices, the new number ends
                    // in 000042.
                    var countInStore = conn.ExecuteScalar<int>("SELECT COUNT(*) FROM purchase_invoices WHERE store_id = @storeId;", new { storeId = invoice.StoreId.ToString() }, transaction) + 1;
                    // The year comes from local time, while row timestamps use UTC. D6 pads the
                    // sequence to six digits, so sequence 42 gives FA-<year>-000042; values above
                    // 999999 print with more digits.
                    invoice.DocumentNumber = $"FA-{DateTime.Now.Year}-{countInStore:D6}";
                }

                // Header amounts are stored exactly as the caller set them and are not recomputed
                // from the items. DueDate is formatted as round-trip text like the other dates.
                conn.Execute(
                    @"
                        INSERT INTO purchase_invoices (id, tenant_id, store_id, document_number, supplier_id, supplier_name, supplier_tax_number, sub_total, discount_total, tax_total, stamp_tax, total_amount, paid_amount, status, due_date, notes, user_id, created_at)
                        VALUES (@Id, @TenantId, @StoreId, @DocumentNumber, @SupplierId, @SupplierName, @SupplierTaxNumber, @SubTotal, @DiscountTotal, @TaxTotal, @StampTax, @TotalAmount, @PaidAmount, @Status, @DueDate, @Notes, @UserId, @CreatedAt);",
                    new
                    {
                        Id = invoice.Id.ToString(),
                        TenantId = invoice.TenantId.ToString(),
                        StoreId = invoice.StoreId.ToString(),
                        invoice.DocumentNumber,
                        SupplierId = invoice.SupplierId.ToString(),
                        invoice.SupplierName,
                        invoice.SupplierTaxNumber,
                        invoice.SubTotal,
                        invoice.DiscountTotal,
                        invoice.TaxTotal,
                        invoice.StampTax,
                        invoice.TotalAmount,
                        invoice.PaidAmount,
                        invoice.Status,
                        DueDate = invoice.DueDate.ToString("o"),
                        invoice.Notes,
                        UserId = invoice.UserId.ToString(),
                        CreatedAt = now
                    },
                    transaction
                );

                // Items and PMP update
                foreach (var item in invoice.Items)
                {
                    // Writes the parent id back onto the in-memory item, so the caller's object
                    // reflects the saved link.
                    item.PurchaseInvoiceId = invoice.Id;

                    // An empty item id is replaced by a fresh Guid only in the inserted row;
                    // item.Id itself stays Guid.Empty in memory.
                    conn.Execute(
                        @"
                            INSERT INTO purchase_invoice_items (id, purchase_invoice_id, product_id, product_name, quantity, unit_price, tax_rate, tax_amount, total_line)
                            VALUES (@Id, @PurchaseInvoiceId, @ProductId, @ProductName, @Quantity, @UnitPrice, @TaxRate, @TaxAmount, @TotalLine);",
                        new
                        {
                            Id = (item.Id == Guid.Empty ? Guid.NewGuid() : item.Id).ToString(),
                            PurchaseInvoiceId = item.PurchaseInvoiceId.ToString(),
                            ProductId = item.ProductId.ToString(),
                            item.ProductName,
                            item.Quantity,
                            item.UnitPrice,
                            item.TaxRate,
                            item.TaxAmount,
                            item.TotalLine
                        },
                        transaction
                    );

                    // Compute PMP (Prix Moyen Pondéré Reel)
                    var stockInfo = conn.QueryFirstOrDefault<(decimal CurrentQty, decimal Pmp)>(
                        "SELECT current_quantity AS CurrentQty, pmp_cost AS Pmp FROM stocks WHERE store_id = @storeId AND product_id = @prodId;",
                        new { storeId = invoice.StoreId.ToString(), prodId = item.ProductId.ToString() },
                        transaction
                    );

                    // When the store has no stock row for this product, QueryFirstOrDefault
                    // returns the default tuple (0, 0), so the previous quantity counts as zero.
                    decimal oldQty = stockInfo.CurrentQty;
                    // A zero or negative stored average falls back to this line's unit price. The
                    // old stock is then valued at the new price instead of at zero.
                    decimal oldPmp = stockInfo.Pmp > 0 ? stockInfo.Pmp : item.UnitPrice;

                    // Quantities and costs are decimal throughout, so the weighted average below
                    // avoids binary rounding until the explicit Math.Round.
                    decimal entryQty = item.Quantity;
                    // The later UPDATE overwrites products.purchase_price with this latest unit
                    // price. By contrast, stocks.pmp_cost receives the weighted average rounded to
                    // three decimals.
                    decimal entryCost = item.UnitPrice;

                    // Example: 10 units on hand at an average of 5.00, plus 20 received at 8.00,
                    // gives 30 units.
                    decimal newTotalQty = oldQty + entryQty;
                    // Continuing the example, (10×5 + 20×8) / 30 = 210 / 30 = 7.000. If the total
                    // is zero or negative (say −20 on hand plus 20 received), division is skipped
                    // and the entry cost becomes the average. The stocks upsert relies on a unique
                    // key over (store_id, product_id). A new row starts with min 5 and max 1000
                    // and this average; an existing row adds the quantity and replaces pmp_cost.
                    decimal calculatedPmp = newTotalQty > 0 ? ((oldQty * oldPmp) + (entryQty * entryCost)) / newTotalQty : entryCost;

                    // Update product purchase price
                    conn.Execute(
                        @"
                            UPDATE products 
                            SET purchase_price = @newPrice,
                                updated_at = @now
                            WHERE id = @id;",
                        new { newPrice = item.UnitPrice, now, id = item.ProductId.ToString() },
                        transaction
                    );

                    // Stock Update & LOG
                    conn.Execute(
                        @"
                            INSERT INTO stocks (id, store_id, product_id, current_quantity, min_quantity, max_quantity, pmp_cost, updated_at)
                            VALUES (@StockId, @StoreId, @ProductId, @Qty, 5.0, 1000.0, @NewPmp, @Now)
                            ON CONFLICT(store_id, product_id) DO UPDATE SET
                                current_quantity = current_quantity + @Qty,
                                pmp_cost = @NewPmp,
                                updated_at = @Now;",
                        new
                        {
                            StockId = Guid.NewGuid().ToString(),
                            StoreId = invoice.StoreId.ToString(),
                            ProductId = item.ProductId.ToString(),
                            Qty = item.Quantity,
                            NewPmp = Math.Round(calculatedPmp, 3),
                            Now = now
                        },
                        transaction
                    );

                    // Logs one movement per line, typed PURCHASE_RECEIPT and referencing the
                    // invoice id as FACTURE_ACHAT, with no warehouse. The note embeds the document
                    // number, which was assigned above before any item was written.
                    conn.Execute(
                        @"
                            INSERT INTO stock_movements (id, product_id, store_id, warehouse_id, type, quantity, unit_cost, reference_type, reference_id, notes, user_id, created_at)
                            VALUES (@MvmtId, @ProductId, @StoreId, NULL, 'PURCHASE_RECEIPT', @Qty, @UnitCost, 'FACTURE_ACHAT', @RefId, @Notes, @UserId, @Now);",
                        new
                        {
                            MvmtId = Guid.NewGuid().ToString(),
                            ProductId = item.ProductId.ToString(),
                            StoreId = invoice.StoreId.ToString(),
                            Qty = item.Quantity,
                            UnitCost = item.UnitPrice,
                            RefId = invoice.Id.ToString(),
                            Notes = "Entrée Achat Facture " + invoice.DocumentNumber,
                            UserId = invoice.UserId.ToString(),
                            Now = now
                        },
                        transaction
                    );
                }

                // Only the unpaid part raises the debt: total 1000 with 300 paid adds 700. A paid
                // amount larger than the total makes this negative and lowers the balance.
                var unpaid = invoice.TotalAmount - invoice.PaidAmount;
                // If no supplier row matches the id, the UPDATE changes nothing and raises no
                // error, so the save still proceeds.
                conn.Execute(
                    "UPDATE suppliers SET balance_due = balance_due + @unpaid WHERE id = @suppId;",
                    new { unpaid, suppId = invoice.SupplierId.ToString() },
                    transaction
                );

                // The ledger line credits the full invoice total. Its balance_after subquery runs
                // inside the same transaction, so it sees the balance already raised by the unpaid
                // amount.
                conn.Execute(
                    @"
                        INSERT INTO supplier_account_entries (id, tenant_id, supplier_id, document_type, document_number, reference_id, debit_amount, credit_amount, balance_after, notes, created_at)
                        VALUES (@Id, @TenantId, @SupplierId, 'FACTURE_ACHAT', @DocumentNumber, @RefId, 0.0, @Credit, 
                                (SELECT balance_due FROM suppliers WHERE id = @SupplierId), @Notes, @CreatedAt);",
                    new
                    {
                        Id = Guid.NewGuid().ToString(),
                        TenantId = invoice.TenantId.ToString(),
                        SupplierId = invoice.SupplierId.ToString(),
                        DocumentNumber = invoice.DocumentNumber,
                        RefId = invoice.Id.ToString(),
                        Credit = invoice.TotalAmount,
                        Notes = "Facture d'achat " + invoice.DocumentNumber,
                        CreatedAt = now
                    },
                    transaction
                );

                // An up-front payment is recorded only when something was paid at entry; a zero or
                // negative PaidAmount writes neither the payment ledger line nor the payment row.
                if (invoice.PaidAmount > 0)
                {
                    // This debit line reads balance_after with the same subquery. No balance
                    // update runs between the two inserts, so both lines show the same balance.
                    conn.Execute(
                        @"
                            INSERT INTO supplier_account_entries (id, tenant_id, supplier_id, document_type, document_number, reference_id, debit_amount, credit_amount, balance_after, notes, created_at)
                            VALUES (@Id, @TenantId, @SupplierId, 'PAIEMENT', @DocumentNumber, @RefId, @Debit, 0.0, 
                                    (SELECT balance_due FROM suppliers WHERE id = @SupplierId), 'Règlement à la saisie', @CreatedAt);",
                        new
                        {
                            Id = Guid.NewGuid().ToString(),
                            TenantId = invoice.TenantId.ToString(),
                            SupplierId = invoice.SupplierId.ToString(),
                            DocumentNumber = invoice.DocumentNumber,
                            RefId = invoice.Id.ToString(),
                            Debit = invoice.PaidAmount,
                            CreatedAt = now
                        },
                        transaction
                    );

                    // Records the up-front amount as a CASH payment linked to the invoice. The
                    // invoice's paid_amount was already stored from the header, so this insert
                    // does not add to it again.
                    conn.Execute(
                        @"
                            INSERT INTO supplier_payments (id, tenant_id, store_id, supplier_id, purchase_invoice_id, method, amount, reference, payment_date, user_id, created_at)
                            VALUES (@Id, @TenantId, @StoreId, @SupplierId, @InvoiceId, 'CASH', @Amount, 'Comptant à la facturation', @PaymentDate, @UserId, @CreatedAt);",
                        new
                        {
                            Id = Guid.NewGuid().ToString(),
                            TenantId = invoice.TenantId.ToString(),
                            StoreId = invoice.StoreId.ToString(),
                            SupplierId = invoice.SupplierId.ToString(),
                            InvoiceId = invoice.Id.ToString(),
                            Amount = invoice.PaidAmount,
                            PaymentDate = now,
                            UserId = invoice.UserId.ToString(),
                            CreatedAt = now
                        },
                        transaction
                    );
                }
            }

            // Reached both after a full insert and when the invoice already existed, in which case
            // nothing was written.
            transaction.Commit();
        }
        catch
        {
            // Rolling back discards every row written so far in this save, including stock, price
            // and balance changes made for earlier items.
            transaction.Rollback();
            // A bare throw rethrows the original exception with its stack trace after the
            // rollback.
            throw;
        }
    }

    /// <summary>
    /// Same optional status and text filters as the invoice list, applied to purchase orders.
    /// </summary>
    public IEnumerable<PurchaseOrder> GetPurchaseOrders(Guid storeId, string? status = null, string? query = null)
    {
        using var conn = _context.CreateConnection();
        var sql = @"
                SELECT * FROM purchase_orders 
                WHERE store_id = @storeId 
                  AND (@status IS NULL OR status = @status)
                  AND (@query IS NULL OR document_number LIKE '%' || @query || '%' OR supplier_name LIKE '%' || @query || '%')
                ORDER BY created_at DESC;";

        return conn.Query<PurchaseOrder>(sql, new { storeId = storeId.ToString(), status, query });
    }

    /// <summary>
    /// Returns null for an unknown id; otherwise returns the order with its items loaded on the
    /// same connection.
    /// </summary>
    public PurchaseOrder? GetPurchaseOrderDetail(Guid id)
    {
        using var conn = _context.CreateConnection();
        var order = conn.QueryFirstOrDefault<PurchaseOrder>(
            "SELECT * FROM purchase_orders WHERE id = @id;", new { id = id.ToString() });

        if (order != null)
        {
            // Items are attached only when a header exists.
            order.Items = conn.Query<PurchaseOrderItem>(
                "SELECT * FROM purchase_order_items WHERE purchase_order_id = @id;", new { id = id.ToString() }).ToList();
        }

        return order;
    }

    /// <summary>
    /// Inserts the order header and its lines in one transaction. Unlike the invoice save, it has
    /// no existence check and touches neither stock nor supplier balances.
    /// </summary>
    public void SavePurchaseOrder(PurchaseOrder order)
    {
        using var conn = _context.CreateConnection();
        // The connection is opened explicitly because BeginTransaction requires an open
        // connection.
        conn.Open();
        using var transaction = conn.BeginTransaction();

        try
        {
            // One UTC timestamp is shared by the header row.
            var now = DateTime.UtcNow.ToString("o");

            // A number supplied by the caller is kept; only an empty or null number is generated
            // here.
            if (string.IsNullOrEmpty(order.DocumentNumber))
            {
                // Counts every order of the store inside the transaction and adds one, so 9
                // existing orders give sequence 10.
                var countInStore = conn.ExecuteScalar<int>("SELECT COUNT(*) FROM purchase_orders WHERE store_id = @storeId;", new { storeId = order.StoreId.ToString() }, transaction) + 1;
                // Same pattern as invoices with the BC prefix: local year, six-digit zero-padded
                // sequence.
                order.DocumentNumber = $"BC-{DateTime.Now.Year}-{countInStore:D6}";
            }

            // A null ExpectedDelivery stays null through ?. and is stored as NULL.
            conn.Execute(
                @"
                    INSERT INTO purchase_orders (id, tenant_id, store_id, document_number, supplier_id, supplier_name, sub_total, tax_total, total_amount, status, expected_delivery, notes, user_id, created_at)
                    VALUES (@Id, @TenantId, @StoreId, @DocumentNumber, @SupplierId, @SupplierName, @SubTotal, @TaxTotal, @TotalAmount, @Status, @ExpectedDelivery, @Notes, @UserId, @CreatedAt);",
                new
                {
                    Id = order.Id.ToString(),
                    TenantId = order.TenantId.ToString(),
                    StoreId = order.StoreId.ToString(),
                    order.DocumentNumber,
                    SupplierId = order.SupplierId.ToString(),
                    order.SupplierName,
                    order.SubTotal,
                    order.TaxTotal,
                    order.TotalAmount,
                    order.Status,
                    ExpectedDelivery = order.ExpectedDelivery?.ToString("o"),
                    order.Notes,
                    UserId = order.UserId.ToString(),
                    CreatedAt = now
                },
                transaction
            );

            // Order lines only record what was ordered; no stock, movement or cost is written for
            // them.
            foreach (var item in order.Items)
            {
                // Copies the order id onto each in-memory line before it is inserted.
                item.PurchaseOrderId = order.Id;
                // An empty line id gets a new Guid in the row only; the in-memory line keeps
                // Guid.Empty.
                conn.Execute(
                    @"
                        INSERT INTO purchase_order_items (id, purchase_order_id, product_id, product_name, quantity, unit_price, tax_rate, total_line)
                        VALUES (@Id, @PurchaseOrderId, @ProductId, @ProductName, @Quantity, @UnitPrice, @TaxRate, @TotalLine);",
                    new
                    {
                        Id = (item.Id == Guid.Empty ? Guid.NewGuid() : item.Id).ToString(),
                        PurchaseOrderId = item.PurchaseOrderId.ToString(),
                        ProductId = item.ProductId.ToString(),
                        item.ProductName,
                        item.Quantity,
                        item.UnitPrice,
                        item.TaxRate,
                        item.TotalLine
                    },
                    transaction
                );
            }

            // Commits the header and all lines together.
            transaction.Commit();
        }
        catch
        {
            // Rolls back the header and any lines already inserted before the exception is
            // rethrown.
            transaction.Rollback();
            throw;
        }
    }

    /// <summary>
    /// Receipts have no status filter; only the optional text search on document number or supplier
    /// name applies.
    /// </summary>
    public IEnumerable<PurchaseReceipt> GetPurchaseReceipts(Guid storeId, string? query = null)
    {
        using var conn = _context.CreateConnection();
        var sql = @"
                SELECT * FROM purchase_receipts 
                WHERE store_id = @storeId 
                  AND (@query IS NULL OR document_number LIKE '%' || @query || '%' OR supplier_name LIKE '%' || @query || '%')
                ORDER BY created_at DESC;";

        // Returns buffered rows; item lines are not loaded by this method.
        return conn.Query<PurchaseReceipt>(sql, new { storeId = storeId.ToString(), query });
    }

    /// <summary>
    /// Saves a goods receipt, its lines, the matching stock increase and a movement log per line.
    /// It changes no supplier balance and no ledger.
    /// </summary>
    public void SavePurchaseReceipt(PurchaseReceipt receipt)
    {
        using var conn = _context.CreateConnection();
        conn.Open();
        // All writes below share this transaction.
        using var transaction = conn.BeginTransaction();

        try
        {
            // One UTC timestamp is shared by all rows of this save.
            var now = DateTime.UtcNow.ToString("o");

            // Only an empty or null document number is replaced.
            if (string.IsNullOrEmpty(receipt.DocumentNumber))
            {
                // Counts the store's receipts plus one, inside the transaction.
                var countInStore = conn.ExecuteScalar<int>("SELECT COUNT(*) FROM purchase_receipts WHERE store_id = @storeId;", new { storeId = receipt.StoreId.ToString() }, transaction) + 1;
                // BR prefix, local year and a six-digit padded sequence, for example
                // BR-<year>-000003 for the third receipt.
                receipt.DocumentNumber = $"BR-{DateTime.Now.Year}-{countInStore:D6}";
            }

            // PurchaseOrderId is optional; a null link is stored as NULL through ?.ToString().
            conn.Execute(
                @"
                    INSERT INTO purchase_receipts (id, tenant_id, store_id, purchase_order_id, document_number, supplier_id, supplier_name, sub_total, tax_total, total_amount, status, notes, user_id, created_at)
                    VALUES (@Id, @TenantId, @StoreId, @PurchaseOrderId, @DocumentNumber, @SupplierId, @SupplierName, @SubTotal, @TaxTotal, @TotalAmount, @Status, @Notes, @UserId, @CreatedAt);",
                new
                {
                    Id = receipt.Id.ToString(),
                    TenantId = receipt.TenantId.ToString(),
                    StoreId = receipt.StoreId.ToString(),
                    PurchaseOrderId = receipt.PurchaseOrderId?.ToString(),
                    DocumentNumber = receipt.DocumentNumber,
                    SupplierId = receipt.SupplierId.ToString(),
                    SupplierName = receipt.SupplierName,
                    SubTotal = receipt.SubTotal,
                    TaxTotal = receipt.TaxTotal,
                    TotalAmount = receipt.TotalAmount,
                    Status = receipt.Status,
                    Notes = receipt.Notes,
                    UserId = receipt.UserId.ToString(),
                    CreatedAt = now
                },
                transaction
            );

            // Each line produces three writes in this order: the line row, the stock upsert and
            // the movement log.
            foreach (var item in receipt.Items)
            {
                // Copies the receipt id onto the in-memory line before it is inserted.
                item.PurchaseReceiptId = receipt.Id;
                // After this insert, the stocks upsert only seeds pmp_cost with the unit price
                // when it creates a new row. For an existing row it adds the quantity and keeps
                // the stored average unchanged. The movement that follows is typed
                // PURCHASE_RECEIPT with reference BON_RECEPTION.
                conn.Execute(
                    @"
                        INSERT INTO purchase_receipt_items (id, purchase_receipt_id, product_id, product_name, quantity, unit_price, tax_rate, total_line)
                        VALUES (@Id, @PurchaseReceiptId, @ProductId, @ProductName, @Quantity, @UnitPrice, @TaxRate, @TotalLine);",
                    new
                    {
                        Id = (item.Id == Guid.Empty ? Guid.NewGuid() : item.Id).ToString(),
                        PurchaseReceiptId = item.PurchaseReceiptId.ToString(),
                        ProductId = item.ProductId.ToString(),
                        item.ProductName,
                        item.Quantity,
                        item.UnitPrice,
                        item.TaxRate,
                        item.TotalLine
                    },
                    transaction
                );

                // Stock Update & LOG
                conn.Execute(
                    @"
                        INSERT INTO stocks (id, store_id, product_id, current_quantity, min_quantity, max_quantity, pmp_cost, updated_at)
                        VALUES (@StockId, @StoreId, @ProductId, @Qty, 5.0, 1000.0, @UnitCost, @Now)
                        ON CONFLICT(store_id, product_id) DO UPDATE SET
                            current_quantity = current_quantity + @Qty,
                            updated_at = @Now;",
                    new
                    {
                        StockId = Guid.NewGuid().ToString(),
                        StoreId = receipt.StoreId.ToString(),
                        ProductId = item.ProductId.ToString(),
                        Qty = item.Quantity,
                        UnitCost = item.UnitPrice,
                        Now = now
                    },
                    transaction
                );

                conn.Execute(
                    @"
                        INSERT INTO stock_movements (id, product_id, store_id, warehouse_id, type, quantity, unit_cost, reference_type, reference_id, notes, user_id, created_at)
                        VALUES (@MvmtId, @ProductId, @StoreId, NULL, 'PURCHASE_RECEIPT', @Qty, @UnitCost, 'BON_RECEPTION', @RefId, @Notes, @UserId, @Now);",
                    new
                    {
                        MvmtId = Guid.NewGuid().ToString(),
                        ProductId = item.ProductId.ToString(),
                        StoreId = receipt.StoreId.ToString(),
                        Qty = item.Quantity,
                        UnitCost = item.UnitPrice,
                        RefId = receipt.Id.ToString(),
                        Notes = "Réception Stock Bon " + receipt.DocumentNumber,
                        UserId = receipt.UserId.ToString(),
                        Now = now
                    },
                    transaction
                );
            }

            // Commits the receipt, lines, stock changes and movements as one unit.
            transaction.Commit();
        }
        catch
        {
            // Undoes every stock increase already applied for earlier lines before the exception
            // is rethrown.
            transaction.Rollback();
            throw;
        }
    }

    /// <summary>
    /// Lists the store's supplier returns, optionally filtered by a substring of document number or
    /// supplier name, newest first.
    /// </summary>
    public IEnumerable<SupplierReturn> GetSupplierReturns(Guid storeId, string? query = null)
    {
        using var conn = _context.CreateConnection();
        var sql = @"
                SELECT * FROM supplier_returns 
                WHERE store_id = @storeId 
                  AND (@query IS NULL OR document_number LIKE '%' || @query || '%' OR supplier_name LIKE '%' || @query || '%')
                ORDER BY created_at DESC;";

        // Returns the header rows only; no return items are loaded here.
        return conn.Query<SupplierReturn>(sql, new { storeId = storeId.ToString(), query });
    }

    /// <summary>
    /// Saves a return to a supplier: lines, stock decrease, movement log, a drop in the supplier's
    /// balance by TotalRefunded, and a ledger debit line.
    /// </summary>
    public void SaveSupplierReturn(SupplierReturn ret)
    {
        using var conn = _context.CreateConnection();
        conn.Open();
        // All writes below share this transaction.
        using var transaction = conn.BeginTransaction();

        try
        {
            // One UTC timestamp is shared by every row of this save.
            var now = DateTime.UtcNow.ToString("o");

            // Only an empty or null document number is generated.
            if (string.IsNullOrEmpty(ret.DocumentNumber))
            {
                // Counts the store's returns plus one, inside the transaction.
                var countInStore = conn.ExecuteScalar<int>("SELECT COUNT(*) FROM supplier_returns WHERE store_id = @storeId;", new { storeId = ret.StoreId.ToString() }, transaction) + 1;
                // RF prefix, local year and a six-digit padded sequence.
                ret.DocumentNumber = $"RF-{DateTime.Now.Year}-{countInStore:D6}";
            }

            // TotalRefunded is stored as given and is not summed from the lines. The balance
            // reduction and the ledger debit below use this same figure.
            conn.Execute(
                @"
                    INSERT INTO supplier_returns (id, tenant_id, store_id, purchase_invoice_id, document_number, supplier_id, supplier_name, user_id, reason, total_refunded, action_taken, created_at)
                    VALUES (@Id, @TenantId, @StoreId, @PurchaseInvoiceId, @DocumentNumber, @SupplierId, @SupplierName, @UserId, @Reason, @TotalRefunded, @ActionTaken, @CreatedAt);",
                new
                {
                    Id = ret.Id.ToString(),
                    TenantId = ret.TenantId.ToString(),
                    StoreId = ret.StoreId.ToString(),
                    PurchaseInvoiceId = ret.PurchaseInvoiceId?.ToString(),
                    DocumentNumber = ret.DocumentNumber,
                    SupplierId = ret.SupplierId.ToString(),
                    SupplierName = ret.SupplierName,
                    UserId = ret.UserId.ToString(),
                    Reason = ret.Reason,
                    TotalRefunded = ret.TotalRefunded,
                    ActionTaken = ret.ActionTaken,
                    CreatedAt = now
                },
                transaction
            );

            // Each line writes the line row, a stock decrease and a movement log entry.
            foreach (var item in ret.Items)
            {
                // Copies the return id onto the in-memory line before it is inserted.
                item.SupplierReturnId = ret.Id;
                // The stock upsert that follows creates a missing stock row at quantity 0 without
                // subtracting. An existing row is reduced with no lower bound, so returning 5 with
                // 3 on hand leaves −2. The stored average is not changed in either case.
                conn.Execute(
                    @"
                        INSERT INTO supplier_return_items (id, supplier_return_id, product_id, product_name, quantity, unit_price, total_line)
                        VALUES (@Id, @SupplierReturnId, @ProductId, @ProductName, @Quantity, @UnitPrice, @TotalLine);",
                    new
                    {
                        Id = (item.Id == Guid.Empty ? Guid.NewGuid() : item.Id).ToString(),
                        SupplierReturnId = item.SupplierReturnId.ToString(),
                        ProductId = item.ProductId.ToString(),
                        item.ProductName,
                        item.Quantity,
                        item.UnitPrice,
                        item.TotalLine
                    },
                    transaction
                );

                // Stock Update & LOG (Decrease stock)
                conn.Execute(
                    @"
                        INSERT INTO stocks (id, store_id, product_id, current_quantity, min_quantity, max_quantity, pmp_cost, updated_at)
                        VALUES (@StockId, @StoreId, @ProductId, 0.0, 5.0, 1000.0, @UnitCost, @Now)
                        ON CONFLICT(store_id, product_id) DO UPDATE SET
                            current_quantity = current_quantity - @Qty,
                            updated_at = @Now;",
                    new
                    {
                        StockId = Guid.NewGuid().ToString(),
                        StoreId = ret.StoreId.ToString(),
                        ProductId = item.ProductId.ToString(),
                        Qty = item.Quantity,
                        UnitCost = item.UnitPrice,
                        Now = now
                    },
                    transaction
                );

                conn.Execute(
                    @"
                        INSERT INTO stock_movements (id, product_id, store_id, warehouse_id, type, quantity, unit_cost, reference_type, reference_id, notes, user_id, created_at)
                        VALUES (@MvmtId, @ProductId, @StoreId, NULL, 'SUPPLIER_RETURN', @Qty, @UnitCost, 'RETOUR_FOURNISSEUR', @RefId, @Notes, @UserId, @Now);",
                    new
                    {
                        MvmtId = Guid.NewGuid().ToString(),
                        ProductId = item.ProductId.ToString(),
                        StoreId = ret.StoreId.ToString(),
                        Qty = item.Quantity,
                        UnitCost = item.UnitPrice,
                        RefId = ret.Id.ToString(),
                        Notes = "Retour Fournisseur Bon " + ret.DocumentNumber + " : " + ret.Reason,
                        UserId = ret.UserId.ToString(),
                        Now = now
                    },
                    transaction
                );
            }

            // Decrease supplier debt balance due
            conn.Execute(
                "UPDATE suppliers SET balance_due = balance_due - @total WHERE id = @id;",
                new { total = ret.TotalRefunded, id = ret.SupplierId.ToString() },
                transaction
            );

            conn.Execute(
                @"
                    INSERT INTO supplier_account_entries (id, tenant_id, supplier_id, document_type, document_number, reference_id, debit_amount, credit_amount, balance_after, notes, created_at)
                    VALUES (@Id, @TenantId, @SupplierId, 'AVOIR_FOURNISSEUR', @DocumentNumber, @RefId, @Debit, 0.0, 
                            (SELECT balance_due FROM suppliers WHERE id = @SupplierId), @Notes, @CreatedAt);",
                new
                {
                    Id = Guid.NewGuid().ToString(),
                    TenantId = ret.TenantId.ToString(),
                    SupplierId = ret.SupplierId.ToString(),
                    DocumentNumber = ret.DocumentNumber,
                    RefId = ret.Id.ToString(),
                    Debit = ret.TotalRefunded,
                    Notes = "Retour fournisseur " + ret.DocumentNumber + " : " + ret.Reason,
                    CreatedAt = now
                },
                transaction
            );

            // The supplier update and the ledger line are written only after all lines, so
            // balance_after reflects the full TotalRefunded.
            transaction.Commit();
        }
        catch
        {
            // Rolling back restores the stock levels changed for any lines already processed.
            transaction.Rollback();
            // Rethrows the original exception after the rollback.
            throw;
        }
    }

    /// <summary>
    /// supplierId is optional: null lists all payments of the store. Results are sorted by
    /// payment_date rather than created_at.
    /// </summary>
    public IEnumerable<SupplierPayment> GetSupplierPayments(Guid storeId, Guid? supplierId = null)
    {
        using var conn = _context.CreateConnection();
        var sql = @"
                SELECT * FROM supplier_payments 
                WHERE store_id = @storeId 
                  AND (@supplierId IS NULL OR supplier_id = @supplierId)
                ORDER BY payment_date DESC;";

        // A nullable Guid becomes null through ?.ToString(), which switches off the supplier
        // filter in the SQL.
        return conn.Query<SupplierPayment>(sql, new { storeId = storeId.ToString(), supplierId = supplierId?.ToString() });
    }

    /// <summary>
    /// Records a payment, lowers the supplier's balance by its amount, writes a ledger debit line,
    /// and when the payment is tied to an invoice, raises that invoice's paid amount and status.
    /// </summary>
    public void SaveSupplierPayment(SupplierPayment p)
    {
        using var conn = _context.CreateConnection();
        conn.Open();
        // All four writes share this transaction.
        using var transaction = conn.BeginTransaction();

        try
        {
            // Row timestamps use UTC. The ledger document number below is built from local time to
            // the second, so two payments saved within the same second get the same REG number.
            var now = DateTime.UtcNow.ToString("o");

            // Unlike the other saves, the payment id is always taken from the caller and is never
            // generated.
            conn.Execute(
                @"
                    INSERT INTO supplier_payments (id, tenant_id, store_id, supplier_id, purchase_invoice_id, method, amount, reference, payment_date, user_id, created_at)
                    VALUES (@Id, @TenantId, @StoreId, @SupplierId, @PurchaseInvoiceId, @Method, @Amount, @Reference, @PaymentDate, @UserId, @CreatedAt);",
                new
                {
                    Id = p.Id.ToString(),
                    TenantId = p.TenantId.ToString(),
                    StoreId = p.StoreId.ToString(),
                    SupplierId = p.SupplierId.ToString(),
                    PurchaseInvoiceId = p.PurchaseInvoiceId?.ToString(),
                    p.Method,
                    p.Amount,
                    p.Reference,
                    PaymentDate = p.PaymentDate.ToString("o"),
                    UserId = p.UserId.ToString(),
                    CreatedAt = now
                },
                transaction
            );

            // decrease balance_due in suppliers
            conn.Execute(
                "UPDATE suppliers SET balance_due = balance_due - @amount WHERE id = @id;",
                new { amount = p.Amount, id = p.SupplierId.ToString() },
                transaction
            );

            // LOG SupplierAccountEntry as Supplier Payment Debit (Decreases debt)
            conn.Execute(
                @"
                    INSERT INTO supplier_account_entries (id, tenant_id, supplier_id, document_type, document_number, reference_id, debit_amount, credit_amount, balance_after, notes, created_at)
                    VALUES (@Id, @TenantId, @SupplierId, 'PAIEMENT', @DocNum, @RefId, @Debit, 0.0, 
                            (SELECT balance_due FROM suppliers WHERE id = @SupplierId), @Notes, @CreatedAt);",
                new
                {
                    Id = Guid.NewGuid().ToString(),
                    TenantId = p.TenantId.ToString(),
                    SupplierId = p.SupplierId.ToString(),
                    DocNum = $"REG-{DateTime.Now:yyyyMMddHHmmss}",
                    RefId = p.Id.ToString(),
                    Debit = p.Amount,
                    Notes = "Règlement fournisseur (" + p.Method + ") - Réf: " + (p.Reference ?? "N/A"),
                    CreatedAt = now
                },
                transaction
            );

            // Increase specific invoice paid amount if associated
            if (p.PurchaseInvoiceId.HasValue)
            {
                // In an SQLite UPDATE, paid_amount on the right side is the old value, so the CASE
                // tests the new total. Example: paid 300, amount 700, total 1000 gives 1000 ≥
                // 1000, so the status becomes PAYÉE; an amount of 200 gives PARTIELLE.
                conn.Execute(
                    @"
                        UPDATE purchase_invoices 
                        SET paid_amount = paid_amount + @amount,
                            status = CASE WHEN paid_amount + @amount >= total_amount THEN 'PAYÉE' ELSE 'PARTIELLE' END
                        WHERE id = @invId;",
                    new { amount = p.Amount, invId = p.PurchaseInvoiceId.Value.ToString() },
                    transaction
                );
            }

            // Commits the payment, balance change, ledger entry and any invoice update together.
            transaction.Commit();
        }
        catch
        {
            // Rolls back every write of this payment before the exception is rethrown.
            transaction.Rollback();
            throw;
        }
    }

    /// <summary>
    /// Returns the supplier's ledger oldest first, across all stores and tenants, because it
    /// filters only by supplier id.
    /// </summary>
    public IEnumerable<SupplierAccountEntry> GetSupplierAccountEntries(Guid supplierId)
    {
        using var conn = _context.CreateConnection();
        // Rows written in one save share the same created_at string, so this ordering leaves their
        // relative order undetermined.
        return conn.Query<SupplierAccountEntry>("SELECT * FROM supplier_account_entries WHERE supplier_id = @supplierId ORDER BY created_at ASC;", new { supplierId = supplierId.ToString() });
    }
}
