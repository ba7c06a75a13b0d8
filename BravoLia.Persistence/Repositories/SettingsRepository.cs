/*
 * Reads and writes layered application settings and their change log in a SQLite store through
 * Dapper, opening a fresh connection from the shared context for every call. Categories and
 * definitions describe which settings exist, while setting_values holds overrides keyed by scope
 * and scope id. GetEffectiveValue resolves a key by walking from the most specific scope to the
 * least, and SaveSettingValue upserts one scoped value, creating a definition if the key is
 * unknown, then appends a setting_history row that GetHistory reads back newest first. Guids are
 * bound as strings because the tables store ids as text.
 */
using System;
using System.Collections.Generic;
using Dapper;
using BravoLia.Core.Models;

namespace BravoLia.Persistence.Repositories
{
    public class SettingsRepository
    {
        /// <summary>
        /// Supplies connections only; each method disposes its own connection, so nothing is held
        /// open between calls.
        /// </summary>
        private readonly SqliteDatabaseContext _context;

        public SettingsRepository(SqliteDatabaseContext context)
        {
            _context = context;
        }

        /// <summary>
        /// Only active categories are returned, ordered by level and then sort_order within a
        /// level.
        /// </summary>
        public IEnumerable<SettingCategory> GetCategories()
        {
            using var connection = _context.CreateConnection();
            return connection.Query<SettingCategory>("SELECT * FROM setting_categories WHERE is_active = 1 ORDER BY level ASC, sort_order ASC;");
        }

        /// <summary>
        /// The aliases CategoryCode and CategoryTitle let Dapper fill those members of each
        /// definition from the joined category row; no rows come back for an unknown code.
        /// </summary>
        public IEnumerable<SettingDefinition> GetDefinitionsByCategory(string categoryCode)
        {
            using var connection = _context.CreateConnection();
            string sql = @"
                SELECT 
                    d.*,
                    c.code AS CategoryCode,
                    c.title AS CategoryTitle
                FROM setting_definitions d
                JOIN setting_categories c ON d.category_id = c.id
                WHERE c.code = @categoryCode
                ORDER BY d.sort_order ASC;";
            return connection.Query<SettingDefinition>(sql, new { categoryCode });
        }

        /// <summary>
        /// Resolves in the order terminal, store, company (tenantId), global, the definition's
        /// default_value, then the defaultValue argument, returning the first non-empty one. A
        /// stored empty string counts as unset and falls through. Example: with terminalId and
        /// storeId given, no terminal row and a store row of "5", the result is "5" even if a
        /// company row exists.
        /// </summary>
        public string? GetEffectiveValue(string key, Guid tenantId, Guid? storeId = null, Guid? terminalId = null, string? defaultValue = "")
        {
            using var connection = _context.CreateConnection();
            
            // 1. Try TERMINAL scope
            if (terminalId.HasValue)
            {
                string sqlTerminal = @"
                    SELECT v.value FROM setting_values v
                    JOIN setting_definitions d ON v.setting_id = d.id
                    WHERE d.key = @key AND v.scope = 'TERMINAL' AND v.scope_id = @termId;";
                // ExecuteScalar yields the first column of the first row, or null when no row
                // matches.
                string? termVal = connection.ExecuteScalar<string>(sqlTerminal, new { key, termId = terminalId.Value.ToString() });
                if (!string.IsNullOrEmpty(termVal)) return termVal;
            }

            // 2. Try STORE scope
            if (storeId.HasValue)
            {
                string sqlStore = @"
                    SELECT v.value FROM setting_values v
                    JOIN setting_definitions d ON v.setting_id = d.id
                    WHERE d.key = @key AND v.scope = 'STORE' AND v.scope_id = @storeId;";
                string? storeVal = connection.ExecuteScalar<string>(sqlStore, new { key, storeId = storeId.Value.ToString() });
                if (!string.IsNullOrEmpty(storeVal)) return storeVal;
            }

            // 3. Try COMPANY scope
            string sqlCompany = @"
                SELECT v.value FROM setting_values v
                JOIN setting_definitions d ON v.setting_id = d.id
                WHERE d.key = @key AND v.scope = 'COMPANY' AND v.scope_id = @tenantId;";
            // Always queried, since tenantId is required, unlike the terminal and store steps
            // above.
            string? compVal = connection.ExecuteScalar<string>(sqlCompany, new { key, tenantId = tenantId.ToString() });
            if (!string.IsNullOrEmpty(compVal)) return compVal;

            // 4. Try GLOBAL scope
            string sqlGlobal = @"
                SELECT v.value FROM setting_values v
                JOIN setting_definitions d ON v.setting_id = d.id
                WHERE d.key = @key AND v.scope = 'GLOBAL';";
            string? globalVal = connection.ExecuteScalar<string>(sqlGlobal, new { key });
            if (!string.IsNullOrEmpty(globalVal)) return globalVal;

            // 5. Fallback to Definition default_value
            string sqlDef = "SELECT default_value FROM setting_definitions WHERE key = @key;";
            string? defVal = connection.ExecuteScalar<string>(sqlDef, new { key });
            // The caller's defaultValue is used only when the definition is missing or its
            // default_value is null or empty.
            return string.IsNullOrEmpty(defVal) ? defaultValue : defVal;
        }

        /// <summary>
        /// Upserts the value for one (setting, scope, scopeId) pair and then always writes a
        /// history row; updatedBy goes on the value row, while userId, userName, terminalId and
        /// reason go only into the history.
        /// </summary>
        public void SaveSettingValue(string key, string value, string scope, Guid? scopeId, string updatedBy, Guid userId, string userName, Guid terminalId, string? reason = null)
        {
            using var connection = _context.CreateConnection();
            
            var def = connection.QueryFirstOrDefault<SettingDefinition>("SELECT * FROM setting_definitions WHERE key = @key;", new { key });
            if (def == null) 
            {
                // If it doesn't exist, create a definition for it on the fly
                string? catId = connection.ExecuteScalar<string>("SELECT id FROM setting_categories LIMIT 1;") ?? Guid.NewGuid().ToString();
                // The first saved value also becomes the new definition's default, and every scope
                // is allowed.
                def = new SettingDefinition { Id = Guid.NewGuid(), CategoryId = Guid.Parse(catId), Key = key, Title = key, DataType = "STRING", DefaultValue = value, AllowedScopes = "GLOBAL,COMPANY,STORE,TERMINAL" };
                connection.Execute(@"
                    INSERT INTO setting_definitions (id, category_id, key, title, description, data_type, default_value, allowed_scopes, is_sensitive, is_read_only, sort_order)
                    VALUES (@Id, @CategoryId, @Key, @Title, '', @DataType, @DefaultValue, @AllowedScopes, 0, 0, 0);", new { Id = def.Id.ToString(), CategoryId = def.CategoryId.ToString(), Key = def.Key, Title = def.Title, DataType = def.DataType, DefaultValue = def.DefaultValue, AllowedScopes = def.AllowedScopes });
            }

            // Find existing
            string sqlCheck = @"
                SELECT id, value FROM setting_values 
                WHERE setting_id = @sId AND scope = @scope AND (scope_id = @scopeId OR (scope_id IS NULL AND @scopeId IS NULL));";
            var existing = connection.QueryFirstOrDefault<SettingValue>(sqlCheck, new { sId = def.Id.ToString(), scope, scopeId = scopeId?.ToString() });

            // Stays null when no row existed, so the history shows the change as coming from no
            // previous value.
            string? oldValue = existing?.Value;
            // Round-trip "o" format writes UTC timestamps as ISO 8601 text, so sorting by
            // created_at as text follows time order.
            string now = DateTime.UtcNow.ToString("o");

            if (existing != null)
            {
                connection.Execute(@"
                    UPDATE setting_values 
                    SET value = @value, updated_by = @updatedBy, updated_at = @now 
                    WHERE id = @id;", new { id = existing.Id.ToString(), value, updatedBy, now });
            }
            else
            {
                string newId = Guid.NewGuid().ToString();
                connection.Execute(@"
                    INSERT INTO setting_values (id, setting_id, scope, scope_id, value, updated_by, updated_at)
                    VALUES (@valId, @sId, @scope, @scopeId, @value, @updatedBy, @now);", new { valId = newId, sId = def.Id.ToString(), scope, scopeId = scopeId?.ToString(), value, updatedBy, now });
            }

            // Audit log
            connection.Execute(@"
                INSERT INTO setting_history (id, setting_key, scope, scope_id, old_value, new_value, user_id, user_name, terminal_id, reason, created_at)
                VALUES (@id, @key, @scope, @scopeId, @oldVal, @value, @uId, @uName, @tId, @reason, @now);", 
                new { 
                    id = Guid.NewGuid().ToString(), 
                    key, 
                    scope, 
                    scopeId = scopeId?.ToString(), 
                    oldVal = oldValue, 
                    value, 
                    uId = userId.ToString(), 
                    uName = userName, 
                    tId = terminalId.ToString(), 
                    reason, 
                    now 
                });
        }

        /// <summary>
        /// A null settingKey makes the WHERE clause true for every row, returning the newest
        /// entries across all keys up to limit.
        /// </summary>
        public IEnumerable<SettingHistoryItem> GetHistory(string? settingKey = null, int limit = 100)
        {
            using var connection = _context.CreateConnection();
            string sql = @"
                SELECT * FROM setting_history
                WHERE (@settingKey IS NULL OR setting_key = @settingKey)
                ORDER BY created_at DESC
                LIMIT @limit;";
            return connection.Query<SettingHistoryItem>(sql, new { settingKey, limit });
        }
    }
}
