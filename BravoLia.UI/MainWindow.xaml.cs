/*
 * Sets up the main point-of-sale window: it holds the state of every screen (selections, records
 * being edited, loaded lists, filters, timers) and the services and repositories those screens
 * call. The constructor takes all services from the application's dependency-injection container
 * and makes sure default users exist. It then reuses or opens a till session on this terminal
 * before building the XAML controls. After the controls exist, it binds the cart and denominations
 * lists, runs the start-up initialisers and applies the optional business-profile menus. It ends
 * with only the login panel showing.
 */
using System;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using System.Windows.Threading;
using Microsoft.Extensions.DependencyInjection;
using BravoLia.Core.Models;
using BravoLia.Persistence.Repositories;
using BravoLia.Application;
using BravoLia.Application.Services.EInvoice;
using BravoLia.Application.Services.TaxWithholding;
using BravoLia.Sync;
using BravoLia.Backup;
using BravoLia.Printing;
using BravoLia.Hardware;
using BravoLia.Licensing;
using BravoLia.Security;
using System.Text.Json;
using System.Text.Json.Serialization;
using QRCoder;

namespace BravoLia.UI
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Not assigned by the constructor, so it stays null until something sets it; every use has
        /// to allow for null.
        /// </summary>
        private BravoLia.Application.Services.EInvoice.EInvoiceService? _eInvoiceService;
        /// <summary>
        /// The invoice chosen for e-invoicing, kept separately from _currentEInvoiceDoc so the two
        /// can be set at different moments.
        /// </summary>
        private BravoLia.Core.Models.Invoice? _selectedInvoiceForEInvoice;
        private BravoLia.Core.Models.EInvoiceDocument? _currentEInvoiceDoc;

        /// <summary>
        /// Null means no vehicle is selected; the same convention holds for the driver, mission,
        /// stop, tire and dismounting ids that follow.
        /// </summary>
        private Guid? _selectedVehicleId = null;
        private Guid? _selectedDriverId = null;
        private Guid? _selectedMissionId = null;
        private Guid? _selectedStopIdForPod = null;
        private Guid? _selectedTireId = null;
        private Guid? _dismountingTireId = null;
        /// <summary>
        /// Like _eInvoiceService, this is nullable and the constructor leaves it unset.
        /// </summary>
        private BravoLia.Application.Services.TaxWithholding.TaxWithholdingService? _taxWithholdingService;
        /// <summary>
        /// Null while no Tej employee row is being edited.
        /// </summary>
        private Guid? _editingTejEmployeeId = null;

        /// <summary>
        /// Every readonly service and repository below is filled exactly once in the constructor
        /// from App.ServiceProvider and can't be swapped afterwards.
        /// </summary>
        private readonly BravoLia.Application.SalesService _salesService;
        
        private readonly BravoLia.Application.StockService _stockService;
        private readonly BravoLia.Application.CashSessionService _sessionService;
        private readonly BravoLia.Application.ExpenseService _expenseService;
        private readonly BravoLia.Application.BankDepositService _depositService;
        private readonly BravoLia.Application.DashboardService _dashboardService;
        private readonly BravoLia.Application.OrderService _orderService;
        private readonly BravoLia.Application.ISaleQrService _saleQrService;
        private readonly BravoLia.Application.DeliveryService _deliveryService;
        private readonly BravoLia.Application.CustomerService _customerService;
        private readonly BravoLia.Application.PromotionService _promotionService;
        /// <summary>
        /// A DispatcherTimer ticks on the UI thread, so its handler may touch controls directly;
        /// the constructor doesn't create it, so it is null until started.
        /// </summary>
        private DispatcherTimer? _lowStockToastTimer;
        private readonly BravoLia.Application.LoyaltyService _loyaltyService;
        private readonly BravoLia.Application.SupplierService _supplierService;
        private readonly BravoLia.Application.PurchaseService _purchaseService;
        /// <summary>
        /// The repository is held next to PurchaseService so the window can read purchase data
        /// without going through the service.
        /// </summary>
        private readonly BravoLia.Persistence.Repositories.PurchaseRepository _purchaseRepo;
        
        private readonly BravoLia.Application.CommercialService _commercialService;
        private readonly BravoLia.Application.RestaurantService _restaurantService;
        private readonly BravoLia.Application.ZakatService _zakatService;
        private readonly BravoLia.Application.DocumentationService _docService;
        private readonly BravoLia.Application.ReportingService _reportingService;
        private readonly BravoLia.Application.SettingsService _settingsService;
        
        /// <summary>
        /// The sync engine, cloud client and cloud sync service come from the container like the
        /// other services; RefreshSyncStatus runs at start-up once the controls exist.
        /// </summary>
        private readonly BravoLia.Sync.SyncQueueEngine _syncEngine;
        private readonly BravoLia.Sync.CyvariaCloudClient _cloudClient;
        private readonly BravoLia.Sync.CloudSyncService _cloudSyncService;
        private readonly BravoLia.Licensing.LicenseManager _licenseManager;
        private readonly BravoLia.Backup.BackupService _backupService;
        /// <summary>
        /// The SQLite context is resolved first in the constructor, ahead of the services.
        /// </summary>
        private readonly BravoLia.Persistence.SqliteDatabaseContext _sqliteContext;
        private readonly BravoLia.Application.NetworkConfigService _networkConfigService;
        /// <summary>
        /// Optional: it is resolved with GetService, so it is null when no implementation is
        /// registered, and _dynamicMenuEngine is then never built.
        /// </summary>
        private IBusinessProfileService? _businessProfileService;
        /// <summary>
        /// Built only when _businessProfileService is available and holds a reference back to this
        /// window.
        /// </summary>
        private BravoLia.UI.Services.DynamicMenuEngine? _dynamicMenuEngine;

        /// <summary>
        /// Starts false, so orders begin ungrouped.
        /// </summary>
        private bool _isGroupedByTable = false;

        private readonly BravoLia.Persistence.Repositories.SyncQueueRepository _syncRepo;
        private readonly BravoLia.Persistence.Repositories.ProductRepository _productRepo;
        
        private readonly BravoLia.Persistence.Repositories.RestaurantCardRepository _mealCardRepo;
        private readonly BravoLia.Application.RestaurantCardPaymentService _mealCardService;
        /// <summary>
        /// The meal-card operator currently selected; the editing operator below is kept apart so
        /// selecting and editing do not overwrite each other.
        /// </summary>
        private RestaurantCardOperator? _selectedMealOperator = null;
        /// <summary>
        /// Result of the latest meal-card payment, null before any payment.
        /// </summary>
        private RestaurantCardPaymentResult? _lastMealPaymentResult = null;
        private RestaurantCardOperator? _editingMealOperator = null;

        private readonly BravoLia.Persistence.Repositories.StockRepository _stockRepo;
        private readonly BravoLia.Persistence.Repositories.SalesRepository _salesRepo;
        private readonly BravoLia.Persistence.Repositories.UserRepository _userRepo;
        private readonly BravoLia.Application.UserService _userService;
        private readonly BravoLia.Persistence.Repositories.BackupRepository _backupRepo;

        /// <summary>
        /// Null until a login succeeds; the session below is set in the constructor whether or not
        /// anyone has logged in.
        /// </summary>
        private User? _currentUser = null;
        /// <summary>
        /// Never null once the constructor finishes, because the lookup falls back to opening a new
        /// session.
        /// </summary>
        private BravoLia.Core.Models.CashSession? _currentSession = null;

        private Guid? _selectedCategoryId = null;
        private Guid? _currentParentCategoryId = null;
        /// <summary>
        /// Cash tendered by the customer, in the sale currency; 0m when nothing has been entered.
        /// </summary>
        private decimal _givenCashAmount = 0m;
        private BravoLia.Core.Models.Customer? _selectedCustomerForDossier = null;
        private BravoLia.Core.Models.RestaurantTable? _selectedRestoTable = null;
        private BravoLia.Core.Models.Product? _currentLookedUpProduct = null;
        private readonly BravoLia.Application.TpeService _tpeService;
        /// <summary>
        /// The null initializer runs first, but the constructor overwrites it with
        /// GetRequiredService, which throws rather than return null, so it is set once construction
        /// succeeds.
        /// </summary>
        private readonly BravoLia.Persistence.Repositories.TpeRepository? _tpeRepo = null;
        private BravoLia.Core.Models.TpeDevice? _activeCaisseTpe = null;
        private BravoLia.Core.Models.TpeDevice? _editingTpe = null;
        /// <summary>
        /// Lets a running card-terminal payment be cancelled; null when no payment is in progress.
        /// </summary>
        private CancellationTokenSource? _tpePaymentCts = null;
        /// <summary>
        /// Amount waiting on the card terminal, 0m when nothing is pending.
        /// </summary>
        private decimal _tpePendingAmount = 0m;
        private BravoLia.Core.Models.BackupHistoryItem? _selectedRestoreItem = null;
        /// <summary>
        /// Starts false, matching the login-only view the constructor leaves on screen.
        /// </summary>
        private bool _isAuthenticated = false;

        // BUSINESS DOCUMENT CREATION FORM CONTEXT
        private BravoLia.Core.Models.Customer? _selectedDocFormCustomer = null;
        /// <summary>
        /// The product picked in the business-document form, paired with _selectedDocFormCustomer
        /// above.
        /// </summary>
        private BravoLia.Core.Models.Product? _selectedDocFormProduct = null;

        // SETTINGS MASTER VIEWMODEL
        private SettingCategoryViewModel? _selectedSettingCategory = null;
        /// <summary>
        /// Level filter for the settings screen, starting at 0.
        /// </summary>
        private int _currentLevelFilter = 0;
        private BravoLia.Core.Models.TaxRateItem? _editingTax = null;
        private BravoLia.Core.Models.PaymentMethodItem? _editingPaymentMethod = null;
        private BravoLia.Core.Models.Store? _editingOrgStore = null;
        private BravoLia.Core.Models.Warehouse? _editingOrgWarehouse = null;
        /// <summary>
        /// The invoice chosen for payment and, below, the customer chosen for settlement; both are
        /// null when nothing is chosen.
        /// </summary>
        private BravoLia.Core.Models.Invoice? _selectedInvoiceForPayment = null;
        private BravoLia.Core.Models.Customer? _selectedCustomerForSettlement = null;
        private BravoLia.Core.Models.PrinterItem? _editingPrinter = null;
        private BravoLia.Core.Models.Role? _selectedRoleForPermissions = null;
        /// <summary>
        /// Null when no user is picked in the RBAC screen; _rbacIsDirty starts false and marks
        /// permission edits not yet saved.
        /// </summary>
        private Guid? _rbacSelectedUserId = null;
        private bool _rbacIsDirty = false;
        /// <summary>
        /// Each User reference below is held for a separate dialog (edit, password reset, detail,
        /// quick role), so one dialog does not overwrite another's target.
        /// </summary>
        private User? _editingUser = null;
        private User? _passwordResetUser = null;
        private User? _detailUser = null;
        private User? _quickRoleUser = null;

        /// <summary>
        /// Order ids for editing, detail view, cancellation and payment; each is null when that
        /// action is not in progress.
        /// </summary>
        private Guid? _editingOrderId = null;
        private Guid? _selectedDetailOrderId = null;
        private Guid? _cancellingOrderId = null;
        private Guid? _payingOrderId = null;
        /// <summary>
        /// The restaurant order being paid, held beside _payingOrderId, with _modalTotalToPay
        /// holding the amount shown in the payment modal.
        /// </summary>
        private BravoLia.Core.Models.RestaurantOrder? _payingRestaurantOrder = null;
        private decimal _modalTotalToPay = 0m;
        private Product? _selectedOrderFormProduct = null;
        private Promotion? _selectedEditingPromotion = null;
        /// <summary>
        /// The promo code entered for the cart and the result of evaluating it; both stay null
        /// until a code is applied.
        /// </summary>
        private string? _currentCartPromoCode = null;
        private PromotionEvaluationResult? _currentCartEvaluation = null;
        private string? _currentProductImagePath = null;
        /// <summary>
        /// Lives only in memory, so it starts at 0 each time the window is created.
        /// </summary>
        private int _dailyOrderCounter = 0;

        private WaiterOrder? _selectedWaiterOrder = null;
        private CreditSaleEntry? _selectedCreditEntry = null;

        /// <summary>
        /// UI-thread timer for the kiosk clock; not created by the constructor itself.
        /// </summary>
        private DispatcherTimer? _kioskClockTimer;

        private BravoLia.Core.Models.Customer? _posSelectedCustomer = null;
        private BravoLia.Core.Models.CartItem? _selectedCartItem = null;
        private BravoLia.Core.Models.Product? _currentLookupProduct = null;
        /// <summary>
        /// An Action held to be invoked later; null when none is waiting.
        /// </summary>
        private Action? _pendingAdminAction = null;
        private bool _isAdminPasswordVisible = false;

        private bool _isLightMode = false;

        // ==========================================
        // ZAKAT AL-MAL STATE
        // ==========================================
        private ZakatDeclaration? _currentZakatDeclaration;
        /// <summary>
        /// The zakat settings loaded alongside _currentZakatDeclaration, null until loaded.
        /// </summary>
        private ZakatSettings? _currentZakatSettings;
        // ==========================================
        // RECEIPT STATE
        // ==========================================
        private Sale? _currentReceiptSale;
        /// <summary>
        /// Amount received for the receipt sale; 0 unless set.
        /// </summary>
        private decimal _currentReceiptReceived;
        /// <summary>
        /// Static, so every MainWindow instance in the process shares it and it outlives the window
        /// that filled it.
        /// </summary>
        private static string? _cachedOfficialLogoBase64;

        private User? _selectedUserForPermissions;

        // FOURNISSEUR
        private Supplier? _editingSupplier;

        // CLIENT VIEWMODELS
        private Customer? _selectedNormalSaleCustomer;
        /// <summary>
        /// The product picked in the normal-sale form, paired with _selectedNormalSaleCustomer.
        /// </summary>
        private Product? _selectedNormalSaleProduct;

        private WaiterOrderDisplayItem? _selectedWaiterOrderDisplay;
        /// <summary>
        /// The sale chosen for voiding, null when none is chosen.
        /// </summary>
        private Sale? _selectedSaleForVoid;

        // ==========================================
        // MODAL CUSTOMER CLOSE & SAVE
        // ==========================================
        private Customer? _editingCustomer;
        /// <summary>
        /// Starts false; it records whether the customer modal was opened from the loyalty screen.
        /// </summary>
        private bool _isCreatingCustomerFromLoyalty;

        // ==========================================
        // MODAL PRODUCT CLOSE & SAVE
        // ==========================================
        private Product? _editingProduct;
        /// <summary>
        /// Each record below is the one open in its own edit modal; null means that modal is not
        /// editing anything.
        /// </summary>
        private Category? _editingCategory;
        private Brand? _editingBrand;
        private Unit? _editingUnit;
        private ProductRecipe? _editingRecipe;
        private Product? _editingPack;
        /// <summary>
        /// Null unless a quick-add was started; it holds the name of the screen that started it.
        /// </summary>
        private string? _quickAddSource = null;

        // ==========================================
        // IDENTITE DU POSTE (ids posés par SqliteDatabaseContext.SeedDefaultData)
        // ==========================================
        private readonly Guid _tenantId = Guid.Parse("11111111-1111-1111-1111-111111111111");
        /// <summary>
        /// Store id passed to OpenSession with _tenantId and _terminalId when a session has to be
        /// opened at start-up.
        /// </summary>
        private readonly Guid _storeId = Guid.Parse("22222222-2222-2222-2222-222222222222");
        /// <summary>
        /// The main terminal POS-01, which also holds the seeded TPE device and cash session.
        /// </summary>
        private readonly Guid _terminalId = Guid.Parse("33333333-3333-3333-3333-333333333333");
        /// <summary>
        /// The seeded cashier "caissier1"; used as the operator when no user is at hand.
        /// </summary>
        private readonly Guid _cashierId = Guid.Parse("55555555-5555-5555-5555-555555555555");

        // ==========================================
        // ETAT DES ECRANS (listes chargées, filtres, saisies en cours)
        // ==========================================
        private List<CartItem> _cartItems = new();
        /// <summary>
        /// Unlike the lists around it, this starts as null rather than empty, so readers must check
        /// for null before use.
        /// </summary>
        private List<CreditSaleEntry>? _creditSales = null;
        /// <summary>
        /// An ObservableCollection, so any control bound to it sees lines being added or removed
        /// without being rebound.
        /// </summary>
        private System.Collections.ObjectModel.ObservableCollection<DocumentLineItem> _currentDocFormLines = new();
        private string? _currentCreatingDocType = null;
        /// <summary>
        /// Characters typed on the numpad, kept as text until they are applied to the mode in
        /// _numpadTargetMode (starting at "QTY").
        /// </summary>
        private string _numpadBuffer = "";
        private string _numpadTargetMode = "QTY";
        /// <summary>
        /// The POS starts in "Vente Directe" mode with "CASH" as the payment method.
        /// </summary>
        private string _posSaleMode = "Vente Directe";
        /// <summary>
        /// Set to the UTC time the window is created, so idle time counts from start-up until
        /// activity updates it.
        /// </summary>
        private DateTime _lastActivityTime = DateTime.UtcNow;
        private string? _lastCompletedSaleReceipt = null;
        private string _selectedPaymentMethod = "CASH";
        /// <summary>
        /// Only an explicit "false" setting turns VAT off (LoadVatSetting), so it starts on.
        /// </summary>
        private bool _applyVatOnSales = true;
        /// <summary>
        /// Menu permissions of the signed-in user, keyed by sub-menu code and by menu code.
        /// </summary>
        private Dictionary<string, EffectiveMenuPermission> _sessionPermissions = new();
        /// <summary>
        /// Holds every permission row, while _rbacPermissionRows holds the rows bound to the grid.
        /// </summary>
        private List<EffectiveMenuPermission> _rbacAllPermissionRows = new();
        /// <summary>
        /// Bound once to DataGridRbacPermissions and refilled in place, so it must notify the grid.
        /// </summary>
        private System.Collections.ObjectModel.ObservableCollection<EffectiveMenuPermission> _rbacPermissionRows = new();
        /// <summary>
        /// Null when no role is chosen in the RBAC screen.
        /// </summary>
        private string? _rbacSelectedRoleCode = null;
        private List<PermissionTreeNodeViewModel> _currentPermissionTree = new();
        private List<UserPermissionDisplayItem> _allUserPermissionItems = new();
        private List<User>? _allUsers = null;
        /// <summary>
        /// Each _all... list starts empty rather than null, so code can iterate it before anything
        /// is loaded.
        /// </summary>
        private List<Product> _allProducts = new();
        private List<Product> _allAvailablePromoProducts = new();
        private List<Customer> _allPosCustomers = new();
        private List<Order> _allLoadedOrders = new();
        private List<CentralAccountingDocumentItem> _allCentralAccountingDocuments = new();
        private List<SettingCategoryViewModel> _allSettingCategories = new();
        private List<GenericSettingViewModel> _currentGenericSettings = new();
        private List<TejEmployeeRowViewModel> _allTejEmployees = new();
        private List<NormalSaleItemViewModel> _normalSaleItems = new();
        private List<OrderItemViewModel> _orderFormItems = new();
        private List<PurchaseInvoiceItemViewModel> _currentPurchaseLines = new();
        private List<ProductRecipeItem> _currentRecipeItems = new();
        private List<PackItem> _currentPackItems = new();
        private List<FabricationIngredientPreview> _fabIngredientsPreview = new();
        private List<InventoryItemViewModel> _inventorySheet = new();
        private List<DenominationCountItem> _denominations = new();
        private List<KioskCartItem> _kioskCart = new();
        private List<ManuelCreditProduitItem> _manuelCreditProduitsList = new();
        private List<WaiterOrder> _waiterOrders = new();
        private List<WaiterOrderLine> _currentCommandeServeurLines = new();
        private List<WaiterOrderDisplayItem> _waiterOrdersList = new();
        /// <summary>
        /// Order filters start at "ALL" for source and date, newest hour first ("DESC"), and an
        /// empty table filter.
        /// </summary>
        private string _currentOrderSourceFilter = "ALL";
        private string _currentOrderDateFilter = "ALL";
        private string _currentOrderSortHour = "DESC";
        private string _currentOrderTableFilter = "";
        private string? _currentPosOrderSearchStatus = null;
        /// <summary>
        /// Empty means no KDS station is chosen; the report category starts at "SALES" and
        /// meal-card capture at "SCAN".
        /// </summary>
        private string _currentKdsStation = "";
        private string _currentReportCategory = "SALES";
        private string _selectedMealCaptureMode = "SCAN";
        private string? _previewedTicketBody = null;
        /// <summary>
        /// Starts false, so the screen it guards begins locked.
        /// </summary>
        private bool _isCylafenAdminUnlocked = false;

        // ==========================================
        // CHEMINS ET REFERENTIELS
        // ==========================================
        private static readonly string ProductImagesDir = System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "POSVEEP", "data", "product_images");
        /// <summary>
        /// Per-user choice of light or dark theme ("light" / "dark").
        /// </summary>
        private static readonly string ThemeConfigFilePath = System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "POSVEEP", "theme.cfg");
        /// <summary>
        /// Known destinations: approximate road distance from Tunis in km, then latitude and
        /// longitude. ResolveDestination takes the first name found in the text, so Tunis comes
        /// last (it is contained in "Tunisie").
        /// </summary>
        private static readonly Dictionary<string, (decimal Km, double Lat, double Lon)> TunisianDestinations = new()
        {
            ["Ariana"] = (8m, 36.8625, 10.1956),
            ["Ben Arous"] = (10m, 36.7531, 10.2189),
            ["Manouba"] = (12m, 36.8101, 10.0956),
            ["Bizerte"] = (66m, 37.2744, 9.8739),
            ["Nabeul"] = (67m, 36.4561, 10.7376),
            ["Hammamet"] = (64m, 36.4000, 10.6167),
            ["Zaghouan"] = (57m, 36.4029, 10.1429),
            ["Béja"] = (105m, 36.7256, 9.1817),
            ["Jendouba"] = (154m, 36.5011, 8.7802),
            ["Tabarka"] = (175m, 36.9544, 8.7580),
            ["Le Kef"] = (170m, 36.1742, 8.7049),
            ["Siliana"] = (127m, 36.0849, 9.3708),
            ["Sousse"] = (143m, 35.8256, 10.6360),
            ["Monastir"] = (162m, 35.7643, 10.8113),
            ["Mahdia"] = (204m, 35.5047, 11.0622),
            ["Kairouan"] = (156m, 35.6781, 10.0963),
            ["Sfax"] = (270m, 34.7406, 10.7603),
            ["Sidi Bouzid"] = (265m, 35.0382, 9.4849),
            ["Kasserine"] = (290m, 35.1676, 8.8365),
            ["Gafsa"] = (350m, 34.4250, 8.7842),
            ["Tozeur"] = (435m, 33.9197, 8.1335),
            ["Kébili"] = (490m, 33.7044, 8.9690),
            ["Gabès"] = (405m, 33.8815, 10.0982),
            ["Médenine"] = (480m, 33.3549, 10.5055),
            ["Djerba"] = (510m, 33.8750, 10.8575),
            ["Tataouine"] = (530m, 32.9297, 10.4518),
            ["Tunis"] = (0m, 36.8065, 10.1815)
        };

        /// <summary>
        /// Services come from App.ServiceProvider before InitializeComponent, so handlers that
        /// XAML raises while loading (Checked, SelectionChanged, TextChanged) find them set. The
        /// window then opens on the login panel with the top navigation hidden.
        /// </summary>
        public MainWindow()
        {
            // GetRequiredService throws when a type is not registered, so one missing registration
            // makes window construction fail before any control exists.
            var sp = App.ServiceProvider;
            // Resolved first among the dependencies, before the services below.
            _sqliteContext = sp.GetRequiredService<BravoLia.Persistence.SqliteDatabaseContext>();
            _salesService = sp.GetRequiredService<BravoLia.Application.SalesService>();
            _stockService = sp.GetRequiredService<BravoLia.Application.StockService>();
            _sessionService = sp.GetRequiredService<BravoLia.Application.CashSessionService>();
            _expenseService = sp.GetRequiredService<BravoLia.Application.ExpenseService>();
            _depositService = sp.GetRequiredService<BravoLia.Application.BankDepositService>();
            _dashboardService = sp.GetRequiredService<BravoLia.Application.DashboardService>();
            _orderService = sp.GetRequiredService<BravoLia.Application.OrderService>();
            _saleQrService = sp.GetRequiredService<BravoLia.Application.ISaleQrService>();
            _deliveryService = sp.GetRequiredService<BravoLia.Application.DeliveryService>();
            _customerService = sp.GetRequiredService<BravoLia.Application.CustomerService>();
            _promotionService = sp.GetRequiredService<BravoLia.Application.PromotionService>();
            _loyaltyService = sp.GetRequiredService<BravoLia.Application.LoyaltyService>();
            _supplierService = sp.GetRequiredService<BravoLia.Application.SupplierService>();
            _purchaseService = sp.GetRequiredService<BravoLia.Application.PurchaseService>();
            _purchaseRepo = sp.GetRequiredService<BravoLia.Persistence.Repositories.PurchaseRepository>();
            _commercialService = sp.GetRequiredService<BravoLia.Application.CommercialService>();
            _restaurantService = sp.GetRequiredService<BravoLia.Application.RestaurantService>();
            _zakatService = sp.GetRequiredService<BravoLia.Application.ZakatService>();
            _docService = sp.GetRequiredService<BravoLia.Application.DocumentationService>();
            _reportingService = sp.GetRequiredService<BravoLia.Application.ReportingService>();
            _settingsService = sp.GetRequiredService<BravoLia.Application.SettingsService>();
            _syncEngine = sp.GetRequiredService<BravoLia.Sync.SyncQueueEngine>();
            _cloudClient = sp.GetRequiredService<BravoLia.Sync.CyvariaCloudClient>();
            _cloudSyncService = sp.GetRequiredService<BravoLia.Sync.CloudSyncService>();
            _licenseManager = sp.GetRequiredService<BravoLia.Licensing.LicenseManager>();
            _backupService = sp.GetRequiredService<BravoLia.Backup.BackupService>();
            _networkConfigService = sp.GetRequiredService<BravoLia.Application.NetworkConfigService>();
            _syncRepo = sp.GetRequiredService<BravoLia.Persistence.Repositories.SyncQueueRepository>();
            _productRepo = sp.GetRequiredService<BravoLia.Persistence.Repositories.ProductRepository>();
            _mealCardRepo = sp.GetRequiredService<BravoLia.Persistence.Repositories.RestaurantCardRepository>();
            _mealCardService = sp.GetRequiredService<BravoLia.Application.RestaurantCardPaymentService>();
            _stockRepo = sp.GetRequiredService<BravoLia.Persistence.Repositories.StockRepository>();
            _salesRepo = sp.GetRequiredService<BravoLia.Persistence.Repositories.SalesRepository>();
            _userRepo = sp.GetRequiredService<BravoLia.Persistence.Repositories.UserRepository>();
            _userService = sp.GetRequiredService<BravoLia.Application.UserService>();
            _backupRepo = sp.GetRequiredService<BravoLia.Persistence.Repositories.BackupRepository>();
            _tpeService = sp.GetRequiredService<BravoLia.Application.TpeService>();
            _tpeRepo = sp.GetRequiredService<BravoLia.Persistence.Repositories.TpeRepository>();
            // GetService returns null instead of throwing, which keeps the business-profile
            // feature optional.
            _businessProfileService = sp.GetService<IBusinessProfileService>();

            // A first start has no user: the default accounts (with the cashier _cashierId that
            // sales, sessions and stock movements point at) are written only then, so a changed
            // password survives the next start.
            if (!_userService.GetUsers(_tenantId).Any()) _userService.EnsureDefaultUsers(_tenantId);

            // The till session left open on this terminal; with none open, one is opened as after a Z close.
            _currentSession = sp.GetRequiredService<BravoLia.Persistence.Repositories.CashSessionRepository>().GetActiveSession(_terminalId)
                ?? _sessionService.OpenSession(_tenantId, _storeId, 150.0m, _terminalId, _cashierId, "Caissier Démo", "Ouverture session au démarrage");

            // Named XAML elements such as GridCart and ViewLogin exist only after this call, so
            // everything that touches controls comes after it.
            InitializeComponent();

            // A plain List raises no change notifications, so the grid shows added or removed cart
            // items only after its view is refreshed or ItemsSource is set again.
            if (GridCart != null) GridCart.ItemsSource = _cartItems;
            // The denominations grid inside the modal binds to this list (ItemsSource="{Binding}").
            if (ModalDenominations != null) ModalDenominations.DataContext = _denominations;

            // These initialisers run after InitializeComponent because they work with controls and
            // bound lists that exist only from then on; the VAT setting is loaded here, while
            // _applyVatOnSales defaults to true.
            InitTheme();
            LoadVatSetting();
            InitDenominationsList();
            InitKiosk();
            RefreshSyncStatus();

            // The dynamic menu engine is built only when a business-profile service was
            // registered.
            if (_businessProfileService != null)
            {
                _dynamicMenuEngine = new BravoLia.UI.Services.DynamicMenuEngine(this, _businessProfileService, _tenantId);
                // Any exception from ApplyCurrentProfile is caught and dropped, so a profile
                // failure never stops the window from opening.
                try { _dynamicMenuEngine.ApplyCurrentProfile(); } catch { }
            }

            // Start state: nothing but the login panel until BtnPerformLogin_Click succeeds.
            HideAllViews();
            SetTopNavVisibility(false);
            // The null check keeps the constructor from throwing when no ViewLogin element exists.
            if (ViewLogin != null) ViewLogin.Visibility = Visibility.Visible;
        }
    }
}
