/*
 * Appends status-change entries for e-invoices to einvoice_audit_logs and reads them back per
 * invoice, newest first. LogAction fills defaults for missing user and message fields and swallows
 * any failure, so logging never interrupts the caller. GetLogsForInvoice lets database errors
 * propagate. Both methods open and dispose their own connection from the shared context.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Dapper;
using BravoLia.Core.Models;
using BravoLia.Persistence;

namespace BravoLia.Application.Services.EInvoice
{
    public class EInvoiceAuditService
    {
        private readonly SqliteDatabaseContext _context;

        public EInvoiceAuditService(SqliteDatabaseContext context)
        {
            _context = context ?? throw new ArgumentNullException(nameof(context));
        }

        /// <summary>
        /// A null userName is stored as Système and a null techMsg or businessMsg as an empty
        /// string, while a null userId, ttnRef or hash stays NULL. ip_address is always the fixed
        /// loopback value here, and request_id is a new 32-hex-digit Guid (format N) on every call.
        /// </summary>
        public void LogAction(Guid tenantId, Guid invoiceId, string action, string? oldStatus, string? newStatus, Guid? userId, string? userName, string? techMsg, string? businessMsg, string? ttnRef = null, string? hash = null)
        {
            try
            {
                using var connection = _context.CreateConnection();
                const string sql = @"
                    INSERT INTO einvoice_audit_logs (
                        id, tenant_id, invoice_id, action, old_status, new_status,
                        user_id, user_name, timestamp_utc, ip_address, request_id,
                        technical_message, business_message, ttn_reference, hash
                    ) VALUES (
                        @id, @tenant_id, @invoice_id, @action, @old_status, @new_status,
                        @user_id, @user_name, @timestamp_utc, @ip_address, @request_id,
                        @technical_message, @business_message, @ttn_reference, @hash
                    );";

                connection.Execute(sql, new
                {
                    id = Guid.NewGuid().ToString(),
                    tenant_id = tenantId.ToString(),
                    invoice_id = invoiceId.ToString(),
                    action,
                    old_status = oldStatus,
                    new_status = newStatus,
                    user_id = userId.HasValue ? userId.Value.ToString() : null,
                    user_name = userName ?? "Système",
                    timestamp_utc = DateTime.UtcNow.ToString("o"),
                    ip_address = "127.0.0.1",
                    request_id = Guid.NewGuid().ToString("N"),
                    technical_message = techMsg ?? string.Empty,
                    business_message = businessMsg ?? string.Empty,
                    ttn_reference = ttnRef,
                    hash = hash
                });
            }
            catch (Exception)
            {
                // Soft-error catch to prevent main invoice flows from interrupting on background audit errors
            }
        }

        /// <summary>
        /// Columns are aliased to EInvoiceAuditLog property names so Dapper can map them. LogAction
        /// writes timestamps as UTC round-trip strings of fixed width, so the DESC text ordering
        /// matches chronological order for those entries. An unknown invoice yields an empty list.
        /// </summary>
        public List<EInvoiceAuditLog> GetLogsForInvoice(Guid invoiceId)
        {
            using var connection = _context.CreateConnection();
            const string sql = @"
                SELECT 
                    id AS Id,
                    tenant_id AS TenantId,
                    invoice_id AS InvoiceId,
                    action AS Action,
                    old_status AS OldStatus,
                    new_status AS NewStatus,
                    user_id AS UserId,
                    user_name AS UserName,
                    timestamp_utc AS TimestampUtc,
                    ip_address AS IpAddress,
                    request_id AS RequestId,
                    technical_message AS TechnicalMessage,
                    business_message AS BusinessMessage,
                    ttn_reference AS TtnReference,
                    hash AS Hash
                FROM einvoice_audit_logs
                WHERE invoice_id = @invoiceId
                ORDER BY timestamp_utc DESC;";

            // The Guid is passed as a string to match how LogAction stores invoice_id.
            return connection.Query<EInvoiceAuditLog>(sql, new { invoiceId = invoiceId.ToString() }).ToList();
        }
    }
}
