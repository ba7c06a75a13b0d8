/*
 * Plain data holders for loyalty: tenant-scoped earning rules and rewards priced in points with a
 * RewardValueDT amount. Neither class holds logic, and each new instance gets a fresh Id and
 * starts active.
 */
using System;
using System.Collections.Generic;

namespace BravoLia.Core.Models
{
    public class LoyaltyRule
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public Guid TenantId { get; set; }
        public string Name { get; set; } = string.Empty;
        public string RuleType { get; set; } = string.Empty;
        public decimal Multiplier { get; set; }
        public int BonusPoints { get; set; }
        public string? TargetCategory { get; set; }
        public Guid? TargetProductId { get; set; }
        /// <summary>
        /// This property is a nullable string, not the System.DayOfWeek enum, and it is optional
        /// like TargetCategory and TargetProductId.
        /// </summary>
        public string? DayOfWeek { get; set; }
        public decimal MinSpend { get; set; }
        public bool IsActive { get; set; } = true;
        public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    }

    public class LoyaltyReward
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public string Name { get; set; } = string.Empty;
        public int PointsCost { get; set; }
        public decimal RewardValueDT { get; set; }
        public bool IsActive { get; set; } = true;
        public string? Description { get; set; }
    }
}
