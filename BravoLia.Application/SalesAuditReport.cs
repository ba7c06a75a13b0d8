/*
 * Holds the counts and messages of a sales consistency check: totals for POS sales, invoices,
 * completed orders and a unified figure, sales per status, and counts of orphaned sales,
 * mismatched totals and missing payments, with lists of warnings and passed checks.
 */
using System;
using BravoLia.Core.Models;

namespace BravoLia.Application
{
    public class SalesAuditReport
    {
        public int TotalPosSales { get; set; }
        public decimal TotalPosRevenue { get; set; }

        public int TotalInvoices { get; set; }
        public decimal TotalInvoicesRevenue { get; set; }

        public int TotalCompletedOrders { get; set; }
        public decimal TotalOrdersRevenue { get; set; }

        public int TotalUnifiedSales { get; set; }
        public decimal TotalUnifiedRevenue { get; set; }

        public int CompletedSalesCount { get; set; }
        public int CreditSalesCount { get; set; }
        public int CancelledSalesCount { get; set; }
        public int RefundedSalesCount { get; set; }

        public int OrphanedSalesCount { get; set; }
        public int MismatchedTotalsCount { get; set; }
        public int MissingPaymentsCount { get; set; }

        /// <summary>
        /// Only orphaned and mismatched counts decide health; a nonzero MissingPaymentsCount still
        /// leaves the report healthy.
        /// </summary>
        public bool IsHealthy => OrphanedSalesCount == 0 && MismatchedTotalsCount == 0;
        /// <summary>
        /// Defaults to creation time in UTC, and both lists start empty so callers can add entries
        /// without null checks.
        /// </summary>
        public DateTime GeneratedAt { get; set; } = DateTime.UtcNow;
        public System.Collections.Generic.List<string> AuditWarnings { get; set; } = new System.Collections.Generic.List<string>();
        public System.Collections.Generic.List<string> AuditPassedChecks { get; set; } = new System.Collections.Generic.List<string>();
    }
}
