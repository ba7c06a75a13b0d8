/*
 * Drives the finance features end to end against a test database: accounting journal entries and
 * their CSV export, the TEJ Annexe 1 salary withholding text file, and the TEIF e-invoice chain of
 * generating, signing and submitting. Services builds the CommercialService together with the
 * AccountingIntegrationService it posts through, so saving an invoice or recording a payment
 * writes journal entries that the same accounting instance then reads. NewInvoice supplies one
 * consistent invoice: 100 HT, 19% TVA of 19 and a stamp tax of 1, which gives a total of 120. The
 * e-invoice tests need the tenant's tax number and address set before a TEIF is generated.
 */
using BravoLia.Application;
using BravoLia.Application.Services.EInvoice;
using BravoLia.Application.Services.TaxWithholding;
using BravoLia.Core.Models;
using BravoLia.Core.Services;
using BravoLia.Persistence;
using BravoLia.Persistence.Repositories;
using Xunit;

namespace BravoLia.Tests;

/// <summary>Accounting entries, TEJ withholding export, e-invoicing TEIF.</summary>
public class FinanceJobTests
{
    /// <summary>
    /// These tenant, store and cashier ids are passed unchanged to every service call, so every
    /// entry and document written here is filed under the same tenant.
    /// </summary>
    static readonly Guid TenantId = Guid.Parse("11111111-1111-1111-1111-111111111111");
    static readonly Guid StoreId = Guid.Parse("22222222-2222-2222-2222-222222222222");
    static readonly Guid CashierId = Guid.Parse("55555555-5555-5555-5555-555555555555");

    // App.ConfigureServices: AccountingIntegrationService is CommercialService's IAccountingIntegrationService.
    static (CommercialService Commercial, AccountingIntegrationService Accounting) Services(SqliteDatabaseContext db)
    {
        // A single CommercialRepository is shared by the accounting service and the commercial
        // service, so entries posted during a save are visible through GetJournalEntries.
        var repo = new CommercialRepository(db);
        var accounting = new AccountingIntegrationService(repo);
        return (new CommercialService(repo, accounting, new ProductRepository(db), new StockRepository(db)), accounting);
    }

    // MainWindow.DocumentSaveAndCustomers BtnSaveDocForm (FACTURE): 100.000 HT + 19.000 TVA + 1.000 timbre.
    static Invoice NewInvoice(decimal unitPrice = 100m, string? taxNumber = "1234567M") => new()
    {
        TenantId = TenantId, StoreId = StoreId, CustomerName = "Société Alpha Services", CustomerTaxNumber = taxNumber,
        SubTotal = unitPrice, TaxTotal = unitPrice * 0.19m, StampTax = 1m, TotalAmount = unitPrice * 1.19m + 1m,
        Status = "NON_PAYÉE", DueDate = DateTime.UtcNow.AddDays(30), UserId = CashierId,
        Items = { new InvoiceItem { ProductId = Guid.NewGuid(), ProductName = "Prestation conseil", Quantity = 1, UnitPrice = unitPrice, TaxRate = 19, TaxAmount = unitPrice * 0.19m, TotalLine = unitPrice } }
    };

    [Fact]
    public void Invoice_payment_credit_note_and_till_sale_post_balanced_entries_listed_and_exported()
    {
        using var t = new TestDatabase();
        var (commercial, accounting) = Services(t.Db);

        var inv = NewInvoice();
        // Saving the invoice posts an INVOICE entry set, the cash payment posts PAYMENT, the
        // credit note posts CREDIT_NOTE, and the card till sale posts POS_SALE.
        commercial.SaveInvoice(inv, false);
        commercial.RecordInvoicePayment(inv.Id, new InvoicePayment { InvoiceId = inv.Id, Method = "CASH", Amount = 120m, PaymentDate = DateTime.UtcNow, UserId = CashierId });
        var cn = commercial.CreateCreditNoteFromInvoice(inv.Id, "Avoir sur facture", false, CashierId);
        accounting.GenerateAndPostEntriesForPosSale(new Sale { TenantId = TenantId, StoreId = StoreId, DocumentNumber = "VTE-T-1", PaymentMethod = "CARD", SubTotal = 50m, TaxTotal = 9.5m, TotalAmount = 59.5m });

        var entries = accounting.GetJournalEntries(TenantId).ToList();
        var byDoc = entries.GroupBy(e => e.DocumentType).ToDictionary(g => g.Key, g => g.ToList());
        // Grouping by DocumentType and sorting the keys checks that exactly these four document
        // types were posted, with no others.
        Assert.Equal(new[] { "CREDIT_NOTE", "INVOICE", "PAYMENT", "POS_SALE" }, byDoc.Keys.OrderBy(k => k));
        foreach (var doc in byDoc.Values)
            Assert.Equal(doc.Sum(e => e.Debit), doc.Sum(e => e.Credit));
        // Total debit for the invoice equals its 120 total, and the 1 stamp tax is credited on its
        // own line to account 4368.
        Assert.Equal(120m, byDoc["INVOICE"].Sum(e => e.Debit));
        Assert.Equal(1m, byDoc["INVOICE"].Single(e => e.AccountNumber == "4368").Credit);
        // The cash payment debits account 531, while the card till sale posts every line in the BQ
        // journal.
        Assert.Equal("531", byDoc["PAYMENT"].Single(e => e.Debit > 0).AccountNumber);
        Assert.All(byDoc["POS_SALE"], e => Assert.Equal("BQ", e.JournalCode));
        Assert.Equal(cn.DocumentNumber, byDoc["CREDIT_NOTE"][0].DocumentNumber);
        // Entry dates are compared as UTC calendar days, so all entries must carry today's UTC
        // date.
        Assert.All(entries, e => Assert.Equal(DateTime.UtcNow.Date, e.EntryDate.ToUniversalTime().Date));

        // RemoveEmptyEntries drops a trailing line break, so the line count is exactly one header
        // plus one line per entry.
        var csv = accounting.ExportJournalToCsv(entries).Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries);
        Assert.Equal("Date;Journal;Compte;Intitule;Piece;Libelle;Debit;Credit", csv[0]);
        Assert.Equal(entries.Count + 1, csv.Length);
        // The customer line uses account 411 in journal VT, and its amounts are written with three
        // decimals and a point separator: 120 becomes 120.000 and 0 becomes 0.000.
        Assert.Contains(csv, l => l.StartsWith($"{DateTime.UtcNow:yyyy-MM-dd};VT;411;Clients;{inv.DocumentNumber};") && l.EndsWith(";120.000;0.000"));
    }

    [Fact]
    public void Accounting_mapping_changes_apply_to_the_next_document_and_filters_narrow_the_journal()
    {
        using var t = new TestDatabase();
        var (commercial, accounting) = Services(t.Db);
        // The mapping is read, changed and saved before any document exists, so the next invoice
        // must already post to the new customer account 411001.
        var mapping = accounting.GetAccountingMapping(TenantId);
        mapping.CustomerAccount = "411001";
        accounting.SaveAccountingMapping(mapping);

        var inv = NewInvoice();
        commercial.SaveInvoice(inv, false);
        // A VIREMENT payment goes to the BQ journal as two lines, with the 50 debited to account
        // 512.
        commercial.RecordInvoicePayment(inv.Id, new InvoicePayment { InvoiceId = inv.Id, Method = "VIREMENT", Amount = 50m, PaymentDate = DateTime.UtcNow, UserId = CashierId });

        Assert.Equal("411001", accounting.GetJournalEntries(TenantId, "VT").Single(e => e.Debit > 0).AccountNumber);
        var bank = accounting.GetJournalEntries(TenantId, "BQ").ToList();
        Assert.Equal(2, bank.Count);
        Assert.Equal(50m, bank.Single(e => e.AccountNumber == "512").Debit);
        // A start date of tomorrow filters out everything posted today, and an unknown tenant id
        // returns nothing.
        Assert.Empty(accounting.GetJournalEntries(TenantId, null, DateTime.UtcNow.AddDays(1)));
        Assert.Empty(accounting.GetJournalEntries(Guid.NewGuid()));
    }

    // MainWindow.xaml.Tej BtnSaveTejEmployeeModal / BtnTejExportTxt.
    [Fact]
    public void Employees_saved_for_a_year_export_as_TEJ_annexe1_fixed_layout()
    {
        using var t = new TestDatabase();
        var svc = new TaxWithholdingService(t.Db);
        // Taxable income is gross minus 100 of social contributions, and net is gross minus 150.5
        // (100 contributions plus 50.5 withheld). For 1000 gross that gives 900 taxable and 849.5
        // net.
        EmployeeWithholdingRecord Emp(int order, string cin, string name, decimal gross, int year) => new()
        {
            TenantId = TenantId, FiscalYear = year, OrderNumber = order, IdType = "2", NationalId = cin, FullName = name, JobTitle = "VENDEUR",
            PeriodStartDate = new DateTime(year, 1, 1), PeriodEndDate = new DateTime(year, 12, 31), DaysWorked = 312,
            GrossSalary = gross, GrossTaxableIncome = gross - 100m, SocialSecurityContributions = 100m, TaxWithheld = 50.5m, NetSalaryPaid = gross - 150.5m
        };
        // Order 2 is saved before order 1, and a third employee belongs to another fiscal year, so
        // the export has to both sort by order number and filter by year.
        svc.SaveEmployee(Emp(2, "87654321", "BEN SALAH AMIRA", 1200m, 2025));
        svc.SaveEmployee(Emp(1, "12345678", "TRABELSI MOHAMED", 1000m, 2025));
        svc.SaveEmployee(Emp(1, "11112222", "AUTRE ANNEE", 900m, 2024));
        var tenant = new Tenant { Id = TenantId, Name = "Société Générale Démo", TaxNumber = "1234567/A/M/000", City = "Tunis", Address = "Av. Habib Bourguiba", Phone = "71 000 000" };

        Assert.Equal(2, svc.GetEmployees(TenantId, 2025).Count);
        var res = svc.ExportAnnexe1ToTxt(TenantId, 2025, tenant);

        Assert.True(res.Success);
        Assert.Equal(2, res.TotalBeneficiaries);
        // Five lines are one header plus two lines per employee, and 2200 is the gross total of
        // 1000 + 1200.
        Assert.Equal(5, res.TotalLines);
        Assert.Equal(2200m, res.TotalGrossAmount);
        // The file name carries the fiscal year and the tax number stripped of its slashes and cut
        // to nine characters: "1234567/A/M/000" becomes "1234567AM".
        Assert.Equal("RS_Annexe1_Salaries_2025_1234567AM.txt", res.SuggestedFileName);
        var lines = res.FileContent.Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries);
        Assert.Equal(5, lines.Length);
        // E + MF(9) + catégorie + code TVA + année + annexe + nombre de bénéficiaires (7), puis 4 × 40 + téléphone.
        Assert.StartsWith("E1234567AMM0002025An10000002SOCIETE GENERALE DEMO", lines[0]);
        // The header is fixed-width: the lengths listed in the comment above, followed by the
        // phone number with its spaces removed.
        Assert.Equal(1 + 9 + 1 + 3 + 4 + 3 + 7 + 160 + "71000000".Length, lines[0].Length);
        Assert.EndsWith("71000000", lines[0]);
        // Lignes triées par numéro d'ordre : L puis 2 pour chaque salarié.
        Assert.StartsWith("L1234567AMM0002025000001212345678     TRABELSI MOHAMED", lines[1]);
        Assert.Equal("2" + "01" + "01012025" + "31122025" + "312" + "0000000001000000" + "0000000000000000" + "0000000000900000"
            + "0000000000000000" + "0000000000100000" + "0000000000000000" + "0000000000050500" + "0000000000849500", lines[2]);
        Assert.StartsWith("L1234567AMM0002025000002287654321     BEN SALAH AMIRA", lines[3]);
    }

    [Fact]
    public void TEJ_generator_cleans_the_tax_id_to_nine_characters_and_an_empty_year_gives_only_the_header()
    {
        var gen = new TejWithholdingTxtGenerator();
        // The raw tax number has spaces, dashes, dots, slashes and lower case; after cleaning, its
        // first nine characters are "1234567BM". The accented company name with an apostrophe
        // comes out upper-cased as "EPICERIE L ETOILE".
        var header = new TejDeclarationHeader { TaxNumber = " 12-34.567 / b / m / 000 extra", CompanyName = "Épicerie l'Étoile", FiscalYear = 2025 };

        // With a null employee list the generator still produces the header, whose beneficiary
        // count is written as 0000000.
        var res = gen.GenerateAnnexe1(header, null!);

        Assert.Equal(0, res.TotalBeneficiaries);
        Assert.Equal(1, res.TotalLines);
        Assert.StartsWith("E1234567BMM0002025An10000000EPICERIE L ETOILE", res.FileContent);
        Assert.Equal("RS_Annexe1_Salaries_2025_1234567BM.txt", res.FileName);

        using var t = new TestDatabase();
        // A year with no saved employees gives zero beneficiaries, even with a null tenant.
        Assert.Equal(0, new TaxWithholdingService(t.Db).ExportAnnexe1ToTxt(TenantId, 2030, null!).TotalBeneficiaries);
    }

    // MainWindow.EInvoice: BtnEInvGenerateTeif → BtnEInvSign → BtnEInvSubmitTtn; settings saved by MainWindow.EInvoiceSettingsAndFleetDashboard.
    static EInvoiceService EInvoice(SqliteDatabaseContext db, out CommercialService commercial)
    {
        // The seller's tax number and address are written to the tenant before the service is
        // built, because the TEIF is produced from these tenant settings.
        commercial = Services(db).Commercial;
        var settings = new TenantSettingsRepository(db);
        var tenant = settings.GetTenant(TenantId);
        tenant.TaxNumber = "1234567A/M/000";
        tenant.Address = "Rue de Marseille";
        settings.SaveTenant(tenant);
        return new EInvoiceService(db, commercial);
    }

    [Fact]
    public async Task Invoice_is_prepared_validated_signed_and_submitted_through_the_simulated_TTN()
    {
        using var t = new TestDatabase();
        var svc = EInvoice(t.Db, out var commercial);
        var config = svc.GetConfiguration(TenantId);
        config.IsEnabled = true;
        config.TtnPartnerId = "ADH-0042";
        // The company name contains &, < and >, so the generated and signed XML must escape them;
        // the XDocument.Parse check below would fail otherwise.
        config.CompanyName = "Ben Ali & Fils <SARL>";
        svc.SaveConfiguration(config);
        var inv = NewInvoice();
        commercial.SaveInvoice(inv, false);

        var (ok, doc, validation) = svc.PrepareAndGenerateTeif(inv.Id, CashierId, "Administrateur");
        Assert.True(ok, string.Join(" | ", validation.BusinessErrors));
        Assert.Equal("TEIF_GENERATED", doc!.Status);
        Assert.Contains("<DocumentID>" + inv.DocumentNumber + "</DocumentID>", doc.RawXmlContent);
        Assert.Contains("<TaxSchemeID>1234567A/M/000</TaxSchemeID>", doc.RawXmlContent);
        // 64 characters is the length of a SHA-256 digest in hexadecimal.
        Assert.Equal(64, doc.CanonicalHashSha256.Length);
        // The TEIF is hashed and sent as UTF-8, so it must declare utf-8.
        Assert.StartsWith("<?xml version=\"1.0\" encoding=\"utf-8\"?>", doc.RawXmlContent);

        var (signed, sdoc, signError) = svc.SignTeif(inv.Id, CashierId, "Administrateur");
        Assert.True(signed, signError);
        Assert.Equal("SIGNED", sdoc!.Status);
        Assert.Contains("<ds:Signature", sdoc.SignedXmlContent);
        // The signed document ends with </TEIF> and still parses with TEIF as its root, so the
        // ds:Signature element is placed inside the root.
        Assert.EndsWith("</TEIF>", sdoc.SignedXmlContent);
        Assert.Equal("TEIF", System.Xml.Linq.XDocument.Parse(sdoc.SignedXmlContent).Root!.Name.LocalName);

        var (sent, tdoc, error) = await svc.SubmitToTtnAsync(inv.Id, CashierId, "Administrateur");
        Assert.True(sent, error);
        Assert.Equal("ACCEPTED", tdoc!.Status);
        // The simulated gateway returns a reference starting with "TTN-TEST-", and the invoice
        // itself is updated with the status, that reference and QR data built from it.
        Assert.StartsWith("TTN-TEST-", tdoc.TtnReferenceNumber);
        var stored = commercial.GetInvoiceDetail(inv.Id);
        Assert.Equal("ACCEPTED", stored.EInvoiceStatus);
        Assert.Equal(tdoc.TtnReferenceNumber, stored.EInvoiceTtnRef);
        Assert.Contains("ref=" + tdoc.TtnReferenceNumber, stored.EInvoiceQrData);

        var log = svc.GetAuditLogs(inv.Id);
        // Ordering the audit entries by timestamp checks that each step logged exactly one action
        // and that they happened in this order.
        Assert.Equal(new[] { "PREPARE_TEIF", "SIGN_TEIF", "SUBMIT_TTN_SUCCESS" }, log.OrderBy(l => l.TimestampUtc).Select(l => l.Action));
        // No certificate is configured in this test, and the sign entry's message contains
        // "MOCK_ANCE_".
        Assert.Contains(log, l => l.Action == "SIGN_TEIF" && l.BusinessMessage.Contains("MOCK_ANCE_"));
    }

    [Fact]
    public async Task EInvoice_refuses_a_large_invoice_without_buyer_tax_id_and_steps_out_of_order()
    {
        using var t = new TestDatabase();
        var svc = EInvoice(t.Db, out var commercial);
        // The 3000 HT invoice has no buyer tax number, which the TEIF validation rejects for an
        // invoice of this size.
        var big = NewInvoice(3000m, null);
        commercial.SaveInvoice(big, false);

        // Submitting or signing before any TEIF exists fails, and signing says so with an explicit
        // message.
        Assert.False((await svc.SubmitToTtnAsync(big.Id, CashierId, "Admin")).Success);
        Assert.Equal("Veuillez générer le TEIF avant de signer.", svc.SignTeif(big.Id, CashierId, "Admin").ErrorMessage);

        var (ok, doc, validation) = svc.PrepareAndGenerateTeif(big.Id, CashierId, "Admin");
        Assert.False(ok);
        Assert.Equal("TEIF_INVALID", doc!.Status);
        Assert.Contains(validation.BusinessErrors, e => e.Contains("matricule fiscal ou CIN du client"));
        // An invalid TEIF cannot be signed.
        Assert.False(svc.SignTeif(big.Id, CashierId, "Admin").Success);
        // The refused signature leaves the document at TEIF_INVALID and does not move it to
        // another status.
        Assert.Equal("TEIF_INVALID", svc.GetEInvoiceDocument(big.Id)!.Status);

        // TTN non activée dans les paramètres : la passerelle simulée rejette l'envoi.
        var small = NewInvoice();
        commercial.SaveInvoice(small, false);
        // AutoSubmitTriggered is true here even though TTN has not been enabled in this test's
        // configuration.
        Assert.True(svc.PrepareAndGenerateTeif(small.Id, CashierId, "Admin").AutoSubmitTriggered);
        Assert.True(svc.SignTeif(small.Id, CashierId, "Admin").Success);
        // Generating again drops the old signature: it must be signed again before sending.
        svc.PrepareAndGenerateTeif(small.Id, CashierId, "Admin");
        // The regenerate call above replaced the signed TEIF, so submission now stops with the
        // message asking for a signature first.
        Assert.Equal("La facture doit être signée avant envoi à TTN.", (await svc.SubmitToTtnAsync(small.Id, CashierId, "Admin")).Error);
        Assert.True(svc.SignTeif(small.Id, CashierId, "Admin").Success);
        var (sent, rdoc, error) = await svc.SubmitToTtnAsync(small.Id, CashierId, "Admin");
        Assert.False(sent);
        Assert.Equal("REJECTED", rdoc!.Status);
        // With the e-invoice configuration left disabled, the gateway answers with status REJECTED
        // and code TTN_DISABLED, and the rejection is written to the audit log.
        Assert.Equal("TTN_DISABLED", rdoc.ErrorCode);
        Assert.Contains("SUBMIT_TTN_REJECTED", svc.GetAuditLogs(small.Id).Select(l => l.Action));

        // A configured certificate signs with its private key; one that cannot be found signs nothing.
        var third = NewInvoice();
        commercial.SaveInvoice(third, false);
        svc.PrepareAndGenerateTeif(third.Id, CashierId, "Admin");
        var config = svc.GetConfiguration(TenantId);
        config.CertificateThumbprint = "00FF00FF00FF00FF00FF00FF00FF00FF00FF00FF";
        svc.SaveConfiguration(config);
        // When the configured thumbprint matches no certificate in the store, signing fails and
        // does not fall back to any other signing.
        Assert.False(svc.SignTeif(third.Id, CashierId, "Admin").Success);
        // A throwaway RSA 2048 key with a self-signed certificate valid from yesterday to tomorrow
        // is created so the signing path can find a real private key.
        using var rsa = System.Security.Cryptography.RSA.Create(2048);
        using var cert = new System.Security.Cryptography.X509Certificates.CertificateRequest("CN=Signature Test", rsa, System.Security.Cryptography.HashAlgorithmName.SHA256, System.Security.Cryptography.RSASignaturePadding.Pkcs1)
            .CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
        using var store = new System.Security.Cryptography.X509Certificates.X509Store(System.Security.Cryptography.X509Certificates.StoreName.My, System.Security.Cryptography.X509Certificates.StoreLocation.CurrentUser);
        store.Open(System.Security.Cryptography.X509Certificates.OpenFlags.ReadWrite);
        // The certificate goes into the current user's personal store, because that is where this
        // test expects the service to look it up by thumbprint.
        store.Add(cert);
        try
        {
            config.CertificateThumbprint = cert.Thumbprint;
            svc.SaveConfiguration(config);
            var (signed, sdoc, signError) = svc.SignTeif(third.Id, CashierId, "Admin");
            Assert.True(signed, signError);
            var value = System.Text.RegularExpressions.Regex.Match(sdoc!.SignedXmlContent, "<ds:SignatureValue>(.*?)</ds:SignatureValue>").Groups[1].Value;
            // The signature value is checked as RSA with SHA-256 and PKCS#1 padding over the UTF-8
            // bytes of the original unsigned TEIF, so it must be computed over exactly that text.
            Assert.True(rsa.VerifyData(System.Text.Encoding.UTF8.GetBytes(sdoc.TeifXmlOriginal), Convert.FromBase64String(value),
                System.Security.Cryptography.HashAlgorithmName.SHA256, System.Security.Cryptography.RSASignaturePadding.Pkcs1));
        }
        finally
        {
            // The certificate is removed in finally so that a failed assertion does not leave it
            // in the user's store.
            store.Remove(cert);
        }
    }
}
