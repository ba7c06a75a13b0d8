/*
 * Each test runs against a fresh TestDatabase, builds UserService and SettingsService from new
 * repositories over that one SqliteDatabaseContext, calls them the way the window handlers do, and
 * checks the results by reading back through the services. Where a service exposes nothing to
 * read, the test queries audit_logs or users directly with Dapper. Services built separately share
 * only the database, so a value saved through one is seen by the other. The network test also
 * writes a machine-wide file, and its finally block puts that file back as it was.
 */
using BravoLia.Application;
using BravoLia.Core.Models;
using BravoLia.Persistence;
using BravoLia.Persistence.Repositories;
using Dapper;
using Xunit;

namespace BravoLia.Tests;

/// <summary>
/// Sign-in, users and roles, settings and help articles, through the
/// services the program builds in App.xaml.cs and the calls the MainWindow handlers make.
/// </summary>
public class AccessAndSettingsJobTests
{
    // Ids MainWindow uses (MainWindow.xaml.cs), seeded by SqliteDatabaseContext.
    private static readonly Guid Tenant = Guid.Parse("11111111-1111-1111-1111-111111111111");
    private static readonly Guid Store = Guid.Parse("22222222-2222-2222-2222-222222222222");
    /// <summary>
    /// Terminal is passed as the terminal id to every audited call. Cashier is both the expected id
    /// of the seeded caissier1 user and the acting user for admin operations.
    /// </summary>
    private static readonly Guid Terminal = Guid.Parse("33333333-3333-3333-3333-333333333333");
    private static readonly Guid Cashier = Guid.Parse("55555555-5555-5555-5555-555555555555");

    // The demo users' stored password (SqliteDatabaseContext.DefaultSeed.cs); SecurityService.VerifyPassword
    // compares a value not in its own hash format as plain text.
    private const string SeedPassword = "10000.rA9zH3V4kL8pQ2wX.Y8jKlMnOpQrStUvWxYz0123456789abcdef";

    /// <summary>
    /// A new UserService with new repositories is built on each call, so tests share no in-memory
    /// service state, only the database.
    /// </summary>
    private static UserService Users(SqliteDatabaseContext db) =>
        new(new UserRepository(db), new RoleAndPermissionRepository(db), new AuditRepository(db), new SecurityPolicyRepository(db));

    /// <summary>
    /// All twelve repositories wrap the same context, so a security policy saved here is the one a
    /// UserService built on that database applies.
    /// </summary>
    private static SettingsService Settings(SqliteDatabaseContext db) =>
        new(new SettingsRepository(db), new TenantSettingsRepository(db), new RoleAndPermissionRepository(db),
            new TaxRepository(db), new PaymentMethodRepository(db), new DocumentSequenceRepository(db),
            new PrinterRepository(db), new SecurityPolicyRepository(db), new FeatureFlagRepository(db),
            new WarehouseRepository(db), new StoreRepository(db), new AuditRepository(db));

    /// <summary>
    /// Returns the user's audit actions ordered by created_at, so assertions on order, such as
    /// LOGIN_SUCCESS before LOGOUT, rely on the stored timestamps sorting in call order.
    /// </summary>
    private static List<string> Actions(SqliteDatabaseContext db, Guid userId)
    {
        using var conn = db.CreateConnection();
        // user_id is matched as text, so the Guid is passed as a string.
        return conn.Query<string>("SELECT action FROM audit_logs WHERE user_id = @id ORDER BY created_at", new { id = userId.ToString() }).ToList();
    }

    [Fact]
    public void Seeded_cashier_signs_in_gets_the_role_menus_and_sign_out_is_logged()
    {
        using var t = new TestDatabase();
        var users = Users(t.Db);

        // Authenticate returns a tuple, deconstructed here. The other tests read the same values
        // as Success, Message and LoggedUser.
        var (ok, message, user) = users.Authenticate("caissier1", SeedPassword, Tenant, Terminal);

        // The service's message is passed as the assertion message, so a refused sign-in shows its
        // reason.
        Assert.True(ok, message);
        Assert.Equal(Cashier, user.Id);
        Assert.Equal("CASHIER", user.Role);
        // ApplyUserSession (MainWindow.SessionPermissions) reads the effective permissions of the user's role.
        var perms = users.GetEffectivePermissions(user.Id, user.Role, Tenant);
        // Single requires exactly one wildcard row per menu. A duplicate row for the role would
        // make it throw.
        Assert.True(perms.Single(p => p.MenuCode == "CAISSE" && p.SubMenuCode == "*").CanRead);
        Assert.False(perms.Single(p => p.MenuCode == "PARAMETRES" && p.SubMenuCode == "*").IsVisible);
        // The per-action check agrees with the hidden PARAMETRES menu: a cashier cannot read it.
        Assert.False(users.HasMenuPermission(user.Id, user.Role, Tenant, "PARAMETRES", "*", "READ"));

        users.LogLogout(user.Id, user.Username, Terminal);
        // Exactly two entries exist for this user: one from the successful Authenticate and one
        // from LogLogout.
        Assert.Equal(new[] { "LOGIN_SUCCESS", "LOGOUT" }, Actions(t.Db, Cashier));
        // A successful sign-in also stamps LastLoginAt on the stored user.
        Assert.NotNull(new UserRepository(t.Db).GetById(Cashier)!.LastLoginAt);
    }

    [Fact]
    public void Sign_in_refuses_a_wrong_password_an_unknown_user_a_disabled_and_a_locked_account()
    {
        using var t = new TestDatabase();
        var users = Users(t.Db);

        // A wrong password gives the generic message and a null user.
        var wrong = users.Authenticate("caissier1", "mauvais", Tenant, Terminal);
        Assert.False(wrong.Success);
        Assert.Equal("Nom d'utilisateur ou mot de passe incorrect.", wrong.Message);
        Assert.Null(wrong.LoggedUser);
        // A failed attempt writes exactly one LOGIN_FAILED audit row against the known user.
        Assert.Equal(new[] { "LOGIN_FAILED" }, Actions(t.Db, Cashier));

        // An unknown username gets the same text as a wrong password, so the message does not tell
        // which of the two was wrong.
        Assert.Equal("Nom d'utilisateur ou mot de passe incorrect.", users.Authenticate("inconnu", "x", Tenant, Terminal).Message);
        Assert.False(users.Authenticate("caissier1", "", Tenant, Terminal).Success);

        // A lock still in force refuses even the right password.
        using (var conn = t.Db.CreateConnection())
            conn.Execute("UPDATE users SET locked_until = @until WHERE id = @id", new { until = DateTime.UtcNow.AddMinutes(15).ToString("o"), id = Cashier.ToString() });
        var locked = users.Authenticate("caissier1", SeedPassword, Tenant, Terminal);
        Assert.False(locked.Success);
        Assert.StartsWith("Compte temporairement verrouillé", locked.Message);

        // The lock set above is still in force when the disabled message comes back, so the
        // disabled check is made before the lock check. Another id acts as the admin here.
        Assert.True(users.ToggleUserStatus(Cashier, false, Guid.Parse("44444444-4444-4444-4444-444444444444"), "Admin", Terminal).Success);
        Assert.Equal("Votre compte est désactivé ou suspendu. Contactez un administrateur.",
            users.Authenticate("caissier1", SeedPassword, Tenant, Terminal).Message);
    }

    [Fact]
    public void A_user_is_created_updated_reset_disabled_and_deleted_and_a_role_tree_is_saved_and_read_back()
    {
        using var t = new TestDatabase();
        var users = Users(t.Db);
        var settings = Settings(t.Db);

        // MainWindow.Settings: BtnSaveUser (new user), then edit, reset password, toggle, delete.
        var created = users.CreateUser(Tenant, new User { FirstName = "Sami", LastName = "Ben Ali", Username = "sami", RoleId = "CASHIER", TenantId = Tenant },
            "secret1", "secret1", Cashier, "Admin", Terminal);
        Assert.True(created.Success, created.Message);
        // GetUsers fills FullName from first and last name, and RoleName from the role code.
        var sami = users.GetUsers(Tenant).Single(u => u.Username == "sami");
        Assert.Equal("Sami Ben Ali", sami.FullName);
        Assert.Equal("Caissier / Opérateur Vente", sami.RoleName);
        Assert.True(users.Authenticate("sami", "secret1", Tenant, Terminal).Success);
        // The same password gives a different stored hash for each user; a hash of the former
        // SHA-256 form still signs in.
        Assert.True(users.CreateUser(Tenant, new User { FirstName = "Rim", LastName = "Saidi", Username = "rim", RoleId = "CASHIER", TenantId = Tenant },
            "secret1", "secret1", Cashier, "Admin", Terminal).Success);
        using (var conn = t.Db.CreateConnection())
        {
            // Two distinct hashes for one password show that each user's hash uses its own salt.
            Assert.Equal(2, conn.ExecuteScalar<int>("SELECT COUNT(DISTINCT password_hash) FROM users WHERE username IN ('sami', 'rim')"));
            // Builds a Base64 SHA-256 of the password joined to the fixed suffix shown, then
            // writes it over the second user's stored hash.
            var legacy = Convert.ToBase64String(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes("secret1<SALT_PLACEHOLDER>")));
            conn.Execute("UPDATE users SET password_hash = @legacy WHERE username = 'rim'", new { legacy });
        }
        // Authenticate still accepts the password against that overwritten hash.
        Assert.True(users.Authenticate("rim", "secret1", Tenant, Terminal).Success);

        sami.LastName = "Trabelsi";
        sami.RoleId = "MANAGER";
        // Null for both password arguments leaves the password unchanged, so only the name and
        // role are updated.
        Assert.True(users.UpdateUser(sami, null, null, Cashier, "Admin", Terminal).Success);
        // The user is re-read so the assertion checks stored values, not the edited object.
        sami = users.GetUserById(sami.Id);
        Assert.Equal(("Sami Trabelsi", "MANAGER"), (sami.FullName, sami.RoleId));

        // After ChangePassword the old password is refused and the new one accepted.
        Assert.True(users.ChangePassword(sami.Id, "nouveau9", "nouveau9", Cashier, "Admin", Terminal).Success);
        Assert.False(users.Authenticate("sami", "secret1", Tenant, Terminal).Success);
        Assert.True(users.Authenticate("sami", "nouveau9", Tenant, Terminal).Success);

        Assert.True(users.ToggleUserStatus(sami.Id, false, Cashier, "Admin", Terminal).Success);
        // Disabling sets both IsActive false and Status "INACTIF". Assert.Single with a predicate
        // also proves there is only one such row.
        Assert.Single(users.GetUsers(Tenant), u => u.Username == "sami" && !u.IsActive && u.Status == "INACTIF");

        Assert.True(users.DeleteUser(sami.Id, Cashier, "Admin", Terminal).Success);
        // The deleted user no longer appears in GetUsers.
        Assert.DoesNotContain(users.GetUsers(Tenant), u => u.Username == "sami");

        // MainWindow.Configuration: a new role, then its permission tree saved and read back.
        settings.SaveRole(new Role { Id = Guid.NewGuid(), TenantId = Tenant, Code = "INVENTAIRE", Name = "Inventoriste", IsActive = true }, new List<string>());
        Assert.Contains(settings.GetRoles(Tenant), r => r.Code == "INVENTAIRE");
        // The tree has three levels: menu, submenu, action. The check covers every action node.
        var tree = users.GetPermissionTree(Tenant, "INVENTAIRE", null);
        Assert.DoesNotContain(tree.SelectMany(m => m.Children).SelectMany(n => n.Children), a => a.IsChecked == true);
        // Only the READ action under the first STOCK submenu is checked before the whole tree is
        // saved.
        var stockMenu = tree.Single(m => m.Code == "STOCK").Children.First();
        stockMenu.Children.Single(a => a.ActionKey == "READ").IsChecked = true;
        users.SavePermissionTree(Tenant, "INVENTAIRE", null, tree);

        var back = users.GetPermissionTree(Tenant, "INVENTAIRE", null).Single(m => m.Code == "STOCK").Children.Single(n => n.Code == stockMenu.Code);
        // The four action flags come back in order with only READ set, which shows READ is the
        // first action of a submenu.
        Assert.Equal(new[] { true, false, false, false }, back.Children.Select(a => a.IsChecked == true));
        // With Guid.Empty as the user, the result comes from the role's saved tree alone.
        Assert.True(users.HasMenuPermission(Guid.Empty, "INVENTAIRE", Tenant, "STOCK", stockMenu.Code, "READ"));
        Assert.False(users.HasMenuPermission(Guid.Empty, "INVENTAIRE", Tenant, "STOCK", stockMenu.Code, "DELETE"));
    }

    [Fact]
    public void User_rules_refuse_a_taken_username_an_unknown_role_a_mismatch_a_short_password_and_self_deletion()
    {
        using var t = new TestDatabase();
        var users = Users(t.Db);
        // Local helper that builds an unsaved user with the given username and role code.
        User New(string name, string role) => new() { FirstName = "A", LastName = "B", Username = name, RoleId = role, TenantId = Tenant };

        // The seeded username is refused even though the password and confirmation are valid.
        Assert.Equal("Le nom d'utilisateur « caissier1 » est déjà utilisé.",
            users.CreateUser(Tenant, New("caissier1", "CASHIER"), "abcd", "abcd", Cashier, "Admin", Terminal).Message);
        Assert.Equal("Le rôle sélectionné « PILOTE » n'existe pas dans le système.",
            users.CreateUser(Tenant, New("x1", "PILOTE"), "abcd", "abcd", Cashier, "Admin", Terminal).Message);
        Assert.Equal("Les mots de passe ne correspondent pas.",
            users.CreateUser(Tenant, New("x2", "CASHIER"), "abcd", "abce", Cashier, "Admin", Terminal).Message);
        // The seeded policy asks for 4 characters at least.
        Assert.False(users.CreateUser(Tenant, New("x3", "CASHIER"), "abc", "abc", Cashier, "Admin", Terminal).Success);
        // The acting user and the target are the same id, so the delete is refused.
        Assert.Equal("Vous ne pouvez pas supprimer votre propre compte.", users.DeleteUser(Cashier, Cashier, "Admin", Terminal).Message);
        // None of the refused x-users were stored: a failed validation leaves no row.
        Assert.DoesNotContain(users.GetUsers(Tenant), u => u.Username.StartsWith("x"));
        // Editing a user with no role selected is refused; the stored role stays.
        var nour = users.CreateUser(Tenant, New("nour", "CASHIER"), "abcd", "abcd", Cashier, "Admin", Terminal).CreatedUser;
        nour.RoleId = "";
        // An empty RoleId is refused on update, just as an unknown role is refused on creation.
        Assert.False(users.UpdateUser(nour, null, null, Cashier, "Admin", Terminal).Success);
        // Re-reading shows the refusal wrote nothing.
        Assert.Equal("CASHIER", users.GetUserById(nour.Id).RoleId);
    }

    [Fact]
    public void Settings_are_saved_and_read_back()
    {
        using var t = new TestDatabase();
        var settings = Settings(t.Db);

        // MainWindow.Configuration: tax, payment method, numbering sequence.
        settings.SaveTax(new TaxRateItem { Id = Guid.NewGuid(), TenantId = Tenant, Code = "TVA_12", Name = "TVA 12,5 %", Rate = 12.5m, IsActive = true });
        // The decimal rate comes back exactly, fraction included.
        Assert.Equal(12.5m, settings.GetTaxes(Tenant).Single(x => x.Code == "TVA_12").Rate);

        settings.SavePaymentMethod(new PaymentMethodItem { Id = Guid.NewGuid(), TenantId = Tenant, Code = "TICKET_RESTO", Name = "Ticket restaurant", OpensCashDrawer = false, RequiresReference = true, IsActive = true });
        var pay = settings.GetPaymentMethods(Tenant).Single(x => x.Code == "TICKET_RESTO");
        // Both booleans survive the round trip.
        Assert.Equal((false, true), (pay.OpensCashDrawer, pay.RequiresReference));

        // Picks the seeded tenant-wide FACTURE sequence, which has neither a store nor a terminal.
        var seq = settings.GetSequences(Tenant).Single(s => s.DocumentType == "FACTURE" && s.StoreId == null && s.TerminalId == null);
        seq.Prefix = "FV-";
        seq.IncludeYear = false;
        seq.CounterLength = 4;
        seq.CurrentCounter = 41;
        seq.ResetYearly = false;
        settings.SaveSequence(seq);
        // With the counter at 41, the next number is 42, padded to 4 digits after the prefix with
        // no year: FV-0042. Each call advances the stored counter, so the second call gives
        // FV-0043.
        Assert.Equal("FV-0042", settings.GenerateNextDocumentNumber(Tenant, "FACTURE"));
        Assert.Equal("FV-0043", settings.GenerateNextDocumentNumber(Tenant, "FACTURE"));

        // MainWindow.SystemSettings: printer, security policy, feature flag.
        settings.SavePrinter(new PrinterItem { Id = Guid.NewGuid(), TenantId = Tenant, StoreId = Store, Name = "Ticket comptoir", PrinterType = "THERMAL_58", InterfaceType = "RESEAU", IpAddress = "192.168.1.50" });
        var printer = settings.GetPrinters(Tenant).Single(p => p.Name == "Ticket comptoir");
        // Type, interface and address are read back as saved.
        Assert.Equal(("THERMAL_58", "RESEAU", "192.168.1.50"), (printer.PrinterType, printer.InterfaceType, printer.IpAddress));

        var policy = settings.GetSecurityPolicy(Tenant);
        policy.MaxLoginAttempts = 3;
        policy.MinPasswordLength = 8;
        settings.SaveSecurityPolicy(policy);
        // Both policy fields are re-read from storage.
        Assert.Equal((3, 8), (settings.GetSecurityPolicy(Tenant).MaxLoginAttempts, settings.GetSecurityPolicy(Tenant).MinPasswordLength));
        // The saved policy is the one user creation applies.
        Assert.False(Users(t.Db).CreateUser(Tenant, new User { FirstName = "A", LastName = "B", Username = "court", RoleId = "CASHIER" }, "abcdef", "abcdef", Cashier, "Admin", Terminal).Success);

        settings.ToggleFeatureFlag(Tenant, "FEATURE_ZAKAT", false);
        Assert.False(settings.GetFeatureFlags(Tenant).Single(f => f.FeatureKey == "FEATURE_ZAKAT").IsEnabled);
        // Switching the flag off shows both in the flag list and in IsFeatureEnabled.
        Assert.False(settings.IsFeatureEnabled(Tenant, "FEATURE_ZAKAT"));

        // Store and warehouse.
        var store = new Store { Id = Guid.NewGuid(), TenantId = Tenant, Code = "MAG-02", Name = "Magasin Sousse", Address = "Avenue Bourguiba", City = "Sousse", Phone = "+216 73 000 000" };
        settings.SaveStore(store);
        Assert.Equal("Sousse", settings.GetStoreById(store.Id).City);
        var warehouse = new Warehouse { Id = Guid.NewGuid(), TenantId = Tenant, StoreId = store.Id, Code = "DEP-02", Name = "Dépôt Sousse" };
        settings.SaveWarehouse(warehouse);
        var wBack = settings.GetWarehouses(Tenant).Single(w => w.Code == "DEP-02");
        // GetWarehouses fills StoreName from the linked store.
        Assert.Equal((store.Id, "Magasin Sousse"), (wBack.StoreId, wBack.StoreName));
        // BtnSaveOrgStoreModal_Click / BtnSaveOrgWarehouseModal_Click: listed rows edited and saved back.
        var listed = settings.GetStores(Tenant).Single(s => s.Id == store.Id);
        listed.Name = "Magasin Sousse Centre";
        settings.SaveStore(listed);
        wBack.Phone = "+216 73 111 111";
        settings.SaveWarehouse(wBack);
        // The listed store still carries its City, so saving the edited name does not clear it.
        Assert.Equal(("Magasin Sousse Centre", "Sousse"), settings.GetStores(Tenant).Where(s => s.Id == store.Id).Select(s => (s.Name, s.City)).Single());
        // Likewise the warehouse keeps its StoreId when only the phone is changed.
        Assert.Equal(("+216 73 111 111", store.Id), settings.GetWarehouses(Tenant).Where(w => w.Code == "DEP-02").Select(w => (w.Phone, w.StoreId)).Single());
    }

    [Fact]
    public void Network_configuration_is_saved_and_loaded_and_a_business_profile_set_active()
    {
        using var t = new TestDatabase();
        // NetworkConfigService keeps its file in the machine-wide data folder: keep what was there.
        var file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "POSVEEP", "data", "network_config.json");
        // The prior content, or its absence, is captured before anything is written.
        var before = File.Exists(file) ? File.ReadAllText(file) : null;
        try
        {
            var network = new NetworkConfigService(t.Db);
            Assert.True(network.SaveConfig(new NetworkConfig { Role = "CLIENT", ServerIp = "192.168.1.20", Port = 5433, DatabaseName = "posveep_db", TerminalId = "POS-01", Status = "CONNECTED" }));
            // A second service instance reads the file, so loading does not rely on the first
            // instance's memory.
            var loaded = new NetworkConfigService(t.Db).GetConfig();
            Assert.Equal(("CLIENT", "192.168.1.20", 5433, "POS-01"), (loaded.Role, loaded.ServerIp, loaded.Port, loaded.TerminalId));
            // The terminal row with that code carries the address.
            Assert.Contains(network.GetConnectedTerminals(), x => x.Code == "POS-01" && x.IpAddress == "192.168.1.20");
            // Testing a server that refuses the connection is a failure; one that listens succeeds.
            var server = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Parse("127.0.0.2"), 0);
            server.Start();
            int port = ((System.Net.IPEndPoint)server.LocalEndpoint).Port;
            Assert.True(network.TestConnection("127.0.0.2", port).Success);
            server.Stop();
            // Once the listener is stopped, the same port refuses the connection and
            // TestConnection reports failure.
            Assert.False(network.TestConnection("127.0.0.2", port).Success);
        }
        finally
        {
            // Restores the previous file, or deletes the one the test created.
            if (before != null) File.WriteAllText(file, before); else File.Delete(file);
        }

        // MainWindow.SectorProfile: the sector switcher sets the profile; a new service reads it from the base.
        new BusinessProfileService(t.Db).SetActiveProfile(Tenant, "PHARMACIE_PARAPHARMACIE", null);
        var profile = new BusinessProfileService(t.Db).GetActiveProfile(Tenant);
        Assert.Equal("PHARMACIE_PARAPHARMACIE", profile.ActiveSectorCode);
        // Enabled modules are set to the sector's defaults from BusinessProfileCatalog.
        Assert.Equal(BusinessProfileCatalog.GetSector("PHARMACIE_PARAPHARMACIE").DefaultModules, profile.EnabledModules);
    }

    [Fact]
    public void Help_modules_are_listed_and_an_article_is_found_and_read_with_its_steps()
    {
        using var t = new TestDatabase();
        var docs = new DocumentationService(new DocumentationRepository(t.Db));

        var modules = docs.GetModuleSummaries();
        // The CAISSE module is listed with at least one article.
        Assert.Contains(modules, m => m.Key == "CAISSE" && m.ArticleCount > 0);

        var found = docs.SearchArticles("caisse");
        Assert.NotEmpty(found);
        // An article found by search is fetched by id and has the same title and some steps.
        var article = docs.GetArticleById(found[0].Id)!;
        Assert.Equal(found[0].Title, article.Title);
        Assert.NotEmpty(article.Steps);
        // A term matching nothing returns an empty list, not null.
        Assert.Empty(docs.SearchArticles("zzzz-introuvable"));
    }
}
