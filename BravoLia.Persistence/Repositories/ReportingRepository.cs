/*
 * Builds reporting read models from a SQLite store with Dapper. The dashboard method runs several
 * independent aggregate queries on one connection, covering today's sales, margin, open cash
 * session, order, delivery, stock and sync counts, and a top-five product list, then packs the
 * results into a DashboardSummary. The restaurant card method groups card transactions by
 * operator. The detailed report loads the filtered sale headers first, then fetches all their
 * items and payments in two batch queries and joins them in memory. It also derives quantities,
 * PMP cost, an item summary and a payment badge for each sale.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using Dapper;
using BravoLia.Core.Models;

namespace BravoLia.Persistence.Repositories;

public partial class ReportingRepository
{
    /// <summary>
    /// Source of connections; each public method opens its own connection and disposes it before
    /// returning, so no connection outlives a call.
    /// </summary>
    private readonly SqliteDatabaseContext _context;

    public ReportingRepository(SqliteDatabaseContext context)
    {
        _context = context;
    }

    /// <summary>
    /// Récupère les statistiques consolidées du Dashboard en temps réel.
    /// </summary>
    public DashboardSummary GetDashboardSummary(Guid storeId, Guid terminalId)
    {
        // Every dashboard query below runs on this single connection, which is disposed when the
        // method returns.
        using var connection = _context.CreateConnection();
        // The day is taken in UTC and compared with SQLite date(created_at), so a sale is counted
        // by its UTC calendar day.
        var today = DateTime.UtcNow.ToString("yyyy-MM-dd");

        // 1. CA du jour et nombre de tickets du jour
        const string todaySalesSql = @"
                SELECT 
                    COALESCE(SUM(total_amount), 0) AS Turnover,
                    COUNT(*) AS Count
                FROM sales 
                WHERE (@storeId = '00000000-0000-0000-0000-000000000000' OR store_id = @storeId OR store_id IS NULL OR store_id = '') AND status = 'COMPLETED' AND date(created_at) = @today;";

        // The aggregate query always yields one row, and COALESCE turns an empty day into 0; the
        // null checks and Convert calls cover the row being absent and whatever numeric type the
        // provider hands back.
        var todayRow = connection.QueryFirstOrDefault<dynamic>(todaySalesSql, new { storeId = storeId.ToString(), today = today });
        decimal dailyTurnover = Convert.ToDecimal(todayRow?.Turnover ?? 0);
        int dailySalesCount = Convert.ToInt32(todayRow?.Count ?? 0);

        // Guarded against zero sales; e.g. 150 turnover over 3 tickets gives an average basket of
        // 50.
        decimal averageBasket = dailySalesCount > 0 ? (dailyTurnover / dailySalesCount) : 0m;

        // 2. Marge Brute du jour (Turnover des lignes - Coût PMP total des lignes)
        const string grossMarginSql = @"
                SELECT 
                    COALESCE(SUM((si.unit_price - si.unit_cost_pmp) * si.quantity), 0) AS MarginAmount
                FROM sale_items si
                JOIN sales s ON si.sale_id = s.id
                WHERE (@storeId = '00000000-0000-0000-0000-000000000000' OR s.store_id = @storeId OR s.store_id IS NULL OR s.store_id = '') AND s.status = 'COMPLETED' AND date(s.created_at) = @today;";

        var marginRow = connection.QueryFirstOrDefault<dynamic>(grossMarginSql, new { storeId = storeId.ToString(), today = today });
        decimal grossMarginAmount = Convert.ToDecimal(marginRow?.MarginAmount ?? 0);
        // Margin as a percentage of daily turnover; e.g. 30 margin on 150 turnover gives 20. With
        // zero turnover the rate is 0 rather than a division error.
        decimal grossMarginRate = dailyTurnover > 0 ? (grossMarginAmount / dailyTurnover) * 100m : 0m;

        // 3. Fond de caisse de la session ouverte
        const string activeSessionSql = @"SELECT * FROM cash_sessions WHERE terminal_id = @terminalId AND status = 'OPEN' ORDER BY opening_at DESC LIMIT 1;";
        // Picks the most recently opened OPEN session for this terminal; only its opening amount
        // is reported, not a running balance.
        var activeSession = connection.QueryFirstOrDefault<BravoLia.Core.Models.CashSession>(activeSessionSql, new { terminalId = terminalId.ToString() });
        decimal activeCashDrawerAmount = activeSession?.OpeningAmount ?? 0m;

        // 4. Restauration & Livraison
        const string activeOrdersSql = @"SELECT COUNT(*) FROM orders WHERE status = 'CONFIRMÉE' OR status = 'EN_PRÉPARATION';";
        // Counts orders across the whole database with no store condition; the accented status
        // literals must match the stored values exactly.
        int activeOrdersCount = connection.ExecuteScalar<int>(activeOrdersSql);

        const string pendingDeliveriesSql = @"SELECT COUNT(*) FROM deliveries WHERE status = 'À_PRÉPARER' OR status = 'EN_LIVRAISON';";
        int pendingDeliveriesCount = connection.ExecuteScalar<int>(pendingDeliveriesSql);

        // 5. Alertes & Sync
        const string lowStockSql = @"SELECT COUNT(*) FROM stocks s JOIN products p ON s.product_id = p.id WHERE (@storeId = '00000000-0000-0000-0000-000000000000' OR s.store_id = @storeId OR s.store_id IS NULL OR s.store_id = '') AND s.current_quantity <= s.min_quantity AND p.track_stock = 1;";
        // A stock row counts as an alert when its quantity is at or below the minimum (5 against a
        // minimum of 5 counts), and only for products with track_stock = 1.
        int lowStockAlertsCount = connection.ExecuteScalar<int>(lowStockSql, new { storeId = storeId.ToString() });

        const string syncPendingSql = @"SELECT COUNT(*) FROM sync_queue WHERE status = 'PENDING';";
        // Global count of queue entries still in PENDING, not filtered by store or terminal.
        int syncQueuePendingCount = connection.ExecuteScalar<int>(syncPendingSql);

        // 6. Top 5 des produits
        const string topProductsSql = @"
                SELECT 
                    si.product_name AS ProductName,
                    SUM(si.quantity) AS TotalQuantitySold,
                    SUM(si.total_line) AS TotalRevenue
                FROM sale_items si
                JOIN sales s ON si.sale_id = s.id
                WHERE (@storeId = '00000000-0000-0000-0000-000000000000' OR s.store_id = @storeId OR s.store_id IS NULL OR s.store_id = '') AND s.status = 'COMPLETED'
                GROUP BY si.product_id
                ORDER BY TotalQuantitySold DESC
                LIMIT 5;";

        // Unlike the daily queries, this one has no date condition, so products are ranked over
        // all completed sales; rows are grouped by product_id, and the name comes from one of that
        // product's lines.
        var topProducts = connection.Query<TopProductItem>(topProductsSql, new { storeId = storeId.ToString() }).ToList();

        return new DashboardSummary
        {
            DailyTurnover = dailyTurnover,
            DailySalesCount = dailySalesCount,
            AverageBasket = averageBasket,
            GrossMarginAmount = grossMarginAmount,
            GrossMarginRate = grossMarginRate,
            ActiveCashDrawerAmount = activeCashDrawerAmount,
            ActiveOrdersCount = activeOrdersCount,
            PendingDeliveriesCount = pendingDeliveriesCount,
            LowStockAlertsCount = lowStockAlertsCount,
            SyncQueuePendingCount = syncQueuePendingCount,
            LicenseStatus = "ACTIVE",
            OfflineGraceDaysRemaining = 30,
            TopProducts = topProducts
        };
    }

    // =========================================================================
    // REPORTING DE CARTES DE RESTAURATION
    // =========================================================================

    public IEnumerable<object> GetRestaurantCardSalesSummary(Guid storeId, DateTime? startDate = null, DateTime? endDate = null)
    {
        using var connection = _context.CreateConnection();
        const string sql = @"
                SELECT 
                    operator_code AS OperatorCode,
                    operator_name AS OperatorName,
                    COUNT(*) AS TransactionCount,
                    COALESCE(SUM(gross_amount), 0) AS TotalGrossAmount,
                    COALESCE(SUM(commission_amount), 0) AS TotalCommissionAmount,
                    COALESCE(SUM(net_amount), 0) AS TotalNetAmount
                FROM restaurant_card_transactions
                WHERE (@storeId = '00000000-0000-0000-0000-000000000000' OR store_id = @storeId)
                  AND status = 'COMPLETED'
                  AND (@startDate IS NULL OR created_at >= @startDate)
                  AND (@endDate IS NULL OR created_at <= @endDate)
                GROUP BY operator_code, operator_name
                ORDER BY TotalGrossAmount DESC;";

        // Optional bounds are sent as ISO 8601 round-trip strings and compared as text with
        // created_at; a null bound makes its condition true, so that side is unbounded.
        return connection.Query<dynamic>(sql, new { 
            storeId = storeId.ToString(), 
            startDate = startDate?.ToString("o"), 
            endDate = endDate?.ToString("o") 
        });
    }

    // =========================================================================
    // RAPPORT UNIVERSEL DETAILLÉ DES VENTES & MARGES
    // =========================================================================

    public IEnumerable<DetailedSaleReportRow> GetDetailedSalesReport(UniversalReportFilter filter)
    {
        using var connection = _context.CreateConnection();

        // Only the date parts are kept so the range includes the whole end day when compared
        // against yyyy-MM-dd values.
        var startDateStr = filter.StartDate.Date.ToString("yyyy-MM-dd");
        var endDateStr = filter.EndDate.Date.ToString("yyyy-MM-dd");
        // A missing StoreId becomes the same sentinel string the query's first store condition
        // tests, which lifts the store filter.
        var storeIdStr = filter.StoreId?.ToString() ?? "00000000-0000-0000-0000-000000000000";
        // A null or Guid.Empty id becomes null, and the matching "@x IS NULL" condition then
        // disables that filter.
        var userIdStr = (filter.UserId == null || filter.UserId == Guid.Empty) ? null : filter.UserId.Value.ToString();
        var customerIdStr = (filter.CustomerId == null || filter.CustomerId == Guid.Empty) ? null : filter.CustomerId.Value.ToString();
        var productIdStr = (filter.ProductId == null || filter.ProductId == Guid.Empty) ? null : filter.ProductId.Value.ToString();
        // A blank method or the value "ALL" means no payment filter.
        var paymentMethodStr = (!string.IsNullOrWhiteSpace(filter.PaymentMethod) && filter.PaymentMethod != "ALL") ? filter.PaymentMethod : null;
        var queryStr = !string.IsNullOrWhiteSpace(filter.SearchQuery) ? filter.SearchQuery.Trim() : null;

        // The date test accepts a match from either date() or the first ten characters of
        // created_at. The payment filter matches exactly or as a substring. PrimaryPaymentMethod
        // here is just whichever payment row SQLite returns first, and it is replaced below when
        // payments are found.
        const string saleHeadersSql = @"
                SELECT 
                    s.id AS Id,
                    s.document_number AS DocumentNumber,
                    s.created_at AS CreatedAt,
                    s.customer_id AS CustomerId,
                    COALESCE(c.name, 'Client Passager') AS CustomerName,
                    COALESCE(c.loyalty_points, 0) AS LoyaltyPoints,
                    s.user_id AS UserId,
                    COALESCE(u.full_name, 'Administrateur') AS UserName,
                    (SELECT method FROM sale_payments WHERE sale_id = s.id LIMIT 1) AS PrimaryPaymentMethod,
                    s.sub_total AS SubTotal,
                    s.discount_total AS DiscountTotal,
                    s.tax_total AS TaxTotal,
                    s.total_amount AS TotalAmount,
                    s.status AS Status
                FROM sales s
                LEFT JOIN customers c ON s.customer_id = c.id
                LEFT JOIN users u ON s.user_id = u.id
                WHERE s.status IN ('COMPLETED', 'PAID', 'VALIDATED', 'CREDIT', 'PARTIALLY_PAID')
                  AND (date(s.created_at) BETWEEN @startDateStr AND @endDateStr 
                       OR substr(s.created_at, 1, 10) BETWEEN @startDateStr AND @endDateStr)
                  AND (@storeId = '00000000-0000-0000-0000-000000000000' OR s.store_id = @storeId OR s.store_id IS NULL OR s.store_id = '')
                  AND (@userId IS NULL OR s.user_id = @userId)
                  AND (@customerId IS NULL OR s.customer_id = @customerId)
                  AND (@paymentMethod IS NULL OR EXISTS (SELECT 1 FROM sale_payments sp WHERE sp.sale_id = s.id AND (sp.method = @paymentMethod OR sp.method LIKE '%' || @paymentMethod || '%')))
                  AND (@productId IS NULL OR EXISTS (SELECT 1 FROM sale_items si WHERE si.sale_id = s.id AND si.product_id = @productId))
                  AND (@query IS NULL OR s.document_number LIKE '%' || @query || '%' OR c.name LIKE '%' || @query || '%' OR u.full_name LIKE '%' || @query || '%')
                ORDER BY s.created_at DESC;";

        var sales = connection.Query<DetailedSaleReportRow>(saleHeadersSql, new
        {
            startDateStr,
            endDateStr,
            storeId = storeIdStr,
            userId = userIdStr,
            customerId = customerIdStr,
            paymentMethod = paymentMethodStr,
            productId = productIdStr,
            query = queryStr
        }).ToList();

        // Stopping here keeps the batch queries from being built with an empty IN list.
        if (sales.Count == 0) return sales;

        var saleIds = sales.Select(s => s.Id.ToString()).ToList();
        // Produces the inner part of a quoted list; ids A and B become A','B, which the
        // surrounding quotes turn into IN ('A','B').
        var saleIdsJoined = string.Join("','", saleIds);

        var itemsSql = $@"SELECT sale_id AS SaleId, COALESCE(product_name, '') AS ProductName, COALESCE(quantity, 0) AS Quantity, COALESCE(unit_cost_pmp, 0) AS UnitCostPmp, COALESCE(total_line, 0) AS TotalLine FROM sale_items WHERE sale_id IN ('{saleIdsJoined}');";
        // One query loads the lines of every selected sale instead of one query per sale.
        var allItems = connection.Query<SaleItemReportDto>(itemsSql).ToList();

        var paymentsSql = $@"SELECT sale_id AS SaleId, COALESCE(method, 'Espèces') AS Method, COALESCE(amount, 0) AS Amount FROM sale_payments WHERE sale_id IN ('{saleIdsJoined}');";
        var allPayments = connection.Query<SalePaymentReportDto>(paymentsSql).ToList();

        // Keys are the stored sale_id text, so a lookup only hits when that text equals
        // sale.Id.ToString().
        var itemsGroup = allItems.GroupBy(i => i.SaleId).ToDictionary(g => g.Key, g => g.ToList());
        var paymentsGroup = allPayments.GroupBy(p => p.SaleId).ToDictionary(g => g.Key, g => g.ToList());

        foreach (var sale in sales)
        {
            var idStr = sale.Id.ToString();
            
            // Sales with no item rows keep the default counts, cost and summary of the row object.
            if (itemsGroup.TryGetValue(idStr, out var itemsList))
            {
                sale.ItemCount = itemsList.Count;
                decimal totalQuantity = 0m;
                decimal totalCostPmp = 0m;

                foreach (var item in itemsList)
                {
                    totalQuantity += item.Quantity;
                    // PMP cost is quantity times unit cost per line; e.g. 2 × 3.50 plus 1 × 4
                    // gives 11.
                    totalCostPmp += (item.Quantity * item.UnitCostPmp);
                }

                sale.TotalQuantity = totalQuantity;
                sale.TotalCostPmp = totalCostPmp;

                // Shows at most three lines, with quantities formatted without trailing zeros;
                // five lines give something like "A (x2), B (x1.5), C (x1) +2 autres".
                var summaryNames = itemsList.Take(3).Select(i => $"{i.ProductName} (x{i.Quantity:0.##})");
                sale.ItemsSummary = string.Join(", ", summaryNames);
                if (itemsList.Count > 3)
                {
                    sale.ItemsSummary += $" +{itemsList.Count - 3} autres";
                }
            }

            if (paymentsGroup.TryGetValue(idStr, out var paymentsList) && paymentsList.Count > 0)
            {
                // A single payment shows its own method; two or more turn the sale into MIXTE with
                // the count in the badge.
                if (paymentsList.Count == 1)
                {
                    var method = paymentsList[0].Method ?? "Espèces";
                    sale.PrimaryPaymentMethod = method;
                    sale.PaymentBadge = GetPaymentBadgeLabel(method);
                    sale.PaymentBadgeColor = GetPaymentBadgeColor(method);
                }
                else
                {
                    sale.PrimaryPaymentMethod = "MIXTE";
                    sale.PaymentBadge = "⚡ Mixte (" + paymentsList.Count + ")";
                    sale.PaymentBadgeColor = "#8B5CF6"; // Purple
                }
            }
            else
            {
                // With no payment rows, the value from the header subquery is kept if there is
                // one, otherwise the method defaults to Espèces.
                var method = sale.PrimaryPaymentMethod ?? "Espèces";
                sale.PrimaryPaymentMethod = method;
                sale.PaymentBadge = GetPaymentBadgeLabel(method);
                sale.PaymentBadgeColor = GetPaymentBadgeColor(method);
            }
        }

        return sales;
    }

    /// <summary>
    /// Maps a free-text method to a display label by case-insensitive substring tests in a fixed
    /// order, so the first rule that matches wins. For example "credit card" becomes "CREDIT CARD",
    /// matches CARD before the CREDIT rule and yields the card label. Anything unmatched gets the
    /// cash emoji followed by the raw method text.
    /// </summary>
    private static string GetPaymentBadgeLabel(string method)
    {
        var m = (method ?? "").ToUpperInvariant();
        if (m.Contains("CASH") || m.Contains("ESP")) return "💵 Espèces";
        if (m.Contains("CARD") || m.Contains("CARTE") || m.Contains("TPE") || m.Contains("CB")) return "💳 Carte / TPE";
        if (m.Contains("CHECK") || m.Contains("CHEQUE") || m.Contains("CHÈQUE")) return "📝 Chèque";
        if (m.Contains("TRANSFER") || m.Contains("VIREMENT")) return "🔄 Virement";
        if (m.Contains("CREDIT") || m.Contains("CRÉDIT") || m.Contains("DETTE")) return "📑 À Crédit";
        if (m.Contains("MIX")) return "⚡ Mixte";
        return "💵 " + method;
    }
}
