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
        /// Created lazily rather than in the constructor, so it stays null until the e-invoicing
        /// screen first needs it and must be null-checked before use.
        /// </summary>
        private BravoLia.Application.Services.EInvoice.EInvoiceService? _eInvoiceService;
        /// <summary>
        /// The invoice picked for electronic invoicing; null means nothing is selected and no
        /// e-invoice document can be built.
        /// </summary>
        private BravoLia.Core.Models.Invoice? _selectedInvoiceForEInvoice;
        /// <summary>
        /// The e-invoice document built for the selected invoice. It should be cleared whenever the
        /// selection changes so a stale document is never reused for another invoice.
        /// </summary>
        private BravoLia.Core.Models.EInvoiceDocument? _currentEInvoiceDoc;

        /// <summary>
        /// Fleet screen selections are nullable ids rather than loaded objects; null means no row
        /// is selected, and each screen reloads the entity from its id.
        /// </summary>
        private Guid? _selectedVehicleId = null;
        private Guid? _selectedDriverId = null;
        private Guid? _selectedMissionId = null;
        private Guid? _selectedStopIdForPod = null;
        private Guid? _selectedTireId = null;
        /// <summary>
        /// Kept apart from the selected tire so a dismount in progress is not lost when the user
        /// clicks another tire.
        /// </summary>
        private Guid? _dismountingTireId = null;
        private BravoLia.Application.Services.TaxWithholding.TaxWithholdingService? _taxWithholdingService;
        /// <summary>
        /// Null means the employee form is creating a new record; a value means it is editing that
        /// employee.
        /// </summary>
        private Guid? _editingTejEmployeeId = null;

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
        /// Not readonly because the timer is created on demand; it must be stopped before it is
        /// replaced, or the old one keeps firing.
        /// </summary>
        private DispatcherTimer? _lowStockToastTimer;
        private readonly BravoLia.Application.LoyaltyService _loyaltyService;
        private readonly BravoLia.Application.SupplierService _supplierService;
        private readonly BravoLia.Application.PurchaseService _purchaseService;
        private readonly BravoLia.Persistence.Repositories.PurchaseRepository _purchaseRepo;
        
        private readonly BravoLia.Application.CommercialService _commercialService;
        private readonly BravoLia.Application.RestaurantService _restaurantService;
        private readonly BravoLia.Application.ZakatService _zakatService;
        private readonly BravoLia.Application.DocumentationService _docService;
        private readonly BravoLia.Application.ReportingService _reportingService;
        private readonly BravoLia.Application.SettingsService _settingsService;
        
        private readonly BravoLia.Sync.SyncQueueEngine _syncEngine;
        private readonly BravoLia.Sync.CyvariaCloudClient _cloudClient;
        private readonly BravoLia.Sync.CloudSyncService _cloudSyncService;
        private readonly BravoLia.Licensing.LicenseManager _licenseManager;
        private readonly BravoLia.Backup.BackupService _backupService;
        private readonly BravoLia.Persistence.SqliteDatabaseContext _sqliteContext;
        private readonly BravoLia.Application.NetworkConfigService _networkConfigService;
        private IBusinessProfileService? _businessProfileService;
        private BravoLia.UI.Services.DynamicMenuEngine? _dynamicMenuEngine;

        private bool _isGroupedByTable = false;

        private readonly BravoLia.Persistence.Repositories.SyncQueueRepository _syncRepo;
        private readonly BravoLia.Persistence.Repositories.ProductRepository _productRepo;
        
        private readonly BravoLia.Persistence.Repositories.RestaurantCardRepository _mealCardRepo;
        private readonly BravoLia.Application.RestaurantCardPaymentService _mealCardService;
        /// <summary>
        /// Meal card state: the operator chosen for payment, the last payment result, and the
        /// operator being edited are kept separate so editing one operator does not change the
        /// active payment.
        /// </summary>
        private RestaurantCardOperator? _selectedMealOperator = null;
        private RestaurantCardPaymentResult? _lastMealPaymentResult = null;
        private RestaurantCardOperator? _editingMealOperator = null;

        private readonly BravoLia.Persistence.Repositories.StockRepository _stockRepo;
        private readonly BravoLia.Persistence.Repositories.SalesRepository _salesRepo;
        private readonly BravoLia.Persistence.Repositories.UserRepository _userRepo;
        private readonly BravoLia.Application.UserService _userService;
        private readonly BravoLia.Persistence.Repositories.BackupRepository _backupRepo;

        /// <summary>
        /// Null until login succeeds. Screens that record sales or sessions depend on this user
        /// being set.
        /// </summary>
        private User? _currentUser = null;
        /// <summary>
        /// The open cash session; null means no till is open, and checkout should not proceed.
        /// </summary>
        private BravoLia.Core.Models.CashSession? _currentSession = null;

        private Guid? _selectedCategoryId = null;
        private Guid? _currentParentCategoryId = null;
        /// <summary>
        /// Cash handed over by the customer at checkout, kept in the currency's major unit. It
        /// starts at zero for each sale; change is this minus the total, for example 50 given on a
        /// 42.30 total leaves 7.70.
        /// </summary>
        private decimal _givenCashAmount = 0m;
        private BravoLia.Core.Models.Customer? _selectedCustomerForDossier = null;
        private BravoLia.Core.Models.RestaurantTable? _selectedRestoTable = null;
        private BravoLia.Core.Models.Product? _currentLookedUpProduct = null;
        private readonly BravoLia.Application.TpeService _tpeService;
        /// <summary>
        /// Initialised to null and readonly, so it stays null unless it is assigned in a
        /// constructor.
        /// </summary>
        private readonly BravoLia.Persistence.Repositories.TpeRepository? _tpeRepo = null;
        private BravoLia.Core.Models.TpeDevice? _activeCaisseTpe = null;
        private BravoLia.Core.Models.TpeDevice? _editingTpe = null;
        /// <summary>
        /// Allows a pending card terminal payment to be cancelled. It must be disposed and replaced
        /// for each payment, since a cancelled source cannot be reused.
        /// </summary>
        private CancellationTokenSource? _tpePaymentCts = null;
        /// <summary>
        /// The amount sent to the terminal, kept so the sale can be completed with the same figure
        /// the terminal approved.
        /// </summary>
        private decimal _tpePendingAmount = 0m;
        private BravoLia.Core.Models.BackupHistoryItem? _selectedRestoreItem = null;
        private bool _isAuthenticated = false;

        // BUSINESS DOCUMENT CREATION FORM CONTEXT
        private BravoLia.Core.Models.Customer? _selectedDocFormCustomer = null;
        private BravoLia.Core.Models.Product? _selectedDocFormProduct = null;

        // SETTINGS MASTER VIEWMODEL
        private SettingCategoryViewModel? _selectedSettingCategory = null;
        /// <summary>
        /// Zero is the default level filter for the settings list.
        /// </summary>
        private int _currentLevelFilter = 0;
        private BravoLia.Core.Models.TaxRateItem? _editingTax = null;
        private BravoLia.Core.Models.PaymentMethodItem? _editingPaymentMethod = null;
        private BravoLia.Core.Models.Store? _editingOrgStore = null;
        private BravoLia.Core.Models.Warehouse? _editingOrgWarehouse = null;
        private BravoLia.Core.Models.Invoice? _selectedInvoiceForPayment = null;
        private BravoLia.Core.Models.Customer? _selectedCustomerForSettlement = null;
        private BravoLia.Core.Models.PrinterItem? _editingPrinter = null;
        private BravoLia.Core.Models.Role? _selectedRoleForPermissions = null;
        private Guid? _rbacSelectedUserId = null;
        /// <summary>
        /// Set when role permissions are changed and not yet saved, so a switch of user or role can
        /// warn before the changes are discarded.
        /// </summary>
        private bool _rbacIsDirty = false;
        private User? _editingUser = null;
        private User? _passwordResetUser = null;
        private User? _detailUser = null;
        private User? _quickRoleUser = null;

        private Guid? _editingOrderId = null;
        private Guid? _selectedDetailOrderId = null;
        private Guid? _cancellingOrderId = null;
        private Guid? _payingOrderId = null;
        /// <summary>
        /// Total shown in the order payment modal, captured when the modal opens so later cart
        /// changes do not alter the amount being paid.
        /// </summary>
        private decimal _modalTotalToPay = 0m;
        private Product? _selectedOrderFormProduct = null;
        private Promotion? _selectedEditingPromotion = null;
        /// <summary>
        /// The promo code and its evaluation are a pair; when the cart changes, the evaluation must
        /// be recomputed or cleared together with the code.
        /// </summary>
        private string? _currentCartPromoCode = null;
        private PromotionEvaluationResult? _currentCartEvaluation = null;
        private string? _currentProductImagePath = null;
        /// <summary>
        /// In-memory counter, reset to zero whenever the window is created.
        /// </summary>
        private int _dailyOrderCounter = 0;

        private WaiterOrder? _selectedWaiterOrder = null;
        private CreditSaleEntry? _selectedCreditEntry = null;

        private DispatcherTimer? _kioskClockTimer;

        private BravoLia.Core.Models.Customer? _posSelectedCustomer = null;
        private BravoLia.Core.Models.CartItem? _selectedCartItem = null;
        private BravoLia.Core.Models.Product? _currentLookupProduct = null;
        /// <summary>
        /// Action deferred until the admin password is confirmed; it should be cleared after it
        /// runs or is cancelled so it cannot run twice.
        /// </summary>
        private Action? _pendingAdminAction = null;
        private bool _isAdminPasswordVisible = false;

        private bool _isLightMode = false;

        // ==========================================
        // ZAKAT AL-MAL STATE
        // ==========================================
        private ZakatDeclaration? _currentZakatDeclaration;
        private ZakatSettings? _currentZakatSettings;
        // ==========================================
        // RECEIPT STATE
        // ==========================================
        private Sale? _currentReceiptSale;
        private decimal _currentReceiptReceived;
        /// <summary>
        /// Static, so the logo encoding is shared across window instances and computed at most once
        /// per process.
        /// </summary>
        private static string? _cachedOfficialLogoBase64;

        private User? _selectedUserForPermissions;

        // FOURNISSEUR
        private Supplier? _editingSupplier;

        // CLIENT VIEWMODELS
        private Customer? _selectedNormalSaleCustomer;
        private Product? _selectedNormalSaleProduct;

        private WaiterOrderDisplayItem? _selectedWaiterOrderDisplay;
        private Sale? _selectedSaleForVoid;

        // ==========================================
        // MODAL CUSTOMER CLOSE & SAVE
        // ==========================================
        private Customer? _editingCustomer;
        /// <summary>
        /// Marks a customer modal opened from the loyalty screen, so saving returns the new
        /// customer to that flow.
        /// </summary>
        private bool _isCreatingCustomerFromLoyalty;

        // ==========================================
        // MODAL PRODUCT CLOSE & SAVE
        // ==========================================
        private Product? _editingProduct;
        private Category? _editingCategory;
        private Brand? _editingBrand;
        private Unit? _editingUnit;
        private ProductRecipe? _editingRecipe;
        private Product? _editingPack;
        /// <summary>
        /// Records which screen opened the quick add dialog; null means none is pending.
        /// </summary>
        private string? _quickAddSource = null;
    }
}
