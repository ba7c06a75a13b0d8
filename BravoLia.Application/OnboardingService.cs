/*
 * Runs first-time setup of the local SQLite database through Dapper. IsConfigured reports whether
 * setup has finished. GetOrCreateDefaultTenant returns an existing or default tenant.
 * CompleteOnboarding writes the tenant, one store, one terminal and a super-admin user, then
 * exports a JSON summary. Each method opens its own connection from the shared context and
 * disposes it on return. The tenant, store and terminal use fixed identifiers with INSERT OR
 * REPLACE, so repeating onboarding writes the same ids again.
 */
using System;
using System.IO;
using System.Text.Json;
using Dapper;
using BravoLia.Core.Models;
using BravoLia.Persistence;
using BravoLia.Persistence.Repositories;
using BravoLia.Security;

namespace BravoLia.Application
{
    public class OnboardingService
    {
        /// <summary>
        /// Connection factory; each method takes a fresh connection from it and disposes it through
        /// using, so no connection is held between calls.
        /// </summary>
        private readonly SqliteDatabaseContext _context;
        /// <summary>
        /// Receives only the finished User object, not the connection opened in CompleteOnboarding.
        /// </summary>
        private readonly UserRepository _userRepo;
        private readonly TenantSettingsRepository _tenantSettingsRepo;
        private readonly LicenseRepository _licenseRepo;

        public OnboardingService(SqliteDatabaseContext context, UserRepository userRepo, TenantSettingsRepository tenantSettingsRepo, LicenseRepository licenseRepo)
        {
            _context = context;
            _userRepo = userRepo;
            _tenantSettingsRepo = tenantSettingsRepo;
            _licenseRepo = licenseRepo;
        }

        /// <summary>
        /// Two counts decide the result: first, at least one tenant with is_configured = 1, then at
        /// least one SUPER_ADMIN user whose is_deleted is 0 or NULL. The second query is skipped
        /// when the first fails. Any exception, such as a missing table, yields false, so errors
        /// read as not configured.
        /// </summary>
        public bool IsConfigured()
        {
            try
            {
                using var connection = _context.CreateConnection();
                var tenantConfigured = connection.ExecuteScalar<int>("SELECT COUNT(*) FROM tenants WHERE is_configured = 1;") > 0;
                if (!tenantConfigured)
                {
                    return false;
                }
                // NULL is accepted alongside 0 so that rows written without an is_deleted value
                // still count as live admins.
                var adminExists = connection.ExecuteScalar<int>("SELECT COUNT(*) FROM users WHERE role_id = 'SUPER_ADMIN' AND (is_deleted = 0 OR is_deleted IS NULL);") > 0;
                return adminExists;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns whichever tenant row the database yields first, configured or not. Only when the
        /// table is empty does it build and persist a default tenant with is_configured = 0, which
        /// keeps IsConfigured false until CompleteOnboarding runs.
        /// </summary>
        public Tenant GetOrCreateDefaultTenant()
        {
            using var connection = _context.CreateConnection();
            var existing = connection.QueryFirstOrDefault<Tenant>("SELECT * FROM tenants LIMIT 1;");
            if (existing != null)
            {
                return existing;
            }

            // A fixed GUID, so every database that receives a default tenant gets the same tenant
            // id.
            var defaultTenant = new Tenant
            {
                Id = Guid.Parse("11111111-1111-1111-1111-111111111111"),
                Name = "Mon Entreprise",
                TradeName = "POSVEEP Store",
                Country = "Tunisie",
                City = "Tunis",
                PostalCode = "1000",
                Currency = "DT",
                Timezone = "Africa/Tunis",
                PreferredLanguage = "fr-FR",
                IsConfigured = false
            };

            // Round-trip ISO 8601 text of the UTC time, used for both created_at and updated_at;
            // timestamps are stored as strings.
            var now = DateTime.UtcNow.ToString("o");
            var sql = @"
                INSERT OR REPLACE INTO tenants (
                    id, name, trade_name, tax_number, legal_id, address, city, postal_code, country, 
                    phone, email, website, currency, timezone, date_format, number_format, decimal_separator, 
                    preferred_language, is_configured, created_at, updated_at
                ) VALUES (
                    @Id, @Name, @TradeName, @TaxNumber, @LegalId, @Address, @City, @PostalCode, @Country,
                    @Phone, @Email, @Website, @Currency, @Timezone, @DateFormat, @NumberFormat, @DecimalSeparator,
                    @PreferredLanguage, 0, @now, @now
                );
            ";
            // Optional text fields go in as empty strings rather than NULL. DateFormat,
            // NumberFormat and DecimalSeparator pass through whatever the Tenant object holds,
            // because the initializer above does not set them.
            connection.Execute(sql, new
            {
                Id = defaultTenant.Id.ToString(),
                Name = defaultTenant.Name,
                TradeName = defaultTenant.TradeName,
                TaxNumber = defaultTenant.TaxNumber ?? "",
                LegalId = defaultTenant.LegalId ?? "",
                Address = defaultTenant.Address ?? "",
                City = defaultTenant.City,
                PostalCode = defaultTenant.PostalCode,
                Country = defaultTenant.Country,
                Phone = defaultTenant.Phone ?? "",
                Email = defaultTenant.Email ?? "",
                Website = defaultTenant.Website ?? "",
                Currency = defaultTenant.Currency,
                Timezone = defaultTenant.Timezone,
                DateFormat = defaultTenant.DateFormat,
                NumberFormat = defaultTenant.NumberFormat,
                DecimalSeparator = defaultTenant.DecimalSeparator,
                PreferredLanguage = defaultTenant.PreferredLanguage,
                now
            });

            // Returns the object built above rather than re-reading the inserted row.
            return defaultTenant;
        }

        /// <summary>
        /// Validates the input, then upserts the tenant, store and terminal, replaces the admin
        /// user and writes a JSON summary, in that order. Validation failures and exceptions come
        /// back as (false, message, null) instead of being thrown. The steps are separate
        /// statements with no transaction, so an exception after the tenant write leaves the
        /// earlier rows in place. PreferredLanguage, IsConfigured and UpdatedAt are set on the
        /// caller's tenantData object.
        /// </summary>
        public (bool Success, string Message, User? AdminUser) CompleteOnboarding(
            Tenant tenantData,
            string firstName,
            string lastName,
            string email,
            string username,
            string password,
            string phone,
            string preferredLanguage,
            LicenseInfo? license = null)
        {
            // The checks run in order and the first failure returns; nothing is written before all
            // three pass.
            if (string.IsNullOrWhiteSpace(tenantData.Name))
            {
                return (false, "Le nom ou la raison sociale de l'entreprise est obligatoire.", null);
            }
            if (string.IsNullOrWhiteSpace(username))
            {
                return (false, "L'identifiant du Super Admin est obligatoire.", null);
            }
            // Length is taken on the raw string, so leading and trailing spaces count: " abcde" (6
            // chars) passes.
            if (string.IsNullOrWhiteSpace(password) || password.Length < 6)
            {
                return (false, "Le mot de passe doit comporter au moins 6 caractères.", null);
            }

            try
            {
                using var connection = _context.CreateConnection();

                var now = DateTime.UtcNow.ToString("o");

                // 1. Sauvegarder les données du Tenant
                tenantData.PreferredLanguage = preferredLanguage;
                tenantData.IsConfigured = true;
                tenantData.UpdatedAt = DateTime.UtcNow;

                // The COALESCE subquery reads the existing created_at before the row is replaced.
                // Rerunning onboarding therefore keeps the original creation time and only moves
                // updated_at; on a first insert it falls back to @now.
                var tenantSql = @"
                    INSERT OR REPLACE INTO tenants (
                        id, name, trade_name, tax_number, legal_id, address, city, postal_code, country, 
                        phone, email, website, currency, timezone, date_format, number_format, decimal_separator, 
                        preferred_language, is_configured, created_at, updated_at
                    ) VALUES (
                        @Id, @Name, @TradeName, @TaxNumber, @LegalId, @Address, @City, @PostalCode, @Country,
                        @Phone, @Email, @Website, @Currency, @Timezone, @DateFormat, @NumberFormat, @DecimalSeparator,
                        @PreferredLanguage, 1, COALESCE((SELECT created_at FROM tenants WHERE id = @Id), @now), @now
                    );
                ";
                // Blank fields fall back here: an empty TradeName becomes Name, and blank City,
                // PostalCode, Country, Currency or Timezone get fixed defaults. The date format,
                // number format and decimal separator are overwritten with fixed values whatever
                // tenantData holds.
                connection.Execute(tenantSql, new
                {
                    Id = tenantData.Id.ToString(),
                    Name = tenantData.Name,
                    TradeName = string.IsNullOrWhiteSpace(tenantData.TradeName) ? tenantData.Name : tenantData.TradeName,
                    TaxNumber = tenantData.TaxNumber ?? "",
                    LegalId = tenantData.LegalId ?? "",
                    Address = tenantData.Address ?? "",
                    City = string.IsNullOrWhiteSpace(tenantData.City) ? "Tunis" : tenantData.City,
                    PostalCode = string.IsNullOrWhiteSpace(tenantData.PostalCode) ? "1000" : tenantData.PostalCode,
                    Country = string.IsNullOrWhiteSpace(tenantData.Country) ? "Tunisie" : tenantData.Country,
                    Phone = tenantData.Phone ?? "",
                    Email = tenantData.Email ?? "",
                    Website = tenantData.Website ?? "",
                    Currency = string.IsNullOrWhiteSpace(tenantData.Currency) ? "DT" : tenantData.Currency,
                    Timezone = string.IsNullOrWhiteSpace(tenantData.Timezone) ? "Africa/Tunis" : tenantData.Timezone,
                    DateFormat = "dd/MM/yyyy",
                    NumberFormat = "N3",
                    DecimalSeparator = ".",
                    PreferredLanguage = preferredLanguage,
                    now
                });

                // 2. Créer et lier le Magasin principal sur la base des données de licence
                var storeId = Guid.Parse("22222222-2222-2222-2222-222222222222");
                // Precedence is the license store name, then the tenant trade name, then a fixed
                // label. With no license and TradeName "Cafe X", the store is named "Cafe X". It
                // reads tenantData.TradeName as passed, not the Name fallback written to the
                // tenant row.
                string storeName = !string.IsNullOrWhiteSpace(license?.StoreName) ? license.StoreName : (!string.IsNullOrWhiteSpace(tenantData.TradeName) ? tenantData.TradeName : "Boutique Principale");

                // The fixed store id and code mean this step writes the same row on every run
                // rather than adding a second store.
                var storeSql = @"
                    INSERT OR REPLACE INTO stores (id, tenant_id, code, name, address, phone, is_active)
                    VALUES (@storeId, @tenantId, 'MAG-01', @storeName, @address, @phone, 1);
                ";
                connection.Execute(storeSql, new
                {
                    storeId = storeId.ToString(),
                    tenantId = tenantData.Id.ToString(),
                    storeName,
                    address = tenantData.Address ?? "",
                    phone = tenantData.Phone ?? ""
                });

                // 3. Créer le Terminal rattaché à l'identifiant machine de la licence
                var terminalId = Guid.Parse("33333333-3333-3333-3333-333333333333");
                var terminalSql = @"
                    INSERT OR REPLACE INTO terminals (id, store_id, code, name, device_identifier, is_active)
                    VALUES (@terminalId, @storeId, 'TERM-01', 'Caisse Principale', @machineId, 1);
                ";
                // device_identifier takes the license's DeviceIdHash when a license is given, and
                // otherwise falls back to the current machine name.
                connection.Execute(terminalSql, new
                {
                    terminalId = terminalId.ToString(),
                    storeId = storeId.ToString(),
                    machineId = license?.DeviceIdHash ?? System.Environment.MachineName
                });

                // 4. Créer et Hasher le compte Administrateur
                var userId = Guid.NewGuid();
                // Only the hash from SecurityService is put on the user; the plain password goes
                // no further than this call.
                var hashed = SecurityService.HashPassword(password);
                // Example: "Ana" and "" give "Ana". When both are empty, the result is "" after
                // Trim, so the username is used instead.
                var fullName = (firstName + " " + lastName).Trim();
                if (string.IsNullOrWhiteSpace(fullName))
                {
                    fullName = username;
                }

                // The username is trimmed and lower-cased, so " Admin " is stored as "admin". Trim
                // on a null firstName, lastName, email or phone throws, and the outer catch
                // returns that as a failure. PrimaryStoreId links the admin to the store created
                // above.
                var user = new User
                {
                    Id = userId,
                    TenantId = tenantData.Id,
                    Username = username.Trim().ToLowerInvariant(),
                    FirstName = firstName.Trim(),
                    LastName = lastName.Trim(),
                    FullName = fullName,
                    Email = email.Trim(),
                    Phone = phone.Trim(),
                    PasswordHash = hashed,
                    RoleId = "SUPER_ADMIN",
                    RoleName = "Super Administrateur",
                    Status = "ACTIF",
                    IsActive = true,
                    Language = preferredLanguage,
                    PrimaryStoreId = storeId,
                    CreatedAt = DateTime.UtcNow,
                    UpdatedAt = DateTime.UtcNow
                };

                // Deletes any user with the same normalized username in this tenant first, so
                // rerunning onboarding replaces the admin instead of adding a second one. The new
                // user still gets a fresh GUID.
                connection.Execute("DELETE FROM users WHERE username = @u AND tenant_id = @t;", new { u = user.Username, t = tenantData.Id.ToString() });
                _userRepo.Create(user);

                // 5. Exporter la Configuration locale vers fichier JSON de résilience
                try
                {
                    // Values come from tenantData as passed, not from the defaulted values written
                    // to the database, so a blank TradeName or Currency stays blank here.
                    var jsonConfig = new
                    {
                        TenantName = tenantData.Name,
                        TradeName = tenantData.TradeName,
                        Country = tenantData.Country,
                        Currency = tenantData.Currency,
                        Language = preferredLanguage,
                        AdminUsername = user.Username,
                        CreatedAt = DateTime.UtcNow.ToString("o")
                    };
                    var jsonStr = System.Text.Json.JsonSerializer.Serialize(jsonConfig, new System.Text.Json.JsonSerializerOptions { WriteIndented = true });
                    // The relative path resolves against the process's current working directory.
                    // Any I/O or serialization error is swallowed, so a failed export leaves the
                    // success result unchanged.
                    System.IO.File.WriteAllText("posveep-config.json", jsonStr);
                }
                catch { }

                return (true, "Configuration initiale de POSVEEP terminée avec succès.", user);
            }
            catch (Exception ex)
            {
                // The failure message appends the exception text from whichever step threw.
                return (false, "Erreur lors de la configuration initiale : " + ex.Message, null);
            }
        }
    }
}
