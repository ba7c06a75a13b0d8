/*
 * Reads and toggles per-tenant feature switches stored in feature_flags, keyed by tenant and
 * feature key, with each call on its own connection.
 */
using System;
using System.Collections.Generic;
using Dapper;
using BravoLia.Core.Models;

namespace BravoLia.Persistence.Repositories
{
    public class FeatureFlagRepository
    {
        private readonly SqliteDatabaseContext _context;

        public FeatureFlagRepository(SqliteDatabaseContext context)
        {
            _context = context;
        }

        public IEnumerable<FeatureFlagItem> GetFlags(Guid tenantId)
        {
            using var conn = _context.CreateConnection();
            string sql = @"SELECT * FROM feature_flags WHERE tenant_id = @tId ORDER BY title ASC;";
            return conn.Query<FeatureFlagItem>(sql, new { tId = tenantId.ToString() });
        }

        public void SetFlagEnabled(Guid tenantId, string featureKey, bool isEnabled)
        {
            using var conn = _context.CreateConnection();
            string now = DateTime.UtcNow.ToString("o");

            string sql = @"
                UPDATE feature_flags 
                SET is_enabled = @isEnabled, updated_at = @now
                WHERE tenant_id = @tId AND feature_key = @key;";

            // Only an existing row is updated; when no row matches the tenant and key, nothing is
            // created and the call still returns normally.
            conn.Execute(sql, new { isEnabled = isEnabled ? 1 : 0, now, tId = tenantId.ToString(), key = featureKey });
        }

        public bool IsFeatureEnabled(Guid tenantId, string featureKey, bool defaultVal = true)
        {
            using var conn = _context.CreateConnection();
            string sql = @"SELECT is_enabled FROM feature_flags WHERE tenant_id = @tId AND feature_key = @key;";
            var val = conn.ExecuteScalar<int?>(sql, new { tId = tenantId.ToString(), key = featureKey });
            // A missing row, or a NULL is_enabled, yields defaultVal, which is true unless the
            // caller passes otherwise; a stored 1 means on and any other value means off.
            return val.HasValue ? val.Value == 1 : defaultVal;
        }
    }
}
