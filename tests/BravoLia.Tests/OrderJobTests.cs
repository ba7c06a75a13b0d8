/*
 * Exercises OrderService, wired as the application wires it, over a fresh TestDatabase per fact.
 * An order is saved from a form-shaped Order, then its status is advanced. Next it becomes a
 * delivery note that takes stock, is paid in two parts that complete and invoice it, and is
 * refused a second invoice. A 7% order is also converted to a till sale, the search is scoped by
 * tenant, and order numbers must stay unique after a delete. Stock reads the stocks table directly
 * with Dapper to observe the delivery note's effect. FromForm builds and saves a standard delivery
 * order.
 */
using BravoLia.Application;
using BravoLia.Core.Models;
using BravoLia.Persistence;
using BravoLia.Persistence.Repositories;
using Dapper;
using Xunit;

namespace BravoLia.Tests;

/// <summary>The Commandes screen (MainWindow.CustomerOrders): its form, row buttons and modals through OrderService.</summary>
public class OrderJobTests
{
    /// <summary>
    /// The checkout and session lookups need the test database to hold these store, terminal and
    /// cashier rows already.
    /// </summary>
    static readonly Guid TenantId = Guid.Parse("11111111-1111-1111-1111-111111111111");
    static readonly Guid StoreId = Guid.Parse("22222222-2222-2222-2222-222222222222");
    static readonly Guid TerminalId = Guid.Parse("33333333-3333-3333-3333-333333333333");
    static readonly Guid CashierId = Guid.Parse("55555555-5555-5555-5555-555555555555");

    // As App.ConfigureServices builds it.
    static OrderService Orders(SqliteDatabaseContext db) => new(new OrderRepository(db),
        new SalesService(db, new ProductRepository(db), new StockRepository(db), new CashMovementRepository(db),
            new SuspendedSaleRepository(db), new SyncQueueRepository(db), new AuditRepository(db)),
        new CommercialRepository(db));

    /// <summary>
    /// Reads the store's current quantity for one product. Ids are compared as text, so the Guids
    /// are passed through ToString. ExecuteScalar&lt;decimal&gt; returns the first column of the
    /// first row.
    /// </summary>
    static decimal Stock(SqliteDatabaseContext db, Guid productId)
    {
        using var c = db.CreateConnection();
        return c.ExecuteScalar<decimal>("SELECT current_quantity FROM stocks WHERE store_id = @s AND product_id = @p",
            new { s = StoreId.ToString(), p = productId.ToString() });
    }

    // SaveOrderFromForm: one form line (BtnAddOrderFormItem_Click: qty 2, discount 1, TTC rounded to 3)
    // and a delivery fee of 7 on top of the lines.
    static Order FromForm(SqliteDatabaseContext db, string status, out Product p)
    {
        p = new ProductRepository(db).GetProductsWithStock(StoreId).Single(x => x.Sku == "BEV-01");
        // The code uses 19% when the product's rate is zero or negative. The net is two units less
        // the discount of 1: a price of 2.000 gives net 3.000, tax 0.570 and a line TTC of 3.570.
        decimal tax = p.TaxRate > 0 ? p.TaxRate : 19m, net = 2 * p.SellingPrice - 1m;
        var line = new OrderItem { ProductId = p.Id, Sku = p.Sku, ProductName = p.Name, Quantity = 2, UnitPrice = p.SellingPrice, DiscountAmount = 1m,
            TaxRate = tax, TaxAmount = Math.Round(net * tax / 100m, 3), TotalLine = Math.Round(net * (1m + tax / 100m), 3) };
        // TotalAmount is the line TTC plus the delivery fee of 7, while SubTotal stays gross
        // before the discount. With the example above, the order totals 10.570.
        var order = new Order
        {
            TenantId = TenantId, StoreId = StoreId, OrderType = "LIVRAISON", CustomerName = "Client Passager",
            SubTotal = 2 * p.SellingPrice, DiscountTotal = 1m, TaxAmount = line.TaxAmount, DeliveryFee = 7m, TotalAmount = line.TotalLine + 7m,
            PaymentStatus = "NON_PAYE", Status = status, UserId = CashierId, UserName = "Caissier", Items = { line }
        };
        // The callers read OrderNumber from the object passed in, so SaveOrder must write the
        // generated number back into it.
        Orders(db).SaveOrder(order);
        return order;
    }

    [Fact]
    public void An_order_saved_from_the_form_is_advanced_delivered_as_a_BL_paid_in_two_parts_and_invoiced_once()
    {
        using var t = new TestDatabase();
        var orders = Orders(t.Db);
        var order = FromForm(t.Db, "CONFIRMÉE", out var p);
        // Stock is read after the save, so the next change can come only from the delivery note.
        decimal before = Stock(t.Db, p.Id);
        Assert.StartsWith("CMD-", order.OrderNumber);

        // Each call moves the order one step: CONFIRMÉE, then EN_PRÉPARATION, then À_LIVRÉER. Each
        // call returns the new status.
        Assert.Equal("EN_PRÉPARATION", orders.AdvanceOrderStatus(order.Id, CashierId, "Caissier"));
        Assert.Equal("À_LIVRÉER", orders.AdvanceOrderStatus(order.Id, CashierId, "Caissier"));

        // Creating the delivery note must take the line's quantity of 2 out of stock and link the
        // note to the order.
        var bl = orders.CreateDeliveryNoteFromOrder(order.Id, CashierId);
        Assert.Equal(before - 2, Stock(t.Db, p.Id));
        Assert.Equal(bl.Id, orders.GetOrderDetail(order.Id)!.LinkedDeliveryNoteId);

        // Payment modal: a part typed, then "pay all" (what remains due).
        orders.ProcessOrderPayment(order.Id, 5m, "ESPÈCES", null, CashierId, "Caissier");
        var part = orders.GetOrderDetail(order.Id)!;
        Assert.Equal(("À_LIVRÉER", "PARTIELLEMENT_PAYE"), (part.Status, part.PaymentStatus));
        // Paying RemainingAmount settles the balance. That must finish the order as TERMINÉE and
        // PAYE with PaidAmount equal to the total, and it must create the invoice linked through
        // LinkedInvoiceId.
        orders.ProcessOrderPayment(order.Id, part.RemainingAmount, "CARTE", null, CashierId, "Caissier");
        var done = orders.GetOrderDetail(order.Id)!;
        Assert.Equal(("TERMINÉE", "PAYE", order.TotalAmount), (done.Status, done.PaymentStatus, done.PaidAmount));
        Assert.NotNull(new CommercialRepository(t.Db).GetInvoiceDetail(done.LinkedInvoiceId!.Value));

        // The order already has an invoice, so a second one is refused. An unknown order id is
        // refused as well.
        Assert.Throws<InvalidOperationException>(() => orders.CreateInvoiceFromOrder(order.Id, CashierId));
        Assert.Throws<InvalidOperationException>(() => orders.AdvanceOrderStatus(Guid.NewGuid(), CashierId, "Caissier"));

        // Converted to a till sale, a 7% line keeps its own rate: 10.700 TTC carries 0.700 of tax.
        var eau = new ProductRepository(t.Db).GetProductsWithStock(StoreId).Single(x => x.Sku == "BEV-02");
        // Prices here include tax: 10.7 / 1.07 = 10, which leaves 0.7 of tax at the line's own 7%
        // rather than a default rate.
        var o7 = new Order { TenantId = TenantId, StoreId = StoreId, CustomerName = "Client Passager", Status = "CONFIRMÉE", SubTotal = 10.7m, TaxAmount = 0.7m, TotalAmount = 10.7m, UserId = CashierId, UserName = "Caissier",
            Items = { new OrderItem { ProductId = eau.Id, ProductName = eau.Name, Quantity = 1, UnitPrice = 10.7m, TaxRate = 7m, TaxAmount = 0.7m, TotalLine = 10.7m } } };
        orders.SaveOrder(o7);
        var session = new CashSessionRepository(t.Db).GetActiveSession(TerminalId)!;
        // The sale's tax total is rounded to 3 decimals before it is compared.
        Assert.Equal(0.700m, Math.Round(orders.ConvertOrderToSale(o7.Id, TerminalId, session.Id, CashierId, "CASH").TaxTotal, 3));

        // The fast search shows only this tenant's orders.
        var otherTenant = Guid.NewGuid();
        // A tenants row is inserted first, so the foreign order belongs to a tenant that exists in
        // the database.
        using (var c = t.Db.CreateConnection())
            c.Execute("INSERT INTO tenants (id, name, tax_number, address, phone, email, created_at, updated_at) VALUES (@id, 'Autre', '-', '-', '-', '-', '', '')", new { id = otherTenant.ToString() });
        var foreign = new Order { TenantId = otherTenant, StoreId = StoreId, CustomerName = "Client Autre", Status = "BROUILLON", UserId = CashierId, UserName = "Caissier" };
        orders.SaveOrder(foreign);
        // An empty search string must still leave out orders of any other tenant.
        Assert.DoesNotContain(orders.SearchOrdersFast(TenantId, ""), o => o.Id == foreign.Id);

        // A deleted draft lowers the order count: the next number must still be a free one.
        var draft = FromForm(t.Db, "BROUILLON", out _);
        var kept = FromForm(t.Db, "BROUILLON", out _);
        Assert.True(orders.DeleteOrder(draft.Id));
        // Suppose the two drafts were numbered n and n+1 from the order count. Deleting the first
        // would then make the count give n+1 again. The new number must differ from kept's.
        Assert.NotEqual(kept.OrderNumber, FromForm(t.Db, "BROUILLON", out _).OrderNumber);
    }

    [Fact]
    public void A_cancelled_order_keeps_its_status_when_a_late_payment_comes()
    {
        using var t = new TestDatabase();
        var orders = Orders(t.Db);
        var order = FromForm(t.Db, "CONFIRMÉE", out _);
        orders.CancelOrder(order.Id, "Client injoignable", CashierId, "Caissier");

        // The payment is made for the full total after cancellation. It must not throw, and only
        // the status is checked afterwards.
        orders.ProcessOrderPayment(order.Id, order.TotalAmount, "ESPÈCES", null, CashierId, "Caissier");

        var late = orders.GetOrderDetail(order.Id)!;
        Assert.Equal("ANNULÉE", late.Status);
    }
}
