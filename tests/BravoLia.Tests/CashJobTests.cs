/*
 * Till bundles the cash services over one fresh database, and each test opens a session with a 150
 * float. Sales, manual movements, expenses and deposits all write through one shared
 * CashMovementRepository, whose rows CalculateMetrics and the X/Z reports read to derive the
 * expected drawer. Tests then close or force-close the session and check the stored totals and the
 * difference, or check that a refused call throws and leaves nothing stored.
 */
using BravoLia.Application;
using BravoLia.Core.Models;
using BravoLia.Persistence;
using BravoLia.Persistence.Repositories;
using Xunit;

namespace BravoLia.Tests;

/// <summary>
/// The till session of MainWindow.CashSessionAndTables
/// and MainWindow.PosPaymentAndReceipt, expenses and bank deposits, through the services as App.ConfigureServices
/// builds them, on a fresh database.
/// </summary>
public class CashJobTests
{
    private static readonly Guid TenantId = Guid.Parse("11111111-1111-1111-1111-111111111111");
    private static readonly Guid StoreId = Guid.Parse("22222222-2222-2222-2222-222222222222");
    private static readonly Guid TerminalId = Guid.Parse("33333333-3333-3333-3333-333333333333");
    private static readonly Guid CashierId = Guid.Parse("55555555-5555-5555-5555-555555555555");

    /// <summary>
    /// The services share one AuditRepository and one CashMovementRepository instance, so every
    /// cash effect lands in the same movement store.
    /// </summary>
    private sealed class Till
    {
        public readonly CashSessionService Sessions;
        public readonly ExpenseService Expenses;
        public readonly BankDepositService Deposits;
        public readonly SalesService Sales;
        public readonly ProductRepository Products;
        public readonly CashMovementRepository Movements;

        public Till(SqliteDatabaseContext db)
        {
            Products = new ProductRepository(db);
            Movements = new CashMovementRepository(db);
            var audit = new AuditRepository(db);
            Sessions = new CashSessionService(db, new CashSessionRepository(db), Movements, audit);
            Expenses = new ExpenseService(db, new ExpenseRepository(db), Movements, audit);
            Deposits = new BankDepositService(db, new BankDepositRepository(db), Movements, audit);
            Sales = new SalesService(db, Products, new StockRepository(db), Movements, new SuspendedSaleRepository(db), new SyncQueueRepository(db), audit);
        }

        /// <summary>
        /// Every session opens with 150 in the drawer, the base of the expected-cash sums below.
        /// </summary>
        public CashSession Open() => Sessions.OpenSession(TenantId, StoreId, 150.0m, TerminalId, CashierId, "Caissier Démo", "Ouverture");

        /// <summary>A cash sale of one product at 10.000 DT, as ProcessPayment sends it.</summary>
        public Sale SellForCash(CashSession session, decimal given)
        {
            // A new product with a 6-character random SKU suffix is made per call, so repeated
            // sales do not collide on SKU.
            var p = new Product { Id = Guid.NewGuid(), TenantId = TenantId, Sku = "C-" + Guid.NewGuid().ToString("N")[..6], Name = "Article Caisse", SellingPrice = 10m, PurchasePrice = 6m, CurrentStock = 50m };
            Products.SaveProduct(p, StoreId);
            // The change is given minus 10: handing over 20 returns 10, so the drawer nets 10.
            return Sales.ProcessCheckout(new CheckoutRequest
            {
                TenantId = TenantId, StoreId = StoreId, TerminalId = TerminalId, SessionId = session.Id, UserId = CashierId, UserName = "Caissier",
                UserRole = "ADMIN", CustomerName = "Client Passager",
                Items = { new CartItem { Product = p, Quantity = 1m, UnitPrice = 10m, OriginalUnitPrice = 10m, TaxRate = 19m } },   // 10.000 VAT included
                Payments = { new SalePayment { Method = "CASH", Amount = 10m } },
                SubTotal = 10m, TotalAmount = 10m, PaidAmount = given, ChangeAmount = given - 10m
            }, "ADMIN", true);
        }

        /// <summary>
        /// Records a manual movement whose reason is its type. Direction decides whether it adds to
        /// or takes from the drawer.
        /// </summary>
        public void Move(CashSession session, string type, string direction, decimal amount) => Sessions.RecordCashMovement(new CashMovement
        {
            TenantId = TenantId, StoreId = StoreId, TerminalId = TerminalId, SessionId = session.Id, UserId = CashierId, UserName = "ADMIN",
            Type = type, Direction = direction, Amount = amount, Reason = type, Status = "ACTIVE", CreatedAt = DateTime.UtcNow
        });
    }

    [Fact]
    public void Session_opened_sale_cash_in_out_report_x_and_z_close_with_the_difference()
    {
        using var t = new TestDatabase();
        var till = new Till(t.Db);
        var session = till.Open();
        Assert.Equal(("OPEN", 150m), (session.Status, session.OpeningAmount));
        Assert.StartsWith("SES-", session.SessionNumber);

        till.SellForCash(session, given: 20m);          // 10.000 kept, 10.000 given back
        till.Move(session, "DEPOSIT", "IN", 50m);        // BtnSubmitCashIn_Click
        till.Move(session, "WITHDRAWAL", "OUT", 30m);    // BtnSubmitCashOut_Click
        // Manual movements keep the plain "MANUAL" reference type.
        Assert.Equal(new[] { "MANUAL", "MANUAL" }, till.Movements.GetMovementsForSession(session.Id)
            .Where(mv => mv.Type is "DEPOSIT" or "WITHDRAWAL").Select(mv => mv.ReferenceType));

        var m = till.Sessions.CalculateMetrics(session.Id);
        // One sale of 10, all of it in cash.
        Assert.Equal((1, 10m, 10m), (m.TotalSalesCount, m.TotalSalesAmount, m.CashSalesAmount));
        Assert.Equal((50m, 30m), (m.ApportsAmount, m.DecaissementsAmount));
        Assert.Equal(180m, m.ExpectedCashInDrawer);     // 150 + 10 + 50 - 30

        var x = till.Sessions.GenerateReportX(session.Id, CashierId, "Caissier Démo");
        Assert.Equal((180m, 10m, 1), (x.ExpectedCashInDrawer, x.GrossTurnover, x.TotalSalesCount));
        Assert.Equal(10m, x.PaymentsByMethod.Single(p => p.Method == "CASH").TotalAmount);
        // Cash in is 60: the 10 cash sale plus the 50 deposit. Cash out is the 30 withdrawal.
        Assert.Equal((60m, 30m), (x.TotalCashIn, x.TotalCashOut));

        // BtnCloseZ_Click: 178.500 counted, 1.500 short.
        var z = till.Sessions.CloseSession(session.Id, 178.5m, "Erreur de rendu", CashierId, "Caissier Démo", new List<DenominationCountItem>());
        Assert.Equal((180m, 178.5m, -1.5m, "CLOSED"), (z.ExpectedCashInDrawer, z.CountedCashInDrawer, z.Difference, z.SessionFinalStatus));
        var closed = new CashSessionRepository(t.Db).GetSessionById(session.Id);
        Assert.Equal(("CLOSED", 178.5m, 180m, -1.5m), (closed.Status, closed.ClosingAmount, closed.ExpectedAmount, closed.Difference));
        // The closed session is no longer the terminal's active one. The null-conditional covers
        // the case where none is active.
        Assert.NotEqual(session.Id, new CashSessionRepository(t.Db).GetActiveSession(TerminalId)?.Id);

        // The till reopens with a new session, which can be force closed with nothing counted.
        var next = till.Open();
        Assert.Equal(next.Id, new CashSessionRepository(t.Db).GetActiveSession(TerminalId).Id);
        // With null denominations nothing is counted. The new session has no sales, so expected
        // stays 150 and the difference is 0 - 150 = -150.
        var forced = till.Sessions.ForceCloseSession(next.Id, "Incident de service", CashierId, "Gérant / Superviseur", null);
        Assert.Equal((150m, 0m, -150m, "FORCED_CLOSED"), (forced.ExpectedCashInDrawer, forced.CountedCashInDrawer, forced.Difference, forced.SessionFinalStatus));
        Assert.Equal("FORCED_CLOSED", new CashSessionRepository(t.Db).GetSessionById(next.Id).Status);
    }

    [Fact]
    public void Session_rules_closed_session_cannot_close_again_refunds_leave_the_drawer()
    {
        using var t = new TestDatabase();
        var till = new Till(t.Db);
        var session = till.Open();
        // The customer pays exactly 10, so no change is given.
        var sale = till.SellForCash(session, given: 10m);
        till.Sales.ProcessRefund(sale.Id, CashierId, "Caissier", "Erreur de saisie");

        var m = till.Sessions.CalculateMetrics(session.Id);
        // The refunded sale drops out of the sales count and is counted as one refund of 10. The
        // drawer is back to 150 = 150 + 10 - 10.
        Assert.Equal((0, 1, 10m), (m.TotalSalesCount, m.TotalRefundsCount, m.TotalRefundsAmount));
        Assert.Equal(150m, m.ExpectedCashInDrawer);

        // Counted with denominations: the force close takes their total.
        var z = till.Sessions.ForceCloseSession(session.Id, "Départ imprévu", CashierId, "Gérant",
            new List<DenominationCountItem> { new() { UnitValue = 50m, Quantity = 3 } });
        Assert.Equal((150m, 0m), (z.CountedCashInDrawer, z.Difference));
        // A session already force-closed cannot be closed again.
        Assert.Throws<InvalidOperationException>(() => till.Sessions.CloseSession(session.Id, 150m, "", CashierId, "Caissier"));
        // Metrics for an unknown session id throw.
        Assert.Throws<InvalidOperationException>(() => till.Sessions.CalculateMetrics(Guid.NewGuid()));
    }

    [Fact]
    public void Expense_under_its_category_and_bank_deposit_as_cash_movements()
    {
        using var t = new TestDatabase();
        var till = new Till(t.Db);
        var session = till.Open();

        // LoadExpensesView then BtnSaveExpense_Click.
        var category = till.Expenses.GetCategories().First();
        // False means no manager approval; 12.5 is accepted as PAID here.
        var expense = till.Expenses.RecordExpense(new Expense
        {
            TenantId = TenantId, StoreId = StoreId, TerminalId = TerminalId, SessionId = session.Id, CategoryId = category.Id,
            CategoryName = category.Name, Amount = 12.5m, Beneficiary = "Taxi", Description = "Course urgente", ReceiptNumber = "R-1",
            UserId = CashierId, UserName = "Caissier Démo"
        }, false);
        Assert.Equal("PAID", expense.Status);
        Assert.StartsWith("DEP-", expense.ExpenseNumber);
        var listed = till.Expenses.GetExpenses(session.Id).Single();
        Assert.Equal((expense.Id, category.Id, category.Name, 12.5m), (listed.Id, listed.CategoryId, listed.CategoryName, listed.Amount));

        // BtnSaveBankDeposit_Click.
        var deposit = till.Deposits.RecordDeposit(new BankDeposit
        {
            TenantId = TenantId, StoreId = StoreId, TerminalId = TerminalId, SessionId = session.Id, BankName = "BIAT", AccountNumber = "0800",
            ReferenceSlip = "BV-77", Amount = 100m, DepositorName = "Caissier", Notes = "Versement du soir", UserId = CashierId, UserName = "Caissier Démo"
        });
        Assert.Equal("VALIDATED", deposit.Status);
        Assert.Equal(deposit.Id, till.Deposits.GetDeposits(session.Id).Single().Id);

        var movements = till.Movements.GetMovementsForSession(session.Id).ToList();
        // The expense's movement points to it through ReferenceId.
        Assert.Contains(movements, mv => mv.Type == "EXPENSE" && mv.Direction == "OUT" && mv.Amount == 12.5m && mv.ReferenceId == expense.Id);
        // The deposit's movement carries its DepositNumber as DocumentNumber.
        Assert.Contains(movements, mv => mv.Type == "BANK_DEPOSIT" && mv.Direction == "OUT" && mv.Amount == 100m && mv.DocumentNumber == deposit.DepositNumber);
        var m = till.Sessions.CalculateMetrics(session.Id);
        // Expected cash is 150 - 12.5 - 100 = 37.5.
        Assert.Equal((12.5m, 100m, 37.5m), (m.ExpensesAmount, m.BankDepositsAmount, m.ExpectedCashInDrawer));
    }

    [Fact]
    public void Expense_and_deposit_rules_ceiling_amount_category_and_cancel()
    {
        using var t = new TestDatabase();
        var till = new Till(t.Db);
        var session = till.Open();
        var category = till.Expenses.GetCategories().First();
        // Local helper that builds an expense for the open session. It uses the first category
        // unless another id is given.
        Expense New(decimal amount, Guid? cat = null) => new()
        {
            TenantId = TenantId, StoreId = StoreId, TerminalId = TerminalId, SessionId = session.Id, CategoryId = cat ?? category.Id,
            Amount = amount, Beneficiary = "B", Description = "D", UserId = CashierId, UserName = "Caissier"
        };

        // Above the category ceiling: PENDING and no cash out, unless a manager approves.
        var pending = till.Expenses.RecordExpense(New(category.MaxAllowedWithoutApproval + 1m), false);
        Assert.Equal(("PENDING", category.Name), (pending.Status, pending.CategoryName));
        Assert.Equal(150m, till.Sessions.CalculateMetrics(session.Id).ExpectedCashInDrawer);
        // The same amount with approval is PAID at once and stamped with ApprovedAt.
        var approved = till.Expenses.RecordExpense(New(category.MaxAllowedWithoutApproval + 1m), true);
        Assert.Equal("PAID", approved.Status);
        Assert.NotNull(approved.ApprovedAt);

        // A zero amount and an unknown category both throw.
        Assert.Throws<InvalidOperationException>(() => till.Expenses.RecordExpense(New(0m), true));
        Assert.Throws<InvalidOperationException>(() => till.Expenses.RecordExpense(New(5m, Guid.NewGuid()), true));
        // Only the pending and approved expenses were stored; the two refused ones were not.
        Assert.Equal(2, till.Expenses.GetExpenses(session.Id).Count());

        // A cancelled deposit puts its cash back once.
        var deposit = till.Deposits.RecordDeposit(new BankDeposit { TenantId = TenantId, StoreId = StoreId, TerminalId = TerminalId, SessionId = session.Id, BankName = "STB", ReferenceSlip = "BV-1", Amount = 40m, UserId = CashierId });
        // The drawer is taken after the 40 deposit has gone out.
        decimal before = till.Sessions.CalculateMetrics(session.Id).ExpectedCashInDrawer;
        till.Deposits.CancelDeposit(deposit.Id, CashierId, "Gérant");
        // Cancelling a second time does not credit the drawer again: the total rises by 40 only
        // once.
        till.Deposits.CancelDeposit(deposit.Id, CashierId, "Gérant");
        Assert.Equal(before + 40m, till.Sessions.CalculateMetrics(session.Id).ExpectedCashInDrawer);
        Assert.Equal("CANCELLED", till.Deposits.GetDeposits(session.Id).Single().Status);
    }
}
