/*
 * Input and output shapes for promotion evaluation. A request carries the cart and optional
 * tenant, store, terminal, customer and promo-code filters. The result carries gross and discount
 * totals, the promotions applied or rejected with their reasons, and per-product line discounts.
 */
using System;
using System.Collections.Generic;
using BravoLia.Core.Models;

namespace BravoLia.Application
{
    /// <summary>
    /// A cart to run through PromotionEngine.EvaluateCart. A null or empty id turns off that filter.
    /// </summary>
    public class CartEvaluationRequest
    {
        public Guid? TenantId { get; set; }
        public Guid? StoreId { get; set; }
        public Guid? TerminalId { get; set; }
        public Guid? CustomerId { get; set; }
        public string? CustomerGroup { get; set; }
        public string? PromoCode { get; set; }
        public List<CartItem> Items { get; set; } = new();
        /// <summary>
        /// Defaults to the UTC time at construction, not at evaluation, unless the caller sets it.
        /// </summary>
        public DateTime EvaluationTime { get; set; } = DateTime.UtcNow;
    }

    public class PromotionEvaluationResult
    {
        /// <summary>
        /// TotalDiscountAmount is a separate stored figure, not derived from AppliedPromotions in
        /// this class.
        /// </summary>
        public decimal TotalGrossAmount { get; set; }
        public decimal TotalDiscountAmount { get; set; }
        public List<AppliedPromotionDetail> AppliedPromotions { get; set; } = new();
        public List<RejectedPromotionDetail> RejectedPromotions { get; set; } = new();
        /// <summary>
        /// Keyed by product id.
        /// </summary>
        public Dictionary<Guid, LineItemDiscount> LineItemDiscounts { get; set; } = new();
    }

    public class AppliedPromotionDetail
    {
        public Guid PromotionId { get; set; }
        public string PromotionName { get; set; } = string.Empty;
        public string? PromotionCode { get; set; }
        public string? PromoType { get; set; }
        public decimal DiscountAmount { get; set; }
        public string? Explanation { get; set; }
    }

    public class RejectedPromotionDetail
    {
        public Guid PromotionId { get; set; }
        public string PromotionName { get; set; } = string.Empty;
        public string Reason { get; set; } = string.Empty;
    }

    /// <summary>
    /// Holds both a per-unit and a total discount for one product, plus the name of the promotion
    /// behind it.
    /// </summary>
    public class LineItemDiscount
    {
        public Guid ProductId { get; set; }
        public decimal DiscountPerUnit { get; set; }
        public decimal TotalDiscount { get; set; }
        public string? PromotionName { get; set; }
    }
}
