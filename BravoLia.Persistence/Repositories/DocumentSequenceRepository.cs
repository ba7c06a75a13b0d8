/*
 * Hands out per-tenant document numbers and reads or edits the rows in document_sequences that
 * they come from. GetNextDocumentNumber runs inside one transaction. It finds the row for a
 * tenant, a document type and an optional store and terminal, and creates that row with type-based
 * defaults when none exists. It then applies a yearly reset, bumps the counter and writes it back,
 * and after the commit it formats the number. SaveSequence overwrites a row's settings and
 * counter, and GetSequences lists a tenant's rows. Each method opens its own connection from the
 * shared context.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Dapper;
using BravoLia.Core.Models;

namespace BravoLia.Persistence.Repositories
{
    public class DocumentSequenceRepository
    {
        private readonly SqliteDatabaseContext _context;

        public DocumentSequenceRepository(SqliteDatabaseContext context)
        {
            _context = context;
        }

        public IEnumerable<DocumentSequenceItem> GetSequences(Guid tenantId)
        {
            using var conn = _context.CreateConnection();
            string sql = @"SELECT * FROM document_sequences WHERE tenant_id = @tId ORDER BY document_type ASC;";
            // Dapper's Query buffers rows by default, so every row is read before the using
            // declaration disposes the connection.
            return conn.Query<DocumentSequenceItem>(sql, new { tId = tenantId.ToString() });
        }

        public string GetNextDocumentNumber(Guid tenantId, string documentType, Guid? storeId = null, Guid? terminalId = null)
        {
            using var conn = _context.CreateConnection();
            // BeginTransaction needs an open connection, whereas Dapper calls open a closed
            // connection themselves.
            if (conn.State != ConnectionState.Open) conn.Open();
            using var tx = conn.BeginTransaction();

            // The year is read once so that the reset check and the year printed in the number
            // always agree.
            int currentYear = DateTime.UtcNow.Year;

            // The IS NULL branches let a missing store or terminal match only rows where that
            // column is null, because plain equality with NULL never matches in SQL.
            string findSql = @"
                SELECT * FROM document_sequences 
                WHERE tenant_id = @tId AND document_type = @type 
                  AND (store_id = @sId OR (store_id IS NULL AND @sId IS NULL))
                  AND (terminal_id = @termId OR (terminal_id IS NULL AND @termId IS NULL));";

            var seq = conn.QueryFirstOrDefault<DocumentSequenceItem>(findSql, new { tId = tenantId.ToString(), type = documentType, sId = storeId?.ToString(), termId = terminalId?.ToString() }, tx);

            if (seq == null)
            {
                // Any document type not listed falls back to the DOC- prefix.
                string prefix = documentType switch
                {
                    "FACTURE" => "FAC-",
                    "BON_LIVRAISON" => "BL-",
                    "COMMANDE" => "CMD-",
                    "BON_SORTIE" => "BS-",
                    "RETOUR" => "RET-",
                    "AVOIR" => "AV-",
                    "DEVIS" => "DEV-",
                    _ => "DOC-"
                };

                seq = new DocumentSequenceItem
                {
                    Id = Guid.NewGuid(),
                    TenantId = tenantId,
                    StoreId = storeId,
                    TerminalId = terminalId,
                    DocumentType = documentType,
                    Prefix = prefix,
                    IncludeYear = true,
                    CurrentCounter = 0,
                    CounterLength = 6,
                    ResetYearly = true,
                    LastResetYear = currentYear,
                    UpdatedAt = DateTime.UtcNow
                };

                // The literals 1, 0, 6 and 1 mirror the IncludeYear, CurrentCounter, CounterLength
                // and ResetYearly values set on the new object, so the in-memory copy matches the
                // row.
                string insertSql = @"
                    INSERT INTO document_sequences (id, tenant_id, store_id, terminal_id, document_type, prefix, suffix, include_year, current_counter, counter_length, reset_yearly, last_reset_year, updated_at)
                    VALUES (@Id, @TenantId, @StoreId, @TerminalId, @DocumentType, @Prefix, @Suffix, 1, 0, 6, 1, @LastResetYear, @UpdatedAt);";

                conn.Execute(insertSql, new
                {
                    Id = seq.Id.ToString(),
                    TenantId = seq.TenantId.ToString(),
                    StoreId = seq.StoreId?.ToString(),
                    TerminalId = seq.TerminalId?.ToString(),
                    seq.DocumentType,
                    seq.Prefix,
                    seq.Suffix,
                    seq.LastResetYear,
                    UpdatedAt = seq.UpdatedAt.ToString("o")
                }, tx);
            }

            // Verify yearly reset
            if (seq.ResetYearly && seq.LastResetYear != currentYear)
            {
                // For example, a counter at 250 that was last reset in an earlier year drops to 0
                // here, and the number handed out below is 1.
                seq.CurrentCounter = 0;
                seq.LastResetYear = currentYear;
            }

            // increment
            seq.CurrentCounter++;
            string now = DateTime.UtcNow.ToString("o");

            string updateSql = @"
                UPDATE document_sequences 
                SET current_counter = @c, last_reset_year = @y, updated_at = @now
                WHERE id = @id;";

            // This write shares the transaction with any insert above, so the commit stores both
            // together.
            conn.Execute(updateSql, new { c = seq.CurrentCounter, y = seq.LastResetYear, now, id = seq.Id.ToString() }, tx);
            tx.Commit();

            // format next value
            string paddedCounter = seq.CurrentCounter.ToString().PadLeft(seq.CounterLength, '0');
            string finalNumber;

            // A counter of 42 with length 6 pads to 000042, giving FAC-000042 without the year, or
            // FAC-, the current year, a dash and 000042 with it. PadLeft never truncates, so a
            // counter longer than the length prints in full.
            if (!seq.IncludeYear)
            {
                finalNumber = $"{seq.Prefix}{paddedCounter}{seq.Suffix}";
            }
            else
            {
                finalNumber = $"{seq.Prefix}{currentYear}-{paddedCounter}{seq.Suffix ?? ""}";
            }

            return finalNumber;
        }

        /// <summary>
        /// Updates the row with this id and leaves tenant, store, terminal, type and
        /// last_reset_year as they are; if no row has the id, nothing is written. The
        /// CurrentCounter set here decides the next number GetNextDocumentNumber gives out.
        /// </summary>
        public void SaveSequence(DocumentSequenceItem seq)
        {
            using var conn = _context.CreateConnection();
            string now = DateTime.UtcNow.ToString("o");

            string sql = @"
                UPDATE document_sequences SET
                    prefix = @Prefix,
                    suffix = @Suffix,
                    include_year = @IncludeYear,
                    current_counter = @CurrentCounter,
                    counter_length = @CounterLength,
                    reset_yearly = @ResetYearly,
                    updated_at = @now
                WHERE id = @Id;";

            conn.Execute(sql, new
            {
                Id = seq.Id.ToString(),
                seq.Prefix,
                seq.Suffix,
                IncludeYear = seq.IncludeYear ? 1 : 0,
                seq.CurrentCounter,
                seq.CounterLength,
                ResetYearly = seq.ResetYearly ? 1 : 0,
                now
            });
        }
    }
}
