/*
 * Declares the accounting contract: per-tenant account mapping configuration, one posting method
 * per business document kind (invoice, payment, credit note, POS sale, withholding tax), and
 * journal querying with CSV export.
 */
using System;
using System.Collections.Generic;
using BravoLia.Core.Models;

namespace BravoLia.Application
{
    /// <summary>
    /// Orchestrates accounting logic, maps domain events into standard debit/credit
    /// double-entry ledger records, and exposes compliance exports.
    /// </summary>
    public interface IAccountingIntegrationService
    {
        AccountingMappingConfig GetAccountingMapping(Guid tenantId);
        void SaveAccountingMapping(AccountingMappingConfig mapping);

        void GenerateAndPostEntriesForInvoice(Invoice invoice);
        /// <summary>
        /// A payment is posted together with the invoice it settles, so both must be supplied.
        /// </summary>
        void GenerateAndPostEntriesForPayment(InvoicePayment payment, Invoice invoice);
        void GenerateAndPostEntriesForCreditNote(CreditNote creditNote);
        void GenerateAndPostEntriesForPosSale(Sale sale);
        void GenerateAndPostEntriesForWithholdingTax(WithholdingTaxTransaction tx);

        IEnumerable<AccountingJournalEntry> GetJournalEntries(Guid tenantId, string journalCode = null, DateTime? fromDate = null, DateTime? toDate = null);
        /// <summary>
        /// Takes entries that have already been fetched, for example the output of
        /// GetJournalEntries, instead of querying by tenant itself.
        /// </summary>
        string ExportJournalToCsv(IEnumerable<AccountingJournalEntry> entries);
    }
}
