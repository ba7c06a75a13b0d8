/*
 * Keeps the main window's withholding-tax certificate register as an in-memory list of entries.
 * The list is filled once from a SQLite table, which is created if absent, and gets one sample
 * entry when nothing could be loaded. The grid is then refreshed from that list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Dapper;
using Microsoft.Data.Sqlite;
using Microsoft.Win32;

namespace BravoLia.UI
{
    public partial class MainWindow
    {
        // ================================ MODEL ==========================================
        public class WithholdingRegistryEntry
        {
            public Guid Id { get; set; } = Guid.NewGuid();
            /// <summary>
            /// Random.Shared.Next(1, 999) yields 1 to 998, padded to three digits, so 7 becomes
            /// "RS-2026-007".
            /// </summary>
            public string CertificateNumber { get; set; } = "RS-2026-" + Random.Shared.Next(1, 999).ToString("D3");
            public DateTime Date { get; set; } = DateTime.Now;
            public string ThirdPartyType { get; set; } = "FOURNISSEUR";
            public string ThirdPartyName { get; set; } = "";
            public string TaxNumber { get; set; } = ""; // NIF
            public string DocRef { get; set; } = ""; // FAC-2026-089
            public string OperationType { get; set; } = ""; // 5.0% - Honoraires & Commissions
            public decimal GrossAmount { get; set; } = 0;
            /// <summary>
            /// The table has no VAT rate column, so entries loaded from the database keep this
            /// 19.25 default whatever VAT amount they carry.
            /// </summary>
            public decimal VatRate { get; set; } = 19.25m;
            /// <summary>
            /// VatAmount, TotalTtc, WithholdingAmount and NetAmount are plain stored values that
            /// nothing here computes from the rate fields. Whoever creates an entry must keep them
            /// consistent.
            /// </summary>
            public decimal VatAmount { get; set; }
            public decimal TotalTtc { get; set; }
            public decimal WithholdingRate { get; set; }
            public decimal WithholdingAmount { get; set; }
            public decimal NetAmount { get; set; }
            public string Notes { get; set; } = "";
            /// <summary>
            /// Day/month/year text of Date, for display only.
            /// </summary>
            public string DateFormatted => Date.ToString("dd/MM/yyyy");
        }

        /// <summary>
        /// Shared register. An empty list is what marks the register as not yet loaded.
        /// </summary>
        private List<WithholdingRegistryEntry> _withholdingEntries = new();

        // ------------------------ LOAD DATA (DB + DEMO) ---------------------------
        private void LoadWithholdingRegistry()
        {
            // Loading happens only while the list is empty, so calling this again after a load
            // only refreshes the grid and never duplicates rows.
            if (_withholdingEntries.Count == 0)
            {
                // Create table if not exists
                try
                {
                    // If _sqliteContext is null, conn is null and both database calls are skipped
                    // through the null-conditional operator. That leaves the list empty, so the
                    // sample entry is added.
                    using (var conn = _sqliteContext?.CreateConnection())
                    {
                        // tenant_id is required by the schema but is neither read nor filtered on
                        // by this loader, so rows of every tenant are listed.
                        conn?.Execute(@"
                            CREATE TABLE IF NOT EXISTS withholding_certificates (
                                id TEXT PRIMARY KEY,
                                tenant_id TEXT NOT NULL,
                                certificate_number TEXT NOT NULL,
                                party_type TEXT NOT NULL,
                                party_name TEXT NOT NULL,
                                tax_number TEXT,
                                doc_ref TEXT,
                                operation_type TEXT,
                                gross_amount REAL NOT NULL,
                                vat_amount REAL NOT NULL,
                                total_ttc REAL NOT NULL,
                                rate REAL NOT NULL,
                                withholding_amount REAL NOT NULL,
                                net_amount REAL NOT NULL,
                                notes TEXT,
                                created_at TEXT NOT NULL
                            );
                        ");

                        // created_at is TEXT, so the newest-first order is a string comparison. It
                        // matches time order only if the stored dates sort as text.
                        var dbRows = conn?.Query<dynamic>("SELECT * FROM withholding_certificates ORDER BY created_at DESC;").ToList() ?? new List<dynamic>();
                        foreach (var r in dbRows)
                        {
                            // Unparsable ids get a fresh Guid and unparsable dates fall back to
                            // the current UTC time. Null texts become "" (party type becomes
                            // "FOURNISSEUR") and null amounts become 0.
                            _withholdingEntries.Add(new WithholdingRegistryEntry
                            {
                                Id = Guid.TryParse((string)r.id, out var rid) ? rid : Guid.NewGuid(),
                                Date = DateTime.TryParse((string)r.created_at, out var d) ? d : DateTime.UtcNow,
                                CertificateNumber = (string?)r.certificate_number ?? "",
                                ThirdPartyType = (string?)r.party_type ?? "FOURNISSEUR",
                                ThirdPartyName = (string?)r.party_name ?? "",
                                TaxNumber = (string?)r.tax_number ?? "",
                                DocRef = (string?)r.doc_ref ?? "",
                                OperationType = (string?)r.operation_type ?? "",
                                GrossAmount = Convert.ToDecimal(r.gross_amount ?? 0),
                                VatAmount = Convert.ToDecimal(r.vat_amount ?? 0),
                                TotalTtc = Convert.ToDecimal(r.total_ttc ?? 0),
                                WithholdingRate = Convert.ToDecimal(r.rate ?? 0),
                                WithholdingAmount = Convert.ToDecimal(r.withholding_amount ?? 0),
                                NetAmount = Convert.ToDecimal(r.net_amount ?? 0),
                                Notes = (string?)r.notes ?? ""
                            });
                        }
                    }
                }
                catch { /* fallback to demo data */ }

                // Demo data for first launch
                if (_withholdingEntries.Count == 0)
                {
                    // Also reached when the database threw before adding any row. Example: gross
                    // 2000 plus 19% VAT 380 gives 2380 TTC; 5% of 2380 is 119 withheld, leaving
                    // 2261 net.
                    _withholdingEntries.Add(new WithholdingRegistryEntry
                    {
                        Id = Guid.NewGuid(),
                        Date = DateTime.Today.AddDays(-2),
                        CertificateNumber = "RS-" + DateTime.Today.ToString("yyyyMM") + "-001",
                        ThirdPartyType = "FOURNISSEUR",
                        ThirdPartyName = "Cabinet Conseil & Audit SARL",
                        TaxNumber = "0987654/B/M/000",
                        DocRef = "FAC-2026-089",
                        OperationType = "5.0 % - Honoraires & Commissions",
                        GrossAmount = 2000m,
                        VatRate = 19m,
                        VatAmount = 380m,
                        TotalTtc = 2380m,
                        WithholdingRate = 5.0m,
                        WithholdingAmount = 119m,
                        NetAmount = 2261m,
                        Notes = "Reglement Honoraires audit"
                    });
                }
            }

            // Runs on every call, including when nothing was reloaded.
            RefreshWithholdingGrid();
        }
    }
}
