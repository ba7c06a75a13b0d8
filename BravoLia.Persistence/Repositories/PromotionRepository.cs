/*
 * Stores and reads promotion rules and their usage history in SQLite through Dapper. SQL aliases
 * map the snake_case columns onto the Promotion and PromotionUsage models. Each method opens its
 * own connection from the shared context and disposes it before returning, so no connection spans
 * two calls. Guids are written as strings, booleans as 1/0 and timestamps as round-trip "o" text.
 * RecordUsage logs a usage and raises the counters on the promotion row, which GetStats later
 * sums. DeletePromotion counts those usages to choose between a hard delete and SoftDelete.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Dapper;
using Microsoft.Data.Sqlite;
using BravoLia.Core.Models;

namespace BravoLia.Persistence.Repositories
{
    /// <summary>
    /// Keeps no cached data, so every read goes to the database and a promotion changed through one
    /// method is seen by the next call.
    /// </summary>
    public class PromotionRepository
    {
        /// <summary>
        /// Source of connections; a new connection is requested for each call and none is held
        /// between calls.
        /// </summary>
        private readonly SqliteDatabaseContext _context;

        /// <summary>
        /// Takes the context that every method uses to open its own connection.
        /// </summary>
        public PromotionRepository(SqliteDatabaseContext context)
        {
            _context = context;
        }

        /// <summary>
        /// Liste les promotions avec filtres avancés, isolation multi-magasins et recherche.
        /// </summary>
        public IEnumerable<Promotion> GetPromotions(Guid? tenantId = null, bool activeOnly = false, string? searchQuery = null, string? typeFilter = null, string? statusFilter = null, bool includeDeleted = false)
        {
            // The using declaration disposes the connection at the end of the method, after ToList
            // has read every row.
            using var conn = _context.CreateConnection();

            // Each optional filter has the form "(param IS NULL OR ...)" or "(flag = 0 OR ...)".
            // Passing null, an empty string or false makes that condition true, so it filters
            // nothing. Soft-deleted rows stay hidden unless includeDeleted is set. LIKE wraps the
            // search in % on both sides, so it matches anywhere in name, code or description;
            // SQLite's LIKE ignores case for ASCII letters. Rows come back by ascending priority,
            // then newest creation first.
            string sql = @"
                SELECT 
                    id, tenant_id AS TenantId, code, name, description, promo_type AS PromoType, value,
                    min_spend AS MinSpend, min_quantity AS MinQuantity, get_quantity_y AS GetQuantityY,
                    max_discount_amount AS MaxDiscountAmount, priority, start_date AS StartDate, end_date AS EndDate,
                    start_time AS StartTime, end_time AS EndTime, allowed_days_json AS AllowedDaysJson,
                    target_type AS TargetType, applicable_categories_json AS ApplicableCategoriesJson,
                    applicable_products_json AS ApplicableProductsJson, applicable_customers_json AS ApplicableCustomersJson,
                    target_customer_group AS TargetCustomerGroup, store_id AS StoreId, terminal_id AS TerminalId,
                    is_active AS IsActive, is_automatic AS IsAutomatic, is_stackable AS IsStackable,
                    requires_code AS RequiresCode, usage_limit AS UsageLimit, usage_limit_per_customer AS UsageLimitPerCustomer,
                    check_stock_available AS CheckStockAvailable, times_used AS TimesUsed,
                    total_discount_given AS TotalDiscountGiven, total_revenue_generated AS TotalRevenueGenerated,
                    is_deleted AS IsDeleted, deleted_at AS DeletedAt, created_at AS CreatedAt, updated_at AS UpdatedAt
                FROM promotions 
                WHERE (@includeDeleted = 1 OR is_deleted = 0)
                  AND (@tenantId IS NULL OR tenant_id = @tenantId)
                  AND (@activeOnly = 0 OR is_active = 1)
                  AND (@typeFilter IS NULL OR @typeFilter = '' OR promo_type = @typeFilter)
                  AND (@searchQuery IS NULL OR @searchQuery = '' OR (name LIKE '%' || @searchQuery || '%' OR code LIKE '%' || @searchQuery || '%' OR description LIKE '%' || @searchQuery || '%'))
                ORDER BY priority ASC, created_at DESC;";

            // Flags are sent as 1/0 to match the integer columns, and the tenant as its string
            // form because ids are stored as text. Trimming turns a search of "  promo " into
            // "promo", and a whitespace-only search becomes "", which disables the search filter.
            var list = conn.Query<Promotion>(sql, new
            {
                tenantId = tenantId?.ToString(),
                activeOnly = activeOnly ? 1 : 0,
                typeFilter = typeFilter?.Trim(),
                searchQuery = searchQuery?.Trim(),
                includeDeleted = includeDeleted ? 1 : 0
            }).ToList();

            // Filtrage dynamique de statut en mémoire
            if (!string.IsNullOrEmpty(statusFilter) && statusFilter != "TOUS")
            {
                // Status is not one of the selected columns, so it is read from each mapped
                // Promotion after the query. The comparison ignores case, and "TOUS" or an empty
                // filter keeps every row. The SQL result is fully loaded before this narrowing
                // runs.
                list = list.Where(p => p.Status.Equals(statusFilter, StringComparison.OrdinalIgnoreCase)).ToList();
            }

            return list;
        }

        /// <summary>
        /// Looks up by id alone, with no tenant, activity or deletion filter, so soft-deleted and
        /// inactive promotions are returned too; null when no row has that id.
        /// </summary>
        public Promotion? GetById(Guid id)
        {
            using var conn = _context.CreateConnection();

            string sql = @"
                SELECT 
                    id, tenant_id AS TenantId, code, name, description, promo_type AS PromoType, value,
                    min_spend AS MinSpend, min_quantity AS MinQuantity, get_quantity_y AS GetQuantityY,
                    max_discount_amount AS MaxDiscountAmount, priority, start_date AS StartDate, end_date AS EndDate,
                    start_time AS StartTime, end_time AS EndTime, allowed_days_json AS AllowedDaysJson,
                    target_type AS TargetType, applicable_categories_json AS ApplicableCategoriesJson,
                    applicable_products_json AS ApplicableProductsJson, applicable_customers_json AS ApplicableCustomersJson,
                    target_customer_group AS TargetCustomerGroup, store_id AS StoreId, terminal_id AS TerminalId,
                    is_active AS IsActive, is_automatic AS IsAutomatic, is_stackable AS IsStackable,
                    requires_code AS RequiresCode, usage_limit AS UsageLimit, usage_limit_per_customer AS UsageLimitPerCustomer,
                    check_stock_available AS CheckStockAvailable, times_used AS TimesUsed,
                    total_discount_given AS TotalDiscountGiven, total_revenue_generated AS TotalRevenueGenerated,
                    is_deleted AS IsDeleted, deleted_at AS DeletedAt, created_at AS CreatedAt, updated_at AS UpdatedAt
                FROM promotions 
                WHERE id = @id;";

            // The Guid is compared as text, matching how SavePromotion writes ids.
            return conn.QueryFirstOrDefault<Promotion>(sql, new { id = id.ToString() });
        }

        public Promotion? GetByCode(string code, Guid? tenantId = null)
        {
            // Null, empty or whitespace codes return null straight away, without opening a
            // connection.
            if (string.IsNullOrWhiteSpace(code)) return null;
            using var conn = _context.CreateConnection();

            // Both sides are trimmed and lowered, so " Summer10" finds a row stored as "SUMMER10";
            // SQLite's LOWER folds ASCII letters only. Only active, non-deleted rows qualify. With
            // a null tenant a promotion from any tenant can match, and LIMIT 1 returns a single
            // row.
            string sql = @"
                SELECT 
                    id, tenant_id AS TenantId, code, name, description, promo_type AS PromoType, value,
                    min_spend AS MinSpend, min_quantity AS MinQuantity, get_quantity_y AS GetQuantityY,
                    max_discount_amount AS MaxDiscountAmount, priority, start_date AS StartDate, end_date AS EndDate,
                    start_time AS StartTime, end_time AS EndTime, allowed_days_json AS AllowedDaysJson,
                    target_type AS TargetType, applicable_categories_json AS ApplicableCategoriesJson,
                    applicable_products_json AS ApplicableProductsJson, applicable_customers_json AS ApplicableCustomersJson,
                    target_customer_group AS TargetCustomerGroup, store_id AS StoreId, terminal_id AS TerminalId,
                    is_active AS IsActive, is_automatic AS IsAutomatic, is_stackable AS IsStackable,
                    requires_code AS RequiresCode, usage_limit AS UsageLimit, usage_limit_per_customer AS UsageLimitPerCustomer,
                    check_stock_available AS CheckStockAvailable, times_used AS TimesUsed,
                    total_discount_given AS TotalDiscountGiven, total_revenue_generated AS TotalRevenueGenerated,
                    is_deleted AS IsDeleted, deleted_at AS DeletedAt, created_at AS CreatedAt, updated_at AS UpdatedAt
                FROM promotions 
                WHERE is_deleted = 0 AND is_active = 1 AND LOWER(TRIM(code)) = LOWER(TRIM(@code))
                  AND (@tenantId IS NULL OR tenant_id = @tenantId)
                LIMIT 1;";

            return conn.QueryFirstOrDefault<Promotion>(sql, new { code, tenantId = tenantId?.ToString() });
        }

        /// <summary>
        /// Returns the candidate promotions for a tenant, store and terminal, ordered like
        /// GetPromotions: lowest priority number first, then newest.
        /// </summary>
        public IEnumerable<Promotion> GetActivePromotionsForEvaluation(Guid? tenantId, Guid? storeId = null, Guid? terminalId = null)
        {
            using var conn = _context.CreateConnection();

            // A promotion with a null or empty store_id matches every store, and one with a
            // store_id matches only that store; terminals follow the same rule. Example: for store
            // A, a promotion bound to store B is dropped and one with no store is kept. Dates,
            // times, days and usage limits are not checked in this query.
            string sql = @"
                SELECT 
                    id, tenant_id AS TenantId, code, name, description, promo_type AS PromoType, value,
                    min_spend AS MinSpend, min_quantity AS MinQuantity, get_quantity_y AS GetQuantityY,
                    max_discount_amount AS MaxDiscountAmount, priority, start_date AS StartDate, end_date AS EndDate,
                    start_time AS StartTime, end_time AS EndTime, allowed_days_json AS AllowedDaysJson,
                    target_type AS TargetType, applicable_categories_json AS ApplicableCategoriesJson,
                    applicable_products_json AS ApplicableProductsJson, applicable_customers_json AS ApplicableCustomersJson,
                    target_customer_group AS TargetCustomerGroup, store_id AS StoreId, terminal_id AS TerminalId,
                    is_active AS IsActive, is_automatic AS IsAutomatic, is_stackable AS IsStackable,
                    requires_code AS RequiresCode, usage_limit AS UsageLimit, usage_limit_per_customer AS UsageLimitPerCustomer,
                    check_stock_available AS CheckStockAvailable, times_used AS TimesUsed,
                    total_discount_given AS TotalDiscountGiven, total_revenue_generated AS TotalRevenueGenerated,
                    is_deleted AS IsDeleted, deleted_at AS DeletedAt, created_at AS CreatedAt, updated_at AS UpdatedAt
                FROM promotions 
                WHERE is_deleted = 0 AND is_active = 1
                  AND (@tenantId IS NULL OR tenant_id = @tenantId)
                  AND (@storeId IS NULL OR store_id IS NULL OR store_id = '' OR store_id = @storeId)
                  AND (@terminalId IS NULL OR terminal_id IS NULL OR terminal_id = '' OR terminal_id = @terminalId)
                ORDER BY priority ASC, created_at DESC;";

            // Guid.Empty is treated like null, so an empty tenant, store or terminal id removes
            // that filter instead of matching nothing.
            return conn.Query<Promotion>(sql, new
            {
                tenantId = tenantId.HasValue && tenantId.Value != Guid.Empty ? tenantId.Value.ToString() : null,
                storeId = storeId.HasValue && storeId.Value != Guid.Empty ? storeId.Value.ToString() : null,
                terminalId = terminalId.HasValue && terminalId.Value != Guid.Empty ? terminalId.Value.ToString() : null
            });
        }

        /// <summary>
        /// Inserts when no row has the promotion's Id and updates that row otherwise; the decision
        /// rests on Id alone.
        /// </summary>
        public void SavePromotion(Promotion promo)
        {
            using var conn = _context.CreateConnection();

            // The existence check and the write are separate statements on the same connection.
            bool exists = conn.ExecuteScalar<int>("SELECT COUNT(*) FROM promotions WHERE id = @id;", new { id = promo.Id.ToString() }) > 0;
            // One UTC timestamp in round-trip "o" format serves both created_at and updated_at on
            // insert, so the two are equal for a new row.
            string now = DateTime.UtcNow.ToString("o");

            if (!exists)
            {
                // Every column is written here, including the usage counters and deletion fields
                // taken from the model.
                string insertSql = @"
                    INSERT INTO promotions (
                        id, tenant_id, code, name, description, promo_type, value, min_spend, min_quantity, get_quantity_y,
                        max_discount_amount, priority, start_date, end_date, start_time, end_time, allowed_days_json,
                        target_type, applicable_categories_json, applicable_products_json, applicable_customers_json,
                        target_customer_group, store_id, terminal_id, is_active, is_automatic, is_stackable,
                        requires_code, usage_limit, usage_limit_per_customer, check_stock_available, times_used,
                        total_discount_given, total_revenue_generated, is_deleted, deleted_at, created_at, updated_at
                    ) VALUES (
                        @Id, @TenantId, @Code, @Name, @Description, @PromoType, @Value, @MinSpend, @MinQuantity, @GetQuantityY,
                        @MaxDiscountAmount, @Priority, @StartDate, @EndDate, @StartTime, @EndTime, @AllowedDaysJson,
                        @TargetType, @ApplicableCategoriesJson, @ApplicableProductsJson, @ApplicableCustomersJson,
                        @TargetCustomerGroup, @StoreId, @TerminalId, @IsActive, @IsAutomatic, @IsStackable,
                        @RequiresCode, @UsageLimit, @UsageLimitPerCustomer, @CheckStockAvailable, @TimesUsed,
                        @TotalDiscountGiven, @TotalRevenueGenerated, @IsDeleted, @DeletedAt, @CreatedAt, @UpdatedAt
                    );";

                // A null code or description becomes "", and a null target type or customer group
                // becomes "ALL". Missing store or terminal ids are stored as NULL, which
                // GetActivePromotionsForEvaluation treats as every store or terminal. The model's
                // CreatedAt is not used; the row gets the current time.
                conn.Execute(insertSql, new
                {
                    Id = promo.Id.ToString(),
                    TenantId = promo.TenantId.ToString(),
                    Code = promo.Code?.Trim() ?? string.Empty,
                    Name = promo.Name,
                    Description = promo.Description ?? string.Empty,
                    PromoType = promo.PromoType,
                    Value = promo.Value,
                    MinSpend = promo.MinSpend,
                    MinQuantity = promo.MinQuantity,
                    GetQuantityY = promo.GetQuantityY,
                    MaxDiscountAmount = promo.MaxDiscountAmount,
                    Priority = promo.Priority,
                    StartDate = promo.StartDate.ToString("o"),
                    EndDate = promo.EndDate.ToString("o"),
                    StartTime = promo.StartTime,
                    EndTime = promo.EndTime,
                    AllowedDaysJson = promo.AllowedDaysJson,
                    TargetType = promo.TargetType ?? "ALL",
                    ApplicableCategoriesJson = promo.ApplicableCategoriesJson,
                    ApplicableProductsJson = promo.ApplicableProductsJson,
                    ApplicableCustomersJson = promo.ApplicableCustomersJson,
                    TargetCustomerGroup = promo.TargetCustomerGroup ?? "ALL",
                    StoreId = promo.StoreId?.ToString(),
                    TerminalId = promo.TerminalId?.ToString(),
                    IsActive = promo.IsActive ? 1 : 0,
                    IsAutomatic = promo.IsAutomatic ? 1 : 0,
                    IsStackable = promo.IsStackable ? 1 : 0,
                    RequiresCode = promo.RequiresCode ? 1 : 0,
                    UsageLimit = promo.UsageLimit,
                    UsageLimitPerCustomer = promo.UsageLimitPerCustomer,
                    CheckStockAvailable = promo.CheckStockAvailable ? 1 : 0,
                    TimesUsed = promo.TimesUsed,
                    TotalDiscountGiven = promo.TotalDiscountGiven,
                    TotalRevenueGenerated = promo.TotalRevenueGenerated,
                    IsDeleted = promo.IsDeleted ? 1 : 0,
                    DeletedAt = promo.DeletedAt?.ToString("o"),
                    CreatedAt = now,
                    UpdatedAt = now
                });
            }
            else
            {
                // The update leaves tenant_id, times_used, the discount and revenue totals,
                // is_deleted, deleted_at and created_at untouched. Saving an edited promotion
                // therefore cannot reset counters kept by RecordUsage or undo a soft delete. If no
                // row has the id when this runs, nothing changes.
                string updateSql = @"
                    UPDATE promotions SET
                        code = @Code,
                        name = @Name,
                        description = @Description,
                        promo_type = @PromoType,
                        value = @Value,
                        min_spend = @MinSpend,
                        min_quantity = @MinQuantity,
                        get_quantity_y = @GetQuantityY,
                        max_discount_amount = @MaxDiscountAmount,
                        priority = @Priority,
                        start_date = @StartDate,
                        end_date = @EndDate,
                        start_time = @StartTime,
                        end_time = @EndTime,
                        allowed_days_json = @AllowedDaysJson,
                        target_type = @TargetType,
                        applicable_categories_json = @ApplicableCategoriesJson,
                        applicable_products_json = @ApplicableProductsJson,
                        applicable_customers_json = @ApplicableCustomersJson,
                        target_customer_group = @TargetCustomerGroup,
                        store_id = @StoreId,
                        terminal_id = @TerminalId,
                        is_active = @IsActive,
                        is_automatic = @IsAutomatic,
                        is_stackable = @IsStackable,
                        requires_code = @RequiresCode,
                        usage_limit = @UsageLimit,
                        usage_limit_per_customer = @UsageLimitPerCustomer,
                        check_stock_available = @CheckStockAvailable,
                        updated_at = @UpdatedAt
                    WHERE id = @Id;";

                // Uses the same conversions as the insert, so a value reads back the same
                // whichever branch wrote it.
                conn.Execute(updateSql, new
                {
                    Id = promo.Id.ToString(),
                    Code = promo.Code?.Trim() ?? string.Empty,
                    Name = promo.Name,
                    Description = promo.Description ?? string.Empty,
                    PromoType = promo.PromoType,
                    Value = promo.Value,
                    MinSpend = promo.MinSpend,
                    MinQuantity = promo.MinQuantity,
                    GetQuantityY = promo.GetQuantityY,
                    MaxDiscountAmount = promo.MaxDiscountAmount,
                    Priority = promo.Priority,
                    StartDate = promo.StartDate.ToString("o"),
                    EndDate = promo.EndDate.ToString("o"),
                    StartTime = promo.StartTime,
                    EndTime = promo.EndTime,
                    AllowedDaysJson = promo.AllowedDaysJson,
                    TargetType = promo.TargetType ?? "ALL",
                    ApplicableCategoriesJson = promo.ApplicableCategoriesJson,
                    ApplicableProductsJson = promo.ApplicableProductsJson,
                    ApplicableCustomersJson = promo.ApplicableCustomersJson,
                    TargetCustomerGroup = promo.TargetCustomerGroup ?? "ALL",
                    StoreId = promo.StoreId?.ToString(),
                    TerminalId = promo.TerminalId?.ToString(),
                    IsActive = promo.IsActive ? 1 : 0,
                    IsAutomatic = promo.IsAutomatic ? 1 : 0,
                    IsStackable = promo.IsStackable ? 1 : 0,
                    RequiresCode = promo.RequiresCode ? 1 : 0,
                    UsageLimit = promo.UsageLimit,
                    UsageLimitPerCustomer = promo.UsageLimitPerCustomer,
                    CheckStockAvailable = promo.CheckStockAvailable ? 1 : 0,
                    UpdatedAt = now
                });
            }
        }

        /// <summary>
        /// Changes is_active only and stamps updated_at; an unknown id updates no row and raises no
        /// error.
        /// </summary>
        public void SetActive(Guid id, bool isActive)
        {
            using var conn = _context.CreateConnection();
            string sql = "UPDATE promotions SET is_active = @isActive, updated_at = @now WHERE id = @id;";
            conn.Execute(sql, new
            {
                id = id.ToString(),
                isActive = isActive ? 1 : 0,
                now = DateTime.UtcNow.ToString("o")
            });
        }

        /// <summary>
        /// Reports whether a promotion has no rows in promotion_usages and so can be removed
        /// outright. reason is always assigned: a French message with the usage count when deletion
        /// is blocked, empty otherwise.
        /// </summary>
        public bool CanDeletePhysically(Guid id, out string reason)
        {
            using var conn = _context.CreateConnection();
            // Example: three recorded usages give count 3, a false result and a message naming 3
            // sales.
            int count = conn.ExecuteScalar<int>("SELECT COUNT(*) FROM promotion_usages WHERE promotion_id = @id;", new { id = id.ToString() });
            if (count > 0)
            {
                reason = $"Cette offre commerciale a été utilisée dans {count} vente(s) / transaction(s). Elle sera archivée (désactivée) afin de préserver l'intégrité comptable.";
                return false;
            }

            reason = string.Empty;
            return true;
        }

        /// <summary>
        /// Marks the row deleted and inactive in one statement, so it drops out of every query here
        /// that filters on is_deleted or is_active; GetById still returns it. deleted_at and
        /// updated_at share one timestamp.
        /// </summary>
        public void SoftDelete(Guid id)
        {
            using var conn = _context.CreateConnection();
            string sql = @"
                UPDATE promotions 
                SET is_deleted = 1, is_active = 0, deleted_at = @now, updated_at = @now 
                WHERE id = @id;";

            conn.Execute(sql, new
            {
                id = id.ToString(),
                now = DateTime.UtcNow.ToString("o")
            });
        }

        /// <summary>
        /// Chooses between physical deletion and archiving from the usage history, and discards the
        /// reason text.
        /// </summary>
        public void DeletePromotion(Guid id)
        {
            if (CanDeletePhysically(id, out _))
            {
                // A new connection is opened here because CanDeletePhysically has already disposed
                // its own.
                using var conn = _context.CreateConnection();
                conn.Execute("DELETE FROM promotions WHERE id = @id;", new { id = id.ToString() });
            }
            else
            {
                // Promotions with usages stay in the table, so their promotion_usages rows keep a
                // matching promotion row.
                SoftDelete(id);
            }
        }

        /// <summary>
        /// Logs one application of a promotion and adds it to that promotion's running totals.
        /// </summary>
        public void RecordUsage(PromotionUsage usage)
        {
            using var conn = _context.CreateConnection();
            // The same text timestamp goes into used_at and into the promotion's updated_at.
            string used = usage.UsedAt.ToString("o");

            // Both statements are sent in one Execute call with one parameter set. Example: a
            // promotion at times_used 4, total_discount_given 10 and total_revenue_generated 200,
            // used with discount 2.5 and net 47.5, ends at 5, 12.5 and 247.5. A usage whose
            // PromotionId matches no promotion is still inserted, and the UPDATE then changes
            // nothing.
            string sql = @"
                INSERT INTO promotion_usages (
                    id, tenant_id, promotion_id, promotion_name, promotion_code, sale_id, order_id,
                    customer_id, customer_name, user_id, session_id, terminal_id, gross_amount, discount_amount, net_amount, used_at
                ) VALUES (
                    @Id, @TenantId, @PromotionId, @PromotionName, @PromotionCode, @SaleId, @OrderId,
                    @CustomerId, @CustomerName, @UserId, @SessionId, @TerminalId, @GrossAmount, @DiscountAmount, @NetAmount, @UsedAt
                );

                UPDATE promotions 
                SET times_used = times_used + 1,
                    total_discount_given = total_discount_given + @DiscountAmount,
                    total_revenue_generated = total_revenue_generated + @NetAmount,
                    updated_at = @UsedAt
                WHERE id = @PromotionId;
            ";

            // Optional ids go in as NULL when absent, while a missing code or customer name
            // becomes "".
            conn.Execute(sql, new
            {
                Id = usage.Id.ToString(),
                TenantId = usage.TenantId.ToString(),
                PromotionId = usage.PromotionId.ToString(),
                PromotionName = usage.PromotionName,
                PromotionCode = usage.PromotionCode ?? string.Empty,
                SaleId = usage.SaleId?.ToString(),
                OrderId = usage.OrderId?.ToString(),
                CustomerId = usage.CustomerId?.ToString(),
                CustomerName = usage.CustomerName ?? string.Empty,
                UserId = usage.UserId.ToString(),
                SessionId = usage.SessionId?.ToString(),
                TerminalId = usage.TerminalId?.ToString(),
                GrossAmount = usage.GrossAmount,
                DiscountAmount = usage.DiscountAmount,
                NetAmount = usage.NetAmount,
                UsedAt = used
            });
        }

        /// <summary>
        /// Counts every recorded usage of this promotion by this customer, with no date or tenant
        /// filter; zero when there are none.
        /// </summary>
        public int GetCustomerUsageCount(Guid promotionId, Guid customerId)
        {
            using var conn = _context.CreateConnection();
            return conn.ExecuteScalar<int>(@"
                SELECT COUNT(*) FROM promotion_usages 
                WHERE promotion_id = @promoId AND customer_id = @custId;", new
            {
                promoId = promotionId.ToString(),
                custId = customerId.ToString()
            });
        }

        /// <summary>
        /// Null promotion or customer ids disable that filter. The newest usages come first, capped
        /// at limit rows.
        /// </summary>
        public IEnumerable<PromotionUsage> GetUsages(Guid? promotionId = null, Guid? customerId = null, int limit = 100)
        {
            using var conn = _context.CreateConnection();
            // used_at is text, so DESC sorts by string, which follows time order when the values
            // share the round-trip format written by RecordUsage. In SQLite a limit of 0 returns
            // nothing and a negative limit removes the cap.
            string sql = @"
                SELECT 
                    id, tenant_id AS TenantId, promotion_id AS PromotionId, promotion_name AS PromotionName,
                    promotion_code AS PromotionCode, sale_id AS SaleId, order_id AS OrderId,
                    customer_id AS CustomerId, customer_name AS CustomerName, user_id AS UserId,
                    session_id AS SessionId, terminal_id AS TerminalId, gross_amount AS GrossAmount,
                    discount_amount AS DiscountAmount, net_amount AS NetAmount, used_at AS UsedAt
                FROM promotion_usages
                WHERE (@promoId IS NULL OR promotion_id = @promoId)
                  AND (@custId IS NULL OR customer_id = @custId)
                ORDER BY used_at DESC
                LIMIT @limit;";

            return conn.Query<PromotionUsage>(sql, new
            {
                promoId = promotionId?.ToString(),
                custId = customerId?.ToString(),
                limit
            });
        }

        /// <summary>
        /// Builds totals from the non-deleted promotions of a tenant, or of all tenants when null;
        /// inactive ones count too because activeOnly is false.
        /// </summary>
        public PromotionStats GetStats(Guid? tenantId = null)
        {
            // Calls GetPromotions without search, type or status filters, so all grouping beyond
            // deletion and tenant happens below in memory.
            var promotions = GetPromotions(tenantId, false).ToList();

            // Status values are matched exactly and case-sensitively against "ACTIVE", "PLANIFIÉE"
            // and "EXPIREE", unlike the case-insensitive status filter in GetPromotions. A
            // promotion with any other status is counted in none of the three. The sums add up the
            // counters maintained by RecordUsage.
            return new PromotionStats
            {
                TotalActive = promotions.Count(p => p.Status == "ACTIVE"),
                TotalScheduled = promotions.Count(p => p.Status == "PLANIFIÉE"),
                TotalExpired = promotions.Count(p => p.Status == "EXPIREE"),
                TotalTimesUsed = promotions.Sum(p => p.TimesUsed),
                TotalDiscountsGiven = promotions.Sum(p => p.TotalDiscountGiven),
                TotalRevenueGenerated = promotions.Sum(p => p.TotalRevenueGenerated)
            };
        }
    }
}
