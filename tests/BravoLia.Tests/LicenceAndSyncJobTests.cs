/*
 * Tests licence activation, heartbeat and deactivation through LicenseManager, and queue upload
 * through SyncQueueEngine and CyvariaCloudClient. Each runs against a local HTTP server object
 * that records the requests it receives. The licence tests point LicenseManager at that server
 * with an ApiUrlConfig file beside the test binaries, created before the manager is used and
 * deleted on dispose. Each test has its own TestDatabase. The assertions compare the server's
 * request log with database state to show what was sent and what was stored.
 */
using BravoLia.Application;
using BravoLia.Core.Models;
using BravoLia.Licensing;
using BravoLia.Persistence;
using BravoLia.Persistence.Repositories;
using BravoLia.Stubs;
using BravoLia.Sync;
using Dapper;
using Xunit;

namespace BravoLia.Tests;

/// <summary>
/// Licence and cloud sync, against the stand-ins in stubs/ on 127.0.0.1. The
/// licence server stand-in always refuses: nothing here makes a key or passes the licence check.
/// </summary>
public class LicenceAndSyncJobTests
{
    /// <summary>
    /// Same ids as the seeded tenant, store, terminal and cashier. The inserted licence row and the
    /// checkout rely on them.
    /// </summary>
    private static readonly Guid Tenant = Guid.Parse("11111111-1111-1111-1111-111111111111");
    private static readonly Guid Store = Guid.Parse("22222222-2222-2222-2222-222222222222");
    private static readonly Guid Terminal = Guid.Parse("33333333-3333-3333-3333-333333333333");
    private static readonly Guid Cashier = Guid.Parse("55555555-5555-5555-5555-555555555555");

    /// <summary>
    /// Points LicenseManager at the stand-in through the api_url it reads from posveep-config.json
    /// (ResolveApiUrl). The file holds api_url only: no activation_status or license_key, which
    /// TryRestoreLicenseFromConfig would read as an activation. Removed on dispose.
    /// </summary>
    private sealed class ApiUrlConfig : IDisposable
    {
        private readonly string _file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "posveep-config.json");

        /// <summary>
        /// If either system-wide copy exists, the test fails here instead of running against
        /// another URL.
        /// </summary>
        public ApiUrlConfig(string apiUrl)
        {
            // The machine-wide and per-user copies are read first: none may be there.
            foreach (var folder in new[] { Environment.SpecialFolder.CommonApplicationData, Environment.SpecialFolder.LocalApplicationData })
                Assert.False(File.Exists(Path.Combine(Environment.GetFolderPath(folder), "POSVEEP", "posveep-config.json")), "posveep-config.json already present in " + folder);
            // Serialising an anonymous object gives a file whose only key is exactly api_url.
            File.WriteAllText(_file, System.Text.Json.JsonSerializer.Serialize(new { api_url = apiUrl }));
        }

        /// <summary>
        /// File.Delete does not throw when the file is already gone.
        /// </summary>
        public void Dispose() => File.Delete(_file);
    }

    [Fact]
    public async Task Fresh_database_is_unlicensed_and_a_refused_activation_stores_nothing()
    {
        // Created in this order so they are disposed in reverse: database, then config file, then
        // server.
        using var server = new LicenceServerStandIn();
        using var config = new ApiUrlConfig(server.ApiUrl);
        using var t = new TestDatabase();
        var licenses = new LicenseRepository(t.Db);
        var manager = new LicenseManager(licenses);

        // A fresh database has no licence row, so validation fails with NO_LICENSE.
        var first = manager.ValidateLicense();
        Assert.False(first.IsValid);
        Assert.Equal("NO_LICENSE", first.FailureCode);

        // ActivationWindow passes the typed key as it is.
        var result = await manager.ActivateOnlineAsync("abcd-efgh-ijkl-mnop");
        // The refusal returns the server's message, after exactly one request, to the activate
        // path.
        Assert.False(result.Success);
        Assert.Equal("Licence refusée par le serveur.", result.Message);
        Assert.Equal(new[] { "/api/license/activate" }, server.Requests);

        // Nothing is stored after a refused activation, so validation still reports NO_LICENSE.
        Assert.Null(licenses.GetActiveLicense());
        Assert.Equal("NO_LICENSE", manager.ValidateLicense().FailureCode);
        // MainWindow.SystemSettings: heartbeat and the licence panel.
        Assert.False(await manager.ValidateHeartbeatAsync());
        // The heartbeat and the details panel made no request: the server still shows only the
        // activation request.
        var details = manager.GetLicenseDetails();
        Assert.False(details.IsActive);
        Assert.Equal("Non activée", details.Status);
        Assert.Single(server.Requests);
    }

    [Fact]
    public async Task A_stored_revoked_licence_stays_invalid_and_the_server_refuses_heartbeat_and_deactivation()
    {
        using var server = new LicenceServerStandIn();
        using var config = new ApiUrlConfig(server.ApiUrl);
        using var t = new TestDatabase();
        var licenses = new LicenseRepository(t.Db);
        var manager = new LicenseManager(licenses);
        // A licence row left revoked, with no activation proof: the only state in which the
        // program sends a heartbeat or a deactivation.
        using (var conn = t.Db.CreateConnection())
            conn.Execute(@"INSERT INTO licenses (id, tenant_id, store_id, terminal_id, license_key, token_payload_encrypted, device_id_hash, issued_at, expires_at, offline_grace_days, last_server_contact_utc, status)
                           VALUES (@id, @tenant, @store, @terminal, 'REVOQUEE-0000', '', '', @old, @old, 30, @old, 'REVOKED')",
                new { id = Guid.NewGuid().ToString(), tenant = Tenant.ToString(), store = Store.ToString(), terminal = Terminal.ToString(), old = DateTime.UtcNow.AddDays(-400).ToString("o") });
        // Kept so the test can show that a refused heartbeat does not update the last server
        // contact.
        var contactBefore = licenses.GetActiveLicense()!.LastServerContactUtc;

        Assert.False(manager.ValidateLicense().IsValid);

        // The heartbeat is sent to the validate path and refused. It returns false and leaves
        // LastServerContactUtc as it was.
        Assert.False(await manager.ValidateHeartbeatAsync());
        Assert.Equal(contactBefore, licenses.GetActiveLicense()!.LastServerContactUtc);

        // The server refuses the deactivation, yet the local licence row is removed and the
        // message starts with the local detachment text.
        var (_, message) = await manager.DeactivateOnlineAsync("Demande de transfert par le commerçant");
        Assert.StartsWith("La licence a été détachée de ce PC localement.", message);
        // Exactly two requests were made, validate then deactivate.
        Assert.Equal(new[] { "/api/license/validate", "/api/license/deactivate" }, server.Requests);
        Assert.Null(licenses.GetActiveLicense());
        Assert.False(manager.GetLicenseDetails().IsActive);
    }

    [Fact]
    public async Task Sale_queue_rows_are_uploaded_received_ones_marked_synced_and_an_unreadable_one_kept_pending()
    {
        using var server = new CloudServerStandIn();
        using var t = new TestDatabase();
        var db = t.Db;
        var syncRepo = new SyncQueueRepository(db);

        // A till sale (MainWindow.PosPaymentAndReceipt ProcessPayment) writes its sync_queue row.
        var sales = new SalesService(db, new ProductRepository(db), new StockRepository(db), new CashMovementRepository(db),
            new SuspendedSaleRepository(db), syncRepo, new AuditRepository(db));
        var product = new ProductRepository(db).GetProductByBarcode("61912345002", Store)!;
        // Read directly from cash_sessions with status OPEN. Guid.Parse throws if the seed has no
        // open session.
        Guid session;
        using (var conn = db.CreateConnection())
            session = Guid.Parse(conn.ExecuteScalar<string>("SELECT id FROM cash_sessions WHERE status = 'OPEN' LIMIT 1")!);
        // The checkout enqueues one or more sync_queue rows for the sale, in the same call that
        // saves it.
        var sale = sales.ProcessCheckout(new CheckoutRequest
        {
            TenantId = Tenant, StoreId = Store, TerminalId = Terminal, SessionId = session, UserId = Cashier, UserRole = "CASHIER",
            Items = { new CartItem { Product = product, Quantity = 2, UnitPrice = product.SellingPrice, OriginalUnitPrice = product.SellingPrice, TaxRate = product.TaxRate } },
            Payments = { new SalePayment { Method = "CASH", Amount = 2 * product.SellingPrice } }
        }, "CASHIER");
        // And one row whose payload the server cannot read.
        var broken = new SyncQueueItem { EntityType = "STOCK", EntityId = product.Id, Operation = "UPDATE", Payload = "{illisible", Status = "PENDING" };
        // A STOCK row whose payload is not valid JSON, so the server rejects it.
        syncRepo.Enqueue(broken);
        // The sale's row ids are collected before syncing, since the later checks match on them.
        var saleRows = syncRepo.GetPendingItems().Where(i => i.EntityId == sale.Id).Select(i => i.Id).ToList();
        Assert.NotEmpty(saleRows);

        var client = new CyvariaCloudClient(server.Url, licenseKey: "CLE-POSTE-TEST", terminalId: Terminal.ToString());
        var engine = new SyncQueueEngine(syncRepo, client);
        // One connectivity check and one upload pass.
        await engine.CheckConnectivityAndSyncAsync();

        var rows = syncRepo.GetRecentSyncHistory(50).ToList();
        // Every sale row is SYNCED. The unreadable row is FAILED with a message containing
        // "rejeté", yet GetPendingItems still returns it as the only pending item.
        Assert.All(rows.Where(r => saleRows.Contains(r.Id)), r => Assert.Equal("SYNCED", r.Status));
        var kept = rows.Single(r => r.Id == broken.Id);
        Assert.Equal("FAILED", kept.Status);
        Assert.Contains("rejeté", kept.ErrorMessage);
        Assert.Equal(new[] { broken.Id }, syncRepo.GetPendingItems().Select(i => i.Id));
        // The client logged in, and every request carried the licence key given to its
        // constructor.
        Assert.Contains("GET /client/login", server.Requests);
        Assert.NotEmpty(server.LicenseKeys);
        Assert.All(server.LicenseKeys, k => Assert.Equal("CLE-POSTE-TEST", k));
        var overview = engine.GetOverview();
        Assert.True(overview.IsOnline);
        // The overview counts the rejected row as pending and the sale rows as synced.
        Assert.Equal((1, saleRows.Count), (overview.PendingCount, overview.SyncedCount));
    }

    [Fact]
    public async Task Ping_answers_only_while_the_server_is_up_and_an_offline_engine_sends_nothing()
    {
        using var t = new TestDatabase();
        var syncRepo = new SyncQueueRepository(t.Db);
        syncRepo.Enqueue(new SyncQueueItem { EntityType = "SALE", EntityId = Guid.NewGuid(), Operation = "CREATE", Payload = "{}", Status = "PENDING" });

        string url;
        using (var server = new CloudServerStandIn())
        {
            url = server.Url;
            // The constructor arguments here are positional: URL, licence key, terminal id.
            var client = new CyvariaCloudClient(url, "CLE-POSTE-TEST", Terminal.ToString());
            Assert.True(await client.PingServerAsync());
            // Once the client is marked offline, the ping returns false without a request, so the
            // server logs only the first ping.
            client.SetOnlineStatus(false);
            Assert.False(await client.PingServerAsync());
            Assert.Single(server.Requests);
        }

        // The server is disposed, so the same URL no longer answers. The sync records the
        // unreachable-server error and keeps the item pending, not failed.
        var engine = new SyncQueueEngine(syncRepo, new CyvariaCloudClient(url, "CLE-POSTE-TEST", Terminal.ToString()));
        await engine.CheckConnectivityAndSyncAsync();
        Assert.Equal("Serveur Cloud / Internet inaccessible", engine.GetOverview().LastError);
        Assert.Equal(1, syncRepo.GetPendingCount());
        Assert.Equal(0, syncRepo.GetFailedCount());
    }

    [Fact]
    public async Task Cloud_sync_without_a_licence_skips_and_sends_nothing()
    {
        using var server = new CloudServerStandIn();
        using var t = new TestDatabase();
        var client = new CyvariaCloudClient(server.Url, "CLE-POSTE-TEST", Terminal.ToString());
        // A fresh database has no licence row, so the sync stops before contacting the server. It
        // reports the message, keeps it as LastError and sends no request.
        var service = new CloudSyncService(t.Db, client, new LicenseRepository(t.Db));

        var result = await service.TriggerSyncAsync();

        Assert.False(result.Success);
        Assert.Equal("Aucune licence active configurée pour la synchronisation Web.", result.Message);
        Assert.Equal(result.Message, service.LastError);
        Assert.Empty(server.Requests);
    }
}
