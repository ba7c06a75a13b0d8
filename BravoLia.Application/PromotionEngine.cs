/*
 * Works out which promotions apply to a point-of-sale cart and how much each one takes off.
 * EvaluateCart loads candidate promotions for the tenant, store and terminal, sorts them, and runs
 * each through a fixed series of eligibility checks that either record a rejection reason or skip
 * it. For each promotion that passes, GetMatchingItems picks the targeted lines and the promotion
 * type selects a discount formula. The amount is then capped and clamped to what remains of the
 * gross total, and DistributeLineDiscounts spreads it over the lines. A running total and a
 * non-stackable flag carry state from one promotion to the next, so the sort order decides which
 * offers win.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using BravoLia.Core.Models;
using BravoLia.Persistence.Repositories;

namespace BravoLia.Application
{
    /// <summary>
    /// Keeps no per-evaluation state in fields; everything for one cart lives in locals and in the
    /// returned result, so only the repository is shared between calls.
    /// </summary>
    public class PromotionEngine
    {
        private readonly PromotionRepository _repo;

        /// <summary>
        /// The repository is used both to load the candidate promotions and, per promotion, to read
        /// how often a customer has used it.
        /// </summary>
        public PromotionEngine(PromotionRepository repo)
        {
            _repo = repo;
        }

        /// <summary>
        /// Évalue l'offre la plus avantageuse pour le panier actuel en fonction de la date, du magasin, du terminal et du code promo.
        /// </summary>
        public PromotionEvaluationResult EvaluateCart(CartEvaluationRequest request)
        {
            var result = new PromotionEvaluationResult();
            // A null or empty item list returns the fresh result untouched, before any repository
            // call is made.
            if (request.Items == null || !request.Items.Any()) return result;

            // Sécuriser le montant brut original total du panier
            result.TotalGrossAmount = request.Items.Sum(i => i.Quantity * (i.OriginalUnitPrice > 0 ? i.OriginalUnitPrice : i.UnitPrice));

            // 1. CHARGEMENT HIÉRARCHIQUE : TERMINAL -> MAGASIN -> GLOBAL
            var tenantFilter = (request.TenantId != null && request.TenantId != Guid.Empty) ? request.TenantId : null;
            
            // A null or empty tenant id is passed to the repository as null. Ascending Priority
            // puts 0 first, and ties go to the older promotion; this order decides which
            // non-stackable offer blocks the others and which offers consume the gross amount
            // first.
            var promotions = _repo.GetActivePromotionsForEvaluation(
                    tenantFilter, 
                    request.StoreId, 
                    request.TerminalId)
                .OrderBy(p => p.Priority) // Niveau 1 : Priorité configurée (0 = max)
                .ThenBy(p => p.CreatedAt)  // Niveau 2 : Date de création
                .ToList();

            // With no candidates, TotalGrossAmount is already filled in but no discount total is
            // assigned.
            if (!promotions.Any()) return result;

            // All date, hour and weekday checks use this request value rather than the system
            // clock; the date-range checks compare it as is, while the hour and weekday checks
            // first convert it with ToLocalTime.
            var now = request.EvaluationTime;
            // Set only once a non-stackable promotion is actually applied; from then on, later
            // non-stackable promotions are rejected while stackable ones still go through.
            bool blockRemainingStackable = false; 
            // Running sum of applied discounts, used for the final total and to clamp each new
            // discount to the part of the gross amount that remains.
            decimal totalDiscount = 0;

            // Each check ends with continue on failure, so a promotion is reported only for the
            // first condition it fails, and the order of the checks decides which reason appears.
            // Most failures add a RejectedPromotionDetail; the promo-code check skips silently.
            foreach (var promo in promotions)
            {
                // A. Vérifier Limites Temporelles (Date + Heure de Rush)
                if (now < promo.StartDate)
                {
                    // Both bounds are inclusive: a time exactly equal to StartDate or EndDate
                    // passes. The reason text shows the date converted to local time.
                    result.RejectedPromotions.Add(new RejectedPromotionDetail
                    {
                        PromotionId = promo.Id,
                        PromotionName = promo.Name,
                        Reason = $"Offre planifiée à partir du {promo.StartDate.ToLocalTime():dd/MM/yyyy HH:mm}."
                    });
                    continue;
                }

                if (now > promo.EndDate)
                {
                    result.RejectedPromotions.Add(new RejectedPromotionDetail
                    {
                        PromotionId = promo.Id,
                        PromotionName = promo.Name,
                        Reason = $"Offre expirée le {promo.EndDate.ToLocalTime():dd/MM/yyyy HH:mm}."
                    });
                    continue;
                }

                // 2. Vérifier Limites d'Horaire de Journée (StartTime / EndTime)
                if (!string.IsNullOrWhiteSpace(promo.StartTime) && !string.IsNullOrWhiteSpace(promo.EndTime) &&
                    TimeSpan.TryParse(promo.StartTime, out var start) && TimeSpan.TryParse(promo.EndTime, out var end))
                {
                    // Reached only when StartTime and EndTime are both present and parse as
                    // TimeSpan; otherwise the hour window is ignored. The bounds are inclusive, so
                    // a 12:00–14:00 window accepts 14:00:00 but rejects 14:00:30.
                    var currentTime = now.ToLocalTime().TimeOfDay;
                    if (currentTime < start || currentTime > end)
                    {
                        result.RejectedPromotions.Add(new RejectedPromotionDetail
                        {
                            PromotionId = promo.Id,
                            PromotionName = promo.Name,
                            Reason = $"Offre active uniquement entre {promo.StartTime} et {promo.EndTime} (Heure actuelle : {currentTime:hh\\:mm})."
                        });
                        continue;
                    }
                }

                // 3. Vérifier Jours de la semaine autorisés
                if (!string.IsNullOrWhiteSpace(promo.AllowedDaysJson))
                {
                    try
                    {
                        // Any JSON error in this block is swallowed, and the promotion goes on to
                        // the later checks as if it had no weekday rule; a null or empty list also
                        // allows every day.
                        var allowedDays = JsonSerializer.Deserialize<List<string>>(promo.AllowedDaysJson);
                        if (allowedDays != null && allowedDays.Any())
                        {
                            var currentDayNameFr = GetFrenchDayOfWeek(now.ToLocalTime().DayOfWeek);
                            var currentDayNameEn = now.ToLocalTime().DayOfWeek.ToString();
                            
                            // A listed day matches either the French name or the English DayOfWeek
                            // name, ignoring case, so both "samedi" and "Saturday" allow a
                            // Saturday.
                            if (!allowedDays.Any(d => d.Equals(currentDayNameFr, StringComparison.OrdinalIgnoreCase) || 
                                                      d.Equals(currentDayNameEn, StringComparison.OrdinalIgnoreCase)))
                            {
                                result.RejectedPromotions.Add(new RejectedPromotionDetail
                                {
                                    PromotionId = promo.Id,
                                    PromotionName = promo.Name,
                                    Reason = $"Offre non disponible le {currentDayNameFr} (Jours autorisés : {string.Join(", ", allowedDays)})."
                                });
                                continue;
                            }
                        }
                    }
                    catch { /* Ignorer erreur de JSON */ }
                }

                // 4. Vérifier Code Promo saisi
                if ((promo.RequiresCode || !promo.IsAutomatic) && 
                    (string.IsNullOrWhiteSpace(request.PromoCode) || 
                     !string.Equals(request.PromoCode.Trim(), promo.Code.Trim(), StringComparison.OrdinalIgnoreCase)))
                {
                    // A code is needed when RequiresCode is set or the promotion is not automatic;
                    // both codes are trimmed and compared ignoring case. Unlike the other checks,
                    // a mismatch adds no rejection entry, so code-only offers do not appear in
                    // RejectedPromotions for carts without their code.
                    continue; // Requiert un code et il n'est pas correct ou non saisi
                }

                // 5. Vérifier Segment Client Cible
                if (promo.TargetType == "CUSTOMER_GROUP" || (promo.TargetCustomerGroup != "ALL" && !string.IsNullOrWhiteSpace(promo.TargetCustomerGroup)))
                {
                    // This check runs when TargetType is CUSTOMER_GROUP, or when
                    // TargetCustomerGroup holds a value other than ALL. A request without a group
                    // is treated as PARTICULIER and compared ignoring case.
                    var clientGroup = request.CustomerGroup ?? "PARTICULIER";
                    if (!string.Equals(clientGroup, promo.TargetCustomerGroup, StringComparison.OrdinalIgnoreCase))
                    {
                        result.RejectedPromotions.Add(new RejectedPromotionDetail
                        {
                            PromotionId = promo.Id,
                            PromotionName = promo.Name,
                            Reason = $"Offre réservée aux clients du segment '{promo.TargetCustomerGroup}' (Segment actuel : '{clientGroup}')."
                        });
                        continue;
                    }
                }

                // 5b. Vérifier Clients Nommés Spécifiques (8.11)
                if (promo.TargetType == "CUSTOMERS" && !string.IsNullOrWhiteSpace(promo.ApplicableCustomersJson))
                {
                    try
                    {
                        // Ids are compared as exact, case-sensitive strings against
                        // CustomerId.ToString(). A request without CustomerId becomes an empty
                        // string and is rejected whenever the list is non-empty. Invalid JSON
                        // skips this check.
                        var customerIds = JsonSerializer.Deserialize<List<string>>(promo.ApplicableCustomersJson);
                        if (customerIds != null && customerIds.Any())
                        {
                            var incomingId = request.CustomerId?.ToString() ?? string.Empty;
                            if (!customerIds.Contains(incomingId))
                            {
                                result.RejectedPromotions.Add(new RejectedPromotionDetail
                                {
                                    PromotionId = promo.Id,
                                    PromotionName = promo.Name,
                                    Reason = "Offre réservée à une sélection spécifique de clients éligibles."
                                });
                                continue;
                            }
                        }
                    }
                    catch { /* Ignorer erreur de JSON */ }
                }

                // 6. Vérifier Quota d'Utilisations Global & Par Client (8.6)
                if (promo.UsageLimit > 0 && promo.TimesUsed >= promo.UsageLimit)
                {
                    // A UsageLimit of zero or less means no global cap; TimesUsed comes from the
                    // loaded promotion.
                    result.RejectedPromotions.Add(new RejectedPromotionDetail
                    {
                        PromotionId = promo.Id,
                        PromotionName = promo.Name,
                        Reason = $"La limite globale d'utilisation ({promo.UsageLimit}) pour cette offre a été atteinte."
                    });
                    continue;
                }

                // The per-customer limit is checked only for identified customers, so anonymous
                // carts skip it; it costs one repository call per promotion that reaches this
                // point.
                if (promo.UsageLimitPerCustomer > 0 && request.CustomerId != null)
                {
                    var customerUsage = _repo.GetCustomerUsageCount(promo.Id, request.CustomerId.Value);
                    if (customerUsage >= promo.UsageLimitPerCustomer)
                    {
                        result.RejectedPromotions.Add(new RejectedPromotionDetail
                        {
                            PromotionId = promo.Id,
                            PromotionName = promo.Name,
                            Reason = $"Vous avez atteint la limite maximale de {promo.UsageLimitPerCustomer} utilisation(s) pour ce client."
                        });
                        continue;
                    }
                }

                // 9. Vérifier Non-Cumulabilité
                if (blockRemainingStackable && !promo.IsStackable)
                {
                    // Because the flag is set only after a promotion is applied, a non-stackable
                    // offer that was rejected or produced no discount blocks nothing.
                    result.RejectedPromotions.Add(new RejectedPromotionDetail
                    {
                        PromotionId = promo.Id,
                        PromotionName = promo.Name,
                        Reason = "Une promotion non-cumulable de priorité supérieure est déjà appliquée au panier."
                    });
                    continue;
                }

                // B. Obtenir les articles ciblés par cette promotion
                var matchingItems = GetMatchingItems(request.Items, promo);
                if (!matchingItems.Any())
                {
                    result.RejectedPromotions.Add(new RejectedPromotionDetail
                    {
                        PromotionId = promo.Id,
                        PromotionName = promo.Name,
                        Reason = "Aucun article du panier ne correspond aux cibles de cette promotion."
                    });
                    continue;
                }

                // C. Vérifier Seuils (MinSpend & MinSpend Qty)
                var matchingSubTotal = matchingItems.Sum(i => i.Quantity * (i.OriginalUnitPrice > 0 ? i.OriginalUnitPrice : i.UnitPrice));
                // Lines are valued at OriginalUnitPrice when it is positive, else at UnitPrice,
                // the same rule as TotalGrossAmount. This subtotal feeds MinSpend and the percent
                // formulas below.
                var matchingCartQty = matchingItems.Sum(i => i.Quantity);

                // Both thresholds are measured on matching items only, not on the whole cart.
                if (promo.MinSpend > 0 && matchingSubTotal < promo.MinSpend)
                {
                    result.RejectedPromotions.Add(new RejectedPromotionDetail
                    {
                        PromotionId = promo.Id,
                        PromotionName = promo.Name,
                        Reason = $"Montant minimum d'achat non atteint : {promo.MinSpend:N3} DT requis (actuel : {matchingSubTotal:N3} DT)."
                    });
                    continue;
                }

                // Enforced only when MinQuantity is above 1, so 0 or 1 means no quantity
                // threshold.
                if (promo.MinQuantity > 1 && matchingCartQty < promo.MinQuantity)
                {
                    result.RejectedPromotions.Add(new RejectedPromotionDetail
                    {
                        PromotionId = promo.Id,
                        PromotionName = promo.Name,
                        Reason = $"Quantité minimale non atteinte : {promo.MinQuantity:0} unité(s) requise(s) (actuel : {matchingCartQty:0})."
                    });
                    continue;
                }

                // D. Calculer le montant de l'avantage / remise
                decimal calculatedDiscount = 0;
                string explanation = string.Empty;

                // An unknown PromoType falls to default and is treated as a percent of the
                // matching subtotal. A type whose formula leaves the discount at zero ends up
                // neither applied nor rejected.
                switch (promo.PromoType)
                {
                    case "PERCENT":
                    case "HAPPY_HOUR":
                    case "FLASH_SALE":
                    case "CUSTOMER_GROUP":
                        // Example: a matching subtotal of 80 with Value 15 gives 80 × 0.15 = 12.
                        calculatedDiscount = matchingSubTotal * (promo.Value / 100m);
                        explanation = $"-{promo.Value:0.##}% appliqué sur {matchingSubTotal:N3} DT d'articles éligibles.";
                        break;
                        
                    case "FIXED_AMOUNT":
                        // Never exceeds the matching subtotal: Value 20 on eligible items worth 15
                        // gives 15.
                        calculatedDiscount = Math.Min(matchingSubTotal, promo.Value);
                        explanation = $"Remise fixe de {calculatedDiscount:N3} DT appliquée.";
                        break;

                    case "PROMO_PRICE":
                        // Différence entre prix original et prix promo, multiplié par quantité
                        foreach (var itm in matchingItems)
                        {
                            // Example: original 12, Value 9, quantity 3 gives (12 − 9) × 3 = 9.
                            // Lines already priced at or below Value add nothing.
                            decimal originalPrice = itm.OriginalUnitPrice > 0 ? itm.OriginalUnitPrice : itm.UnitPrice;
                            if (originalPrice > promo.Value)
                            {
                                calculatedDiscount += (originalPrice - promo.Value) * itm.Quantity;
                            }
                        }
                        explanation = $"Prix promotionnel spécial de {promo.Value:N3} DT / unité appliqué.";
                        break;

                    case "BUY_X_GET_Y":
                        // Buy X Get Y free (e.g. Buy 2 Get 1 -> X=2, Y=1, Pack=3)
                        decimal X = promo.MinQuantity > 0 ? promo.MinQuantity : 2m; // Buy X
                        decimal Y = promo.GetQuantityY > 0 ? promo.GetQuantityY : 1m; // Get Y free
                        decimal packSize = X + Y;

                        foreach (var itm in matchingItems)
                        {
                            decimal originalPrice = itm.OriginalUnitPrice > 0 ? itm.OriginalUnitPrice : itm.UnitPrice;
                            decimal packsCount = Math.Floor(itm.Quantity / packSize);
                            
                            if (packsCount > 0)
                            {
                                // Chaque pack entier : X payent, Y gratuits -> remise de Y * PrixUnitaire
                                decimal freeItemsInPacks = packsCount * Y;
                                calculatedDiscount += freeItemsInPacks * originalPrice;
                            }
                            else if (itm.Quantity >= X)
                            {
                                // Moins qu'un pack complet, mais pourrait offrir des articles gratuits au mieux
                                decimal partialFreeCount = Math.Min(Y, Math.Floor(itm.Quantity - X));
                                // Below a full pack, units beyond X are free up to Y: with X=2,
                                // Y=2 and quantity 3, min(2, floor(1)) = 1 unit is free.
                                calculatedDiscount += partialFreeCount * originalPrice;
                            }
                        }
                        explanation = $"Offre {X:0} acheté(s) = {Y:0} gratuit(s).";
                        break;

                    case "BUY_X_PAY_Y":
                        // X2 falls back to 3, and Value is the price of one whole pack. Example:
                        // X2=3, Value 10, unit price 5, quantity 7 gives 2 packs worth 30 that
                        // cost 20, so the discount is 10, and the seventh unit stays at full
                        // price. A pack price at or above the original adds nothing.
                        decimal X2 = promo.MinQuantity > 0 ? promo.MinQuantity : 3m; // Achetez X
                        decimal Payment = promo.Value; // Payez le prix total Y fixe
                        
                        foreach (var itm in matchingItems)
                        {
                            decimal originalPrice = itm.OriginalUnitPrice > 0 ? itm.OriginalUnitPrice : itm.UnitPrice;
                            decimal packsCount = Math.Floor(itm.Quantity / X2);
                            if (packsCount > 0)
                            {
                                decimal packOriginalTotal = packsCount * X2 * originalPrice;
                                decimal packNewTotal = packsCount * Payment;
                                if (packOriginalTotal > packNewTotal)
                                {
                                    calculatedDiscount += (packOriginalTotal - packNewTotal);
                                }
                            }
                        }
                        explanation = $"Pack spécial : {X2:0} articles pour {Payment:N3} DT.";
                        break;

                    case "SECOND_ITEM_DISCOUNT":
                        // Remise de X% sur un article sur deux
                        foreach (var itm in matchingItems)
                        {
                            decimal originalPrice = itm.OriginalUnitPrice > 0 ? itm.OriginalUnitPrice : itm.UnitPrice;
                            // Every second unit of a line gets Value percent off: quantity 5,
                            // price 4 and Value 50 give floor(2.5) = 2 units × 2 = 4.
                            decimal discountedItemsCount = Math.Floor(itm.Quantity / 2m);
                            if (discountedItemsCount > 0)
                            {
                                calculatedDiscount += discountedItemsCount * (originalPrice * (promo.Value / 100m));
                            }
                        }
                        explanation = $"2ème article remisé à -{promo.Value:0.##}%.";
                        break;

                    case "CART_DISCOUNT":
                        // Unlike the other types, the base here is the whole cart rather than the
                        // matching subtotal, yet DistributeLineDiscounts still spreads the result
                        // over the matching items only. This MinSpend test uses the full cart; the
                        // earlier one on matching items has already run.
                        var cartTotal = request.Items.Sum(i => i.Quantity * (i.OriginalUnitPrice > 0 ? i.OriginalUnitPrice : i.UnitPrice));
                        if (promo.MinSpend <= 0 || cartTotal >= promo.MinSpend)
                        {
                            calculatedDiscount = cartTotal * (promo.Value / 100m);
                            explanation = $"Remise globale de -{promo.Value:0.##}% sur le panier (dès {promo.MinSpend:N3} DT).";
                        }
                        break;

                    case "QUANTITY_TIER":
                        // When MinQuantity is above 1, this repeats the threshold that has already
                        // passed, so the discount becomes a plain percent of the matching
                        // subtotal.
                        if (matchingCartQty >= promo.MinQuantity)
                        {
                            calculatedDiscount = matchingSubTotal * (promo.Value / 100m);
                            explanation = $"Palier volume {promo.MinQuantity:0}+ unités : -{promo.Value:0.##}%.";
                        }
                        break;

                    default:
                        calculatedDiscount = matchingSubTotal * (promo.Value / 100m);
                        explanation = $"Remise de -{promo.Value:0.##}% appliquée.";
                        break;
                }

                // plafond de remise
                if (promo.MaxDiscountAmount > 0 && calculatedDiscount > promo.MaxDiscountAmount)
                {
                    // A MaxDiscountAmount of zero or less means no cap. The cap is applied before
                    // the gross clamp, and the explanation records it.
                    explanation += $" (Plafonné à {promo.MaxDiscountAmount:N3} DT max)";
                    calculatedDiscount = promo.MaxDiscountAmount;
                }

                // La remise cumulée ne dépasse jamais le montant brut du panier
                calculatedDiscount = Math.Min(calculatedDiscount, result.TotalGrossAmount - totalDiscount);

                // The clamp above keeps the running total within TotalGrossAmount: with gross 100,
                // 90 already applied and a new 20, only 10 is kept. Once the gross is used up,
                // later offers come out at zero, are skipped here without a rejection entry, and
                // cannot set the non-stackable flag.
                if (calculatedDiscount > 0)
                {
                    totalDiscount += calculatedDiscount;
                    result.AppliedPromotions.Add(new AppliedPromotionDetail
                    {
                        PromotionId = promo.Id,
                        PromotionName = promo.Name,
                        PromotionCode = promo.Code,
                        PromoType = promo.PromoType,
                        DiscountAmount = calculatedDiscount,
                        Explanation = explanation
                    });

                    // Répartir la remise sur les articles éligibles
                    DistributeLineDiscounts(result, matchingItems, calculatedDiscount, promo.Name);

                    // Si non-cumulable, bloquer les promos non-cumulables suivantes
                    if (!promo.IsStackable)
                    {
                        blockRemainingStackable = true;
                    }
                }
            }

            // The total adds up each offer separately and never goes above TotalGrossAmount.
            result.TotalDiscountAmount = totalDiscount;
            // Applied and rejected entries appear in evaluation order, next to the per-product
            // line discounts.
            return result;
        }

        /// <summary>
        /// For ALL targets and for fallbacks, this returns the input list itself; otherwise it
        /// returns a filtered copy. PRODUCTS or CATEGORIES with null, empty or invalid JSON fall
        /// back to every item, as does any other TargetType such as CUSTOMERS. Ids are compared as
        /// exact strings.
        /// </summary>
        private List<CartItem> GetMatchingItems(List<CartItem> items, Promotion promo)
        {
            if (promo.TargetType == "ALL")
            {
                return items;
            }

            if (promo.TargetType == "PRODUCTS" && !string.IsNullOrWhiteSpace(promo.ApplicableProductsJson))
            {
                try
                {
                    var productIds = JsonSerializer.Deserialize<List<string>>(promo.ApplicableProductsJson);
                    if (productIds != null && productIds.Any())
                    {
                        return items.Where(i => productIds.Contains(i.Product.Id.ToString())).ToList();
                    }
                }
                catch { /* fallback */ }
            }

            if (promo.TargetType == "CATEGORIES" && !string.IsNullOrWhiteSpace(promo.ApplicableCategoriesJson))
            {
                try
                {
                    var catIds = JsonSerializer.Deserialize<List<string>>(promo.ApplicableCategoriesJson);
                    if (catIds != null && catIds.Any())
                    {
                        return items.Where(i => catIds.Contains(i.Product.CategoryId.ToString())).ToList();
                    }
                }
                catch { /* fallback */ }
            }

            return items;
        }

        /// <summary>
        /// Splits one promotion's discount across its lines in proportion to their value: lines
        /// worth 30 and 10 sharing 8 get 6 and 2, and 6 over 3 units is 2 per unit. Entries are
        /// keyed by product id, so several promotions or lines for one product add up in one entry,
        /// which keeps the first promotion name.
        /// </summary>
        private void DistributeLineDiscounts(PromotionEvaluationResult result, List<CartItem> matchingItems, decimal totalPromoDiscount, string promoName)
        {
            var matchingSubTotal = matchingItems.Sum(i => i.Quantity * (i.OriginalUnitPrice > 0 ? i.OriginalUnitPrice : i.UnitPrice));
            // A zero subtotal would divide by zero below; the discount then stays in
            // AppliedPromotions with no line breakdown.
            if (matchingSubTotal <= 0) return;

            foreach (var item in matchingItems)
            {
                decimal itemSubTotal = item.Quantity * (item.OriginalUnitPrice > 0 ? item.OriginalUnitPrice : item.UnitPrice);
                decimal itemTotalDiscount = (itemSubTotal / matchingSubTotal) * totalPromoDiscount;
                // A zero-quantity line has zero value and gets zero per unit instead of dividing
                // by zero.
                decimal discountPerUnit = item.Quantity > 0 ? itemTotalDiscount / item.Quantity : 0;

                if (!result.LineItemDiscounts.ContainsKey(item.Product.Id))
                {
                    result.LineItemDiscounts[item.Product.Id] = new LineItemDiscount
                    {
                        ProductId = item.Product.Id,
                        DiscountPerUnit = discountPerUnit,
                        TotalDiscount = itemTotalDiscount,
                        PromotionName = promoName
                    };
                }
                else
                {
                    // Plusieurs promos se chevauchent = on empile les remises unitaires
                    result.LineItemDiscounts[item.Product.Id].DiscountPerUnit += discountPerUnit;
                    result.LineItemDiscounts[item.Product.Id].TotalDiscount += itemTotalDiscount;
                }
            }
        }
        /// <summary>
        /// Gives the French weekday name used both for matching allowed days and in the rejection
        /// text; the default arm returns the enum's own name for any value outside the seven days.
        /// </summary>
        private string GetFrenchDayOfWeek(DayOfWeek day)
        {
            return day switch
            {
                DayOfWeek.Monday => "Lundi",
                DayOfWeek.Tuesday => "Mardi",
                DayOfWeek.Wednesday => "Mercredi",
                DayOfWeek.Thursday => "Jeudi",
                DayOfWeek.Friday => "Vendredi",
                DayOfWeek.Saturday => "Samedi",
                DayOfWeek.Sunday => "Dimanche",
                _ => day.ToString()
            };
        }
    }
}
