using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using BravoLia.Application;
using BravoLia.Application.LocalServer;
using BravoLia.Hardware.Tpe;
using BravoLia.Persistence.Repositories;
using BravoLia.Stubs;
using Dapper;
using Xunit;

namespace BravoLia.Tests;

/// <summary>Card terminals (TPE) and the local server for waiter tablets and KDS.</summary>
public class TerminalAndLocalServerTests
{
    /// <summary>
    /// Tenant and store under which the database setup seeds data; GetTpeList for this pair starts
    /// with exactly one device.
    /// </summary>
    private static readonly Guid TenantId = Guid.Parse("11111111-1111-1111-1111-111111111111");
    private static readonly Guid StoreId = Guid.Parse("22222222-2222-2222-2222-222222222222");

    /// <summary>
    /// Finds a transaction by device and amount, so each payment in a test uses a distinct amount.
    /// Dapper returns null when no row matches, which the zero-amount check relies on.
    /// </summary>
    private static string TxStatus(TestDatabase t, Guid deviceId, decimal amount)
    {
        using var conn = t.Db.CreateConnection();
        return conn.ExecuteScalar<string>("SELECT status FROM tpe_transactions WHERE tpe_device_id = @d AND amount = @a;", new { d = deviceId.ToString(), a = amount });
    }

    [Fact]
    public async Task Card_payment_through_the_seeded_simulator_device()
    {
        using var t = new TestDatabase();
        var tpe = new TpeService(new TpeRepository(t.Db));

        // Assert.Single fails if the store has no terminal or more than one.
        var device = Assert.Single(tpe.GetTpeList(TenantId, StoreId));
        Assert.Equal("SIMULATOR", device.ConnectionType);

        var paid = await tpe.ExecuteTpePaymentAsync(device, 25.5m, "TND", Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid(), "Caissier");
        Assert.True(paid.Success);
        Assert.Equal("APPROVED", TxStatus(t, device.Id, 25.5m));

        // A zero amount is refused before any terminal is asked, and nothing is recorded.
        var zero = await tpe.ExecuteTpePaymentAsync(device, 0m, "TND", Guid.Empty, Guid.NewGuid(), Guid.NewGuid(), "Caissier");
        Assert.False(zero.Success);
        // A null status means no transaction row exists for amount 0.
        Assert.Null(TxStatus(t, device.Id, 0m));

        // A connection type no adapter handles is refused, never sent to the simulator.
        device.ConnectionType = "BLUETOOTH";
        device.ProtocolType = "BT_SPP";
        await Assert.ThrowsAsync<NotSupportedException>(() => tpe.ExecuteTpePaymentAsync(device, 12m, "TND", Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid(), "Caissier"));
    }

    [Fact]
    public async Task Ip_terminal_from_a_template_is_stored_and_approves_or_declines_through_the_stand_in()
    {
        using var t = new TestDatabase();
        using var standIn = new TerminalStandIn(cardLimit: 100m);
        var tpe = new TpeService(new TpeRepository(t.Db));

        // BtnAddDetectedDevice_Click: a detected IP terminal (here the stand-in on 127.0.0.1) with its brand's template.
        var detected = new TpeDetectedDevice { Source = "NETWORK", DetectedBrand = "PAX", ConnectionType = "ETHERNET_IP", IpAddress = "127.0.0.1", Port = standIn.Port };
        // First throws if no template's Brand matches PAX, ignoring case.
        var template = tpe.GetAvailableProfileTemplates().First(p => string.Equals(p.Brand, detected.DetectedBrand, StringComparison.OrdinalIgnoreCase));
        var created = tpe.CreateFromTemplate(template, detected, TenantId, StoreId);
        tpe.SaveTpe(created);
        // BtnSaveTpeModal_Click: the listed terminal edited and saved back.
        var listed = tpe.GetTpeList(TenantId, StoreId).Single(d => d.Id == created.Id);
        listed.TerminalIdTid = "TID-TEST";
        listed.MerchantIdMid = "MID-TEST";
        tpe.SaveTpe(listed);

        var device = tpe.GetTpeById(created.Id)!;
        // IP and port come from the detected device, while connection and protocol types come from
        // the PAX template.
        Assert.Equal(("127.0.0.1", standIn.Port, "ETHERNET_IP", "GENERIC_IP_JSON"), (device.IpAddress, device.Port, device.ConnectionType, device.ProtocolType));
        // The seeded simulator plus the new terminal; the second SaveTpe updated the row instead
        // of adding a third.
        Assert.Equal(2, tpe.GetTpeList(TenantId, StoreId).Count());

        Assert.True((await tpe.TestTpeConnectionAsync(device)).Success);
        // The connection test persists the status, so it is re-read from the repository rather
        // than from the local object.
        Assert.Equal("CONNECTED", tpe.GetTpeById(device.Id)!.Status);

        var approved = await tpe.ExecuteTpePaymentAsync(device, 40m, "TND", Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid(), "Caissier");
        Assert.True(approved.Success);
        Assert.Equal("APPROVED", TxStatus(t, device.Id, 40m));
        Assert.Equal("000001", approved.AuthorizationCode);

        var declined = await tpe.ExecuteTpePaymentAsync(device, 150m, "TND", Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid(), "Caissier");
        Assert.False(declined.Success);
        Assert.Equal(("DECLINED", "51"), (declined.Status, declined.ResponseCode));
        Assert.Equal("DECLINED", TxStatus(t, device.Id, 150m));

        lock (standIn.Received)
        {
            Assert.Equal(2, standIn.Received.Count);
            using var req = JsonDocument.Parse(standIn.Received[0]);
            Assert.Equal(("SALE", 40m, "TID-TEST"), (req.RootElement.GetProperty("command").GetString(), req.RootElement.GetProperty("amount").GetDecimal(), req.RootElement.GetProperty("tid").GetString()));
        }
    }

    [Fact]
    public async Task Ip_terminal_that_does_not_answer_gives_an_error_and_a_disconnected_test()
    {
        using var t = new TestDatabase();
        var tpe = new TpeService(new TpeRepository(t.Db));
        // Picks the template by its Id. The detected device here has connection data only, with no
        // brand.
        var template = tpe.GetAvailableProfileTemplates().First(p => p.Id == "PROFILE_CAISSE_01");
        // The port from FreeTcpPort has had its listener stopped, so nothing answers there.
        var device = tpe.CreateFromTemplate(template, new TpeDetectedDevice { ConnectionType = "ETHERNET_IP", IpAddress = "127.0.0.1", Port = FreeTcpPort() }, TenantId, StoreId);
        // Caps how long the connection test and payment wait on the silent port.
        device.TimeoutSeconds = 5;
        tpe.SaveTpe(device);

        Assert.False((await tpe.TestTpeConnectionAsync(device)).Success);
        Assert.Equal("DISCONNECTED", tpe.GetTpeById(device.Id)!.Status);
        var failed = await tpe.ExecuteTpePaymentAsync(device, 10m, "TND", Guid.Empty, Guid.NewGuid(), Guid.NewGuid(), "Caissier");
        Assert.False(failed.Success);
        // A payment that cannot reach the terminal is still recorded, with status ERROR.
        Assert.Equal("ERROR", TxStatus(t, device.Id, 10m));

        // A terminal whose reply carries no status has not approved the payment.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        device.Port = ((IPEndPoint)listener.LocalEndpoint).Port;
        // Fake terminal: it accepts one client, reads one request line, and replies with a JSON
        // line that has a response code and message but no status field.
        var terminal = Task.Run(async () =>
        {
            using var client = await listener.AcceptTcpClientAsync();
            using var stream = client.GetStream();
            await new StreamReader(stream).ReadLineAsync();
            await stream.WriteAsync(System.Text.Encoding.UTF8.GetBytes("{\"responseCode\":\"05\",\"message\":\"ERREUR LECTURE CARTE\"}\n"));
        });
        var unanswered = await tpe.ExecuteTpePaymentAsync(device, 11m, "TND", Guid.Empty, Guid.NewGuid(), Guid.NewGuid(), "Caissier");
        // Awaiting the fake terminal surfaces any failure on its side before the listener is
        // stopped.
        await terminal;
        listener.Stop();
        Assert.False(unanswered.Success);
        // Because a reply arrived, the row is DECLINED rather than ERROR.
        Assert.Equal("DECLINED", TxStatus(t, device.Id, 11m));
    }

    /// <summary>
    /// Binds to port 0 so the OS picks a free TCP port, then stops the listener so the caller can
    /// bind it. Another process could take the port before then.
    /// </summary>
    private static int FreeTcpPort()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    /// <summary>
    /// Same approach for UDP; disposing the client releases the port before it is returned.
    /// </summary>
    private static int FreeUdpPort()
    {
        using var u = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        return ((IPEndPoint)u.Client.LocalEndPoint!).Port;
    }

    [Fact]
    public async Task Local_server_serves_tables_products_orders_kds_and_answers_discovery()
    {
        using var t = new TestDatabase();
        var restaurant = new RestaurantService(new RestaurantRepository(t.Db));
        // One port for HTTP and one for UDP discovery, both on loopback.
        int port = FreeTcpPort(), udpPort = FreeUdpPort();
        using var server = new PosLocalServer(restaurant, new ProductRepository(t.Db), t.Db, port, udpPort);
        server.Start();
        Assert.True(server.IsRunning);
        // A generous timeout, since each request goes through the server running in-process.
        using var http = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{port}/"), Timeout = TimeSpan.FromSeconds(20) };

        Assert.Contains("<html", await http.GetStringAsync("waiter"));
        Assert.Contains("<html", await http.GetStringAsync("kds"));

        // The waiter page reads t.id, t.tableNumber, p.id, p.name, p.price, p.destination, p.categoryName.
        using var tables = JsonDocument.Parse(await http.GetStringAsync("api/restaurant/tables"));
        var t1 = tables.RootElement.EnumerateArray().Single(x => x.GetProperty("tableNumber").GetString() == "T1");
        var tableId = Guid.Parse(t1.GetProperty("id").GetString()!);
        using var products = JsonDocument.Parse(await http.GetStringAsync("api/products"));
        // The first product with a positive price. Its destination must be CUISINE for the KDS
        // checks below.
        var p = products.RootElement.EnumerateArray().First(x => x.GetProperty("price").GetDecimal() > 0);
        Assert.Equal("CUISINE", p.GetProperty("destination").GetString());
        // The category name in the API output must match the repository's value and must not be
        // empty.
        var catalogProduct = new ProductRepository(t.Db).GetProductById(p.GetProperty("id").GetGuid(), StoreId)!;
        Assert.False(string.IsNullOrEmpty(catalogProduct.CategoryName));
        Assert.Equal(catalogProduct.CategoryName, p.GetProperty("categoryName").GetString());

        // sendOrderToKitchen: the cart as the page posts it.
        var cartLine = new { productId = p.GetProperty("id").GetString(), name = p.GetProperty("name").GetString(), price = p.GetProperty("price").GetDecimal(), qty = 2, destination = "CUISINE" };
        var post = await http.PostAsJsonAsync("api/restaurant/orders", new { tableId, tableName = "T1", waiterName = "Serveur Mobile", items = new[] { cartLine } });
        post.EnsureSuccessStatusCode();
        using var posted = JsonDocument.Parse(await post.Content.ReadAsStringAsync());
        var orderId = posted.RootElement.GetProperty("orderId").GetGuid();

        var table = restaurant.GetTableById(tableId);
        Assert.NotEqual("LIBRE", table.Status);
        // The table total is the line price times quantity; for example, a price of 12.5 with qty
        // 2 gives 25.
        Assert.Equal(cartLine.price * 2, table.CurrentTotal);
        Assert.Equal(orderId, table.ActiveOrderId);
        // The posted order is also stored as an order with source WAITER, waiting for the cashier.
        using (var conn = t.Db.CreateConnection())
            Assert.Equal("WAITING_CASHIER", conn.ExecuteScalar<string>("SELECT status FROM orders WHERE id = @id AND order_source = 'WAITER';", new { id = orderId.ToString() }));

        // The KDS page reads o.orderId, o.tableName, o.items, item.id, item.productName, item.status.
        using var kds = JsonDocument.Parse(await http.GetStringAsync("api/kds/orders?station=ALL"));
        // Single asserts that the station=ALL feed lists the new order exactly once.
        var card = kds.RootElement.EnumerateArray().Single(o => o.GetProperty("orderId").GetGuid() == orderId);
        Assert.Equal("T1", card.GetProperty("tableName").GetString());
        var item = Assert.Single(card.GetProperty("items").EnumerateArray());
        Assert.Equal((cartLine.name, "EN_ATTENTE"), (item.GetProperty("productName").GetString(), item.GetProperty("status").GetString()));
        var itemId = item.GetProperty("id").GetGuid();

        (await http.PostAsJsonAsync($"api/kds/orders/{itemId}/status", new { status = "EN_PRÉPARATION" })).EnsureSuccessStatusCode();
        // The status change is read back through the service. It must set KitchenStatus and stamp
        // PreparationStartedAt.
        var kitchenItem = Assert.Single(restaurant.GetKitchenOrders("CUISINE"), i => i.Id == itemId);
        Assert.Equal("EN_PRÉPARATION", kitchenItem.KitchenStatus);
        Assert.NotNull(kitchenItem.PreparationStartedAt);

        // A tablet looking for the server on the LAN gets its HTTP port back.
        using var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        // The discovery probe the server answers over UDP.
        var probe = Encoding.UTF8.GetBytes("CYLAFEN_DISCOVER");
        UdpReceiveResult? reply = null;
        // Up to 20 sends with a 250 ms wait each, about 5 seconds in all. This covers a listener
        // that is not yet ready and datagrams that may be lost.
        for (int attempt = 0; attempt < 20 && reply == null; attempt++)
        {
            await udp.SendAsync(probe, probe.Length, new IPEndPoint(IPAddress.Loopback, udpPort));
            using var wait = new CancellationTokenSource(TimeSpan.FromMilliseconds(250));
            try { reply = await udp.ReceiveAsync(wait.Token); } catch (OperationCanceledException) { }
        }
        Assert.NotNull(reply);
        using var answer = JsonDocument.Parse(reply.Value.Buffer);
        // The discovery reply is JSON whose HttpPort equals the server's HTTP port.
        Assert.Equal(port, answer.RootElement.GetProperty("HttpPort").GetInt32());

        // IsRunning turns false after Stop, before the using block disposes the server.
        server.Stop();
        Assert.False(server.IsRunning);
    }

    [Fact]
    public async Task Local_server_rejects_unknown_routes_and_a_bad_order()
    {
        using var t = new TestDatabase();
        int port = FreeTcpPort();
        using var server = new PosLocalServer(new RestaurantService(new RestaurantRepository(t.Db)), new ProductRepository(t.Db), t.Db, port, FreeUdpPort());
        server.Start();
        using var http = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{port}/"), Timeout = TimeSpan.FromSeconds(20) };

        // A route the server does not know returns 404.
        Assert.Equal(HttpStatusCode.NotFound, (await http.GetAsync("api/inconnu")).StatusCode);
        // A tableId that is not a GUID makes the server answer 500.
        var bad = await http.PostAsJsonAsync("api/restaurant/orders", new { tableId = "pas-un-guid", tableName = "T1", waiterName = "S", items = Array.Empty<object>() });
        Assert.Equal(HttpStatusCode.InternalServerError, bad.StatusCode);
        using var conn = t.Db.CreateConnection();
        // The failed order left no row in restaurant_orders.
        Assert.Equal(0, conn.ExecuteScalar<int>("SELECT COUNT(*) FROM restaurant_orders;"));
    }
}
