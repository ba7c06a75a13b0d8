/*
 * Loads and stores one security policy row per tenant. GetPolicy falls back to a fresh
 * SecurityPolicy carrying only the tenant id when no row exists. SavePolicy writes through a
 * single SQLite upsert keyed on tenant_id, so it works for both new and existing tenants.
 */
using System;
using Dapper;
using BravoLia.Core.Models;

namespace BravoLia.Persistence.Repositories
{
    public class SecurityPolicyRepository
    {
        private readonly SqliteDatabaseContext _context;

        public SecurityPolicyRepository(SqliteDatabaseContext context)
        {
            _context = context;
        }

        public SecurityPolicy GetPolicy(Guid tenantId)
        {
            using var conn = _context.CreateConnection();
            string sql = @"SELECT * FROM security_policies WHERE tenant_id = @tId;";
            var policy = conn.QueryFirstOrDefault<SecurityPolicy>(sql, new { tId = tenantId.ToString() });
            // With no stored row the caller gets an unsaved object whose other settings are
            // whatever SecurityPolicy initialises them to; passing that object to SavePolicy
            // creates the row.
            if (policy != null) return policy;

            return new SecurityPolicy { TenantId = tenantId };
        }

        public void SavePolicy(SecurityPolicy pol)
        {
            using var conn = _context.CreateConnection();
            string now = DateTime.UtcNow.ToString("o");

            // SQLite accepts ON CONFLICT(tenant_id) only when tenant_id has a unique index or key.
            // On a conflict the existing row keeps its id, the given Id is ignored, and every
            // setting plus updated_at is overwritten.
            string upsertSql = @"
                INSERT INTO security_policies (id, tenant_id, session_timeout_minutes, max_login_attempts, lockout_duration_minutes, min_password_length, require_complex_password, password_expiry_days, auto_lock_screen_minutes, allow_quick_pin_login, updated_at)
                VALUES (@Id, @TenantId, @SessionTimeoutMinutes, @MaxLoginAttempts, @LockoutDurationMinutes, @MinPasswordLength, @RequireComplexPassword, @PasswordExpiryDays, @AutoLockScreenMinutes, @AllowQuickPinLogin, @now)
                ON CONFLICT(tenant_id) DO UPDATE SET
                    session_timeout_minutes = @SessionTimeoutMinutes,
                    max_login_attempts = @MaxLoginAttempts,
                    lockout_duration_minutes = @LockoutDurationMinutes,
                    min_password_length = @MinPasswordLength,
                    require_complex_password = @RequireComplexPassword,
                    password_expiry_days = @PasswordExpiryDays,
                    auto_lock_screen_minutes = @AutoLockScreenMinutes,
                    allow_quick_pin_login = @AllowQuickPinLogin,
                    updated_at = @now;";

            // The two booleans go in as 1 or 0, and the timestamp uses the round-trip "o" format
            // as the other repositories do.
            conn.Execute(upsertSql, new
            {
                Id = pol.Id.ToString(),
                TenantId = pol.TenantId.ToString(),
                pol.SessionTimeoutMinutes,
                pol.MaxLoginAttempts,
                pol.LockoutDurationMinutes,
                pol.MinPasswordLength,
                RequireComplexPassword = pol.RequireComplexPassword ? 1 : 0,
                pol.PasswordExpiryDays,
                pol.AutoLockScreenMinutes,
                AllowQuickPinLogin = pol.AllowQuickPinLogin ? 1 : 0,
                now
            });
        }
    }
}
