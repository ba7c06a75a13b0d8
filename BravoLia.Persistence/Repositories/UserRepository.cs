/*
 * Reads and writes user rows in a SQLite store through Dapper, opening a fresh connection from the
 * shared context for each call. Reads join each user to its role for display names and skip
 * soft-deleted rows. Writes store Guids as strings, booleans as 0 or 1, and UTC timestamps in
 * round-trip format. Deletion has two forms: SoftDelete flags the row, while DeletePhysically
 * removes it, and CanDeletePhysically reports whether business history stands in the way.
 * EnsureDefaultUsersSeeded creates or resets a fixed demo tenant and its users.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Dapper;
using BravoLia.Core.Models;

namespace BravoLia.Persistence.Repositories
{
    public class UserRepository
    {
        /// <summary>
        /// Shared SELECT that every user read builds on. The LEFT JOIN keeps users whose role_id
        /// matches no role, and role_id may hold either a role's code or its id, so both are tried.
        /// RoleName falls back to the raw role_id and RoleDescription to an empty string.
        /// </summary>
        private const string SelectUserWithRole = @"
                SELECT u.*, 
                       COALESCE(r.name, u.role_id) AS RoleName,
                       COALESCE(r.description, '') AS RoleDescription
                FROM users u
                LEFT JOIN roles r ON (u.role_id = r.code OR u.role_id = r.id)";

        /// <summary>
        /// Source of connections; each method opens its own connection and disposes it at the end
        /// of the call through using.
        /// </summary>
        private readonly SqliteDatabaseContext _context;

        public UserRepository(SqliteDatabaseContext context)
        {
            _context = context;
        }

        /// <summary>
        /// Lists a tenant's non-deleted users, newest first. Role and status filters are applied in
        /// SQL, and a free-text search is applied afterwards in memory. A null, blank or "ALL"
        /// value turns a filter off.
        /// </summary>
        public IEnumerable<User> GetAll(Guid tenantId, string? searchQuery = null, string? roleFilter = null, string? statusFilter = null)
        {
            using var connection = _context.CreateConnection();
            // Rows with a NULL is_deleted count as not deleted.
            string sql = SelectUserWithRole + @"
                WHERE u.tenant_id = @tenantId 
                  AND (u.is_deleted = 0 OR u.is_deleted IS NULL)
            ";

            // The filter value is compared with the raw role_id and with the joined role's code
            // and id, so either identifier selects the same users.
            if (!string.IsNullOrWhiteSpace(roleFilter) && roleFilter != "ALL")
            {
                sql += " AND (u.role_id = @roleFilter OR r.code = @roleFilter OR r.id = @roleFilter)";
            }

            if (!string.IsNullOrWhiteSpace(statusFilter) && statusFilter != "ALL")
            {
                // ACTIF and INACTIF combine the status text with the is_active flag; any other
                // value must match status exactly. INACTIF takes rows that fail either half of the
                // ACTIF test, for example status ACTIF with is_active 0.
                if (statusFilter == "ACTIF")
                {
                    sql += " AND (u.status = 'ACTIF' AND u.is_active = 1)";
                }
                else if (statusFilter == "INACTIF")
                {
                    sql += " AND (u.status != 'ACTIF' OR u.is_active = 0)";
                }
                else
                {
                    sql += " AND u.status = @statusFilter";
                }
            }

            sql += " ORDER BY u.created_at DESC;";

            // Guids are passed in their text form to match the stored columns. Both filter values
            // are always bound, even when the SQL does not reference them.
            var users = connection.Query<User>(sql, new
            {
                tenantId = tenantId.ToString(),
                roleFilter,
                statusFilter
            }).ToList();

            // Search runs over the loaded list. The query is trimmed and lowercased, and a user
            // matches when any of seven text fields contains it, with null fields skipped. For
            // example, " Ad " becomes "ad" and matches username "admin" or role name
            // "Administrateur". The SQL ordering is kept.
            if (!string.IsNullOrWhiteSpace(searchQuery))
            {
                string query = searchQuery.Trim().ToLowerInvariant();
                users = users.Where(u =>
                    (u.Username?.ToLowerInvariant().Contains(query) ?? false) ||
                    (u.FullName?.ToLowerInvariant().Contains(query) ?? false) ||
                    (u.FirstName?.ToLowerInvariant().Contains(query) ?? false) ||
                    (u.LastName?.ToLowerInvariant().Contains(query) ?? false) ||
                    (u.Email?.ToLowerInvariant().Contains(query) ?? false) ||
                    (u.Phone?.ToLowerInvariant().Contains(query) ?? false) ||
                    (u.RoleName?.ToLowerInvariant().Contains(query) ?? false)).ToList();
            }

            return users;
        }

        /// <summary>
        /// Looks up one user by id across all tenants, ignoring soft-deleted rows, and returns null
        /// when none matches.
        /// </summary>
        public User? GetById(Guid id)
        {
            using var connection = _context.CreateConnection();
            string sql = SelectUserWithRole + @"
                WHERE u.id = @id AND (u.is_deleted = 0 OR u.is_deleted IS NULL);
            ";
            return connection.QuerySingleOrDefault<User>(sql, new { id = id.ToString() });
        }

        /// <summary>
        /// The username match ignores case through SQLite LOWER, which folds ASCII letters only,
        /// and is limited to the given tenant.
        /// </summary>
        public User? GetByUsername(string username, Guid tenantId)
        {
            using var connection = _context.CreateConnection();
            string sql = SelectUserWithRole + @"
                WHERE LOWER(u.username) = LOWER(@username) 
                  AND u.tenant_id = @tenantId 
                  AND (u.is_deleted = 0 OR u.is_deleted IS NULL);
            ";
            return connection.QuerySingleOrDefault<User>(sql, new { username, tenantId = tenantId.ToString() });
        }

        /// <summary>
        /// Reports whether a non-deleted user in the tenant already has this username, ignoring
        /// case. When editing, pass the user's own id as excludeUserId so that row does not count
        /// against itself.
        /// </summary>
        public bool ExistsUsername(string username, Guid tenantId, Guid? excludeUserId = null)
        {
            using var connection = _context.CreateConnection();
            string sql = @"
                SELECT COUNT(*) FROM users 
                WHERE LOWER(username) = LOWER(@username) 
                  AND tenant_id = @tenantId
                  AND (is_deleted = 0 OR is_deleted IS NULL)
            ";

            if (excludeUserId.HasValue)
            {
                sql += " AND id != @excludeId";
            }

            // True when the count is at least one. excludeId is bound as null when no exclusion is
            // given and is then not referenced by the SQL.
            return connection.ExecuteScalar<int>(sql, new
            {
                username,
                tenantId = tenantId.ToString(),
                excludeId = excludeUserId?.ToString()
            }) > 0;
        }

        /// <summary>
        /// Inserts a new user row that starts with zero failed logins, not deleted, and with
        /// identical created and updated times.
        /// </summary>
        public void Create(User user)
        {
            using var connection = _context.CreateConnection();
            string now = DateTime.UtcNow.ToString("o");

            // Fills FullName on the passed object itself when it is blank: FirstName "A" with
            // LastName null gives "A ", trimmed to "A".
            if (string.IsNullOrWhiteSpace(user.FullName))
            {
                user.FullName = (user.FirstName + " " + user.LastName).Trim();
            }

            string sql = @"
                INSERT INTO users (
                    id, tenant_id, username, full_name, first_name, last_name, 
                    email, phone, password_hash, pin_code_hash, role_id, status, 
                    must_change_password, allow_login, primary_store_id, 
                    allowed_terminals_json, language, avatar_url, failed_login_attempts, 
                    is_active, is_deleted, created_at, updated_at
                ) VALUES (
                    @Id, @TenantId, @Username, @FullName, @FirstName, @LastName,
                    @Email, @Phone, @PasswordHash, @PinCodeHash, @RoleId, @Status,
                    @MustChangePassword, @AllowLogin, @PrimaryStoreId,
                    @AllowedTerminalsJson, @Language, @AvatarUrl, 0,
                    @IsActive, 0, @now, @now
                );
            ";

            connection.Execute(sql, new
            {
                Id = user.Id.ToString(),
                TenantId = user.TenantId.ToString(),
                user.Username,
                user.FullName,
                user.FirstName,
                user.LastName,
                user.Email,
                user.Phone,
                user.PasswordHash,
                PinCodeHash = user.PinCodeHash ?? "",
                user.RoleId,
                Status = string.IsNullOrWhiteSpace(user.Status) ? "ACTIF" : user.Status,
                MustChangePassword = user.MustChangePassword ? 1 : 0,
                AllowLogin = user.AllowLogin ? 1 : 0,
                PrimaryStoreId = user.PrimaryStoreId?.ToString(),
                user.AllowedTerminalsJson,
                Language = string.IsNullOrWhiteSpace(user.Language) ? "FR" : user.Language,
                user.AvatarUrl,
                IsActive = user.IsActive ? 1 : 0,
                now
            });
        }

        /// <summary>
        /// Overwrites the profile, role, status and flag columns of the row with user.Id. Password
        /// and PIN hashes, tenant, language, avatar, allowed terminals and lockout state are left
        /// unchanged; credentials go through UpdatePassword.
        /// </summary>
        public void Update(User user)
        {
            using var connection = _context.CreateConnection();
            string now = DateTime.UtcNow.ToString("o");

            // Same FullName fallback as Create, also written back to the passed object.
            if (string.IsNullOrWhiteSpace(user.FullName))
            {
                user.FullName = (user.FirstName + " " + user.LastName).Trim();
            }

            string sql = @"
                UPDATE users SET
                    username = @Username,
                    full_name = @FullName,
                    first_name = @FirstName,
                    last_name = @LastName,
                    email = @Email,
                    phone = @Phone,
                    role_id = @RoleId,
                    status = @Status,
                    must_change_password = @MustChangePassword,
                    allow_login = @AllowLogin,
                    primary_store_id = @PrimaryStoreId,
                    is_active = @IsActive,
                    updated_at = @now
                WHERE id = @Id;
            ";

            connection.Execute(sql, new
            {
                Id = user.Id.ToString(),
                user.Username,
                user.FullName,
                user.FirstName,
                user.LastName,
                user.Email,
                user.Phone,
                user.RoleId,
                Status = string.IsNullOrWhiteSpace(user.Status) ? "ACTIF" : user.Status,
                MustChangePassword = user.MustChangePassword ? 1 : 0,
                AllowLogin = user.AllowLogin ? 1 : 0,
                PrimaryStoreId = user.PrimaryStoreId?.ToString(),
                IsActive = user.IsActive ? 1 : 0,
                now
            });
        }

        /// <summary>
        /// Replaces the password hash and clears lockout state: failed attempts return to zero and
        /// locked_until to NULL. forceChange true sets must_change_password to 1, and false clears
        /// it.
        /// </summary>
        public void UpdatePassword(Guid userId, string passwordHash, bool forceChange = false)
        {
            using var connection = _context.CreateConnection();
            string now = DateTime.UtcNow.ToString("o");
            connection.Execute(@"
                UPDATE users SET 
                    password_hash = @passwordHash,
                    must_change_password = @mustChange,
                    failed_login_attempts = 0,
                    locked_until = NULL,
                    updated_at = @now
                WHERE id = @userId;
            ", new
            {
                userId = userId.ToString(),
                passwordHash,
                mustChange = forceChange ? 1 : 0,
                now
            });
        }

        /// <summary>
        /// Sets the status text and is_active together exactly as given, so the caller keeps the
        /// two consistent.
        /// </summary>
        public void SetStatus(Guid userId, string status, bool isActive)
        {
            using var connection = _context.CreateConnection();
            string now = DateTime.UtcNow.ToString("o");
            connection.Execute(@"
                UPDATE users SET 
                    status = @status,
                    is_active = @isActive,
                    updated_at = @now
                WHERE id = @userId;
            ", new
            {
                userId = userId.ToString(),
                status,
                isActive = isActive ? 1 : 0,
                now
            });
        }

        /// <summary>
        /// Marks the row deleted instead of removing it, and also forces it inactive with status
        /// INACTIF, so every read in this class stops returning it. deleted_at and updated_at share
        /// one timestamp.
        /// </summary>
        public void SoftDelete(Guid userId)
        {
            using var connection = _context.CreateConnection();
            string now = DateTime.UtcNow.ToString("o");
            connection.Execute(@"
                UPDATE users SET 
                    is_deleted = 1,
                    deleted_at = @now,
                    is_active = 0,
                    status = 'INACTIF',
                    updated_at = @now
                WHERE id = @userId;
            ", new { userId = userId.ToString(), now });
        }

        /// <summary>
        /// Counts rows tied to the user in sales, cash sessions, orders and audit logs, and any
        /// nonzero count blocks physical deletion. For example, 3 sales and 1 audit entry give
        /// false with a French reason listing "3 vente(s), 1 entrée(s) de journal d'audit". With no
        /// history, it returns true and an empty reason.
        /// </summary>
        public bool CanDeletePhysically(Guid userId, out string reason)
        {
            using var connection = _context.CreateConnection();
            string id = userId.ToString();

            int salesCount = connection.ExecuteScalar<int>("SELECT COUNT(*) FROM sales WHERE user_id = @id;", new { id });
            int sessionsCount = connection.ExecuteScalar<int>("SELECT COUNT(*) FROM cash_sessions WHERE user_id = @id;", new { id });
            int ordersCount = connection.ExecuteScalar<int>("SELECT COUNT(*) FROM orders WHERE user_id = @id;", new { id });
            int auditCount = connection.ExecuteScalar<int>("SELECT COUNT(*) FROM audit_logs WHERE user_id = @id;", new { id });

            var history = new List<string>();
            if (salesCount > 0)
            {
                history.Add($"{salesCount} vente(s)");
            }
            if (sessionsCount > 0)
            {
                history.Add($"{sessionsCount} session(s) de caisse");
            }
            if (ordersCount > 0)
            {
                history.Add($"{ordersCount} commande(s)");
            }
            if (auditCount > 0)
            {
                history.Add($"{auditCount} entrée(s) de journal d'audit");
            }

            if (history.Any())
            {
                reason = "Cet utilisateur ne peut pas être supprimé physiquement car il possède un historique métier : " + string.Join(", ", history) + ". Une désactivation (suppression logique) est appliquée.";
                return false;
            }

            reason = string.Empty;
            return true;
        }

        /// <summary>
        /// Removes the row outright with no history check of its own; CanDeletePhysically reports
        /// whether dependent rows exist.
        /// </summary>
        public void DeletePhysically(Guid userId)
        {
            using var connection = _context.CreateConnection();
            connection.Execute("DELETE FROM users WHERE id = @id;", new { id = userId.ToString() });
        }

        /// <summary>
        /// Records a successful login and clears the lockout counters. loginTime is stored in
        /// round-trip format as given, so its Kind decides whether the text ends in Z, an offset,
        /// or nothing.
        /// </summary>
        public void UpdateLastLogin(Guid userId, DateTime loginTime)
        {
            using var connection = _context.CreateConnection();
            connection.Execute(@"
                UPDATE users SET 
                    last_login_at = @lastLogin,
                    failed_login_attempts = 0,
                    locked_until = NULL
                WHERE id = @userId;
            ", new { userId = userId.ToString(), lastLogin = loginTime.ToString("o") });
        }

        /// <summary>
        /// Creates the demo tenant and five fixed users if they are absent, or resets the existing
        /// ones. Each call re-applies the same seed data.
        /// </summary>
        public void EnsureDefaultUsersSeeded(Guid tenantId)
        {
            using var connection = _context.CreateConnection();
            string now = DateTime.UtcNow.ToString("o");

            // INSERT OR IGNORE leaves an existing tenant row with this id untouched.
            connection.Execute(@"
                INSERT OR IGNORE INTO tenants (id, name, tax_number, address, phone, email, currency, created_at, updated_at)
                VALUES (@tenantId, 'Société Démo', '0000000/A/M/000', 'Tunis', '+216 71 000 000', 'contact@demo-store.example', 'DT', @now, @now);
            ", new { tenantId = tenantId.ToString(), now });

            // Fixed ids let each seed user be found again on later runs. Each entry carries a
            // plain password and PIN that are hashed before storage.
            var defaultUsers = new (Guid Id, string Username, string FullName, string FirstName, string LastName, string Email, string Phone, string Password, string Pin, string RoleId)[]
            {
                (Guid.Parse("44444444-4444-4444-4444-444444444444"), "admin", "Administrateur", "Admin", "Système", "admin@demo-store.example", "+216 00 000 000", "admin123", "1234", "SUPER_ADMIN"),
                (Guid.Parse("55555555-5555-5555-5555-555555555555"), "caissier1", "Leila Hamdi", "Leila", "Hamdi", "caissier1@demo-store.example", "+216 00 000 001", "1234", "0000", "CASHIER"),
                (Guid.Parse("66666666-6666-6666-6666-666666666666"), "manager1", "Omar Gharbi", "Omar", "Gharbi", "manager1@demo-store.example", "+216 00 000 002", "manager123", "1111", "MANAGER"),
                (Guid.Parse("77777777-7777-7777-7777-777777777777"), "stock1", "Hichem Jaziri", "Hichem", "Jaziri", "stock1@demo-store.example", "+216 00 000 003", "stock123", "2222", "STOCK"),
                (Guid.Parse("88888888-8888-8888-8888-888888888888"), "commercial1", "Rim Saidi", "Rim", "Saidi", "commercial1@demo-store.example", "+216 00 000 004", "commercial123", "3333", "COMMERCIAL")
            };

            foreach (var seed in defaultUsers)
            {
                // Matches by username, case-sensitively and across all tenants, or by fixed id,
                // and takes the first row found.
                string? existingId = connection.ExecuteScalar<string>(
                    "SELECT id FROM users WHERE username = @uname OR id = @id LIMIT 1;",
                    new { uname = seed.Username, id = seed.Id.ToString() });

                // A new user is inserted active with language FR, and both the password and the
                // PIN go through the same hash function.
                if (existingId == null)
                {
                    connection.Execute(@"
                        INSERT INTO users (id, tenant_id, username, full_name, first_name, last_name, email, phone, password_hash, pin_code_hash, role_id, status, language, is_active, created_at, updated_at)
                        VALUES (@id, @tenantId, @uname, @fullName, @firstName, @lastName, @email, @phone, @pwd, @pin, @roleId, 'ACTIF', 'FR', 1, @now, @now);
                    ", new
                    {
                        id = seed.Id.ToString(),
                        tenantId = tenantId.ToString(),
                        uname = seed.Username,
                        fullName = seed.FullName,
                        firstName = seed.FirstName,
                        lastName = seed.LastName,
                        email = seed.Email,
                        phone = seed.Phone,
                        pwd = BravoLia.Security.SecurityService.HashPassword(seed.Password),
                        pin = BravoLia.Security.SecurityService.HashPassword(seed.Pin),
                        roleId = seed.RoleId,
                        now
                    });
                }
                else
                {
                    // An existing row keeps its id but is moved into this tenant, reset to the
                    // seed's names and freshly hashed credentials, and reactivated. Its email,
                    // phone and role keep their stored values.
                    connection.Execute(@"
                        UPDATE users SET tenant_id = @tenantId, username = @uname, full_name = @fullName, first_name = @firstName, last_name = @lastName, password_hash = @pwd, pin_code_hash = @pin, status = 'ACTIF', is_active = 1
                        WHERE id = @existingId;", new
                    {
                        tenantId = tenantId.ToString(),
                        uname = seed.Username,
                        fullName = seed.FullName,
                        firstName = seed.FirstName,
                        lastName = seed.LastName,
                        pwd = BravoLia.Security.SecurityService.HashPassword(seed.Password),
                        pin = BravoLia.Security.SecurityService.HashPassword(seed.Pin),
                        existingId
                    });
                }
            }
        }
    }
}
