/*
 * Carries one cash session's figures for reporting: its identity and opening amount, sales totals
 * and counts, refunds, amounts per payment method, cash-drawer flows, the expected cash in the
 * drawer and a per-method breakdown list. It holds only settable properties and computes nothing
 * itself, so every figure is whatever the code that fills it assigns.
 */
using System;
using System.Collections.Generic;
using BravoLia.Core.Models;

namespace BravoLia.Application
{
    public class SessionMetrics
    {
        public Guid SessionId { get; set; }
        public string SessionNumber { get; set; } = string.Empty;

        public decimal OpeningAmount { get; set; }
        public DateTime OpeningAt { get; set; }

        public decimal TotalSalesAmount { get; set; }
        public decimal NetSalesAmount { get; set; }
        public decimal TotalTaxAmount { get; set; }
        public decimal TotalDiscounts { get; set; }
        public int TotalSalesCount { get; set; }
        public int TotalItemsSold { get; set; }

        public decimal TotalRefundsAmount { get; set; }
        public int TotalRefundsCount { get; set; }

        public decimal CashSalesAmount { get; set; }
        public decimal CardSalesAmount { get; set; }
        public decimal CheckSalesAmount { get; set; }
        public decimal TransferSalesAmount { get; set; }
        public decimal VoucherSalesAmount { get; set; }

        public decimal DecaissementsAmount { get; set; }
        public decimal ApportsAmount { get; set; }
        public decimal ExpensesAmount { get; set; }
        public decimal BankDepositsAmount { get; set; }
        public decimal CashRefundsAmount { get; set; }
        public decimal CashAdjustmentsAmount { get; set; }
        public decimal ExpectedCashInDrawer { get; set; }

        /// <summary>
        /// Starts as an empty list, so readers can enumerate it without a null check unless someone
        /// assigns null.
        /// </summary>
        public List<PaymentBreakdownItem> PaymentsBreakdown { get; set; } = new();
    }

}
