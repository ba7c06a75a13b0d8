/*
 * Reads and writes the loyalty data held in SQLite through Dapper: tiers, rewards, programs,
 * cards, earning rules, a points ledger, customer segments and dashboard figures. Every method
 * opens its own connection from the shared context and disposes it on return, so no transaction
 * spans two methods, and nested calls such as AdjustCardPoints into GetCardById and AddLedgerEntry
 * each use a separate connection. Guids are written as strings and timestamps as round-trip "o"
 * strings. Every Save method is an upsert chosen by a COUNT on the id, while tier, reward and rule
 * deletes only clear is_active, which the Get methods filter on. Card points and tier are mirrored
 * into customers.loyalty_points and loyalty_tier_name, which the segment and statistics queries
 * read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Dapper;
using BravoLia.Core.Models;

namespace BravoLia.Persistence.Repositories
{
    public class LoyaltyRepository
    {
        /// <summary>
        /// Connection factory used by every method; nothing else is kept between calls, so each
        /// read sees the database as it is at that moment.
        /// </summary>
        private readonly SqliteDatabaseContext _context;

        /// <summary>
        /// The context is stored as given with no null check, so a null context fails on the first
        /// method call, not here.
        /// </summary>
        public LoyaltyRepository(SqliteDatabaseContext context)
        {
            _context = context;
        }

        // --- Loyalty Tiers ---
        public IEnumerable<LoyaltyTier> GetTiers()
        {
            // Dapper's Query buffers rows by default, so the sequence is fully read before the
            // using disposes the connection when the method returns.
            using var connection = _context.CreateConnection();
            // Only active tiers, lowest threshold first, so a caller walking the sequence meets
            // tiers in ascending points order.
            return connection.Query<LoyaltyTier>("SELECT * FROM loyalty_tiers WHERE is_active = 1 ORDER BY min_points_required ASC;");
        }

        public void SaveTier(LoyaltyTier tier)
        {
            using var connection = _context.CreateConnection();
            // The id is compared in its string form, the same form every insert in this class
            // stores; a count above zero chooses UPDATE. The check and the write are two separate
            // statements.
            var exists = connection.ExecuteScalar<int>("SELECT COUNT(*) FROM loyalty_tiers WHERE id = @id;", new { id = tier.Id.ToString() }) > 0;
            if (!exists)
            {
                // New tiers always start active; is_active is never taken from the model.
                connection.Execute(@"INSERT INTO loyalty_tiers (id, name, min_points_required, discount_rate_percent, color, is_active) 
                                     VALUES (@Id, @Name, @MinPointsRequired, @DiscountRatePercent, @Color, 1);", 
                    new { Id = tier.Id.ToString(), tier.Name, tier.MinPointsRequired, tier.DiscountRatePercent, tier.Color });
            }
            else
            {
                // The update leaves is_active alone, so saving a tier that DeleteTier deactivated
                // changes its fields but keeps it out of GetTiers.
                connection.Execute(@"UPDATE loyalty_tiers SET name = @Name, min_points_required = @MinPointsRequired, discount_rate_percent = @DiscountRatePercent, color = @Color WHERE id = @Id;",
                    new { Id = tier.Id.ToString(), tier.Name, tier.MinPointsRequired, tier.DiscountRatePercent, tier.Color });
            }
        }

        public void DeleteTier(Guid id)
        {
            using var connection = _context.CreateConnection();
            // Soft delete: the row stays and only is_active goes to 0; an unknown id updates no
            // rows and raises no error.
            connection.Execute("UPDATE loyalty_tiers SET is_active = 0 WHERE id = @id;", new { id = id.ToString() });
        }

        // --- Loyalty Rewards Catalog ---
        public IEnumerable<LoyaltyReward> GetRewards()
        {
            using var connection = _context.CreateConnection();
            // Cheapest reward first, active rewards only.
            return connection.Query<LoyaltyReward>("SELECT * FROM loyalty_rewards WHERE is_active = 1 ORDER BY points_cost ASC;");
        }

        public void SaveReward(LoyaltyReward reward)
        {
            using var connection = _context.CreateConnection();
            // Same upsert pattern as SaveTier: string id, count check, then INSERT or UPDATE.
            var exists = connection.ExecuteScalar<int>("SELECT COUNT(*) FROM loyalty_rewards WHERE id = @id;", new { id = reward.Id.ToString() }) > 0;
            if (!exists)
            {
                connection.Execute(@"INSERT INTO loyalty_rewards (id, name, points_cost, reward_value_dt, is_active) 
                                     VALUES (@Id, @Name, @PointsCost, @RewardValueDT, 1);", 
                    new { Id = reward.Id.ToString(), reward.Name, reward.PointsCost, reward.RewardValueDT });
            }
            else
            {
                // As with tiers, updating never reactivates a reward that DeleteReward switched
                // off.
                connection.Execute(@"UPDATE loyalty_rewards SET name = @Name, points_cost = @PointsCost, reward_value_dt = @RewardValueDT WHERE id = @Id;",
                    new { Id = reward.Id.ToString(), reward.Name, reward.PointsCost, reward.RewardValueDT });
            }
        }

        public void DeleteReward(Guid id)
        {
            using var connection = _context.CreateConnection();
            // Soft delete; the row remains for anything that still refers to it.
            connection.Execute("UPDATE loyalty_rewards SET is_active = 0 WHERE id = @id;", new { id = id.ToString() });
        }

        // --- Loyalty Programs ---
        public IEnumerable<LoyaltyProgram> GetPrograms()
        {
            using var connection = _context.CreateConnection();
            // Newest program first by created_at, stored by SaveProgram as an "o" string, so text
            // order follows time order only while all values share that format and offset.
            return connection.Query<LoyaltyProgram>("SELECT * FROM loyalty_programs WHERE is_active = 1 ORDER BY created_at DESC;");
        }

        public void SaveProgram(LoyaltyProgram p)
        {
            using var connection = _context.CreateConnection();
            var exists = connection.ExecuteScalar<int>("SELECT COUNT(*) FROM loyalty_programs WHERE id = @id;", new { id = p.Id.ToString() }) > 0;
            if (!exists)
            {
                // tenant_id and created_at are written only on insert; the update branch writes
                // neither, so both keep their first saved values, and is_active is also left
                // unchanged there.
                connection.Execute(@"
                    INSERT INTO loyalty_programs (id, tenant_id, name, description, program_type, points_per_dinar_spent, dinars_per_point_redeemed, expiration_months, is_active, created_at)
                    VALUES (@Id, @TenantId, @Name, @Description, @ProgramType, @PointsPerDinarSpent, @DinarsPerPointRedeemed, @ExpirationMonths, 1, @CreatedAt);",
                    new {
                        Id = p.Id.ToString(),
                        TenantId = p.TenantId.ToString(),
                        p.Name,
                        p.Description,
                        p.ProgramType,
                        p.PointsPerDinarSpent,
                        p.DinarsPerPointRedeemed,
                        p.ExpirationMonths,
                        CreatedAt = p.CreatedAt.ToString("o")
                    });
            }
            else
            {
                connection.Execute(@"
                    UPDATE loyalty_programs SET name = @Name, description = @Description, program_type = @ProgramType, points_per_dinar_spent = @PointsPerDinarSpent, dinars_per_point_redeemed = @DinarsPerPointRedeemed, expiration_months = @ExpirationMonths
                    WHERE id = @Id;",
                    new {
                        Id = p.Id.ToString(),
                        p.Name,
                        p.Description,
                        p.ProgramType,
                        p.PointsPerDinarSpent,
                        p.DinarsPerPointRedeemed,
                        p.ExpirationMonths
                    });
            }
        }

        // --- Loyalty Cards ---
        public IEnumerable<LoyaltyCard> GetCards(string? query = null)
        {
            using var connection = _context.CreateConnection();
            // Aliases map the snake_case columns onto LoyaltyCard property names. Each COALESCE
            // prefers the live customers row, then the copy stored on the card, then a fixed
            // default: a card with no customer row and a null stored name shows 'Client Passager',
            // tier 'BRONZE' and 0 points. LifetimePoints is read from the card only.
            var sql = @"
                SELECT lc.id as Id, lc.tenant_id as TenantId, lc.card_number as CardNumber, lc.barcode as Barcode,
                       lc.customer_id as CustomerId,
                       COALESCE(c.name, lc.customer_name, 'Client Passager') as CustomerName,
                       COALESCE(c.phone, lc.customer_phone, '') as CustomerPhone,
                       lc.program_id as ProgramId, lc.program_name as ProgramName,
                       COALESCE(c.loyalty_tier_name, lc.tier, 'BRONZE') as Tier,
                       COALESCE(c.loyalty_points, lc.current_points, 0) as CurrentPoints,
                       lc.lifetime_points as LifetimePoints,
                       lc.status as Status, lc.created_at as CreatedAt, lc.expires_at as ExpiresAt
                FROM loyalty_cards lc
                LEFT JOIN customers c ON lc.customer_id = c.id
                WHERE (@query IS NULL OR @query = '' 
                       OR lc.card_number LIKE '%' || @query || '%' 
                       OR c.name LIKE '%' || @query || '%' 
                       OR c.phone LIKE '%' || @query || '%' 
                       OR lc.customer_name LIKE '%' || @query || '%' 
                       OR lc.customer_phone LIKE '%' || @query || '%')
                ORDER BY lc.created_at DESC;";
            // A null or empty query returns every card; otherwise it is a substring match on card
            // number and on live and stored name and phone, e.g. "216" matches phone "98216430".
            // With no customer row, c.name and c.phone are NULL, so those LIKE terms never hold
            // and only the card's own columns can match.
            return connection.Query<LoyaltyCard>(sql, new { query });
        }

        public LoyaltyCard? GetCardById(Guid id)
        {
            using var connection = _context.CreateConnection();
            // Unlike GetCards there is no fixed fallback, so CustomerName and CustomerPhone stay
            // null when both the customer row and the card copy lack them; returns null when no
            // card has this id.
            return connection.QueryFirstOrDefault<LoyaltyCard>(@"
                SELECT lc.*, COALESCE(c.name, lc.customer_name) as CustomerName, COALESCE(c.phone, lc.customer_phone) as CustomerPhone
                FROM loyalty_cards lc
                LEFT JOIN customers c ON lc.customer_id = c.id
                WHERE lc.id = @id;", new { id = id.ToString() });
        }

        public LoyaltyCard? GetCardByCustomerId(Guid customerId)
        {
            using var connection = _context.CreateConnection();
            // Returns the first matching row; the query has no ORDER BY, so if a customer holds
            // several cards SQLite decides which one comes back. Null when the customer has no
            // card.
            return connection.QueryFirstOrDefault<LoyaltyCard>(@"
                SELECT lc.*, COALESCE(c.name, lc.customer_name) as CustomerName, COALESCE(c.phone, lc.customer_phone) as CustomerPhone
                FROM loyalty_cards lc
                LEFT JOIN customers c ON lc.customer_id = c.id
                WHERE lc.customer_id = @id;", new { id = customerId.ToString() });
        }

        public LoyaltyCard? GetCardByNumber(string cardNumber)
        {
            using var connection = _context.CreateConnection();
            // The same string is tested with exact equality against both card_number and barcode,
            // so either a typed card number or a scanned barcode resolves the card.
            return connection.QueryFirstOrDefault<LoyaltyCard>(@"
                SELECT lc.*, COALESCE(c.name, lc.customer_name) as CustomerName, COALESCE(c.phone, lc.customer_phone) as CustomerPhone
                FROM loyalty_cards lc
                LEFT JOIN customers c ON lc.customer_id = c.id
                WHERE lc.card_number = @num OR lc.barcode = @num;", new { num = cardNumber });
        }

        public void SaveCard(LoyaltyCard card)
        {
            using var connection = _context.CreateConnection();
            var exists = connection.ExecuteScalar<int>("SELECT COUNT(*) FROM loyalty_cards WHERE id = @id;", new { id = card.Id.ToString() }) > 0;

            // Resolve real information from the linked Customer record in SQLite
            var customerRecord = connection.QueryFirstOrDefault<Customer>("SELECT * FROM customers WHERE id = @id;", new { id = card.CustomerId.ToString() });
            // Precedence is customer row, then the value already on the card, then "Client" (phone
            // falls back to ""). The ?? operator only skips nulls, so an empty name on the
            // customer row is kept, not replaced.
            string finalName = customerRecord?.Name ?? card.CustomerName ?? "Client";
            string finalPhone = customerRecord?.Phone ?? card.CustomerPhone ?? "";

            if (!exists)
            {
                // On insert every card field is written, with ProgramId and ExpiresAt stored as
                // NULL when absent.
                connection.Execute(@"
                    INSERT INTO loyalty_cards (id, tenant_id, card_number, barcode, customer_id, customer_name, customer_phone, program_id, program_name, tier, current_points, lifetime_points, status, created_at, expires_at)
                    VALUES (@Id, @TenantId, @CardNumber, @Barcode, @CustomerId, @CustomerName, @CustomerPhone, @ProgramId, @ProgramName, @Tier, @CurrentPoints, @LifetimePoints, @Status, @CreatedAt, @ExpiresAt);",
                    new
                    {
                        Id = card.Id.ToString(),
                        TenantId = card.TenantId.ToString(),
                        card.CardNumber,
                        card.Barcode,
                        CustomerId = card.CustomerId.ToString(),
                        CustomerName = finalName,
                        CustomerPhone = finalPhone,
                        ProgramId = card.ProgramId?.ToString(),
                        card.ProgramName,
                        card.Tier,
                        card.CurrentPoints,
                        card.LifetimePoints,
                        card.Status,
                        CreatedAt = card.CreatedAt.ToString("o"),
                        ExpiresAt = card.ExpiresAt?.ToString("o")
                    });
            }
            else
            {
                // The update writes only tier, points, status, expiry and the resolved name and
                // phone; card number, barcode, customer, program and created_at keep their first
                // saved values.
                connection.Execute(@"
                    UPDATE loyalty_cards SET tier = @Tier, current_points = @CurrentPoints, lifetime_points = @LifetimePoints, status = @Status, expires_at = @ExpiresAt, customer_name = @CustomerName, customer_phone = @CustomerPhone
                    WHERE id = @Id;",
                    new
                    {
                        Id = card.Id.ToString(),
                        card.Tier,
                        card.CurrentPoints,
                        card.LifetimePoints,
                        card.Status,
                        ExpiresAt = card.ExpiresAt?.ToString("o"),
                        CustomerName = finalName,
                        CustomerPhone = finalPhone
                    });
            }

            // Synchronize card fields to the Master Customer profile (loyalty_points & loyalty_tier_name) in SQLite immediately
            connection.Execute(@"UPDATE customers SET loyalty_points = @points, loyalty_tier_name = @tier WHERE id = @id;", 
                new { points = card.CurrentPoints, tier = card.Tier, id = card.CustomerId.ToString() });
        }

        public void DeleteCard(Guid id)
        {
            using var connection = _context.CreateConnection();
            // Unlike the other deletes this removes the row. Ledger rows are keyed by customer,
            // not card, so they remain and still show in GetCustomerHistory, and the customer's
            // loyalty_points are left as they were.
            connection.Execute("DELETE FROM loyalty_cards WHERE id = @id;", new { id = id.ToString() });
        }

        public void ToggleCardStatus(Guid id)
        {
            using var connection = _context.CreateConnection();
            // The status is upper-cased before comparing, so "active" also counts as active. When
            // no card has this id the scalar is null, which leads to "ACTIVE" and an update that
            // touches no rows.
            var status = connection.ExecuteScalar<string>("SELECT status FROM loyalty_cards WHERE id = @id;", new { id = id.ToString() })?.ToUpper();
            // Only ACTIVE flips to BLOCKED; any other value, BLOCKED or not, becomes ACTIVE.
            // Written values are always upper case, the spelling GetStats counts.
            var newStatus = status == "ACTIVE" ? "BLOCKED" : "ACTIVE";
            connection.Execute("UPDATE loyalty_cards SET status = @status WHERE id = @id;", new { id = id.ToString(), status = newStatus });
        }

        public void AdjustCardPoints(Guid cardId, int pointsDelta, string reason, string? newTier = null)
        {
            using var connection = _context.CreateConnection();
            // GetCardById opens a second connection while this one is open. An unknown card id
            // returns here, before any write or ledger entry.
            var card = GetCardById(cardId);
            if (card == null) return;

            // The balance is clamped at zero: 120 points with delta -200 gives 0. Lifetime only
            // grows: delta +50 on 120 current and 300 lifetime gives 170 and 350, while a negative
            // delta leaves lifetime unchanged.
            int finalPoints = Math.Max(0, card.CurrentPoints + pointsDelta);
            int finalLifetime = pointsDelta > 0 ? card.LifetimePoints + pointsDelta : card.LifetimePoints;
            // A null newTier keeps the card's tier; no tier is derived from the new balance here.
            string finalTier = newTier ?? card.Tier;

            // Both statements go in one Execute call with the same values, so the card and its
            // customer row get the same points and tier. The ledger entry that follows records the
            // requested delta, not the clamped change: -200 on 120 points logs 200 spent, and a
            // zero delta still logs a row with 0 earned and 0 spent.
            connection.Execute(@"
                UPDATE loyalty_cards 
                SET current_points = @newPoints, lifetime_points = @newLifetime, tier = @finalTier 
                WHERE id = @cardId;
                UPDATE customers 
                SET loyalty_points = @newPoints, loyalty_tier_name = @finalTier 
                WHERE id = @custId;", new
            {
                newPoints = finalPoints,
                newLifetime = finalLifetime,
                finalTier,
                cardId = cardId.ToString(),
                custId = card.CustomerId.ToString()
            });

            // Ledger entry
            AddLedgerEntry(new LoyaltyLedger
            {
                CustomerId = card.CustomerId,
                CustomerName = card.CustomerName,
                CustomerPhone = card.CustomerPhone,
                PointsEarned = pointsDelta > 0 ? pointsDelta : 0,
                PointsSpent = pointsDelta < 0 ? Math.Abs(pointsDelta) : 0,
                Reason = reason,
                CreatedAt = DateTime.UtcNow
            });
        }

        // --- Loyalty Rules ---
        public IEnumerable<LoyaltyRule> GetRules()
        {
            using var connection = _context.CreateConnection();
            // Active rules only, newest first.
            return connection.Query<LoyaltyRule>("SELECT * FROM loyalty_rules WHERE is_active = 1 ORDER BY created_at DESC;");
        }

        public void SaveRule(LoyaltyRule rule)
        {
            using var connection = _context.CreateConnection();
            // Same count-then-insert-or-update pattern as the other Save methods.
            var exists = connection.ExecuteScalar<int>("SELECT COUNT(*) FROM loyalty_rules WHERE id = @id;", new { id = rule.Id.ToString() }) > 0;
            if (!exists)
            {
                // TargetProductId is nullable and stored as text. It, tenant_id and created_at are
                // written only here; the update branch below does not set them.
                connection.Execute(@"
                    INSERT INTO loyalty_rules (id, tenant_id, name, rule_type, multiplier, bonus_points, target_category, target_product_id, day_of_week, min_spend, is_active, created_at)
                    VALUES (@Id, @TenantId, @Name, @RuleType, @Multiplier, @BonusPoints, @TargetCategory, @TargetProductId, @DayOfWeek, @MinSpend, 1, @CreatedAt);",
                    new {
                        Id = rule.Id.ToString(),
                        TenantId = rule.TenantId.ToString(),
                        rule.Name,
                        rule.RuleType,
                        rule.Multiplier,
                        rule.BonusPoints,
                        rule.TargetCategory,
                        TargetProductId = rule.TargetProductId?.ToString(),
                        rule.DayOfWeek,
                        rule.MinSpend,
                        CreatedAt = rule.CreatedAt.ToString("o")
                    });
            }
            else
            {
                connection.Execute(@"
                    UPDATE loyalty_rules SET name = @Name, rule_type = @RuleType, multiplier = @Multiplier, bonus_points = @BonusPoints, target_category = @TargetCategory, day_of_week = @DayOfWeek, min_spend = @MinSpend
                    WHERE id = @Id;",
                    new {
                        Id = rule.Id.ToString(),
                        rule.Name,
                        rule.RuleType,
                        rule.Multiplier,
                        rule.BonusPoints,
                        rule.TargetCategory,
                        rule.DayOfWeek,
                        rule.MinSpend
                    });
            }
        }

        public void DeleteRule(Guid id)
        {
            using var connection = _context.CreateConnection();
            // Soft delete; GetRules stops returning the rule, but the row stays.
            connection.Execute("UPDATE loyalty_rules SET is_active = 0 WHERE id = @id;", new { id = id.ToString() });
        }

        // --- Ledgers ---
        public IEnumerable<LoyaltyLedger> GetCustomerHistory(Guid customerId)
        {
            using var connection = _context.CreateConnection();
            // Name and phone are looked up from customers at read time, falling back to "Client"
            // and an empty phone; AddLedgerEntry does not store them, so values set on the ledger
            // object never reach this query.
            return connection.Query<LoyaltyLedger>(@"
                SELECT l.id, l.customer_id as CustomerId, l.sale_id as SaleId,
                       l.points_earned as PointsEarned, l.points_spent as PointsSpent,
                       l.reason as Reason, l.created_at as CreatedAt,
                       COALESCE(c.name, 'Client') as CustomerName,
                       COALESCE(c.phone, '') as CustomerPhone
                FROM loyalty_ledgers l
                LEFT JOIN customers c ON l.customer_id = c.id
                WHERE l.customer_id = @id 
                ORDER BY l.created_at DESC;", new { id = customerId.ToString() });
        }

        public IEnumerable<LoyaltyLedger> GetAllLedgers(int limit = 200)
        {
            using var connection = _context.CreateConnection();
            // Newest entries across all customers, capped at limit rows (200 by default); SQLite
            // treats a negative LIMIT as no limit. The fallback name here is 'Client Passager',
            // not "Client".
            var sql = @"
                SELECT l.id, l.customer_id as CustomerId, l.sale_id as SaleId, 
                       l.points_earned as PointsEarned, l.points_spent as PointsSpent, 
                       l.reason as Reason, l.created_at as CreatedAt,
                       COALESCE(c.name, 'Client Passager') as CustomerName,
                       COALESCE(c.phone, '') as CustomerPhone
                FROM loyalty_ledgers l
                LEFT JOIN customers c ON l.customer_id = c.id
                ORDER BY l.created_at DESC LIMIT @limit;";
            return connection.Query<LoyaltyLedger>(sql, new { limit });
        }

        public void AddLedgerEntry(LoyaltyLedger ledger)
        {
            using var connection = _context.CreateConnection();
            // Only ids, points, reason and time are written; CustomerName and CustomerPhone on the
            // object are not stored. CreatedAt uses the "o" format that the history queries sort
            // on.
            connection.Execute(@"
                INSERT INTO loyalty_ledgers (id, customer_id, sale_id, points_earned, points_spent, reason, created_at)
                VALUES (@Id, @CustomerId, @SaleId, @PointsEarned, @PointsSpent, @Reason, @CreatedAt);",
                new {
                    Id = ledger.Id.ToString(),
                    CustomerId = ledger.CustomerId.ToString(),
                    SaleId = ledger.SaleId?.ToString(),
                    ledger.PointsEarned,
                    ledger.PointsSpent,
                    ledger.Reason,
                    CreatedAt = ledger.CreatedAt.ToString("o")
                });
        }

        // --- Segments ---
        public IEnumerable<CustomerSegment> GetSegments()
        {
            using var connection = _context.CreateConnection();
            // Each read first rewrites member_count through RecalculateSegments on its own
            // connection, so this getter also writes; a failed recalculation is silent and leaves
            // the previous counts.
            RecalculateSegments();
            return connection.Query<CustomerSegment>("SELECT * FROM customer_segments WHERE is_active = 1;");
        }

        public void RecalculateSegments()
        {
            using var connection = _context.CreateConnection();
            // Any exception from seeding or counting is swallowed, so the method never throws and
            // counts not yet updated keep their previous values.
            try
            {
                var count = connection.ExecuteScalar<int>("SELECT COUNT(*) FROM customer_segments;");
                // Seeding runs only when the table is completely empty; if any rows exist, even
                // deactivated ones, nothing is inserted and the updates below match by code alone.
                if (count == 0)
                {
                    connection.Execute(@"
                        INSERT INTO customer_segments (id, code, name, description, criteria_type, threshold_value, member_count, badge_color, is_active)
                        VALUES ('seg-vip', 'VIP', 'Clients VIP & Ambassadeurs', 'Clients avec +2000 points ou +2000 DT d''achats', 'MIN_SPEND', 2000, 0, '#8B5CF6', 1),
                               ('seg-reg', 'REGULIERS', 'Clients Réguliers & Fidèles', 'Clients avec 500 à 1999 points de fidélité', 'MIN_POINTS', 500, 0, '#38BDF8', 1),
                               ('seg-new', 'NOUVEAUX', 'Nouveaux Adhérents', 'Clients inscrits au cours des 30 derniers jours', 'NEW_MEMBER', 0, 0, '#10B981', 1),
                               ('seg-inact', 'OCCASIONNELS', 'Clients Occasionnels / En Éveil', 'Clients avec moins de 500 points', 'OCCASIONAL', 0, 0, '#F59E0B', 1);");
                }

                // Counts use fixed thresholds and tier names in the SQL, not the stored
                // criteria_type or threshold_value. Segments can overlap: a GOLD customer with
                // 2500 points counts in VIP through points and in REGULIERS through tier, and any
                // customer created in the last 30 days also counts in NOUVEAUX.
                connection.Execute(@"UPDATE customer_segments SET member_count = (SELECT COUNT(*) FROM customers WHERE loyalty_tier_name = 'VIP' OR loyalty_points >= 2000) WHERE code = 'VIP';");
                connection.Execute(@"UPDATE customer_segments SET member_count = (SELECT COUNT(*) FROM customers WHERE (loyalty_tier_name IN ('GOLD', 'SILVER') OR (loyalty_points >= 500 AND loyalty_points < 2000))) WHERE code = 'REGULIERS';");
                // SQLite's date('now') is the current UTC date, so the 30-day window is measured
                // in UTC.
                connection.Execute(@"UPDATE customer_segments SET member_count = (SELECT COUNT(*) FROM customers WHERE date(created_at) >= date('now', '-30 days')) WHERE code = 'NOUVEAUX';");
                // Both conditions must hold: tier BRONZE or unset, and fewer than 500 points; a
                // row with NULL loyalty_points fails the second test and is left out.
                connection.Execute(@"UPDATE customer_segments SET member_count = (SELECT COUNT(*) FROM customers WHERE (loyalty_tier_name = 'BRONZE' OR loyalty_tier_name IS NULL) AND (loyalty_points < 500)) WHERE code = 'OCCASIONNELS';");
            }
            catch { }
        }

        // --- Statistics ---
        public LoyaltyDashboardStats GetStats()
        {
            using var connection = _context.CreateConnection();
            // TotalMembers counts active customers only, while the tier counts below include every
            // customer regardless of is_active.
            var totalMembers = connection.ExecuteScalar<int>("SELECT COUNT(*) FROM customers WHERE is_active = 1;");
            // Counts cards whose status is exactly 'ACTIVE'; when none match, ActiveMembers below
            // falls back to TotalMembers.
            var activeMembers = connection.ExecuteScalar<int>("SELECT COUNT(*) FROM loyalty_cards WHERE status = 'ACTIVE';");
            // COALESCE turns the NULL sum of an empty ledger into 0 for both earned and spent
            // totals.
            var pointsEarned = connection.ExecuteScalar<int>("SELECT COALESCE(SUM(points_earned), 0) FROM loyalty_ledgers;");
            var pointsSpent = connection.ExecuteScalar<int>("SELECT COALESCE(SUM(points_spent), 0) FROM loyalty_ledgers;");
            
            // Thresholds differ from RecalculateSegments: VIP starts at 5000 points here against
            // 2000 there. Each count matches tier name OR points range, so a SILVER customer with
            // 2500 points counts in both GoldCount and SilverCount.
            var vipCount = connection.ExecuteScalar<int>("SELECT COUNT(*) FROM customers WHERE loyalty_tier_name = 'VIP' OR loyalty_points >= 5000;");
            var goldCount = connection.ExecuteScalar<int>("SELECT COUNT(*) FROM customers WHERE loyalty_tier_name = 'GOLD' OR (loyalty_points >= 2000 AND loyalty_points < 5000);");
            var silverCount = connection.ExecuteScalar<int>("SELECT COUNT(*) FROM customers WHERE loyalty_tier_name = 'SILVER' OR (loyalty_points >= 500 AND loyalty_points < 2000);");
            var bronzeCount = connection.ExecuteScalar<int>("SELECT COUNT(*) FROM customers WHERE (loyalty_tier_name = 'BRONZE' OR loyalty_tier_name IS NULL) AND (loyalty_points < 500);");
            
            // Average total_amount over sales tied to a customer; when there are none, or the
            // average is not above zero, the stats report the fixed 48.500 instead.
            var avgSpend = connection.ExecuteScalar<decimal>("SELECT COALESCE(AVG(total_amount), 0) FROM sales WHERE customer_id IS NOT NULL;");

            // NewMembersThisMonth uses SQLite's UTC start of month, PointsExpiredTotal is always
            // 0, and RewardsClaimedCount counts every ledger row with points spent, including
            // negative manual adjustments from AdjustCardPoints.
            return new LoyaltyDashboardStats
            {
                TotalMembers = totalMembers,
                ActiveMembers = activeMembers > 0 ? activeMembers : totalMembers,
                NewMembersThisMonth = connection.ExecuteScalar<int>("SELECT COUNT(*) FROM customers WHERE date(created_at) >= date('now', 'start of month');"),
                PointsDistributedTotal = pointsEarned,
                PointsRedeemedTotal = pointsSpent,
                PointsExpiredTotal = 0,
                RewardsClaimedCount = connection.ExecuteScalar<int>("SELECT COUNT(*) FROM loyalty_ledgers WHERE points_spent > 0;"),
                AvgSpendPerLoyalCustomer = avgSpend > 0 ? avgSpend : 48.500m,
                VipCount = vipCount,
                GoldCount = goldCount,
                SilverCount = silverCount,
                BronzeCount = bronzeCount
            };
        }
    }
}
