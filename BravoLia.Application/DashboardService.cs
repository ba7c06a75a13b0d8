/*
 * Computes one store's dashboard figures for the current UTC day. It runs three SQL queries on a
 * single SQLite connection and adds the pending count from the sync queue repository. Sales count,
 * turnover and margin include only completed sales created since UTC midnight. The low-stock count
 * covers only products that track stock.
 */
using System;
using Dapper;
using BravoLia.Persistence;
using BravoLia.Persistence.Repositories;

namespace BravoLia.Application;

public class DashboardService
{
    private readonly SqliteDatabaseContext _context;
    private readonly SyncQueueRepository _syncRepo;

    public DashboardService(SqliteDatabaseContext context, SyncQueueRepository syncRepo)
    {
        _context = context;
        _syncRepo = syncRepo;
    }

    /// <summary>
    /// The day boundary is passed as an ISO round-trip string, so the created_at filters rely on
    /// dates being stored in that same sortable text format.
    /// </summary>
    public DashboardKPIs GetKPIs(Guid storeId, Guid terminalId)
    {
        // The connection is disposed at the end of this block, after the sync count and the result
        // object are built.
        using (var connection = _context.CreateConnection())
        {
            // Date du jour à minuit (00:00:00)
            var todayStart = DateTime.UtcNow.Date.ToString("o");

            // 1. Calcul du Chiffre d'Affaires net, du nombre de tickets et CA Moyen du jour
            var salesData = connection.QueryFirstOrDefault(@"
                SELECT COUNT(*) AS count, COALESCE(SUM(total_amount), 0) AS total 
                FROM sales 
                WHERE store_id = @sId AND created_at >= @today AND status = 'COMPLETED';", 
                new { sId = storeId.ToString(), today = todayStart });

            // The ?? 0 fallbacks turn a missing row or null column into zero before conversion.
            int salesCount = Convert.ToInt32(salesData?.count ?? 0);
            decimal dailyTurnover = Convert.ToDecimal(salesData?.total ?? 0);
            // For example, 1,250 over 10 sales gives an average basket of 125; with no sales it is
            // 0 instead of a division by zero.
            decimal averageBasket = salesCount > 0 ? (dailyTurnover / salesCount) : 0;

            // 2. Calcul de la Marge Brute Dynamique (PMP d'Inventaire)
            var marginData = connection.QueryFirstOrDefault(@"
                SELECT 
                    COALESCE(SUM(si.total_line), 0) AS revenue,
                    COALESCE(SUM(si.unit_cost_pmp * si.quantity), 0) AS cost,
                    COALESCE(SUM(si.quantity), 0) AS qty
                FROM sale_items si
                JOIN sales s ON si.sale_id = s.id
                WHERE s.store_id = @sId AND s.created_at >= @today AND s.status = 'COMPLETED';", 
                new { sId = storeId.ToString(), today = todayStart });

            decimal revenueTotal = Convert.ToDecimal(marginData?.revenue ?? 0);
            decimal costTotal = Convert.ToDecimal(marginData?.cost ?? 0);
            decimal itemsSold = Convert.ToDecimal(marginData?.qty ?? 0);
            
            // For example, revenue 200 and cost 150 give a margin of 50 and a rate of 25 percent;
            // zero revenue gives a rate of 0.
            decimal grossMargin = revenueTotal - costTotal;
            decimal grossMarginRate = revenueTotal > 0 ? (grossMargin / revenueTotal * 100) : 0;

            // 3. Stocks Critiques de Réapprovisionnement
            int lowStockCount = connection.ExecuteScalar<int>(@"
                SELECT COUNT(*) 
                FROM stocks s
                JOIN products p ON s.product_id = p.id
                WHERE s.store_id = @sId AND s.current_quantity <= s.min_quantity AND p.track_stock = 1;",
                new { sId = storeId.ToString() });

            // 4. File d'attente des éléments à synchroniser
            int pendingSyncCount = _syncRepo.GetPendingCount();

            // SyncStatus depends only on the pending count: any queued item yields
            // OFFLINE_PENDING.
            return new DashboardKPIs
            {
                DailyTurnover = dailyTurnover,
                SalesCount = salesCount,
                AverageBasket = averageBasket,
                GrossMarginAmount = grossMargin,
                GrossMarginRate = grossMarginRate,
                ItemsSold = itemsSold,
                LowStockCount = lowStockCount,
                PendingSyncCount = pendingSyncCount,
                SyncStatus = pendingSyncCount == 0 ? "ONLINE_SYNCED" : "OFFLINE_PENDING"
            };
        }
    }
}
