/*
 * Loyalty data: a customer's card with points and display fields, the program it may link to
 * through ProgramId, customer segments defined by a threshold, and dashboard counters. Status,
 * tier, program type and criteria are free strings, so any value not matched by the switches here
 * falls to defaults. Rates and thresholds are only stored; no points are computed in these
 * classes.
 */
namespace BravoLia.Core.Models;

// ═══════════════════════════════════════════════════════════════════════════
// 1. CARTE DE FIDÉLITÉ CLIENT D'EXCELLENCE (V3.0)
// ═══════════════════════════════════════════════════════════════════════════
public class LoyaltyCard
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid TenantId { get; set; }
    public Guid CustomerId { get; set; }
    /// <summary>
    /// Nullable, so a card can exist without a program; ProgramName is a separate display string
    /// with its own default and is not looked up from this id.
    /// </summary>
    public Guid? ProgramId { get; set; }
    
    public string CardNumber { get; set; } = string.Empty;
    public string Barcode { get; set; } = string.Empty;
    
    /// <summary>
    /// Both counters start at zero and nothing here keeps them in step; changing one leaves the
    /// other as it is.
    /// </summary>
    public int CurrentPoints { get; set; } = 0;
    public int LifetimePoints { get; set; } = 0;
    
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    /// <summary>
    /// Alias with no storage of its own: reading or setting it reads or sets CreatedAt.
    /// </summary>
    public DateTime IssuedDate { get => CreatedAt; set => CreatedAt = value; }
    public DateTime? ExpiresAt { get; set; }

    public string Status { get; set; } = "ACTIVE"; // ACTIVE, BLOCKED, EXPIRED
    public string Tier { get; set; } = "BRONZE"; // BRONZE, SILVER, GOLD, VIP

    // ── Propriétés d'affichage ──
    public string CustomerName { get; set; } = string.Empty;
    public string CustomerPhone { get; set; } = string.Empty;
    public string ProgramName { get; set; } = "Standard";

    /// <summary>
    /// Matches the three codes exactly and case-sensitively; "active" or an empty status gets the
    /// fallback color.
    /// </summary>
    public string StatusBadgeColor => Status switch
    {
        "ACTIVE" => "#10B981",
        "BLOCKED" => "#EF4444",
        "EXPIRED" => "#F59E0B",
        _ => "#6B7280"
    };
}

// ═══════════════════════════════════════════════════════════════════════════
// 2. PROGRAMME DE FIDÉLITÉ FIDÉLISATION
// ═══════════════════════════════════════════════════════════════════════════
public class LoyaltyProgram
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid TenantId { get; set; }
    public string Name { get; set; } = "Programme Fidélité Standard";
    public string Description { get; set; } = "1 DT dépensé = 1 point accumulé";
    
    // POINTS, CASHBACK, STAMPS
    public string ProgramType { get; set; } = "POINTS";
    
    public decimal PointsPerDinarSpent { get; set; } = 1.0m;
    public decimal DinarsPerPointRedeemed { get; set; } = 0.05m;
    public int ExpirationMonths { get; set; } = 12; // 0 = jamais

    public bool IsActive { get; set; } = true;
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
}

// ═══════════════════════════════════════════════════════════════════════════
// 3. SEGMENTATION VIP / GOLD (V3.0)
// ═══════════════════════════════════════════════════════════════════════════
public class CustomerSegment
{
    /// <summary>
    /// A string id, unlike the Guid ids of the other classes, and empty until assigned.
    /// </summary>
    public string Id { get; set; } = string.Empty;
    public string Code { get; set; } = "VIP";
    public string Name { get; set; } = "Clients VIP";
    public string Description { get; set; } = "Clients avec plus de 2000 DT d'achats cumulés";
    
    public string CriteriaType { get; set; } = "MIN_SPEND"; // MIN_SPEND, MIN_VISITS, MIN_POINTS
    /// <summary>
    /// One decimal serves whichever criterion CriteriaType names, so a visit or point threshold is
    /// also kept as a decimal.
    /// </summary>
    public decimal ThresholdValue { get; set; } = 2000m;
    
    public string BadgeColor { get; set; } = "#8B5CF6";
    public bool IsActive { get; set; } = true;
    public int MemberCount { get; set; } = 0; // Statistic
}

// ═══════════════════════════════════════════════════════════════════════════
// 4. STATISTIQUES FIDÉLISATION (V3.0)
// ═══════════════════════════════════════════════════════════════════════════
public class LoyaltyDashboardStats
{
    public int TotalMembers { get; set; }
    public int ActiveMembers { get; set; }
    public int NewMembersThisMonth { get; set; }

    public int PointsDistributedTotal { get; set; }
    /// <summary>
    /// Each "Total…" or "…MembersCount" property is a second name for the field above it, so both
    /// names always hold the same value.
    /// </summary>
    public int TotalPointsDistributed { get => PointsDistributedTotal; set => PointsDistributedTotal = value; }
    
    public int PointsRedeemedTotal { get; set; }
    public int TotalPointsRedeemed { get => PointsRedeemedTotal; set => PointsRedeemedTotal = value; }
    
    public int PointsExpiredTotal { get; set; }
    public int RewardsClaimedCount { get; set; }

    /// <summary>
    /// These two start non-zero, so a stats object that is never filled shows 87.5 and 48.500
    /// rather than zero.
    /// </summary>
    public decimal RetentionRatePercent { get; set; } = 87.5m;
    public decimal AvgSpendPerLoyalCustomer { get; set; } = 48.500m;

    public int VipCount { get; set; }
    public int VipMembersCount { get => VipCount; set => VipCount = value; }
    
    public int GoldCount { get; set; }
    public int GoldMembersCount { get => GoldCount; set => GoldCount = value; }

    public int SilverCount { get; set; }
    public int SilverMembersCount { get => SilverCount; set => SilverCount = value; }
    
    public int BronzeCount { get; set; }
    public int BronzeMembersCount { get => BronzeCount; set => BronzeCount = value; }
}
