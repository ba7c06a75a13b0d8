/*
 * Reads and writes orders in a SQLite database through Dapper, along with their line items, status
 * history, stock reservations and event log. Each method gets its own connection from the shared
 * context. SaveOrder, UpdateOrderStatus and AddOrderPayment run all their statements on the
 * connection and transaction that RunTransaction hands them. GUIDs are bound as text and
 * timestamps are written as ISO 8601 text, so every query converts Guid arguments with ToString
 * and compares dates as strings. Stock reservations tie the methods together: saving or confirming
 * an order creates ACTIVE rows, later status changes release or consume them, and
 * GetAvailableStock subtracts the ACTIVE ones from physical stock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BravoLia.Core.Models;
using Dapper;
using Microsoft.Data.Sqlite;

namespace BravoLia.Persistence.Repositories
{
    /// <summary>
    /// Repository over the orders table and its child tables. It keeps no state besides the
    /// context, so one instance can serve many calls, and each call opens and disposes its own
    /// connection.
    /// </summary>
    public class OrderRepository
    {
        /// <summary>
        /// Source of connections and transactions for every method. Reads call CreateConnection,
        /// and writes that must stay together go through RunTransaction.
        /// </summary>
        private readonly SqliteDatabaseContext _context;

        public OrderRepository(SqliteDatabaseContext context)
        {
            _context = context;
        }

        /// <summary>
        /// Lists a tenant's orders, newest first, with all their line items loaded. Every filter
        /// argument is optional: a null argument, and for the text filters also an empty string or
        /// the value TOUT, turns that condition off. Dates limit created_at to an inclusive range.
        /// </summary>
        public IEnumerable<Order> GetOrders(Guid tenantId, Guid? storeId = null, string? statusFilter = null, string? paymentFilter = null, string? typeFilter = null, string? search = null, DateTime? startDate = null, DateTime? endDate = null)
        {
            // The connection is disposed when the method returns, after the per-order item queries
            // below have finished.
            using var conn = _context.CreateConnection();
            
            // The search term matches anywhere inside order number, customer name, customer phone,
            // linked invoice number or linked delivery note number. The last select column gives
            // UserName from the joined user's full name, then from the name stored on the order,
            // then the fixed text Utilisateur.
            var sql = @"
                SELECT 
                    o.id AS Id,
                    o.tenant_id AS TenantId,
                    o.store_id AS StoreId,
                    o.terminal_id AS TerminalId,
                    o.order_number AS OrderNumber,
                    o.order_type AS OrderType,
                    o.customer_id AS CustomerId,
                    o.customer_name AS CustomerName,
                    o.customer_phone AS CustomerPhone,
                    o.customer_email AS CustomerEmail,
                    o.customer_address AS CustomerAddress,
                    o.customer_tax_number AS CustomerTaxNumber,
                    o.sub_total AS SubTotal,
                    o.discount_total AS DiscountTotal,
                    o.tax_amount AS TaxAmount,
                    o.delivery_fee AS DeliveryFee,
                    o.total_amount AS TotalAmount,
                    o.paid_amount AS PaidAmount,
                    o.status AS Status,
                    o.payment_status AS PaymentStatus,
                    o.payment_method AS PaymentMethod,
                    o.payment_reference AS PaymentReference,
                    o.delivery_status AS DeliveryStatus,
                    o.delivery_address AS DeliveryAddress,
                    o.delivery_governorate AS DeliveryGovernorate,
                    o.delivery_driver_id AS DeliveryDriverId,
                    o.delivery_driver_name AS DeliveryDriverName,
                    o.delivery_scheduled_at AS DeliveryScheduledAt,
                    o.delivery_instructions AS DeliveryInstructions,
                    o.notes AS Notes,
                    o.user_id AS UserId,
                    o.user_name AS UserName,
                    o.store_name AS StoreName,
                    o.linked_quote_id AS LinkedQuoteId,
                    o.linked_quote_number AS LinkedQuoteNumber,
                    o.linked_delivery_note_id AS LinkedDeliveryNoteId,
                    o.linked_delivery_note_number AS LinkedDeliveryNoteNumber,
                    o.linked_invoice_id AS LinkedInvoiceId,
                    o.linked_invoice_number AS LinkedInvoiceNumber,
                    o.cancellation_reason AS CancellationReason,
                    o.cancelled_at AS CancelledAt,
                    o.cancelled_by AS CancelledBy,
                    o.created_at AS CreatedAt,
                    o.confirmed_at AS ConfirmedAt,
                    o.preparation_started_at AS PreparationStartedAt,
                    o.ready_at AS ReadyAt,
                    o.delivered_at AS DeliveredAt,
                    o.completed_at AS CompletedAt,
                    o.table_number AS TableNumber,
                    o.server_id AS ServerId,
                    o.server_name AS ServerName,
                    o.cashier_id AS CashierId,
                    o.cashier_name AS CashierName,
                    o.cook_id AS CookId,
                    o.cook_name AS CookName,
                    o.device_id AS DeviceId,
                    o.device_name AS DeviceName,
                    o.paid_at AS PaidAt,
                    o.order_source AS OrderSource,
                    COALESCE(u.full_name, o.user_name, 'Utilisateur') AS UserName
                FROM orders o
                LEFT JOIN users u ON o.user_id = u.id
                WHERE o.tenant_id = @tenantId
                  AND (@storeId IS NULL OR o.store_id = @storeId)
                  AND (@statusFilter IS NULL OR @statusFilter = '' OR @statusFilter = 'TOUT' OR o.status = @statusFilter)
                  AND (@paymentFilter IS NULL OR @paymentFilter = '' OR @paymentFilter = 'TOUT' OR o.payment_status = @paymentFilter)
                  AND (@typeFilter IS NULL OR @typeFilter = '' OR @typeFilter = 'TOUT' OR o.order_type = @typeFilter)
                  AND (@search IS NULL OR @search = '' OR o.order_number LIKE '%' || @search || '%' OR o.customer_name LIKE '%' || @search || '%' OR o.customer_phone LIKE '%' || @search || '%' OR o.linked_invoice_number LIKE '%' || @search || '%' OR o.linked_delivery_note_number LIKE '%' || @search || '%')
                  AND (@startDate IS NULL OR o.created_at >= @startDate)
                  AND (@endDate IS NULL OR o.created_at <= @endDate)
                ORDER BY o.created_at DESC;";

            // Ids are bound as GUID text because the columns hold text. Start and end dates are
            // formatted with a literal trailing Z and compared as strings with created_at, so the
            // comparison only works while created_at is stored in the same year-first ISO layout.
            var parameters = new
            {
                tenantId = tenantId.ToString(),
                storeId = storeId.HasValue ? storeId.Value.ToString() : null,
                statusFilter,
                paymentFilter,
                typeFilter,
                search,
                startDate = startDate?.ToString("yyyy-MM-ddTHH:mm:ssZ"),
                endDate = endDate?.ToString("yyyy-MM-ddTHH:mm:ssZ")
            };

            // The orders are fully read into a list before the loop below sends more queries on
            // the same connection.
            var orders = conn.Query<Order>(sql, parameters).ToList();

            // Each order costs one more query for its items, so listing N orders runs N + 1
            // queries in total.
            foreach (var o in orders)
            {
                var itemsSql = @"
                    SELECT id AS Id, order_id AS OrderId, product_id AS ProductId, sku AS Sku, barcode AS Barcode,
                           product_name AS ProductName, unit_code AS UnitCode, quantity AS Quantity,
                           delivered_quantity AS DeliveredQuantity, returned_quantity AS ReturnedQuantity,
                           unit_price AS UnitPrice, discount_amount AS DiscountAmount, tax_rate AS TaxRate,
                           tax_amount AS TaxAmount, total_line AS TotalLine, notes AS Notes
                    FROM order_items WHERE order_id = @id;";
                // Replaces whatever Items the mapped order held with the full set of line columns.
                // AvailableStock is not selected here, so it keeps its default.
                o.Items = conn.Query<OrderItem>(itemsSql, new { id = o.Id.ToString() }).ToList();
            }

            return orders;
        }

        /// <summary>
        /// Loads one order by id with its items, its status history and its stock reservations.
        /// Returns null when no order has that id. Unlike GetOrders it is not limited to a tenant.
        /// It also reads the acquisition source and commercial columns, but not the table, staff,
        /// device or source columns.
        /// </summary>
        public Order? GetOrderDetail(Guid orderId)
        {
            using var conn = _context.CreateConnection();

            var sql = @"
                SELECT 
                    o.id AS Id, o.tenant_id AS TenantId, o.store_id AS StoreId, o.terminal_id AS TerminalId,
                    o.order_number AS OrderNumber, o.order_type AS OrderType, o.acquisition_source AS AcquisitionSource, o.commercial_name AS CommercialName, o.commercial_id AS CommercialId, o.customer_id AS CustomerId,
                    o.customer_name AS CustomerName, o.customer_phone AS CustomerPhone, o.customer_email AS CustomerEmail,
                    o.customer_address AS CustomerAddress, o.customer_tax_number AS CustomerTaxNumber,
                    o.sub_total AS SubTotal, o.discount_total AS DiscountTotal, o.tax_amount AS TaxAmount,
                    o.delivery_fee AS DeliveryFee, o.total_amount AS TotalAmount, o.paid_amount AS PaidAmount,
                    o.status AS Status, o.payment_status AS PaymentStatus, o.payment_method AS PaymentMethod,
                    o.payment_reference AS PaymentReference, o.delivery_status AS DeliveryStatus,
                    o.delivery_address AS DeliveryAddress, o.delivery_governorate AS DeliveryGovernorate,
                    o.delivery_driver_id AS DeliveryDriverId, o.delivery_driver_name AS DeliveryDriverName,
                    o.delivery_scheduled_at AS DeliveryScheduledAt, o.delivery_instructions AS DeliveryInstructions,
                    o.notes AS Notes, o.user_id AS UserId, o.user_name AS UserName, o.store_name AS StoreName,
                    o.linked_quote_id AS LinkedQuoteId, o.linked_quote_number AS LinkedQuoteNumber,
                    o.linked_delivery_note_id AS LinkedDeliveryNoteId, o.linked_delivery_note_number AS LinkedDeliveryNoteNumber,
                    o.linked_invoice_id AS LinkedInvoiceId, o.linked_invoice_number AS LinkedInvoiceNumber,
                    o.cancellation_reason AS CancellationReason, o.cancelled_at AS CancelledAt, o.cancelled_by AS CancelledBy,
                    o.created_at AS CreatedAt, o.confirmed_at AS ConfirmedAt, o.preparation_started_at AS PreparationStartedAt,
                    o.ready_at AS ReadyAt, o.delivered_at AS DeliveredAt, o.completed_at AS CompletedAt
                FROM orders o WHERE o.id = @id;";

            // QueryFirstOrDefault yields null when no row matches. The early return below then
            // skips the three child queries.
            var order = conn.QueryFirstOrDefault<Order>(sql, new { id = orderId.ToString() });
            if (order == null) return null;

            var itemsSql = @"
                SELECT 
                    oi.id AS Id, oi.order_id AS OrderId, oi.product_id AS ProductId, oi.sku AS Sku, oi.barcode AS Barcode,
                    oi.product_name AS ProductName, oi.unit_code AS UnitCode, oi.quantity AS Quantity,
                    oi.delivered_quantity AS DeliveredQuantity, oi.returned_quantity AS ReturnedQuantity,
                    oi.unit_price AS UnitPrice, oi.discount_amount AS DiscountAmount, oi.tax_rate AS TaxRate,
                    oi.tax_amount AS TaxAmount, oi.total_line AS TotalLine, oi.notes AS Notes,
                    COALESCE(s.current_quantity, 0) AS AvailableStock
                FROM order_items oi
                LEFT JOIN stocks s ON oi.product_id = s.product_id AND s.store_id = @storeId
                WHERE oi.order_id = @id;";
            // Each item's AvailableStock is the raw current_quantity from stocks for the order's
            // own store, or 0 when that store has no stock row for the product. Reservations are
            // not subtracted here, unlike GetAvailableStock.
            order.Items = conn.Query<OrderItem>(itemsSql, new { id = orderId.ToString(), storeId = order.StoreId.ToString() }).ToList();

            var historySql = @"
                SELECT id AS Id, order_id AS OrderId, old_status AS OldStatus, new_status AS NewStatus,
                       user_id AS UserId, user_name AS UserName, notes AS Notes, created_at AS CreatedAt
                FROM order_status_history WHERE order_id = @id ORDER BY created_at ASC;";
            // History comes back oldest first, so the first entry is the creation row and the last
            // one shows the latest status.
            order.StatusHistory = conn.Query<OrderStatusHistory>(historySql, new { id = orderId.ToString() }).ToList();

            var resSql = @"
                SELECT id AS Id, order_id AS OrderId, product_id AS ProductId, store_id AS StoreId,
                       quantity_reserved AS QuantityReserved, status AS Status, created_at AS CreatedAt,
                       released_at AS ReleasedAt
                FROM order_stock_reservations WHERE order_id = @id;";
            // All reservations for the order are returned whatever their status, so ACTIVE,
            // RELEASED and CONSUMED rows all appear together.
            order.Reservations = conn.Query<OrderStockReservation>(resSql, new { id = orderId.ToString() }).ToList();

            return order;
        }

        /// <summary>
        /// Crée ou remplace entièrement une commande existante et ses articles dans une seule transaction atomique.
        /// Gère nativement le stock réservé (active les brouillons et paiements simples immédiatement).
        /// </summary>
        public void SaveOrder(Order order)
        {
            // The whole create-or-replace runs in one transaction callback. The bool it returns is
            // only there to fit RunTransaction's generic signature, and SaveOrder ignores it.
            _context.RunTransaction<bool>((conn, tran) =>
            {
                // Whether a row with this id already exists decides between the insert branch and
                // the update branch. The caller picks the id, so a new order must arrive with its
                // Id already set.
                var existingOrder = conn.QueryFirstOrDefault<Order>("SELECT * FROM orders WHERE id = @id;", new { id = order.Id.ToString() }, tran);
                // One UTC timestamp in round-trip format is shared by the order row, the history
                // row and every reservation written in this call, so they all carry the same
                // instant.
                var now = DateTime.UtcNow.ToString("o");

                // Insert branch: the order number is generated if needed, the order row is
                // written, and then one history row with no previous status is added.
                if (existingOrder == null)
                {
                    // Nouvelle commande : création
                    if (string.IsNullOrEmpty(order.OrderNumber))
                    {
                        // Calcul séquentiel simple si non fourni
                        var seq = conn.ExecuteScalar<int>("SELECT COUNT(*) FROM orders;", null, tran) + 1;
                        // The year comes from the UTC clock, so orders created around midnight on
                        // New Year's Eve local time can carry the following year.
                        var year = DateTime.UtcNow.Year;
                        while (conn.ExecuteScalar<int>("SELECT COUNT(*) FROM orders WHERE order_number = @n;", new { n = $"CMD-{year}-{seq:D6}" }, tran) > 0) seq++;
                        // COUNT(*) runs over every tenant and every year. With 41 rows already
                        // present, the number becomes CMD-<current UTC year>-000042, moving up
                        // past any number already taken. D6 pads to
                        // six digits and grows wider past 999999.
                        order.OrderNumber = $"CMD-{year}-{seq:D6}";
                    }

                    // Besides the order's own fields, this writes terminal code, kiosk mode and
                    // sequence number, which the update statement never changes later.
                    var insertSql = @"
                        INSERT INTO orders (
                            id, tenant_id, store_id, terminal_id, order_number, order_type, acquisition_source, commercial_name, commercial_id, customer_id, customer_name,
                            customer_phone, customer_email, customer_address, customer_tax_number, sub_total, discount_total,
                            tax_amount, delivery_fee, total_amount, paid_amount, status, payment_status, payment_method,
                            payment_reference, delivery_status, delivery_address, delivery_governorate, delivery_driver_id,
                            delivery_driver_name, delivery_scheduled_at, delivery_instructions, notes, user_id, user_name,
                            store_name, linked_quote_id, linked_quote_number, linked_delivery_note_id, linked_delivery_note_number,
                            linked_invoice_id, linked_invoice_number, table_number, server_id, server_name, cashier_id, cashier_name,
                            order_source, terminal_code, kiosk_mode, sequence_number, created_at, confirmed_at
                        ) VALUES (
                            @Id, @TenantId, @StoreId, @TerminalId, @OrderNumber, @OrderType, @AcquisitionSource, @CommercialName, @CommercialId, @CustomerId, @CustomerName,
                            @CustomerPhone, @CustomerEmail, @CustomerAddress, @CustomerTaxNumber, @SubTotal, @DiscountTotal,
                            @TaxAmount, @DeliveryFee, @TotalAmount, @PaidAmount, @Status, @PaymentStatus, @PaymentMethod,
                            @PaymentReference, @DeliveryStatus, @DeliveryAddress, @DeliveryGovernorate, @DeliveryDriverId,
                            @DeliveryDriverName, @DeliveryScheduledAt, @DeliveryInstructions, @Notes, @UserId, @UserName,
                            @StoreName, @LinkedQuoteId, @LinkedQuoteNumber, @LinkedDeliveryNoteId, @LinkedDeliveryNoteNumber,
                            @LinkedInvoiceId, @LinkedInvoiceNumber, @TableNumber, @ServerId, @ServerName, @CashierId, @CashierName,
                            @OrderSource, @TerminalCode, @KioskMode, @SequenceNumber, @CreatedAt, @ConfirmedAt
                        );";

                    // Missing values get fixed defaults: acquisition source DIRECT, the commercial
                    // name shown, empty strings for phone and table/staff fields, source POS when
                    // null or empty, terminal POS-01 and kiosk mode DIRECT_PAY. ConfirmedAt is
                    // filled only when the status is exactly CONFIRMÉE, so any other status starts
                    // with no confirmation time.
                    var insertParams = new
                    {
                        Id = order.Id.ToString(),
                        TenantId = order.TenantId.ToString(),
                        StoreId = order.StoreId.ToString(),
                        TerminalId = order.TerminalId?.ToString(),
                        OrderNumber = order.OrderNumber,
                        OrderType = order.OrderType,
                        AcquisitionSource = order.AcquisitionSource ?? "DIRECT",
                        CommercialName = order.CommercialName ?? "Service Commercial",
                        CommercialId = order.CommercialId != null ? order.CommercialId.ToString() : null,
                        CustomerId = order.CustomerId != null ? order.CustomerId.ToString() : null,
                        CustomerName = order.CustomerName,
                        CustomerPhone = order.CustomerPhone ?? "",
                        CustomerEmail = order.CustomerEmail,
                        CustomerAddress = order.CustomerAddress,
                        CustomerTaxNumber = order.CustomerTaxNumber,
                        SubTotal = order.SubTotal,
                        DiscountTotal = order.DiscountTotal,
                        TaxAmount = order.TaxAmount,
                        DeliveryFee = order.DeliveryFee,
                        TotalAmount = order.TotalAmount,
                        PaidAmount = order.PaidAmount,
                        Status = order.Status,
                        PaymentStatus = order.PaymentStatus,
                        PaymentMethod = order.PaymentMethod,
                        PaymentReference = order.PaymentReference,
                        DeliveryStatus = order.DeliveryStatus,
                        DeliveryAddress = order.DeliveryAddress,
                        DeliveryGovernorate = order.DeliveryGovernorate,
                        DeliveryDriverId = order.DeliveryDriverId?.ToString(),
                        DeliveryDriverName = order.DeliveryDriverName,
                        DeliveryScheduledAt = order.DeliveryScheduledAt?.ToString("o"),
                        DeliveryInstructions = order.DeliveryInstructions,
                        Notes = order.Notes,
                        UserId = order.UserId.ToString(),
                        UserName = order.UserName,
                        StoreName = order.StoreName,
                        LinkedQuoteId = order.LinkedQuoteId?.ToString(),
                        LinkedQuoteNumber = order.LinkedQuoteNumber,
                        LinkedDeliveryNoteId = order.LinkedDeliveryNoteId?.ToString(),
                        LinkedDeliveryNoteNumber = order.LinkedDeliveryNoteNumber,
                        LinkedInvoiceId = order.LinkedInvoiceId?.ToString(),
                        LinkedInvoiceNumber = order.LinkedInvoiceNumber,
                        TableNumber = order.TableNumber ?? "",
                        ServerId = order.ServerId ?? "",
                        ServerName = order.ServerName ?? "",
                        CashierId = order.CashierId ?? "",
                        CashierName = order.CashierName ?? "",
                        OrderSource = !string.IsNullOrEmpty(order.OrderSource) ? order.OrderSource : "POS",
                        TerminalCode = order.TerminalCode ?? "POS-01",
                        KioskMode = order.KioskMode ?? "DIRECT_PAY",
                        SequenceNumber = order.SequenceNumber,
                        CreatedAt = now,
                        ConfirmedAt = order.Status == "CONFIRMÉE" ? now : null
                    };
                    // Runs on the shared transaction, so if it fails, the history and item inserts
                    // that follow are never reached.
                    conn.Execute(insertSql, insertParams, tran);

                    // Historique initial
                    var histSql = @"
                        INSERT INTO order_status_history (id, order_id, old_status, new_status, user_id, user_name, notes, created_at)
                        VALUES (@id, @orderId, NULL, @status, @uId, @uName, 'Création de la commande', @now);";
                    // The first history row has old_status NULL. It falls back to the name
                    // Utilisateur when the order carries no user name.
                    conn.Execute(histSql, new
                    {
                        id = Guid.NewGuid().ToString(),
                        orderId = order.Id.ToString(),
                        status = order.Status,
                        uId = order.UserId.ToString(),
                        uName = order.UserName ?? "Utilisateur",
                        now
                    }, tran);
                }
                else
                {
                    // Mise à jour commande
                    var updateSql = @"
                        UPDATE orders SET
                            order_type = @OrderType, acquisition_source = @AcquisitionSource, commercial_name = @CommercialName, commercial_id = @CommercialId, customer_id = @CustomerId, customer_name = @CustomerName,
                            customer_phone = @CustomerPhone, customer_email = @CustomerEmail, customer_address = @CustomerAddress,
                            customer_tax_number = @CustomerTaxNumber, sub_total = @SubTotal, discount_total = @DiscountTotal,
                            tax_amount = @TaxAmount, delivery_fee = @DeliveryFee, total_amount = @TotalAmount,
                            paid_amount = @PaidAmount, status = @Status, payment_status = @PaymentStatus,
                            payment_method = @PaymentMethod, payment_reference = @PaymentReference, delivery_status = @DeliveryStatus,
                            delivery_address = @DeliveryAddress, delivery_governorate = @DeliveryGovernorate,
                            delivery_driver_id = @DeliveryDriverId, delivery_driver_name = @DeliveryDriverName,
                            delivery_scheduled_at = @DeliveryScheduledAt, delivery_instructions = @DeliveryInstructions,
                            notes = @Notes, linked_invoice_id = @LinkedInvoiceId, linked_invoice_number = @LinkedInvoiceNumber,
                            linked_delivery_note_id = @LinkedDeliveryNoteId, linked_delivery_note_number = @LinkedDeliveryNoteNumber,
                            table_number = COALESCE(@TableNumber, table_number), server_name = COALESCE(@ServerName, server_name),
                            order_source = COALESCE(@OrderSource, order_source)
                        WHERE id = @Id;";

                    // The update leaves tenant, store, terminal, order number, user, quote link,
                    // kiosk fields and created_at as they were. Table number, server name and
                    // order source go through COALESCE in the SQL, so passing null keeps the
                    // stored value. Other nullable fields such as email or notes are overwritten
                    // with null, and a null phone becomes an empty string.
                    var updateParams = new
                    {
                        Id = order.Id.ToString(),
                        OrderType = order.OrderType,
                        AcquisitionSource = order.AcquisitionSource ?? "DIRECT",
                        CommercialName = order.CommercialName ?? "Service Commercial",
                        CommercialId = order.CommercialId != null ? order.CommercialId.ToString() : null,
                        CustomerId = order.CustomerId != null ? order.CustomerId.ToString() : null,
                        CustomerName = order.CustomerName,
                        CustomerPhone = order.CustomerPhone ?? "",
                        CustomerEmail = order.CustomerEmail,
                        CustomerAddress = order.CustomerAddress,
                        CustomerTaxNumber = order.CustomerTaxNumber,
                        SubTotal = order.SubTotal,
                        DiscountTotal = order.DiscountTotal,
                        TaxAmount = order.TaxAmount,
                        DeliveryFee = order.DeliveryFee,
                        TotalAmount = order.TotalAmount,
                        PaidAmount = order.PaidAmount,
                        Status = order.Status,
                        PaymentStatus = order.PaymentStatus,
                        PaymentMethod = order.PaymentMethod,
                        PaymentReference = order.PaymentReference,
                        DeliveryStatus = order.DeliveryStatus,
                        DeliveryAddress = order.DeliveryAddress,
                        DeliveryGovernorate = order.DeliveryGovernorate,
                        DeliveryDriverId = order.DeliveryDriverId?.ToString(),
                        DeliveryDriverName = order.DeliveryDriverName,
                        DeliveryScheduledAt = order.DeliveryScheduledAt?.ToString("o"),
                        DeliveryInstructions = order.DeliveryInstructions,
                        Notes = order.Notes,
                        LinkedInvoiceId = order.LinkedInvoiceId?.ToString(),
                        LinkedInvoiceNumber = order.LinkedInvoiceNumber,
                        LinkedDeliveryNoteId = order.LinkedDeliveryNoteId?.ToString(),
                        LinkedDeliveryNoteNumber = order.LinkedDeliveryNoteNumber,
                        TableNumber = order.TableNumber,
                        ServerName = order.ServerName,
                        OrderSource = order.OrderSource
                    };
                    // After the order row is updated, all its existing item rows are deleted so
                    // the insert loop below can write the full new set. Reservations are not
                    // touched by this delete.
                    conn.Execute(updateSql, updateParams, tran);

                    // On remplace les items
                    conn.Execute("DELETE FROM order_items WHERE order_id = @id;", new { id = order.Id.ToString() }, tran);
                }

                // 2. Insérer les items
                foreach (var item in order.Items)
                {
                    // The item insert is shared by both branches. On update it writes into a table
                    // that was just emptied for this order, so duplicate ids from the previous
                    // save do not conflict.
                    var itemSql = @"
                        INSERT INTO order_items (
                            id, order_id, product_id, sku, barcode, product_name, unit_code,
                            quantity, delivered_quantity, returned_quantity, unit_price,
                            discount_amount, tax_rate, tax_amount, total_line, notes
                        ) VALUES (
                            @id, @orderId, @prodId, @sku, @barcode, @pName, @uCode,
                            @qty, @delQty, @retQty, @price, @disc, @taxRate, @taxAmt, @total, @notes
                        );";

                    // An item with an empty Guid gets a new id. An item that already has an id
                    // keeps it, so ids survive a replace. A missing SKU or barcode becomes an
                    // empty string, and a missing unit code becomes u.
                    conn.Execute(itemSql, new
                    {
                        id = item.Id == Guid.Empty ? Guid.NewGuid().ToString() : item.Id.ToString(),
                        orderId = order.Id.ToString(),
                        prodId = item.ProductId.ToString(),
                        sku = item.Sku ?? "",
                        barcode = item.Barcode ?? "",
                        pName = item.ProductName,
                        uCode = item.UnitCode ?? "u",
                        qty = item.Quantity,
                        delQty = item.DeliveredQuantity,
                        retQty = item.ReturnedQuantity,
                        price = item.UnitPrice,
                        disc = item.DiscountAmount,
                        taxRate = item.TaxRate,
                        taxAmt = item.TaxAmount,
                        total = item.TotalLine,
                        notes = item.Notes
                    }, tran);

                    // Si la commande passe immédiatement à un état actif (ex: EN_PRÉPARATION, CONFIRMÉE ou payée simple), 
                    // on bloque le stock physiquement
                    if (order.Status != "BROUILLON" && order.Status != "ANNULÉE")
                    {
                        // Vérifier si une réservation active existe déjà pour ce produit/commande
                        var existingResCount = conn.ExecuteScalar<int>(
                            "SELECT COUNT(*) FROM order_stock_reservations WHERE order_id = @oId AND product_id = @pId AND status = 'ACTIVE';",
                            new { oId = order.Id.ToString(), pId = item.ProductId.ToString() }, tran);

                        // A reservation is inserted only when no ACTIVE one exists for this order
                        // and product. Saving again therefore never changes the reserved quantity,
                        // and if two lines share a product, only the first line's quantity is
                        // reserved. For example, lines of 3 and 2 units of one product give one
                        // reservation of 3.
                        if (existingResCount == 0)
                        {
                            // The reservation is tied to the order's store. GetAvailableStock sums
                            // exactly these ACTIVE rows per store and product.
                            var resSql = @"INSERT INTO order_stock_reservations (id, order_id, product_id, store_id, quantity_reserved, status, created_at)
                                           VALUES (@id, @oId, @pId, @sId, @qty, 'ACTIVE', @now);";
                            // The quantity reserved is the line's ordered quantity at the time of
                            // this save.
                            conn.Execute(resSql, new
                            {
                                id = Guid.NewGuid().ToString(),
                                oId = order.Id.ToString(),
                                pId = item.ProductId.ToString(),
                                sId = order.StoreId.ToString(),
                                qty = item.Quantity,
                                now
                            }, tran);
                        }
                    }
                }
                // Reaching here means every statement ran without throwing.
                return true;
            });
        }

        /// <summary>
        /// Change l'état (status) d'une commande en gérant automatiquement les horodatages et décrémentations de réservation de stock.
        /// </summary>
        public void UpdateOrderStatus(Guid orderId, string newStatus, string? reason, Guid userId, string userName)
        {
            // Moves an order to a new status inside one transaction. It updates the status and
            // lifecycle timestamps, creates, releases or consumes stock reservations according to
            // the move, and appends a history row. An unknown order id makes it return quietly
            // without writing anything.
            _context.RunTransaction<bool>((conn, tran) =>
            {
                // The current row is read inside the transaction, so the old status and the
                // existing timestamps used below come from the same state that the update will
                // overwrite.
                var order = conn.QueryFirstOrDefault<Order>("SELECT * FROM orders WHERE id = @id;", new { id = orderId.ToString() }, tran);
                // Returning false ends the callback with nothing written. The caller gets no
                // signal, because UpdateOrderStatus is void.
                if (order == null) return false;

                var oldStatus = order.Status;
                // One UTC round-trip timestamp serves the order timestamps, the reservation
                // release time and the history row.
                var now = DateTime.UtcNow.ToString("o");

                // On détermine les horodatages basés sur le nouvel état
                string? confirmedAt = newStatus.StartsWith("CONFIRM", StringComparison.OrdinalIgnoreCase) ? now : (order.ConfirmedAt.HasValue ? order.ConfirmedAt.Value.ToString("o") : null);
                // Each timestamp is chosen by prefix or substring, ignoring case, so accented and
                // plain spellings both match. For example EN_PRÉPARATION contains PRÉPARATION, so
                // prepAt becomes now. A status that does not match keeps the order's existing
                // value, turned back into round-trip text.
                string? prepAt = (newStatus.Contains("PRÉPARATION", StringComparison.OrdinalIgnoreCase) || newStatus.Contains("PREPARATION", StringComparison.OrdinalIgnoreCase)) 
                                 ? now : (order.PreparationStartedAt.HasValue ? order.PreparationStartedAt.Value.ToString("o") : null);
                // PRÊT and PRET both set the ready time, so PRÊTE and PRETE are treated the same.
                string? readyAt = (newStatus.StartsWith("PRÊT", StringComparison.OrdinalIgnoreCase) || newStatus.StartsWith("PRET", StringComparison.OrdinalIgnoreCase)) 
                                  ? now : (order.ReadyAt.HasValue ? order.ReadyAt.Value.ToString("o") : null);
                // Both delivery and pickup statuses, starting with LIVR or RETIR, set
                // delivered_at.
                string? delAt = (newStatus.StartsWith("LIVR", StringComparison.OrdinalIgnoreCase) || newStatus.StartsWith("RETIR", StringComparison.OrdinalIgnoreCase)) 
                                ? now : (order.DeliveredAt.HasValue ? order.DeliveredAt.Value.ToString("o") : null);
                // Any status starting with PAY, such as PAYÉE, counts as completion, the same as a
                // status starting with TERMIN.
                string? compAt = (newStatus.StartsWith("PAY", StringComparison.OrdinalIgnoreCase) || newStatus.StartsWith("TERMIN", StringComparison.OrdinalIgnoreCase)) 
                                 ? now : (order.CompletedAt.HasValue ? order.CompletedAt.Value.ToString("o") : null);
                // Cancellation is detected by the ANNUL prefix. Otherwise the earlier cancellation
                // time, if there is one, is carried over.
                string? cancAt = newStatus.StartsWith("ANNUL", StringComparison.OrdinalIgnoreCase) ? now : (order.CancelledAt.HasValue ? order.CancelledAt.Value.ToString("o") : null);

                // 1. Mettre à jour la commande
                var updateSql = @"
                    UPDATE orders SET 
                        status = @newStatus,
                        cancellation_reason = COALESCE(@reason, cancellation_reason),
                        cancelled_at = @cancAt,
                        cancelled_by = CASE WHEN @newStatus = 'ANNULÉE' THEN @userName ELSE cancelled_by END,
                        confirmed_at = COALESCE(confirmed_at, @confirmedAt),
                        preparation_started_at = COALESCE(preparation_started_at, @prepAt),
                        ready_at = COALESCE(ready_at, @readyAt),
                        delivered_at = COALESCE(delivered_at, @delAt),
                        completed_at = COALESCE(completed_at, @compAt)
                    WHERE id = @id;";
                // In the SQL, COALESCE keeps the first recorded confirmation, preparation, ready,
                // delivery and completion times; a later call never moves them. cancelled_at is
                // written directly, but since cancAt carries the old value forward when not
                // cancelling, it only changes on a cancel. A non-null reason replaces
                // cancellation_reason for any status, while cancelled_by changes only when the
                // status is exactly ANNULÉE.
                conn.Execute(updateSql, new
                {
                    newStatus,
                    reason,
                    userName,
                    cancAt,
                    confirmedAt,
                    prepAt,
                    readyAt,
                    delAt,
                    compAt,
                    id = orderId.ToString()
                }, tran);

                // 2. Gérer le stock réservé
                if (newStatus.StartsWith("CONFIRM", StringComparison.OrdinalIgnoreCase) && oldStatus == "BROUILLON")
                {
                    // Active le blocage physique
                    var items = conn.Query<OrderItem>("SELECT id AS Id, order_id AS OrderId, product_id AS ProductId, quantity AS Quantity FROM order_items WHERE order_id = @id;", new { id = orderId.ToString() }, tran).ToList();
                    // This reservation step runs only when the order was exactly BROUILLON and the
                    // new status starts with CONFIRM. Drafts have no reservation, because
                    // SaveOrder skips them, so this is where their stock first gets blocked.
                    foreach (var item in items)
                    {
                        // The same duplicate check as in SaveOrder: a product that already has an
                        // ACTIVE reservation for this order gets no second one.
                        var existingResCount = conn.ExecuteScalar<int>("SELECT COUNT(*) FROM order_stock_reservations WHERE order_id = @oId AND product_id = @pId AND status = 'ACTIVE';", new { oId = orderId.ToString(), pId = item.ProductId.ToString() }, tran);
                        if (existingResCount == 0)
                        {
                            var resSql = @"INSERT INTO order_stock_reservations (id, order_id, product_id, store_id, quantity_reserved, status, created_at)
                                           VALUES (@id, @oId, @pId, @sId, @qty, 'ACTIVE', @now);";
                            // Each reservation takes its quantity from the item row read inside
                            // this transaction, and its store from the order.
                            conn.Execute(resSql, new { id = Guid.NewGuid().ToString(), oId = orderId.ToString(), pId = item.ProductId.ToString(), sId = order.StoreId.ToString(), qty = item.Quantity, now }, tran);
                        }
                    }
                }

                // Si ANNULÉE -> release
                if (newStatus.StartsWith("ANNUL", StringComparison.OrdinalIgnoreCase))
                {
                    // On cancel, every ACTIVE reservation of the order becomes RELEASED with a
                    // release time, so its quantity counts as available again. Rows already
                    // consumed are left alone.
                    conn.Execute("UPDATE order_stock_reservations SET status = 'RELEASED', released_at = @now WHERE order_id = @id AND status = 'ACTIVE';", new { id = orderId.ToString(), now }, tran);
                }
                // Si TERMINÉE ou LIVRÉE ou RETIRÉE -> consume
                else if (newStatus.StartsWith("TERMIN", StringComparison.OrdinalIgnoreCase) || 
                         newStatus.StartsWith("LIVR", StringComparison.OrdinalIgnoreCase) || 
                         newStatus.StartsWith("RETIR", StringComparison.OrdinalIgnoreCase))
                {
                    // Le stock a effectivement quitté l'usine/magasin.
                    // La réservation passe à l'état consumed, ce qui libère la contrainte mathématique pour le calcul des stocks dynamiques.
                    conn.Execute("UPDATE order_stock_reservations SET status = 'CONSUMED' WHERE order_id = @id AND status = 'ACTIVE';", new { id = orderId.ToString() }, tran);
                }

                // 3. Historique
                var histSql = @"
                    INSERT INTO order_status_history (id, order_id, old_status, new_status, user_id, user_name, notes, created_at)
                    VALUES (@id, @orderId, @oldStatus, @newStatus, @uId, @uName, @notes, @now);";
                // The history note is the caller's reason if there is one, otherwise a generated
                // text showing the old and new status separated by an arrow.
                conn.Execute(histSql, new
                {
                    id = Guid.NewGuid().ToString(),
                    orderId = orderId.ToString(),
                    oldStatus = oldStatus,
                    newStatus = newStatus,
                    uId = userId.ToString(),
                    uName = userName,
                    notes = reason ?? "Changement d'état : " + oldStatus + " → " + newStatus,
                    now
                }, tran);

                // The order row, the reservation changes and the history row are all written on
                // this one transaction before this point.
                return true;
            });
        }

        /// <summary>
        /// Ajoute un paiement à la commande.
        /// </summary>
        public void AddOrderPayment(Guid orderId, decimal amount, string method, string reference, Guid cashierId, string cashierName)
        {
            // Adds a payment amount to what the order has already received and recalculates the
            // payment status. It also logs the payment in the status history without changing the
            // order status. An unknown order id writes nothing.
            _context.RunTransaction<bool>((conn, tran) =>
            {
                var order = conn.QueryFirstOrDefault<Order>("SELECT * FROM orders WHERE id = @id;", new { id = orderId.ToString() }, tran);
                if (order == null) return false;

                // Amounts add up with no checks. For example, with a total of 100 and 30 already
                // paid, a payment of 50 gives 80 and PARTIELLEMENT_PAYE, while a payment of 70
                // gives 100 and PAYE. An order with a total of 0 becomes PAYE at once, because 0
                // >= 0.
                var nextPaidAmount = order.PaidAmount + amount;
                // Only three values are produced: PAYE when the total is reached or passed,
                // PARTIELLEMENT_PAYE when something is paid, and NON_PAYE when the running amount
                // is zero or below.
                var nextPaymentStatus = nextPaidAmount >= order.TotalAmount ? "PAYE" : (nextPaidAmount > 0 ? "PARTIELLEMENT_PAYE" : "NON_PAYE");
                var now = DateTime.UtcNow.ToString("o");

                // The payment method is replaced by the method of the latest payment. The
                // reference is replaced only when a non-null one is given.
                conn.Execute(@"
                    UPDATE orders SET 
                        paid_amount = @newPaid,
                        payment_status = @payStatus,
                        payment_method = @method,
                        payment_reference = COALESCE(@reference, payment_reference)
                    WHERE id = @id;", new
                {
                    newPaid = nextPaidAmount,
                    payStatus = nextPaymentStatus,
                    method,
                    reference,
                    id = orderId.ToString()
                }, tran);

                // Enregistrer dans l'historique
                conn.Execute(@"
                    INSERT INTO order_status_history (id, order_id, old_status, new_status, user_id, user_name, notes, created_at)
                    VALUES (@id, @orderId, @status, @status, @uId, @uName, @notes, @now);", new
                {
                    id = Guid.NewGuid().ToString(),
                    orderId = orderId.ToString(),
                    status = order.Status,
                    uId = cashierId.ToString(),
                    uName = cashierName,
                    notes = $"Encaissement reçu de {amount:N3} DT par {method}",
                    now
                }, tran);

                // By now a history row has also been written with old and new status both equal to
                // the current status. Payments therefore show in the same timeline as status
                // changes, with the amount formatted to three decimals.
                return true;
            });
        }

        /// <summary>
        /// Statistiques opérationnelles du jour
        /// </summary>
        public OrderStats GetOrderStats(Guid tenantId, Guid? storeId = null)
        {
            // Builds the day's dashboard counters with seven separate scalar queries on one
            // connection. The store argument is optional, and null covers every store of the
            // tenant.
            using var conn = _context.CreateConnection();
            
            // Today is the UTC date. In SQLite, date(created_at) reads the date part of the stored
            // ISO text, so day boundaries follow UTC and not local time.
            var today = DateTime.UtcNow.ToString("yyyy-MM-dd");

            // Counts every order created today, whatever its status.
            var totalToday = conn.ExecuteScalar<int>(@"
                SELECT COUNT(*) FROM orders 
                WHERE tenant_id = @tenantId AND (@storeId IS NULL OR store_id = @storeId) AND date(created_at) = @today;", 
                new { tenantId = tenantId.ToString(), storeId = storeId?.ToString(), today });

            // Counts orders whose status is exactly EN_PRÉPARATION, whatever their creation day.
            // This is the current workload, not only today's.
            var inPreparation = conn.ExecuteScalar<int>(@"
                SELECT COUNT(*) FROM orders 
                WHERE tenant_id = @tenantId AND (@storeId IS NULL OR store_id = @storeId) AND status = 'EN_PRÉPARATION';", 
                new { tenantId = tenantId.ToString(), storeId = storeId?.ToString() });

            // Counts orders waiting as exactly PRÊTE, whatever their creation day.
            var ready = conn.ExecuteScalar<int>(@"
                SELECT COUNT(*) FROM orders 
                WHERE tenant_id = @tenantId AND (@storeId IS NULL OR store_id = @storeId) AND status = 'PRÊTE';", 
                new { tenantId = tenantId.ToString(), storeId = storeId?.ToString() });

            // Counts orders in the two named delivery statuses, plus any order of type LIVRAISON
            // not yet delivered, finished or cancelled. Old orders are included too.
            var toDeliver = conn.ExecuteScalar<int>(@"
                SELECT COUNT(*) FROM orders 
                WHERE tenant_id = @tenantId AND (@storeId IS NULL OR store_id = @storeId) AND (status = 'À_LIVRÉER' OR status = 'EN_LIVRAISON' OR (order_type = 'LIVRAISON' AND status NOT IN ('LIVRÉE', 'TERMINÉE', 'ANNULÉE')));", 
                new { tenantId = tenantId.ToString(), storeId = storeId?.ToString() });

            // Counts orders created today whose status is now TERMINÉE or PAYÉE.
            var completed = conn.ExecuteScalar<int>(@"
                SELECT COUNT(*) FROM orders 
                WHERE tenant_id = @tenantId AND (@storeId IS NULL OR store_id = @storeId) AND (status = 'TERMINÉE' OR status = 'PAYÉE') AND date(created_at) = @today;", 
                new { tenantId = tenantId.ToString(), storeId = storeId?.ToString(), today });

            // Counts orders created today that are now cancelled.
            var cancelled = conn.ExecuteScalar<int>(@"
                SELECT COUNT(*) FROM orders 
                WHERE tenant_id = @tenantId AND (@storeId IS NULL OR store_id = @storeId) AND status = 'ANNULÉE' AND date(created_at) = @today;", 
                new { tenantId = tenantId.ToString(), storeId = storeId?.ToString(), today });

            // Revenue is the sum of order totals created today, not the amounts actually paid,
            // leaving out cancelled and refused orders. COALESCE gives 0 when there are no rows.
            var revenue = conn.ExecuteScalar<decimal>(@"
                SELECT COALESCE(SUM(total_amount), 0) FROM orders 
                WHERE tenant_id = @tenantId AND (@storeId IS NULL OR store_id = @storeId) AND status NOT IN ('ANNULÉE', 'REFUSÉE') AND date(created_at) = @today;", 
                new { tenantId = tenantId.ToString(), storeId = storeId?.ToString(), today });

            // The counters are read at different moments without a transaction, so in rare cases
            // they can disagree with each other by an order changed in between.
            return new OrderStats
            {
                TotalToday = totalToday,
                InPreparation = inPreparation,
                Ready = ready,
                ToDeliver = toDeliver,
                Completed = completed,
                Cancelled = cancelled,
                TotalRevenueToday = revenue
            };
        }

        /// <summary>
        /// Retourne le stock réellement disponible (Stock Physique actuel - Quantité réservée par commandes non encaissées).
        /// </summary>
        public decimal GetAvailableStock(Guid storeId, Guid productId)
        {
            // Returns the quantity of a product that can still be promised in one store. Every
            // store and product pair is looked up on its own.
            using var conn = _context.CreateConnection();
            // When the store has no stock row for the product, the scalar query returns nothing
            // and Dapper gives the default decimal 0. COALESCE only covers a row whose quantity is
            // null.
            var physical = conn.ExecuteScalar<decimal>("SELECT COALESCE(current_quantity, 0) FROM stocks WHERE store_id = @sId AND product_id = @pId;", new { sId = storeId.ToString(), pId = productId.ToString() });
            // Adds up the ACTIVE reservations of every order in this store for the product.
            // Released and consumed rows are left out.
            var reserved = conn.ExecuteScalar<decimal>("SELECT COALESCE(SUM(quantity_reserved), 0) FROM order_stock_reservations WHERE store_id = @sId AND product_id = @pId AND status = 'ACTIVE';", new { sId = storeId.ToString(), pId = productId.ToString() });
            
            // The result never goes below zero. For example, 5 in stock with 8 reserved returns 0,
            // not -3.
            return Math.Max(0, physical - reserved);
        }

        /// <summary>
        /// Deletes an order and all its child rows, but only while it is a draft. Returns true when
        /// the delete ran and false otherwise.
        /// </summary>
        public bool DeleteOrder(Guid orderId)
        {
            using var conn = _context.CreateConnection();
            // An unknown id gives a null status. That fails the draft check below, so the method
            // returns false.
            var status = conn.ExecuteScalar<string>("SELECT status FROM orders WHERE id = @id;", new { id = orderId.ToString() });
            if (status != "BROUILLON") return false; // Seuls les brouillons se suppriment purement

            // Child rows are removed before the order row, so no item, history or reservation row
            // is left pointing at a deleted order.
            conn.Execute("DELETE FROM order_items WHERE order_id = @id;", new { id = orderId.ToString() });
            conn.Execute("DELETE FROM order_status_history WHERE order_id = @id;", new { id = orderId.ToString() });
            conn.Execute("DELETE FROM order_stock_reservations WHERE order_id = @id;", new { id = orderId.ToString() });
            conn.Execute("DELETE FROM orders WHERE id = @id;", new { id = orderId.ToString() });
            
            return true;
        }

        /// <summary>
        /// Writes one audit event to order_events. Any failure, including a failed connection, is
        /// caught and dropped, so the caller never sees an error from logging.
        /// </summary>
        public void LogOrderEvent(BravoLia.Core.Models.OrderEvent evt)
        {
            try {
                using var conn = _context.CreateConnection();
                string insertSql = @"
                    INSERT INTO order_events (id, order_id, user_id, user_name, role, device_id, action, old_status, new_status, notes, created_at)
                    VALUES (@Id, @OrderId, @UserId, @UserName, @Role, @DeviceId, @Action, @OldStatus, @NewStatus, @Notes, @CreatedAt);";

                // The event and order ids are bound as GUID text. The creation time uses
                // round-trip format, matching how the other tables store timestamps.
                conn.Execute(insertSql, new
                {
                    Id = evt.Id.ToString(),
                    OrderId = evt.OrderId.ToString(),
                    UserId = evt.UserId,
                    UserName = evt.UserName,
                    Role = evt.Role,
                    DeviceId = evt.DeviceId,
                    Action = evt.Action,
                    OldStatus = evt.OldStatus,
                    NewStatus = evt.NewStatus,
                    Notes = evt.Notes,
                    CreatedAt = evt.CreatedAt.ToString("o")
                });
            } catch (Exception) { /* ignore log errors */ }
        }

        /// <summary>
        /// Returns the audit events of one order, oldest first.
        /// </summary>
        public IEnumerable<BravoLia.Core.Models.OrderEvent> GetOrderEvents(Guid orderId)
        {
            using var conn = _context.CreateConnection();
            
            string query = @"
                SELECT id AS Id, order_id AS OrderId, user_id AS UserId, user_name AS UserName,
                       role AS Role, device_id AS DeviceId, action AS Action, old_status AS OldStatus,
                       new_status AS NewStatus, notes AS Notes, created_at AS CreatedAt
                FROM order_events
                WHERE order_id = @orderId
                ORDER BY created_at ASC;";

            // Dapper's default buffered query reads all rows before returning, so the sequence
            // stays usable after the connection is disposed at the end of the method.
            return conn.Query<BravoLia.Core.Models.OrderEvent>(query, new { orderId = orderId.ToString() });
        }

        /// <summary>
        /// Fast search for order screens. It builds the SQL one condition at a time from optional
        /// status and source filters and a free-text query. It returns at most limit orders, newest
        /// first, with a reduced set of item columns.
        /// </summary>
        public IEnumerable<Order> SearchOrdersFast(Guid tenantId, string? query, string? statusFilter = null, int limit = 50, string? sourceFilter = null)
        {
            using var conn = _context.CreateConnection();

            // The base query selects only list-screen columns. Delivery, linked-document and
            // customer contact fields stay unset on the returned orders.
            var sql = @"
                SELECT 
                    o.id AS Id, o.tenant_id AS TenantId, o.store_id AS StoreId, o.terminal_id AS TerminalId,
                    o.order_number AS OrderNumber, o.order_type AS OrderType, o.customer_id AS CustomerId,
                    o.customer_name AS CustomerName, o.total_amount AS TotalAmount, o.paid_amount AS PaidAmount,
                    o.status AS Status, o.payment_status AS PaymentStatus, o.payment_method AS PaymentMethod,
                    o.notes AS Notes, o.user_id AS UserId, o.user_name AS UserName,
                    o.created_at AS CreatedAt, o.table_number AS TableNumber,
                    o.server_id AS ServerId, o.server_name AS ServerName,
                    o.cashier_id AS CashierId, o.cashier_name AS CashierName,
                    o.cook_id AS CookId, o.cook_name AS CookName,
                    o.device_id AS DeviceId, o.device_name AS DeviceName,
                    o.paid_at AS PaidAt, o.order_source AS OrderSource
                FROM orders o
                WHERE o.tenant_id = @tenantId";

            // A blank filter, ALL or TOUTES adds no status condition.
            if (!string.IsNullOrWhiteSpace(statusFilter) && statusFilter != "ALL" && statusFilter != "TOUTES")
            {
                // Waiting-for-payment means not fully paid and not in a final status.
                // GetPendingOrdersCount applies the same criteria.
                if (statusFilter == "WAITING_CASHIER" || statusFilter == "PENDING" || statusFilter == "EN_ATTENTE")
                {
                    sql += " AND (o.payment_status NOT IN ('PAYÉ', 'PAYE') AND o.status NOT IN ('ANNULÉE', 'REFUSÉE', 'CANCELLED', 'TERMINÉE'))";
                }
                else if (statusFilter == "PAYEE" || statusFilter == "PAID")
                {
                    // An order counts as paid when its payment status shows it, or when its status
                    // is TERMINÉE or PAYÉE.
                    sql += " AND (o.payment_status IN ('PAYÉ', 'PAYE') OR o.status IN ('TERMINÉE', 'PAYÉE'))";
                }
                else
                {
                    // Any other status matches exactly. The English and unaccented aliases also
                    // match for PRETE and EN_PREPARATION; for example PRETE finds orders stored as
                    // READY or PRÊTE.
                    sql += " AND (o.status = @statusFilter OR (@statusFilter = 'PRETE' AND (o.status = 'READY' OR o.status = 'PRÊTE')) OR (@statusFilter = 'EN_PREPARATION' AND (o.status = 'IN_PREPARATION' OR o.status = 'EN_PRÉPARATION')))";
                }
            }

            // Source filters match several spellings stored in order_source. ALL or a blank value
            // adds no condition.
            if (!string.IsNullOrWhiteSpace(sourceFilter) && sourceFilter != "ALL")
            {
                if (sourceFilter == "WAITER" || sourceFilter == "SERVEUR")
                {
                    // Waiter orders are also recognised by any non-empty server name, even when
                    // their source column says something else.
                    sql += " AND (o.order_source IN ('WAITER', 'SERVEUR', 'SERVER') OR (o.server_name IS NOT NULL AND o.server_name != ''))";
                }
                else if (sourceFilter == "KIOSK" || sourceFilter == "BORNE")
                {
                    // Kiosk orders are also recognised by an order number beginning with BORNE or
                    // KIO.
                    sql += " AND (o.order_source IN ('KIOSK', 'BORNE') OR o.order_number LIKE 'BORNE%' OR o.order_number LIKE 'KIO%')";
                }
                else if (sourceFilter == "WEB")
                {
                    // The web filter groups four source values that mean remote ordering.
                    sql += " AND (o.order_source IN ('WEB', 'CLIENT', 'DISTANCE', 'ONLINE'))";
                }
                else
                {
                    // Any other source value must match order_source exactly.
                    sql += " AND o.order_source = @sourceFilter";
                }
            }

            if (!string.IsNullOrWhiteSpace(query))
            {
                // The text is matched as a substring against these columns and against created_at
                // formatted as hour and minute or as day/month/year. Typing a time such as 14:3 or
                // part of a date therefore finds orders by when they were created.
                sql += @" AND (
                    o.order_number LIKE @q 
                    OR o.table_number LIKE @q 
                    OR o.server_name LIKE @q 
                    OR o.cashier_name LIKE @q 
                    OR o.customer_name LIKE @q 
                    OR o.notes LIKE @q
                    OR strftime('%H:%M', o.created_at) LIKE @q
                    OR strftime('%d/%m/%Y', o.created_at) LIKE @q
                )";
            }

            // The limit is bound as a parameter. Sorting before LIMIT makes the kept rows the
            // newest ones.
            sql += " ORDER BY o.created_at DESC LIMIT @limit;";

            // Every parameter is always bound, even when its clause was not added. With no query,
            // q is just two percent signs and is never used.
            var orders = conn.Query<Order>(sql, new { 
                tenantId = tenantId.ToString(), 
                statusFilter = statusFilter,
                sourceFilter = sourceFilter,
                q = "%" + query + "%", 
                limit 
            }).ToList();

            // The item query per order loads only the columns the list screen shows, so fields
            // such as tax, SKU and delivered quantity stay at their defaults.
            foreach (var o in orders)
            {
                var itemsSql = @"
                    SELECT id AS Id, order_id AS OrderId, product_id AS ProductId, product_name AS ProductName,
                           quantity AS Quantity, unit_price AS UnitPrice, total_line AS TotalLine, notes AS Notes
                    FROM order_items WHERE order_id = @id;";
                o.Items = conn.Query<OrderItem>(itemsSql, new { id = o.Id.ToString() }).ToList();
            }

            return orders;
        }
        /// <summary>
        /// Counts a tenant's orders that are still unpaid and not in a final status, optionally for
        /// one store. It uses the same criteria as the waiting filter in SearchOrdersFast.
        /// </summary>
        public int GetPendingOrdersCount(Guid tenantId, Guid? storeId = null)
        {
            try
            {
                using var conn = _context.CreateConnection();
                string sql = @"
                    SELECT COUNT(*) FROM orders 
                    WHERE tenant_id = @tenantId
                      AND (@storeId IS NULL OR store_id = @storeId)
                      AND (payment_status NOT IN ('PAYÉ', 'PAYE'))
                      AND status NOT IN ('ANNULÉE', 'REFUSÉE', 'CANCELLED', 'TERMINÉE');";

                return conn.ExecuteScalar<int>(sql, new { tenantId = tenantId.ToString(), storeId = storeId?.ToString() });
            }
            catch
            {
                // Any failure, whether connecting or querying, is reported as zero pending orders
                // and not as an exception.
                return 0;
            }
        }
    }
}
