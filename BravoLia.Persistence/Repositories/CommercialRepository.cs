/*
 * Reads and writes a store's commercial documents (quotes, delivery notes, invoices with their
 * payments, credit notes, stock-out notes, customer returns and sales orders) and a tenant's
 * accounting mapping and journal entries in SQLite through Dapper. Read methods each open their
 * own connection from the shared SqliteDatabaseContext. Document saves, invoice payments and
 * journal inserts run inside _context.RunTransaction, so a header, its lines, stock updates and
 * customer balance updates are written in one transaction. Save methods give a document a prefixed
 * number when it has none, then insert it or, for quotes, delivery notes, invoices and sales
 * orders that already exist, update the header and rewrite the lines. New invoices with an unpaid
 * remainder, invoice payments and credit notes linked to a customer change customers.debt_balance,
 * and the first two also add a row to customer_account_entries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Dapper;
using Microsoft.Data.Sqlite;
using BravoLia.Core.Models;

namespace BravoLia.Persistence.Repositories
{
    /// <summary>
    /// Has no state of its own beyond the context, so every call gets a fresh connection or
    /// transaction and nothing is cached between calls. Guids are always bound as their string form
    /// and timestamps as round-trip "o" strings, so stored keys and dates must keep that layout for
    /// the equality and range filters here to match.
    /// </summary>
    public class CommercialRepository
    {
        /// <summary>
        /// Shared connection factory and transaction runner. Reads dispose their connection with a
        /// using declaration at method exit, and writes hand their work to RunTransaction as a
        /// callback that receives the connection and transaction to enlist each statement in.
        /// </summary>
        private readonly SqliteDatabaseContext _context;

        /// <summary>
        /// Keeps the given context as is; no connection is opened until a method runs.
        /// </summary>
        public CommercialRepository(SqliteDatabaseContext context)
        {
            _context = context;
        }

        // === QUOTES (DEVIS) ===
        public IEnumerable<Quote> GetQuotes(Guid storeId, string? status = null, string? query = null)
        {
            // Each list query here has the same shape: the store filter is required, while a null
            // status or null query makes its clause true so that filter is skipped. An empty
            // string is not null, so passing "" for status filters on status = '' instead of
            // skipping.
            using var conn = _context.CreateConnection();
            // The search term is wrapped as '%' || @query || '%', a substring match on document
            // number or customer name; SQLite's LIKE ignores ASCII case by default, and any % or _
            // the user types acts as a wildcard. Sorting by created_at works on the stored text,
            // which is chronological because every save writes it as a UTC round-trip string of
            // the same width.
            string sql = @"
                SELECT * FROM quotes 
                WHERE store_id = @storeId
                  AND (@status IS NULL OR status = @status)
                  AND (@query IS NULL OR document_number LIKE '%' || @query || '%' OR customer_name LIKE '%' || @query || '%')
                ORDER BY created_at DESC;";
            // Dapper's Query buffers rows by default, so the list is fully read before the using
            // declaration disposes the connection.
            return conn.Query<Quote>(sql, new { storeId = storeId.ToString(), status, query });
        }

        /// <summary>
        /// Loads one quote header and, only when it exists, its lines; returns null for an unknown
        /// id without running the second query.
        /// </summary>
        public Quote? GetQuoteDetail(Guid quoteId)
        {
            using var conn = _context.CreateConnection();
            var quote = conn.QueryFirstOrDefault<Quote>("SELECT * FROM quotes WHERE id = @id;", new { id = quoteId.ToString() });
            if (quote != null)
            {
                // Items replaces whatever list the mapped object held, so a found quote always
                // comes back with a list, empty when it has no lines.
                quote.Items = conn.Query<QuoteItem>("SELECT * FROM quote_items WHERE quote_id = @id;", new { id = quoteId.ToString() }).ToList();
            }
            return quote;
        }

        /// <summary>
        /// Inserts a new quote or updates an existing one, then writes its lines, all in one
        /// transaction. The quote object is changed in place when it has no number, so the caller
        /// sees the assigned DocumentNumber after the call.
        /// </summary>
        public void SaveQuote(Quote quote)
        {
            _context.RunTransaction<bool>((conn, tran) =>
            {
                // Existence is decided by the id alone, inside the transaction, and it selects
                // between the INSERT and the UPDATE branch below.
                bool exists = conn.ExecuteScalar<int>("SELECT COUNT(*) FROM quotes WHERE id = @id;", new { id = quote.Id.ToString() }, tran) > 0;
                // One timestamp is taken for the whole save so every row written in this call
                // carries the same created_at.
                string now = DateTime.UtcNow.ToString("o");

                // A number is assigned only when none is set; a quote that already has a number
                // keeps it, and on an existing quote the number is not part of the UPDATE anyway.
                if (string.IsNullOrEmpty(quote.DocumentNumber))
                {
                    // The sequence is the total row count of the table plus one, across all stores
                    // and years. Example: with 41 quotes already stored, count becomes 42 and the
                    // number is "DEV-" plus the current UTC year plus "-00042"; D5 pads to five
                    // digits and wider values are printed in full.
                    int count = conn.ExecuteScalar<int>("SELECT COUNT(*) FROM quotes;", null, tran) + 1;
                    quote.DocumentNumber = $"DEV-{DateTime.UtcNow:yyyy}-{count:D5}";
                }

                // New quotes store every header column, including customer_id and valid_until,
                // with created_at set to this call's timestamp.
                if (!exists)
                {
                    conn.Execute(@"
                        INSERT INTO quotes (id, tenant_id, store_id, document_number, customer_id, customer_name, sub_total, discount_total, tax_total, total_amount, status, valid_until, notes, user_id, created_at)
                        VALUES (@Id, @TenantId, @StoreId, @DocumentNumber, @CustomerId, @CustomerName, @SubTotal, @DiscountTotal, @TaxTotal, @TotalAmount, @Status, @ValidUntil, @Notes, @UserId, @CreatedAt);",
                        new 
                        { 
                            Id = quote.Id.ToString(),
                            TenantId = quote.TenantId.ToString(),
                            StoreId = quote.StoreId.ToString(),
                            DocumentNumber = quote.DocumentNumber,
                            CustomerId = quote.CustomerId?.ToString(),
                            CustomerName = quote.CustomerName,
                            SubTotal = quote.SubTotal,
                            DiscountTotal = quote.DiscountTotal,
                            TaxTotal = quote.TaxTotal,
                            TotalAmount = quote.TotalAmount,
                            Status = quote.Status,
                            ValidUntil = quote.ValidUntil.ToString("o"),
                            Notes = quote.Notes,
                            UserId = quote.UserId.ToString(),
                            CreatedAt = now
                        }, tran);
                }
                else
                {
                    // Only the customer name, totals, status and notes are rewritten; customer_id,
                    // store, valid_until, document number and created_at keep their stored values
                    // even if the object holds different ones.
                    conn.Execute(@"
                        UPDATE quotes 
                        SET customer_name = @CustomerName, sub_total = @SubTotal, discount_total = @DiscountTotal, 
                            tax_total = @TaxTotal, total_amount = @TotalAmount, status = @Status, notes = @Notes
                        WHERE id = @Id;",
                        new 
                        { 
                            Id = quote.Id.ToString(),
                            CustomerName = quote.CustomerName,
                            SubTotal = quote.SubTotal,
                            DiscountTotal = quote.DiscountTotal,
                            TaxTotal = quote.TaxTotal,
                            TotalAmount = quote.TotalAmount,
                            Status = quote.Status,
                            Notes = quote.Notes
                        }, tran);
                    
                    // Clearing the old lines first lets the loop below re-insert the current list
                    // without duplicating rows. A new quote skips this step because it cannot have
                    // lines yet.
                    conn.Execute("DELETE FROM quote_items WHERE quote_id = @id;", new { id = quote.Id.ToString() }, tran);
                }

                // Each line with an empty Guid gets a fresh id for the row; the new id is not
                // written back to the item object, so a later save of the same object makes yet
                // another id.
                foreach (var item in quote.Items)
                {
                    // Line totals are stored as given; nothing here recomputes TotalLine or the
                    // header totals from the lines.
                    conn.Execute(@"
                        INSERT INTO quote_items (id, quote_id, product_id, product_name, quantity, unit_price, discount_amount, tax_rate, total_line)
                        VALUES (@Id, @QuoteId, @ProductId, @ProductName, @Quantity, @UnitPrice, @DiscountAmount, @TaxRate, @TotalLine);",
                        new 
                        { 
                            Id = (item.Id == Guid.Empty ? Guid.NewGuid() : item.Id).ToString(),
                            QuoteId = quote.Id.ToString(),
                            ProductId = item.ProductId.ToString(),
                            ProductName = item.ProductName,
                            Quantity = item.Quantity,
                            UnitPrice = item.UnitPrice,
                            DiscountAmount = item.DiscountAmount,
                            TaxRate = item.TaxRate,
                            TotalLine = item.TotalLine
                        }, tran);
                }
                // The returned value only satisfies RunTransaction's result type and is discarded
                // by this method.
                return true;
            });
        }

        /// <summary>
        /// Changes only the status column, outside any transaction; an unknown id updates no rows
        /// and raises nothing.
        /// </summary>
        public void UpdateQuoteStatus(Guid quoteId, string status)
        {
            using var conn = _context.CreateConnection();
            conn.Execute("UPDATE quotes SET status = @status WHERE id = @id;", new { status, id = quoteId.ToString() });
        }

        // === DELIVERY NOTES (BL) ===
        public IEnumerable<DeliveryNote> GetDeliveryNotes(Guid storeId, string? status = null, string? query = null)
        {
            // Same status and text filters and newest-first order as the quote list, applied to
            // delivery notes.
            using var conn = _context.CreateConnection();
            string sql = @"
                SELECT * FROM delivery_notes 
                WHERE store_id = @storeId
                  AND (@status IS NULL OR status = @status)
                  AND (@query IS NULL OR document_number LIKE '%' || @query || '%' OR customer_name LIKE '%' || @query || '%')
                ORDER BY created_at DESC;";
            // Store id is bound as its string form to match how SaveDeliveryNote writes store_id.
            return conn.Query<DeliveryNote>(sql, new { storeId = storeId.ToString(), status, query });
        }

        /// <summary>
        /// Returns the delivery note header with its lines, or null when no row has this id.
        /// </summary>
        public DeliveryNote? GetDeliveryNoteDetail(Guid id)
        {
            using var conn = _context.CreateConnection();
            var bl = conn.QueryFirstOrDefault<DeliveryNote>("SELECT * FROM delivery_notes WHERE id = @id;", new { id = id.ToString() });
            if (bl != null)
            {
                // Lines are loaded only for a found note and replace the mapped object's Items
                // list.
                bl.Items = conn.Query<DeliveryNoteItem>("SELECT * FROM delivery_note_items WHERE delivery_note_id = @id;", new { id = id.ToString() }).ToList();
            }
            return bl;
        }

        /// <summary>
        /// Saves a delivery note with its lines, and by default takes the delivered quantities out
        /// of stock the first time the note is written. Passing deductStock false records the note
        /// without touching stock.
        /// </summary>
        public void SaveDeliveryNote(DeliveryNote bl, bool deductStock = true)
        {
            _context.RunTransaction<bool>((conn, tran) =>
            {
                // This flag is checked again in the line loop, which is what limits stock
                // deduction to the first save of a note.
                bool exists = conn.ExecuteScalar<int>("SELECT COUNT(*) FROM delivery_notes WHERE id = @id;", new { id = bl.Id.ToString() }, tran) > 0;
                string now = DateTime.UtcNow.ToString("o");

                if (string.IsNullOrEmpty(bl.DocumentNumber))
                {
                    // Same count-plus-one numbering as quotes, with the "BL-" prefix and the total
                    // delivery_notes row count; for example, 9 existing notes give "-00010" after
                    // the year.
                    int count = conn.ExecuteScalar<int>("SELECT COUNT(*) FROM delivery_notes;", null, tran) + 1;
                    bl.DocumentNumber = $"BL-{DateTime.UtcNow:yyyy}-{count:D5}";
                }

                // The insert stores the optional quote link, customer id and shipped/delivered
                // times, which stay NULL when the nullable values are not set.
                if (!exists)
                {
                    conn.Execute(@"
                        INSERT INTO delivery_notes (id, tenant_id, store_id, quote_id, document_number, customer_id, customer_name, delivery_address, driver_name, sub_total, tax_total, total_amount, status, shipped_at, delivered_at, notes, user_id, created_at)
                        VALUES (@Id, @TenantId, @StoreId, @QuoteId, @DocumentNumber, @CustomerId, @CustomerName, @DeliveryAddress, @DriverName, @SubTotal, @TaxTotal, @TotalAmount, @Status, @ShippedAt, @DeliveredAt, @Notes, @UserId, @CreatedAt);",
                        new 
                        { 
                            Id = bl.Id.ToString(),
                            TenantId = bl.TenantId.ToString(),
                            StoreId = bl.StoreId.ToString(),
                            QuoteId = bl.QuoteId?.ToString(),
                            DocumentNumber = bl.DocumentNumber,
                            CustomerId = bl.CustomerId?.ToString(),
                            CustomerName = bl.CustomerName,
                            DeliveryAddress = bl.DeliveryAddress,
                            DriverName = bl.DriverName,
                            SubTotal = bl.SubTotal,
                            TaxTotal = bl.TaxTotal,
                            TotalAmount = bl.TotalAmount,
                            Status = bl.Status,
                            ShippedAt = bl.ShippedAt?.ToString("o"),
                            DeliveredAt = bl.DeliveredAt?.ToString("o"),
                            Notes = bl.Notes,
                            UserId = bl.UserId.ToString(),
                            CreatedAt = now
                        }, tran);
                }
                else
                {
                    // Updating an existing note rewrites status, driver, address, notes and the
                    // shipped/delivered times only; totals, customer and quote link keep their
                    // stored values. Setting ShippedAt or DeliveredAt to null here clears the
                    // stored time.
                    conn.Execute(@"
                        UPDATE delivery_notes 
                        SET status = @Status, driver_name = @DriverName, delivery_address = @DeliveryAddress, notes = @Notes, shipped_at = @ShippedAt, delivered_at = @DeliveredAt
                        WHERE id = @Id;",
                        new 
                        { 
                            Id = bl.Id.ToString(),
                            Status = bl.Status,
                            DriverName = bl.DriverName,
                            DeliveryAddress = bl.DeliveryAddress,
                            Notes = bl.Notes,
                            ShippedAt = bl.ShippedAt?.ToString("o"),
                            DeliveredAt = bl.DeliveredAt?.ToString("o")
                        }, tran);
                }

                // Lines are deleted and rewritten on every save, for new and existing notes alike.
                // When deductStock is true, stock is deducted only when the note is first inserted.
                conn.Execute("DELETE FROM delivery_note_items WHERE delivery_note_id = @id;", new { id = bl.Id.ToString() }, tran);

                // Every current line is inserted after the delete above, with empty item ids
                // replaced by new Guids for the row only.
                foreach (var item in bl.Items)
                {
                    // Quantity, price, tax rate and line total are copied from the item without
                    // checks or recomputation.
                    conn.Execute(@"
                        INSERT INTO delivery_note_items (id, delivery_note_id, product_id, product_name, quantity, unit_price, tax_rate, total_line)
                        VALUES (@Id, @DeliveryNoteId, @ProductId, @ProductName, @Quantity, @UnitPrice, @TaxRate, @TotalLine);",
                        new 
                        { 
                            Id = (item.Id == Guid.Empty ? Guid.NewGuid() : item.Id).ToString(),
                            DeliveryNoteId = bl.Id.ToString(),
                            ProductId = item.ProductId.ToString(),
                            ProductName = item.ProductName,
                            Quantity = item.Quantity,
                            UnitPrice = item.UnitPrice,
                            TaxRate = item.TaxRate,
                            TotalLine = item.TotalLine
                        }, tran);

                    // Stock moves only when deduction is requested and the note did not exist
                    // before this save, so re-saving or editing a note never deducts again and
                    // never restores stock for removed or changed lines.
                    if (deductStock && !exists)
                    {
                        // MAX(0, ...) keeps stock from going negative: with 3 in stock and 5
                        // delivered the quantity becomes 0, not -2. When no stocks row exists for
                        // this store and product the UPDATE touches nothing and the save still
                        // succeeds.
                        conn.Execute(@"
                            UPDATE stocks 
                            SET current_quantity = MAX(0, current_quantity - @qty), updated_at = @now
                            WHERE store_id = @sId AND product_id = @pId;",
                            new { qty = item.Quantity, now = now, sId = bl.StoreId.ToString(), pId = item.ProductId.ToString() }, tran);
                    }
                }
                return true;
            });
        }

        // === INVOICES (FACTURES) ===
        public IEnumerable<Invoice> GetInvoices(Guid storeId, string? status = null, string? query = null)
        {
            // Invoice list for one store with optional status and text filters, newest first, like
            // the other document lists.
            using var conn = _context.CreateConnection();
            string sql = @"
                SELECT * FROM invoices 
                WHERE store_id = @storeId
                  AND (@status IS NULL OR status = @status)
                  AND (@query IS NULL OR document_number LIKE '%' || @query || '%' OR customer_name LIKE '%' || @query || '%')
                ORDER BY created_at DESC;";
            return conn.Query<Invoice>(sql, new { storeId = storeId.ToString(), status, query });
        }

        /// <summary>
        /// Loads the invoice header and, when found, both its lines and its recorded payments;
        /// returns null otherwise.
        /// </summary>
        public Invoice? GetInvoiceDetail(Guid id)
        {
            using var conn = _context.CreateConnection();
            var inv = conn.QueryFirstOrDefault<Invoice>("SELECT * FROM invoices WHERE id = @id;", new { id = id.ToString() });
            if (inv != null)
            {
                // Lines come back in the order SQLite returns them, since this query has no ORDER
                // BY.
                inv.Items = conn.Query<InvoiceItem>("SELECT * FROM invoice_items WHERE invoice_id = @id;", new { id = id.ToString() }).ToList();
                // Payments are ordered by payment_date, newest first; the textual order is
                // chronological because payments are stamped with UTC round-trip strings.
                inv.Payments = conn.Query<InvoicePayment>("SELECT * FROM invoice_payments WHERE invoice_id = @id ORDER BY payment_date DESC;", new { id = id.ToString() }).ToList();
            }
            return inv;
        }

        /// <summary>
        /// Saves an invoice with its lines; unlike delivery notes, stock is only deducted when the
        /// caller asks for it. On first insert it also stores the payments already attached to the
        /// invoice and, when part of the total is still unpaid, adds that remainder to the
        /// customer's debt and ledger.
        /// </summary>
        public void SaveInvoice(Invoice inv, bool deductStock = false)
        {
            _context.RunTransaction<bool>((conn, tran) =>
            {
                // Decides between the first-insert path, which touches payments and customer
                // balance, and the update path, which touches only a few invoice columns.
                bool exists = conn.ExecuteScalar<int>("SELECT COUNT(*) FROM invoices WHERE id = @id;", new { id = inv.Id.ToString() }, tran) > 0;
                string now = DateTime.UtcNow.ToString("o");

                if (string.IsNullOrEmpty(inv.DocumentNumber))
                {
                    // Number is the invoices table row count plus one with the "FAC-" prefix; with
                    // 120 invoices stored the next one ends in "-00121" after the year.
                    int count = conn.ExecuteScalar<int>("SELECT COUNT(*) FROM invoices;", null, tran) + 1;
                    inv.DocumentNumber = $"FAC-{DateTime.UtcNow:yyyy}-{count:D5}";
                }

                // Everything in this branch runs once per invoice, on its first save; later saves
                // never re-add payments or debt.
                if (!exists)
                {
                    // The model gets the same timestamp written to created_at, parsed with
                    // RoundtripKind so it stays a UTC DateTime.
                    inv.CreatedAt = DateTime.Parse(now, null, System.Globalization.DateTimeStyles.RoundtripKind); // date lue ensuite par la comptabilité et l'impression
                    // PaidAmount and Status are stored exactly as provided; this method does not
                    // derive them from the payments list.
                    conn.Execute(@"
                        INSERT INTO invoices (id, tenant_id, store_id, quote_id, delivery_note_id, document_number, customer_id, customer_name, customer_tax_number, sub_total, discount_total, tax_total, stamp_tax, total_amount, paid_amount, status, due_date, notes, user_id, created_at)
                        VALUES (@Id, @TenantId, @StoreId, @QuoteId, @DeliveryNoteId, @DocumentNumber, @CustomerId, @CustomerName, @CustomerTaxNumber, @SubTotal, @DiscountTotal, @TaxTotal, @StampTax, @TotalAmount, @PaidAmount, @Status, @DueDate, @Notes, @UserId, @CreatedAt);",
                        new 
                        { 
                            Id = inv.Id.ToString(),
                            TenantId = inv.TenantId.ToString(),
                            StoreId = inv.StoreId.ToString(),
                            QuoteId = inv.QuoteId?.ToString(),
                            DeliveryNoteId = inv.DeliveryNoteId?.ToString(),
                            DocumentNumber = inv.DocumentNumber,
                            CustomerId = inv.CustomerId?.ToString(),
                            CustomerName = inv.CustomerName,
                            CustomerTaxNumber = inv.CustomerTaxNumber,
                            SubTotal = inv.SubTotal,
                            DiscountTotal = inv.DiscountTotal,
                            TaxTotal = inv.TaxTotal,
                            StampTax = inv.StampTax,
                            TotalAmount = inv.TotalAmount,
                            PaidAmount = inv.PaidAmount,
                            Status = inv.Status,
                            DueDate = inv.DueDate.ToString("o"),
                            Notes = inv.Notes,
                            UserId = inv.UserId.ToString(),
                            CreatedAt = now
                        }, tran);

                    // Payments entered with the invoice (already counted in PaidAmount)
                    foreach (var pay in inv.Payments)
                    {
                        // Each payment gets a new Guid and this call's timestamp as payment_date;
                        // the payment object's own id and date, if any, are not used.
                        conn.Execute(@"
                            INSERT INTO invoice_payments (id, invoice_id, method, amount, reference, payment_date, user_id)
                            VALUES (@Id, @InvoiceId, @Method, @Amount, @Reference, @PaymentDate, @UserId);",
                            new { Id = Guid.NewGuid().ToString(), InvoiceId = inv.Id.ToString(), pay.Method, pay.Amount, pay.Reference, PaymentDate = now, UserId = pay.UserId.ToString() }, tran);
                    }

                    // Balance Auto-Sync: If invoice is on credit or not fully paid, add to customer's debt
                    if (inv.CustomerId.HasValue && inv.RemainingAmount > 0)
                    {
                        // Debt is only changed when the customer row is present, so a stale
                        // customer id leaves balances untouched without failing the save.
                        bool exists_cus = conn.ExecuteScalar<int>("SELECT COUNT(*) FROM customers WHERE id = @id;", new { id = inv.CustomerId.Value.ToString() }, tran) > 0;
                        if (exists_cus)
                        {
                            // RemainingAmount is added to the running debt. Example: a customer
                            // owing 100 with a remainder of 40 on this invoice ends at 140.
                            conn.Execute("UPDATE customers SET debt_balance = debt_balance + @rem WHERE id = @id;", new { rem = inv.RemainingAmount, id = inv.CustomerId.Value.ToString() }, tran);

                            // Register in ledger
                            conn.Execute(@"
                                INSERT INTO customer_account_entries (id, customer_id, document_type, document_number, reference_id, debit_amount, credit_amount, balance_after, notes, created_at)
                                VALUES (@Id, @CustomerId, 'FACTURE', @DocNum, @RefId, @Debit, 0, COALESCE((SELECT debt_balance FROM customers WHERE id = @CustomerId), 0.0), @Notes, @CreatedAt);",
                                new 
                                {
                                    Id = Guid.NewGuid().ToString(),
                                    CustomerId = inv.CustomerId.Value.ToString(),
                                    DocNum = inv.DocumentNumber,
                                    RefId = inv.Id.ToString(),
                                    Debit = inv.RemainingAmount,
                                    Notes = $"Facture N° {inv.DocumentNumber}",
                                    CreatedAt = now
                                }, tran);
                        }
                    }
                }
                else
                {
                    // An existing invoice only has status, paid amount, notes and due date
                    // rewritten; totals, customer and links stay as stored, and no debt or ledger
                    // entry follows from this update even if PaidAmount changed.
                    conn.Execute(@"
                        UPDATE invoices 
                        SET status = @Status, paid_amount = @PaidAmount, notes = @Notes, due_date = @DueDate
                        WHERE id = @Id;",
                        new 
                        { 
                            Id = inv.Id.ToString(),
                            Status = inv.Status,
                            PaidAmount = inv.PaidAmount,
                            Notes = inv.Notes,
                            DueDate = inv.DueDate.ToString("o")
                        }, tran);
                }

                // Lines are cleared and re-inserted on every save, new or existing, so the stored
                // lines always match the current Items list.
                conn.Execute("DELETE FROM invoice_items WHERE invoice_id = @id;", new { id = inv.Id.ToString() }, tran);

                // Each line stores its tax amount as given, alongside the rate.
                foreach (var item in inv.Items)
                {
                    conn.Execute(@"
                        INSERT INTO invoice_items (id, invoice_id, product_id, product_name, quantity, unit_price, discount_amount, tax_rate, tax_amount, total_line)
                        VALUES (@Id, @InvoiceId, @ProductId, @ProductName, @Quantity, @UnitPrice, @DiscountAmount, @TaxRate, @TaxAmount, @TotalLine);",
                        new 
                        { 
                            Id = (item.Id == Guid.Empty ? Guid.NewGuid() : item.Id).ToString(),
                            InvoiceId = inv.Id.ToString(),
                            ProductId = item.ProductId.ToString(),
                            ProductName = item.ProductName,
                            Quantity = item.Quantity,
                            UnitPrice = item.UnitPrice,
                            DiscountAmount = item.DiscountAmount,
                            TaxRate = item.TaxRate,
                            TaxAmount = item.TaxAmount,
                            TotalLine = item.TotalLine
                        }, tran);

                    // Stock is reduced only when requested and only on the invoice's first save,
                    // with the same clamping at zero and silent no-op for a missing stocks row as
                    // delivery notes.
                    if (deductStock && !exists)
                    {
                        conn.Execute(@"
                            UPDATE stocks 
                            SET current_quantity = MAX(0, current_quantity - @qty), updated_at = @now
                            WHERE store_id = @sId AND product_id = @pId;",
                            new { qty = item.Quantity, now = now, sId = inv.StoreId.ToString(), pId = item.ProductId.ToString() }, tran);
                    }
                }
                return true;
            });
        }

        /// <summary>
        /// Adds one payment to an existing invoice and, in the same transaction, updates the
        /// invoice's paid amount and status and reduces the customer's debt. Unlike SaveInvoice,
        /// this path always writes a ledger row when the customer exists.
        /// </summary>
        public void RecordInvoicePayment(Guid invoiceId, InvoicePayment payment)
        {
            _context.RunTransaction<bool>((conn, tran) =>
            {
                // The invoice is read inside the transaction so the paid amount used below is the
                // one stored at this moment.
                var inv = conn.QueryFirstOrDefault<Invoice>("SELECT * FROM invoices WHERE id = @id;", new { id = invoiceId.ToString() }, tran);
                // An unknown invoice id writes nothing; the false result is not passed back to the
                // caller of this void method.
                if (inv == null) return false;

                // One timestamp serves as the payment date and the ledger entry time.
                string now = DateTime.UtcNow.ToString("o");
                var paymentId = Guid.NewGuid();
                
                // The stored payment gets a fresh id; the id on the payment argument, if any, is
                // not used.
                conn.Execute(@"
                    INSERT INTO invoice_payments (id, invoice_id, method, amount, reference, payment_date, user_id)
                    VALUES (@Id, @InvoiceId, @Method, @Amount, @Reference, @PaymentDate, @UserId);",
                    new 
                    { 
                        Id = paymentId.ToString(),
                        InvoiceId = invoiceId.ToString(),
                        Method = payment.Method,
                        Amount = payment.Amount,
                        Reference = payment.Reference,
                        PaymentDate = now,
                        UserId = payment.UserId.ToString()
                    }, tran);

                // The new paid amount is the stored amount plus this payment, with no cap at the
                // invoice total.
                decimal newPaidAmount = inv.PaidAmount + payment.Amount;
                // Example with a total of 1000 and 600 already paid: a payment of 300 gives 900
                // and "PAYÉE_PARTIEL", while 400 or more gives 1000 or above and "PAYÉE". The
                // status is chosen only from these two values, whatever status the invoice had.
                string newStatus = newPaidAmount >= inv.TotalAmount ? "PAYÉE" : "PAYÉE_PARTIEL";

                // Update invoice paid amount and status
                conn.Execute("UPDATE invoices SET paid_amount = @paid, status = @status WHERE id = @id;", 
                    new { paid = newPaidAmount, status = newStatus, id = invoiceId.ToString() }, tran);

                // Balance Auto-Sync: Reduce customer account debt automatically
                if (inv.CustomerId.HasValue)
                {
                    // As in SaveInvoice, balance changes only apply when the customer row is
                    // present.
                    bool exists_cus = conn.ExecuteScalar<int>("SELECT COUNT(*) FROM customers WHERE id = @id;", new { id = inv.CustomerId.Value.ToString() }, tran) > 0;
                    if (exists_cus)
                    {
                        // Debt is reduced by the payment and clamped at zero: owing 50 and paying
                        // 80 leaves 0, not -30.
                        conn.Execute("UPDATE customers SET debt_balance = MAX(0, debt_balance - @amt) WHERE id = @id;",
                            new { amt = payment.Amount, id = inv.CustomerId.Value.ToString() }, tran);

                        // Register in ledger
                        conn.Execute(@"
                            INSERT INTO customer_account_entries (id, customer_id, document_type, document_number, reference_id, debit_amount, credit_amount, balance_after, notes, created_at)
                            VALUES (@Id, @CustomerId, 'PAIEMENT', @DocNum, @RefId, 0, @Credit, COALESCE((SELECT debt_balance FROM customers WHERE id = @CustomerId), 0.0), @Notes, @CreatedAt);",
                            new 
                            {
                                Id = Guid.NewGuid().ToString(),
                                CustomerId = inv.CustomerId.Value.ToString(),
                                DocNum = "REG-FAC-" + inv.DocumentNumber,
                                RefId = invoiceId.ToString(),
                                Credit = payment.Amount,
                                Notes = $"Paiement facture {inv.DocumentNumber} ({payment.Method})",
                                CreatedAt = now
                            }, tran);
                    }
                }

                // Reached only after the payment, invoice update and any balance changes are
                // written.
                return true;
            });
        }

        // === CREDIT NOTES ===
        public IEnumerable<CreditNote> GetCreditNotes(Guid storeId, string? query = null)
        {
            // Credit notes have no status filter; only the text search and store id narrow the
            // list.
            using var conn = _context.CreateConnection();
            string sql = @"
                SELECT * FROM credit_notes 
                WHERE store_id = @storeId
                  AND (@query IS NULL OR document_number LIKE '%' || @query || '%' OR customer_name LIKE '%' || @query || '%')
                ORDER BY created_at DESC;";
            return conn.Query<CreditNote>(sql, new { storeId = storeId.ToString(), query });
        }

        /// <summary>
        /// Always inserts a new credit note with its lines; there is no existence check, so it is
        /// meant for documents that have not been saved before. It can put the credited items back
        /// in stock and lowers the customer's debt by the note total.
        /// </summary>
        public void SaveCreditNote(CreditNote cn)
        {
            _context.RunTransaction<bool>((conn, tran) =>
            {
                // One timestamp serves as created_at for the note and updated_at for any stock
                // rows changed.
                string now = DateTime.UtcNow.ToString("o");
                if (string.IsNullOrEmpty(cn.DocumentNumber))
                {
                    // Numbering uses the credit_notes row count plus one with the "AV-" prefix.
                    int count = conn.ExecuteScalar<int>("SELECT COUNT(*) FROM credit_notes;", null, tran) + 1;
                    cn.DocumentNumber = $"AV-{DateTime.UtcNow:yyyy}-{count:D5}";
                }

                // The model's CreatedAt is set to the stored value, kept as UTC by RoundtripKind.
                cn.CreatedAt = DateTime.Parse(now, null, System.Globalization.DateTimeStyles.RoundtripKind);
                // The restock flag is stored as 1 or 0 since it is written as an integer.
                conn.Execute(@"
                    INSERT INTO credit_notes (id, tenant_id, store_id, original_invoice_id, document_number, customer_id, customer_name, sub_total, tax_total, total_amount, restock_articles, status, reason, user_id, created_at)
                    VALUES (@Id, @TenantId, @StoreId, @OriginalInvoiceId, @DocumentNumber, @CustomerId, @CustomerName, @SubTotal, @TaxTotal, @TotalAmount, @RestockArticles, @Status, @Reason, @UserId, @CreatedAt);",
                    new 
                    { 
                        Id = cn.Id.ToString(),
                        TenantId = cn.TenantId.ToString(),
                        StoreId = cn.StoreId.ToString(),
                        OriginalInvoiceId = cn.OriginalInvoiceId?.ToString(),
                        DocumentNumber = cn.DocumentNumber,
                        CustomerId = cn.CustomerId?.ToString(),
                        CustomerName = cn.CustomerName,
                        SubTotal = cn.SubTotal,
                        TaxTotal = cn.TaxTotal,
                        TotalAmount = cn.TotalAmount,
                        RestockArticles = cn.RestockArticles ? 1 : 0,
                        Status = cn.Status,
                        Reason = cn.Reason,
                        UserId = cn.UserId.ToString(),
                        CreatedAt = now
                    }, tran);

                // Line ids that are empty are replaced by new Guids for the stored rows.
                foreach (var item in cn.Items)
                {
                    conn.Execute(@"
                        INSERT INTO credit_note_items (id, credit_note_id, product_id, product_name, quantity, unit_price, tax_rate, total_line)
                        VALUES (@Id, @CreditNoteId, @ProductId, @ProductName, @Quantity, @UnitPrice, @TaxRate, @TotalLine);",
                        new 
                        { 
                            Id = (item.Id == Guid.Empty ? Guid.NewGuid() : item.Id).ToString(),
                            CreditNoteId = cn.Id.ToString(),
                            ProductId = item.ProductId.ToString(),
                            ProductName = item.ProductName,
                            Quantity = item.Quantity,
                            UnitPrice = item.UnitPrice,
                            TaxRate = item.TaxRate,
                            TotalLine = item.TotalLine
                        }, tran);

                    // Restocking is decided once for the whole note, not per line.
                    if (cn.RestockArticles)
                    {
                        // Stock is increased with no upper bound; a product with no stocks row in
                        // this store is left without one.
                        conn.Execute(@"
                            UPDATE stocks 
                            SET current_quantity = current_quantity + @qty, updated_at = @now
                            WHERE store_id = @sId AND product_id = @pId;",
                            new { qty = item.Quantity, now = now, sId = cn.StoreId.ToString(), pId = item.ProductId.ToString() }, tran);
                    }
                }

                // The debt change needs only a customer id; if that customer row is absent the
                // UPDATE touches nothing. No customer_account_entries row is written for a credit
                // note.
                if (cn.CustomerId.HasValue)
                {
                    // Debt drops by the full note total, clamped at zero: owing 200 with a credit
                    // note of 250 leaves 0.
                    conn.Execute("UPDATE customers SET debt_balance = MAX(0, debt_balance - @amt) WHERE id = @id;",
                        new { amt = cn.TotalAmount, id = cn.CustomerId.Value.ToString() }, tran);
                }

                return true;
            });
        }

        // === STOCK_OUT NOTES (BS) ===
        public IEnumerable<StockOutNote> GetStockOutNotes(Guid storeId, string? query = null)
        {
            // The text search matches document number or reason here, since stock-out notes have
            // no customer name.
            using var conn = _context.CreateConnection();
            string sql = @"
                SELECT * FROM stock_out_notes 
                WHERE store_id = @storeId
                  AND (@query IS NULL OR document_number LIKE '%' || @query || '%' OR reason LIKE '%' || @query || '%')
                ORDER BY created_at DESC;";
            return conn.Query<StockOutNote>(sql, new { storeId = storeId.ToString(), query });
        }

        /// <summary>
        /// Inserts a stock-out note with its lines and always removes each line's quantity from the
        /// store's stock; there is no update path and no option to skip the deduction.
        /// </summary>
        public void SaveStockOutNote(StockOutNote bs)
        {
            _context.RunTransaction<bool>((conn, tran) =>
            {
                string now = DateTime.UtcNow.ToString("o");
                if (string.IsNullOrEmpty(bs.DocumentNumber))
                {
                    // Numbering uses the stock_out_notes row count plus one with the "BS-" prefix.
                    int count = conn.ExecuteScalar<int>("SELECT COUNT(*) FROM stock_out_notes;", null, tran) + 1;
                    bs.DocumentNumber = $"BS-{DateTime.UtcNow:yyyy}-{count:D5}";
                }

                // The total cost is stored as given; it is not summed from the lines here.
                conn.Execute(@"
                    INSERT INTO stock_out_notes (id, tenant_id, store_id, document_number, reason, notes, total_cost_pmp, user_id, created_at)
                    VALUES (@Id, @TenantId, @StoreId, @DocumentNumber, @Reason, @Notes, @TotalCostPmp, @UserId, @CreatedAt);",
                    new 
                    { 
                        Id = bs.Id.ToString(),
                        TenantId = bs.TenantId.ToString(),
                        StoreId = bs.StoreId.ToString(),
                        DocumentNumber = bs.DocumentNumber,
                        Reason = bs.Reason,
                        Notes = bs.Notes,
                        TotalCostPmp = bs.TotalCostPmp,
                        UserId = bs.UserId.ToString(),
                        CreatedAt = now
                    }, tran);

                // Each line is written and then deducted from stock, both in the same transaction.
                foreach (var item in bs.Items)
                {
                    // Unit and total cost are copied from the item as provided.
                    conn.Execute(@"
                        INSERT INTO stock_out_note_items (id, stock_out_note_id, product_id, product_name, quantity, unit_cost_pmp, total_cost)
                        VALUES (@Id, @StockOutNoteId, @ProductId, @ProductName, @Quantity, @UnitCostPmp, @TotalCost);",
                        new 
                        { 
                            Id = (item.Id == Guid.Empty ? Guid.NewGuid() : item.Id).ToString(),
                            StockOutNoteId = bs.Id.ToString(),
                            ProductId = item.ProductId.ToString(),
                            ProductName = item.ProductName,
                            Quantity = item.Quantity,
                            UnitCostPmp = item.UnitCostPmp,
                            TotalCost = item.TotalCost
                        }, tran);

                    // Deduct from stock
                    conn.Execute(@"
                        UPDATE stocks 
                        SET current_quantity = MAX(0, current_quantity - @qty), updated_at = @now
                        WHERE store_id = @sId AND product_id = @pId;",
                        new { qty = item.Quantity, now = now, sId = bs.StoreId.ToString(), pId = item.ProductId.ToString() }, tran);
                }

                // Reached once every line has been written and deducted.
                return true;
            });
        }

        // === RETURNS (RETOURS CLIENTS) ===
        public IEnumerable<ReturnRecord> GetCustomerReturns(Guid storeId, string? query = null)
        {
            // Lists customer returns for one store, optionally filtered by document number or
            // customer name, newest first.
            using var conn = _context.CreateConnection();
            string sql = @"
                SELECT * FROM returns 
                WHERE store_id = @storeId
                  AND (@query IS NULL OR document_number LIKE '%' || @query || '%' OR customer_name LIKE '%' || @query || '%')
                ORDER BY created_at DESC;";
            return conn.Query<ReturnRecord>(sql, new { storeId = storeId.ToString(), query });
        }

        /// <summary>
        /// Inserts a customer return and its lines; lines marked for restocking go back into stock.
        /// No customer balance or invoice is changed here.
        /// </summary>
        public void SaveCustomerReturn(ReturnRecord ret)
        {
            _context.RunTransaction<bool>((conn, tran) =>
            {
                string now = DateTime.UtcNow.ToString("o");
                if (string.IsNullOrEmpty(ret.DocumentNumber))
                {
                    int count = conn.ExecuteScalar<int>("SELECT COUNT(*) FROM returns;", null, tran) + 1;
                    ret.DocumentNumber = $"RET-{DateTime.UtcNow:yyyy}-{count:D5}";
                }

                // A return may point to an original sale, an original invoice, both or neither;
                // unset links are stored as NULL.
                conn.Execute(@"
                    INSERT INTO returns (id, tenant_id, store_id, original_sale_id, original_invoice_id, document_number, customer_id, customer_name, user_id, reason, total_refunded, action_taken, created_at)
                    VALUES (@Id, @TenantId, @StoreId, @OriginalSaleId, @OriginalInvoiceId, @DocumentNumber, @CustomerId, @CustomerName, @UserId, @Reason, @TotalRefunded, @ActionTaken, @CreatedAt);",
                    new 
                    { 
                        Id = ret.Id.ToString(),
                        TenantId = ret.TenantId.ToString(),
                        StoreId = ret.StoreId.ToString(),
                        OriginalSaleId = ret.OriginalSaleId?.ToString(),
                        OriginalInvoiceId = ret.OriginalInvoiceId?.ToString(),
                        DocumentNumber = ret.DocumentNumber,
                        CustomerId = ret.CustomerId?.ToString(),
                        CustomerName = ret.CustomerName,
                        UserId = ret.UserId.ToString(),
                        Reason = ret.Reason,
                        TotalRefunded = ret.TotalRefunded,
                        ActionTaken = ret.ActionTaken,
                        CreatedAt = now
                    }, tran);

                foreach (var item in ret.Items)
                {
                    conn.Execute(@"
                        INSERT INTO return_items (id, return_id, product_id, product_name, quantity, unit_price, restock_action)
                        VALUES (@Id, @ReturnId, @ProductId, @ProductName, @Quantity, @UnitPrice, @RestockAction);",
                        new 
                        { 
                            Id = (item.Id == Guid.Empty ? Guid.NewGuid() : item.Id).ToString(),
                            ReturnId = ret.Id.ToString(),
                            ProductId = item.ProductId.ToString(),
                            ProductName = item.ProductName,
                            Quantity = item.Quantity,
                            UnitPrice = item.UnitPrice,
                            RestockAction = item.RestockAction
                        }, tran);

                    // Only the exact, case-sensitive value "RESTOCK" puts goods back; any other
                    // action string, null included, leaves stock unchanged.
                    if (item.RestockAction == "RESTOCK")
                    {
                        // Stock grows by the returned quantity with no clamping; a missing stocks
                        // row means nothing is updated.
                        conn.Execute(@"
                            UPDATE stocks 
                            SET current_quantity = current_quantity + @qty, updated_at = @now
                            WHERE store_id = @sId AND product_id = @pId;",
                            new { qty = item.Quantity, now = now, sId = ret.StoreId.ToString(), pId = item.ProductId.ToString() }, tran);
                    }
                }

                return true;
            });
        }

        // === SALES ORDERS (BC) ===
        public IEnumerable<SalesOrder> GetSalesOrders(Guid storeId, string? status = null, string? query = null)
        {
            // Same status and text filters as quotes and invoices, applied to sales orders, newest
            // first.
            using var conn = _context.CreateConnection();
            string sql = @"
                SELECT * FROM sales_orders 
                WHERE store_id = @storeId
                  AND (@status IS NULL OR status = @status)
                  AND (@query IS NULL OR document_number LIKE '%' || @query || '%' OR customer_name LIKE '%' || @query || '%')
                ORDER BY created_at DESC;";
            return conn.Query<SalesOrder>(sql, new { storeId = storeId.ToString(), status, query });
        }

        /// <summary>
        /// Returns the order header with its lines, or null when no order has this id.
        /// </summary>
        public SalesOrder? GetSalesOrderDetail(Guid orderId)
        {
            using var conn = _context.CreateConnection();
            var order = conn.QueryFirstOrDefault<SalesOrder>("SELECT * FROM sales_orders WHERE id = @id;", new { id = orderId.ToString() });
            if (order != null)
            {
                order.Items = conn.Query<SalesOrderItem>("SELECT * FROM sales_order_items WHERE sales_order_id = @id;", new { id = orderId.ToString() }).ToList();
            }
            return order;
        }

        /// <summary>
        /// Inserts a new sales order or updates an existing one, then rewrites its lines; no stock
        /// or customer balance is changed. Unlike the other saves, line ids are used exactly as
        /// given, with no new Guid for an empty one.
        /// </summary>
        public void SaveSalesOrder(SalesOrder order)
        {
            _context.RunTransaction<bool>((conn, tran) =>
            {
                // Existence by id selects between insert and update, and also whether old lines
                // are deleted first.
                bool exists = conn.ExecuteScalar<int>("SELECT COUNT(*) FROM sales_orders WHERE id = @id;", new { id = order.Id.ToString() }, tran) > 0;
                string now = DateTime.UtcNow.ToString("o");

                if (string.IsNullOrEmpty(order.DocumentNumber))
                {
                    int count = conn.ExecuteScalar<int>("SELECT COUNT(*) FROM sales_orders;", null, tran) + 1;
                    order.DocumentNumber = $"CMD-{DateTime.UtcNow:yyyy}-{count:D5}";
                }

                if (!exists)
                {
                    // A new order gets the same timestamp for created_at and updated_at; the
                    // expected delivery date is stored as NULL when not set.
                    conn.Execute(@"
                        INSERT INTO sales_orders (id, tenant_id, store_id, quote_id, document_number, customer_id, customer_name, customer_tax_number, sub_total, discount_total, tax_total, total_amount, status, expected_delivery_date, delivery_address, notes, user_id, created_at, updated_at)
                        VALUES (@Id, @TenantId, @StoreId, @QuoteId, @DocumentNumber, @CustomerId, @CustomerName, @CustomerTaxNumber, @SubTotal, @DiscountTotal, @TaxTotal, @TotalAmount, @Status, @ExpectedDeliveryDate, @DeliveryAddress, @Notes, @UserId, @CreatedAt, @UpdatedAt);",
                        new 
                        { 
                            Id = order.Id.ToString(),
                            TenantId = order.TenantId.ToString(),
                            StoreId = order.StoreId.ToString(),
                            QuoteId = order.QuoteId?.ToString(),
                            DocumentNumber = order.DocumentNumber,
                            CustomerId = order.CustomerId?.ToString(),
                            CustomerName = order.CustomerName,
                            CustomerTaxNumber = order.CustomerTaxNumber,
                            SubTotal = order.SubTotal,
                            DiscountTotal = order.DiscountTotal,
                            TaxTotal = order.TaxTotal,
                            TotalAmount = order.TotalAmount,
                            Status = order.Status,
                            ExpectedDeliveryDate = order.ExpectedDeliveryDate?.ToString("o"),
                            DeliveryAddress = order.DeliveryAddress,
                            Notes = order.Notes,
                            UserId = order.UserId.ToString(),
                            CreatedAt = now,
                            UpdatedAt = now
                        }, tran);
                }
                else
                {
                    // Updating rewrites status, totals and notes and bumps updated_at; customer,
                    // address, expected delivery date and quote link keep their stored values.
                    conn.Execute(@"
                        UPDATE sales_orders SET 
                            status = @Status, 
                            sub_total = @SubTotal, 
                            discount_total = @DiscountTotal, 
                            tax_total = @TaxTotal, 
                            total_amount = @TotalAmount, 
                            notes = @Notes,
                            updated_at = @UpdatedAt
                        WHERE id = @Id;",
                        new 
                        { 
                            Id = order.Id.ToString(),
                            Status = order.Status,
                            SubTotal = order.SubTotal,
                            DiscountTotal = order.DiscountTotal,
                            TaxTotal = order.TaxTotal,
                            TotalAmount = order.TotalAmount,
                            Notes = order.Notes,
                            UpdatedAt = now
                        }, tran);

                    // Old lines are removed only for an existing order, so the loop below can
                    // write the current list fresh.
                    conn.Execute("DELETE FROM sales_order_items WHERE sales_order_id = @id;", new { id = order.Id.ToString() }, tran);
                }

                foreach (var item in order.Items)
                {
                    // Each line's stored id is the item's Id as it stands, so the items should
                    // carry distinct, non-empty ids before saving.
                    conn.Execute(@"
                        INSERT INTO sales_order_items (id, sales_order_id, product_id, product_name, quantity, unit_price, discount_amount, tax_rate, total_line)
                        VALUES (@Id, @SalesOrderId, @ProductId, @ProductName, @Quantity, @UnitPrice, @DiscountAmount, @TaxRate, @TotalLine);",
                        new 
                        { 
                            Id = item.Id.ToString(),
                            SalesOrderId = order.Id.ToString(),
                            ProductId = item.ProductId.ToString(),
                            ProductName = item.ProductName,
                            Quantity = item.Quantity,
                            UnitPrice = item.UnitPrice,
                            DiscountAmount = item.DiscountAmount,
                            TaxRate = item.TaxRate,
                            TotalLine = item.TotalLine
                        }, tran);
                }

                return true;
            });
        }

        /// <summary>
        /// Changes only status and updated_at, outside any transaction; an unknown id changes
        /// nothing.
        /// </summary>
        public void UpdateSalesOrderStatus(Guid orderId, string status)
        {
            using var conn = _context.CreateConnection();
            conn.Execute("UPDATE sales_orders SET status = @status, updated_at = @now WHERE id = @id;", 
                new { status, now = DateTime.UtcNow.ToString("o"), id = orderId.ToString() });
        }

        // === ACCOUNTING EXPORT ===
        public AccountingMappingConfig GetAccountingMapping(Guid tenantId)
        {
            // Returns the tenant's account mapping, creating and storing a default one the first
            // time a tenant asks for it.
            using var conn = _context.CreateConnection();
            // LIMIT 1 picks a single row even if more than one mapping exists for the tenant.
            var mapping = conn.QueryFirstOrDefault<AccountingMappingConfig>("SELECT * FROM accounting_mappings WHERE tenant_id = @tId LIMIT 1;", new { tId = tenantId.ToString() });
            // The defaults are whatever AccountingMappingConfig's initializers set, with only
            // TenantId assigned here.
            if (mapping == null)
            {
                // Insert default mapping for this tenant
                mapping = new AccountingMappingConfig { TenantId = tenantId };
                // This insert runs on the same connection but without a transaction, and the
                // returned object is the freshly built default rather than a re-read row.
                conn.Execute(@"INSERT INTO accounting_mappings 
                    (id, tenant_id, sales_account, sales_service_account, vat_collected_account, purchase_account, vat_deductible_account, cash_account, bank_account, customer_account, supplier_account, withholding_tax_account, stamp_tax_account, updated_at)
                    VALUES (@Id, @TenantId, @SalesAccount, @SalesServiceAccount, @VatCollectedAccount, @PurchaseAccount, @VatDeductibleAccount, @CashAccount, @BankAccount, @CustomerAccount, @SupplierAccount, @WithholdingTaxAccount, @StampTaxAccount, @UpdatedAt);",
                    new 
                    { 
                        Id = mapping.Id.ToString(),
                        TenantId = mapping.TenantId.ToString(),
                        SalesAccount = mapping.SalesAccount,
                        SalesServiceAccount = mapping.SalesServiceAccount,
                        VatCollectedAccount = mapping.VatCollectedAccount,
                        PurchaseAccount = mapping.PurchaseAccount,
                        VatDeductibleAccount = mapping.VatDeductibleAccount,
                        CashAccount = mapping.CashAccount,
                        BankAccount = mapping.BankAccount,
                        CustomerAccount = mapping.CustomerAccount,
                        SupplierAccount = mapping.SupplierAccount,
                        WithholdingTaxAccount = mapping.WithholdingTaxAccount,
                        StampTaxAccount = mapping.StampTaxAccount,
                        UpdatedAt = DateTime.UtcNow.ToString("o")
                    });
            }
            // The caller always receives a mapping: either the stored one or the default just
            // inserted.
            return mapping;
        }

        /// <summary>
        /// Upserts the tenant's mapping in one statement, keyed on tenant_id rather than on the
        /// mapping's id.
        /// </summary>
        public void SaveAccountingMapping(AccountingMappingConfig mapping)
        {
            using var conn = _context.CreateConnection();
            // ON CONFLICT(tenant_id) needs a unique index or constraint on tenant_id in SQLite;
            // when a row exists, every account column and updated_at are replaced, while its id
            // and tenant_id are kept.
            conn.Execute(@"
                INSERT INTO accounting_mappings 
                    (id, tenant_id, sales_account, sales_service_account, vat_collected_account, purchase_account, vat_deductible_account, cash_account, bank_account, customer_account, supplier_account, withholding_tax_account, stamp_tax_account, updated_at)
                VALUES (@Id, @TenantId, @SalesAccount, @SalesServiceAccount, @VatCollectedAccount, @PurchaseAccount, @VatDeductibleAccount, @CashAccount, @BankAccount, @CustomerAccount, @SupplierAccount, @WithholdingTaxAccount, @StampTaxAccount, @UpdatedAt)
                ON CONFLICT(tenant_id) DO UPDATE SET
                    sales_account = excluded.sales_account,
                    sales_service_account = excluded.sales_service_account,
                    vat_collected_account = excluded.vat_collected_account,
                    purchase_account = excluded.purchase_account,
                    vat_deductible_account = excluded.vat_deductible_account,
                    cash_account = excluded.cash_account,
                    bank_account = excluded.bank_account,
                    customer_account = excluded.customer_account,
                    supplier_account = excluded.supplier_account,
                    withholding_tax_account = excluded.withholding_tax_account,
                    stamp_tax_account = excluded.stamp_tax_account,
                    updated_at = excluded.updated_at;", 
                new 
                { 
                    Id = mapping.Id.ToString(),
                    TenantId = mapping.TenantId.ToString(),
                    SalesAccount = mapping.SalesAccount,
                    SalesServiceAccount = mapping.SalesServiceAccount,
                    VatCollectedAccount = mapping.VatCollectedAccount,
                    PurchaseAccount = mapping.PurchaseAccount,
                    VatDeductibleAccount = mapping.VatDeductibleAccount,
                    CashAccount = mapping.CashAccount,
                    BankAccount = mapping.BankAccount,
                    CustomerAccount = mapping.CustomerAccount,
                    SupplierAccount = mapping.SupplierAccount,
                    WithholdingTaxAccount = mapping.WithholdingTaxAccount,
                    StampTaxAccount = mapping.StampTaxAccount,
                    UpdatedAt = DateTime.UtcNow.ToString("o")
                });
        }

        /// <summary>
        /// Writes a batch of journal entries in one transaction, so a failure part-way leaves none
        /// of them written; an empty batch writes nothing.
        /// </summary>
        public void InsertJournalEntries(IEnumerable<AccountingJournalEntry> entries)
        {
            _context.RunTransaction<bool>((conn, tran) =>
            {
                // Every entry in the batch shares this created_at, which is why GetJournalEntries
                // also sorts on entry_date first.
                string now = DateTime.UtcNow.ToString("o");
                foreach (var entry in entries)
                {
                    // Each entry keeps its own id and entry date; IsValidated is stored as 1 or 0
                    // and debit and credit are written as given, with no balancing check.
                    conn.Execute(@"
                        INSERT INTO accounting_journal_entries 
                            (id, tenant_id, store_id, journal_code, entry_date, document_type, document_number, account_number, account_name, label, debit, credit, reference, is_validated, created_at)
                        VALUES (@Id, @TenantId, @StoreId, @JournalCode, @EntryDate, @DocumentType, @DocumentNumber, @AccountNumber, @AccountName, @Label, @Debit, @Credit, @Reference, @IsValidated, @CreatedAt);",
                        new 
                        { 
                            Id = entry.Id.ToString(),
                            TenantId = entry.TenantId.ToString(),
                            StoreId = entry.StoreId.ToString(),
                            JournalCode = entry.JournalCode,
                            EntryDate = entry.EntryDate.ToString("o"),
                            DocumentType = entry.DocumentType,
                            DocumentNumber = entry.DocumentNumber,
                            AccountNumber = entry.AccountNumber,
                            AccountName = entry.AccountName,
                            Label = entry.Label,
                            Debit = entry.Debit,
                            Credit = entry.Credit,
                            Reference = entry.Reference,
                            IsValidated = entry.IsValidated ? 1 : 0,
                            CreatedAt = now
                        }, tran);
                }
                return true;
            });
        }

        /// <summary>
        /// Lists a tenant's journal entries, optionally limited to one journal code and an entry
        /// date range, newest entry date first.
        /// </summary>
        public IEnumerable<AccountingJournalEntry> GetJournalEntries(Guid tenantId, string? journalCode = null, DateTime? fromDate = null, DateTime? toDate = null)
        {
            using var conn = _context.CreateConnection();
            // Date bounds are inclusive and compared as text, so they match correctly only when
            // the bound and the stored entry_date use the same round-trip layout and time zone
            // kind.
            string sql = @"
                SELECT * FROM accounting_journal_entries 
                WHERE tenant_id = @tId
                  AND (@journalCode IS NULL OR journal_code = @journalCode)
                  AND (@fromDate IS NULL OR entry_date >= @fromDate)
                  AND (@toDate IS NULL OR entry_date <= @toDate)
                ORDER BY entry_date DESC, created_at DESC;";
            // A missing bound is bound as null, which makes its clause true and leaves that side
            // of the range open.
            return conn.Query<AccountingJournalEntry>(sql, new { 
                tId = tenantId.ToString(), 
                journalCode = journalCode,
                fromDate = fromDate.HasValue ? fromDate.Value.ToString("o") : null,
                toDate = toDate.HasValue ? toDate.Value.ToString("o") : null
            });
        }
    }
}
