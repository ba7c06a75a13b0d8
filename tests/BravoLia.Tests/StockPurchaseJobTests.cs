/*
 * Runs the purchasing, stock, promotion and loyalty services against a fresh SQLite database for
 * each test, and checks the stock, balances, statuses and points that result. Each test opens its
 * own TestDatabase and builds repositories and services directly on its Db, so no state passes
 * from one test to another. The static helpers create products, suppliers, stock services,
 * promotions and carts, all under the same fixed tenant, store, terminal and cashier, so every
 * read filtered by StoreId finds what was written. Inside a test the calls form a chain, and each
 * assertion depends on the quantities and balances left by the steps before it, so the steps must
 * keep their order.
 */
using BravoLia.Application;
using BravoLia.Core.Models;
using BravoLia.Persistence;
using BravoLia.Persistence.Repositories;
using Dapper;
using Xunit;

namespace BravoLia.Tests;

/// <summary>
/// Purchasing, catalogue and stock, promotions, loyalty, each run through
/// the services as MainWindow holds them (App.ConfigureServices) on a fresh database.
/// </summary>
public class StockPurchaseJobTests
{
    // MainWindow's fixed tenant, store, terminal and cashier.
    private static readonly Guid TenantId = Guid.Parse("11111111-1111-1111-1111-111111111111");
    /// <summary>
    /// Every product, document, movement and cart uses this store id, and StockOf reads stock
    /// through it. A row saved under another store id is not seen by these reads.
    /// </summary>
    private static readonly Guid StoreId = Guid.Parse("22222222-2222-2222-2222-222222222222");
    private static readonly Guid TerminalId = Guid.Parse("33333333-3333-3333-3333-333333333333");
    private static readonly Guid CashierId = Guid.Parse("55555555-5555-5555-5555-555555555555");

    /// <summary>
    /// Gives each product a SKU of "T-" plus six hex characters from a new Guid, so several
    /// products made in one test get different codes. When no category is given, CategoryId is
    /// Guid.Empty. Stock tracking and all sale flags are on.
    /// </summary>
    private static Product NewProduct(ProductRepository repo, string name, decimal stock, decimal minStock = 5m,
        string type = "Simple", decimal price = 5m, decimal cost = 2m, Guid? categoryId = null, Guid? brandId = null, string unitCode = "u")
    {
        // As BtnSaveProductModal_Click builds a new article.
        var p = new Product
        {
            Id = Guid.NewGuid(), TenantId = TenantId, Sku = "T-" + Guid.NewGuid().ToString("N")[..6], Name = name,
            CategoryId = categoryId ?? Guid.Empty, BrandId = brandId, UnitCode = unitCode,
            PurchasePrice = cost, PmpCost = cost, SellingPrice = price, TaxRate = 19m, ProductType = type,
            CurrentStock = stock, MinStock = minStock, MaxStock = 100m,
            IsActive = true, AvailableForSale = true, AvailableInPos = true, TrackStock = true
        };
        repo.SaveProduct(p, StoreId);
        return p;
    }

    /// <summary>
    /// Reads the saved value back through the repository rather than using the in-memory Product,
    /// so the caller sees what the services wrote. The null-forgiving operator means a product
    /// missing from the store throws instead of returning a value.
    /// </summary>
    private static decimal StockOf(ProductRepository repo, Guid productId) => repo.GetProductById(productId, StoreId)!.CurrentStock;

    /// <summary>
    /// All four constructor arguments share the one database context that the caller passes in.
    /// </summary>
    private static StockService NewStockService(SqliteDatabaseContext db) =>
        new(db, new ProductRepository(db), new StockRepository(db), new SyncQueueRepository(db));

    private static Supplier NewSupplier(SupplierService suppliers)
    {
        var s = new Supplier { Id = Guid.NewGuid(), TenantId = TenantId, Name = "Fournisseur Essai", Phone = "+216 70 000 000", TaxNumber = "1234567A" };
        suppliers.SaveSupplier(s);
        return suppliers.GetSupplierById(s.Id)!;
    }

    /// <summary>
    /// Walks one product through order, receipt, invoice, payment and return. Stock goes 10, 10,
    /// 15, 20, 17 and the supplier balance goes 0, 12.9, 0, -6.
    /// </summary>
    [Fact]
    public void Purchase_order_receipt_invoice_payment_and_supplier_return()
    {
        // Disposing at the end of the method clears the SQLite pools and deletes the temp folder.
        using var t = new TestDatabase();
        var products = new ProductRepository(t.Db);
        var suppliers = new SupplierService(new SupplierRepository(t.Db));
        var purchases = new PurchaseService(new PurchaseRepository(t.Db));
        var supplier = NewSupplier(suppliers);
        Assert.StartsWith("FRN-", supplier.Code);
        var product = NewProduct(products, "Lait Essai", stock: 10m);

        // BC: an order, no stock effect.
        var order = new PurchaseOrder
        {
            Id = Guid.NewGuid(), TenantId = TenantId, StoreId = StoreId, DocumentNumber = "BC-T-1", SupplierId = supplier.Id,
            SupplierName = supplier.Name, UserId = CashierId, SubTotal = 10m, TaxTotal = 1.9m, TotalAmount = 12.9m, Status = "CONFIRMéE",
            ExpectedDelivery = DateTime.Today.AddDays(30), CreatedAt = DateTime.UtcNow,
            Items = { new PurchaseOrderItem { ProductId = product.Id, ProductName = product.Name, Quantity = 5m, UnitPrice = 2m, TaxRate = 19m, TotalLine = 11.9m } }
        };
        purchases.SavePurchaseOrder(order);
        Assert.Single(purchases.GetPurchaseOrderDetail(order.Id)!.Items);
        Assert.Contains(purchases.GetPurchaseOrders(StoreId), o => o.DocumentNumber == "BC-T-1");
        Assert.Equal(10m, StockOf(products, product.Id));

        // BR: the receipt brings the goods in.
        purchases.SavePurchaseReceipt(new PurchaseReceipt
        {
            Id = Guid.NewGuid(), TenantId = TenantId, StoreId = StoreId, PurchaseOrderId = order.Id, DocumentNumber = "BR-T-1",
            SupplierId = supplier.Id, SupplierName = supplier.Name, UserId = CashierId, SubTotal = 10m, TaxTotal = 1.9m,
            TotalAmount = 11.9m, Status = "REÇU", CreatedAt = DateTime.UtcNow,
            Items = { new PurchaseReceiptItem { ProductId = product.Id, ProductName = product.Name, Quantity = 5m, UnitPrice = 2m, TaxRate = 19m, TotalLine = 11.9m } }
        });
        // The receipt adds its 5 units: 10 + 5 = 15.
        Assert.Equal(15m, StockOf(products, product.Id));
        Assert.Contains(purchases.GetPurchaseReceipts(StoreId), r => r.DocumentNumber == "BR-T-1");

        // FA unpaid: the supplier owes the total (with the 1.000 stamp); the invoice enters stock too.
        var invoice = new PurchaseInvoice
        {
            Id = Guid.NewGuid(), TenantId = TenantId, StoreId = StoreId, DocumentNumber = "FA-T-1", SupplierId = supplier.Id,
            SupplierName = supplier.Name, SupplierTaxNumber = supplier.TaxNumber, SubTotal = 10m, TaxTotal = 1.9m, StampTax = 1m,
            TotalAmount = 12.9m, PaidAmount = 0m, Status = "NON_PAYÉE", DueDate = DateTime.Today.AddDays(30), UserId = CashierId,
            CreatedAt = DateTime.UtcNow,
            Items = { new PurchaseInvoiceItem { ProductId = product.Id, ProductName = product.Name, Quantity = 5m, UnitPrice = 2m, TaxRate = 19m, TaxAmount = 1.9m, TotalLine = 11.9m } }
        };
        // The invoice also adds its 5 units, separately from the receipt: 15 + 5 = 20. The amount
        // owed is TotalAmount minus PaidAmount, 12.9 − 0 = 12.9, where 12.9 = 10 subtotal + 1.9
        // tax + 1 stamp.
        purchases.SavePurchaseInvoice(invoice);
        Assert.Equal(20m, StockOf(products, product.Id));
        Assert.Equal(12.9m, suppliers.GetSupplierById(supplier.Id)!.BalanceDue);

        // BtnPayPurchaseInvoice_Click: one cash payment of the whole debt.
        var listed = purchases.GetPurchaseInvoices(StoreId).Single(i => i.Id == invoice.Id);
        // The amount comes from the listed invoice: 12.9 − 0 = 12.9, which clears the debt in one
        // payment.
        purchases.SaveSupplierPayment(new SupplierPayment
        {
            Id = Guid.NewGuid(), TenantId = TenantId, StoreId = StoreId, SupplierId = listed.SupplierId, PurchaseInvoiceId = listed.Id,
            Method = "ESPÈCES", Amount = listed.TotalAmount - listed.PaidAmount, Reference = "Règlement Facture " + listed.DocumentNumber,
            PaymentDate = DateTime.UtcNow, UserId = CashierId, CreatedAt = DateTime.UtcNow
        });
        // Once PaidAmount reaches TotalAmount, the stored status is expected to be "PAYÉE" and
        // BalanceDue to be back at 0.
        var paid = purchases.GetPurchaseInvoiceDetail(invoice.Id)!;
        Assert.Equal(paid.TotalAmount, paid.PaidAmount);
        Assert.Equal("PAYÉE", paid.Status);
        Assert.Equal(0m, suppliers.GetSupplierById(supplier.Id)!.BalanceDue);
        Assert.Single(purchases.GetSupplierPayments(StoreId, supplier.Id));

        // RF: the return takes stock out and credits the supplier account.
        purchases.SaveSupplierReturn(new SupplierReturn
        {
            Id = Guid.NewGuid(), TenantId = TenantId, StoreId = StoreId, DocumentNumber = "RF-T-1", SupplierId = supplier.Id,
            SupplierName = supplier.Name, UserId = CashierId, Reason = "Retour marchandise", TotalRefunded = 6m,
            ActionTaken = "AVOIR_FOURNISSEUR", CreatedAt = DateTime.UtcNow,
            Items = { new SupplierReturnItem { ProductId = product.Id, ProductName = product.Name, Quantity = 3m, UnitPrice = 2m, TotalLine = 6m } }
        });
        // The return takes 3 of the 20 units out, leaving 17, and a 6 credit takes the balance
        // from 0 to −6. A credit in the supplier's favour shows as a negative balance.
        Assert.Equal(17m, StockOf(products, product.Id));
        Assert.Contains(purchases.GetSupplierReturns(StoreId), r => r.DocumentNumber == "RF-T-1");
        Assert.Equal(-6m, suppliers.GetSupplierById(supplier.Id)!.BalanceDue);
        // The arrays are compared in order, so the account entries must come back in the order
        // they were written: invoice, payment, credit note.
        Assert.Equal(new[] { "FACTURE_ACHAT", "PAIEMENT", "AVOIR_FOURNISSEUR" },
            purchases.GetSupplierAccountEntries(supplier.Id).Select(e => e.DocumentType).ToArray());
    }

    /// <summary>
    /// Covers an invoice paid in part at entry, later instalments, automatic numbering, and
    /// deactivating a supplier.
    /// </summary>
    [Fact]
    public void Purchase_rules_partial_payments_numbering_and_deactivation()
    {
        using var t = new TestDatabase();
        var products = new ProductRepository(t.Db);
        var suppliers = new SupplierService(new SupplierRepository(t.Db));
        var purchases = new PurchaseService(new PurchaseRepository(t.Db));
        var supplier = NewSupplier(suppliers);
        // Opening stock is 0 with a cost of 4, so the first entry sets the cost on its own.
        var product = NewProduct(products, "Farine Essai", stock: 0m, cost: 4m);

        // Paid 40 of 100 at entry: only the unpaid 60 is owed, and the payment is listed.
        var invoice = new PurchaseInvoice
        {
            Id = Guid.NewGuid(), TenantId = TenantId, StoreId = StoreId, SupplierId = supplier.Id, SupplierName = supplier.Name,
            TotalAmount = 100m, PaidAmount = 40m, Status = "PARTIELLE", DueDate = DateTime.Today, UserId = CashierId,
            Items = { new PurchaseInvoiceItem { ProductId = product.Id, ProductName = product.Name, Quantity = 10m, UnitPrice = 7m } }
        };
        purchases.SavePurchaseInvoice(invoice);
        // This is the first purchase invoice in a new database, so it gets sequence 1, padded to
        // six digits after the current year.
        Assert.Equal($"FA-{DateTime.Now.Year}-000001", invoice.DocumentNumber);
        // Only the unpaid part is owed: 100 − 40 = 60.
        Assert.Equal(60m, suppliers.GetSupplierById(supplier.Id)!.BalanceDue);
        // The 40 paid at entry is stored as a supplier payment of its own, and it is the only one
        // so far.
        Assert.Equal(40m, purchases.GetSupplierPayments(StoreId, supplier.Id).Single().Amount);
        // PMP: a first entry at 7.000 against an empty stock costs 7.000.
        Assert.Equal(7m, products.GetProductById(product.Id, StoreId)!.PmpCost);

        // A part payment leaves it PARTIELLE, the rest makes it PAYÉE.
        void Pay(decimal amount) => purchases.SaveSupplierPayment(new SupplierPayment
        {
            TenantId = TenantId, StoreId = StoreId, SupplierId = supplier.Id, PurchaseInvoiceId = invoice.Id, Method = "CHEQUE", Amount = amount, UserId = CashierId
        });
        // Paid so far is 40 + 20 = 60, which is less than 100, so the status stays "PARTIELLE".
        Pay(20m);
        Assert.Equal("PARTIELLE", purchases.GetPurchaseInvoiceDetail(invoice.Id)!.Status);
        // Paid so far is 60 + 40 = 100, equal to the total, so the status becomes "PAYÉE".
        Pay(40m);
        var settled = purchases.GetPurchaseInvoiceDetail(invoice.Id)!;
        Assert.Equal(("PAYÉE", 100m), (settled.Status, settled.PaidAmount));
        Assert.Equal(0m, suppliers.GetSupplierById(supplier.Id)!.BalanceDue);
        // The last account entry's running balance is 60 − 20 − 40 = 0.
        Assert.Equal(0m, purchases.GetSupplierAccountEntries(supplier.Id).Last().BalanceAfter);

        // A deactivated supplier leaves the active list but stays readable.
        suppliers.DeactivateSupplier(supplier.Id);
        // Without arguments, GetSuppliers leaves out inactive suppliers.
        Assert.DoesNotContain(suppliers.GetSuppliers(), s => s.Id == supplier.Id);
        // The first argument is null, and includeInactive brings the deactivated supplier back
        // into the list.
        Assert.Contains(suppliers.GetSuppliers(null, includeInactive: true), s => s.Id == supplier.Id);
    }

    /// <summary>
    /// Saves a category, brand and unit, moves stock out and back in around the minimum threshold,
    /// then makes pizzas from a recipe and counts packs from their components.
    /// </summary>
    [Fact]
    public void Catalogue_saved_movement_low_stock_alert_fabrication_and_pack()
    {
        using var t = new TestDatabase();
        var products = new ProductRepository(t.Db);
        var stockRepo = new StockRepository(t.Db);
        var stock = NewStockService(t.Db);

        // Category, brand and unit as their modals save them.
        var cat = new Category { Id = Guid.NewGuid(), TenantId = TenantId, Code = "ESS", Name = "Catégorie Essai", SortOrder = 1, IsActive = true };
        products.SaveCategory(cat);
        var brand = new Brand { Id = Guid.NewGuid(), TenantId = TenantId, Code = "BRD", Name = "Marque Essai", Country = "Tunisie", IsActive = true };
        products.SaveBrand(brand);
        var unit = new Unit { Id = Guid.NewGuid(), TenantId = TenantId, Code = "BTL", Name = "Bouteille", Symbol = "btl", ConversionRate = 1m, IsActive = true };
        products.SaveUnit(unit);

        var product = NewProduct(products, "Jus Essai", stock: 10m, minStock: 5m, categoryId: cat.Id, brandId: brand.Id, unitCode: "BTL");
        // The search text is the product's name, and Single requires exactly one match in the
        // store.
        var listed = stock.GetCatalog(StoreId, "Jus Essai").Single();
        Assert.Equal(("Catégorie Essai", "BTL", 10m), (listed.CategoryName, listed.UnitCode, listed.CurrentStock));
        Assert.Equal(1, products.GetBrands().Single(b => b.Id == brand.Id).ProductCount);
        Assert.Equal(1, products.GetUnits().Single(u => u.Id == unit.Id).ProductCount);
        Assert.Equal(1, products.GetCategories().Single(c => c.Id == cat.Id).ProductCount);

        // BtnConfirmStockAdjustment_Click: a "Sortie" of 7 with a positive quantity.
        stock.RecordMovement(StoreId, product.Id, "SORTIE", 7m, 2m, "AJUSTEMENT_DIRECT", Guid.NewGuid(), CashierId, "Casse");
        // SORTIE sets the direction even though the quantity is positive: 10 − 7 = 3.
        Assert.Equal(3m, StockOf(products, product.Id));
        Assert.Contains(stockRepo.GetMovements(StoreId, "SORTIE"), m => m.ProductId == product.Id);
        // 3 is below the minimum of 5, so an alert is expected. The alert's ProductId is cast to
        // string and compared with the id as text.
        Assert.Contains(stockRepo.GetLowStockAlerts(StoreId), a => (string)a.ProductId == product.Id.ToString());

        // An entry brings it back above the threshold.
        stock.RecordMovement(StoreId, product.Id, "ENTREE", 10m, 2m, "AJUSTEMENT_DIRECT", Guid.NewGuid(), CashierId, "Réassort");
        Assert.Equal(13m, StockOf(products, product.Id));
        Assert.DoesNotContain(stockRepo.GetLowStockAlerts(StoreId), a => (string)a.ProductId == product.Id.ToString());

        // Recipe (BtnSaveRecipeModal_Click) then fabrication (BtnSubmitFabricationOrder_Click).
        var flour = NewProduct(products, "Farine Essai", stock: 1000m, type: "RawMaterial", cost: 0.002m);
        // Raw materials with small unit costs, so that fabrication cost can be checked exactly.
        var cheese = NewProduct(products, "Fromage Essai", stock: 100m, type: "RawMaterial", cost: 0.02m);
        // The composite starts at zero, so after fabrication its stock equals the quantity made.
        var pizza = NewProduct(products, "Pizza Essai", stock: 0m, type: "Composite", price: 12m);
        // One pizza uses 200 units of flour and 10 of cheese, with a yield of 1.
        var recipe = new ProductRecipe
        {
            Id = Guid.NewGuid(), TenantId = TenantId, CompositeProductId = pizza.Id, Name = "Recette Pizza Essai", YieldQuantity = 1m,
            Items =
            {
                new ProductRecipeItem { RawMaterialId = flour.Id, RawMaterialName = flour.Name, Quantity = 200m, UnitCost = 0.002m },
                new ProductRecipeItem { RawMaterialId = cheese.Id, RawMaterialName = cheese.Name, Quantity = 10m, UnitCost = 0.02m }
            }
        };
        // The estimated cost per pizza is the sum of the cost of each recipe line.
        recipe.EstimatedUnitCost = recipe.Items.Sum(i => i.TotalCost);
        products.SaveRecipe(recipe);
        Assert.Equal(2, products.GetRecipeForProduct(pizza.Id)!.Items.Count);
        // The limit is the scarcest ingredient: min(1000 / 200, 100 / 10) = min(5, 10) = 5.
        Assert.Equal(5m, stock.CalculateMaxFabricable(pizza.Id, StoreId));

        // Making 2 pizzas uses 400 flour and 20 cheese, leaving 600 and 80, and adds 2 pizzas. The
        // cost is 400 × 0.002 + 20 × 0.02 = 0.8 + 0.4 = 1.2.
        var fab = stock.LaunchFabrication(StoreId, pizza.Id, 2m, CashierId, "Sami Exemple", "Fabrication atelier");
        Assert.Equal(600m, StockOf(products, flour.Id));
        Assert.Equal(80m, StockOf(products, cheese.Id));
        Assert.Equal(2m, StockOf(products, pizza.Id));
        Assert.Equal(1.2m, fab.TotalCost);
        // The saved order lists one item for each ingredient consumed.
        Assert.Equal(2, products.GetFabricationOrders(StoreId).Single(o => o.Id == fab.Id).Items.Count);

        // BtnSavePackModal_Click: a pack of one pizza and two juices.
        var pack = new Product { Id = Guid.NewGuid(), TenantId = TenantId, ProductType = "Pack", Sku = "PCK-123", Name = "Menu Essai", SellingPrice = 15m, TaxRate = 19m, TrackStock = false };
        // The pack itself has TrackStock off. Its available count is worked out from its
        // components.
        products.SavePack(pack, new List<PackItem>
        {
            new() { ComponentProductId = pizza.Id, ComponentName = pizza.Name, Quantity = 1m, UnitSellingPrice = 12m },
            new() { ComponentProductId = product.Id, ComponentName = product.Name, Quantity = 2m, UnitSellingPrice = 5m }
        }, StoreId);
        // Pack stock is min(2 pizzas / 1, 13 juices / 2) rounded down, which is min(2, 6) = 2.
        Assert.Equal(2, products.GetPackItems(pack.Id, StoreId).Count());
        // Two pizzas and 13 juices make two packs.
        Assert.Equal(2m, stock.GetPacks(StoreId).Single(p => p.Id == pack.Id).CurrentStock);
    }

    /// <summary>
    /// Checks refused fabrications, a loss percentage on ingredients, stock rows in a second store,
    /// and the zero floor on removals.
    /// </summary>
    [Fact]
    public void Stock_rules_fabrication_shortage_is_refused_whole_and_stock_never_goes_below_zero()
    {
        using var t = new TestDatabase();
        var products = new ProductRepository(t.Db);
        var stock = NewStockService(t.Db);
        var flour = NewProduct(products, "Farine Essai", stock: 1000m, type: "RawMaterial");
        var salt = NewProduct(products, "Sel Essai", stock: 5m, type: "RawMaterial");
        var bread = NewProduct(products, "Pain Essai", stock: 0m, type: "Composite");

        // The composite has no recipe yet, so fabrication is refused.
        Assert.Throws<InvalidOperationException>(() => stock.LaunchFabrication(StoreId, bread.Id, 1m, CashierId, "x"));   // no recipe
        // One loaf uses 100 flour and 2 salt. With only 5 salt, at most 2 loaves can be made.
        products.SaveRecipe(new ProductRecipe
        {
            Id = Guid.NewGuid(), CompositeProductId = bread.Id,
            Items = { new ProductRecipeItem { IngredientProductId = flour.Id, Quantity = 100m }, new ProductRecipeItem { IngredientProductId = salt.Id, Quantity = 2m } }
        });
        // A quantity of zero is refused even though a recipe now exists.
        Assert.Throws<InvalidOperationException>(() => stock.LaunchFabrication(StoreId, bread.Id, 0m, CashierId, "x"));   // quantity 0
        // 3 loaves need 6 salt, and only 5 are in stock, so the whole request fails with a "Stock
        // insuffisant" message.
        var ex = Assert.Throws<InvalidOperationException>(() => stock.LaunchFabrication(StoreId, bread.Id, 3m, CashierId, "x"));
        Assert.Contains("Stock insuffisant", ex.Message);
        // The flour taken before the salt ran short is given back with the rolled-back transaction.
        Assert.Equal((1000m, 5m, 0m), (StockOf(products, flour.Id), StockOf(products, salt.Id), StockOf(products, bread.Id)));
        // After the failure, no fabrication order was saved.
        Assert.Empty(products.GetFabricationOrders(StoreId));

        // A loss percent is consumed on top: 2 × 100 g × 1.10 = 220 g.
        products.SaveRecipe(new ProductRecipe
        {
            Id = products.GetRecipeForProduct(bread.Id)!.Id, CompositeProductId = bread.Id,
            Items = { new ProductRecipeItem { IngredientProductId = flour.Id, Quantity = 100m, LossPercent = 10m } }
        });
        // With the loss, each loaf needs 110 flour: 1000 / 110 = 9.09, rounded down to 9. Salt no
        // longer limits the count, so the resave under the same recipe Id replaced the old item
        // list.
        Assert.Equal(9m, stock.CalculateMaxFabricable(bread.Id, StoreId));   // 1000 g / 110 g, not 10
        // 2 loaves × 110 = 220 flour used, so 1000 − 220 = 780.
        stock.LaunchFabrication(StoreId, bread.Id, 2m, CashierId, "x");
        Assert.Equal(780m, StockOf(products, flour.Id));

        // A purchase into a store with no stock row for the product creates the row.
        var shop2 = new Store { TenantId = TenantId, Code = "MAG-02", Name = "Magasin Deux", Address = "Sfax", Phone = "" };
        // The second store is saved before it receives any movement.
        new StoreRepository(t.Db).SaveStore(shop2);
        // A movement type of PURCHASE into a store that has no stock row for the product creates
        // that row.
        stock.RecordMovement(shop2.Id, flour.Id, "PURCHASE", 12m, 0.002m, "AJUSTEMENT_DIRECT", Guid.NewGuid(), CashierId);
        // Reading through the second store's id shows 12, separate from the 780 held in the main
        // store.
        Assert.Equal(12m, products.GetProductById(flour.Id, shop2.Id)!.CurrentStock);

        // A removal larger than the stock stops at zero.
        stock.RecordMovement(StoreId, salt.Id, "SORTIE", 8m, 0m, "AJUSTEMENT_DIRECT", Guid.NewGuid(), CashierId);
        // Taking 8 from 5 is expected to leave 0, not −3.
        Assert.Equal(0m, StockOf(products, salt.Id));
    }

    /// <summary>
    /// The offer is valid from one day before now to ten days after, stackable, with priority 0
    /// unless a value is given.
    /// </summary>
    private static Promotion Promo(string name, string type, decimal value, int priority = 0) => new()
    {
        Id = Guid.NewGuid(), TenantId = TenantId, Name = name, PromoType = type, Value = value, Priority = priority,
        StartDate = DateTime.UtcNow.AddDays(-1), EndDate = DateTime.UtcNow.AddDays(10), IsStackable = true
    };

    /// <summary>
    /// UnitPrice and OriginalUnitPrice both start at the product's selling price, with no discount
    /// on the line.
    /// </summary>
    private static CartItem Line(Product p, decimal qty) => new() { Product = p, Quantity = qty, UnitPrice = p.SellingPrice, OriginalUnitPrice = p.SellingPrice };

    /// <summary>
    /// A PARTICULIER customer group at the fixed store and terminal, with an optional code. The
    /// time is taken at the moment of building.
    /// </summary>
    private static CartEvaluationRequest Cart(string? code, params CartItem[] items) => new()
    {
        // As UpdateTotals builds it for a walk-in customer.
        TenantId = TenantId, StoreId = StoreId, TerminalId = TerminalId, CustomerGroup = "PARTICULIER", PromoCode = code,
        Items = items.ToList(), EvaluationTime = DateTime.UtcNow
    };

    /// <summary>
    /// Checks automatic, targeted and code-only offers on one cart, then runs a checkout and checks
    /// that each use of an offer is counted.
    /// </summary>
    [Fact]
    public void Promotions_change_the_cart_total_and_their_usage_is_counted()
    {
        using var t = new TestDatabase();
        var db = t.Db;
        var products = new ProductRepository(db);
        var promoRepo = new PromotionRepository(db);
        var promotions = new PromotionService(promoRepo, new PromotionEngine(promoRepo), new AuditRepository(db));
        // Carts stay under 15 DT, below the two seeded demo offers.
        var juice = NewProduct(products, "Jus Essai", stock: 20m, price: 5m);
        // Water at 1.000 keeps the cart under 15 DT.
        var water = NewProduct(products, "Eau Essai", stock: 20m, price: 1m);

        // An automatic 10% that applies to the whole cart.
        var percent = Promo("Remise 10%", "PERCENT", 10m);
        // Its value is 0 because the discount comes from the free unit. The ids in
        // ApplicableProductsJson limit the offer to water.
        var bxgy = Promo("2 achetées 1 offerte", "BUY_X_GET_Y", 0m);
        bxgy.MinQuantity = 2m; bxgy.GetQuantityY = 1m; bxgy.TargetType = "PRODUCTS";
        // A JSON array that holds one id string, the water's id.
        bxgy.ApplicableProductsJson = $"[\"{water.Id}\"]";
        var coded = Promo("Code ESSAI2", "FIXED_AMOUNT", 2m);
        // Not automatic, so this offer is applied only when the cart carries its code.
        coded.Code = "ESSAI2"; coded.RequiresCode = true; coded.IsAutomatic = false;
        // Each save also passes the user id, a name and the terminal as text.
        foreach (var p in new[] { percent, bxgy, coded }) promotions.SavePromotion(p, CashierId, "Caissier", TerminalId.ToString());

        // 2 × 5.000 + 3 × 1.000 = 13.000: 10% gives 1.300, the third water is free (1.000).
        var noCode = promotions.EvaluateCart(Cart(null, Line(juice, 2m), Line(water, 3m)));
        // Gross amount is 2 × 5 + 3 × 1 = 13.
        Assert.Equal(13m, noCode.TotalGrossAmount);
        // 10% of 13 is 1.3, plus one free water at 1, gives 2.3.
        Assert.Equal(2.3m, noCode.TotalDiscountAmount);
        // Both offers have priority 0, and the names are expected in this order.
        Assert.Equal(new[] { "Remise 10%", "2 achetées 1 offerte" }, noCode.AppliedPromotions.Select(a => a.PromotionName).ToArray());
        // Juice's share is 2.3 − 1.3 = 1.0, its 10% of 10.
        Assert.Equal(1.3m, noCode.LineItemDiscounts[water.Id].TotalDiscount);   // 0.300 + 1.000

        // The code-only offer needs its code (any case).
        Assert.Equal(2.3m, promotions.EvaluateCart(Cart("AUTRE", Line(juice, 2m), Line(water, 3m))).TotalDiscountAmount);
        var withCode = promotions.EvaluateCart(Cart("essai2", Line(juice, 2m), Line(water, 3m)));
        Assert.Equal(4.3m, withCode.TotalDiscountAmount);

        // UpdateTotals writes each line's share onto the cart; ProcessPayment passes the applied
        // offers to the checkout, which counts each use.
        var lines = new List<CartItem> { Line(juice, 2m), Line(water, 3m) };
        // The line discounts are keyed by product id, so each cart line takes the share that
        // belongs to its product.
        foreach (var l in lines) l.DiscountAmount = withCode.LineItemDiscounts[l.Product.Id].TotalDiscount;
        // A cash session is opened with 100 in the drawer, because the checkout needs its id.
        var session = new CashSessionService(db, new CashSessionRepository(db), new CashMovementRepository(db), new AuditRepository(db))
            .OpenSession(TenantId, StoreId, 100m, TerminalId, CashierId, "Caissier");
        var sales = new SalesService(db, products, new StockRepository(db), new CashMovementRepository(db),
            new SuspendedSaleRepository(db), new SyncQueueRepository(db), new AuditRepository(db));
        // 13 − 4.3 = 8.7 is paid in cash, exactly equal to the total.
        decimal total = 13m - withCode.TotalDiscountAmount;
        sales.ProcessCheckout(new CheckoutRequest
        {
            TenantId = TenantId, StoreId = StoreId, TerminalId = TerminalId, SessionId = session.Id, UserId = CashierId, UserName = "Caissier",
            UserRole = "ADMIN", CustomerName = "Client Passager", PromoCode = "essai2", Items = lines,
            Payments = { new SalePayment { Method = "CASH", Amount = total } }, AppliedPromotions = withCode.AppliedPromotions,
            SubTotal = 13m, DiscountTotal = withCode.TotalDiscountAmount, TotalAmount = total, PaidAmount = total
        }, "ADMIN", true);
        // The code offer was applied once in the checkout and gave 2.
        Assert.Equal(1, promotions.GetById(coded.Id)!.TimesUsed);
        Assert.Equal(2m, promotions.GetById(coded.Id)!.TotalDiscountGiven);
        // One usage for each of the three offers applied in the checkout. The EvaluateCart calls
        // before it recorded none.
        Assert.Equal(3, promotions.GetUsages().Count());
    }

    /// <summary>
    /// Checks which offers are refused and why, priority between non-stackable offers,
    /// deactivation, an incomplete buy-X-get-Y, and the cap at the cart total.
    /// </summary>
    [Fact]
    public void Promotion_rules_expired_planned_limits_thresholds_and_stacking()
    {
        using var t = new TestDatabase();
        var products = new ProductRepository(t.Db);
        var promoRepo = new PromotionRepository(t.Db);
        // No audit repository is passed here.
        var promotions = new PromotionService(promoRepo, new PromotionEngine(promoRepo));
        var juice = NewProduct(products, "Jus Essai", stock: 20m, price: 5m);
        // 2 × 5.000 = 10.000, used by every evaluation below.
        var cart = Cart(null, Line(juice, 2m));   // 10.000 DT

        var expired = Promo("Expirée", "PERCENT", 50m);
        // The validity window ended yesterday.
        expired.StartDate = DateTime.UtcNow.AddDays(-10); expired.EndDate = DateTime.UtcNow.AddDays(-1);
        var planned = Promo("Planifiée", "PERCENT", 50m);
        // The validity window starts tomorrow.
        planned.StartDate = DateTime.UtcNow.AddDays(1);
        var usedUp = Promo("Épuisée", "PERCENT", 50m);
        usedUp.UsageLimit = 1;
        var minSpend = Promo("Dès 12 DT", "FIXED_AMOUNT", 3m);
        // 12 is above the 10.000 cart, so this offer cannot apply.
        minSpend.MinSpend = 12m;
        foreach (var p in new[] { expired, planned, usedUp, minSpend }) promotions.SavePromotion(p);
        promotions.RecordUsage(new PromotionUsage { TenantId = TenantId, PromotionId = usedUp.Id, PromotionName = usedUp.Name, UserId = CashierId, UsedAt = DateTime.UtcNow });
        // After saving with a past end date, the stored status reads "EXPIREE".
        Assert.Equal("EXPIREE", promotions.GetById(expired.Id)!.Status);

        var result = promotions.EvaluateCart(cart);
        // Every offer is refused, so the discount is zero.
        Assert.Equal(0m, result.TotalDiscountAmount);
        // The seeded demo offers are refused too (their minimum spend is above 10.000).
        Assert.Empty(result.AppliedPromotions);
        // The four offers made here must all be among the rejections. The rejected set may hold
        // more entries, such as the seeded offers.
        Assert.Subset(result.RejectedPromotions.Select(r => r.PromotionName).ToHashSet(), new HashSet<string> { "Expirée", "Planifiée", "Épuisée", "Dès 12 DT" });
        // The rejection reason for the expired offer starts with a fixed phrase.
        Assert.StartsWith("Offre expirée", result.RejectedPromotions.Single(r => r.PromotionName == "Expirée").Reason);

        // Two non-stackable offers: the one of higher priority (lower number) wins, the other is blocked.
        var first = Promo("Priorité 1", "PERCENT", 10m, priority: 1); first.IsStackable = false;
        var second = Promo("Priorité 2", "FIXED_AMOUNT", 1m, priority: 2); second.IsStackable = false;
        promotions.SavePromotion(first); promotions.SavePromotion(second);
        var stacked = promotions.EvaluateCart(cart);
        Assert.Equal(1m, stacked.TotalDiscountAmount);
        Assert.Equal("Priorité 1", stacked.AppliedPromotions.Single().PromotionName);
        Assert.Contains(stacked.RejectedPromotions, r => r.PromotionName == "Priorité 2");

        // A deactivated offer is no longer evaluated.
        promotions.ToggleActive(first.Id, false);
        // With the priority-1 offer off, the priority-2 offer is no longer blocked.
        Assert.Equal("Priorité 2", promotions.EvaluateCart(cart).AppliedPromotions.Single().PromotionName);

        // Buy 2 get 1 with only 2 units: the pack is incomplete, nothing is free.
        promotions.ToggleActive(second.Id, false);
        // No TargetType is set. Two are bought and one is free, which takes 3 units, and the cart
        // has only 2.
        var bxgy = Promo("2+1", "BUY_X_GET_Y", 0m);
        bxgy.MinQuantity = 2m; bxgy.GetQuantityY = 1m;
        promotions.SavePromotion(bxgy);
        Assert.Equal(0m, promotions.EvaluateCart(cart).TotalDiscountAmount);
        // Two stackable 60% offers never take more than the 10.000 cart.
        promotions.SavePromotion(Promo("60% A", "PERCENT", 60m));
        promotions.SavePromotion(Promo("60% B", "PERCENT", 60m));
        Assert.Equal(10m, promotions.EvaluateCart(cart).TotalDiscountAmount);
    }

    /// <summary>
    /// Earns points under a spend-bonus rule, moves up a tier, then spends points on a reward.
    /// </summary>
    [Fact]
    public void Loyalty_points_from_the_rules_tier_change_and_reward_redeemed()
    {
        using var t = new TestDatabase();
        var loyaltyRepo = new LoyaltyRepository(t.Db);
        var customers = new CustomerRepository(t.Db);
        // The service reads and writes points through both repositories.
        var loyalty = new LoyaltyService(loyaltyRepo, customers);
        // The customer starts at BRONZE with no points.
        var customer = new Customer { Id = Guid.NewGuid(), TenantId = TenantId, Name = "Client Fidélité Essai", Phone = "+216 20 000 000", CustomerType = "PARTICULIER", LoyaltyTierName = "BRONZE" };
        customers.SaveCustomer(customer);
        // A spend bonus of 20 points from 50 DT.
        loyalty.SaveRule(new LoyaltyRule { TenantId = TenantId, Name = "Bonus 50 DT", RuleType = "SPEND_BONUS", Multiplier = 1m, BonusPoints = 20, MinSpend = 50m });

        // 60.9 is at least 50, so the bonus applies. The expected 80 equals 60 whole dinars plus
        // the 20 bonus points.
        var first = loyalty.ProcessSaleLoyalty(customer.Id, 60.9m);
        Assert.Equal((80, 80, "BRONZE"), first);
        // 30 is below the 50 minimum, so no bonus: 80 + 30 = 110 points.
        var second = loyalty.ProcessSaleLoyalty(customer.Id, 30m);
        // Reaching 110 points moves the customer from BRONZE up to SILVER.
        Assert.Equal((30, 110, "SILVER"), second);   // seeded SILVER tier from 100 points
        // The new total and tier are also expected in the saved customer record.
        var stored = customers.GetCustomerById(customer.Id);
        Assert.Equal((110, "SILVER"), (stored.LoyaltyPoints, stored.LoyaltyTierName));

        // The seeded 100-point reward.
        var reward = loyalty.GetRewards().Single(r => r.PointsCost == 100);
        // 110 − 100 = 10 points remain after the reward.
        Assert.True(loyalty.RedeemReward(customer.Id, reward.Id));
        Assert.Equal(10, customers.GetCustomerById(customer.Id).LoyaltyPoints);
        // 10 points are less than the reward's cost of 100, so it is refused.
        Assert.False(loyalty.RedeemReward(customer.Id, reward.Id));   // 10 points are short
        // A refused redemption takes no points.
        Assert.Equal(10, customers.GetCustomerById(customer.Id).LoyaltyPoints);

        // Points earned are 80 + 30 = 110. Points spent are only the 100 of the redemption that
        // succeeded.
        var history = loyalty.GetCustomerHistory(customer.Id).ToList();
        Assert.Equal(110, history.Sum(h => h.PointsEarned));
        Assert.Equal(100, history.Sum(h => h.PointsSpent));
    }

    /// <summary>
    /// Checks that unknown customers and tiny sales give no points, that a weekday multiplier
    /// doubles points, and that an unknown reward is refused.
    /// </summary>
    [Fact]
    public void Loyalty_rules_no_points_for_nothing_unknown_customer_or_reward_and_card_follows()
    {
        using var t = new TestDatabase();
        var loyaltyRepo = new LoyaltyRepository(t.Db);
        var customers = new CustomerRepository(t.Db);
        var loyalty = new LoyaltyService(loyaltyRepo, customers);
        // This customer has no CustomerType set.
        var customer = new Customer { Id = Guid.NewGuid(), TenantId = TenantId, Name = "Client Carte Essai", Phone = "+216 20 000 001", LoyaltyTierName = "BRONZE" };
        customers.SaveCustomer(customer);
        loyalty.SaveCard(new LoyaltyCard { TenantId = TenantId, CardNumber = "FID-ESSAI-1", CustomerId = customer.Id, Tier = "BRONZE", Status = "ACTIVE" });

        // An unknown customer gets zero points and the BRONZE tier, and nothing is stored.
        Assert.Equal((0, 0, "BRONZE"), loyalty.ProcessSaleLoyalty(Guid.NewGuid(), 100m));   // unknown customer
        // 0.9 is below one dinar, so it earns 0 points.
        Assert.Equal((0, 0, "BRONZE"), loyalty.ProcessSaleLoyalty(customer.Id, 0.9m));      // under one dinar
        // Neither zero-point call wrote a history entry.
        Assert.Empty(loyalty.GetCustomerHistory(customer.Id));

        // A day multiplier for today doubles the base points; the card keeps pace with the customer.
        var today = DateTime.UtcNow.ToString("dddd", new System.Globalization.CultureInfo("fr-FR"));
        // The rule's DayOfWeek is today's weekday written in French, taken from the UTC date.
        loyalty.SaveRule(new LoyaltyRule { TenantId = TenantId, Name = "Jour double", RuleType = "DAY_MULTIPLIER", Multiplier = 2m, DayOfWeek = today });
        // 20.5 gives 20 base points, doubled to 40. This database has no spend-bonus rule.
        Assert.Equal(40, loyalty.ProcessSaleLoyalty(customer.Id, 20.5m).PointsEarned);
        // The card's current and lifetime points both follow the 40 earned.
        var card = loyalty.GetCardByCustomerId(customer.Id)!;
        Assert.Equal((40, 40), (card.CurrentPoints, card.LifetimePoints));

        // A reward id that does not exist is refused.
        Assert.False(loyalty.RedeemReward(customer.Id, Guid.NewGuid()));   // unknown reward
        // The refused redemption leaves the 40 points as they were.
        Assert.Equal(40, customers.GetCustomerById(customer.Id).LoyaltyPoints);
    }
}
