using System;
using System.Windows;
using Microsoft.Extensions.DependencyInjection;
using BravoLia.Application;
using BravoLia.Application.Fleet;
using BravoLia.Application.LocalServer;
using BravoLia.Application.Services.EInvoice;
using BravoLia.Application.Services.TaxWithholding;
using BravoLia.Backup;
using BravoLia.Licensing;
using BravoLia.Persistence;
using BravoLia.Persistence.Repositories;
using BravoLia.Sync;
using BravoLia.UI.Services;

namespace BravoLia.UI
{
    /// <summary>
    /// Point d'entrée : construit les services, vérifie la licence, puis ouvre la fenêtre
    /// principale et lance la synchronisation Cloud et le serveur local des tablettes.
    /// </summary>
    public partial class App : System.Windows.Application
    {
        /// <summary>
        /// Null until OnStartup has built it; windows opened without it fall back to their own
        /// SqliteDatabaseContext.
        /// </summary>
        public static IServiceProvider ServiceProvider { get; private set; } = null!;

        private CloudSyncService? _cloudSyncService;
        private SyncQueueEngine? _syncEngine;
        private PosLocalServer? _localServer;

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            var services = new ServiceCollection();
            ConfigureServices(services);
            // Built before the licence check because LicenseManager itself comes from this
            // container. Windows opened later also read the container through ServiceProvider.
            ServiceProvider = services.BuildServiceProvider();

            // Licence : la fenêtre principale ne s'ouvre qu'avec une licence valide.
            var licenseManager = ServiceProvider.GetRequiredService<LicenseManager>();
            var validation = licenseManager.ValidateLicense();
            if (!validation.IsValid)
            {
                var activation = new ActivationWindow(licenseManager);
                // The dialog returning true is not enough: the licence is validated again. If the
                // dialog is cancelled or the licence is still invalid, the app shuts down before
                // any main window exists.
                if (activation.ShowDialog() != true || !licenseManager.ValidateLicense().IsValid)
                {
                    Shutdown();
                    // Shutdown does not stop this method, so the return is needed to keep the main
                    // window and the workers from starting.
                    return;
                }
            }

            var mainWindow = new MainWindow();
            MainWindow = mainWindow;
            // Set once the main window exists, so closing that window ends the process and OnExit
            // runs.
            ShutdownMode = ShutdownMode.OnMainWindowClose;
            mainWindow.Show();

            // Synchronisation Cloud (ventes, stock, file d'attente).
            _cloudSyncService = ServiceProvider.GetRequiredService<CloudSyncService>();
            // The workers start only after a valid licence and a shown main window, so nothing
            // syncs on an unlicensed start.
            _cloudSyncService.StartWorker();
            _syncEngine = ServiceProvider.GetRequiredService<SyncQueueEngine>();
            _syncEngine.StartWorker();

            // Serveur local des tablettes serveurs / KDS (HTTP 8085), avec sa découverte UDP 8086.
            _localServer = ServiceProvider.GetRequiredService<PosLocalServer>();
            _localServer.Start();
        }

        protected override void OnExit(ExitEventArgs e)
        {
            // Null-conditional calls because OnExit also runs after the early Shutdown, when none
            // of these were created.
            _cloudSyncService?.StopWorker();
            _syncEngine?.StopWorker();
            _localServer?.Stop();
            base.OnExit(e);
        }

        private static void ConfigureServices(IServiceCollection services)
        {
            // Une seule base SQLite par processus, à son emplacement par défaut.
            services.AddSingleton(new SqliteDatabaseContext());

            // Dépôts
            services.AddSingleton<AuditRepository>();
            services.AddSingleton<BackupRepository>();
            services.AddSingleton<BankDepositRepository>();
            services.AddSingleton<CashMovementRepository>();
            services.AddSingleton<CashSessionRepository>();
            services.AddSingleton<CommercialRepository>();
            services.AddSingleton<CustomerRepository>();
            services.AddSingleton<DeliveryRepository>();
            services.AddSingleton<DocumentSequenceRepository>();
            services.AddSingleton<DocumentationRepository>();
            services.AddSingleton<ExpenseRepository>();
            services.AddSingleton<FeatureFlagRepository>();
            services.AddSingleton<FleetRepository>();
            services.AddSingleton<LicenseRepository>();
            services.AddSingleton<LoyaltyRepository>();
            services.AddSingleton<OrderRepository>();
            services.AddSingleton<PaymentMethodRepository>();
            services.AddSingleton<PrinterRepository>();
            services.AddSingleton<ProductRepository>();
            services.AddSingleton<PromotionRepository>();
            services.AddSingleton<PurchaseRepository>();
            services.AddSingleton<ReportingRepository>();
            services.AddSingleton<RestaurantCardRepository>();
            services.AddSingleton<RestaurantRepository>();
            services.AddSingleton<RoleAndPermissionRepository>();
            services.AddSingleton<SaleQrRepository>();
            services.AddSingleton<SalesRepository>();
            services.AddSingleton<SecurityPolicyRepository>();
            services.AddSingleton<SettingsRepository>();
            services.AddSingleton<StockRepository>();
            services.AddSingleton<StoreRepository>();
            services.AddSingleton<SupplierRepository>();
            services.AddSingleton<SuspendedSaleRepository>();
            services.AddSingleton<SyncQueueRepository>();
            services.AddSingleton<TaxRepository>();
            services.AddSingleton<TenantSettingsRepository>();
            services.AddSingleton<TpeRepository>();
            services.AddSingleton<UserRepository>();
            services.AddSingleton<WarehouseRepository>();
            services.AddSingleton<ZakatRepository>();

            // Services métier
            services.AddSingleton<IAccountingIntegrationService, AccountingIntegrationService>();
            services.AddSingleton<IBusinessProfileService, BusinessProfileService>();
            services.AddSingleton<ISaleQrService, SaleQrService>();
            services.AddSingleton<BankDepositService>();
            services.AddSingleton<CashSessionService>();
            services.AddSingleton<CommercialService>();
            services.AddSingleton<CustomerDisplayService>();
            services.AddSingleton<CustomerService>();
            services.AddSingleton<DashboardService>();
            services.AddSingleton<DeliveryService>();
            services.AddSingleton<DocumentationService>();
            services.AddSingleton<EInvoiceService>();
            services.AddSingleton<ExpenseService>();
            services.AddSingleton<FleetService>();
            services.AddSingleton<LoyaltyService>();
            services.AddSingleton<NetworkConfigService>();
            services.AddSingleton<OrderService>();
            services.AddSingleton<PromotionEngine>();
            services.AddSingleton<PromotionService>();
            services.AddSingleton<PurchaseService>();
            services.AddSingleton<ReportingService>();
            services.AddSingleton<RestaurantCardPaymentService>();
            services.AddSingleton<RestaurantService>();
            services.AddSingleton<SalesService>();
            services.AddSingleton<SettingsService>();
            services.AddSingleton<StockService>();
            services.AddSingleton<SupplierService>();
            services.AddSingleton<TaxWithholdingService>();
            services.AddSingleton<TpeService>();
            services.AddSingleton<UserService>();
            services.AddSingleton<ZakatService>();
            services.AddSingleton<AudioNotificationService>();

            // Licence, sauvegarde, synchronisation
            services.AddSingleton<LicenseManager>();
            services.AddSingleton<BackupService>();
            // Le client Cloud garde son adresse de serveur par défaut et prend la clé et le poste
            // de la licence enregistrée (clé vide tant qu'aucune licence n'est active : rien n'est envoyé).
            services.AddSingleton(sp =>
            {
                // This factory runs once, on first request, and the client is a singleton. A
                // licence activated after that point is not picked up by this instance.
                var license = sp.GetRequiredService<LicenseRepository>().GetActiveLicense();
                return new CyvariaCloudClient(
                    licenseKey: license?.LicenseKey?.Trim().ToUpperInvariant() ?? string.Empty,
                    terminalId: license?.TerminalId.ToString() ?? string.Empty);
            });
            services.AddSingleton<SyncQueueEngine>();
            services.AddSingleton<CloudSyncService>();

            // Serveur local (tablettes serveurs, KDS) sur le port 8085.
            services.AddSingleton(sp => new PosLocalServer(
                sp.GetRequiredService<RestaurantService>(),
                sp.GetRequiredService<ProductRepository>(),
                sp.GetRequiredService<SqliteDatabaseContext>(),
                8085));
        }
    }
}
