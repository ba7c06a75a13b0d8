/*
 * Carries one till sale into the checkout: who sold it and where, the session, an optional
 * customer, and promo details. It also holds the cart lines, the payments, the promotions applied
 * and the caller's totals.
 */
using System;
using System.Collections.Generic;
using BravoLia.Core.Models;

namespace BravoLia.Application
{
    /// <summary>
    /// A till sale as sent to SalesService.ProcessCheckout. The totals are the caller's figures;
    /// ProcessCheckout recomputes its own from Items and Payments.
    /// </summary>
    public class CheckoutRequest
    {
        public Guid TenantId { get; set; }
        public Guid StoreId { get; set; }
        public Guid TerminalId { get; set; }
        public Guid SessionId { get; set; }
        public Guid UserId { get; set; }
        public string? UserName { get; set; }
        public string? UserRole { get; set; }
        public Guid? CustomerId { get; set; }
        public string? CustomerName { get; set; }
        public string? PromoCode { get; set; }
        public string? SaleSource { get; set; }
        public string? Notes { get; set; }

        /// <summary>
        /// The three lists start empty, so a request built without them still has Items, Payments
        /// and AppliedPromotions to enumerate.
        /// </summary>
        public List<CartItem> Items { get; set; } = new();
        public List<SalePayment> Payments { get; set; } = new();
        public List<AppliedPromotionDetail> AppliedPromotions { get; set; } = new();

        /// <summary>
        /// These are plain stored values: nothing in this class keeps them in line with Items or
        /// Payments.
        /// </summary>
        public decimal SubTotal { get; set; }
        public decimal DiscountTotal { get; set; }
        public decimal TaxTotal { get; set; }
        public decimal TotalAmount { get; set; }
        public decimal PaidAmount { get; set; }
        public decimal ChangeAmount { get; set; }
    }
}
