/*
 * Writes one row to einvoice_archives for each Archive call, recording the signed document's hash,
 * certificate thumbprint and TTN reference together with a generated row id, a UTC timestamp and a
 * derived storage path. Each call opens and disposes its own connection. Any exception raised
 * while connecting or inserting is caught and discarded, so callers are never told of a failure.
 */
using System;
using Dapper;
using BravoLia.Core.Models;
using BravoLia.Persistence;

namespace BravoLia.Application.Services.EInvoice
{
    public class EInvoiceArchiveService
    {
        private readonly SqliteDatabaseContext _context;

        public EInvoiceArchiveService(SqliteDatabaseContext context)
        {
            _context = context ?? throw new ArgumentNullException(nameof(context));
        }

        /// <summary>
        /// The storage path is built as archives/{tenantId}/{current UTC year}/{docNumber}.xml. The
        /// verification column stores the literal prefix SHA256: followed by signedXmlHash
        /// unchanged, and Guids are stored in their string form.
        /// </summary>
        public void Archive(Guid tenantId, Guid invoiceId, string docNumber, string signedXmlHash, string thumbprint, string ttnRef)
        {
            try
            {
                using var connection = _context.CreateConnection();
                const string sql = @"
                    INSERT INTO einvoice_archives (
                        id, tenant_id, invoice_id, document_number,
                        signed_xml_hash, certificate_thumbprint, ttn_reference,
                        archival_timestamp, archive_storage_path, integrity_verification_signature
                    ) VALUES (
                        @id, @tenant_id, @invoice_id, @document_number,
                        @signed_xml_hash, @certificate_thumbprint, @ttn_reference,
                        @archival_timestamp, @archive_storage_path, @integrity_verification_signature
                    );";

                // Each call gets a fresh Guid as its row id, so archiving the same invoice twice
                // inserts two rows.
                connection.Execute(sql, new
                {
                    id = Guid.NewGuid().ToString(),
                    tenant_id = tenantId.ToString(),
                    invoice_id = invoiceId.ToString(),
                    document_number = docNumber,
                    signed_xml_hash = signedXmlHash,
                    certificate_thumbprint = thumbprint,
                    ttn_reference = ttnRef,
                    archival_timestamp = DateTime.UtcNow.ToString("o"),
                    archive_storage_path = $"archives/{tenantId}/{DateTime.UtcNow:yyyy}/{docNumber}.xml",
                    integrity_verification_signature = "SHA256:" + signedXmlHash
                });
            }
            catch (Exception)
            {
                // Don't crash standard operation if archiving writing fails
            }
        }
    }
}
