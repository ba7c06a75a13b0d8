/*
 * Checks reporting and printing output. Sales rung up through SalesService on a TestDatabase must
 * appear in the dashboard KPIs, the summary, the detailed report and each universal report
 * category. Custom report configs must be saved and then updated under the same Id. The till
 * ticket, the A4 invoice and quote HTML, the French amount wording, the QR PNG and the label HTML
 * are compared with exact text. Sell is the shared helper that performs a one-line cash sale. The
 * printing tests switch to the invariant culture first, because the expected strings use a dot as
 * the decimal separator.
 */
using System.Globalization;
using BravoLia.Application;
using BravoLia.Core.Models;
using BravoLia.Persistence;
using BravoLia.Persistence.Repositories;
using BravoLia.Printing;
using Xunit;

namespace BravoLia.Tests;

/// <summary>Dashboard and reports, printing (ticket, A4, labels, QR).</summary>
public class ReportsAndPrintingJobTests
{
    static readonly Guid TenantId = Guid.Parse("11111111-1111-1111-1111-111111111111");
    static readonly Guid StoreId = Guid.Parse("22222222-2222-2222-2222-222222222222");
    static readonly Guid TerminalId = Guid.Parse("33333333-3333-3333-3333-333333333333");
    static readonly Guid CashierId = Guid.Parse("55555555-5555-5555-5555-555555555555");

    /// <summary>
    /// A new SalesService is built on each call, with every dependency reading and writing the same
    /// db.
    /// </summary>
    static SalesService Sales(SqliteDatabaseContext db) => new(db, new ProductRepository(db), new StockRepository(db),
        new CashMovementRepository(db), new SuspendedSaleRepository(db), new SyncQueueRepository(db), new AuditRepository(db));

    // MainWindow.PosPaymentAndReceipt ProcessPayment("CASH") for one line of a seeded product.
    static Sale Sell(SqliteDatabaseContext db, string sku, decimal qty, Guid? customerId = null)
    {
        // Single throws if the seed holds no product with this SKU or more than one.
        var p = new ProductRepository(db).GetProductsWithStock(StoreId).Single(x => x.Sku == sku);
        var line = new CartItem { Product = p, Quantity = qty, UnitPrice = p.SellingPrice, OriginalUnitPrice = p.SellingPrice, TaxRate = p.TaxRate };
        decimal total = qty * p.SellingPrice;   // the till charges the VAT-included price
        // The cash payment equals the total, so the checkout leaves no change or balance due.
        return Sales(db).ProcessCheckout(new CheckoutRequest
        {
            TenantId = TenantId, StoreId = StoreId, TerminalId = TerminalId, UserId = CashierId, UserName = "Caissier", UserRole = "CASHIER",
            SessionId = new CashSessionRepository(db).GetActiveSession(TerminalId).Id, CustomerId = customerId,
            Items = { line }, Payments = { new SalePayment { Method = "CASH", Amount = total } },
            SubTotal = total, TotalAmount = total, PaidAmount = total
        }, "CASHIER", false);
    }

    [Fact]
    public void Two_sales_show_in_the_KPIs_dashboard_detailed_and_universal_reports()
    {
        using var t = new TestDatabase();
        var db = t.Db;
        var dashboard = new DashboardService(db, new SyncQueueRepository(db));
        var reporting = new ReportingService(new ReportingRepository(db));
        // Values are taken before the sales so the checks compare differences, whatever sales the
        // seed already holds for today.
        var kpiBefore = dashboard.GetKPIs(StoreId, TerminalId);
        var sumBefore = reporting.GetDashboardSummary(StoreId, TerminalId);
        var vip = new CustomerRepository(db).GetCustomers(null, false).Single(c => c.Code == "CLT-002");

        // The first sale goes to the VIP customer and the second has no customer. That makes 2 + 3
        // = 5 items sold in all.
        var s1 = Sell(db, "BEV-01", 2, vip.Id);
        var s2 = Sell(db, "BEV-02", 3);
        decimal total = s1.TotalAmount + s2.TotalAmount;

        var kpi = dashboard.GetKPIs(StoreId, TerminalId);
        Assert.Equal(kpiBefore.SalesCount + 2, kpi.SalesCount);
        Assert.Equal(kpiBefore.DailyTurnover + total, kpi.DailyTurnover);
        Assert.Equal(kpiBefore.ItemsSold + 5, kpi.ItemsSold);
        var sum = reporting.GetDashboardSummary(StoreId, TerminalId);
        Assert.Equal(sumBefore.DailySalesCount + 2, sum.DailySalesCount);
        Assert.Equal(sumBefore.DailyTurnover + total, sum.DailyTurnover);

        // MainWindow.SalesReports LoadCurrentReport: the last 30 days up to the day after today.
        var filter = new UniversalReportFilter { StoreId = StoreId, StartDate = DateTime.Today.AddDays(-30), EndDate = DateTime.Today.AddDays(1) };
        // ToList runs the query now, so the checks below read one fixed result.
        var detailed = reporting.GetDetailedSalesReport(filter).ToList();
        var row1 = Assert.Single(detailed, r => r.Id == s1.Id);
        Assert.Equal(vip.Name, row1.CustomerName);
        Assert.Equal(2, row1.TotalQuantity);
        // A cash-only sale is expected to carry the cash badge text exactly.
        Assert.Equal("💵 Espèces", row1.PaymentBadge);
        Assert.Contains(detailed, r => r.Id == s2.Id && r.TotalAmount == s2.TotalAmount);

        var categories = new[] { "PRODUCTS", "STOCK_PMP", "PURCHASES", "SUPPLIERS", "CUSTOMERS", "USERS", "CASH", "LOYALTY", "FABRICATION", "PACKS", "CUSTOM" };
        // ToList runs every category's report once, so a category that throws fails this test even
        // when no check below covers it.
        var reports = categories.ToDictionary(c => c, c => reporting.GetUniversalReport(filter, c).ToList());
        var coca = s1.Items[0].ProductName;
        // The checks use >= because rows may also count sales that were already in the seed.
        Assert.Contains(reports["PRODUCTS"], r => r.Dimension == coca && r.Metric1 >= 2);
        Assert.Contains(reports["CUSTOMERS"], r => r.Dimension == vip.Name && r.Metric1 >= s1.TotalAmount);
        Assert.True(reports["USERS"].Sum(r => r.Metric2) >= 2);
        Assert.Contains(reports["CASH"], r => r.SubDimension == "OPEN");
        Assert.NotEmpty(reports["STOCK_PMP"]);
        // CUSTOM rows are keyed by the UTC date written as yyyy-MM-dd, and today's row must cover
        // at least both sales.
        Assert.Contains(reports["CUSTOM"], r => r.Dimension == DateTime.UtcNow.ToString("yyyy-MM-dd") && r.Metric1 >= total);
    }

    [Fact]
    public void Custom_report_is_saved_listed_and_updated_in_place()
    {
        using var t = new TestDatabase();
        var reporting = new ReportingService(new ReportingRepository(t.Db));
        var cfg = new CustomReportConfig { Name = "Top clients du mois", Category = "CUSTOMERS", FiltersJson = "{\"days\":30}", ColumnsJson = "[\"Metric1\"]" };

        reporting.SaveCustomReport(cfg);
        cfg.Name = "Top clients";
        // The second save must update the first row in place. Single on cfg.Id then finds exactly
        // one row, and it carries the new name.
        reporting.SaveCustomReport(cfg);
        // A config with an empty name and no category must be stored as Rapport personnalisé in
        // the SALES category.
        reporting.SaveCustomReport(new CustomReportConfig { Name = "" });

        var list = reporting.GetCustomReports().ToList();
        var saved = Assert.Single(list, r => r.Id == cfg.Id);
        Assert.Equal("Top clients", saved.Name);
        Assert.Equal("CUSTOMERS", saved.Category);
        Assert.Equal("{\"days\":30}", saved.FiltersJson);
        Assert.Contains(list, r => r.Name == "Rapport personnalisé" && r.Category == "SALES");
    }

    [Fact]
    public void Till_ticket_shows_lines_totals_payment_and_QR_reference()
    {
        // The current culture is changed for the whole thread, so the later string formats also
        // use a dot.
        CultureInfo.CurrentCulture = CultureInfo.InvariantCulture; // the printers format with the current culture
        using var t = new TestDatabase();
        var sale = Sell(t.Db, "BEV-01", 2);
        var token = new SaleQrService(new SaleQrRepository(t.Db), new SalesRepository(t.Db), new ProductRepository(t.Db))
            .GetOrCreateSaleQr(sale, "https://verify.example/v/").QrToken;

        var ticket = TicketGenerator.GenerateSaleReceipt(sale, "Mon Magasin", "71 000 000", token, "Ticket de Caisse", null);

        var item = sale.Items[0];
        // The ticket's name column is 18 characters wide: longer names are cut and shorter ones
        // are padded on the right.
        var name = item.ProductName.Length > 18 ? item.ProductName[..18] : item.ProductName.PadRight(18);
        Assert.Contains("MON MAGASIN", ticket);
        Assert.Contains("*** TICKET DE CAISSE ***", ticket);
        // The ticket line is the name column, four spaces, the quantity, the unit price
        // right-aligned in 7 characters and the line total in 8. A unit price of 2.000 therefore
        // becomes "  2.000".
        Assert.Contains($"{name}    2 {item.UnitPrice.ToString("0.000").PadLeft(7)} {item.TotalLine.ToString("0.000").PadLeft(8)}", ticket);
        // The total is right-aligned in a 23-character field with three decimals.
        Assert.Contains($"TOTAL TTC      : {sale.TotalAmount,23:0.000} DT", ticket);
        Assert.Contains($" - CASH        : {sale.TotalAmount,15:0.000} DT", ticket);
        Assert.Contains("Réf : https://verify.receipts.example/v/" + token, ticket);

        var png = QrCodeHelper.GenerateQrPngBytes("https://verify.example/v/" + token, 4);
        // The first four bytes must be the start of the PNG file signature.
        Assert.Equal(new byte[] { 0x89, 0x50, 0x4E, 0x47 }, png[..4]);
        // An empty text still yields an image of more than 100 bytes rather than failing.
        Assert.True(QrCodeHelper.GenerateQrPngBytes("").Length > 100);
    }

    [Fact]
    public void A4_invoice_and_quote_show_party_lines_taxes_and_amount_in_words()
    {
        CultureInfo.CurrentCulture = CultureInfo.InvariantCulture; // the printers format with the current culture
        var company = new CompanyDocumentSettings { CompanyName = "Société Démo", TaxNumber = "1234567A/M/000" };
        // 1.5 × 700 = 1050 HT, and 19% of that is 199.5. Adding the stamp tax of 1 gives 1250.5.
        var inv = new Invoice
        {
            DocumentNumber = "FAC-2026-00001", CustomerName = "Société Alpha Services", CustomerTaxNumber = "1234567M",
            SubTotal = 1050m, TaxTotal = 199.5m, StampTax = 1m, TotalAmount = 1250.5m, Status = "NON_PAYÉE", CreatedAt = DateTime.UtcNow,
            Items = { new InvoiceItem { ProductId = Guid.NewGuid(), ProductName = "Ordinateur portable", Quantity = 1.5m, UnitPrice = 700m, TaxRate = 19, TaxAmount = 199.5m, TotalLine = 1050m } }
        };

        var html = A4DocumentBuilder.BuildHtml(DocumentConversionService.FromInvoice(inv, company));

        Assert.Contains("FACTURE DE VENTE", html);
        Assert.Contains("<div class=\"party-name\">Société Alpha Services</div>", html);
        Assert.Contains("<strong>Matricule Fiscal :</strong> 1234567M", html);
        Assert.Contains("<strong>Ordinateur portable</strong>", html);
        Assert.Contains("<td class=\"text-right font-bold\">1050.000</td>", html);
        // The tax summary row lists rate, base and tax, each formatted with three decimals and DT.
        Assert.Contains("<tr><td>19%</td><td class=\"text-right\">1050.000 DT</td><td class=\"text-right font-bold\">199.500 DT</td></tr>", html);
        Assert.Contains("Droit de Timbre :</td><td class=\"text-right\">1.000 DT", html);
        // 1250.5 is read as 1250 dinars and 500 millimes, and an invoice uses the feminine Arrêtée
        // la présente facture.
        Assert.Contains("Arrêtée la présente facture à la somme de : Mille deux cent cinquante dinars et cinq cents millimes.", html);

        // 4 × 20 = 80, plus 19% = 15.2, for a total of 95.2. No stamp tax is set, and the words
        // must read 95 dinars and 200 millimes.
        var quote = new Quote { DocumentNumber = "DEV-2026-00007", CustomerName = "Client Fidèle", SubTotal = 80m, TaxTotal = 15.2m, TotalAmount = 95.2m,
            Items = { new QuoteItem { ProductId = Guid.NewGuid(), ProductName = "Pack café", Quantity = 4, UnitPrice = 20m, TaxRate = 19, TotalLine = 80m } } };
        var qhtml = A4DocumentBuilder.BuildHtml(DocumentConversionService.FromQuote(quote, company));
        Assert.Contains("DEVIS COMMERCIAL", qhtml);
        Assert.Contains("<strong>Pack café</strong>", qhtml);
        Assert.Contains("Arrêté le présent devis à la somme de : Quatre-vingt-quinze dinars et deux cents millimes.", qhtml);
    }

    [Fact]
    public void French_amounts_follow_the_spelling_rules()
    {
        // ConvertNumber returns lower-case words for a whole number, with no currency.
        Assert.Equal("soixante et onze", FrenchNumberToWords.ConvertNumber(71));
        Assert.Equal("quatre-vingts", FrenchNumberToWords.ConvertNumber(80));
        Assert.Equal("quatre-vingt-dix-neuf", FrenchNumberToWords.ConvertNumber(99));
        Assert.Equal("vingt et un", FrenchNumberToWords.ConvertNumber(21));
        Assert.Equal("deux mille trois cent quarante-cinq", FrenchNumberToWords.ConvertNumber(2345));
        Assert.Equal("un million deux", FrenchNumberToWords.ConvertNumber(1000002));
        // Cent and vingt take no s before mille.
        Assert.Equal("deux cent mille", FrenchNumberToWords.ConvertNumber(200000));
        // Convert capitalizes the first word and adds the plural currency. Vingt takes no s before
        // mille.
        Assert.Equal("Quatre-vingt mille dinars", FrenchNumberToWords.Convert(80000m));
        Assert.Equal("Zéro dinar", FrenchNumberToWords.Convert(0m));
        // For 1.001, the single dinar and the single millime are both written in the singular.
        Assert.Equal("Un dinar et un millime", FrenchNumberToWords.Convert(1.001m));
        // With EUR, the amount is split into euros and centimes, so 0.5 becomes fifty centimes.
        Assert.Equal("Cent euros et cinquante centimes", FrenchNumberToWords.Convert(100.5m, "EUR"));
        // The credit-note type has its own opening sentence.
        Assert.StartsWith("Arrêtée la présente facture d'avoir", FrenchNumberToWords.GetLegalAmountSentence("FACTURE_AVOIR", 10m));
    }

    /// <summary>
    /// This is the EAN-13 check. Digits 1 to 12 are weighted 1, 3, 1, 3 and so on, and the check
    /// digit is (10 - sum % 10) % 10. For 6191234567897 the weighted sum is 113, which gives (10 -
    /// 3) % 10 = 7, equal to the last digit.
    /// </summary>
    static bool IsValidEan13(string code) =>
        code.Length == 13 && code.All(char.IsDigit)
        && (10 - code.Take(12).Select((c, i) => (c - '0') * (i % 2 == 0 ? 1 : 3)).Sum() % 10) % 10 == code[12] - '0';

    [Fact]
    public void Product_labels_carry_name_price_and_a_valid_EAN13()
    {
        CultureInfo.CurrentCulture = CultureInfo.InvariantCulture; // the printers format with the current culture
        var item = new ProductLabelItem { Name = "Huile d'olive <1L>", Sku = "HUI-01", Barcode = "6191234567897", Price = 12.5m, PrintQuantity = 3 };
        Assert.True(IsValidEan13(item.Barcode));
        // The same first twelve digits call for the check digit 7, so a final 0 fails the check.
        Assert.False(IsValidEan13("6191234567890"));

        var single = ProductLabelGenerator.BuildSingleLabelHtml(item, "60x40", null);
        // Quote, less-than and greater-than in the name must be written as HTML entities in the
        // label.
        Assert.Contains("Huile d&#39;olive &lt;1L&gt;", single);
        Assert.Contains("Réf : HUI-01", single);
        Assert.Contains($"{12.5m:0.000} DT", single);
        Assert.Contains("<br>6191234567897</div>", single);

        // The sheet repeats each item PrintQuantity times, so an item with 0 must not appear at
        // all.
        var sheet = ProductLabelGenerator.BuildA4LabelSheetHtml(new List<ProductLabelItem> { item, new() { Name = "Zéro", Barcode = "6190000000007", PrintQuantity = 0 } }, null);
        // The number of split pieces minus one counts the cells: 3 for the first item's copies and
        // none for the second.
        Assert.Equal(3, sheet.Split("<div class=\"label-cell\">").Length - 1);
        Assert.DoesNotContain("6190000000007", sheet);
    }
}
