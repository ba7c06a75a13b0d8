/*
 * Connects the loyalty repository and the customer repository for the loyalty program. Most
 * members pass straight through to LoyaltyRepository, while CalculatePointsForSale,
 * ProcessSaleLoyalty and RedeemReward hold the point logic. For a sale, points come from the
 * active rules and are added to the customer record, which holds the balance. That balance is then
 * copied onto the customer's card if one exists, and a ledger entry is written last. Redemption
 * follows the same customer, card, ledger order but takes points away.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BravoLia.Core.Models;
using BravoLia.Persistence.Repositories;

namespace BravoLia.Application
{
    public class LoyaltyService
    {
        /// <summary>
        /// Holds the loyalty data: tiers, rules, rewards, cards and ledger entries.
        /// </summary>
        private readonly LoyaltyRepository _repo;
        /// <summary>
        /// Source of the customer's LoyaltyPoints and LoyaltyTierName, which the sale and
        /// redemption methods read and save.
        /// </summary>
        private readonly CustomerRepository _custRepo;

        public LoyaltyService(LoyaltyRepository repo, CustomerRepository custRepo)
        {
            _repo = repo;
            _custRepo = custRepo;
        }

        // Tiers
        public IEnumerable<LoyaltyTier> GetTiers() => _repo.GetTiers();
        public void SaveTier(LoyaltyTier tier) => _repo.SaveTier(tier);
        public void DeleteTier(Guid id) => _repo.DeleteTier(id);

        // Rewards
        public IEnumerable<LoyaltyReward> GetRewards() => _repo.GetRewards();
        public void SaveReward(LoyaltyReward reward) => _repo.SaveReward(reward);
        public void DeleteReward(Guid id) => _repo.DeleteReward(id);

        // Programs
        public IEnumerable<LoyaltyProgram> GetPrograms() => _repo.GetPrograms();
        public void SaveProgram(LoyaltyProgram p) => _repo.SaveProgram(p);

        // Cards
        public IEnumerable<LoyaltyCard> GetCards(string? query = null) => _repo.GetCards(query);
        public LoyaltyCard? GetCardByCustomerId(Guid customerId) => _repo.GetCardByCustomerId(customerId);
        public LoyaltyCard? GetCardByNumber(string cardNumber) => _repo.GetCardByNumber(cardNumber);
        public void SaveCard(LoyaltyCard card) => _repo.SaveCard(card);
        public void DeleteCard(Guid id) => _repo.DeleteCard(id);
        public void ToggleCardStatus(Guid id) => _repo.ToggleCardStatus(id);
        /// <summary>
        /// Passes the signed delta, reason and optional tier to the repository unchanged; unlike
        /// ProcessSaleLoyalty, it does not touch the customer record here.
        /// </summary>
        public void AdjustCardPoints(Guid cardId, int pointsDelta, string reason, string? newTier = null)
            => _repo.AdjustCardPoints(cardId, pointsDelta, reason, newTier);

        // Rules
        public IEnumerable<LoyaltyRule> GetRules() => _repo.GetRules();
        public void SaveRule(LoyaltyRule rule) => _repo.SaveRule(rule);
        public void DeleteRule(Guid id) => _repo.DeleteRule(id);

        // Ledger
        public IEnumerable<LoyaltyLedger> GetCustomerHistory(Guid customerId) => _repo.GetCustomerHistory(customerId);
        /// <summary>
        /// Passes a default limit of 200 to the repository when the caller gives none.
        /// </summary>
        public IEnumerable<LoyaltyLedger> GetAllLedgers(int limit = 200) => _repo.GetAllLedgers(limit);

        // Segments
        public IEnumerable<CustomerSegment> GetSegments() => _repo.GetSegments();
        public void RecalculateSegments() => _repo.RecalculateSegments();

        // Stats
        public LoyaltyDashboardStats GetStats() => _repo.GetStats();

        // Sales Logic
        public int CalculatePointsForSale(decimal totalAmount)
        {
            // Only active rules count, and every call reads the full rule list again.
            var rules = _repo.GetRules().Where(r => r.IsActive).ToList();
            int basePoints = (int)Math.Floor(totalAmount);
            // Starts at 1.0 and can only rise, so a day rule with a multiplier below 1 has no
            // effect.
            decimal multiplier = 1.0m; // Base 1 point per DT
            int bonusPoints = 0;

            var today = DateTime.UtcNow;
            // Gives the French day name of the current UTC date, so a rule's DayOfWeek must hold
            // that name (case is ignored) to match.
            var dayOfWeek = today.ToString("dddd", new System.Globalization.CultureInfo("fr-FR"));

            foreach (var rule in rules)
            {
                // Day matching
                if (!string.IsNullOrEmpty(rule.DayOfWeek) && rule.DayOfWeek.Equals(dayOfWeek, StringComparison.OrdinalIgnoreCase))
                {
                    // Day multipliers don't stack: the highest matching one wins.
                    if (rule.Multiplier > multiplier) multiplier = rule.Multiplier;
                }

                // Threshold Bonus matching
                if (rule.MinSpend > 0 && totalAmount >= rule.MinSpend && rule.BonusPoints > 0)
                {
                    // Threshold bonuses do stack: every rule whose MinSpend is met adds its
                    // points.
                    bonusPoints += rule.BonusPoints;
                }
            }

            // Example: a total of 57.800 gives 57 base points; a matching 1.5 day rule makes that
            // floor(85.5) = 85; a 20-point bonus for a 50 minimum spend brings it to 105. The
            // bonus itself is never multiplied.
            return (int)Math.Floor(basePoints * multiplier) + bonusPoints;
        }

        public (int PointsEarned, int NewBalance, string NewTier) ProcessSaleLoyalty(Guid customerId, decimal totalAmount, Guid? saleId = null)
        {
            var customer = _custRepo.GetCustomerById(customerId);
            // An unknown customer gets a zero result, and nothing is saved or logged.
            if (customer == null) return (0, 0, "BRONZE");

            int pointsEarned = CalculatePointsForSale(totalAmount);
            // When no points are earned nothing is written; the call returns the current balance
            // and tier, or BRONZE if the customer has no tier.
            if (pointsEarned <= 0) return (0, customer.LoyaltyPoints, customer.LoyaltyTierName ?? "BRONZE");

            int newBalance = customer.LoyaltyPoints + pointsEarned;
            customer.LoyaltyPoints = newBalance;

            // Tier upgrades
            var tiers = _repo.GetTiers().OrderByDescending(t => t.MinPointsRequired).ToList();
            // Tiers are scanned from the highest threshold down, so the first one the new balance
            // reaches is the highest tier it qualifies for; with none, it is BRONZE. For example,
            // thresholds 0, 500 and 1000 with a balance of 720 give the 500 tier.
            var newTier = tiers.FirstOrDefault(t => newBalance >= t.MinPointsRequired)?.Name ?? "BRONZE";
            customer.LoyaltyTierName = newTier;

            // The customer is saved before the card and ledger, which both use its new balance.
            _custRepo.SaveCustomer(customer);

            // Card update
            var card = _repo.GetCardByCustomerId(customerId);
            if (card != null)
            {
                // The card copies the customer balance instead of adding to its own, while
                // lifetime points build up over time.
                card.CurrentPoints = newBalance;
                card.LifetimePoints += pointsEarned;
                card.Tier = newTier;
                _repo.SaveCard(card);
            }

            // Ledger record
            _repo.AddLedgerEntry(new LoyaltyLedger
            {
                CustomerId = customerId,
                SaleId = saleId,
                PointsEarned = pointsEarned,
                PointsSpent = 0,
                Reason = $"Achat en caisse ({totalAmount:N3} DT)",
                CreatedAt = DateTime.UtcNow
            });

            return (pointsEarned, newBalance, newTier);
        }

        public bool RedeemReward(Guid customerId, Guid rewardId)
        {
            var customer = _custRepo.GetCustomerById(customerId);
            // Loads every reward and matches the id in memory.
            var reward = _repo.GetRewards().FirstOrDefault(r => r.Id == rewardId);

            // Returns false with no writes if the customer or reward is missing or the balance is
            // below the cost; a balance exactly equal to the cost is enough.
            if (customer == null || reward == null || customer.LoyaltyPoints < reward.PointsCost)
            {
                return false;
            }

            // Process redemption
            customer.LoyaltyPoints -= reward.PointsCost;
            _custRepo.SaveCustomer(customer);

            var card = _repo.GetCardByCustomerId(customerId);
            if (card != null)
            {
                // Only the current points are synced; lifetime points and tier stay as they are.
                card.CurrentPoints = customer.LoyaltyPoints;
                _repo.SaveCard(card);
            }

            // Recorded as spent points, with no sale id.
            _repo.AddLedgerEntry(new LoyaltyLedger
            {
                CustomerId = customerId,
                PointsEarned = 0,
                PointsSpent = reward.PointsCost,
                Reason = $"Récompense utilisée : {reward.Name} (-{reward.PointsCost} pts)",
                CreatedAt = DateTime.UtcNow
            });

            return true;
        }
    }
}
