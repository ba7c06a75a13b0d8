/*
 * Runs till checkout, held sales, refunds, a hand-built normal sale and a first start on an empty
 * database, each on its own TestDatabase. Helpers build SalesService from the same repositories as
 * the application, look products up by SKU, read stock straight from the stocks table and take the
 * terminal's already active cash session. Checkout shapes a cash request whose payment equals the
 * cart total, with a handed-over amount rounded up and the change. The tests then check stored
 * sales, stock, cash movements, QR tokens and the refusals for bad carts, sessions, payments,
 * discounts and refunds through repositories sharing the same database.
 */
using BravoLia.Application;
using BravoLia.Core.Models;
using BravoLia.Persistence;
using BravoLia.Persistence.Repositories;
using Dapper;
using Xunit;

namespace BravoLia.Tests;

/// <summary>Till sale with QR, hold/resume/refund, normal A4 sale.</summary>
public class SalesJobTests
{
    static readonly Guid TenantId = Guid.Parse("11111111-1111-1111-1111-111111111111");
    static readonly Guid StoreId = Guid.Parse("22222222-2222-2222-2222-222222222222");
    static readonly Guid TerminalId = Guid.Parse("33333333-3333-3333-3333-333333333333");
    static readonly Guid CashierId = Guid.Parse("55555555-5555-5555-5555-555555555555");

    // As App.ConfigureServices builds it.
    static SalesService Sales(SqliteDatabaseContext db) => new(db, new ProductRepository(db), new StockRepository(db),
        new CashMovementRepository(db), new SuspendedSaleRepository(db), new SyncQueueRepository(db), new AuditRepository(db));

    /// <summary>
    /// Single throws when the SKU is missing or appears twice in the store's product list.
    /// </summary>
    static Product Product(SqliteDatabaseContext db, string sku) =>
        new ProductRepository(db).GetProductsWithStock(StoreId).Single(p => p.Sku == sku);

    /// <summary>
    /// Reads the store's quantity straight from the table, bypassing the repositories under test.
    /// </summary>
    static decimal Stock(SqliteDatabaseContext db, Guid productId)
    {
        using var c = db.CreateConnection();
        return c.ExecuteScalar<decimal>("SELECT current_quantity FROM stocks WHERE store_id = @s AND product_id = @p",
            new { s = StoreId.ToString(), p = productId.ToString() });
    }

    /// <summary>
    /// Opens nothing: it returns the terminal's active session, so the database must already hold
    /// one, and .Id throws if none is active.
    /// </summary>
    static Guid OpenSession(SqliteDatabaseContext db) => new CashSessionRepository(db).GetActiveSession(TerminalId).Id;

    // MainWindow.AddProductToCart builds the line from the product.
    static CartItem Line(Product p, decimal qty) => new() { Product = p, Quantity = qty, UnitPrice = p.SellingPrice, OriginalUnitPrice = p.SellingPrice, TaxRate = p.TaxRate };

    // MainWindow.PosPaymentAndReceipt ProcessPayment("CASH")
    static CheckoutRequest Checkout(Guid sessionId, params CartItem[] items)
    {
        // With no items the total is 0, which the empty-cart refusal relies on.
        decimal total = items.Sum(i => i.TotalLine);
        // Adds 5 and rounds up, e.g. a 5.100 total gives 11 handed over and 5.900 change.
        decimal given = Math.Ceiling(total + 5m);
        // TaxTotal applies 19 % to the whole total; the first test expects per-line rates in the
        // stored sale, so the service computes the tax itself.
        return new CheckoutRequest
        {
            TenantId = TenantId, StoreId = StoreId, TerminalId = TerminalId, SessionId = sessionId,
            UserId = CashierId, UserName = "Caissier", UserRole = "CASHIER", CustomerName = "Client Passager",
            Items = items.ToList(),
            Payments = new List<SalePayment> { new() { Method = "CASH", Amount = total } },
            SubTotal = total, TotalAmount = total, TaxTotal = total * 19m / 119m, PaidAmount = given, ChangeAmount = given - total
        };
    }

    [Fact]
    public void Till_sale_is_stored_with_stock_cash_movement_and_a_verifiable_qr()
    {
        using var t = new TestDatabase();
        var db = t.Db;
        var coca = Product(db, "BEV-01");
        var eau = Product(db, "BEV-02");
        decimal cocaBefore = Stock(db, coca.Id), eauBefore = Stock(db, eau.Id);
        var sessionId = OpenSession(db);

        var discounted = Line(coca, 2);
        // With two units the line is 4.400 − 0.200 = 4.200, the TotalLine asserted below.
        discounted.DiscountAmount = 0.200m;   // 4.5 %, within the cashier's limit
        var request = Checkout(sessionId, discounted, Line(eau, 1));   // 19 % and 7 %, prices VAT included

        var sale = Sales(db).ProcessCheckout(request, "CASHIER", false);

        // The first till sale in a fresh database gets counter 000001 after a four-digit year.
        Assert.Matches(@"^VTE-\d{4}-000001$", sale.DocumentNumber);
        var stored = new SalesRepository(db).GetSaleDetail(sale.Id);
        Assert.Equal(sale.DocumentNumber, stored.DocumentNumber);
        Assert.Equal("COMPLETED", stored.Status);
        Assert.Equal(2, stored.Items.Count);
        Assert.Equal(request.TotalAmount, stored.TotalAmount);   // what the till charged: 4.200 + 0.900
        // The stored PaidAmount equals the charged total, not the amount the request said was
        // handed over.
        Assert.Equal(stored.TotalAmount, stored.PaidAmount);
        Assert.Equal(4.200m, stored.Items.Single(i => i.ProductId == coca.Id).TotalLine);
        // Tax taken out of each VAT-included line at its own rate: 4.2 × 19 / 119 ≈ 0.671 plus 0.9
        // × 7 / 107 ≈ 0.059, about 0.729, compared to three decimals.
        Assert.Equal(4.200m * 19m / 119m + 0.900m * 7m / 107m, stored.TaxTotal, 3);
        Assert.Equal("CASH", Assert.Single(stored.Payments).Method);
        Assert.Equal(cocaBefore - 2, Stock(db, coca.Id));
        Assert.Equal(eauBefore - 1, Stock(db, eau.Id));
        // The sale writes one IN movement on the session, tied to the sale id, for paid minus
        // change.
        var mv = Assert.Single(new CashMovementRepository(db).GetMovementsForSession(sessionId), m => m.ReferenceId == sale.Id);
        Assert.Equal("IN", mv.Direction);
        Assert.Equal(stored.PaidAmount - stored.ChangeAmount, mv.Amount);

        var qrService = new SaleQrService(new SaleQrRepository(db), new SalesRepository(db), new ProductRepository(db));
        // The first call creates the token with the given base URL; the call without a URL must
        // return the same token, so tokens are created once per sale.
        var qr = qrService.GetOrCreateSaleQr(sale, "https://verify.example/v/");
        Assert.Equal(qr.QrToken, qrService.GetOrCreateSaleQr(sale).QrToken);
        // Verification takes the full URL and returns the ticket number, total and items of the
        // stored sale.
        var ok = qrService.VerifySaleQrToken(qr.VerificationUrl);
        Assert.True(ok.IsValid);
        Assert.Equal(sale.DocumentNumber, ok.TicketNumber);
        Assert.Equal(stored.TotalAmount, ok.TotalAmount);
        Assert.Equal(2, ok.Items.Count);
        // Flipping the token's last character must fail verification.
        var altered = qr.QrToken[..^1] + (qr.QrToken[^1] == '0' ? '1' : '0');
        Assert.False(qrService.VerifySaleQrToken(altered).IsValid);
    }

    [Fact]
    public void Held_sales_are_listed_resumed_and_a_refund_puts_stock_back()
    {
        using var t = new TestDatabase();
        var db = t.Db;
        var sales = Sales(db);
        var sessionId = OpenSession(db);
        var coca = Product(db, "BEV-01");
        var choco = Product(db, "SNK-01");

        // HubRevamp BtnHoldSale_Click: the cart is stored as JSON.
        SuspendedSale Hold(params CartItem[] cart) => new()
        {
            TenantId = TenantId, StoreId = StoreId, TerminalId = TerminalId, SessionId = sessionId, UserId = CashierId,
            UserName = "Karim Haddad", CustomerName = "Client Comptoir",
            SubTotal = cart.Sum(i => i.Quantity * i.UnitPrice), TotalAmount = cart.Sum(i => i.TotalLine),
            ItemsJson = System.Text.Json.JsonSerializer.Serialize(cart.ToList())
        };
        var first = Hold(Line(coca, 3));
        sales.SuspendSale(first);
        sales.SuspendSale(Hold(Line(choco, 1)));
        // SuspendSale fills ReferenceNumber with the SUSP- prefix.
        Assert.StartsWith("SUSP-", first.ReferenceNumber);
        Assert.Equal(2, sales.GetSuspendedSales(TerminalId).Count());

        // BtnResumeSpecificSale_Click: the cart comes back from the JSON, then the held sale is deleted.
        var held = sales.GetSuspendedSales(TerminalId).Single(s => s.Id == first.Id);
        // Resuming rebuilds the cart from JSON, then deletes the held row, so the held sale cannot
        // be resumed twice.
        var cart = System.Text.Json.JsonSerializer.Deserialize<List<CartItem>>(held.ItemsJson)!;
        sales.DeleteSuspendedSale(held.Id);
        Assert.Single(sales.GetSuspendedSales(TerminalId));
        sales.SuspendSale(Hold(Line(coca, 1)));   // a new hold after a resume gets a free reference
        // The count back at two shows the new hold was stored beside the surviving one.
        Assert.Equal(2, sales.GetSuspendedSales(TerminalId).Count());

        decimal before = Stock(db, coca.Id);
        // The cart rebuilt from JSON checks out like a live one and takes 3 units off stock.
        var sale = sales.ProcessCheckout(Checkout(sessionId, cart.ToArray()), "CASHIER", false);
        Assert.Equal(before - 3, Stock(db, coca.Id));

        // BtnConfirmRefundSale_Click: the sale is found by its number, then refunded.
        var found = new SalesRepository(db).GetSaleByDocumentNumber(sale.DocumentNumber);
        // The refund puts the 3 units back, marks the sale REFUNDED and writes one OUT movement
        // for the same net cash the sale took in.
        sales.ProcessRefund(found.Id, CashierId, "Karim Haddad", "Produit défectueux");

        Assert.Equal(before, Stock(db, coca.Id));
        Assert.Equal("REFUNDED", new SalesRepository(db).GetSaleDetail(sale.Id).Status);
        var refund = Assert.Single(new CashMovementRepository(db).GetMovementsForSession(sessionId), m => m.Type == "REFUND");
        Assert.Equal("OUT", refund.Direction);
        Assert.Equal(sale.PaidAmount - sale.ChangeAmount, refund.Amount);
    }

    [Fact]
    public void Normal_sale_with_a_customer_is_stored_and_takes_stock_out()
    {
        using var t = new TestDatabase();
        var db = t.Db;
        var customer = new CustomerRepository(db).GetCustomers().Single(c => c.Code == "CLT-002");
        var sandwich = Product(db, "SNK-02");
        decimal before = Stock(db, sandwich.Id);

        // MainWindow_NormalSaleHandlers BtnNormalSaleConfirm_Click, cash, 2 sandwiches.
        decimal ht = Math.Round(sandwich.SellingPrice / (1m + sandwich.TaxRate / 100m), 3);
        decimal totalHt = Math.Round(2 * ht, 3), totalTtc = Math.Round(totalHt * (1m + sandwich.TaxRate / 100m), 3);
        decimal total = totalTtc + 1.000m;   // one stamp, as UpdateNormalSaleTotals shows it
        var saleId = Guid.NewGuid();
        var sale = new Sale
        {
            Id = saleId, TenantId = TenantId, StoreId = StoreId, TerminalId = TerminalId, SessionId = OpenSession(db),
            DocumentNumber = "VNT-" + DateTime.Now.ToString("yyyyMMdd-HHmmss"), CustomerId = customer.Id, CustomerName = customer.Name,
            UserId = CashierId, SubTotal = totalHt, TaxTotal = totalTtc - totalHt, TotalAmount = total, PaidAmount = total,
            Status = "COMPLETED", SaleSource = "NORMAL", PaymentMethod = "CASH", PrimaryPaymentMethod = "CASH", CreatedAt = DateTime.UtcNow,
            Items = new List<SaleItem> { new() { SaleId = saleId, ProductId = sandwich.Id, ProductName = sandwich.Name, Barcode = sandwich.Sku,
                Quantity = 2, UnitPriceHT = ht, TaxRate = sandwich.TaxRate, TotalHT = totalHt, TotalTTC = totalTtc } },
            Payments = new List<SalePayment> { new() { Id = Guid.NewGuid(), SaleId = saleId, Method = "CASH", Amount = total, AmountReceived = total, CreatedAt = DateTime.UtcNow } }
        };
        // SaveSale alone does not move stock on this path; each line is taken out by a separate
        // VENTE movement with a negative quantity.
        new SalesRepository(db).SaveSale(sale);
        foreach (var item in sale.Items)
            new StockRepository(db).RecordMovement(new StockMovement { Id = Guid.NewGuid(), ProductId = item.ProductId, StoreId = StoreId, Type = "VENTE",
                Quantity = -item.Quantity, ReferenceType = "SALE", ReferenceId = saleId, Notes = "Vente Normale " + sale.DocumentNumber, UserId = CashierId, CreatedAt = DateTime.UtcNow });

        // Recording the movement updates the stocks row read here.
        Assert.Equal(before - 2, Stock(db, sandwich.Id));
        var listed = Assert.Single(new SalesRepository(db).GetSales(StoreId, sale.DocumentNumber));
        Assert.Equal(customer.Name, listed.CustomerName);
        Assert.Equal("NORMAL", listed.SaleSource);
        Assert.Equal(total, listed.TotalAmount);
        var stored = new SalesRepository(db).GetSaleDetail(saleId);
        // The detail reports this line's TotalLine as its total before tax.
        Assert.Equal(totalHt, Assert.Single(stored.Items).TotalLine);
        Assert.Equal(total, Assert.Single(stored.Payments).Amount);
        Assert.Contains(new StockRepository(db).GetMovements(StoreId, "VENTE"), m => m.ReferenceId == saleId && m.Quantity == -2);
    }

    [Fact]
    public void Checkout_refuses_an_empty_cart_a_closed_session_an_underpaid_sale_and_a_discount_above_the_role_limit()
    {
        using var t = new TestDatabase();
        var db = t.Db;
        var sales = Sales(db);
        var sessionId = OpenSession(db);
        var coca = Product(db, "BEV-01");

        // An empty cart is refused.
        Assert.Throws<InvalidOperationException>(() => sales.ProcessCheckout(Checkout(sessionId), "CASHIER", false));
        // A session id that is not open is refused.
        Assert.Throws<InvalidOperationException>(() => sales.ProcessCheckout(Checkout(Guid.NewGuid(), Line(coca, 1)), "CASHIER", false));
        var underpaid = Checkout(sessionId, Line(coca, 2));
        // Paying the price of one unit for two is refused as underpaid.
        underpaid.Payments[0].Amount = coca.SellingPrice;
        Assert.Throws<InvalidOperationException>(() => sales.ProcessCheckout(underpaid, "CASHIER", false));

        // Ten units with a discount of the given percentage of their gross value.
        CheckoutRequest Discounted(decimal pct)
        {
            var line = Line(coca, 10);
            line.DiscountAmount = 10 * coca.SellingPrice * pct / 100m;
            return Checkout(sessionId, line);
        }
        // 10 % is over the cashier limit (4.5 % passed in the first test), and 25 % is over the
        // manager limit.
        Assert.Throws<InvalidOperationException>(() => sales.ProcessCheckout(Discounted(10), "CASHIER", false));
        Assert.Throws<InvalidOperationException>(() => sales.ProcessCheckout(Discounted(25), "MANAGER", false));
        var declaredAdmin = Discounted(10);
        declaredAdmin.UserRole = "ADMIN";   // a role named in the request grants nothing
        // The one-argument overload still refuses the 10 % even though the request names ADMIN.
        Assert.Throws<InvalidOperationException>(() => sales.ProcessCheckout(declaredAdmin));
        // The manager's limit admits 10 %: 10 × price × 0.1.
        Assert.Equal(10 * coca.SellingPrice * 0.1m, sales.ProcessCheckout(Discounted(10), "MANAGER", false).DiscountTotal);
        // The approval flag lets the cashier through at 10 %.
        sales.ProcessCheckout(Discounted(10), "CASHIER", true);   // with manager approval
        sales.ProcessCheckout(Discounted(50), "ADMIN", false);
        // An applied promotion exempts only the lines that carry it.
        string promoId, promoName;
        // The first seeded promotion, so the request names a promotion that exists.
        using (var p = db.CreateConnection())
            (promoId, promoName) = p.QueryFirst<(string, string)>("SELECT id, name FROM promotions LIMIT 1");
        var promo = new AppliedPromotionDetail { PromotionId = Guid.Parse(promoId), PromotionName = promoName, DiscountAmount = 1m };
        var manualBesidePromo = Discounted(30);
        manualBesidePromo.AppliedPromotions.Add(promo);
        // The promotion is on the request but not on the line, so the 30 % manual discount is
        // still checked against the cashier limit and refused.
        Assert.Throws<InvalidOperationException>(() => sales.ProcessCheckout(manualBesidePromo, "CASHIER", false));
        var promoted = Discounted(30);
        promoted.Items[0].PromotionName = promoName;
        promoted.AppliedPromotions.Add(promo);
        // With the promotion name on the line, the same 30 % is accepted.
        sales.ProcessCheckout(promoted, "CASHIER", false);

        using var c = db.CreateConnection();
        // Only the four accepted checkouts (manager, approved cashier, admin and promoted) are
        // stored; every refused one left no row.
        Assert.Equal(4, c.ExecuteScalar<int>("SELECT COUNT(*) FROM sales WHERE session_id = @s", new { s = sessionId.ToString() }));
    }

    [Fact]
    public void A_sale_is_refunded_once_only_when_completed_and_stock_never_goes_below_zero()
    {
        using var t = new TestDatabase();
        var db = t.Db;
        var sales = Sales(db);
        var sessionId = OpenSession(db);
        var sandwich = Product(db, "SNK-02");
        decimal stock = Stock(db, sandwich.Id);

        // Selling more than is held leaves 0, not a negative quantity.
        var sale = sales.ProcessCheckout(Checkout(sessionId, Line(sandwich, stock + 5)), "CASHIER", false);
        Assert.Equal(0m, Stock(db, sandwich.Id));

        sales.ProcessRefund(sale.Id, CashierId, "Caissier", "Erreur de saisie");
        // A second refund of the same sale throws.
        Assert.Throws<InvalidOperationException>(() => sales.ProcessRefund(sale.Id, CashierId, "Caissier", "Erreur de saisie"));
        // The refund puts back the full quantity sold, so the stock ends five above where it
        // started.
        Assert.Equal(stock + 5, Stock(db, sandwich.Id));
        Assert.Single(new CashMovementRepository(db).GetMovementsForSession(sessionId), m => m.Type == "REFUND");

        // A credit sale is not COMPLETED: the refund is refused and leaves it as it is.
        var credit = Checkout(sessionId, Line(sandwich, 1));
        // A CREDIT payment stores the sale with CREDIT status rather than COMPLETED.
        credit.Payments[0].Method = "CREDIT";
        var creditSale = sales.ProcessCheckout(credit, "CASHIER", false);
        Assert.Equal("CREDIT", creditSale.Status);
        Assert.Throws<InvalidOperationException>(() => sales.ProcessRefund(creditSale.Id, CashierId, "Caissier", "Annulation"));
        Assert.Equal("CREDIT", new SalesRepository(db).GetSaleDetail(creditSale.Id).Status);
        // The refused refund took nothing back: (stock + 5) − 1 = stock + 4.
        Assert.Equal(stock + 4, Stock(db, sandwich.Id));

        // A recipe sale took its ingredients and a service took nothing: the refund gives back just that.
        var products = new ProductRepository(db);
        // Saves a product with its starting quantity in the test store.
        Product New(string name, string type, decimal qty)
        {
            var p = new Product { Id = Guid.NewGuid(), TenantId = TenantId, Sku = "T-" + name, Name = name, UnitCode = "u", PurchasePrice = 1m, PmpCost = 1m,
                SellingPrice = 5m, TaxRate = 19m, ProductType = type, CurrentStock = qty, IsActive = true, AvailableForSale = true, AvailableInPos = true, TrackStock = true };
            products.SaveProduct(p, StoreId);
            return p;
        }
        // A raw material with 1000 units, a composite with none and a service with none.
        var (flour, pizza, delivery) = (New("Farine", "RawMaterial", 1000m), New("Pizza", "Composite", 0m), New("Livraison", "Service", 0m));
        products.SaveRecipe(new ProductRecipe { Id = Guid.NewGuid(), CompositeProductId = pizza.Id, Items = { new ProductRecipeItem { IngredientProductId = flour.Id, Quantity = 200m } } });
        // Each pizza takes 200 flour, so two take 400 and leave 600; the composite and the service
        // keep 0.
        var recipeSale = sales.ProcessCheckout(Checkout(sessionId, Line(pizza, 2), Line(delivery, 1)), "CASHIER", false);
        Assert.Equal(600m, Stock(db, flour.Id));
        sales.ProcessRefund(recipeSale.Id, CashierId, "Caissier", "Erreur de saisie");
        // The refund returns the 400 flour and nothing to the pizza or the service.
        Assert.Equal((1000m, 0m, 0m), (Stock(db, flour.Id), Stock(db, pizza.Id), Stock(db, delivery.Id)));
    }

    [Fact]
    public void First_start_on_a_clean_seed_writes_the_accounts_and_a_session_then_the_admin_signs_in_and_sells()
    {
        using var t = new TestDatabase();
        var path = Path.Combine(t.Folder, "clean.db");
        // The clean seed leaves every listed business table empty.
        var db = new SqliteDatabaseContext(path, forceCleanFactorySeed: true);
        using (var c = db.CreateConnection())
            foreach (var table in new[] { "users", "products", "customers", "suppliers", "promotions", "orders", "deliveries", "sales", "cash_sessions", "fleet_vehicles" })
                Assert.Equal(0, c.ExecuteScalar<int>($"SELECT COUNT(*) FROM {table}"));

        // The MainWindow constructor, as App builds the services.
        UserService Users(SqliteDatabaseContext d) => new(new UserRepository(d), new RoleAndPermissionRepository(d), new AuditRepository(d), new SecurityPolicyRepository(d));
        CashSession Start(SqliteDatabaseContext d)
        {
            var users = Users(d);
            // Default accounts are created only when the tenant has no users, so a later start
            // cannot overwrite a changed password.
            if (!users.GetUsers(TenantId).Any()) users.EnsureDefaultUsers(TenantId);
            // An active session on the terminal is reused; otherwise one is opened with 150.0 in
            // the drawer.
            return new CashSessionRepository(d).GetActiveSession(TerminalId)
                ?? new CashSessionService(d, new CashSessionRepository(d), new CashMovementRepository(d), new AuditRepository(d))
                    .OpenSession(TenantId, StoreId, 150.0m, TerminalId, CashierId, "Caissier Démo", "Ouverture session au démarrage");
        }
        var session = Start(db);
        Assert.Equal(150.0m, session.OpeningAmount);
        // The default accounts' passwords and PINs are stored hashed, never as typed.
        using (var c = db.CreateConnection())
            Assert.Equal(0, c.ExecuteScalar<int>("SELECT COUNT(*) FROM users WHERE password_hash IN ('admin123', '1234', 'manager123', 'stock123', 'commercial123') OR pin_code_hash IN ('1234', '0000', '1111', '2222', '3333')"));

        // The login view's demo button: admin:admin123.
        var (ok, message, admin) = Users(db).Authenticate("admin", "admin123", TenantId, TerminalId);
        Assert.True(ok, message);

        // As BtnSaveProductModal_Click saves a new article, then ProcessPayment("CASH") for the signed-in user.
        var p = new Product { Id = Guid.NewGuid(), TenantId = TenantId, Sku = "ART-01", Name = "Article", SellingPrice = 11.9m, PurchasePrice = 6m, TaxRate = 19m,
            CurrentStock = 10m, IsActive = true, AvailableForSale = true, AvailableInPos = true, TrackStock = true };
        new ProductRepository(db).SaveProduct(p, StoreId);
        var req = Checkout(session.Id, Line(Product(db, "ART-01"), 2));
        (req.UserName, req.UserRole) = (admin.DisplayName ?? admin.Username, admin.RoleId);
        var sale = Sales(db).ProcessCheckout(req, admin.RoleId, admin.RoleId.ToUpper().Contains("ADMIN"));
        Assert.Equal("COMPLETED", new SalesRepository(db).GetSaleDetail(sale.Id).Status);
        // 10 in stock − 2 sold = 8.
        Assert.Equal(8m, Stock(db, p.Id));

        // A changed password survives the next start, which reuses the open session.
        Assert.True(Users(db).ChangePassword(admin.Id, "nouveau9", "nouveau9", admin.Id, "Admin", TerminalId).Success);
        // Reopening the same file with forceCleanFactorySeed set again keeps the existing rows, so
        // the same session comes back and the new password still works.
        Assert.Equal(session.Id, Start(new SqliteDatabaseContext(path, forceCleanFactorySeed: true)).Id);
        Assert.True(Users(db).Authenticate("admin", "nouveau9", TenantId, TerminalId).Success);
    }
}
