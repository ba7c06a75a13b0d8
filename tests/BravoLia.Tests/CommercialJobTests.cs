/*
 * Drives the commercial, order and customer services end to end, checking stock, document statuses
 * and customer debt after each step. Each test opens its own TestDatabase, so the seeded products,
 * customers and open cash session start from the same state every time. The helpers build the
 * services, look up seeded products, read stock, and create invoices and payments the way the UI
 * handlers do. Each helper call builds new repositories over the same context, so state passes
 * between steps only through the database. Stock is read from the stocks table with Dapper, so the
 * checks do not go through the repositories under test.
 */
using BravoLia.Application;
using BravoLia.Core.Models;
using BravoLia.Persistence;
using BravoLia.Persistence.Repositories;
using Dapper;
using Xunit;

namespace BravoLia.Tests;

/// <summary>Commercial documents, customer orders, customers.</summary>
public class CommercialJobTests
{
    /// <summary>
    /// Ids shared by every test. TenantId, StoreId and TerminalId must match the seeded rows,
    /// because products, stock and the active cash session are all looked up by them.
    /// </summary>
    static readonly Guid TenantId = Guid.Parse("11111111-1111-1111-1111-111111111111");
    static readonly Guid StoreId = Guid.Parse("22222222-2222-2222-2222-222222222222");
    static readonly Guid TerminalId = Guid.Parse("33333333-3333-3333-3333-333333333333");
    static readonly Guid CashierId = Guid.Parse("55555555-5555-5555-5555-555555555555");

    // As App.ConfigureServices builds them.
    static CommercialService Commercial(SqliteDatabaseContext db) =>
        new(new CommercialRepository(db), new AccountingIntegrationService(new CommercialRepository(db)), new ProductRepository(db), new StockRepository(db));
    /// <summary>
    /// SalesService takes the context plus six repositories, each new per call. It writes to the
    /// sync queue and audit tables as well as stock and cash movements.
    /// </summary>
    static SalesService Sales(SqliteDatabaseContext db) => new(db, new ProductRepository(db), new StockRepository(db),
        new CashMovementRepository(db), new SuspendedSaleRepository(db), new SyncQueueRepository(db), new AuditRepository(db));
    /// <summary>
    /// OrderService gets a full SalesService and a CommercialRepository. That is how paying an
    /// order in full can end with a linked invoice, as the order test checks.
    /// </summary>
    static OrderService Orders(SqliteDatabaseContext db) => new(new OrderRepository(db), Sales(db), new CommercialRepository(db));
    /// <summary>
    /// Customer debt and the account ledger are read through this service, while invoices that
    /// change debt are saved through CommercialService.
    /// </summary>
    static CustomerService Customers(SqliteDatabaseContext db) => new(new CustomerRepository(db), new LoyaltyRepository(db));

    /// <summary>
    /// Single throws if the SKU is missing from the store's stocked products or appears twice. A
    /// change to the seed data therefore fails here, before any assertion runs.
    /// </summary>
    static Product Product(SqliteDatabaseContext db, string sku) =>
        new ProductRepository(db).GetProductsWithStock(StoreId).Single(p => p.Sku == sku);

    /// <summary>
    /// Ids are stored as text, so both Guids are passed as strings. The query reads the raw
    /// current_quantity, with no reservations taken off.
    /// </summary>
    static decimal Stock(SqliteDatabaseContext db, Guid productId)
    {
        using var c = db.CreateConnection();
        return c.ExecuteScalar<decimal>("SELECT current_quantity FROM stocks WHERE store_id = @s AND product_id = @p",
            new { s = StoreId.ToString(), p = productId.ToString() });
    }

    // A document form line as MainWindow.xaml.CommercialLogic adds it (HT price, tax on top).
    record Line(Product P, decimal Qty)
    {
        /// <summary>
        /// Line total before tax, rounded to three decimals (millimes). For example, 10 × 0.850
        /// gives 8.500.
        /// </summary>
        public decimal Ht => Math.Round(Qty * P.SellingPrice, 3);
        /// <summary>
        /// Tax is computed from the unrounded HT and rounded separately. At 7%, 10 × 0.850 × 0.07
        /// gives 0.595, so the line adds 9.095 to the document.
        /// </summary>
        public decimal Tax => Math.Round(Qty * P.SellingPrice * (P.TaxRate / 100), 3);
    }

    // MainWindow.DocumentSaveAndCustomers SaveCreatedDocument("FACTURE") with a paid amount typed in the form.
    static Invoice NewInvoice(SqliteDatabaseContext db, Customer cust, decimal paidInput, params Line[] lines)
    {
        // The document total is the sum of HT, plus the sum of tax, plus a fixed 1.000 stamp tax,
        // rounded to three decimals. One line of 8.500 HT and 0.595 tax gives 10.095.
        decimal total = Math.Round(lines.Sum(l => l.Ht) + lines.Sum(l => l.Tax) + 1.000m, 3);
        // The number counts the store's existing invoices plus one, padded to six digits: with one
        // invoice already saved it ends in -000002. PaidAmount is capped at the total. The status
        // follows the paid input: 5 against 10.095 gives PAYÉE_PARTIEL, 0 gives NON_PAYÉE, and
        // anything at or above the total gives PAYÉE.
        var inv = new Invoice
        {
            Id = Guid.NewGuid(), TenantId = TenantId, StoreId = StoreId, DocumentNumber = $"FAC-{DateTime.Now.Year}-{Commercial(db).GetInvoices(StoreId).Count() + 1:D6}",
            CustomerId = cust.Id, CustomerName = cust.Name, CustomerTaxNumber = cust.TaxId,
            SubTotal = lines.Sum(l => l.Ht), TaxTotal = lines.Sum(l => l.Tax), StampTax = 1.000m, TotalAmount = total,
            PaidAmount = Math.Min(paidInput, total),
            Status = (paidInput >= total && total > 0m) ? "PAYÉE" : (paidInput > 0m ? "PAYÉE_PARTIEL" : "NON_PAYÉE"),
            DueDate = DateTime.UtcNow.AddDays(30), UserId = CashierId,
            Items = lines.Select(l => new InvoiceItem { ProductId = l.P.Id, ProductName = l.P.Name, Quantity = l.Qty, UnitPrice = l.P.SellingPrice, TaxRate = l.P.TaxRate, TaxAmount = l.Tax, TotalLine = l.Ht }).ToList()
        };
        // A payment row is added only when something was paid, using the same capped amount, so
        // the sum of Payments equals PaidAmount.
        if (paidInput > 0m)
            inv.Payments.Add(new InvoicePayment { Id = Guid.NewGuid(), InvoiceId = inv.Id, Method = "ESPÈCES", Amount = Math.Min(paidInput, total), Reference = $"REG-{DateTime.UtcNow:yyyyMMdd}", UserId = CashierId });
        Commercial(db).SaveInvoice(inv, true);
        return inv;
    }

    // MainWindow.ViewsAndTemplateHandlers BtnPayInvoice_Click: one cash payment of what remains.
    static void PayRemaining(SqliteDatabaseContext db, Invoice inv) =>
        Commercial(db).RecordInvoicePayment(inv.Id, new InvoicePayment { Id = Guid.NewGuid(), InvoiceId = inv.Id, Method = "CASH",
            Amount = inv.TotalAmount - inv.PaidAmount, Reference = "Règlement Facture " + inv.DocumentNumber, PaymentDate = DateTime.UtcNow, UserId = CashierId });

    /// <summary>
    /// Follows a quote to a delivery note and then an invoice, making sure stock moves exactly
    /// once. The quote moves nothing, the delivery note takes the goods, and re-saving it or
    /// invoicing it takes nothing more. The credit note puts the goods back. PayRemaining pays
    /// TotalAmount minus PaidAmount from the in-memory invoice, so it must receive the object as
    /// NewInvoice saved it.
    /// </summary>
    [Fact]
    public void Quote_becomes_delivery_note_then_invoice_and_the_other_documents_are_saved_and_listed()
    {
        using var t = new TestDatabase();
        var db = t.Db;
        var svc = Commercial(db);
        var cust = Customers(db).GetCustomers().Single(c => c.Code == "CLT-003");
        var eau = Product(db, "BEV-02");
        var croissant = Product(db, "ALM-01");
        // Baselines, so every stock assertion is relative to the seed and not to fixed quantities.
        decimal eauBefore = Stock(db, eau.Id), croissantBefore = Stock(db, croissant.Id);

        // SaveCreatedDocument("DEVIS")
        var lines = new[] { new Line(eau, 10), new Line(croissant, 4) };
        var quote = new Quote
        {
            Id = Guid.NewGuid(), TenantId = TenantId, StoreId = StoreId, DocumentNumber = $"DEV-{DateTime.Now.Year}-000001",
            CustomerId = cust.Id, CustomerName = cust.Name, SubTotal = lines.Sum(l => l.Ht), TaxTotal = lines.Sum(l => l.Tax),
            TotalAmount = Math.Round(lines.Sum(l => l.Ht + l.Tax), 3), Status = "VALIDÉ", ValidUntil = DateTime.UtcNow.AddDays(30), UserId = CashierId,
            Items = lines.Select(l => new QuoteItem { ProductId = l.P.Id, ProductName = l.P.Name, Quantity = l.Qty, UnitPrice = l.P.SellingPrice, TaxRate = l.P.TaxRate, TotalLine = l.Ht }).ToList()
        };
        svc.SaveQuote(quote);
        // A saved quote is not a stock movement.
        Assert.Equal(eauBefore, Stock(db, eau.Id));

        // BtnConvertQuoteToBL_Click, then BtnConvertBLToInvoice_Click
        var bl = svc.ConvertQuoteToDeliveryNote(quote.Id, CashierId);
        // Conversion numbers the delivery note with a BL- prefix, marks the single quote
        // TRANSFORMÉ_BL, and takes out 10 eau and 4 croissants.
        Assert.StartsWith("BL-", bl.DocumentNumber);
        Assert.Equal("TRANSFORMÉ_BL", Assert.Single(svc.GetQuotes(StoreId)).Status);
        Assert.Equal(eauBefore - 10, Stock(db, eau.Id));
        Assert.Equal(croissantBefore - 4, Stock(db, croissant.Id));
        // Saved again after a status change: its lines leave stock only once.
        bl.Status = "LIVRÉ";
        // Re-saving with true after a status change leaves eau at eauBefore − 10. The service must
        // recognise lines already taken out and not deduct them again.
        svc.SaveDeliveryNote(bl, true);
        Assert.Equal(eauBefore - 10, Stock(db, eau.Id));
        // Invoicing the delivery note marks it FACTURÉ, links the invoice through DeliveryNoteId
        // and copies both lines, without touching stock.
        var fromBl = svc.ConvertDeliveryNoteToInvoice(bl.Id, CashierId);
        Assert.Equal(eauBefore - 10, Stock(db, eau.Id));
        Assert.Equal("FACTURÉ", svc.GetDeliveryNoteDetail(bl.Id).Status);
        var blInvoice = svc.GetInvoiceDetail(fromBl.Id);
        Assert.Equal(bl.Id, blInvoice.DeliveryNoteId);
        Assert.Equal(quote.TotalAmount + 1.000m, blInvoice.TotalAmount);
        Assert.Equal(2, blInvoice.Items.Count);

        // An invoice typed in the form with a first payment, then BtnPayInvoice_Click for the rest.
        var inv = NewInvoice(db, cust, 5m, new Line(eau, 2));
        // The typed invoice takes 2 more eau: −10 − 2 = −12. With 5 paid against a larger total,
        // it is saved as partly paid.
        Assert.Equal(eauBefore - 12, Stock(db, eau.Id));
        // The remaining payment closes the invoice. It now holds two payments, the 5 from the form
        // and the rest, which sum exactly to TotalAmount.
        PayRemaining(db, inv);
        var paid = svc.GetInvoiceDetail(inv.Id);
        Assert.Equal(paid.TotalAmount, paid.PaidAmount);
        Assert.Equal("PAYÉE", paid.Status);
        Assert.Equal(2, paid.Payments.Count);
        Assert.Equal(paid.TotalAmount, paid.Payments.Sum(p => p.Amount));

        // BtnCreateCreditNote_Click on the invoice of the delivery note: stock comes back.
        var cn = svc.CreateCreditNoteFromInvoice(fromBl.Id, "Avoir sur facture " + fromBl.DocumentNumber, true, CashierId);
        // A credit note with the restock flag set marks the source invoice AVOIRISÉE and returns
        // the 10 eau of the delivery note: −12 + 10 = −2. It also returns the 4 croissants,
        // bringing them back to croissantBefore.
        Assert.Equal("AVOIRISÉE", svc.GetInvoiceDetail(fromBl.Id).Status);
        Assert.Equal(eauBefore - 2, Stock(db, eau.Id));

        // SaveCreatedDocument("BON_SORTIE") and ("RETOUR")
        svc.SaveStockOutNote(new StockOutNote
        {
            Id = Guid.NewGuid(), TenantId = TenantId, StoreId = StoreId, DocumentNumber = $"BS-{DateTime.Now.Year}-000001", Beneficiary = cust.Name,
            Reason = "USAGE_INTERNE", StartDate = DateTime.Now, EndDate = DateTime.Now.AddDays(7), TotalCostPmp = croissant.SellingPrice, UserId = CashierId,
            Items = { new StockOutNoteItem { ProductId = croissant.Id, ProductName = croissant.Name, Quantity = 1, UnitCostPmp = croissant.SellingPrice, TotalCost = croissant.SellingPrice } }
        });
        // The return restocks its RESTOCK line of 2 eau.
        svc.SaveCustomerReturn(new ReturnRecord
        {
            Id = Guid.NewGuid(), TenantId = TenantId, StoreId = StoreId, DocumentNumber = $"RET-{DateTime.Now.Year}-000001", CustomerName = cust.Name,
            Reason = "Emballage abîmé", TotalRefunded = 2.142m, ActionTaken = "AVOIR", UserId = CashierId,
            Items = { new ReturnItem { ProductId = eau.Id, ProductName = eau.Name, Quantity = 2, UnitPrice = eau.SellingPrice, RestockAction = "RESTOCK" } }
        });
        // Croissants went −4 on delivery, +4 on the credit note and −1 on the stock-out note,
        // ending at croissantBefore − 1.
        Assert.Equal(croissantBefore - 1, Stock(db, croissant.Id));
        // Eau goes −2 + 2 from the return, back to eauBefore.
        Assert.Equal(eauBefore, Stock(db, eau.Id));

        Assert.Equal(cn.DocumentNumber, Assert.Single(svc.GetCreditNotes(StoreId)).DocumentNumber);
        Assert.Equal("USAGE_INTERNE", Assert.Single(svc.GetStockOutNotes(StoreId)).Reason);
        Assert.Equal("AVOIR", Assert.Single(svc.GetCustomerReturns(StoreId)).ActionTaken);
        // Both invoices stay listed: the one from the delivery note, which now has a credit note,
        // and the typed one.
        Assert.Equal(2, svc.GetInvoices(StoreId).Count());
    }

    /// <summary>
    /// Takes an order from draft to delivered with the service's transitions, then pays it at the
    /// till the way the UI does. It checks reservations, the status history, the event log and that
    /// stock falls only once.
    /// </summary>
    [Fact]
    public void Customer_order_goes_through_its_statuses_is_paid_at_the_till_and_logs_its_events()
    {
        using var t = new TestDatabase();
        var db = t.Db;
        var orders = Orders(db);
        var cust = Customers(db).GetCustomers().Single(c => c.Code == "CLT-002");
        var espresso = Product(db, "BEV-03");
        decimal before = Stock(db, espresso.Id);

        var order = new Order
        {
            TenantId = TenantId, StoreId = StoreId, OrderType = "COMMANDE_CLIENT", CustomerId = cust.Id, CustomerName = cust.Name,
            SubTotal = 3 * espresso.SellingPrice, TotalAmount = 3 * espresso.SellingPrice, Status = "BROUILLON", PaymentStatus = "NON_PAYE",
            DeliveryStatus = "AUCUNE", UserId = CashierId, UserName = "Caissier",
            Items = { new OrderItem { ProductId = espresso.Id, Sku = espresso.Sku, ProductName = espresso.Name, Quantity = 3, UnitPrice = espresso.SellingPrice, TaxRate = espresso.TaxRate, TotalLine = 3 * espresso.SellingPrice } }
        };
        // The order is created without a number; saving assigns one with a CMD- prefix and writes
        // it back onto the object.
        orders.SaveOrder(order);
        Assert.StartsWith("CMD-", order.OrderNumber);

        // Confirming creates exactly one reservation, in ACTIVE status, for the order's single
        // line.
        orders.ConfirmOrder(order.Id, CashierId, "Caissier");
        Assert.Equal("ACTIVE", Assert.Single(orders.GetOrderDetail(order.Id).Reservations).Status);
        orders.StartPreparation(order.Id, CashierId, "Caissier");
        orders.MarkOrderReady(order.Id, CashierId, "Caissier");
        // Delivery consumes the reservation. ReadyAt, set when the order was marked ready, is
        // kept.
        orders.MarkDelivered(order.Id, CashierId, "Caissier");
        var delivered = orders.GetOrderDetail(order.Id);
        Assert.Equal("LIVRÉE", delivered.Status);
        Assert.Equal("CONSUMED", Assert.Single(delivered.Reservations).Status);
        Assert.NotNull(delivered.ReadyAt);

        // MainWindow.PosOrderSearch BtnOpenOrderCardInPos_Click loads the order in the till, then
        // MainWindow.PosPaymentAndReceipt ProcessPayment sells it and pays the order.
        var sessionId = new CashSessionRepository(db).GetActiveSession(TerminalId).Id;
        // Writes an OrderEvent for each till step. These events are separate from the status
        // history the service keeps.
        void Log(string action, string oldStatus, string newStatus) =>
            orders.LogOrderEvent(new OrderEvent { OrderId = order.Id, UserId = CashierId.ToString(), UserName = "Caissier", Role = "CAISSIER", DeviceId = "POS-CAISSE-01", Action = action, OldStatus = oldStatus, NewStatus = newStatus, CreatedAt = DateTime.UtcNow });
        Log("CHARGEMENT_CAISSE", delivered.Status, "EN_COURS_CAISSE");
        // The cart is rebuilt from the order lines. Prices and tax rates come from the order, not
        // the current catalogue.
        var cart = delivered.Items.Select(it => new CartItem
        {
            Product = new Product { Id = it.ProductId, Name = it.ProductName, Sku = it.Sku, SellingPrice = it.UnitPrice, TaxRate = it.TaxRate },
            Quantity = it.Quantity, UnitPrice = it.UnitPrice, OriginalUnitPrice = it.UnitPrice, TaxRate = it.TaxRate
        }).ToList();
        // Tax-included total, paid in full in cash. For 3 × 2.500 that is 7.500, with SubTotal,
        // TotalAmount and PaidAmount all equal.
        decimal totalTtc = cart.Sum(i => i.Quantity * i.UnitPrice);
        var sale = Sales(db).ProcessCheckout(new CheckoutRequest
        {
            TenantId = TenantId, StoreId = StoreId, TerminalId = TerminalId, SessionId = sessionId, UserId = CashierId, UserRole = "CASHIER",
            CustomerId = cust.Id, CustomerName = cust.Name, Items = cart, Payments = { new SalePayment { Method = "CASH", Amount = totalTtc } },
            SubTotal = totalTtc, TotalAmount = totalTtc, PaidAmount = totalTtc
        }, "CASHIER", false);
        // Paying the full amount against the sale's document number sets PAYE, closes the order as
        // TERMINÉE and links an invoice, which must load through CommercialService.
        orders.ProcessOrderPayment(order.Id, totalTtc, "ESPÈCES", sale.DocumentNumber, CashierId, "Caissier");
        Log("PAIEMENT_CAISSE", "EN_COURS_CAISSE", "TERMINÉE");

        // Stock is down by 3 in total after consumption and checkout, so the quantity leaves only
        // once.
        Assert.Equal(before - 3, Stock(db, espresso.Id));
        var done = orders.GetOrderDetail(order.Id);
        Assert.Equal("TERMINÉE", done.Status);
        Assert.Equal("PAYE", done.PaymentStatus);
        Assert.Equal(totalTtc, done.PaidAmount);
        Assert.NotNull(done.LinkedInvoiceId);
        Assert.NotNull(Commercial(db).GetInvoiceDetail(done.LinkedInvoiceId!.Value));
        // The history keeps an entry for every recorded step, including LIVRÉE twice before
        // TERMINÉE. Changing the payment path changes this list.
        Assert.Equal(new[] { "BROUILLON", "CONFIRMÉE", "EN_PRÉPARATION", "PRÊTE", "LIVRÉE", "LIVRÉE", "TERMINÉE" }, done.StatusHistory.Select(h => h.NewStatus));
        // Only the two events logged by Log appear. The service's own status changes do not write
        // OrderEvents.
        Assert.Equal(new[] { "CHARGEMENT_CAISSE", "PAIEMENT_CAISSE" }, orders.GetOrderEvents(order.Id).Select(e => e.Action));
    }

    /// <summary>
    /// A credit sale and an unpaid invoice raise the debt, a full settlement clears it, and the
    /// dossier gathers sales, invoices and ledger entries.
    /// </summary>
    [Fact]
    public void Customer_credit_sale_raises_debt_settlement_lowers_it_and_the_dossier_lists_it()
    {
        using var t = new TestDatabase();
        var db = t.Db;
        var customers = Customers(db);

        // MainWindow.cs: a new professional customer.
        var cust = new Customer
        {
            Id = Guid.NewGuid(), TenantId = TenantId, Code = $"CLT-{customers.GetCustomers().Count() + 1:D3}", Name = "Boulangerie Essai",
            CustomerType = "PROFESSIONNEL", TaxId = "1234567A", Phone = "+216 00 000 009", MaxCreditLimit = 2000m, LoyaltyTierName = "BRONZE", DebtBalance = 0m, IsActive = true
        };
        // The code is the customer count plus one, padded to three digits: with three customers it
        // is CLT-004. The search by name below then finds the new row.
        customers.SaveCustomer(cust);
        Assert.Contains(customers.GetCustomers("Boulangerie"), c => c.Id == cust.Id);

        // BtnNormalSaleConfirm_Click with "À Crédit": 20.000 TTC, 5.000 deposit.
        var eau = Product(db, "BEV-02");
        var saleId = Guid.NewGuid();
        // The balance due is the total minus the deposit and becomes the debt added by hand below.
        decimal total = 20.001m, deposit = 5m, balanceDue = total - deposit;
        new SalesRepository(db).SaveSale(new Sale
        {
            Id = saleId, TenantId = TenantId, StoreId = StoreId, TerminalId = TerminalId, DocumentNumber = "VNT-" + DateTime.Now.ToString("yyyyMMdd-HHmmss"),
            CustomerId = cust.Id, CustomerName = cust.Name, UserId = CashierId, SubTotal = 18.692m, TaxTotal = 1.308m, TotalAmount = total, PaidAmount = deposit,
            Status = "CREDIT", SaleSource = "NORMAL", PaymentMethod = "CREDIT", CreatedAt = DateTime.UtcNow,
            Items = { new SaleItem { SaleId = saleId, ProductId = eau.Id, ProductName = eau.Name, Quantity = 20, UnitPriceHT = 0.935m, TaxRate = 7m, TotalHT = 18.692m, TotalTTC = 20m } },
            Payments = { new SalePayment { Id = Guid.NewGuid(), SaleId = saleId, Method = "CREDIT", Amount = deposit, AmountReceived = deposit, CreatedAt = DateTime.UtcNow } }
        });
        var selected = customers.GetCustomers().Single(c => c.Id == cust.Id);
        // Reloads the customer, adds the balance due and saves, as the form does. GetCustomerById
        // must then return exactly balanceDue.
        selected.DebtBalance += balanceDue;
        customers.SaveCustomer(selected);
        Assert.Equal(balanceDue, customers.GetCustomerById(cust.Id)!.DebtBalance);

        // MainWindow.DocumentSaveAndCustomers: an unpaid invoice adds to the debt with a ledger entry.
        var inv = NewInvoice(db, cust, 0m, new Line(eau, 10));
        // An unpaid invoice (paid 0, NON_PAYÉE) raises the debt by its whole total, stamp
        // included.
        decimal debt = balanceDue + inv.TotalAmount;
        Assert.Equal(debt, customers.GetCustomerById(cust.Id)!.DebtBalance);

        // BtnSettleSelectedCustomer_Click pays the whole balance.
        customers.SettleDebt(cust.Id, debt, "ESPECES", "Règlement intégral comptoir");
        // Settling exactly the debt brings it to 0.
        Assert.Equal(0m, customers.GetCustomerById(cust.Id)!.DebtBalance);

        var dossier = customers.GetCustomerDossier(cust.Id);
        Assert.Equal(cust.Name, dossier.Customer.Name);
        Assert.Equal(saleId, Assert.Single(dossier.Sales).Id);
        Assert.Equal(inv.DocumentNumber, Assert.Single(dossier.Invoices).DocumentNumber);
        // The ledger holds only the invoice entry and the payment entry, in CreatedAt order. The
        // credit sale and the manual debt change wrote none.
        Assert.Equal(new[] { "FACTURE", "PAIEMENT" }, dossier.AccountEntries.OrderBy(e => e.CreatedAt).Select(e => e.DocumentType));
        // The payment entry credits the full amount settled.
        Assert.Equal(debt, dossier.AccountEntries.Single(e => e.DocumentType == "PAIEMENT").CreditAmount);
        Assert.Equal(2, customers.GetCustomerAccountEntries(cust.Id).Count());
    }

    /// <summary>
    /// An overpayment settles an invoice, the debt is clamped at zero, and settling an unknown
    /// customer writes nothing.
    /// </summary>
    [Fact]
    public void A_payment_above_the_amount_due_settles_the_invoice_and_debt_never_goes_below_zero()
    {
        using var t = new TestDatabase();
        var db = t.Db;
        var customers = Customers(db);
        var cust = customers.GetCustomers().Single(c => c.Code == "CLT-002");
        Assert.Equal(0m, cust.DebtBalance);

        var inv = NewInvoice(db, cust, 0m, new Line(Product(db, "BEV-01"), 5));
        Assert.Equal("NON_PAYÉE", inv.Status);
        Assert.Equal(inv.TotalAmount, customers.GetCustomerById(cust.Id)!.DebtBalance);

        // The payment is 10 more than the total. The invoice becomes PAYÉE, the debt stops at 0
        // rather than going to −10, and the ledger credit records the full amount paid.
        Commercial(db).RecordInvoicePayment(inv.Id, new InvoicePayment { InvoiceId = inv.Id, Method = "CASH", Amount = inv.TotalAmount + 10m, UserId = CashierId });
        Assert.Equal("PAYÉE", Commercial(db).GetInvoiceDetail(inv.Id).Status);
        Assert.Equal(0m, customers.GetCustomerById(cust.Id)!.DebtBalance);
        Assert.Equal(inv.TotalAmount + 10m, customers.GetCustomerAccountEntries(cust.Id).Single(e => e.DocumentType == "PAIEMENT").CreditAmount);

        // Settling more than is owed also stops at zero; an unknown customer gets nothing written.
        var pro = customers.GetCustomers().Single(c => c.Code == "CLT-003");
        // Settling 50 more than owed also leaves the debt at 0.
        customers.SettleDebt(pro.Id, pro.DebtBalance + 50m);
        Assert.Equal(0m, customers.GetCustomerById(pro.Id)!.DebtBalance);
        customers.SettleDebt(Guid.NewGuid(), 10m);
        using var c = db.CreateConnection();
        Assert.Equal(2, c.ExecuteScalar<int>("SELECT COUNT(*) FROM customer_account_entries WHERE document_type = 'PAIEMENT'"));
    }

    /// <summary>
    /// Shows that stock never goes below zero, that drafts and NONE return lines move nothing, and
    /// that converting from an unknown source throws.
    /// </summary>
    [Fact]
    public void Documents_take_stock_down_to_zero_at_most_drafts_move_none_and_missing_sources_are_refused()
    {
        using var t = new TestDatabase();
        var db = t.Db;
        var svc = Commercial(db);
        var choco = Product(db, "SNK-01");
        decimal stock = Stock(db, choco.Id);
        // Builds a single-line delivery note for the chocolate at 19% tax with the given quantity
        // and status. Each call gives a new object.
        DeliveryNote Bl(decimal qty, string status) => new()
        {
            TenantId = TenantId, StoreId = StoreId, CustomerName = "Client Destinataire", Status = status, UserId = CashierId,
            Items = { new DeliveryNoteItem { ProductId = choco.Id, ProductName = choco.Name, Quantity = qty, UnitPrice = choco.SellingPrice, TaxRate = 19m, TotalLine = qty * choco.SellingPrice } }
        };

        // Saving with false leaves stock untouched.
        svc.SaveDeliveryNote(Bl(5, "BROUILLON"), false);   // a draft (SaveCreatedDocument isDraft)
        Assert.Equal(stock, Stock(db, choco.Id));
        // Asking for 3 more than is in stock drives stock to 0, not to −3.
        svc.SaveDeliveryNote(Bl(stock + 3, "EN_PRÉPARATION"), true);
        Assert.Equal(0m, Stock(db, choco.Id));

        // Only the RESTOCK line goes back, taking stock from 0 to 4. The NONE line of 2 is
        // ignored.
        svc.SaveCustomerReturn(new ReturnRecord
        {
            TenantId = TenantId, StoreId = StoreId, CustomerName = "Client Magasin", ActionTaken = "AVOIR", UserId = CashierId,
            Items = { new ReturnItem { ProductId = choco.Id, ProductName = choco.Name, Quantity = 4, RestockAction = "RESTOCK" },
                      new ReturnItem { ProductId = choco.Id, ProductName = choco.Name, Quantity = 2, RestockAction = "NONE" } }
        });
        Assert.Equal(4m, Stock(db, choco.Id));
        // Taking 9 out of 4 stops at 0.
        svc.SaveStockOutNote(new StockOutNote
        {
            TenantId = TenantId, StoreId = StoreId, Reason = "USAGE_INTERNE", UserId = CashierId,
            Items = { new StockOutNoteItem { ProductId = choco.Id, ProductName = choco.Name, Quantity = 9 } }
        });
        Assert.Equal(0m, Stock(db, choco.Id));
        // The draft is listed as well as the confirmed note.
        Assert.Equal(2, svc.GetDeliveryNotes(StoreId).Count());

        // Each conversion or credit note from an id with no source document throws
        // InvalidOperationException.
        Assert.Throws<InvalidOperationException>(() => svc.ConvertQuoteToDeliveryNote(Guid.NewGuid(), CashierId));
        Assert.Throws<InvalidOperationException>(() => svc.ConvertDeliveryNoteToInvoice(Guid.NewGuid(), CashierId));
        Assert.Throws<InvalidOperationException>(() => svc.CreateCreditNoteFromInvoice(Guid.NewGuid(), "x", true, CashierId));
    }

    /// <summary>
    /// Covers reservations on a confirmed order, a partial payment that leaves the order open,
    /// cancellation releasing stock, and deletion allowed only for drafts.
    /// </summary>
    [Fact]
    public void A_cancelled_order_frees_its_reserved_stock_a_part_payment_keeps_it_open_and_only_drafts_are_deleted()
    {
        using var t = new TestDatabase();
        var db = t.Db;
        var orders = Orders(db);
        var repo = new OrderRepository(db);
        var coca = Product(db, "BEV-01");
        // Available stock is the quantity net of active reservations. Saving a CONFIRMÉE order
        // lowers it by the 10 ordered.
        decimal available = repo.GetAvailableStock(StoreId, coca.Id);
        Order New(string status) => new()
        {
            TenantId = TenantId, StoreId = StoreId, Status = status, TotalAmount = 10 * coca.SellingPrice, UserId = CashierId, UserName = "Caissier",
            Items = { new OrderItem { ProductId = coca.Id, ProductName = coca.Name, Quantity = 10, UnitPrice = coca.SellingPrice, TotalLine = 10 * coca.SellingPrice } }
        };

        var confirmed = New("CONFIRMÉE");
        orders.SaveOrder(confirmed);
        Assert.Equal(available - 10, repo.GetAvailableStock(StoreId, coca.Id));
        // 5 paid against 10 × the unit price gives PARTIELLEMENT_PAYE. The status stays CONFIRMÉE,
        // and with no sale document (null) no invoice is linked.
        orders.ProcessOrderPayment(confirmed.Id, 5m, "ESPÈCES", null, CashierId, "Caissier");
        var part = orders.GetOrderDetail(confirmed.Id)!;
        Assert.Equal("PARTIELLEMENT_PAYE", part.PaymentStatus);
        Assert.Equal("CONFIRMÉE", part.Status);
        Assert.Null(part.LinkedInvoiceId);
        // A non-draft order cannot be deleted, and DeleteOrder reports this as false rather than
        // throwing.
        Assert.False(orders.DeleteOrder(confirmed.Id));

        // Cancelling sets ANNULÉE, turns the single reservation to RELEASED and brings available
        // stock back to its first value.
        orders.CancelOrder(confirmed.Id, "Client injoignable", CashierId, "Caissier");
        var cancelled = orders.GetOrderDetail(confirmed.Id)!;
        Assert.Equal("ANNULÉE", cancelled.Status);
        Assert.Equal("RELEASED", Assert.Single(cancelled.Reservations).Status);
        Assert.Equal(available, repo.GetAvailableStock(StoreId, coca.Id));

        // A draft has no reservation. Deleting it returns true, and its detail then loads as null.
        var draft = New("BROUILLON");
        orders.SaveOrder(draft);
        Assert.Empty(orders.GetOrderDetail(draft.Id)!.Reservations);
        Assert.True(orders.DeleteOrder(draft.Id));
        Assert.Null(orders.GetOrderDetail(draft.Id));
    }
}
