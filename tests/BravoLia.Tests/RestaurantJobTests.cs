/*
 * Runs the restaurant floor, kitchen, delivery, meal-card and customer-display services end to
 * end, each test on its own TestDatabase, with every service built over repositories that share
 * that one database context. The floor scenario drives RestaurantService through saving,
 * transferring, merging, kitchen status changes and closing, reading table state back through the
 * same service and counting log rows with raw Dapper queries. The meal-card tests keep a handle on
 * the RestaurantCardRepository given to the service, so stored status, commission and
 * reconciliation rows can be compared with what the service returned. The display test writes
 * orders through OrderRepository and reads them through CustomerDisplayService, whose "newly
 * ready" list depends on how many times it has already been called.
 */
using BravoLia.Application;
using BravoLia.Core.Models;
using BravoLia.Persistence.Repositories;
using Dapper;
using Xunit;

namespace BravoLia.Tests;

/// <summary>Restaurant floor and kitchen, deliveries, meal cards, customer display.</summary>
public class RestaurantJobTests
{
    /// <summary>
    /// Fixed ids shared by the delivery and meal-card tests; reconciliation rows are later read
    /// back by StoreId.
    /// </summary>
    private static readonly Guid TenantId = Guid.Parse("11111111-1111-1111-1111-111111111111");
    private static readonly Guid StoreId = Guid.Parse("22222222-2222-2222-2222-222222222222");
    /// <summary>
    /// VerifyCard accepts this operator id below, so the seeded data must hold an active operator
    /// with it; the refusal test deactivates it through the same repository.
    /// </summary>
    private static readonly Guid PluxeeId = Guid.Parse("88888888-8888-8888-8888-888888888881");

    /// <summary>
    /// Builds an unsaved order for the given table, with a new product id on each line and a fixed
    /// waiter name; the caller must save it.
    /// </summary>
    private static RestaurantOrder NewOrder(RestaurantTable table, params (string Name, decimal Qty, decimal Price, string Station)[] lines)
    {
        var order = new RestaurantOrder { TableId = table.Id, TableNumber = table.TableNumber, WaiterName = "Sami Trabelsi" };
        foreach (var l in lines)
            order.Items.Add(new RestaurantOrderItem { ProductId = Guid.NewGuid(), ProductName = l.Name, Quantity = l.Qty, UnitPrice = l.Price, Station = l.Station });
        // The table's CurrentTotal is later expected to equal this sum. For example, Steak 2 ×
        // 18.5 + Citronnade 1 × 4 gives 41.
        order.TotalAmount = order.Items.Sum(i => i.Quantity * i.UnitPrice);
        return order;
    }

    /// <summary>
    /// One long scenario in which each step relies on the tables and orders left by the step
    /// before, so the steps cannot be reordered or split without rebuilding that state.
    /// </summary>
    [Fact]
    public void Restaurant_floor_tables_orders_transfer_merge_and_kitchen_run_through_the_service()
    {
        // The using disposes the test database when the method ends.
        using var t = new TestDatabase();
        var svc = new RestaurantService(new RestaurantRepository(t.Db));

        // Zones and tables from the seed; a table added to the first zone (BtnSaveNewTable_Click).
        var zones = svc.GetZones().ToList();
        // GetZones is expected to return the seeded zones in this order, and zones[0] is used
        // below as the main room.
        Assert.Equal(new[] { "Salle Principale", "Terrasse Jardin", "Salon VIP" }, zones.Select(z => z.Name));
        // Ten seeded tables across all zones before Table 11 is added; GetTables with no argument
        // is not filtered by zone.
        Assert.Equal(10, svc.GetTables().Count());
        svc.AddTable(new RestaurantTable { Id = Guid.NewGuid(), RoomId = zones[0].Id, TableNumber = "Table 11", Capacity = 6, Status = "LIBRE", PositionX = 50, PositionY = 50 });
        // Filtering by zones[0] must return the new table with ZoneName filled from its zone.
        var salle = svc.GetTables(zones[0].Id).ToList();
        Assert.Contains(salle, x => x.TableNumber == "Table 11" && x.Capacity == 6 && x.ZoneName == "Salle Principale");

        // An order saved on T1 makes it occupied with its total.
        var t1 = salle.Single(x => x.TableNumber == "T1");
        // 2 × 18.5 + 1 × 4 = 41, the CurrentTotal asserted after the save.
        var order = NewOrder(t1, ("Steak", 2, 18.5m, "GRILL"), ("Citronnade", 1, 4m, "BAR"));
        // Saving the first order on a table marks it OCCUPÉE and fills CurrentTotal, ActiveOrderId
        // and OccupiedSince, as the next asserts check.
        svc.SaveRestaurantOrder(order);
        var t1After = svc.GetTableById(t1.Id);
        Assert.Equal("OCCUPÉE", t1After.Status);
        Assert.Equal(41m, t1After.CurrentTotal);
        Assert.Equal(order.Id, t1After.ActiveOrderId);
        Assert.NotNull(t1After.OccupiedSince);

        // Transfer T1 to the free T2: the order follows, T1 is free again.
        var t2 = salle.Single(x => x.TableNumber == "T2");
        // Arguments are source table, target table, a fresh id, the waiter name and a reason; the
        // order's id is kept and its TableNumber is rewritten to the target's.
        svc.TransferTable(t1.Id, t2.Id, Guid.NewGuid(), "Sami Trabelsi", "Client près de la fenêtre");
        Assert.Equal("LIBRE", svc.GetTableById(t1.Id).Status);
        Assert.Null(svc.GetActiveOrderByTable(t1.Id));
        var moved = svc.GetActiveOrderByTable(t2.Id);
        Assert.Equal(order.Id, moved.Id);
        Assert.Equal("T2", moved.TableNumber);
        Assert.Equal(41m, svc.GetTableById(t2.Id).CurrentTotal);

        // T3 gets its own order, then is merged into T2: totals add up, the items join T2's order.
        var t3 = salle.Single(x => x.TableNumber == "T3");
        // T3 gets a 1 × 15 order, so after the merge T2 is expected to carry 41 + 15 = 56.
        svc.SaveRestaurantOrder(NewOrder(t3, ("Pizza Royale", 1, 15m, "PIZZA")));
        // The first argument is the table that keeps its order; the second is emptied and freed.
        svc.MergeTables(t2.Id, t3.Id, "Sami Trabelsi");
        var t2Merged = svc.GetTableById(t2.Id);
        Assert.Equal("OCCUPÉE", t2Merged.Status);
        Assert.Equal(56m, t2Merged.CurrentTotal);
        Assert.Equal("LIBRE", svc.GetTableById(t3.Id).Status);
        // Steak and Citronnade from T2 plus Pizza Royale from T3 make three items on one order.
        Assert.Equal(3, svc.GetActiveOrderByTable(t2.Id).Items.Count);
        Assert.Equal(56m, svc.GetActiveOrderByTable(t2.Id).TotalAmount);
        using (var conn = t.Db.CreateConnection())
        {
            // Ids are compared as strings because the tables store them as text; exactly one
            // transfer row for the moved order and one merge row for the primary table.
            Assert.Equal(1, conn.ExecuteScalar<int>("SELECT COUNT(*) FROM table_transfer_logs WHERE order_id = @id;", new { id = order.Id.ToString() }));
            Assert.Equal(1, conn.ExecuteScalar<int>("SELECT COUNT(*) FROM table_merge_logs WHERE primary_table_id = @id;", new { id = t2.Id.ToString() }));
        }

        // Kitchen: items listed by station and moved through the repository's statuses until served.
        Assert.Contains(svc.GetKitchenStations(), s => s.Code == "GRILL");
        // Steak is the only GRILL line, so the station filter must return a single item, still
        // EN_ATTENTE.
        var grill = Assert.Single(svc.GetKitchenOrders("GRILL"));
        Assert.Equal("Steak", grill.ProductName);
        Assert.Equal("EN_ATTENTE", grill.KitchenStatus);
        // A null station lists every open item: Steak (GRILL), Citronnade (BAR) and Pizza Royale
        // (PIZZA).
        Assert.Equal(3, svc.GetKitchenOrders(null).Count());
        // EN_PRÉPARATION stamps PreparationStartedAt, PRÊT stamps ReadyAt, and SERVI drops the
        // item from the kitchen list while ServedAt stays on the order item.
        svc.UpdateKitchenItemStatus(grill.Id, "EN_PRÉPARATION");
        Assert.NotNull(Assert.Single(svc.GetKitchenOrders("GRILL")).PreparationStartedAt);
        svc.UpdateKitchenItemStatus(grill.Id, "PRÊT");
        var ready = Assert.Single(svc.GetKitchenOrders("GRILL"));
        Assert.Equal("PRÊT", ready.KitchenStatus);
        Assert.NotNull(ready.ReadyAt);
        svc.UpdateKitchenItemStatus(grill.Id, "SERVI");
        Assert.Empty(svc.GetKitchenOrders("GRILL"));
        Assert.NotNull(svc.GetActiveOrderByTable(t2.Id).Items.Single(i => i.Id == grill.Id).ServedAt);
        // Re-saving the order keeps its items' kitchen timestamps.
        svc.SaveRestaurantOrder(svc.GetActiveOrderByTable(t2.Id));
        // The save of the reloaded order must leave ServedAt in place, so the save cannot blank
        // the kitchen timestamps of existing items.
        Assert.NotNull(svc.GetActiveOrderByTable(t2.Id).Items.Single(i => i.Id == grill.Id).ServedAt);

        // "Encaisser" on T2 (BtnRestoCheckout_Click), then the till's sale is stored (ProcessPayment): order closed, table freed.
        var paying = svc.GetActiveOrderByTable(t2.Id);
        // Closing takes two calls in this order: the order is saved as CLÔTURÉ, then the table is
        // freed; afterwards the table shows a zero total and no active order.
        paying.Status = "CLÔTURÉ";
        svc.SaveRestaurantOrder(paying);
        svc.UpdateTableStatus(paying.TableId, "LIBRE");
        var freed = svc.GetTableById(t2.Id);
        Assert.Equal("LIBRE", freed.Status);
        Assert.Equal(0m, freed.CurrentTotal);
        Assert.Null(svc.GetActiveOrderByTable(t2.Id));

        // Merging an occupied T3 into the empty T4: T4 takes T3's order.
        var t4 = salle.Single(x => x.TableNumber == "T4");
        // T3 was freed by the merge, so it can take a new 9 order.
        var t3Order = NewOrder(t3, ("Salade", 1, 9m, "FROID"));
        svc.SaveRestaurantOrder(t3Order);
        // T4 has no order of its own, so the merge is expected to move T3's order to T4 instead of
        // combining totals.
        svc.MergeTables(t4.Id, t3.Id, "Sami Trabelsi");
        // The ?. makes a missing order fail the equality check instead of throwing.
        Assert.Equal(t3Order.Id, svc.GetActiveOrderByTable(t4.Id)?.Id);
    }

    /// <summary>
    /// Unknown table ids turn transfer and merge into no-ops: T1 keeps its 2 × 2.5 = 5 total and
    /// neither log table gains a row.
    /// </summary>
    [Fact]
    public void Transfer_or_merge_with_an_unknown_table_changes_nothing()
    {
        using var t = new TestDatabase();
        var svc = new RestaurantService(new RestaurantRepository(t.Db));
        var t1 = svc.GetTables().Single(x => x.TableNumber == "T1");
        svc.SaveRestaurantOrder(NewOrder(t1, ("Café", 2, 2.5m, "BAR")));

        svc.TransferTable(t1.Id, Guid.NewGuid(), Guid.NewGuid(), "Sami Trabelsi", "x");
        svc.MergeTables(Guid.NewGuid(), t1.Id, "Sami Trabelsi");

        var after = svc.GetTableById(t1.Id);
        Assert.Equal("OCCUPÉE", after.Status);
        Assert.Equal(5m, after.CurrentTotal);
        using var conn = t.Db.CreateConnection();
        Assert.Equal(0, conn.ExecuteScalar<int>("SELECT COUNT(*) FROM table_transfer_logs;"));
        Assert.Equal(0, conn.ExecuteScalar<int>("SELECT COUNT(*) FROM table_merge_logs;"));
    }

    /// <summary>
    /// The driver is saved first so its id can be given when the delivery is assigned.
    /// </summary>
    [Fact]
    public void Delivery_driver_saved_delivery_created_assigned_and_delivered()
    {
        using var t = new TestDatabase();
        var svc = new DeliveryService(new DeliveryRepository(t.Db));

        var driver = new DeliveryDriver { TenantId = TenantId, Name = "Livreur Test", Phone = "+216 00 000 099", Vehicle = "Scooter" };
        // SaveDriver fills driver.Id, and a new driver is listed as available.
        svc.SaveDriver(driver);
        Assert.Contains(svc.GetDrivers(), d => d.Id == driver.Id && d.IsAvailable);

        var delivery = new Delivery { TenantId = TenantId, OrderId = Guid.NewGuid(), OrderNumber = "CMD-2026-000099", CustomerName = "Client Test", DeliveryAddress = "Rue Test 1", TotalAmount = 31.5m };
        svc.SaveDelivery(delivery);
        // SaveDelivery fills DeliveryNumber with the LIV- prefix and the current UTC year.
        Assert.StartsWith($"LIV-{DateTime.UtcNow.Year}-", delivery.DeliveryNumber);

        // BtnAssignDriver_Click, then BtnSetDelivered_Click.
        svc.UpdateDeliveryStatus(delivery.Id, "EN_LIVRAISON", driver.Id, driver.Name);
        var enCours = Assert.Single(svc.GetDeliveries("EN_LIVRAISON", "Client Test"));
        Assert.Equal(driver.Id, enCours.DriverId);
        Assert.Null(enCours.DeliveredAt);
        // Passing null driver data here keeps the driver set at assignment, and LIVRÉE stamps
        // DeliveredAt.
        svc.UpdateDeliveryStatus(delivery.Id, "LIVRÉE", null, null);
        var done = Assert.Single(svc.GetDeliveries("LIVRÉE", null));
        Assert.Equal(delivery.Id, done.Id);
        Assert.Equal("Livreur Test", done.DriverName);
        Assert.NotNull(done.DeliveredAt);

        // A deactivated driver is no longer offered.
        svc.DeactivateDriver(driver.Id);
        Assert.DoesNotContain(svc.GetDrivers(), d => d.Id == driver.Id);
    }

    /// <summary>
    /// Every meal-card request uses the same operator, terminal, document number and card number;
    /// only the amount and the session and user ids vary.
    /// </summary>
    private static RestaurantCardPaymentRequest MealRequest(decimal amount) => new()
    {
        TenantId = TenantId,
        StoreId = StoreId,
        TerminalId = Guid.Parse("33333333-3333-3333-3333-333333333333"),
        SessionId = Guid.NewGuid(),
        DocumentNumber = "TK-20260101-1234",
        OperatorId = PluxeeId,
        OperatorCode = "PLUXEE",
        Amount = amount,
        Barcode = "PLX1234567890",
        CardNumberOrToken = "PLX1234567890",
        UserId = Guid.NewGuid(),
        UserName = "Administrateur"
    };

    [Fact]
    public void Meal_card_verified_paid_stored_cancelled_refunded_and_reconciled()
    {
        using var t = new TestDatabase();
        var repo = new RestaurantCardRepository(t.Db);
        var svc = new RestaurantCardPaymentService(repo, new AuditRepository(t.Db));

        // Card number and operator id are checked together; the refusal test shows a wrong
        // operator id makes the same number invalid.
        Assert.True(svc.VerifyCard("PLX1234567890", PluxeeId).IsValid);

        // BtnLaunchMealCardPayment_Click: the payment is stored with the operator's commission.
        var paid = svc.ProcessPayment(MealRequest(20m));
        Assert.True(paid.IsSuccess);
        var stored = repo.GetTransactionById(paid.TransactionRecord!.Id);
        Assert.Equal("COMPLETED", stored.Status);
        Assert.Equal("PLUXEE", stored.OperatorCode);
        Assert.Equal(20m, stored.GrossAmount);
        Assert.Equal(0.5m, stored.CommissionAmount);
        Assert.Equal(19.5m, stored.NetAmount);
        Assert.Equal(paid.TransactionNumber, stored.TransactionNumber);

        // CSV statement: one line matches the stored payment, one is missing in the till.
        var csv = "Ref;Montant;Date\n" + paid.TransactionNumber + ";20.000 DT;2026-01-01\nPLX-INCONNU;7.500;2026-01-01\n";
        // Lines are matched by reference against stored transactions, and the summary counts two
        // lines with the header excluded.
        var summary = svc.ReconcileStatement(PluxeeId, csv, Guid.NewGuid(), StoreId, TenantId);
        Assert.Equal(2, summary.TotalStatementTransactions);
        Assert.Equal(1, summary.MatchedCount);
        Assert.Equal(20m, summary.MatchedAmount);
        Assert.Equal(1, summary.MissingInPosCount);
        Assert.Equal("MISSING_IN_POS", summary.Items.Single(i => i.StatementReference == "PLX-INCONNU").Status);
        // Expected commission is taken from matched transactions only: the 0.5 stored on the 20
        // payment.
        Assert.Equal(0.5m, summary.TotalCommissionExpected);
        // Each ReconcileStatement call stores one reconciliation row, read back by store.
        var rec = Assert.Single(repo.GetReconciliations(StoreId));
        Assert.Equal(1, rec.MatchedCount);
        Assert.Equal(1, rec.MissingInPosCount);

        // Cancel (same day) and refund, each stored on the transaction row.
        var cancelled = svc.CancelTransaction(stored.Id, Guid.NewGuid(), "Demande caissier / Annulation ticket");
        Assert.True(cancelled.IsSuccess);
        Assert.Equal("CANCELLED", repo.GetTransactionById(stored.Id).Status);
        // A second cancel of the already cancelled transaction is refused.
        Assert.False(svc.CancelTransaction(stored.Id, Guid.NewGuid(), "bis").IsSuccess);

        var second = svc.ProcessPayment(MealRequest(12m));
        // A refund of the full 12 marks the transaction REFUNDED.
        Assert.True(svc.RefundTransaction(second.TransactionRecord!.Id, Guid.NewGuid(), 12m, "Remboursement client").IsSuccess);
        Assert.Equal("REFUNDED", repo.GetTransactionById(second.TransactionRecord.Id).Status);
        // A cancelled transaction cannot be refunded.
        Assert.False(svc.RefundTransaction(stored.Id, Guid.NewGuid(), 20m, "Remboursement client").IsSuccess);

        // Two payments of 12.500: a line with a comma amount and the older one's ref pairs with it.
        var older = svc.ProcessPayment(MealRequest(12.5m));
        svc.ProcessPayment(MealRequest(12.5m));
        // No header here, yet the single line still becomes one item; "12,500" with a comma
        // decimal must parse as 12.5, and the line pairs with the transaction named by its
        // reference.
        var line = Assert.Single(svc.ReconcileStatement(PluxeeId, older.TransactionNumber + ";12,500;2026-01-01", Guid.NewGuid(), StoreId, TenantId).Items);
        Assert.Equal(12.5m, line.StatementAmount);
        Assert.Equal(older.TransactionRecord!.Id, line.PosTransactionId);

        using var conn = t.Db.CreateConnection();
        // One audit row each: refused cancels and refunds write none.
        Assert.Equal(1, conn.ExecuteScalar<int>("SELECT COUNT(*) FROM audit_logs WHERE action = 'MEAL_CARD_CANCEL';"));
        Assert.Equal(1, conn.ExecuteScalar<int>("SELECT COUNT(*) FROM audit_logs WHERE action = 'MEAL_CARD_REFUND';"));
    }

    [Fact]
    public void Meal_card_refusals_are_stored_and_nothing_is_charged()
    {
        using var t = new TestDatabase();
        var repo = new RestaurantCardRepository(t.Db);
        var svc = new RestaurantCardPaymentService(repo, new AuditRepository(t.Db));

        // A too-short number is invalid, and so is a valid number with an unknown operator id.
        Assert.False(svc.VerifyCard("123", PluxeeId).IsValid);
        Assert.False(svc.VerifyCard("PLX1234567890", Guid.NewGuid()).IsValid);

        // Above the Pluxee ceiling: declined, and the attempt is kept.
        var declined = svc.ProcessPayment(MealRequest(600m));
        Assert.False(declined.IsSuccess);
        Assert.Equal("DECLINED", repo.GetTransactionById(declined.TransactionRecord!.Id).Status);

        // An unknown operator id and code is refused, not charged through another operator.
        var unknown = MealRequest(10m);
        (unknown.OperatorId, unknown.OperatorCode) = (Guid.NewGuid(), "INCONNU");
        // Unlike a decline, an unknown operator stores nothing and returns no record.
        var unknownResult = svc.ProcessPayment(unknown);
        Assert.False(unknownResult.IsSuccess);
        Assert.Null(unknownResult.TransactionRecord);

        // A refund above the amount, or of an unknown transaction, is refused.
        var paid = svc.ProcessPayment(MealRequest(10m));
        // 10.5 is above the 10 paid, so the refund is refused and the transaction stays COMPLETED.
        Assert.False(svc.RefundTransaction(paid.TransactionRecord!.Id, Guid.NewGuid(), 10.5m, "x").IsSuccess);
        Assert.False(svc.CancelTransaction(Guid.NewGuid(), Guid.NewGuid(), "x").IsSuccess);
        Assert.Equal("COMPLETED", repo.GetTransactionById(paid.TransactionRecord.Id).Status);

        // A deactivated operator refuses payments.
        var op = repo.GetOperatorById(PluxeeId);
        op.IsActive = false;
        // Deactivation goes through SaveOperator; afterwards payments are refused without storing
        // a record.
        svc.SaveOperator(op);
        var refused = svc.ProcessPayment(MealRequest(10m));
        Assert.False(refused.IsSuccess);
        Assert.Null(refused.TransactionRecord);
    }

    [Fact]
    public void Customer_display_lists_orders_in_progress_then_ready_and_stores_its_settings()
    {
        using var t = new TestDatabase();
        // Both objects work on the same database, so orders saved through the repository are what
        // the display reads.
        var display = new CustomerDisplayService(t.Db);
        var orders = new OrderRepository(t.Db);

        // Settings page: stored in settings, read back by the display window.
        var cfg = new CustomerDisplayConfig { Mode = "GLOBAL", TimeoutSeconds = 30, IsSoundEnabled = false, SoundVolume = 40, BrandTitle = "RESTO TEST", IsFullscreen = true };
        Assert.True(display.SaveConfig(cfg));
        var read = display.GetConfig();
        // All saved fields come back through GetConfig.
        Assert.Equal((30, false, 40, "RESTO TEST", true), (read.TimeoutSeconds, read.IsSoundEnabled, read.SoundVolume, read.BrandTitle, read.IsFullscreen));
        cfg.TimeoutSeconds = 500;
        display.SaveConfig(cfg);
        // An out-of-range timeout of 500 is saved but read back as 60.
        Assert.Equal(60, display.GetConfig().TimeoutSeconds);

        // A paid kiosk order, confirmed: shown in preparation.
        var order = new Order
        {
            TenantId = TenantId, StoreId = StoreId, OrderNumber = "BORNE-20260101-0007", OrderType = "SUR_PLACE",
            OrderSource = "KIOSK", SequenceNumber = 7, Status = "CONFIRMÉE", PaymentStatus = "PAYÉ",
            SubTotal = 12m, TotalAmount = 12m, PaidAmount = 12m, Notes = "Mode: DINE_IN | Table 4"
        };
        orders.SaveOrder(order);
        // The display maps CONFIRMÉE and PAYÉ to CONFIRMED and PAID, keeps sequence 7, and takes
        // "4" out of the "Table 4" note.
        var (current, readyList, _) = display.GetCustomerOrders(read);
        var card = Assert.Single(current, c => c.OrderId == order.Id.ToString());
        Assert.Equal(("CONFIRMED", "PAID", 7, "4"), (card.Status, card.PaymentStatus, card.SequenceNumber, card.TableNumber));
        Assert.DoesNotContain(readyList, c => c.OrderId == order.Id.ToString());

        // The kitchen marks it READY: listed as ready, announced once.
        orders.UpdateOrderStatus(order.Id, "READY", null, Guid.NewGuid(), "Cuisine");
        var (current2, ready2, newly2) = display.GetCustomerOrders(read);
        Assert.DoesNotContain(current2, c => c.OrderId == order.Id.ToString());
        Assert.Contains(ready2, c => c.OrderId == order.Id.ToString());
        Assert.Contains(newly2, c => c.OrderId == order.Id.ToString());
        // A second read still lists it as ready but no longer as newly ready, so the service
        // remembers what it has already announced and the number of calls matters.
        var (_, ready3, newly3) = display.GetCustomerOrders(read);
        Assert.Contains(ready3, c => c.OrderId == order.Id.ToString());
        Assert.Empty(newly3);

        // Served: gone from the display.
        orders.UpdateOrderStatus(order.Id, "SERVED", null, Guid.NewGuid(), "Cuisine");
        // SERVED removes the order from both lists.
        var (current4, ready4, _) = display.GetCustomerOrders(read);
        Assert.DoesNotContain(current4.Concat(ready4), c => c.OrderId == order.Id.ToString());
    }
}
