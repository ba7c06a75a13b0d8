/*
 * Runs a self-service ordering screen backed by SQLite. The constructor reads terminal, currency,
 * sequence and theme settings into fields; the Loaded handler then fills the category and product
 * lists, and a customer customizes a product, collects it in a cart and pays by card or at the
 * counter. Nothing is data-bound: RenderCategories, RenderProducts and UpdateCartUI clear and
 * rebuild their panels from _allCategories, _allProducts and _kioskCart whenever state changes,
 * and ApplyTheme calls all three. Checkout writes the order, its lines and an audit event in one
 * transaction, then shows a confirmation that counts down back to the welcome screen. A 90-second
 * idle timer, restarted by most touches, also resets the session, and a PIN prompt closes the
 * window.
 */
using Dapper;
using BravoLia.Core.Models;
using BravoLia.Persistence;
using Microsoft.Data.Sqlite;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace BravoLia.UI
{
    public partial class KioskWindow : Window
    {
        /// <summary>
        /// Resolved once in the constructor; every database method opens its own short-lived
        /// connection from it inside a using block, so no connection is held between calls.
        /// </summary>
        private readonly SqliteDatabaseContext _dbContext;
        /// <summary>
        /// Normalized in the constructor: trimmed and upper-cased, so " kiosk-02 " becomes
        /// "KIOSK-02". It selects the terminals row in LoadKioskConfig and is written into each
        /// order as both terminal_id and terminal_code.
        /// </summary>
        private readonly string _terminalCode;
        /// <summary>
        /// Written as a string into the store_id column of every order this window saves.
        /// </summary>
        private readonly Guid _storeId;
        /// <summary>
        /// Written into every order and also used to read the tenant's currency in LoadKioskConfig.
        /// </summary>
        private readonly Guid _tenantId;

        // États de navigation & Mode
        private string _orderType = "DINE_IN"; // DINE_IN (Sur Place) ou TAKEAWAY (À Emporter)
        /// <summary>
        /// Replaced by the Mode field of the terminal's JSON config and copied into each order's
        /// kiosk_mode column.
        /// </summary>
        private string _kioskMode = "DIRECT_PAY";
        /// <summary>
        /// Compared with the entry in the PIN prompt; LoadKioskConfig replaces it only when the
        /// config holds a non-empty AdminPin.
        /// </summary>
        private string _adminPin = "1234";
        /// <summary>
        /// Null means "all articles". Set from the Tag of the clicked category button, and read
        /// both by RenderCategories to highlight a button and by RenderProducts to filter cards.
        /// </summary>
        private Guid? _selectedCategoryId = null;
        /// <summary>
        /// Remembers the last orientation applied, so SizeChanged only relays out when the window
        /// flips between wider and taller.
        /// </summary>
        private bool _isPortrait = false;

        // Personnalisation du produit en cours
        private Product? _customizingProduct = null;
        /// <summary>
        /// Surcharges for the drink size and side dish chosen in the customization modal;
        /// CalculateCustomSupplementsTotal adds them to the checkbox extras, and
        /// OpenCustomizationModal resets both to zero.
        /// </summary>
        private decimal _drinkExtraPrice = 0m;
        private decimal _sideExtraPrice = 0m;

        // Panier Kiosque
        private List<Product> _allProducts = new List<Product>();
        /// <summary>
        /// Active categories in sort order, loaded once in the Loaded handler; each becomes one
        /// landscape button and one portrait pill.
        /// </summary>
        private List<BravoLia.Core.Models.Category> _allCategories = new List<BravoLia.Core.Models.Category>();
        /// <summary>
        /// One entry per customized line with its own quantity. Adding never merges, so the same
        /// product customized twice gives two separate lines.
        /// </summary>
        private List<KioskCartItem> _kioskCart = new List<KioskCartItem>();

        // Devise, Thème, Couleur & Séquences
        private string _currencySymbol = "DT";
        /// <summary>
        /// Kept as hex strings and parsed with ColorConverter each time something is drawn;
        /// LoadKioskConfig only accepts a primary value that parses.
        /// </summary>
        private string _primaryColorHex = "#F59E0B"; // Orange/Ambre par défaut
        /// <summary>
        /// Not validated on load; ApplyTheme falls back to the primary color when this string
        /// cannot be parsed.
        /// </summary>
        private string _accentColorHex = "#F59E0B";  // Orange/Ambre par défaut
        /// <summary>
        /// Overwritten by the kiosk_brand_title setting when that value is not blank.
        /// </summary>
        private string _brandTitle = "POSVEEP BORNE";
        private string _welcomeSubtitle = "Commande en Libre-Service";
        /// <summary>
        /// Loaded from the kiosk_theme_mode setting, flipped by the toggle button, and read by
        /// every card and cart row builder when it creates brushes.
        /// </summary>
        private bool _isDark = true;
        /// <summary>
        /// Ticks every second to refresh the header clock.
        /// </summary>
        private DispatcherTimer? _clockTimer;
        /// <summary>
        /// Recreated for each confirmed order and drives the return to the welcome screen.
        /// </summary>
        private DispatcherTimer? _countdownTimer;
        /// <summary>
        /// Fires 90 seconds after its last restart; ResetIdleTimer is the only way the shown code
        /// restarts it.
        /// </summary>
        private DispatcherTimer? _idleTimer;
        /// <summary>
        /// Seconds left before the confirmation screen resets itself; StartAutoResetTimer sets it
        /// back to 10.
        /// </summary>
        private int _countdownSeconds = 10;
        /// <summary>
        /// Next kiosk sequence number for today, shown in the header. LoadKioskConfig computes it
        /// from the database and SaveAndFinalizeOrder recounts it inside its transaction before
        /// using it.
        /// </summary>
        private int _dailySequence = 1;
        /// <summary>
        /// Holds a button Tag string. Pricing and highlighting compare it with the literals
        /// "Petite", "Moyenne", "Grande", so those Tags must match exactly.
        /// </summary>
        private string _selectedDrinkSize = "Moyenne";
        /// <summary>
        /// Likewise compared with the literal Tags "Frites", "Potatoes" and "Salade" in
        /// BtnSideDish_Click.
        /// </summary>
        private string _selectedSideDish = "Frites";

        /// <summary>
        /// InitializeComponent must run first so named elements such as TxtTerminalBadge exist.
        /// LoadKioskConfig then fills the theme fields before Loaded fires, and the Loaded handler
        /// applies them.
        /// </summary>
        public KioskWindow(string terminalCode = "KIOSK-01", Guid? storeId = null)
        {
            InitializeComponent();
            // A blank or null code falls back to "KIOSK-01"; anything else is trimmed and
            // upper-cased.
            _terminalCode = string.IsNullOrWhiteSpace(terminalCode) ? "KIOSK-01" : terminalCode.Trim().ToUpperInvariant();
            // With no store id given, a fixed default id is used for every saved order.
            _storeId = storeId ?? Guid.Parse("22222222-2222-2222-2222-222222222222");
            _tenantId = Guid.Parse("11111111-1111-1111-1111-111111111111");
            // Uses the application's service container when one is set, otherwise builds a context
            // directly with (null, false).
            _dbContext = App.ServiceProvider != null 
                ? (SqliteDatabaseContext)App.ServiceProvider.GetService(typeof(SqliteDatabaseContext))! 
                : new SqliteDatabaseContext(null, false);
            Title = $"POSVEEP — Borne Libre-Service {_terminalCode}";
            TxtTerminalBadge.Text = $"  •  {_terminalCode}";
            // Runs before the window is shown, so colors, theme, currency and the header sequence
            // number are already in place when the Loaded handler renders.
            LoadKioskConfig();
            Loaded += KioskWindow_Loaded;
            SizeChanged += KioskWindow_SizeChanged;
            KeyDown += KioskWindow_KeyDown;
        }

        /// <summary>
        /// Order matters here. The catalog must be loaded before anything renders. Orientation is
        /// read from ActualHeight and ActualWidth, which only hold real sizes once layout has run.
        /// ApplyTheme comes last and renders categories, products and cart again with the theme
        /// colors, replacing what the earlier render calls drew.
        /// </summary>
        private void KioskWindow_Loaded(object sender, RoutedEventArgs e)
        {
            StartClock();
            StartIdleTimer();
            LoadCatalogData();
            RenderCategories();
            RenderProducts();
            UpdateCartUI();
            
            // Vérification initiale de l'orientation de la fenêtre
            _isPortrait = ActualHeight > ActualWidth;
            ApplyResponsiveLayout(_isPortrait);
            ApplyTheme(_isDark);
        }

        /// <summary>
        /// Relays out only on a flip. Resizing from 1920×1080 to 1080×1920 switches to portrait; a
        /// resize that stays wider than tall does nothing. A square window counts as landscape
        /// because the test is strictly greater.
        /// </summary>
        private void KioskWindow_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            bool newIsPortrait = ActualHeight > ActualWidth;
            if (newIsPortrait != _isPortrait)
            {
                _isPortrait = newIsPortrait;
                ApplyResponsiveLayout(_isPortrait);
            }
        }

        /// <summary>
        /// Portrait collapses both side columns to zero width and uses the top pill bar plus a
        /// floating cart shown only when the cart has lines. Landscape restores fixed widths of 230
        /// and 370 and hides the floating cart and the drawer.
        /// </summary>
        private void ApplyResponsiveLayout(bool isPortrait)
        {
            if (isPortrait)
            {
                // Mode Portrait : Barre horizontale de catégories en haut, panier en drawer bas/slide
                BdPortraitCategoryBar.Visibility = Visibility.Visible;
                BdLandscapeCategories.Visibility = Visibility.Collapsed;

                ColCategories.Width = new GridLength(0);
                // Zero-width columns let the product catalog take the full window width in
                // portrait.
                ColCart.Width = new GridLength(0);

                BdLandscapeCart.Visibility = Visibility.Collapsed;
                // Reads the current cart count, so the floating cart appears on a flip to portrait
                // only when there is something in it.
                PanelBottomFloatingCart.Visibility = _kioskCart.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            }
            else
            {
                // Mode Landscape : Deux colonnes latérales avec panier permanent
                BdPortraitCategoryBar.Visibility = Visibility.Collapsed;
                BdLandscapeCategories.Visibility = Visibility.Visible;

                ColCategories.Width = new GridLength(230);
                ColCart.Width = new GridLength(370);

                BdLandscapeCart.Visibility = Visibility.Visible;
                PanelBottomFloatingCart.Visibility = Visibility.Collapsed;
                // The drawer is closed in landscape because the permanent side cart shows the same
                // lines.
                ModalCartDrawer.Visibility = Visibility.Collapsed;
            }
        }

        // ─── THÈME DARK & LIGHT ─────────────────────────────────────────────

        private void BtnToggleTheme_Click(object sender, RoutedEventArgs e)
        {
            // Flips and repaints first, then tries to persist the choice. The saved value is what
            // LoadKioskConfig reads the next time the window opens.
            _isDark = !_isDark;
            ApplyTheme(_isDark);
            
            // Any failure to save is swallowed, so the new theme then lasts only for this window's
            // lifetime.
            try
            {
                using (var conn = _dbContext.CreateConnection())
                {
                    // "o" is the ISO 8601 round-trip format, so updated_at carries the full UTC
                    // timestamp.
                    string now = DateTime.UtcNow.ToString("o");
                    // An upsert keyed on key: the first save inserts a row with a fresh id, and
                    // later saves only update value and updated_at. ON CONFLICT(key) needs a
                    // unique constraint on settings.key to take effect.
                    conn.Execute(@"INSERT INTO settings (id, key, value, updated_at) VALUES (@id, 'kiosk_theme_mode', @v, @now)
                               ON CONFLICT(key) DO UPDATE SET value = @v, updated_at = @now;",
                               new { id = Guid.NewGuid().ToString(), v = _isDark ? "dark" : "light", now });
                }
            }
            catch { }
        }

        /// <summary>
        /// Parses the primary and accent colors, paints one of two fixed palettes onto the panels,
        /// applies branding text and primary-colored accents, highlights the selected order type,
        /// then rebuilds the categories, products and cart. The rebuild is needed because those
        /// builders read _isDark and _primaryColorHex when they create each element, so existing
        /// elements keep their old colors.
        /// </summary>
        private void ApplyTheme(bool isDark)
        {
            // Palette pilotée dynamiquement
            Color primaryColorObj;
            try
            {
                // ConvertFromString throws on text it cannot parse; the catch below then uses the
                // default hex.
                primaryColorObj = (Color)ColorConverter.ConvertFromString(!string.IsNullOrWhiteSpace(_primaryColorHex) ? _primaryColorHex : "#F59E0B");
            }
            catch
            {
                primaryColorObj = (Color)ColorConverter.ConvertFromString("#F59E0B");
            }
            var primaryBrushObj = new SolidColorBrush(primaryColorObj);

            Color accentColorObj;
            try
            {
                accentColorObj = (Color)ColorConverter.ConvertFromString(!string.IsNullOrWhiteSpace(_accentColorHex) ? _accentColorHex : "#F59E0B");
            }
            catch
            {
                // A bad accent string falls back to the primary color, so the header subtitle then
                // matches the primary accents.
                accentColorObj = primaryColorObj;
            }
            var accentBrushObj = new SolidColorBrush(accentColorObj);

            if (isDark)
            {
                // The window, root grid and welcome overlay share one background so no seam shows
                // between them.
                Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#0A0F1D"));
                GridRoot.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#0A0F1D"));
                PanelWelcomeScreen.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#0A0F1D"));

                var cardCat = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#111C35"));
                var borderCat = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#1E293B"));
                // The cart list and total card use the darker inner fill so they stand apart from
                // the surrounding card panels.
                var innerBg = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#0A0F1D"));

                BdTopHeader.Background = cardCat;
                BdTopHeader.BorderBrush = borderCat;
                BdPortraitCategoryBar.Background = cardCat;
                BdPortraitCategoryBar.BorderBrush = borderCat;
                BdLandscapeCategories.Background = cardCat;
                BdLandscapeCategories.BorderBrush = borderCat;
                BdCatalogContainer.Background = cardCat;
                BdCatalogContainer.BorderBrush = borderCat;
                BdLandscapeCart.Background = cardCat;
                BdLandscapeCart.BorderBrush = borderCat;
                BdFooterBar.Background = cardCat;
                BdFooterBar.BorderBrush = borderCat;
                BdCartItemsList.Background = innerBg;
                BdCartItemsList.BorderBrush = borderCat;
                BdCartTotalCard.Background = innerBg;

                // Dark mode uses the built-in white brush for headings; light mode below uses a
                // fixed dark hex instead.
                TxtCartTotalLabel.Foreground = Brushes.White;
                TxtHeaderBrandTitle.Foreground = Brushes.White;
                TxtCurrentCategoryTitle.Foreground = Brushes.White;
                TxtCartTitle.Foreground = Brushes.White;
                TxtSearchProduct.Background = innerBg;
                TxtSearchProduct.Foreground = Brushes.White;
                TxtSearchProduct.BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#334155"));
                BtnToggleTheme.Content = "🌙 Sombre";
                BtnWelcomeToggleTheme.Content = "🌙 Sombre";
            }
            else
            {
                Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#F8FAFC"));
                GridRoot.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#F8FAFC"));
                PanelWelcomeScreen.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#F8FAFC"));

                var cardWhite = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FFFFFF"));
                var borderGray = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#CBD5E1"));
                var innerGrayBg = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#F1F5F9"));

                BdTopHeader.Background = cardWhite;
                BdTopHeader.BorderBrush = borderGray;
                BdPortraitCategoryBar.Background = cardWhite;
                BdPortraitCategoryBar.BorderBrush = borderGray;
                BdLandscapeCategories.Background = cardWhite;
                BdLandscapeCategories.BorderBrush = borderGray;
                BdCatalogContainer.Background = cardWhite;
                BdCatalogContainer.BorderBrush = borderGray;
                BdLandscapeCart.Background = cardWhite;
                BdLandscapeCart.BorderBrush = borderGray;
                BdFooterBar.Background = cardWhite;
                BdFooterBar.BorderBrush = borderGray;
                BdCartItemsList.Background = innerGrayBg;
                BdCartItemsList.BorderBrush = borderGray;
                // In light mode the total card gets its own tinted fill rather than the shared
                // inner gray.
                BdCartTotalCard.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FEF3C7"));

                TxtCartTotalLabel.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#0F172A"));
                TxtHeaderBrandTitle.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#0F172A"));
                TxtCurrentCategoryTitle.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#0F172A"));
                TxtCartTitle.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#0F172A"));
                TxtSearchProduct.Background = innerGrayBg;
                TxtSearchProduct.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#0F172A"));
                TxtSearchProduct.BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#CBD5E1"));
                BtnToggleTheme.Content = "☀️ Clair";
                BtnWelcomeToggleTheme.Content = "☀️ Clair";
            }

            // Mettre à jour le titre et sous-titre de branding global
            if (TxtHeaderBrandTitle != null && !string.IsNullOrWhiteSpace(_brandTitle))
            {
                // Branding text is replaced only when the configured value is not blank, so
                // otherwise the text from the XAML stays.
                TxtHeaderBrandTitle.Text = _brandTitle;
            }
            if (TxtHeaderBrandSubtitle != null)
            {
                if (!string.IsNullOrWhiteSpace(_welcomeSubtitle))
                {
                    TxtHeaderBrandSubtitle.Text = _welcomeSubtitle;
                }
                // The accent color is used only here, for the header subtitle.
                TxtHeaderBrandSubtitle.Foreground = accentBrushObj;
            }

            // Mettre à jour l'écran d'accueil de manière cohérente en restant Dark/Light
            if (TxtWelcomeBrandTitle != null)
            {
                if (!string.IsNullOrWhiteSpace(_brandTitle))
                {
                    TxtWelcomeBrandTitle.Text = _brandTitle;
                }
                // L'écran d'accueil DOIT TOUJOURS rester premium et lisible
                TxtWelcomeBrandTitle.Foreground = primaryBrushObj;
            }
            if (TxtWelcomeSubtitle != null && !string.IsNullOrWhiteSpace(_welcomeSubtitle))
            {
                // The welcome subtitle follows the same blank-means-keep rule as the header texts.
                TxtWelcomeSubtitle.Text = _welcomeSubtitle;
            }

            // Bordure de l'emblème d'accueil, du bouton Start et du bouton Checkout
            if (BdWelcomeEmblem != null)
            {
                // Welcome emblem border, start button and checkout button all take the primary
                // color in both themes.
                BdWelcomeEmblem.BorderBrush = primaryBrushObj;
            }
            if (BtnWelcomeStartOrder != null)
            {
                BtnWelcomeStartOrder.Background = primaryBrushObj;
            }
            if (BtnCheckout != null)
            {
                BtnCheckout.Background = primaryBrushObj;
            }

            // Mettre à jour les éléments graphiques principaux du panier et des catégories avec la couleur primaire
            if (PanelBottomFloatingCart != null)
            {
                // The floating cart uses the primary color as its fill, so its text must stay
                // readable on that color.
                PanelBottomFloatingCart.Background = primaryBrushObj;
            }
            if (BdCartTotalCard != null)
            {
                BdCartTotalCard.BorderBrush = primaryBrushObj;
            }
            if (TxtCartTotal != null)
            {
                TxtCartTotal.Foreground = primaryBrushObj;
            }
            if (TxtDailySequenceCount != null)
            {
                TxtDailySequenceCount.Foreground = primaryBrushObj;
            }
            if (TxtCategorySidebarTitle != null)
            {
                TxtCategorySidebarTitle.Foreground = primaryBrushObj;
            }

            // Mettre à jour les colonnes sélectionnées (DINE_IN et TAKEAWAY) avec la couleur primaire dynamique
            if (_orderType == "DINE_IN")
            {
                // Only the selected order-type buttons are painted here; the unselected pair keeps
                // whatever BtnOrderTypeDineIn_Click or BtnOrderTypeTakeaway_Click last set.
                if (BtnWelcomeDineIn != null)
                {
                    BtnWelcomeDineIn.Background = primaryBrushObj;
                    BtnWelcomeDineIn.Foreground = Brushes.White;
                }
                if (BtnOrderTypeDineIn != null)
                {
                    BtnOrderTypeDineIn.Background = primaryBrushObj;
                    BtnOrderTypeDineIn.Foreground = Brushes.White;
                }
            }
            else
            {
                if (BtnWelcomeTakeaway != null)
                {
                    BtnWelcomeTakeaway.Background = primaryBrushObj;
                    BtnWelcomeTakeaway.Foreground = Brushes.White;
                }
                if (BtnOrderTypeTakeaway != null)
                {
                    BtnOrderTypeTakeaway.Background = primaryBrushObj;
                    BtnOrderTypeTakeaway.Foreground = Brushes.White;
                }
            }

            // Raffraîchir les listes de catégories et produits pour appliquer le nouveau thème
            RenderCategories();
            // Rebuilt so cards pick up the new palette and primary color.
            RenderProducts();
            // Rebuilds cart rows with theme colors and also refreshes totals and checkout
            // availability.
            UpdateCartUI();
        }

        private void StartClock()
        {
            // The tick only rewrites the text; the displayed time is local, while order timestamps
            // use UTC.
            _clockTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            _clockTimer.Tick += (s, ev) => { TxtKioskClock.Text = DateTime.Now.ToString("HH:mm:ss"); };
            _clockTimer.Start();
            // Sets the text at once so the clock is not blank during the first second.
            TxtKioskClock.Text = DateTime.Now.ToString("HH:mm:ss");
        }

        private void StartIdleTimer()
        {
            // The timer keeps running after each tick, so it fires every 90 seconds until
            // restarted.
            _idleTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(90) };
            _idleTimer.Tick += (s, ev) => {
                // Acts only mid-session: on the welcome screen there is nothing to reset, and the
                // confirmation screen has its own countdown.
                if (PanelWelcomeScreen.Visibility != Visibility.Visible && ModalOrderConfirmed.Visibility != Visibility.Visible)
                {
                    ResetKioskForNextCustomer();
                    PanelWelcomeScreen.Visibility = Visibility.Visible;
                }
            };
            _idleTimer.Start();
        }

        /// <summary>
        /// Stopping and starting a DispatcherTimer restarts its interval, so the next idle tick
        /// comes 90 seconds after this call. The null-conditional calls do nothing if this runs
        /// before StartIdleTimer.
        /// </summary>
        private void ResetIdleTimer()
        {
            _idleTimer?.Stop();
            _idleTimer?.Start();
        }

        // ─── WORKFLOW ÉCRANS & NAVIGATION KIOSQUE ────────────────────────────

        private void BtnStartOrder_Click(object sender, RoutedEventArgs e)
        {
            // Hiding the overlay reveals the catalog behind it; the cart and category selection
            // are left as they are.
            ResetIdleTimer();
            PanelWelcomeScreen.Visibility = Visibility.Collapsed;
        }

        private void BtnBackToWelcome_Click(object sender, RoutedEventArgs e)
        {
            // Asks for confirmation only when there is something to lose; an empty cart returns
            // straight to the welcome screen.
            if (_kioskCart.Count > 0)
            {
                var result = MessageBox.Show("Voulez-vous abandonner votre commande en cours et revenir à l'accueil ?", 
                    "Retour à l'accueil", MessageBoxButton.YesNo, MessageBoxImage.Question);
                if (result != MessageBoxResult.Yes) return;
            }

            ResetKioskForNextCustomer();
            PanelWelcomeScreen.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Shows a fixed information message and changes no state.
        /// </summary>
        private void BtnLookupOrder_Click(object sender, RoutedEventArgs e)
        {
            MessageBox.Show("Pour retirer votre commande, présentez votre ticket au comptoir de retrait ou scannez le QR code !", 
                "Retrait Commande", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        /// <summary>
        /// Updates the header and welcome order-type buttons as a pair. The highlight uses the
        /// literal default hex, while ApplyTheme paints the selected button with the configured
        /// primary color. ResetKioskForNextCustomer also calls this to restore the default order
        /// type and restart the idle timer.
        /// </summary>
        private void BtnOrderTypeDineIn_Click(object sender, RoutedEventArgs e)
        {
            _orderType = "DINE_IN";
            BtnOrderTypeDineIn.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#F59E0B"));
            BtnOrderTypeDineIn.Foreground = Brushes.White;
            BtnOrderTypeTakeaway.Background = Brushes.Transparent;
            BtnOrderTypeTakeaway.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#94A3B8"));
            
            BtnWelcomeDineIn.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#F59E0B"));
            BtnWelcomeDineIn.Foreground = Brushes.White;
            BtnWelcomeTakeaway.Background = Brushes.Transparent;
            BtnWelcomeTakeaway.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#94A3B8"));
            
            ResetIdleTimer();
        }

        private void BtnOrderTypeTakeaway_Click(object sender, RoutedEventArgs e)
        {
            _orderType = "TAKEAWAY";
            BtnOrderTypeTakeaway.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#F59E0B"));
            BtnOrderTypeTakeaway.Foreground = Brushes.White;
            BtnOrderTypeDineIn.Background = Brushes.Transparent;
            BtnOrderTypeDineIn.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#94A3B8"));

            BtnWelcomeTakeaway.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#F59E0B"));
            BtnWelcomeTakeaway.Foreground = Brushes.White;
            BtnWelcomeDineIn.Background = Brushes.Transparent;
            BtnWelcomeDineIn.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#94A3B8"));
            
            ResetIdleTimer();
        }

        /// <summary>
        /// Only swaps the highlight between the two language buttons. A Tag of "fr" selects French;
        /// any other string Tag highlights English.
        /// </summary>
        private void BtnLang_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.Tag is string lang)
            {
                if (lang == "fr")
                {
                    BtnLangFr.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#F59E0B"));
                    BtnLangFr.Foreground = Brushes.White;
                    BtnLangEn.Background = Brushes.Transparent;
                    BtnLangEn.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#94A3B8"));
                }
                else
                {
                    BtnLangEn.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#F59E0B"));
                    BtnLangEn.Foreground = Brushes.White;
                    BtnLangFr.Background = Brushes.Transparent;
                    BtnLangFr.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#94A3B8"));
                }
            }
        }

        // ─── CHARGEMENT DU CATALOGUE & CONFIG ────────────────────────────────

        private void LoadKioskConfig()
        {
            // Runs all reads on one connection. An exception outside the inner JSON catch stops
            // the remaining reads and shows a warning. Fields set before the failure keep their
            // new values, and the rest keep their defaults.
            try
            {
                using (var conn = _dbContext.CreateConnection())
                {
                    // Dapper maps the matching terminals row onto Terminal; no row leaves mode and
                    // PIN at their defaults.
                    var terminal = conn.QueryFirstOrDefault<Terminal>("SELECT * FROM terminals WHERE code = @code;", new { code = _terminalCode });
                    if (terminal != null && !string.IsNullOrEmpty(terminal.ConfigJson))
                    {
                        // A config that cannot be read is reported, and the currency and sequence below still load.
                        KioskConfig? cfg = null;
                        // Malformed JSON raises JsonException, which is reported while cfg stays
                        // null, so mode and PIN keep their defaults.
                        try { cfg = JsonSerializer.Deserialize<KioskConfig>(terminal.ConfigJson); }
                        catch (JsonException ex) { MessageBox.Show("Configuration de la borne illisible, mode et PIN par défaut appliqués : " + ex.Message, "Borne Kiosk", MessageBoxButton.OK, MessageBoxImage.Warning); }
                        if (cfg != null)
                        {
                            // Mode is taken as given from the config.
                            _kioskMode = cfg.Mode;
                            // An empty PIN in the config keeps "1234".
                            _adminPin = !string.IsNullOrEmpty(cfg.AdminPin) ? cfg.AdminPin : "1234";
                        }
                    }

                    // Charger la devise configurée dynamiquement
                    string? tenantCurrency = conn.ExecuteScalar<string>("SELECT currency FROM tenants WHERE id = @id;", new { id = _tenantId.ToString() });
                    // A missing tenant row or blank currency leaves the default symbol.
                    if (!string.IsNullOrWhiteSpace(tenantCurrency))
                    {
                        _currencySymbol = tenantCurrency.Trim();
                    }

                    // Calculer le numéro de séquence du jour dynamiquement
                    string todayPrefix = DateTime.UtcNow.ToString("yyyy-MM-dd");
                    // Counts today's kiosk orders whose created_at text starts with the UTC date,
                    // then adds one: six orders today gives 7. This relies on created_at beginning
                    // with "yyyy-MM-dd", which SaveAndFinalizeOrder writes.
                    _dailySequence = conn.ExecuteScalar<int>("SELECT COUNT(*) FROM orders WHERE order_source = 'KIOSK' AND created_at LIKE @p;", new { p = todayPrefix + "%" }) + 1;
                    // "00" pads to two digits, so 7 shows as "#07" and 123 stays "#123".
                    TxtDailySequenceCount.Text = $"#{_dailySequence:00}";

                    // Charger le thème de la borne
                    string themeMode = conn.ExecuteScalar<string>("SELECT value FROM settings WHERE key = 'kiosk_theme_mode'") ?? "dark";
                    // A missing row counts as dark; any stored value other than "dark", compared
                    // case-insensitively, selects light.
                    _isDark = themeMode.Equals("dark", StringComparison.OrdinalIgnoreCase);

                    // Charger la couleur primaire de la borne
                    string primaryColor = conn.ExecuteScalar<string>("SELECT value FROM settings WHERE key = 'kiosk_primary_color'") ?? "#F59E0B";
                    // A stored primary color that does not parse is ignored, keeping the default.
                    if (!string.IsNullOrWhiteSpace(primaryColor) && IsValidColor(primaryColor.Trim()))
                    {
                        _primaryColorHex = primaryColor.Trim();
                    }

                    // Charger la couleur de mise en évidence (Accent) de la borne
                    string accentColor = conn.ExecuteScalar<string>("SELECT value FROM settings WHERE key = 'kiosk_accent_color'") ?? "#F59E0B";
                    // Accepted without a parse check; ApplyTheme copes with an invalid value.
                    if (!string.IsNullOrWhiteSpace(accentColor))
                    {
                        _accentColorHex = accentColor.Trim();
                    }

                    // Charger le titre de marque de la borne
                    string brandTitle = conn.ExecuteScalar<string>("SELECT value FROM settings WHERE key = 'kiosk_brand_title'") ?? "POSVEEP BORNE";
                    if (!string.IsNullOrWhiteSpace(brandTitle))
                    {
                        _brandTitle = brandTitle.Trim();
                    }

                    // Charger le sous-titre d'accueil de la borne
                    string welcomeSubtitle = conn.ExecuteScalar<string>("SELECT value FROM settings WHERE key = 'kiosk_welcome_subtitle'") ?? "Commande en Libre-Service";
                    if (!string.IsNullOrWhiteSpace(welcomeSubtitle))
                    {
                        _welcomeSubtitle = welcomeSubtitle.Trim();
                    }
                }
            }
            catch (Exception ex)
            {
                // Catches connection and query errors from every read above.
                MessageBox.Show("Configuration de la borne non chargée, valeurs par défaut appliquées : " + ex.Message, "Borne Kiosk", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Returns false instead of throwing when the text is not a color ConverterFromString can
        /// read.
        /// </summary>
        private static bool IsValidColor(string hex)
        {
            try { return ColorConverter.ConvertFromString(hex) is Color; }
            catch { return false; }
        }

        /// <summary>
        /// Database errors are ignored here. When no product is loaded, because the table is empty
        /// or the query failed, a fixed demo list is used instead. The demo products get fresh ids
        /// on every load and set no CategoryId.
        /// </summary>
        private void LoadCatalogData()
        {
            try
            {
                using (var conn = _dbContext.CreateConnection())
                {
                    // Categories sort by sort_order, then by name for equal orders; products sort
                    // by name.
                    _allCategories = conn.Query<Category>("SELECT * FROM categories WHERE is_active = 1 ORDER BY sort_order ASC, name ASC;").ToList();
                    _allProducts = conn.Query<Product>("SELECT * FROM products WHERE is_active = 1 ORDER BY name ASC;").ToList();
                }
            }
            catch { }

            // Categories are not replaced in this case, so the demo products show together with
            // whatever categories loaded.
            if (_allProducts.Count == 0)
            {
                _allProducts = new List<Product>
                {
                    new Product { Id = Guid.NewGuid(), Name = "Menu Big VeeP", SellingPrice = 9.900m, RequiresPreparation = true, KitchenStationCode = "CUISINE" },
                    new Product { Id = Guid.NewGuid(), Name = "Menu Double VeeP", SellingPrice = 11.500m, RequiresPreparation = true, KitchenStationCode = "CUISINE" },
                    new Product { Id = Guid.NewGuid(), Name = "Menu Chicken VeeP", SellingPrice = 8.900m, RequiresPreparation = true, KitchenStationCode = "GRILL" },
                    new Product { Id = Guid.NewGuid(), Name = "Menu VeeP Fish", SellingPrice = 9.500m, RequiresPreparation = true, KitchenStationCode = "CUISINE" },
                    new Product { Id = Guid.NewGuid(), Name = "Frites Croustillantes VeeP", SellingPrice = 3.500m, RequiresPreparation = true, KitchenStationCode = "CUISINE" },
                    new Product { Id = Guid.NewGuid(), Name = "Potatoes Épicées Deluxe", SellingPrice = 4.200m, RequiresPreparation = true, KitchenStationCode = "CUISINE" },
                    new Product { Id = Guid.NewGuid(), Name = "Sundae Chocolat Intense", SellingPrice = 4.500m, RequiresPreparation = true, KitchenStationCode = "DESSERT" },
                    new Product { Id = Guid.NewGuid(), Name = "Coca Cola Canette 33cl", SellingPrice = 2.200m, RequiresPreparation = false, KitchenStationCode = "BAR" }
                };
            }
        }

        /// <summary>
        /// Builds two parallel button sets, landscape and portrait pills, sharing one click
        /// handler. The "all" buttons carry a null Tag and each category button carries its Id,
        /// which CategoryBtn_Click reads back. The selected button gets the primary color and white
        /// text; the others get theme-dependent defaults.
        /// </summary>
        private void RenderCategories()
        {
            PanelLandscapeCategories.Children.Clear();
            PanelPortraitCategories.Children.Clear();

            // Falls back to the default hex when the primary color is blank.
            string primaryHex = !string.IsNullOrWhiteSpace(_primaryColorHex) ? _primaryColorHex : "#F59E0B";
            string defaultBtnBg = _isDark ? "#111C35" : "#F1F5F9";
            string defaultBtnFg = _isDark ? "#FFFFFF" : "#0F172A";

            // 1. All Button landscape
            var btnLAll = new Button { Content = "🌟 Tous les Articles", Tag = null, Style = (Style)FindResource("KioskCategoryBtn") };
            btnLAll.Background = _selectedCategoryId == null ? new SolidColorBrush((Color)ColorConverter.ConvertFromString(primaryHex)) : new SolidColorBrush((Color)ColorConverter.ConvertFromString(defaultBtnBg));
            btnLAll.Foreground = _selectedCategoryId == null ? Brushes.White : new SolidColorBrush((Color)ColorConverter.ConvertFromString(defaultBtnFg));
            btnLAll.Click += CategoryBtn_Click;
            PanelLandscapeCategories.Children.Add(btnLAll);

            // 2. All Button portrait
            var btnPAll = new Button { Content = "🌟 Tous les Articles", Tag = null, Style = (Style)FindResource("KioskPillCategoryBtn") };
            btnPAll.Background = _selectedCategoryId == null ? new SolidColorBrush((Color)ColorConverter.ConvertFromString(primaryHex)) : new SolidColorBrush((Color)ColorConverter.ConvertFromString(defaultBtnBg));
            btnPAll.Foreground = _selectedCategoryId == null ? Brushes.White : new SolidColorBrush((Color)ColorConverter.ConvertFromString(defaultBtnFg));
            btnPAll.Click += CategoryBtn_Click;
            PanelPortraitCategories.Children.Add(btnPAll);

            foreach (var cat in _allCategories)
            {
                // Compares the nullable selection with the category id; a null selection matches
                // no category, so only the "all" buttons light up.
                bool isSelected = _selectedCategoryId == cat.Id;

                // Landscape button
                var btnL = new Button { Content = cat.Name, Tag = cat.Id, Style = (Style)FindResource("KioskCategoryBtn") };
                btnL.Background = isSelected ? new SolidColorBrush((Color)ColorConverter.ConvertFromString(primaryHex)) : new SolidColorBrush((Color)ColorConverter.ConvertFromString(defaultBtnBg));
                btnL.Foreground = isSelected ? Brushes.White : new SolidColorBrush((Color)ColorConverter.ConvertFromString(defaultBtnFg));
                btnL.Click += CategoryBtn_Click;
                PanelLandscapeCategories.Children.Add(btnL);

                // Portrait pill button
                var btnP = new Button { Content = cat.Name, Tag = cat.Id, Style = (Style)FindResource("KioskPillCategoryBtn") };
                btnP.Background = isSelected ? new SolidColorBrush((Color)ColorConverter.ConvertFromString(primaryHex)) : new SolidColorBrush((Color)ColorConverter.ConvertFromString(defaultBtnBg));
                btnP.Foreground = isSelected ? Brushes.White : new SolidColorBrush((Color)ColorConverter.ConvertFromString(defaultBtnFg));
                btnP.Click += CategoryBtn_Click;
                PanelPortraitCategories.Children.Add(btnP);
            }
        }

        /// <summary>
        /// "btn.Tag as Guid?" unboxes a Guid Tag, and a null Tag gives null for "all". The title
        /// falls back to "Articles" when the id matches no loaded category. Both lists are rebuilt
        /// so the highlight moves and the product grid is filtered.
        /// </summary>
        private void CategoryBtn_Click(object sender, RoutedEventArgs e)
        {
            ResetIdleTimer();
            if (sender is Button btn)
            {
                _selectedCategoryId = btn.Tag as Guid?;
                TxtCurrentCategoryTitle.Text = _selectedCategoryId == null ? "Tous les Articles" : (_allCategories.FirstOrDefault(c => c.Id == _selectedCategoryId.Value)?.Name ?? "Articles");
                RenderCategories();
                RenderProducts();
            }
        }

        /// <summary>
        /// Filters by the selected category, then by a case-insensitive substring of the name or
        /// SKU: "coca" matches "Coca Cola Canette 33cl". The badge adds "s" only above one, so zero
        /// shows "(0 article)".
        /// </summary>
        private void RenderProducts()
        {
            PanelProductsWrap.Children.Clear();
            // Null text is treated as an empty search, which applies no search filter.
            string search = TxtSearchProduct.Text?.Trim().ToLowerInvariant() ?? "";

            var filtered = _allProducts.AsEnumerable();
            if (_selectedCategoryId != null)
            {
                filtered = filtered.Where(p => p.CategoryId == _selectedCategoryId.Value);
            }
            if (!string.IsNullOrEmpty(search))
            {
                filtered = filtered.Where(p => p.Name.ToLowerInvariant().Contains(search) || 
                                               (p.Sku != null && p.Sku.ToLowerInvariant().Contains(search)));
            }

            var finalList = filtered.ToList();
            // Counts after filtering, so the badge reflects what is actually shown.
            TxtProductCountBadge.Text = $"({finalList.Count} article{(finalList.Count > 1 ? "s" : "")})";

            foreach (var prod in finalList)
            {
                PanelProductsWrap.Children.Add(CreateProductCard(prod));
            }
        }

        /// <summary>
        /// Each card is a 200×250 border with an image or emoji area on top and name, price and a
        /// "+ Choisir" badge below. Colors are read from _isDark and _primaryColorHex at build
        /// time, which is why ApplyTheme rebuilds the cards. The whole card is the click target.
        /// </summary>
        private Border CreateProductCard(Product prod)
        {
            var cardBg = new SolidColorBrush((Color)ColorConverter.ConvertFromString(_isDark ? "#14203D" : "#FFFFFF"));
            var cardBorder = new SolidColorBrush((Color)ColorConverter.ConvertFromString(_isDark ? "#1E293B" : "#E2E8F0"));
            var textColor = new SolidColorBrush((Color)ColorConverter.ConvertFromString(_isDark ? "#FFFFFF" : "#0F172A"));
            string primaryHex = !string.IsNullOrWhiteSpace(_primaryColorHex) ? _primaryColorHex : "#F59E0B";

            // Carte Produit unifiée (suit le mode Dark/Light dynamiquement !)
            var border = new Border
            {
                Width = 200,
                Height = 250,
                Margin = new Thickness(8),
                Background = cardBg,
                CornerRadius = new CornerRadius(16),
                BorderBrush = cardBorder,
                BorderThickness = new Thickness(1.5),
                Cursor = Cursors.Hand,
                Tag = prod
            };

            // The lambda captures this card's product, so a click customizes exactly that product
            // and restarts the idle timer.
            border.MouseLeftButtonDown += (s, e) => {
                ResetIdleTimer();
                OpenCustomizationModal(prod);
            };

            var gridInner = new Grid();
            gridInner.RowDefinitions.Add(new RowDefinition { Height = new GridLength(125) });
            gridInner.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

            // Visuel carré/banner du Produit
            var imgContainer = new Border
            {
                CornerRadius = new CornerRadius(14, 14, 0, 0),
                Background = _isDark ? new SolidColorBrush((Color)ColorConverter.ConvertFromString("#0A0F1D")) : new SolidColorBrush((Color)ColorConverter.ConvertFromString("#F1F5F9")),
                ClipToBounds = true
            };

            bool loadedImg = false;
            // An image is used only when ImageUrl is an existing local file. OnLoad reads the file
            // fully during EndInit, so the file is not kept open, and DecodePixelWidth decodes at
            // 220 pixels to limit memory.
            if (!string.IsNullOrWhiteSpace(prod.ImageUrl) && File.Exists(prod.ImageUrl))
            {
                try
                {
                    var bmp = new BitmapImage();
                    bmp.BeginInit();
                    bmp.UriSource = new Uri(prod.ImageUrl, UriKind.Absolute);
                    bmp.CacheOption = BitmapCacheOption.OnLoad;
                    bmp.DecodePixelWidth = 220;
                    bmp.EndInit();
                    imgContainer.Child = new Image { Source = bmp, Stretch = Stretch.UniformToFill };
                    loadedImg = true;
                }
                catch { }
            }

            // Keywords are tested in order and the first match wins: "Potatoes Épicées Deluxe"
            // contains "Potato" and gets the fries icon. A name matching none gets the burger
            // icon.
            if (!loadedImg)
            {
                string icon = "🍔";
                if (prod.Name.Contains("Pizza", StringComparison.OrdinalIgnoreCase)) icon = "🍕";
                else if (prod.Name.Contains("Frite", StringComparison.OrdinalIgnoreCase) || prod.Name.Contains("Potato", StringComparison.OrdinalIgnoreCase)) icon = "🍟";
                else if (prod.Name.Contains("Sundae", StringComparison.OrdinalIgnoreCase) || prod.Name.Contains("Glace", StringComparison.OrdinalIgnoreCase)) icon = "🍨";
                else if (prod.Name.Contains("Coca", StringComparison.OrdinalIgnoreCase) || prod.Name.Contains("Boisson", StringComparison.OrdinalIgnoreCase)) icon = "🥤";
                else if (prod.Name.Contains("Café", StringComparison.OrdinalIgnoreCase) || prod.Name.Contains("Espresso", StringComparison.OrdinalIgnoreCase)) icon = "☕";
                
                imgContainer.Child = new TextBlock { Text = icon, FontSize = 54, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            }
            Grid.SetRow(imgContainer, 0);
            gridInner.Children.Add(imgContainer);

            // Corps Inférieur
            var bottomStack = new StackPanel { Margin = new Thickness(12, 10, 12, 10) };
            Grid.SetRow(bottomStack, 1);

            bottomStack.Children.Add(new TextBlock
            {
                Text = prod.Name,
                FontWeight = FontWeights.Bold,
                FontSize = 13,
                Foreground = textColor,
                TextTrimming = TextTrimming.CharacterEllipsis,
                TextWrapping = TextWrapping.Wrap,
                Height = 36
            });

            var priceAddGrid = new Grid { Margin = new Thickness(0, 6, 0, 0) };
            // Prices use three decimals and the currency symbol, so 9.9 shows as "9.900 DT".
            priceAddGrid.Children.Add(new TextBlock
            {
                Text = $"{prod.SellingPrice:0.000} {_currencySymbol}",
                FontWeight = FontWeights.ExtraBold,
                FontSize = 14,
                Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString(primaryHex)),
                VerticalAlignment = VerticalAlignment.Center
            });

            var addBadge = new Border
            {
                HorizontalAlignment = HorizontalAlignment.Right,
                Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString(primaryHex)),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(10, 4, 10, 4),
                Child = new TextBlock { Text = "+ Choisir", Foreground = Brushes.White, FontWeight = FontWeights.ExtraBold, FontSize = 11 }
            };
            priceAddGrid.Children.Add(addBadge);
            bottomStack.Children.Add(priceAddGrid);
            gridInner.Children.Add(bottomStack);

            border.Child = gridInner;
            return border;
        }

        private void TxtSearchProduct_TextChanged(object sender, TextChangedEventArgs e)
        {
            ResetIdleTimer();
            RenderProducts();
        }

        // ─── PERSONNALISATION & SUPPLÉMENTS ──────────────────────────────────

        private void OpenCustomizationModal(Product prod)
        {
            // Every product opens the same modal. Selections reset to a medium drink, fries and
            // all checkboxes cleared, then UpdateCustomPrice shows the product's base price.
            _customizingProduct = prod;
            TxtCustomItemTitle.Text = "Personnalisez : " + prod.Name;
            
            // Reset selections
            _selectedDrinkSize = "Moyenne";
            _drinkExtraPrice = 0m;
            _selectedSideDish = "Frites";
            _sideExtraPrice = 0m;
            
            // Update UI Drink size buttons
            BtnDrinkSmall.Background = FindResource("KioskSecondaryBtn") != null ? new SolidColorBrush((Color)ColorConverter.ConvertFromString("#1E293B")) : Brushes.Transparent;
            string primaryHex = !string.IsNullOrWhiteSpace(_primaryColorHex) ? _primaryColorHex : "#F59E0B";
            // Medium is the default drink size, so its button gets the primary color and the
            // others the fixed #1E293B.
            BtnDrinkMedium.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString(primaryHex));
            BtnDrinkLarge.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#1E293B"));

            // Update UI Side Dish buttons
            BtnSideFries.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString(!string.IsNullOrWhiteSpace(_primaryColorHex) ? _primaryColorHex : "#F59E0B"));
            BtnSidePotatoes.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#1E293B"));
            BtnSideSalad.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#1E293B"));

            // Reset Checkboxes
            ChkExtraCheese.IsChecked = false;
            ChkExtraBacon.IsChecked = false;
            ChkExtraOnion.IsChecked = false;
            ChkSpecialSauce.IsChecked = false;
            ChkNoOnion.IsChecked = false;
            ChkNoPickles.IsChecked = false;
            ChkSauceAside.IsChecked = false;

            // Runs after the resets so the displayed total matches the fresh selections.
            UpdateCustomPrice();
            ModalCustomization.Visibility = Visibility.Visible;
        }

        private void BtnCloseCustomization_Click(object sender, RoutedEventArgs e)
        {
            // Closing discards the pending choices; the next OpenCustomizationModal resets them
            // anyway.
            ModalCustomization.Visibility = Visibility.Collapsed;
        }

        private void BtnDrinkSize_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.Tag is string sizeTag)
            {
                _selectedDrinkSize = sizeTag;
                // Only "Grande" costs extra, at 0.500; "Petite" and "Moyenne" are free.
                _drinkExtraPrice = (sizeTag == "Grande") ? 0.500m : 0m;
                
                // UI highlights
                string primaryHex = !string.IsNullOrWhiteSpace(_primaryColorHex) ? _primaryColorHex : "#F59E0B";
                BtnDrinkSmall.Background = sizeTag == "Petite" ? new SolidColorBrush((Color)ColorConverter.ConvertFromString(primaryHex)) : new SolidColorBrush((Color)ColorConverter.ConvertFromString("#1E293B"));
                BtnDrinkMedium.Background = sizeTag == "Moyenne" ? new SolidColorBrush((Color)ColorConverter.ConvertFromString(primaryHex)) : new SolidColorBrush((Color)ColorConverter.ConvertFromString("#1E293B"));
                BtnDrinkLarge.Background = sizeTag == "Grande" ? new SolidColorBrush((Color)ColorConverter.ConvertFromString(primaryHex)) : new SolidColorBrush((Color)ColorConverter.ConvertFromString("#1E293B"));
                
                UpdateCustomPrice();
            }
        }

        private void BtnSideDish_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.Tag is string sideTag)
            {
                _selectedSideDish = sideTag;
                // Potatoes and Salade each add 0.500; Frites is free.
                _sideExtraPrice = (sideTag == "Potatoes" || sideTag == "Salade") ? 0.500m : 0m;

                // UI highlights
                string primaryHex = !string.IsNullOrWhiteSpace(_primaryColorHex) ? _primaryColorHex : "#F59E0B";
                BtnSideFries.Background = sideTag == "Frites" ? new SolidColorBrush((Color)ColorConverter.ConvertFromString(primaryHex)) : new SolidColorBrush((Color)ColorConverter.ConvertFromString("#1E293B"));
                BtnSidePotatoes.Background = sideTag == "Potatoes" ? new SolidColorBrush((Color)ColorConverter.ConvertFromString(primaryHex)) : new SolidColorBrush((Color)ColorConverter.ConvertFromString("#1E293B"));
                BtnSideSalad.Background = sideTag == "Salade" ? new SolidColorBrush((Color)ColorConverter.ConvertFromString(primaryHex)) : new SolidColorBrush((Color)ColorConverter.ConvertFromString("#1E293B"));
                
                UpdateCustomPrice();
            }
        }

        private void CustomOption_Changed(object sender, RoutedEventArgs e)
        {
            UpdateCustomPrice();
        }

        /// <summary>
        /// Drink and side surcharges plus the checked extras. Example: Grande 0.500 + Potatoes
        /// 0.500 + cheese 0.500 + sauce 0.300 = 1.800. The "no onion", "no pickles" and "sauce
        /// aside" preferences add nothing.
        /// </summary>
        private decimal CalculateCustomSupplementsTotal()
        {
            decimal total = _drinkExtraPrice + _sideExtraPrice;
            if (ChkExtraCheese.IsChecked == true) total += 0.500m;
            if (ChkExtraBacon.IsChecked == true) total += 0.700m;
            if (ChkExtraOnion.IsChecked == true) total += 0.200m;
            if (ChkSpecialSauce.IsChecked == true) total += 0.300m;
            return total;
        }

        private void UpdateCustomPrice()
        {
            // Nothing to price before a product has been chosen.
            if (_customizingProduct == null) return;
            decimal extraTotal = CalculateCustomSupplementsTotal();
            // Example: a 9.900 base with 1.800 of extras shows "11.700 DT".
            decimal finalPrice = _customizingProduct.SellingPrice + extraTotal;
            TxtCustomPriceTotal.Text = $"{finalPrice:0.000} {_currencySymbol}";
        }

        /// <summary>
        /// Takes a snapshot of the current choices as one new cart line with quantity 1. Price and
        /// supplements are frozen here, so later changes to the modal do not affect lines already
        /// in the cart.
        /// </summary>
        private void BtnAddCustomizedToCart_Click(object sender, RoutedEventArgs e)
        {
            if (_customizingProduct == null) return;

            // Display names of the paid extras, kept on the cart item alongside the free
            // preferences below.
            var suppsList = new List<string>();
            if (ChkExtraCheese.IsChecked == true) suppsList.Add("Fromage");
            if (ChkExtraBacon.IsChecked == true) suppsList.Add("Bacon");
            if (ChkExtraOnion.IsChecked == true) suppsList.Add("Oignon");
            if (ChkSpecialSauce.IsChecked == true) suppsList.Add("Sauce VeeP");

            var prefsList = new List<string>();
            if (ChkNoOnion.IsChecked == true) prefsList.Add("Sans Oignon");
            if (ChkNoPickles.IsChecked == true) prefsList.Add("Sans Cornichon");
            if (ChkSauceAside.IsChecked == true) prefsList.Add("Sauce à part");

            var item = new KioskCartItem
            {
                Product = _customizingProduct,
                Quantity = 1,
                BasePrice = _customizingProduct.SellingPrice,
                SupplementsTotal = CalculateCustomSupplementsTotal(),
                DrinkSize = _selectedDrinkSize,
                SideDish = _selectedSideDish,
                Supplements = suppsList,
                Preferences = prefsList
            };

            // Always appends, even when an identical line already exists.
            _kioskCart.Add(item);
            ModalCustomization.Visibility = Visibility.Collapsed;
            UpdateCartUI();
            ResetIdleTimer();
        }

        // ─── GESTION DU PANIER & CHECKOUT & PAIEMENT ─────────────────────────

        private void FloatingCart_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // The floating cart opens the drawer, which shows the same lines as the landscape side
            // cart.
            ModalCartDrawer.Visibility = Visibility.Visible;
            ResetIdleTimer();
        }

        private void BtnCloseCartDrawer_Click(object sender, RoutedEventArgs e)
        {
            ModalCartDrawer.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Recomputes totals from every line's TotalPrice and sums quantities: lines with
        /// quantities 2 and 1 show "3 articles". Each line is built twice because a WPF element can
        /// have only one parent, so the side cart and the drawer each need their own row.
        /// </summary>
        private void UpdateCartUI()
        {
            PanelCartItems.Children.Clear();
            PanelDrawerCartItems.Children.Clear();

            decimal cartTotal = 0m;
            int count = 0;

            foreach (var item in _kioskCart)
            {
                cartTotal += item.TotalPrice;
                count += item.Quantity;

                PanelCartItems.Children.Add(CreateCartItemRow(item));
                PanelDrawerCartItems.Children.Add(CreateCartItemRow(item));
            }

            string totalStr = $"{cartTotal:0.000} {_currencySymbol}";
            string countStr = $"{count} article{(count > 1 ? "s" : "")}";

            TxtCartTotal.Text = totalStr;
            TxtCartItemsCount.Text = countStr;
            
            TxtDrawerCartTotal.Text = totalStr;
            TxtFloatingCartTotal.Text = totalStr;
            TxtFloatingCartCount.Text = countStr;

            // Visibilité du panier flottant portrait
            PanelBottomFloatingCart.Visibility = _isPortrait && _kioskCart.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            // An empty cart disables checkout, matching the guard in BtnCheckout_Click.
            BtnCheckout.IsEnabled = _kioskCart.Count > 0;
        }

        /// <summary>
        /// Four columns: name with summary, quantity controls at 85, line total at 70 and delete at
        /// 28. Each button lambda captures this row's item, changes the cart, then rebuilds the
        /// whole cart, which discards this row.
        /// </summary>
        private Border CreateCartItemRow(KioskCartItem item)
        {
            var rowBg = new SolidColorBrush((Color)ColorConverter.ConvertFromString(_isDark ? "#111C35" : "#FFFFFF"));
            var rowBorder = new SolidColorBrush((Color)ColorConverter.ConvertFromString(_isDark ? "#1E293B" : "#E2E8F0"));
            var rowText = new SolidColorBrush((Color)ColorConverter.ConvertFromString(_isDark ? "#FFFFFF" : "#0F172A"));

            var bdr = new Border
            {
                Background = rowBg,
                CornerRadius = new CornerRadius(10),
                Margin = new Thickness(0, 3, 0, 3),
                Padding = new Thickness(10, 8, 10, 8),
                BorderBrush = rowBorder,
                BorderThickness = new Thickness(1)
            };

            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(85) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(70) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(28) });

            // Nom & Personnalisation
            var namePanel = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            namePanel.Children.Add(new TextBlock { Text = item.Name, FontWeight = FontWeights.Bold, FontSize = 12, Foreground = rowText, TextTrimming = TextTrimming.CharacterEllipsis });
            
            // The summary line appears only when the item has customizations to show.
            if (!string.IsNullOrEmpty(item.CustomizationSummary))
            {
                namePanel.Children.Add(new TextBlock 
                { 
                    Text = item.CustomizationSummary, 
                    FontSize = 10, 
                    Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#F59E0B")), 
                    TextTrimming = TextTrimming.CharacterEllipsis, 
                    Margin = new Thickness(0, 2, 0, 0) 
                });
            }
            Grid.SetColumn(namePanel, 0);
            grid.Children.Add(namePanel);

            // Quantité +/-
            var qtyPanel = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            var btnMinus = new Button { Content = "-", Width = 24, Height = 24, Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#334155")), Foreground = Brushes.White, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 0, 4, 0) };
            btnMinus.Click += (s, ev) => 
            {
                // Dropping to zero removes the line instead of keeping a zero-quantity entry.
                item.Quantity--;
                if (item.Quantity <= 0) _kioskCart.Remove(item);
                UpdateCartUI();
            };
            // Shows the quantity as it was when the row was built; UpdateCartUI rebuilds the row
            // after each change.
            var txtQty = new TextBlock { Text = item.Quantity.ToString(), FontWeight = FontWeights.Bold, Foreground = rowText, Width = 22, TextAlignment = TextAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            var btnPlus = new Button { Content = "+", Width = 24, Height = 24, Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#F59E0B")), Foreground = Brushes.White, FontWeight = FontWeights.Bold, Margin = new Thickness(4, 0, 0, 0) };
            btnPlus.Click += (s, ev) => 
            {
                item.Quantity++;
                UpdateCartUI();
            };
            
            qtyPanel.Children.Add(btnMinus);
            qtyPanel.Children.Add(txtQty);
            qtyPanel.Children.Add(btnPlus);
            Grid.SetColumn(qtyPanel, 1);
            grid.Children.Add(qtyPanel);

            // Total ligne
            var totalTxt = new TextBlock
            {
                Text = $"{item.TotalPrice:0.000}",
                FontWeight = FontWeights.Black,
                FontSize = 12,
                Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#F59E0B")),
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(totalTxt, 2);
            grid.Children.Add(totalTxt);

            // Bouton X
            var btnDel = new Button { Content = "✕", Width = 22, Height = 22, Background = Brushes.Transparent, Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#EF4444")), BorderThickness = new Thickness(0), Cursor = Cursors.Hand, FontWeight = FontWeights.Bold };
            btnDel.Click += (s, ev) => 
            {
                // Removes this exact line instance, even if another line looks identical.
                _kioskCart.Remove(item);
                UpdateCartUI();
            };
            Grid.SetColumn(btnDel, 3);
            grid.Children.Add(btnDel);

            bdr.Child = grid;
            return bdr;
        }

        /// <summary>
        /// Empties the cart without asking for confirmation.
        /// </summary>
        private void BtnClearCart_Click(object sender, RoutedEventArgs e)
        {
            _kioskCart.Clear();
            UpdateCartUI();
        }

        /// <summary>
        /// Shows the total to pay and opens the payment modal; the drawer is closed so it does not
        /// stay behind the modal.
        /// </summary>
        private void BtnCheckout_Click(object sender, RoutedEventArgs e)
        {
            if (_kioskCart.Count == 0) return;

            ResetIdleTimer();

            decimal total = _kioskCart.Sum(i => i.TotalPrice);
            TxtModalPayTotal.Text = $"{total:0.000} {_currencySymbol}";
            ModalCartDrawer.Visibility = Visibility.Collapsed;
            ModalKioskPayment.Visibility = Visibility.Visible;
        }

        private void BtnCancelPayment_Click(object sender, RoutedEventArgs e)
        {
            ModalKioskPayment.Visibility = Visibility.Collapsed;
        }

        private void BtnPayCard_Click(object sender, RoutedEventArgs e)
        {
            // Card payment saves the order as paid.
            SaveAndFinalizeOrder("CARTE_TPE", isPaid: true);
        }

        private void BtnPayCash_Click(object sender, RoutedEventArgs e)
        {
            // Cash saves the order unpaid, leaving payment to the cashier.
            SaveAndFinalizeOrder("ESPECES_COMPTOIR", isPaid: false);
        }

        /// <summary>
        /// Writes the order, one row per cart line and an audit event inside one transaction, then
        /// shows the sequence number and a ten-second countdown. Any exception, including from the
        /// commit, shows an error message and leaves the cart untouched so the customer can try
        /// again. The payment and drawer modals are already hidden by then.
        /// </summary>
        private void SaveAndFinalizeOrder(string paymentMethod, bool isPaid)
        {
            try
            {
                ModalKioskPayment.Visibility = Visibility.Collapsed;
                ModalCartDrawer.Visibility = Visibility.Collapsed;

                Guid orderId = Guid.NewGuid();
                DateTime now = DateTime.UtcNow;
                // UTC in "yyyy-MM-dd HH:mm:ss" form; the daily count's LIKE prefix only works
                // because this text begins with the date.
                string nowStr = now.ToString("yyyy-MM-dd HH:mm:ss");
                string sequenceNum;
                string orderNumber;
                decimal total = _kioskCart.Sum(i => i.TotalPrice);
                
                // Le statut dépend du paiement
                string orderStatus = isPaid ? "CONFIRMÉE" : "WAITING_CASHIER";
                // Card orders are stored as confirmed and paid; cash orders as waiting for the
                // cashier and unpaid.
                string paymentStatus = isPaid ? "PAYÉ" : "NON_PAYÉ";
                bool hasKitchenItems = _kioskCart.Any(i => i.RequiresPreparation);

                using (var conn = _dbContext.CreateConnection())
                {
                    // BeginTransaction needs an open connection, so it is opened here when
                    // CreateConnection returned it closed.
                    if (conn.State != System.Data.ConnectionState.Open) conn.Open();
                    // The using declaration disposes the transaction at the end of the block, and
                    // disposing it without Commit rolls back every insert below.
                    using var tx = conn.BeginTransaction();
                    // Recounted inside the transaction rather than trusting the value from load
                    // time, so orders saved since then are counted. With twelve kiosk orders today
                    // this order gets 13, shown as "#13", and the order number ends in "-0013"
                    // after the UTC date.
                    _dailySequence = conn.ExecuteScalar<int>("SELECT COUNT(*) FROM orders WHERE order_source = 'KIOSK' AND created_at LIKE @p;", new { p = now.ToString("yyyy-MM-dd") + "%" }, tx) + 1;
                    sequenceNum = $"#{_dailySequence:00}";
                    orderNumber = $"BORNE-{now:yyyyMMdd}-{_dailySequence:0000}";
                    // Sub-total and total both hold the cart sum, with discount and tax stored as
                    // zero. Paid amount equals the total only for card payments, the payment
                    // reference repeats the order number, and DINE_IN is stored as "SUR_PLACE" and
                    // anything else as "A_EMPORTER".
                    conn.Execute(@"
                        INSERT INTO orders (
                            id, tenant_id, store_id, terminal_id, order_number, order_type,
                            customer_name, customer_phone, sub_total, discount_total, tax_amount, total_amount, paid_amount,
                            status, payment_status, payment_method, payment_reference, notes,
                            user_id, created_at, order_source, terminal_code, kiosk_mode, sequence_number
                        ) VALUES (
                            @id, @tenantId, @storeId, @termId, @orderNumber, @orderType,
                            @custName, '', @subTotal, 0, 0, @subTotal, @paidAmount,
                            @status, @paymentStatus, @paymentMethod, @ref, @notes,
                            '00000000-0000-0000-0000-000000000000', @createdAt, 'KIOSK', @termCode, @kioskMode, @seqNum
                        );
                    ", new {
                        id = orderId.ToString(),
                        tenantId = _tenantId.ToString(),
                        storeId = _storeId.ToString(),
                        termId = _terminalCode,
                        orderNumber,
                        orderType = _orderType == "DINE_IN" ? "SUR_PLACE" : "A_EMPORTER",
                        custName = $"Client Borne {_terminalCode} ({sequenceNum})",
                        subTotal = total,
                        paidAmount = isPaid ? total : 0m,
                        status = orderStatus,
                        paymentStatus = paymentStatus,
                        paymentMethod,
                        @ref = orderNumber,
                        notes = $"Mode: {_orderType} | Borne: {_terminalCode}",
                        createdAt = nowStr,
                        termCode = _terminalCode,
                        kioskMode = _kioskMode,
                        seqNum = _dailySequence
                    }, tx);

                    // Insertion des lignes de commande avec leurs variantes
                    foreach (var kitem in _kioskCart)
                    {
                        // A line needs preparation when the product says so or its station is not
                        // "BAR". A BAR can with RequiresPreparation false gets 0 and status READY;
                        // a line from any other station gets 1 and PENDING even when the flag is
                        // false.
                        int reqPrep = (kitem.RequiresPreparation || kitem.KitchenStationCode != "BAR") ? 1 : 0;
                        // The stored name appends the customization summary in parentheses when
                        // there is one. Unit code, zero discount, tax rate 19 and zero tax amount
                        // are fixed per line, and the quantity is sent as decimal.
                        conn.Execute(@"
                            INSERT INTO order_items (
                                id, order_id, product_id, sku, barcode, product_name, unit_code,
                                quantity, unit_price, discount_amount, tax_rate, tax_amount, total_line,
                                requires_preparation, kitchen_station_code, item_status
                            ) VALUES (
                                @id, @orderId, @prodId, @sku, @barcode, @name, 'u',
                                @qty, @unitPrice, 0, 19, 0, @totalLine,
                                @requiresPrep, @stationCode, @itemStatus
                            );
                        ", new {
                            id = Guid.NewGuid().ToString(),
                            orderId = orderId.ToString(),
                            prodId = kitem.Product.Id.ToString(),
                            sku = kitem.Product.Sku ?? "",
                            barcode = kitem.Product.Barcode ?? "",
                            name = string.IsNullOrEmpty(kitem.CustomizationSummary) ? kitem.Name : $"{kitem.Name} ({kitem.CustomizationSummary})",
                            qty = (decimal)kitem.Quantity,
                            unitPrice = kitem.UnitPrice,
                            totalLine = kitem.TotalPrice,
                            requiresPrep = reqPrep,
                            stationCode = kitem.KitchenStationCode,
                            itemStatus = reqPrep == 1 ? "PENDING" : "READY"
                        }, tx);
                    }

                    // Ajouter l'événement audit
                    try
                    {
                        // A failure here is swallowed so the order and its lines still reach the
                        // commit below. Its timestamp comes from SQLite's datetime('now') rather
                        // than nowStr.
                        conn.Execute(@"
                            INSERT INTO order_events (id, order_id, user_id, user_name, role, device_id, action, old_status, new_status, notes, created_at)
                            VALUES (@eid, @oid, '00000000-0000-0000-0000-000000000000', @custName, 'KIOSK', @termCode, 'CREATION_COMMANDE', NULL, @status, @notes, datetime('now'));", new
                        {
                            eid = Guid.NewGuid().ToString(),
                            oid = orderId.ToString(),
                            custName = $"Client Borne {_terminalCode}",
                            termCode = _terminalCode,
                            status = orderStatus,
                            notes = $"Commande #{orderNumber} creee sur la Borne Kiosk ({_orderType})"
                        }, tx);
                    }
                    catch { }

                    // Only after the commit succeeds does the confirmation screen appear.
                    tx.Commit();
                }

                // Affichage Confirmation Client
                TxtConfirmedOrderNumber.Text = sequenceNum; // ON AFFICHE LA SEQUENCE PERSONNALISÉE !
                // The full order number is shown as the ticket code, while the big number is the
                // short daily sequence.
                TxtConfirmedTicketCode.Text = $"TICKET : {orderNumber}";

                // The instructions differ by payment: paid orders go straight to preparation,
                // unpaid ones send the customer to the cashier with the sequence number.
                if (isPaid)
                {
                    TxtModalOrderSubtitle.Text = "Paiement accepté ! Commande envoyée en Cuisine KDS";
                    TxtKioskInstructions.Text = "🍽️ Préparation en cours en Cuisine KDS : surveillez l'écran d'appel pour récupérer votre plateau !";
                }
                else
                {
                    TxtModalOrderSubtitle.Text = "Commande enregistrée ! Veuillez vous diriger vers la caisse";
                    TxtKioskInstructions.Text = $"👉 Présentez votre ticket {sequenceNum} au caissier pour régler et récupérer votre commande.";
                }

                ModalOrderConfirmed.Visibility = Visibility.Visible;
                // The countdown returns to the welcome screen unless the customer taps the finish
                // button first.
                StartAutoResetTimer();

                // Shows the next expected number in the header; the next checkout recounts inside
                // its transaction anyway.
                _dailySequence++;
                TxtDailySequenceCount.Text = $"#{_dailySequence:00}";
            }
            catch (Exception ex)
            {
                MessageBox.Show("Erreur lors de la validation : " + ex.Message, "Erreur Borne", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Stops any previous countdown before creating a new one, so only one counts at a time.
        /// The text shows 10 down to 1, and on the tenth tick the timer stops and the kiosk resets.
        /// </summary>
        private void StartAutoResetTimer()
        {
            _countdownSeconds = 10;
            TxtCountdown.Text = $"Retour à l'accueil dans {_countdownSeconds}s...";

            _countdownTimer?.Stop();
            _countdownTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            _countdownTimer.Tick += (s, e) => {
                _countdownSeconds--;
                if (_countdownSeconds <= 0)
                {
                    // Stopped before resetting so the lambda does not keep firing on an already
                    // reset screen.
                    _countdownTimer.Stop();
                    ResetKioskForNextCustomer();
                }
                else
                {
                    TxtCountdown.Text = $"Retour à l'accueil dans {_countdownSeconds}s...";
                }
            };
            _countdownTimer.Start();
        }

        private void BtnFinishOrder_Click(object sender, RoutedEventArgs e)
        {
            // Stops the countdown so it does not reset the kiosk a second time later.
            _countdownTimer?.Stop();
            ResetKioskForNextCustomer();
        }

        /// <summary>
        /// Closes every modal, empties the cart and the search box, restores dine-in and shows the
        /// welcome overlay. Called by the idle timer, the countdown, the finish button and the
        /// back-to-welcome button.
        /// </summary>
        private void ResetKioskForNextCustomer()
        {
            ModalOrderConfirmed.Visibility = Visibility.Collapsed;
            ModalKioskPayment.Visibility = Visibility.Collapsed;
            ModalCartDrawer.Visibility = Visibility.Collapsed;
            ModalCustomization.Visibility = Visibility.Collapsed;
            
            _kioskCart.Clear();
            // Refreshes the totals and disables checkout now that the cart is empty.
            UpdateCartUI();
            TxtSearchProduct.Text = "";
            _orderType = "DINE_IN";
            // Reuses the dine-in handler to repaint both button pairs and restart the idle timer;
            // it ignores its sender and event arguments.
            BtnOrderTypeDineIn_Click(this, new RoutedEventArgs());

            PanelWelcomeScreen.Visibility = Visibility.Visible;
        }

        private void LogoSecretTrigger_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Only a double click or more on the logo opens the PIN prompt; single taps are
            // ignored.
            if (e.ClickCount >= 2)
            {
                TxtSecretPinInput.Password = "";
                ModalSecretPin.Visibility = Visibility.Visible;
            }
        }

        private void KioskWindow_KeyDown(object sender, KeyEventArgs e)
        {
            // Checks that both Control and Shift are held; because only those two bits are masked,
            // Ctrl+Shift+Alt+F6 also opens the prompt.
            if (e.Key == Key.F6 && (Keyboard.Modifiers & (ModifierKeys.Control | ModifierKeys.Shift)) == (ModifierKeys.Control | ModifierKeys.Shift))
            {
                // The box is cleared each time so a previous entry is never left in it.
                TxtSecretPinInput.Password = "";
                ModalSecretPin.Visibility = Visibility.Visible;
            }
        }

        private void BtnCancelSecretPin_Click(object sender, RoutedEventArgs e)
        {
            ModalSecretPin.Visibility = Visibility.Collapsed;
        }

        private void BtnConfirmSecretPin_Click(object sender, RoutedEventArgs e)
        {
            // The entry is trimmed before comparing, so surrounding spaces do not matter.
            string pin = TxtSecretPinInput.Password?.Trim() ?? "";
            if (pin == _adminPin || string.IsNullOrEmpty(_adminPin))
            {
                ModalSecretPin.Visibility = Visibility.Collapsed;
                // Closing the window is the only exit the shown code offers from kiosk mode.
                this.Close(); // Retour au poste normal / ouverture caisse
            }
            else
            {
                MessageBox.Show("Code PIN incorrect.", "Sécurité", MessageBoxButton.OK, MessageBoxImage.Warning);
                // A wrong PIN clears the box and leaves the prompt open for another try.
                TxtSecretPinInput.Password = "";
            }
        }
    }
}
