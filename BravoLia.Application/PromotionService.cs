/*
 * Combines promotion storage, cart discount evaluation and an optional audit trail. Create,
 * update, enable, disable, duplicate and delete go through the promotion repository, and when an
 * audit repository was supplied, each change that is carried out writes one audit entry under
 * module PROMOTIONS naming the action and the promotion. Cart evaluation is delegated to a
 * promotion engine, which is built over the same repository when none is injected. Usage records
 * and statistics are plain repository pass-throughs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BravoLia.Core.Models;
using BravoLia.Persistence.Repositories;

namespace BravoLia.Application
{
    /// <summary>
    /// Manages promotions configuration, evaluation engine, and usage audit trails.
    /// </summary>
    public class PromotionService
    {
        private readonly PromotionRepository _repo;
        private readonly PromotionEngine _engine;
        /// <summary>
        /// Nullable: when it is absent, every mutation still runs but no audit entry is written.
        /// </summary>
        private readonly AuditRepository? _auditRepo;

        public PromotionService(PromotionRepository repo, PromotionEngine? engine = null, AuditRepository? auditRepo = null)
        {
            _repo = repo;
            // When no engine is injected, the default engine shares this service's repository
            // instance.
            _engine = engine ?? new PromotionEngine(repo);
            _auditRepo = auditRepo;
        }

        public IEnumerable<Promotion> GetPromotions(Guid? tenantId = null, bool activeOnly = false, 
                                                     string? searchQuery = null, string? typeFilter = null, 
                                                     string? statusFilter = null, bool includeDeleted = false)
        {
            return _repo.GetPromotions(tenantId, activeOnly, searchQuery, typeFilter, statusFilter, includeDeleted);
        }

        public Promotion? GetById(Guid id) => _repo.GetById(id);

        public Promotion? GetByCode(string code, Guid? tenantId = null) => _repo.GetByCode(code, tenantId);

        public void SavePromotion(Promotion promo, Guid? userId = null, string? userName = null, string? terminalId = null)
        {
            // Existence is checked before the save so the audit action reflects the state before
            // this call: absent gives PROMOTION_CREATED and present gives PROMOTION_UPDATED.
            bool isNew = _repo.GetById(promo.Id) == null;
            _repo.SavePromotion(promo);
            // Missing user details fall back to Guid.Empty and "System". terminalId arrives as a
            // string and becomes Guid.Empty when it is null or not a valid Guid, e.g. "T-01" logs
            // Guid.Empty. The later audit calls use the same fallbacks.
            _auditRepo?.Log(new AuditLog
            {
                TenantId = promo.TenantId,
                UserId = userId ?? Guid.Empty,
                UserName = userName ?? "System",
                TerminalId = Guid.TryParse(terminalId, out var tId) ? tId : Guid.Empty,
                Module = "PROMOTIONS",
                Action = isNew ? "PROMOTION_CREATED" : "PROMOTION_UPDATED",
                EntityType = "Promotion",
                EntityId = promo.Id,
                NewValue = $"{promo.Name} ({promo.TypeDisplayName}) - Statut: {promo.Status}"
            });
        }

        public void ToggleActive(Guid id, bool isActive, Guid? userId = null, string? userName = null, string? terminalId = null)
        {
            var promo = _repo.GetById(id);
            // An unknown id is ignored silently: there is no state change and no audit entry.
            if (promo != null)
            {
                _repo.SetActive(id, isActive);
                // The promotion was loaded before SetActive, so the logged name and tenant are the
                // ones read before the change.
                _auditRepo?.Log(new AuditLog
                {
                    TenantId = promo.TenantId,
                    UserId = userId ?? Guid.Empty,
                    UserName = userName ?? "System",
                    TerminalId = Guid.TryParse(terminalId, out var tId) ? tId : Guid.Empty,
                    Module = "PROMOTIONS",
                    Action = isActive ? "PROMOTION_ENABLED" : "PROMOTION_DISABLED",
                    EntityType = "Promotion",
                    EntityId = id,
                    NewValue = $"Offre {promo.Name} -> {(isActive ? "Activée" : "Désactivée")}"
                });
            }
        }

        /// <summary>
        /// A non-blank newCode wins; otherwise the source code gets a _COPIE suffix, e.g. "ETE10"
        /// becomes "ETE10_COPIE", and a blank source code gives an empty code.
        /// </summary>
        public Promotion DuplicatePromotion(Guid sourceId, string newName, string? newCode = null, 
                                             Guid? userId = null, string? userName = null, string? terminalId = null)
        {
            var source = _repo.GetById(sourceId);
            // A missing source throws before anything is saved or logged.
            if (source == null) throw new InvalidOperationException("Promotion source introuvable.");

            // The copy keeps the source's rules and targeting but starts fresh: validity runs from
            // now to one month later, it is active and not deleted, and its usage counters and
            // totals start at zero.
            var copy = new Promotion
            {
                Id = Guid.NewGuid(),
                TenantId = source.TenantId,
                Code = !string.IsNullOrWhiteSpace(newCode) ? newCode : (string.IsNullOrWhiteSpace(source.Code) ? "" : source.Code + "_COPIE"),
                Name = newName,
                Description = source.Description,
                PromoType = source.PromoType,
                Value = source.Value,
                MinSpend = source.MinSpend,
                MinQuantity = source.MinQuantity,
                GetQuantityY = source.GetQuantityY,
                MaxDiscountAmount = source.MaxDiscountAmount,
                Priority = source.Priority,
                StartDate = DateTime.UtcNow,
                EndDate = DateTime.UtcNow.AddMonths(1),
                StartTime = source.StartTime,
                EndTime = source.EndTime,
                AllowedDaysJson = source.AllowedDaysJson,
                TargetType = source.TargetType,
                ApplicableCategoriesJson = source.ApplicableCategoriesJson,
                ApplicableProductsJson = source.ApplicableProductsJson,
                ApplicableCustomersJson = source.ApplicableCustomersJson,
                TargetCustomerGroup = source.TargetCustomerGroup,
                StoreId = source.StoreId,
                TerminalId = source.TerminalId,
                IsActive = true,
                IsAutomatic = source.IsAutomatic,
                IsStackable = source.IsStackable,
                RequiresCode = source.RequiresCode,
                UsageLimit = source.UsageLimit,
                UsageLimitPerCustomer = source.UsageLimitPerCustomer,
                CheckStockAvailable = source.CheckStockAvailable,
                TimesUsed = 0,
                TotalDiscountGiven = 0,
                TotalRevenueGenerated = 0,
                IsDeleted = false,
                CreatedAt = DateTime.UtcNow,
                UpdatedAt = DateTime.UtcNow
            };

            // The copy is saved before the audit entry, so a save that throws leaves no audit
            // record.
            _repo.SavePromotion(copy);
            _auditRepo?.Log(new AuditLog
            {
                TenantId = copy.TenantId,
                UserId = userId ?? Guid.Empty,
                UserName = userName ?? "System",
                TerminalId = Guid.TryParse(terminalId, out var tId) ? tId : Guid.Empty,
                Module = "PROMOTIONS",
                Action = "PROMOTION_DUPLICATED",
                EntityType = "Promotion",
                EntityId = copy.Id,
                NewValue = $"Duplication de '{source.Name}' vers '{copy.Name}'"
            });

            return copy;
        }

        public void DeletePromotion(Guid id, Guid? userId = null, string? userName = null, string? terminalId = null)
        {
            var promo = _repo.GetById(id);
            if (promo != null)
            {
                // As in ToggleActive, an unknown id is ignored; here the audit entry records the
                // deleted offer in OldValue rather than NewValue.
                _repo.DeletePromotion(id);
                _auditRepo?.Log(new AuditLog
                {
                    TenantId = promo.TenantId,
                    UserId = userId ?? Guid.Empty,
                    UserName = userName ?? "System",
                    TerminalId = Guid.TryParse(terminalId, out var tId) ? tId : Guid.Empty,
                    Module = "PROMOTIONS",
                    Action = "PROMOTION_DELETED",
                    EntityType = "Promotion",
                    EntityId = id,
                    OldValue = $"Offre {promo.Name} ({promo.TypeDisplayName})"
                });
            }
        }

        /// <summary>
        /// Returns the engine's full evaluation result, whereas CalculateCartDiscount below keeps
        /// only its total.
        /// </summary>
        public PromotionEvaluationResult EvaluateCart(CartEvaluationRequest request)
        {
            return _engine.EvaluateCart(request);
        }

        public decimal CalculateCartDiscount(List<CartItem> cartItems, Guid? tenantId = null, Guid? customerId = null, 
                                                      string? customerGroup = null, string? promoCode = null)
        {
            // A null or empty cart returns 0 without calling the engine.
            if (cartItems == null || !cartItems.Any()) return 0m;
            // Guid.Empty is treated like no tenant and sent as null, so tenantId Guid.Empty and
            // tenantId null build the same request; only TotalDiscountAmount is returned and the
            // rest of the evaluation result is discarded.
            var req = new CartEvaluationRequest
            {
                TenantId = tenantId != null && tenantId != Guid.Empty ? tenantId : null,
                CustomerId = customerId,
                CustomerGroup = customerGroup,
                PromoCode = promoCode,
                Items = cartItems
            };
            return _engine.EvaluateCart(req).TotalDiscountAmount;
        }

        public void RecordUsage(PromotionUsage usage)
        {
            _repo.RecordUsage(usage);
        }

        /// <summary>
        /// Both filters are optional and limit defaults to 100; all three are forwarded unchanged.
        /// </summary>
        public IEnumerable<PromotionUsage> GetUsages(Guid? promotionId = null, Guid? customerId = null, int limit = 100)
        {
            return _repo.GetUsages(promotionId, customerId, limit);
        }

        public PromotionStats GetStats(Guid? tenantId = null)
        {
            return _repo.GetStats(tenantId);
        }
    }
}
