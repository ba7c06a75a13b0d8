/*
 * Audits the sales data over a single SQLite connection and gathers the results into one
 * SalesAuditReport. It first counts and sums POS sales, invoices, finished orders and the unified
 * sales view, then runs three integrity checks on sales: missing item lines, sub-totals that
 * differ from their line sums, and finished sales without payments. Every query is built with the
 * same store filter. Each check adds one message to either AuditPassedChecks or AuditWarnings, in
 * step order. Only the unified-view step catches its own failure; an exception in any other query
 * leaves RunFullAudit without returning a report.
 */
using System;
using Microsoft.Data.Sqlite;
using Dapper;
using BravoLia.Persistence;

namespace BravoLia.Application
{
    public class SalesIntegrityAuditService
    {
        private readonly SqliteDatabaseContext _context;

        public SalesIntegrityAuditService(SqliteDatabaseContext context)
        {
            _context = context;
        }

        /// <summary>
        /// Pass null or Guid.Empty to audit every store. The steps run one after another on the
        /// same connection and share nothing except the filter and the report.
        /// </summary>
        public SalesAuditReport RunFullAudit(Guid? storeId = null)
        {
            var report = new SalesAuditReport();

            // The connection stays open for all seven queries and is disposed before the report is
            // returned.
            using (var conn = _context.CreateConnection())
            {
                // An empty Guid is treated like no store, so the audit covers every store. With a
                // real store, rows whose store_id is NULL or empty are still counted in steps 1 to
                // 7.
                string? storeFilter = (storeId.HasValue && storeId.Value != Guid.Empty) 
                    ? storeId.Value.ToString() 
                    : null;

                // 1. Sales (POS) totals
                var salesSummary = conn.QueryFirstOrDefault(@"
                SELECT 
                    COUNT(*) AS TotalCount,
                    COALESCE(SUM(total_amount), 0.0) AS TotalRev,
                    COALESCE(SUM(CASE WHEN status IN ('COMPLETED', 'PAID', 'VALIDATED') THEN 1 ELSE 0 END), 0) AS CompletedCount,
                    COALESCE(SUM(CASE WHEN status = 'CREDIT' THEN 1 ELSE 0 END), 0) AS CreditCount,
                    COALESCE(SUM(CASE WHEN status = 'CANCELLED' THEN 1 ELSE 0 END), 0) AS CancelledCount,
                    COALESCE(SUM(CASE WHEN status = 'REFUNDED' THEN 1 ELSE 0 END), 0) AS RefundedCount
                FROM sales
                WHERE (@storeFilter IS NULL OR store_id = @storeFilter OR store_id IS NULL OR store_id = '');",
                    new { storeFilter });

                // An aggregate without GROUP BY returns one row even on an empty table, so the
                // fields get counts of 0 and a revenue of 0.0. The ?? 0 guards null columns, and
                // Convert turns SQLite's 64-bit integers and doubles into int and decimal.
                if (salesSummary is not null)
                {
                    // TotalPosRevenue sums every status, including cancelled and refunded sales. A
                    // sale with a status outside the four groups is counted only in TotalPosSales.
                    // Status comparisons are case-sensitive under SQLite's default collation.
                    report.TotalPosSales = Convert.ToInt32(salesSummary.TotalCount ?? 0);
                    report.TotalPosRevenue = Convert.ToDecimal(salesSummary.TotalRev ?? 0);
                    report.CompletedSalesCount = Convert.ToInt32(salesSummary.CompletedCount ?? 0);
                    report.CreditSalesCount = Convert.ToInt32(salesSummary.CreditCount ?? 0);
                    report.CancelledSalesCount = Convert.ToInt32(salesSummary.CancelledCount ?? 0);
                    report.RefundedSalesCount = Convert.ToInt32(salesSummary.RefundedCount ?? 0);
                }

                // 2. Invoices totals
                var invoicesSummary = conn.QueryFirstOrDefault(@"
                SELECT 
                    COUNT(*) AS TotalCount,
                    COALESCE(SUM(total_amount), 0.0) AS TotalRev
                FROM invoices
                WHERE (@storeFilter IS NULL OR store_id = @storeFilter OR store_id IS NULL OR store_id = '');",
                    new { storeFilter });

                // Invoices are counted and summed whatever their status.
                if (invoicesSummary is not null)
                {
                    report.TotalInvoices = Convert.ToInt32(invoicesSummary.TotalCount ?? 0);
                    report.TotalInvoicesRevenue = Convert.ToDecimal(invoicesSummary.TotalRev ?? 0);
                }

                // 3. Orders totals
                var ordersSummary = conn.QueryFirstOrDefault(@"
                SELECT 
                    COUNT(*) AS TotalCount,
                    COALESCE(SUM(total_amount), 0.0) AS TotalRev
                FROM orders
                WHERE status IN ('LIVRE', 'TERMINE', 'PAYE', 'COMPLETED', 'DELIVERED')
                  AND (@storeFilter IS NULL OR store_id = @storeFilter OR store_id IS NULL OR store_id = '');",
                    new { storeFilter });

                // Only orders in the five listed statuses enter the count and the revenue.
                if (ordersSummary is not null)
                {
                    report.TotalCompletedOrders = Convert.ToInt32(ordersSummary.TotalCount ?? 0);
                    report.TotalOrdersRevenue = Convert.ToDecimal(ordersSummary.TotalRev ?? 0);
                }

                // 4. Verification of the unified universal view vw_unified_sales
                try
                {
                    // If the view is missing or broken, the query throws. The catch turns that
                    // into a warning, so the later checks still run and the unified totals keep
                    // whatever values the report already held.
                    var unifiedSummary = conn.QueryFirstOrDefault(@"
                    SELECT 
                        COUNT(*) AS TotalCount,
                        COALESCE(SUM(total_amount), 0.0) AS TotalRev
                    FROM vw_unified_sales
                    WHERE (@storeFilter IS NULL OR store_id = @storeFilter OR store_id IS NULL OR store_id = '');",
                        new { storeFilter });

                    if (unifiedSummary is not null)
                    {
                        report.TotalUnifiedSales = Convert.ToInt32(unifiedSummary.TotalCount ?? 0);
                        report.TotalUnifiedRevenue = Convert.ToDecimal(unifiedSummary.TotalRev ?? 0);
                        // N3 prints three decimals with the current culture's separators; for
                        // example, 1234.5 becomes "1,234.500" under an English culture.
                        report.AuditPassedChecks.Add($"Vue unifiée active : {report.TotalUnifiedSales} ventes consolidées pour {report.TotalUnifiedRevenue:N3} DT.");
                    }
                }
                catch (Exception ex)
                {
                    report.AuditWarnings.Add($"Vue unifiée vw_unified_sales non disponible: {ex.Message}");
                }

                // 5. Audit Check: Sales without any sale_items lines
                var orphanedSalesCount = conn.ExecuteScalar<int>(@"
                SELECT COUNT(*) FROM sales s
                WHERE NOT EXISTS (SELECT 1 FROM sale_items si WHERE si.sale_id = s.id)
                  AND (@storeFilter IS NULL OR s.store_id = @storeFilter OR s.store_id IS NULL OR s.store_id = '');",
                    new { storeFilter });

                // A sale counts as orphaned when no sale_items row references its id.
                report.OrphanedSalesCount = orphanedSalesCount;
                if (orphanedSalesCount == 0)
                {
                    report.AuditPassedChecks.Add("Intégrité des lignes : 100% des ventes possèdent des articles rattachés.");
                }
                else
                {
                    report.AuditWarnings.Add($"Avertissement : {orphanedSalesCount} vente(s) enregistrée(s) sans articles dans sale_items.");
                }

                // 6. Check totals mismatch: Sale sub_total vs sum of sale_items total_line
                var mismatchedTotalsCount = conn.ExecuteScalar<int>(@"
                SELECT COUNT(*) FROM (
                    SELECT s.id, s.sub_total, COALESCE(SUM(si.total_line), 0.0) AS CalculatedLineTotal
                    FROM sales s
                    LEFT JOIN sale_items si ON si.sale_id = s.id
                    WHERE (@storeFilter IS NULL OR s.store_id = @storeFilter OR s.store_id IS NULL OR s.store_id = '')
                    GROUP BY s.id, s.sub_total
                    HAVING ABS(s.sub_total - COALESCE(SUM(si.total_line), 0.0)) > 0.01
                );",
                    new { storeFilter });

                report.MismatchedTotalsCount = mismatchedTotalsCount;
                if (mismatchedTotalsCount == 0)
                {
                    report.AuditPassedChecks.Add("Cohérence financière : Les totaux des lignes correspondent exactement aux montants des tickets.");
                }
                else
                {
                    report.AuditWarnings.Add($"Alerte : {mismatchedTotalsCount} vente(s) présentent un écart entre la somme des lignes et le sous-total.");
                }

                // 7. Audit Check: Sales vs sale_payments coverage
                var missingPaymentsCount = conn.ExecuteScalar<int>(@"
                SELECT COUNT(*) FROM sales s
                WHERE s.status IN ('COMPLETED', 'PAID')
                  AND NOT EXISTS (SELECT 1 FROM sale_payments sp WHERE sp.sale_id = s.id)
                  AND (@storeFilter IS NULL OR s.store_id = @storeFilter OR s.store_id IS NULL OR s.store_id = '');",
                    new { storeFilter });

                // Only COMPLETED and PAID sales are checked; VALIDATED sales, which step 1 counts
                // as completed, are left out. A single sale_payments row is enough to pass.
                report.MissingPaymentsCount = missingPaymentsCount;
                if (missingPaymentsCount == 0)
                {
                    report.AuditPassedChecks.Add("Traçabilité des règlements : 100% des ventes finalisées possèdent un moyen de paiement auditable.");
                }
                else
                {
                    // Although the message is worded as information, it still goes into
                    // AuditWarnings.
                    report.AuditWarnings.Add($"Info : {missingPaymentsCount} vente(s) historique(s) sans enregistrement distinct dans sale_payments.");
                }
            }

            // The report is returned whether it contains only passed checks, only warnings, or a
            // mix of both.
            return report;
        }
    }
}
