/*
 * Turns sales documents (invoices, customer payments, credit notes, till tickets and
 * withholding-tax transactions) into double-entry journal lines and stores them through the
 * commercial repository. Each posting method loads the tenant's account mapping and builds a list
 * of validated entries. Within one posting, the entries share a creation timestamp, a journal code
 * and a document number. The method then hands the whole list to one InsertJournalEntries call.
 * Mapping reads and writes and journal queries are passed straight through, and a
 * semicolon-separated CSV export is built here, so callers use one service for the accounting
 * side.
 */
using System;
using System.Collections.Generic;
using BravoLia.Core.Models;
using BravoLia.Persistence.Repositories;

namespace BravoLia.Application
{
    public class AccountingIntegrationService : IAccountingIntegrationService
    {
        /// <summary>
        /// Supplies both the per-tenant account mapping and the journal storage; every method here
        /// goes through it.
        /// </summary>
        private readonly CommercialRepository _repo;

        public AccountingIntegrationService(CommercialRepository repo)
        {
            _repo = repo;
        }

        /// <summary>
        /// Returns the mapping exactly as the repository gives it; nothing is defaulted here, so
        /// the posting methods use whatever account numbers it holds.
        /// </summary>
        public AccountingMappingConfig GetAccountingMapping(Guid tenantId)
        {
            return _repo.GetAccountingMapping(tenantId);
        }

        /// <summary>
        /// Postings made after this call see the new accounts, because each posting method reloads
        /// the mapping on every call instead of keeping a copy.
        /// </summary>
        public void SaveAccountingMapping(AccountingMappingConfig mapping)
        {
            _repo.SaveAccountingMapping(mapping);
        }

        /// <summary>
        /// Posts a sale invoice in the "VT" journal. One debit goes to the customer account for the
        /// tax-inclusive total, balanced by credits to sales (pre-tax subtotal), collected VAT and
        /// stamp tax. Debits equal credits only when TotalAmount equals SubTotal + TaxTotal +
        /// StampTax. For example, a total of 119 from 100 + 18 + 1 gives a 119 debit and three
        /// credits summing to 119. A null invoice posts nothing.
        /// </summary>
        public void GenerateAndPostEntriesForInvoice(Invoice invoice)
        {
            if (invoice == null) return;

            var mapping = _repo.GetAccountingMapping(invoice.TenantId);
            var entries = new List<AccountingJournalEntry>();
            // One timestamp is shared by every line of this posting, while EntryDate comes from
            // the invoice's own CreatedAt.
            var now = DateTime.UtcNow;

            // 1. Ligne de Débit: Créance Client TTC
            entries.Add(new AccountingJournalEntry
            {
                Id = Guid.NewGuid(),
                TenantId = invoice.TenantId,
                StoreId = invoice.StoreId,
                JournalCode = "VT",
                EntryDate = invoice.CreatedAt,
                DocumentType = "INVOICE",
                DocumentNumber = invoice.DocumentNumber,
                AccountNumber = mapping.CustomerAccount,
                AccountName = "Clients",
                Label = $"Facture {invoice.DocumentNumber} - {invoice.CustomerName}",
                Debit = invoice.TotalAmount,
                Credit = 0,
                Reference = invoice.DocumentNumber,
                IsValidated = true,
                CreatedAt = now
            });

            // 2. Ligne de Crédit: Ventes de Marchandises HT
            entries.Add(new AccountingJournalEntry
            {
                Id = Guid.NewGuid(),
                TenantId = invoice.TenantId,
                StoreId = invoice.StoreId,
                JournalCode = "VT",
                EntryDate = invoice.CreatedAt,
                DocumentType = "INVOICE",
                DocumentNumber = invoice.DocumentNumber,
                AccountNumber = mapping.SalesAccount,
                AccountName = "Ventes de Marchandises",
                Label = $"Ventes HT - {invoice.DocumentNumber}",
                Debit = 0,
                Credit = invoice.SubTotal,
                Reference = invoice.DocumentNumber,
                IsValidated = true,
                CreatedAt = now
            });

            // 3. Ligne de Crédit: TVA Collectée
            if (invoice.TaxTotal > 0)
            {
                // Added only for a positive TaxTotal, so a zero or negative tax leaves a two-line
                // posting.
                entries.Add(new AccountingJournalEntry
                {
                    Id = Guid.NewGuid(),
                    TenantId = invoice.TenantId,
                    StoreId = invoice.StoreId,
                    JournalCode = "VT",
                    EntryDate = invoice.CreatedAt,
                    DocumentType = "INVOICE",
                    DocumentNumber = invoice.DocumentNumber,
                    AccountNumber = mapping.VatCollectedAccount,
                    AccountName = "TVA Collectée",
                    Label = $"TVA Collectée - {invoice.DocumentNumber}",
                    Debit = 0,
                    Credit = invoice.TaxTotal,
                    Reference = invoice.DocumentNumber,
                    IsValidated = true,
                    CreatedAt = now
                });
            }

            // 4. Ligne de Crédit: Timbre Fiscal
            if (invoice.StampTax > 0)
            {
                // Likewise, the stamp tax line exists only when StampTax is positive.
                entries.Add(new AccountingJournalEntry
                {
                    Id = Guid.NewGuid(),
                    TenantId = invoice.TenantId,
                    StoreId = invoice.StoreId,
                    JournalCode = "VT",
                    EntryDate = invoice.CreatedAt,
                    DocumentType = "INVOICE",
                    DocumentNumber = invoice.DocumentNumber,
                    AccountNumber = mapping.StampTaxAccount,
                    AccountName = "Droits de Timbre Fiscal",
                    Label = $"Timbre Fiscal - {invoice.DocumentNumber}",
                    Debit = 0,
                    Credit = invoice.StampTax,
                    Reference = invoice.DocumentNumber,
                    IsValidated = true,
                    CreatedAt = now
                });
            }

            // Insertion happens once, after the list is complete, so the repository receives all
            // lines of the invoice together.
            _repo.InsertJournalEntries(entries);
        }

        /// <summary>
        /// Posts a receipt against an invoice: the payment amount is debited to cash or bank and
        /// credited to the customer account, so the two lines always balance. The invoice supplies
        /// tenant, store, document number and customer name; the payment supplies date, amount,
        /// method and reference. Returns without posting if either argument is null.
        /// </summary>
        public void GenerateAndPostEntriesForPayment(InvoicePayment payment, Invoice invoice)
        {
            if (payment == null || invoice == null) return;

            var mapping = _repo.GetAccountingMapping(invoice.TenantId);
            var entries = new List<AccountingJournalEntry>();
            var now = DateTime.UtcNow;

            // Cash is recognised only by the method text "CASH", "ESPÈCES" or "ESPECES", ignoring
            // case. Every other value, including null, is treated as a bank payment and goes to
            // the "BQ" journal with the bank account.
            bool isCash = string.Equals(payment.Method, "CASH", StringComparison.OrdinalIgnoreCase)
                || string.Equals(payment.Method, "ESPÈCES", StringComparison.OrdinalIgnoreCase)
                || string.Equals(payment.Method, "ESPECES", StringComparison.OrdinalIgnoreCase);

            string journalCode = isCash ? "CA" : "BQ";
            // Both lines use the chosen journal code, so the treasury debit and the customer
            // credit land in the same journal. Both carry the payment reference when it is set and
            // otherwise the invoice number.
            string accountNumber = isCash ? mapping.CashAccount : mapping.BankAccount;
            string accountName = isCash ? "Caisse Principale" : "Banque & Règlements";

            // Débit: Caisse ou Banque
            entries.Add(new AccountingJournalEntry
            {
                Id = Guid.NewGuid(),
                TenantId = invoice.TenantId,
                StoreId = invoice.StoreId,
                JournalCode = journalCode,
                EntryDate = payment.PaymentDate,
                DocumentType = "PAYMENT",
                DocumentNumber = invoice.DocumentNumber,
                AccountNumber = accountNumber,
                AccountName = accountName,
                Label = $"Encaissement {payment.Method} - Facture {invoice.DocumentNumber}",
                Debit = payment.Amount,
                Credit = 0,
                Reference = payment.Reference ?? invoice.DocumentNumber,
                IsValidated = true,
                CreatedAt = now
            });

            // Crédit: Créance Client
            entries.Add(new AccountingJournalEntry
            {
                Id = Guid.NewGuid(),
                TenantId = invoice.TenantId,
                StoreId = invoice.StoreId,
                JournalCode = journalCode,
                EntryDate = payment.PaymentDate,
                DocumentType = "PAYMENT",
                DocumentNumber = invoice.DocumentNumber,
                AccountNumber = mapping.CustomerAccount,
                AccountName = "Clients",
                Label = $"Règlement client {invoice.CustomerName} - Facture {invoice.DocumentNumber}",
                Debit = 0,
                Credit = payment.Amount,
                Reference = payment.Reference ?? invoice.DocumentNumber,
                IsValidated = true,
                CreatedAt = now
            });

            _repo.InsertJournalEntries(entries);
        }

        /// <summary>
        /// Reverses an invoice posting for a credit note: sales and, when positive, collected VAT
        /// are debited, and the customer account is credited with the tax-inclusive total, all in
        /// "VT". No stamp-tax line is produced, so the entries balance only when TotalAmount equals
        /// SubTotal + TaxTotal. For example, debits of 100 and 18 match a 118 credit.
        /// </summary>
        public void GenerateAndPostEntriesForCreditNote(CreditNote creditNote)
        {
            if (creditNote == null) return;

            var mapping = _repo.GetAccountingMapping(creditNote.TenantId);
            var entries = new List<AccountingJournalEntry>();
            var now = DateTime.UtcNow;

            // 1. Débit: Ventes de Marchandises HT Annulé
            entries.Add(new AccountingJournalEntry
            {
                Id = Guid.NewGuid(),
                TenantId = creditNote.TenantId,
                StoreId = creditNote.StoreId,
                JournalCode = "VT",
                EntryDate = creditNote.CreatedAt,
                DocumentType = "CREDIT_NOTE",
                DocumentNumber = creditNote.DocumentNumber,
                AccountNumber = mapping.SalesAccount,
                AccountName = "Avoir Ventes Marchandises",
                Label = $"Avoir {creditNote.DocumentNumber} - {creditNote.CustomerName}",
                Debit = creditNote.SubTotal,
                Credit = 0,
                Reference = creditNote.DocumentNumber,
                IsValidated = true,
                CreatedAt = now
            });

            // 2. Débit: TVA Collectée Annulée
            if (creditNote.TaxTotal > 0)
            {
                // Skipped for a zero or negative TaxTotal, leaving only the sales debit and the
                // customer credit.
                entries.Add(new AccountingJournalEntry
                {
                    Id = Guid.NewGuid(),
                    TenantId = creditNote.TenantId,
                    StoreId = creditNote.StoreId,
                    JournalCode = "VT",
                    EntryDate = creditNote.CreatedAt,
                    DocumentType = "CREDIT_NOTE",
                    DocumentNumber = creditNote.DocumentNumber,
                    AccountNumber = mapping.VatCollectedAccount,
                    AccountName = "Régularisation TVA Collectée",
                    Label = $"TVA sur Avoir - {creditNote.DocumentNumber}",
                    Debit = creditNote.TaxTotal,
                    Credit = 0,
                    Reference = creditNote.DocumentNumber,
                    IsValidated = true,
                    CreatedAt = now
                });
            }

            // 3. Crédit: Créance Client Déduite
            entries.Add(new AccountingJournalEntry
            {
                Id = Guid.NewGuid(),
                TenantId = creditNote.TenantId,
                StoreId = creditNote.StoreId,
                JournalCode = "VT",
                EntryDate = creditNote.CreatedAt,
                DocumentType = "CREDIT_NOTE",
                DocumentNumber = creditNote.DocumentNumber,
                AccountNumber = mapping.CustomerAccount,
                AccountName = "Clients",
                Label = $"Crédit Client Avoir {creditNote.DocumentNumber}",
                Debit = 0,
                Credit = creditNote.TotalAmount,
                Reference = creditNote.DocumentNumber,
                IsValidated = true,
                CreatedAt = now
            });

            _repo.InsertJournalEntries(entries);
        }

        /// <summary>
        /// Posts a till sale straight to cash or bank instead of the customer account: treasury is
        /// debited with the total, and sales and VAT are credited. Unlike invoice postings, the
        /// sales and VAT lines here use the same "CA" or "BQ" journal as the treasury line. A null
        /// sale posts nothing.
        /// </summary>
        public void GenerateAndPostEntriesForPosSale(Sale sale)
        {
            if (sale == null) return;

            var mapping = _repo.GetAccountingMapping(sale.TenantId);
            var entries = new List<AccountingJournalEntry>();
            var now = DateTime.UtcNow;

            // Uses the same three-value cash test as invoice payments, applied to the sale's
            // PaymentMethod.
            bool isCash = string.Equals(sale.PaymentMethod, "CASH", StringComparison.OrdinalIgnoreCase)
                || string.Equals(sale.PaymentMethod, "ESPÈCES", StringComparison.OrdinalIgnoreCase)
                || string.Equals(sale.PaymentMethod, "ESPECES", StringComparison.OrdinalIgnoreCase);

            string journalCode = isCash ? "CA" : "BQ";
            string accountNumber = isCash ? mapping.CashAccount : mapping.BankAccount;
            string accountName = isCash ? "Caisse Caisse POS" : "Banque POS";

            // Without a document number, the ticket number is "TKT-" plus the first eight
            // characters of the sale id's default text form; for example, id 3f2a9c1e-… gives
            // "TKT-3f2a9c1e". This number is used as both document number and reference on every
            // line of the sale.
            string docNumber = !string.IsNullOrEmpty(sale.DocumentNumber) ? sale.DocumentNumber : "TKT-" + sale.Id.ToString().Substring(0, 8);

            // 1. Débit: Caisse ou Banque POS
            entries.Add(new AccountingJournalEntry
            {
                Id = Guid.NewGuid(),
                TenantId = sale.TenantId,
                StoreId = sale.StoreId,
                JournalCode = journalCode,
                EntryDate = sale.CreatedAt,
                DocumentType = "POS_SALE",
                DocumentNumber = docNumber,
                AccountNumber = accountNumber,
                AccountName = accountName,
                Label = $"Vente Caisse Ticket {docNumber}",
                Debit = sale.TotalAmount,
                Credit = 0,
                Reference = docNumber,
                IsValidated = true,
                CreatedAt = now
            });

            // 2. Crédit: Ventes Marchandises HT POS
            entries.Add(new AccountingJournalEntry
            {
                Id = Guid.NewGuid(),
                TenantId = sale.TenantId,
                StoreId = sale.StoreId,
                JournalCode = journalCode,
                EntryDate = sale.CreatedAt,
                DocumentType = "POS_SALE",
                DocumentNumber = docNumber,
                AccountNumber = mapping.SalesAccount,
                AccountName = "Ventes Caisse",
                Label = $"Vente Caisse HT {docNumber}",
                Debit = 0,
                Credit = sale.SubTotal,
                Reference = docNumber,
                IsValidated = true,
                CreatedAt = now
            });

            // 3. Crédit: TVA Collectée POS
            if (sale.TaxTotal > 0)
            {
                // Only a positive TaxTotal produces a VAT line; otherwise the sale posts two
                // lines.
                entries.Add(new AccountingJournalEntry
                {
                    Id = Guid.NewGuid(),
                    TenantId = sale.TenantId,
                    StoreId = sale.StoreId,
                    JournalCode = journalCode,
                    EntryDate = sale.CreatedAt,
                    DocumentType = "POS_SALE",
                    DocumentNumber = docNumber,
                    AccountNumber = mapping.VatCollectedAccount,
                    AccountName = "TVA Collectée Caisse",
                    Label = $"TVA Ticket {docNumber}",
                    Debit = 0,
                    Credit = sale.TaxTotal,
                    Reference = docNumber,
                    IsValidated = true,
                    CreatedAt = now
                });
            }

            _repo.InsertJournalEntries(entries);
        }

        /// <summary>
        /// Posts a withholding-tax transaction in the "OD" journal as two lines of the same amount.
        /// Direction "SUPPLIER", in any case, debits the supplier account and credits the
        /// withholding account. Any other direction, including null, debits the withholding account
        /// and credits the customer account.
        /// </summary>
        public void GenerateAndPostEntriesForWithholdingTax(WithholdingTaxTransaction tx)
        {
            if (tx == null) return;

            Guid tenantId;
            // When TenantId is not parsable as a Guid (null, empty or malformed), the fixed id
            // below is used for both the mapping lookup and every entry.
            if (!Guid.TryParse(tx.TenantId, out tenantId))
            {
                tenantId = Guid.Parse("11111111-1111-1111-1111-111111111111"); // Default fallback
            }

            var mapping = _repo.GetAccountingMapping(tenantId);
            var entries = new List<AccountingJournalEntry>();
            var now = DateTime.UtcNow;

            // In both branches every line gets the same fixed store id. When tx.Number is null,
            // the document number is "RS-" followed by the posting day's UTC date in yyyyMMdd
            // form. The reference is tx.DocumentNumber, falling back to tx.Number.
            if (string.Equals(tx.Direction, "SUPPLIER", StringComparison.OrdinalIgnoreCase))
            {
                // Prélèvement sur achat fournisseur :
                // Débit Fournisseur = Montant
                entries.Add(new AccountingJournalEntry
                {
                    Id = Guid.NewGuid(),
                    TenantId = tenantId,
                    StoreId = Guid.Parse("22222222-2222-2222-2222-222222222222"),
                    JournalCode = "OD", // Opérations diverses
                    EntryDate = tx.Date,
                    DocumentType = "WITHHOLDING_TAX",
                    DocumentNumber = tx.Number ?? $"RS-{now:yyyyMMdd}",
                    AccountNumber = mapping.SupplierAccount,
                    AccountName = "Fournisseurs",
                    Label = $"Retenue à la source - Fournisseur {tx.SupplierName}",
                    Debit = tx.WithholdingAmount,
                    Credit = 0,
                    Reference = tx.DocumentNumber ?? tx.Number,
                    IsValidated = true,
                    CreatedAt = now
                });

                // Crédit Etat Retenue à la source = Montant
                entries.Add(new AccountingJournalEntry
                {
                    Id = Guid.NewGuid(),
                    TenantId = tenantId,
                    StoreId = Guid.Parse("22222222-2222-2222-2222-222222222222"),
                    JournalCode = "OD",
                    EntryDate = tx.Date,
                    DocumentType = "WITHHOLDING_TAX",
                    DocumentNumber = tx.Number ?? $"RS-{now:yyyyMMdd}",
                    AccountNumber = mapping.WithholdingTaxAccount,
                    AccountName = "État, Retenues à la Source à reverser",
                    Label = $"Retenue source due - {tx.SupplierName}",
                    Debit = 0,
                    Credit = tx.WithholdingAmount,
                    Reference = tx.DocumentNumber ?? tx.Number,
                    IsValidated = true,
                    CreatedAt = now
                });
            }
            else
            {
                // Déduction sur vente client (tenant est supplier) :
                // Débit Etat Retenue à la source = Montant
                entries.Add(new AccountingJournalEntry
                {
                    Id = Guid.NewGuid(),
                    TenantId = tenantId,
                    StoreId = Guid.Parse("22222222-2222-2222-2222-222222222222"),
                    JournalCode = "OD",
                    EntryDate = tx.Date,
                    DocumentType = "WITHHOLDING_TAX",
                    DocumentNumber = tx.Number ?? $"RS-{now:yyyyMMdd}",
                    AccountNumber = mapping.WithholdingTaxAccount,
                    AccountName = "État, Retenues à la Source subies",
                    Label = $"Certificat RS client {tx.SupplierName}",
                    Debit = tx.WithholdingAmount,
                    Credit = 0,
                    Reference = tx.DocumentNumber ?? tx.Number,
                    IsValidated = true,
                    CreatedAt = now
                });

                // Crédit Client = Montant (déduction du montant restant facturé)
                entries.Add(new AccountingJournalEntry
                {
                    Id = Guid.NewGuid(),
                    TenantId = tenantId,
                    StoreId = Guid.Parse("22222222-2222-2222-2222-222222222222"),
                    JournalCode = "OD",
                    EntryDate = tx.Date,
                    DocumentType = "WITHHOLDING_TAX",
                    DocumentNumber = tx.Number ?? $"RS-{now:yyyyMMdd}",
                    AccountNumber = mapping.CustomerAccount,
                    AccountName = "Clients",
                    Label = $"Déduction RS Client {tx.SupplierName}",
                    Debit = 0,
                    Credit = tx.WithholdingAmount,
                    Reference = tx.DocumentNumber ?? tx.Number,
                    IsValidated = true,
                    CreatedAt = now
                });
            }

            _repo.InsertJournalEntries(entries);
        }

        /// <summary>
        /// Optional filters are passed to the repository unchanged; null values are left to it to
        /// interpret.
        /// </summary>
        public IEnumerable<AccountingJournalEntry> GetJournalEntries(Guid tenantId, string journalCode = null, DateTime? fromDate = null, DateTime? toDate = null)
        {
            return _repo.GetJournalEntries(tenantId, journalCode, fromDate, toDate);
        }

        /// <summary>
        /// Builds semicolon-separated text with a header row and one row per entry, in the order
        /// the sequence yields them, with dates written as yyyy-MM-dd.
        /// </summary>
        public string ExportJournalToCsv(IEnumerable<AccountingJournalEntry> entries)
        {
            var sb = new System.Text.StringBuilder();
            sb.AppendLine("Date;Journal;Compte;Intitule;Piece;Libelle;Debit;Credit");

            // Pins the decimal separator to "." so amounts do not depend on the current culture;
            // for example, Debit 12.5 becomes "12.500".
            var format = new System.Globalization.NumberFormatInfo { NumberDecimalSeparator = "." };

            foreach (var e in entries)
            {
                var date = e.EntryDate.ToString("yyyy-MM-dd");
                // Zero and negative amounts are both written as "0.000", so only positive values
                // appear in the amount columns.
                var debit = e.Debit > 0 ? e.Debit.ToString("0.000", format) : "0.000";
                var credit = e.Credit > 0 ? e.Credit.ToString("0.000", format) : "0.000";

                // Semicolons in free-text fields become commas so they cannot split a row into
                // extra columns, and null becomes empty text. JournalCode and AccountNumber are
                // written without this replacement.
                var cleanLabel = (e.Label ?? "").Replace(";", ",");
                var cleanAccountName = (e.AccountName ?? "").Replace(";", ",");
                var cleanDoc = (e.DocumentNumber ?? "").Replace(";", ",");

                sb.AppendLine($"{date};{e.JournalCode};{e.AccountNumber};{cleanAccountName};{cleanDoc};{cleanLabel};{debit};{credit}");
            }

            return sb.ToString();
        }
    }
}
