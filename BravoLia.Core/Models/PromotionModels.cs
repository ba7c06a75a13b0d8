/*
 * Models for promotions: the Promotion definition with its rules, targeting, limits and running
 * totals; PromotionUsage, which records one use with its gross, discount and net amounts; and
 * aggregate PromotionStats. Promotion derives two read-only values. Status checks IsActive and the
 * date window against the current UTC clock, and TypeDisplayName gives a French label for
 * PromoType. Allowed days and the targeted categories, products and customers are held as JSON
 * text, not as typed collections.
 */
using System;
using System.Collections.Generic;

namespace BravoLia.Core.Models
{
    public class Promotion
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public Guid TenantId { get; set; }
        public string Code { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public string? Description { get; set; }
        /// <summary>
        /// PromoType, TargetType and TargetCustomerGroup are free-text codes. A new promotion
        /// defaults to PERCENT and to ALL for both targets.
        /// </summary>
        public string PromoType { get; set; } = "PERCENT";
        public decimal Value { get; set; }
        public decimal MinSpend { get; set; }
        public decimal MinQuantity { get; set; }
        public decimal GetQuantityY { get; set; }
        public decimal MaxDiscountAmount { get; set; }
        public int Priority { get; set; }
        public DateTime StartDate { get; set; }
        public DateTime EndDate { get; set; }
        public string? StartTime { get; set; }
        public string? EndTime { get; set; }
        /// <summary>
        /// This is raw JSON text that Promotion never parses. The same applies to the three
        /// Applicable*Json properties below.
        /// </summary>
        public string? AllowedDaysJson { get; set; }
        public string TargetType { get; set; } = "ALL";
        public string? ApplicableCategoriesJson { get; set; }
        public string? ApplicableProductsJson { get; set; }
        public string? ApplicableCustomersJson { get; set; }
        public string TargetCustomerGroup { get; set; } = "ALL";
        public Guid? StoreId { get; set; }
        public Guid? TerminalId { get; set; }
        public bool IsActive { get; set; } = true;
        public bool IsAutomatic { get; set; } = true;
        public bool IsStackable { get; set; }
        public bool RequiresCode { get; set; }
        public int UsageLimit { get; set; }
        public int UsageLimitPerCustomer { get; set; }
        public bool CheckStockAvailable { get; set; }
        public int TimesUsed { get; set; }
        public decimal TotalDiscountGiven { get; set; }
        public decimal TotalRevenueGenerated { get; set; }
        public bool IsDeleted { get; set; }
        public DateTime? DeletedAt { get; set; }
        /// <summary>
        /// These timestamps have no default, so they stay DateTime.MinValue until assigned.
        /// PromotionUsage.UsedAt, by contrast, is stamped at construction.
        /// </summary>
        public DateTime CreatedAt { get; set; }
        public DateTime UpdatedAt { get; set; }

        // Statut calculé (pas une colonne) : une offre désactivée compte comme expirée.
        public string Status
        {
            get
            {
                // StartDate and EndDate are compared with UtcNow, so they must hold UTC times for
                // the window to line up. For example, an EndDate of 00:00 on a given day makes the
                // promotion expire as soon as that UTC day begins.
                var now = DateTime.UtcNow;
                // The inactive and past-end check runs first. An inactive promotion that has not
                // started yet therefore reads EXPIREE, never PLANIFIÉE.
                if (!IsActive || now > EndDate) return "EXPIREE";
                if (now < StartDate) return "PLANIFIÉE";
                return "ACTIVE";
            }
        }

        /// <summary>
        /// Any code not listed falls back to the raw PromoType string, so an unknown type shows its
        /// code rather than a label.
        /// </summary>
        public string TypeDisplayName => PromoType switch
        {
            "PERCENT" => "Remise en %",
            "FIXED_AMOUNT" => "Remise fixe",
            "PROMO_PRICE" => "Prix promotionnel",
            "BUY_X_GET_Y" => "X achetés = Y offerts",
            "BUY_X_PAY_Y" => "X articles pour un prix",
            "SECOND_ITEM_DISCOUNT" => "2ème article remisé",
            "CART_DISCOUNT" => "Remise panier",
            "QUANTITY_TIER" => "Palier de quantité",
            "HAPPY_HOUR" => "Happy hour",
            "FLASH_SALE" => "Vente flash",
            "CUSTOMER_GROUP" => "Segment client",
            _ => PromoType
        };
    }

    public class PromotionUsage
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public Guid TenantId { get; set; }
        public Guid PromotionId { get; set; }
        public string PromotionName { get; set; } = string.Empty;
        public string? PromotionCode { get; set; }
        public Guid? SaleId { get; set; }
        public Guid? OrderId { get; set; }
        public Guid? CustomerId { get; set; }
        public string? CustomerName { get; set; }
        public Guid UserId { get; set; }
        public Guid? SessionId { get; set; }
        public Guid? TerminalId { get; set; }
        public decimal GrossAmount { get; set; }
        public decimal DiscountAmount { get; set; }
        /// <summary>
        /// Gross, discount and net are three independent stored values. The class does not compute
        /// one from the others.
        /// </summary>
        public decimal NetAmount { get; set; }
        public DateTime UsedAt { get; set; } = DateTime.UtcNow;
    }

    public class PromotionStats
    {
        public int TotalActive { get; set; }
        public int TotalScheduled { get; set; }
        public int TotalExpired { get; set; }
        public int TotalTimesUsed { get; set; }
        public decimal TotalDiscountsGiven { get; set; }
        public decimal TotalRevenueGenerated { get; set; }
    }
}
