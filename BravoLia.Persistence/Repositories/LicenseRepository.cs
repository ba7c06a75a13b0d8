/*
 * Stores and reads the single license kept by the application, together with the tenant, store and
 * terminal names shown with it. Reading takes the most recently issued license row and joins the
 * three name tables. Writing deletes every license, inserts the new one tied to the first tenant,
 * store and terminal rows found, then renames those rows when names are supplied. Other methods
 * clear all licenses, stamp the last server contact time, or pass a database reset to the context.
 * Each method opens its own connection, and the steps of a write run as separate statements.
 */
using System;
using Dapper;
using Microsoft.Data.Sqlite;
using BravoLia.Core.Models;

namespace BravoLia.Persistence.Repositories
{
    public class LicenseRepository
    {
        private readonly SqliteDatabaseContext _context;

        public LicenseRepository(SqliteDatabaseContext context)
        {
            _context = context;
        }

        /// <summary>
        /// Delegates entirely to the context, forwarding keepLicense unchanged.
        /// </summary>
        public void ResetDatabaseToCleanVirginState(bool keepLicense = true)
        {
            _context.ResetToCleanVirginState(keepLicense);
        }

        /// <summary>
        /// Returns null when the licenses table is empty; with several rows, the latest issued_at
        /// wins. The LEFT JOINs keep the license even when a related tenant, store or terminal row
        /// is missing, leaving that name null.
        /// </summary>
        public LicenseInfo? GetActiveLicense()
        {
            using var conn = _context.CreateConnection();

            // Query strictly mapping every database column to its exact PascalCase property alias
            var sql = @"
                SELECT 
                    l.id AS Id,
                    l.tenant_id AS TenantId,
                    l.store_id AS StoreId,
                    l.terminal_id AS TerminalId,
                    l.license_key AS LicenseKey,
                    l.token_payload_encrypted AS TokenPayloadEncrypted,
                    l.device_id_hash AS DeviceIdHash,
                    l.issued_at AS IssuedAt,
                    l.expires_at AS ExpiresAt,
                    l.offline_grace_days AS OfflineGraceDays,
                    l.last_server_contact_utc AS LastServerContactUtc,
                    l.status AS Status,
                    t.name AS TenantName,
                    s.name AS StoreName,
                    term.name AS TerminalName
                FROM licenses l
                LEFT JOIN tenants t ON l.tenant_id = t.id
                LEFT JOIN stores s ON l.store_id = s.id
                LEFT JOIN terminals term ON l.terminal_id = term.id
                ORDER BY l.issued_at DESC
                LIMIT 1;";

            return conn.QueryFirstOrDefault<LicenseInfo>(sql);
        }

        /// <summary>
        /// Replaces rather than adds, so only one license row remains whatever the caller sends.
        /// The incoming TenantId, StoreId and TerminalId are not used; the row is linked to
        /// existing records instead.
        /// </summary>
        public void InsertOrReplaceLicense(LicenseInfo lic)
        {
            using var conn = _context.CreateConnection();

            // 1. Resolve uniform relational IDs to satisfy foreign keys
            var tenantId = conn.ExecuteScalar<string>("SELECT id FROM tenants LIMIT 1;") ?? Guid.NewGuid().ToString();
            // As with tenants, a missing row yields a fresh GUID. Nothing inserts a row with that
            // id, so the later name update for it matches no row.
            var storeId = conn.ExecuteScalar<string>("SELECT id FROM stores LIMIT 1;") ?? Guid.NewGuid().ToString();
            var terminalId = conn.ExecuteScalar<string>("SELECT id FROM terminals LIMIT 1;") ?? Guid.NewGuid().ToString();

            // 2. Remove any previously stored license
            conn.Execute("DELETE FROM licenses;");

            // issued_at and last_server_contact_utc both take this one moment. Missing token and
            // device hash become empty strings, a grace period of zero or less becomes 30 days,
            // and status is always ACTIVE.
            var nowUtc = DateTime.UtcNow;
            // An unset (default) ExpiresAt becomes one year after nowUtc, so a license saved
            // without an expiry is valid for a year from the time it is stored.
            var expiresAt = (lic.ExpiresAt == DateTime.MinValue || lic.ExpiresAt == default) ? nowUtc.AddYears(1) : lic.ExpiresAt;

            // Insert the new license row
            conn.Execute(@"
                INSERT INTO licenses
                    (id, tenant_id, store_id, terminal_id, license_key,
                     token_payload_encrypted, device_id_hash,
                     issued_at, expires_at, offline_grace_days,
                     last_server_contact_utc, status)
                VALUES
                    (@id, @tenantId, @storeId, @termId, @licenseKey,
                     @token, @deviceHash,
                     @issuedAt, @ExpiresAt, @graceDays,
                     @lastContact, @status);",
                new
                {
                    id = lic.Id == Guid.Empty ? Guid.NewGuid().ToString() : lic.Id.ToString(),
                    tenantId,
                    storeId,
                    termId = terminalId,
                    licenseKey = lic.LicenseKey,
                    token = lic.TokenPayloadEncrypted ?? string.Empty,
                    deviceHash = lic.DeviceIdHash ?? string.Empty,
                    issuedAt = nowUtc.ToString("o"),
                    ExpiresAt = expiresAt.ToString("o"),
                    graceDays = lic.OfflineGraceDays > 0 ? lic.OfflineGraceDays : 30,
                    lastContact = nowUtc.ToString("o"),
                    status = "ACTIVE"
                });

            // Persist tenant/store/terminal names
            if (!string.IsNullOrWhiteSpace(lic.TenantName))
            {
                // Names are overwritten only when a non-blank value is given, so a blank name in
                // lic keeps the stored one.
                conn.Execute("UPDATE tenants SET name = @name WHERE id = @id;", new { name = lic.TenantName, id = tenantId });
            }
            if (!string.IsNullOrWhiteSpace(lic.StoreName))
            {
                conn.Execute("UPDATE stores SET name = @name WHERE id = @id;", new { name = lic.StoreName, id = storeId });
            }
            if (!string.IsNullOrWhiteSpace(lic.TerminalName))
            {
                conn.Execute("UPDATE terminals SET name = @name WHERE id = @id;", new { name = lic.TerminalName, id = terminalId });
            }
        }

        /// <summary>
        /// Deletes every license row, after which GetActiveLicense returns null.
        /// </summary>
        public void ClearAllLicenses()
        {
            using var conn = _context.CreateConnection();
            conn.Execute("DELETE FROM licenses;");
        }

        /// <summary>
        /// Only the row with this id is touched; an unknown id changes nothing. The time is UTC
        /// text in "o" format, the same format InsertOrReplaceLicense uses.
        /// </summary>
        public void UpdateLastContact(Guid licenseId)
        {
            using var conn = _context.CreateConnection();
            conn.Execute(
                "UPDATE licenses SET last_server_contact_utc = @now WHERE id = @id;",
                new { now = DateTime.UtcNow.ToString("o"), id = licenseId.ToString() });
        }
    }
}
