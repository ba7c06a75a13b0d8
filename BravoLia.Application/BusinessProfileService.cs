/*
 * Keeps a tenant's business sector and enabled-module list in the settings table and serves them
 * from one in-memory profile. Reads go through GetActiveProfile, which returns the cached profile
 * when its tenant matches. Otherwise it loads the sector code and the module JSON, seeding
 * defaults when no sector is stored. SetActiveProfile upserts both keys, may reset the kiosk theme
 * colors, replaces the cache and raises ProfileChanged. Sector and module queries are all derived
 * from that profile.
 */
using System;
using System.Collections.Generic;
using Dapper;
using BravoLia.Core.Models;
using BravoLia.Persistence;

namespace BravoLia.Application
{
    public class BusinessProfileService : IBusinessProfileService
    {
        private readonly SqliteDatabaseContext _context;
        /// <summary>
        /// Only one profile is held; a call for another tenant reloads and replaces it. The
        /// settings queries have no tenant filter, so the tenant id only decides whether this cache
        /// is reused.
        /// </summary>
        private TenantBusinessProfile? _cachedProfile;

        /// <summary>
        /// Raised by SetActiveProfile once both settings keys are written, carrying the newly
        /// cached profile.
        /// </summary>
        public event Action<TenantBusinessProfile>? ProfileChanged;

        public BusinessProfileService(SqliteDatabaseContext context)
        {
            _context = context;
        }

        public IReadOnlyList<BusinessSectorDefinition> GetAllSectors()
        {
            return BusinessProfileCatalog.GetAllSectors();
        }

        public BusinessSectorDefinition GetActiveSector(Guid tenantId)
        {
            var profile = GetActiveProfile(tenantId);
            return BusinessProfileCatalog.GetSector(profile.ActiveSectorCode);
        }

        /// <summary>
        /// The UNIQUE constraint on key is what the ON CONFLICT(key) clause in SetActiveProfile
        /// relies on.
        /// </summary>
        private void EnsureSettingsTable(System.Data.IDbConnection conn)
        {
            conn.Execute(@"CREATE TABLE IF NOT EXISTS settings (
                id TEXT PRIMARY KEY,
                key TEXT UNIQUE NOT NULL,
                value TEXT,
                updated_at TEXT
            );");
        }

        public TenantBusinessProfile GetActiveProfile(Guid tenantId)
        {
            if (_cachedProfile is not null && _cachedProfile.TenantId == tenantId)
                return _cachedProfile;

            try
            {
                using var conn = _context.CreateConnection();
                var sectorCode = conn.ExecuteScalar<string>("SELECT value FROM settings WHERE key = 'business_sector_code';");
                var modulesJson = conn.ExecuteScalar<string>("SELECT value FROM settings WHERE key = 'business_enabled_modules';");

                // With no stored sector, defaults are written through SetActiveProfile so later
                // loads find them. That call also sets the cache and raises ProfileChanged; the
                // profile built just below then replaces the cache.
                if (string.IsNullOrWhiteSpace(sectorCode))
                {
                    // Default to Restaurant / Fast Food
                    sectorCode = "RESTAURANT_FAST_FOOD";
                    var defaultModules = BusinessProfileCatalog.GetSector(sectorCode).DefaultModules;
                    SetActiveProfile(tenantId, sectorCode, defaultModules);
                    
                    _cachedProfile = new TenantBusinessProfile
                    {
                        TenantId = tenantId,
                        ActiveSectorCode = sectorCode,
                        EnabledModules = defaultModules,
                        UpdatedAt = DateTime.UtcNow
                    };
                    return _cachedProfile;
                }

                List<string> modules;
                if (!string.IsNullOrWhiteSpace(modulesJson))
                {
                    try
                    {
                        // A stored JSON "null" yields an empty module list, whereas malformed JSON
                        // falls back to the sector's defaults.
                        modules = System.Text.Json.JsonSerializer.Deserialize<List<string>>(modulesJson) ?? [];
                    }
                    catch
                    {
                        modules = BusinessProfileCatalog.GetSector(sectorCode).DefaultModules;
                    }
                }
                else
                {
                    modules = BusinessProfileCatalog.GetSector(sectorCode).DefaultModules;
                }

                _cachedProfile = new TenantBusinessProfile
                {
                    TenantId = tenantId,
                    ActiveSectorCode = sectorCode,
                    EnabledModules = modules,
                    UpdatedAt = DateTime.UtcNow
                };
                return _cachedProfile;
            }
            catch (Exception)
            {
                // Safe fallback to default
                var def = BusinessProfileCatalog.GetSector("RESTAURANT_FAST_FOOD");
                // This fallback is not cached and has no UpdatedAt, so the next call tries the
                // database again.
                return new TenantBusinessProfile
                {
                    TenantId = tenantId,
                    ActiveSectorCode = def.Code,
                    EnabledModules = def.DefaultModules
                };
            }
        }

        public void SetActiveProfile(Guid tenantId, string sectorCode, List<string>? customModules = null)
        {
            try
            {
                var sector = BusinessProfileCatalog.GetSector(sectorCode);
                // A null or empty custom list means the sector's default modules are stored.
                var modules = (customModules != null && customModules.Count > 0) ? customModules : sector.DefaultModules;
                var modulesJson = System.Text.Json.JsonSerializer.Serialize(modules);
                var now = DateTime.UtcNow.ToString("o");

                using var conn = _context.CreateConnection();
                
                // Each insert creates a new id, but on a key conflict only value and updated_at
                // change, so an existing row keeps its id.
                void UpsertSetting(string k, string v)
                {
                    conn.Execute(@"INSERT INTO settings (id, key, value, updated_at) VALUES (@id, @k, @v, @now)
                                   ON CONFLICT(key) DO UPDATE SET value = @v, updated_at = @now;",
                        new { id = Guid.NewGuid().ToString(), k, v, now });
                }

                UpsertSetting("business_sector_code", sector.Code);
                UpsertSetting("business_enabled_modules", modulesJson);

                // Also update premium theme colors for the sector (if not customized)
                var existingColor = conn.ExecuteScalar<string>("SELECT value FROM settings WHERE key = 'kiosk_primary_color';");
                // The kiosk colors are replaced only when none is stored or the stored value
                // equals "#F59E0B"; any other stored color is kept.
                if (string.IsNullOrWhiteSpace(existingColor) || existingColor == "#F59E0B")
                {
                    UpsertSetting("kiosk_primary_color", sector.DefaultThemePrimary);
                    UpsertSetting("kiosk_accent_color", sector.DefaultThemeAccent);
                }

                _cachedProfile = new TenantBusinessProfile
                {
                    TenantId = tenantId,
                    ActiveSectorCode = sector.Code,
                    EnabledModules = modules,
                    UpdatedAt = DateTime.UtcNow
                };

                // Handlers run after the database writes and the cache update, so they see the
                // stored state.
                ProfileChanged?.Invoke(_cachedProfile);
            }
            catch (Exception)
            {
                // Exceptions reach the caller unchanged; a failure before this point leaves the
                // previous cache in place and raises no event.
                throw;
            }
        }

        public bool IsModuleActive(Guid tenantId, string moduleCode)
        {
            var profile = GetActiveProfile(tenantId);
            return profile.HasModule(moduleCode);
        }

        public List<string> GetActiveModules(Guid tenantId)
        {
            // A profile with a null module list yields an empty list.
            return GetActiveProfile(tenantId).EnabledModules ?? [];
        }
    }
}
