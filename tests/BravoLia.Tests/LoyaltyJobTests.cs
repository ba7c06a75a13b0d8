/*
 * Drives the loyalty screen end to end against one test database. A cash checkout to a seeded
 * customer must produce a ledger row and raise that customer's points. The card, tier, reward and
 * rule operations of LoyaltyService then run on that state. Every service shares the same
 * SqliteDatabaseContext, so each step reads what the earlier steps wrote. The steps must keep
 * their order: the card is saved from the balance the sale left, then toggled and adjusted, and it
 * is deleted only at the end.
 */
using BravoLia.Application;
using BravoLia.Core.Models;
using BravoLia.Persistence.Repositories;
using Xunit;

namespace BravoLia.Tests;

/// <summary>The loyalty screen: its grids, forms and card buttons through LoyaltyService.</summary>
public class LoyaltyJobTests
{
    /// <summary>
    /// The checkout below reads GetActiveSession(TerminalId).Id, so the test database must already
    /// hold an open cash session for this terminal.
    /// </summary>
    static readonly Guid TenantId = Guid.Parse("11111111-1111-1111-1111-111111111111");
    static readonly Guid StoreId = Guid.Parse("22222222-2222-2222-2222-222222222222");
    static readonly Guid TerminalId = Guid.Parse("33333333-3333-3333-3333-333333333333");
    static readonly Guid CashierId = Guid.Parse("55555555-5555-5555-5555-555555555555");

    [Fact]
    public void Loyalty_screen_lists_the_till_sale_points_and_keeps_cards_tiers_rewards_and_rules()
    {
        // The using declaration disposes the test database when the method returns, so nothing
        // written here is shared with other tests.
        using var t = new TestDatabase();
        var db = t.Db;
        // As App.ConfigureServices builds them.
        var loyalty = new LoyaltyService(new LoyaltyRepository(db), new CustomerRepository(db));
        // CustomerService and LoyaltyService get separate repository instances over the same db,
        // so a balance written through one is seen by the other.
        var customers = new CustomerService(new CustomerRepository(db), new LoyaltyRepository(db));
        var sales = new SalesService(db, new ProductRepository(db), new StockRepository(db), new CashMovementRepository(db),
            new SuspendedSaleRepository(db), new SyncQueueRepository(db), new AuditRepository(db));
        // Single throws if the seed holds no CLT-002 customer or more than one. The customer
        // object keeps the balance as it was read here, before the sale.
        var customer = customers.GetCustomers().Single(c => c.Code == "CLT-002");

        // A till sale to the customer.
        var coca = new ProductRepository(db).GetProductsWithStock(StoreId).Single(p => p.Sku == "BEV-01");
        // Two units at the selling price. The same figure serves as subtotal, total, paid amount
        // and cash payment, so the sale is settled exactly: a price of 1.500 gives 3.000 in each
        // place.
        decimal total = 2 * coca.SellingPrice;
        var sale = sales.ProcessCheckout(new CheckoutRequest
        {
            TenantId = TenantId, StoreId = StoreId, TerminalId = TerminalId, SessionId = new CashSessionRepository(db).GetActiveSession(TerminalId).Id,
            UserId = CashierId, UserName = "Caissier", UserRole = "CASHIER", CustomerId = customer.Id, CustomerName = customer.Name,
            Items = new List<CartItem> { new() { Product = coca, Quantity = 2, UnitPrice = coca.SellingPrice, OriginalUnitPrice = coca.SellingPrice, TaxRate = coca.TaxRate } },
            Payments = new List<SalePayment> { new() { Method = "CASH", Amount = total } },
            SubTotal = total, TotalAmount = total, PaidAmount = total
        }, "CASHIER", false);

        // Ledger panel (GetAllLedgers): the sale's row, under the customer's name.
        var saleRow = Assert.Single(loyalty.GetAllLedgers(), l => l.SaleId == sale.Id);
        // GetAllLedgers must join the customer's name onto the row that the checkout wrote for
        // this sale.
        Assert.Equal(customer.Name, saleRow.CustomerName);
        int balance = customers.GetCustomerById(customer.Id)!.LoyaltyPoints;
        // The stored balance must equal the pre-sale balance plus exactly the points on the sale's
        // ledger row, which shows the checkout credited the customer once.
        Assert.Equal(customer.LoyaltyPoints + saleRow.PointsEarned, balance);

        // The sale's QR rewards cannot be claimed for an unknown customer; the QR stays unclaimed.
        var qrService = new SaleQrService(new SaleQrRepository(db), new SalesRepository(db), new ProductRepository(db));
        var qr = qrService.GetOrCreateSaleQr(sale);
        // A fresh Guid matches no customer, so both claims must be refused and return false.
        Assert.False(qrService.ClaimCashback(qr.QrToken, Guid.NewGuid()));
        Assert.False(qrService.ClaimLoyaltyPoints(qr.QrToken, Guid.NewGuid()));
        var qrAfter = new SaleQrRepository(db).GetBySaleId(sale.Id)!;
        // The QR is read back from the repository rather than taken from qr, to show that the
        // refused claims wrote no claimed flag.
        Assert.False(qrAfter.CashbackClaimed || qrAfter.LoyaltyClaimed);

        // BtnSaveLoyaltyCard_Click: the card starts from the customer's points and tier.
        var stored = customers.GetCustomerById(customer.Id)!;
        // The card is seeded from the stored balance, which already includes the sale's points.
        loyalty.SaveCard(new LoyaltyCard { TenantId = TenantId, CustomerId = customer.Id, CardNumber = "FID-2026-4242", Barcode = "FID-2026-4242",
            CurrentPoints = stored.LoyaltyPoints, LifetimePoints = stored.LoyaltyPoints, Tier = stored.LoyaltyTierName });
        var card = Assert.Single(loyalty.GetCards(), c => c.CardNumber == "FID-2026-4242");
        // Status is not set above, so a newly saved card must come back ACTIVE, with the
        // customer's name filled in by GetCards.
        Assert.Equal((customer.Name, balance, "ACTIVE"), (card.CustomerName, card.CurrentPoints, card.Status));

        // BtnToggleCardStatus_Click
        loyalty.ToggleCardStatus(card.Id);
        // A single toggle moves the card from ACTIVE to BLOCKED.
        Assert.Equal("BLOCKED", loyalty.GetCards().Single(c => c.Id == card.Id).Status);

        // BtnSaveLoyaltyAdjustModal_Click: credit 2500, then debit 20; segments recalculated.
        int vipBefore = loyalty.GetSegments().Single(s => s.Code == "VIP").MemberCount;
        // The card is BLOCKED at this point, and the adjustments are still expected to apply.
        loyalty.AdjustCardPoints(card.Id, 2500, "Geste commercial");
        loyalty.AdjustCardPoints(card.Id, -20, "Correction");
        // 2500 - 20 = 2480. The card and the customer record must both move by that amount, so
        // each adjustment updates both of them.
        Assert.Equal(balance + 2480, loyalty.GetCards().Single(c => c.Id == card.Id).CurrentPoints);
        Assert.Equal(balance + 2480, customers.GetCustomerById(customer.Id)!.LoyaltyPoints);
        var ledger = loyalty.GetAllLedgers().Where(l => l.CustomerId == customer.Id).ToList();
        // A credit is logged as PointsEarned and a debit as a positive PointsSpent, each carrying
        // the reason passed in.
        Assert.Contains(ledger, l => l.PointsEarned == 2500 && l.Reason == "Geste commercial");
        Assert.Contains(ledger, l => l.PointsSpent == 20 && l.Reason == "Correction");
        loyalty.RecalculateSegments();
        // Member counts change only after RecalculateSegments runs. The 2500-point credit must
        // bring exactly one more member into VIP.
        Assert.Equal(vipBefore + 1, loyalty.GetSegments().Single(s => s.Code == "VIP").MemberCount);

        // Tier, reward and rule forms.
        loyalty.SaveTier(new LoyaltyTier { Name = "PLATINE", MinPointsRequired = 8000, DiscountRatePercent = 12m, Color = "#E5E4E2" });
        loyalty.SaveReward(new LoyaltyReward { Name = "Bon 10 DT", PointsCost = 200, RewardValueDT = 10m });
        loyalty.SaveRule(new LoyaltyRule { TenantId = TenantId, Name = "Samedi double", RuleType = "DAY_MULTIPLIER", Multiplier = 2m, DayOfWeek = "samedi" });
        Assert.Contains(loyalty.GetTiers(), x => x.Name == "PLATINE" && x.MinPointsRequired == 8000 && x.DiscountRatePercent == 12m && x.Color == "#E5E4E2");
        Assert.Contains(loyalty.GetRewards(), x => x.Name == "Bon 10 DT" && x.PointsCost == 200 && x.RewardValueDT == 10m);
        Assert.Contains(loyalty.GetRules(), x => x.Name == "Samedi double" && x.Multiplier == 2m && x.DayOfWeek == "samedi");

        // BtnDeleteCard_Click
        loyalty.DeleteCard(card.Id);
        // DeleteCard removes the card, so GetCards no longer returns it.
        Assert.DoesNotContain(loyalty.GetCards(), c => c.Id == card.Id);
    }
}
