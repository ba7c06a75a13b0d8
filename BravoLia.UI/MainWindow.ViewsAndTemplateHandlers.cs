/*
 * Drives the main window's screens. Navigation handlers collapse every view panel through
 * HideAllViews, show one panel and load its data. The point-of-sale, kiosk, purchases, promotions,
 * loyalty, withholding and settings handlers read the clicked row from the button's DataContext,
 * call the matching service or repository, and reload the affected grid. Shared window fields
 * carry state between calls: _allProducts and _selectedCategoryId feed the catalogue tiles, and
 * _cartItems and _selectedCartItem feed the cart. The _editing… and _selected… fields hold the
 * record a modal form is working on, so each form's save handler depends on its edit handler
 * having set that field first.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Dapper;
using BravoLia.Core.Models;
using BravoLia.Hardware.Tpe;

namespace BravoLia.UI
{
    /// <summary>
    /// Navigation et vues, arbre des permissions, catalogue et panier de la caisse, borne, listes de
    /// documents, achats, promotions, fidélité, retenue à la source, paramètres TPE/sauvegardes/organisation,
    /// et gestionnaires des modèles (DataTemplate).
    /// </summary>
    public partial class MainWindow
    {
        // =======================================================
        // NAVIGATION & VUES
        // =======================================================

        /// <summary>
        /// Hides every view panel; the caller then shows the one it wants. Views looked up by name
        /// are skipped when the XAML does not hold them.
        /// </summary>
        private void HideAllViews()
        {
            // The named view fields may be null when the XAML lacks them, hence the nullable array
            // and the check in the loop. A new view panel must be added here or to the name list
            // below, or it stays visible under the next view.
            FrameworkElement?[] views = new FrameworkElement?[] {
                ViewSettings, ViewDash, ViewPos, ViewOrders, ViewDeliveries, ViewStock, ViewCustomers,
                ViewReports, ViewRestaurant, ViewDocumentation, ViewRetenueSource,
                ViewCommandesServeur, ViewKDS, ViewSales, ViewQuotes, ViewDeliveryNotes,
                ViewInvoices, ViewCreditNotes, ViewStockOut, ViewReturns, ViewPromotions, ViewFidelite, ViewPurchases, ViewZakat, ViewExpenses,
                ViewBankDeposits, ViewClose, ViewFlotte, ViewAccountingDocuments
            };
            foreach (var view in views)
            {
                if (view != null) view.Visibility = Visibility.Collapsed;
            }

            // These five panels are looked up by name at run time rather than through generated
            // fields. FindName returns null for a name the XAML does not hold, and the pattern
            // test then skips it.
            foreach (var name in new[] { "ViewBorneKiosk", "ViewEspaceCredit", "ViewNormalSale", "ViewBackup", "ViewLogin" })
            {
                if (FindName(name) is FrameworkElement extra) extra.Visibility = Visibility.Collapsed;
            }
        }

        private void SetTopNavVisibility(bool visible)
        {
            // Collapsed rather than Hidden, so the bar also gives up its layout space.
            if (BdTopNav != null) BdTopNav.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// A button with a context menu opens it below itself and returns true, so the caller skips
        /// its own view; any other button returns false.
        /// </summary>
        private bool OpenMenuOrDirectAction(Button btn)
        {
            // A null button or a button without a menu returns false, so the caller runs its
            // direct action instead.
            if (btn?.ContextMenu == null) return false;
            // PlacementTarget ties the popup to this button, so Bottom places it just under the
            // button rather than relative to the mouse.
            btn.ContextMenu.PlacementTarget = btn;
            btn.ContextMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
            btn.ContextMenu.IsOpen = true;
            return true;
        }

        private void NavAccueil_Click(object sender, RoutedEventArgs e)
        {
            // Navigation keeps one order: hide all views, show the target, then load its data, so
            // loading always happens with the panel already visible.
            HideAllViews();
            if (ViewDash != null) ViewDash.Visibility = Visibility.Visible;
            LoadDashboard();
        }

        private void NavDocumentation_Click(object sender, RoutedEventArgs e)
        {
            HideAllViews();
            if (ViewDocumentation != null) ViewDocumentation.Visibility = Visibility.Visible;
            // The documentation page is built as an HTML string and loaded with NavigateToString
            // on every visit; a missing browser control is skipped.
            BrowserDocumentation?.NavigateToString(BuildEmbeddedSoftwareDocumentationHtml());
        }

        private void NavEspaceCredit_Click(object sender, RoutedEventArgs e)
        {
            HideAllViews();
            // The credit panel is found by name and may be absent; the refresh runs either way.
            if (FindName("ViewEspaceCredit") is FrameworkElement view) view.Visibility = Visibility.Visible;
            RefreshEspaceCredit();
        }

        private void LoadDashboard()
        {
            // Without a dashboard service the KPI texts keep whatever they last showed.
            if (_dashboardService == null) return;
            try
            {
                // A failure while reading or formatting the KPIs is caught and ignored, so
                // navigating to the dashboard never raises an error and the texts keep their
                // previous values.
                var kpis = _dashboardService.GetKPIs(_storeId, _terminalId);
                // N3 prints three decimals with the current culture's separators; a turnover of
                // 1234.5 shows as 1,234.500 DT under an English culture.
                if (TxtKpiTurnover != null) TxtKpiTurnover.Text = $"{kpis.DailyTurnover:N3} DT";
                if (TxtKpiSalesCount != null) TxtKpiSalesCount.Text = kpis.SalesCount.ToString();
            }
            catch { }
        }

        /// <summary>
        /// Hides the menu entries whose Tag holds a sub-menu code the session may not read.
        /// Entries without a string Tag stay as they are.
        /// </summary>
        private void ApplySubMenuDetailsVisibility(ContextMenu? menu, string menuCode)
        {
            if (menu == null) return;
            // OfType keeps only MenuItem entries, so separators and other item types are never
            // hidden or shown here.
            foreach (var item in menu.Items.OfType<MenuItem>())
            {
                if (item.Tag is string subMenuCode && !string.IsNullOrWhiteSpace(subMenuCode))
                {
                    // Each entry is checked with the parent menu code, its own Tag code and the
                    // READ action; entries whose Tag is empty or not a string keep their current
                    // visibility.
                    item.Visibility = CanUserAccess(menuCode, subMenuCode, "READ") ? Visibility.Visible : Visibility.Collapsed;
                }
            }
        }

        // =======================================================
        // PERMISSIONS TREE
        // =======================================================

        /// <summary>
        /// Only READ actions stay checked; every other action of the branch is unchecked.
        /// </summary>
        private void ApplyReadOnlyPermissions(PermissionTreeNodeViewModel node)
        {
            // Recursion stops at ACTION leaves, and group nodes are only walked: their own
            // IsChecked is never set here. For a module with READ, CREATE and DELETE actions, only
            // READ ends up checked.
            if (node.NodeType == "ACTION")
            {
                node.IsChecked = node.ActionKey == "READ";
                return;
            }
            foreach (var child in node.Children)
            {
                ApplyReadOnlyPermissions(child);
            }
        }

        private void ApplyTreeExpansion(PermissionTreeNodeViewModel node, bool expanded)
        {
            // The node is set before its children, so a call on the root expands or collapses the
            // whole tree down to the leaves.
            node.IsExpanded = expanded;
            foreach (var child in node.Children)
            {
                ApplyTreeExpansion(child, expanded);
            }
        }

        /// <summary>
        /// A second name for ApplyTreeExpansion; both change the whole subtree.
        /// </summary>
        private void SetTreeExpanded(PermissionTreeNodeViewModel node, bool expanded) => ApplyTreeExpansion(node, expanded);

        // =======================================================
        // CAISSE (POS) : CATALOGUE, PANIER, CLIENT
        // =======================================================

        /// <summary>
        /// Reloads the store catalogue into _allProducts and redraws the product tiles.
        /// </summary>
        private void LoadCatalog()
        {
            // Without a stock service neither the catalogue nor the tiles are refreshed.
            if (_stockService == null) return;
            try
            {
                // ToList materialises the catalogue, so the filters below work on memory and do
                // not query again; a failed query keeps the previous _allProducts.
                _allProducts = _stockService.GetCatalog(_storeId).ToList();
            }
            catch { }
            // FilterProducts runs even after a failed load and redraws the tiles from whatever
            // list is held.
            FilterProducts();
        }

        /// <summary>
        /// Rebuilds the category buttons so that only the selected one ("Tous" when none) is
        /// highlighted.
        /// </summary>
        private void LoadCategories()
        {
            // The highlight moves by clearing and rebuilding every button: each click stores the
            // new selection and calls LoadCategories again.
            if (PanelPosCategories == null || _productRepo == null) return;
            PanelPosCategories.Children.Clear();

            var categories = new List<Category>();
            // A failed category query leaves an empty list, so only the Tous button is drawn.
            try { categories = _productRepo.GetCategories(false).ToList(); } catch { }

            // The Tous button gets the selected brush exactly when _selectedCategoryId is null.
            var btnAll = new Button
            {
                Content = "🌟 Tous",
                Padding = new Thickness(12, 6, 12, 6),
                Margin = new Thickness(0, 0, 6, 0),
                Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString(!_selectedCategoryId.HasValue ? "#2563EB" : "#334155")),
                Foreground = Brushes.White,
                FontWeight = FontWeights.Bold,
                Style = (Style)FindResource("TopNavBtn")
            };
            // The selection is stored first, then the buttons are rebuilt to move the highlight,
            // then the tiles are filtered with the new value.
            btnAll.Click += (s, e) =>
            {
                _selectedCategoryId = null;
                LoadCategories();
                FilterProducts();
            };
            PanelPosCategories.Children.Add(btnAll);

            foreach (var cat in categories)
            {
                // Each foreach iteration has its own cat variable in C#, so every button's click
                // handler captures its own category.
                var btn = new Button
                {
                    Content = cat.Name,
                    Padding = new Thickness(12, 6, 12, 6),
                    Margin = new Thickness(0, 0, 6, 0),
                    Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString(_selectedCategoryId == cat.Id ? "#2563EB" : "#334155")),
                    Foreground = Brushes.White,
                    FontWeight = FontWeights.Bold,
                    Tag = cat.Id,
                    Style = (Style)FindResource("TopNavBtn")
                };
                btn.Click += (s, e) =>
                {
                    _selectedCategoryId = cat.Id;
                    LoadCategories();
                    FilterProducts();
                };
                PanelPosCategories.Children.Add(btn);
            }
        }

        /// <summary>
        /// Draws one tile per product of the selected category that matches the search box; a
        /// click on a tile adds the product to the cart.
        /// </summary>
        private void FilterProducts()
        {
            // Nothing is drawn until the catalogue has been loaded at least once, which leaves
            // _allProducts non-null.
            if (PanelPosProductsWrap == null || _allProducts == null) return;
            PanelPosProductsWrap.Children.Clear();

            // The search text is trimmed and lowercased once, and each product field is lowercased
            // too, so matching ignores case.
            var search = TxtSearch?.Text?.Trim().ToLowerInvariant() ?? "";
            var filtered = _allProducts.AsEnumerable();
            if (_selectedCategoryId.HasValue)
            {
                // The category filter is deferred like the search filter; with no selection every
                // product stays in.
                filtered = filtered.Where(p => p.CategoryId == _selectedCategoryId.Value);
            }
            if (!string.IsNullOrEmpty(search))
            {
                // A product matches when the search text appears anywhere in its name, barcode or
                // SKU, and null fields are skipped. Searching 'coca' keeps a product named 'Coca
                // Cola 33cl' as well as one whose SKU contains 'COCA'.
                filtered = filtered.Where(p => (p.Name != null && p.Name.ToLowerInvariant().Contains(search)) ||
                                               (p.Barcode != null && p.Barcode.ToLowerInvariant().Contains(search)) ||
                                               (p.Sku != null && p.Sku.ToLowerInvariant().Contains(search)));
            }

            // Unlike the kiosk list, no IsActive filter is applied, so every catalogue product
            // that passes the filters gets a tile.
            foreach (var p in filtered)
            {
                var card = new Border
                {
                    Width = 140,
                    Height = 110,
                    Margin = new Thickness(6),
                    Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#111C35")),
                    BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#1E293B")),
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(10),
                    Cursor = Cursors.Hand,
                    Padding = new Thickness(8)
                };
                // The lambda captures p from this iteration, so each tile adds its own product.
                card.MouseLeftButtonDown += (s, e) => AddProductToCart(p);

                var stack = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
                stack.Children.Add(new TextBlock
                {
                    Text = p.Name,
                    FontWeight = FontWeights.Bold,
                    FontSize = 12,
                    Foreground = Brushes.White,
                    TextWrapping = TextWrapping.Wrap,
                    TextTrimming = TextTrimming.CharacterEllipsis
                });
                // The price uses the fixed 0.000 pattern, so 2.5 shows as 2.500 DT.
                stack.Children.Add(new TextBlock
                {
                    Text = $"{p.SellingPrice:0.000} DT",
                    FontWeight = FontWeights.ExtraBold,
                    FontSize = 13,
                    Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#38BDF8")),
                    Margin = new Thickness(0, 6, 0, 0)
                });
                card.Child = stack;
                PanelPosProductsWrap.Children.Add(card);
            }
        }

        /// <summary>
        /// Adds one unit of the product to the cart, merging by product id, and selects that line.
        /// </summary>
        private void AddProductToCart(Product product)
        {
            // A null product is ignored, so no empty line is ever added.
            if (product == null) return;

            // Lines are matched by product id rather than by reference, so a product from a fresh
            // catalogue load still merges into its existing line; lines without a Product never
            // match.
            var line = _cartItems.FirstOrDefault(i => i.Product != null && i.Product.Id == product.Id);
            if (line != null)
            {
                // Three clicks on the same product give one line with quantity 3, and the unit
                // price already on that line is kept.
                line.Quantity += 1m;
            }
            else
            {
                // UnitPrice and OriginalUnitPrice both start at the product's selling price, and
                // the tax rate is copied from the product at the moment it is added.
                line = new CartItem
                {
                    Product = product,
                    Quantity = 1m,
                    UnitPrice = product.SellingPrice,
                    OriginalUnitPrice = product.SellingPrice,
                    TaxRate = product.TaxRate
                };
                _cartItems.Add(line);
            }

            // The banner call also stores the line in _selectedCartItem, before the totals are
            // recomputed.
            UpdateSelectedProductBanner(line);
            UpdateTotals();
        }

        /// <summary>
        /// Makes the given line the keypad target and shows it in the banner; null clears both.
        /// </summary>
        private void UpdateSelectedProductBanner(CartItem? item)
        {
            // The selection is stored even when the banner control is missing.
            _selectedCartItem = item;
            if (TxtPosSelectedProduct == null) return;
            // The quantity uses 0.##, so 3 shows as 3 and 2.5 as 2.5, while prices keep three
            // decimals.
            TxtPosSelectedProduct.Text = item == null
                ? "Aucun article sélectionné"
                : $"{item.Product?.Name} — {item.Quantity:0.##} × {item.UnitPrice:0.000} DT = {item.TotalLine:0.000} DT";
        }

        private void SetPosCustomer(Customer customer)
        {
            // A null customer stands for a walk-in sale, and the label then shows the
            // passing-client text.
            _posSelectedCustomer = customer;
            if (TxtCustomerLabel != null)
                TxtCustomerLabel.Text = customer == null ? "👤 Client : Client Passager" : $"👤 Client : {customer.Name}";
        }

        private void ResetPosCustomerDisplay()
        {
            // Gives the same result as SetPosCustomer with null.
            _posSelectedCustomer = null;
            if (TxtCustomerLabel != null) TxtCustomerLabel.Text = "👤 Client : Client Passager";
        }

        private void OpenPriceLookupModal(Product? product)
        {
            // The product is stored in _currentLookupProduct before the modal shows, and a null
            // product is stored as well.
            _currentLookupProduct = product;
            if (ModalPriceLookup != null) ModalPriceLookup.Visibility = Visibility.Visible;
        }

        private void BtnClosePriceLookup_Click(object sender, RoutedEventArgs e)
        {
            // Closing only hides the modal; _currentLookupProduct keeps its last value.
            if (ModalPriceLookup != null) ModalPriceLookup.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Validates the payment modal with the selected method. For cash the amount typed in the
        /// modal is the amount handed over.
        /// </summary>
        private void BtnModalConfirmFinalPayment_Click(object sender, RoutedEventArgs e)
        {
            // A null or empty method falls back to CASH.
            string method = string.IsNullOrEmpty(_selectedPaymentMethod) ? "CASH" : _selectedPaymentMethod;
            // Only cash reads the typed amount. The comma is turned into a dot and the text is
            // parsed with the invariant culture, so '12,5' and '12.5' both give 12.5. Text that
            // does not parse leaves _givenCashAmount at its previous value.
            if (method == "CASH" && TxtModalCashReceivedInput != null &&
                decimal.TryParse(TxtModalCashReceivedInput.Text.Replace(',', '.'), NumberStyles.Any, CultureInfo.InvariantCulture, out decimal received))
            {
                _givenCashAmount = received;
            }

            // The selection modal is closed before ProcessPayment runs.
            if (ModalPosPaymentSelection != null) ModalPosPaymentSelection.Visibility = Visibility.Collapsed;
            ProcessPayment(method);
        }

        /// <summary>
        /// Shows a low-stock notice for a few seconds. The previous timer is stopped before a new
        /// one replaces it.
        /// </summary>
        private void ShowLowStockToast(string productName, string? productCode, decimal currentStock, decimal minStock)
        {
            // Without the toast panel nothing is shown and no timer starts.
            if (PanelLowStockToast == null) return;
            // Quantities print with up to two decimals: a stock of 2 against a minimum of 5 reads
            // '2 en stock (minimum 5)'.
            if (TxtLowStockToast != null)
                TxtLowStockToast.Text = $"⚠️ Stock faible : {productName} ({productCode}) — {currentStock:0.##} en stock (minimum {minStock:0.##})";
            PanelLowStockToast.Visibility = Visibility.Visible;

            // Stopping the old timer keeps an earlier toast from hiding the new one early, so each
            // call gets its own full four seconds.
            _lowStockToastTimer?.Stop();
            _lowStockToastTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(4) };
            // The tick stops the timer before collapsing the panel, so each toast is hidden once.
            _lowStockToastTimer.Tick += (s, e) =>
            {
                _lowStockToastTimer?.Stop();
                PanelLowStockToast.Visibility = Visibility.Collapsed;
            };
            _lowStockToastTimer.Start();
        }

        private void BtnNormalSaleRemoveLine_Click(object sender, RoutedEventArgs e)
        {
            // The line's view model comes from the button's DataContext; a sender that is not a
            // bound button does nothing.
            if (sender is Button btn && btn.DataContext is NormalSaleItemViewModel line)
            {
                _normalSaleItems.Remove(line);
                // Items.Refresh makes the grid re-read its source, so the removed row disappears
                // even if the list raises no change notification; the totals are recomputed after
                // that.
                GridNormalSaleLines?.Items.Refresh();
                UpdateNormalSaleTotals();
            }
        }

        // =======================================================
        // BORNE (KIOSK) DANS LA FENETRE PRINCIPALE
        // =======================================================

        /// <summary>
        /// Draws the kiosk product buttons of one category; null shows every product.
        /// </summary>
        private void RenderKioskProducts(Guid? categoryId)
        {
            // The panel is cleared first, so repeated calls never stack buttons.
            if (PanelKioskProducts == null) return;
            PanelKioskProducts.Children.Clear();

            // An empty or missing catalogue is loaded here, so the kiosk works before the POS
            // screen has loaded it; a failed load leaves the list as it was.
            if ((_allProducts == null || _allProducts.Count == 0) && _stockService != null)
            {
                try { _allProducts = _stockService.GetCatalog(_storeId).ToList(); } catch { }
            }
            if (_allProducts == null) return;

            // Only active products are offered at the kiosk, and a null category keeps all of
            // them.
            var products = _allProducts.Where(p => p.IsActive);
            if (categoryId.HasValue) products = products.Where(p => p.CategoryId == categoryId.Value);

            foreach (var p in products)
            {
                var btn = new Button
                {
                    Content = $"{p.Name}\n{p.SellingPrice:0.000} DT",
                    Width = 150,
                    Height = 90,
                    Margin = new Thickness(6),
                    FontWeight = FontWeights.Bold,
                    Style = (Style)FindResource("TactileBtn")
                };
                // Matching is by ProductId: a second tap on the same product adds 1 to the
                // existing line rather than adding a line.
                btn.Click += (s, e) =>
                {
                    var existing = _kioskCart.FirstOrDefault(k => k.ProductId == p.Id);
                    if (existing != null) existing.Quantity += 1;
                    else _kioskCart.Add(new KioskCartItem { Product = p, BasePrice = p.SellingPrice, Quantity = 1 });
                    // Each tap redraws the kiosk cart and its total.
                    RefreshKioskCart();
                };
                PanelKioskProducts.Children.Add(btn);
            }
        }

        private void RefreshKioskCart()
        {
            if (GridKioskCart != null)
            {
                // Setting ItemsSource to null and back forces the grid to rebind, since assigning
                // the same list again would not refresh it.
                GridKioskCart.ItemsSource = null;
                GridKioskCart.ItemsSource = _kioskCart;
            }
            // The total is the sum of every line's TotalPrice, shown with three decimals.
            if (TxtKioskTotal != null) TxtKioskTotal.Text = $"{_kioskCart.Sum(k => k.TotalPrice):0.000} DT";
        }

        private void BtnKioskCategory_Click(object sender, RoutedEventArgs e)
        {
            // Category buttons are templated items; their DataContext holds the KioskCategoryItem
            // whose Id filters the products.
            if (sender is FrameworkElement fe && fe.DataContext is KioskCategoryItem cat)
            {
                RenderKioskProducts(cat.Id);
            }
        }

        private void BtnKioskRemoveItem_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.DataContext is KioskCartItem item)
            {
                // The whole line is removed, whatever its quantity.
                _kioskCart.Remove(item);
                RefreshKioskCart();
            }
        }

        // =======================================================
        // VENTES : LISTES DES DOCUMENTS COMMERCIAUX
        // =======================================================

        private void LoadSalesList()
        {
            // Every document list follows this pattern. Return when the service or grid is
            // missing; otherwise fetch the store's documents and bind a materialised list. Query
            // errors are not caught here and reach the caller.
            if (_salesRepo == null || GridSales == null) return;
            GridSales.ItemsSource = _salesRepo.GetSales(_storeId).ToList();
        }

        private void LoadQuotesList()
        {
            if (_commercialService == null || GridQuotes == null) return;
            GridQuotes.ItemsSource = _commercialService.GetQuotes(_storeId).ToList();
        }

        private void LoadBLList()
        {
            if (_commercialService == null || GridDeliveryNotes == null) return;
            GridDeliveryNotes.ItemsSource = _commercialService.GetDeliveryNotes(_storeId).ToList();
        }

        private void LoadInvoicesList()
        {
            if (_commercialService == null || GridInvoices == null) return;
            GridInvoices.ItemsSource = _commercialService.GetInvoices(_storeId).ToList();
        }

        private void LoadCreditNotesList()
        {
            if (_commercialService == null || GridCreditNotes == null) return;
            GridCreditNotes.ItemsSource = _commercialService.GetCreditNotes(_storeId).ToList();
        }

        private void LoadStockOutList()
        {
            if (_commercialService == null || GridStockOutNotes == null) return;
            GridStockOutNotes.ItemsSource = _commercialService.GetStockOutNotes(_storeId).ToList();
        }

        private void LoadReturnsList()
        {
            if (_commercialService == null || GridReturns == null) return;
            GridReturns.ItemsSource = _commercialService.GetCustomerReturns(_storeId).ToList();
        }

        /// <summary>
        /// Opens the A4 preview of a commercial document; printing is done from that window, as
        /// after saving a document.
        /// </summary>
        private void ShowDocumentPreview(UnifiedDocument doc)
        {
            // Setting Owner keeps the preview over the main window. ShowDialog blocks until the
            // preview is closed, so the caller resumes only after the user leaves it.
            var previewWin = new DocumentPreviewWindow(doc);
            previewWin.Owner = this;
            previewWin.ShowDialog();
        }

        private void ShowSaleDetail(Guid saleId)
        {
            // The full sale is fetched by id, and its Items and Payments collections fill the
            // modal.
            var sale = _salesRepo.GetSaleDetail(saleId);
            if (sale == null)
            {
                // A sale that is not found stops here with a warning, and the modal stays closed.
                MessageBox.Show("Vente introuvable.", "Détail Vente", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // A sale with no customer name shows as Client Passager.
            if (TxtModalSaleDetailMeta != null)
                TxtModalSaleDetailMeta.Text = $"{sale.DocumentNumber} • {sale.LocalCreatedAt:dd/MM/yyyy HH:mm} • {sale.CustomerName ?? "Client Passager"} • {sale.UserName}";
            // Each item gets its own line: quantity 2, product Eau and a line total of 1.6 give '2
            // x Eau  1.600 DT', with N3 following the current culture.
            if (TxtModalSaleDetailGross != null)
                TxtModalSaleDetailGross.Text = string.Join("\n", sale.Items.Select(i => $"{i.Quantity:0.##} x {i.ProductName}  {i.TotalLine:N3} DT"));
            // Payments are listed one per line as method and amount, so a split payment shows
            // every part.
            if (TxtModalSaleDetailPayments != null)
                TxtModalSaleDetailPayments.Text = string.Join("\n", sale.Payments.Select(p => $"{p.Method} : {p.Amount:N3} DT"));
            if (TxtModalSaleDetailTotal != null)
                TxtModalSaleDetailTotal.Text = $"{sale.TotalAmount:N3} DT";

            // The modal is found by name and shown only if it is present.
            if (FindName("ModalReportSaleDetail") is FrameworkElement modal) modal.Visibility = Visibility.Visible;
        }

        private void BtnViewSaleDetail_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.DataContext is Sale sale)
            {
                ShowSaleDetail(sale.Id);
            }
        }

        private void BtnPrintSaleTicket_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.DataContext is Sale sale)
            {
                // If the detail lookup returns null, the grid row itself is printed with its own
                // paid and change amounts.
                var detail = _salesRepo.GetSaleDetail(sale.Id) ?? sale;
                OpenReceiptModal(detail, detail.PaidAmount, detail.ChangeAmount);
            }
        }

        /// <summary>
        /// Cancels the row's sale through the void-ticket flow, which asks for confirmation.
        /// </summary>
        private void BtnCancelSale_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.DataContext is Sale sale)
            {
                // The sale is passed through _selectedSaleForVoid because the void handler takes
                // only the sender and event args, so the field must be set before that call.
                _selectedSaleForVoid = sale;
                BtnConfirmVoidTicket_Click(sender, e);
                // The list is reloaded once the void handler returns.
                LoadSalesList();
            }
        }

        private void BtnReportSaleDetail_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.DataContext is DetailedSaleReportRow row)
            {
                // Report rows carry the sale id, so they reuse the same detail modal as the sales
                // grid.
                ShowSaleDetail(row.Id);
            }
        }

        private void BtnReportReprintTicket_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.DataContext is DetailedSaleReportRow row)
            {
                // Unlike the sales grid, a report row has no Sale object to fall back on, so a
                // detail that is not found prints nothing.
                var sale = _salesRepo.GetSaleDetail(row.Id);
                if (sale != null) OpenReceiptModal(sale, sale.PaidAmount, sale.ChangeAmount);
            }
        }

        // --- Devis ---
        private void BtnConvertQuoteToBL_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.DataContext is Quote quote)
            {
                try
                {
                    // The acting user is the logged-in user's id, or _cashierId when no user
                    // object is set. The conversion, invoice payment, credit-note and supplier
                    // payment actions here all use this same fallback.
                    var bl = _commercialService.ConvertQuoteToDeliveryNote(quote.Id, _currentUser?.Id ?? _cashierId);
                    MessageBox.Show($"Devis {quote.DocumentNumber} converti en Bon de Livraison N° {bl.DocumentNumber}.", "Conversion Réussie", MessageBoxButton.OK, MessageBoxImage.Information);
                    // The source list, the target list and the catalogue are all reloaded, so each
                    // grid shows the state after conversion.
                    LoadQuotesList();
                    LoadBLList();
                    LoadCatalog();
                }
                catch (Exception ex)
                {
                    // Any service error is shown, and no list is reloaded.
                    MessageBox.Show("Erreur lors de la conversion : " + ex.Message, "Erreur", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        private void BtnConvertQuoteToInvoice_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.DataContext is Quote quote)
            {
                try
                {
                    // Same flow as the delivery-note conversion above, but the result is an
                    // invoice and the invoice list is reloaded.
                    var inv = _commercialService.ConvertQuoteToInvoice(quote.Id, _currentUser?.Id ?? _cashierId);
                    MessageBox.Show($"Devis {quote.DocumentNumber} converti en Facture N° {inv.DocumentNumber}.", "Conversion Réussie", MessageBoxButton.OK, MessageBoxImage.Information);
                    LoadQuotesList();
                    LoadInvoicesList();
                    LoadCatalog();
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Erreur lors de la conversion : " + ex.Message, "Erreur", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        private void BtnViewQuoteDetail_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.DataContext is Quote quote)
            {
                // The full quote is fetched for its lines; if the lookup returns null, the row
                // object is previewed instead. Company document settings are read again on each
                // preview.
                var detail = _commercialService.GetQuoteDetail(quote.Id) ?? quote;
                ShowDocumentPreview(BravoLia.Printing.DocumentConversionService.FromQuote(detail, GetCurrentCompanyDocumentSettings()));
            }
        }

        /// <summary>
        /// Viewing and printing share one handler and open one preview.
        /// </summary>
        private void BtnPrintQuote_Click(object sender, RoutedEventArgs e) => BtnViewQuoteDetail_Click(sender, e);

        // --- Bons de livraison ---
        private void BtnConvertBLToInvoice_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.DataContext is BravoLia.Core.Models.DeliveryNote bl)
            {
                try
                {
                    // The delivery note is invoiced by id. Unlike the quote conversions, the
                    // catalogue is not reloaded here.
                    var inv = _commercialService.ConvertDeliveryNoteToInvoice(bl.Id, _currentUser?.Id ?? _cashierId);
                    MessageBox.Show($"Bon de Livraison {bl.DocumentNumber} facturé : Facture N° {inv.DocumentNumber}.", "Conversion Réussie", MessageBoxButton.OK, MessageBoxImage.Information);
                    LoadBLList();
                    LoadInvoicesList();
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Erreur lors de la conversion : " + ex.Message, "Erreur", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        private void BtnViewBLDetail_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.DataContext is BravoLia.Core.Models.DeliveryNote bl)
            {
                // Same fallback as quotes: the row object is previewed when the detail lookup
                // returns null.
                var detail = _commercialService.GetDeliveryNoteDetail(bl.Id) ?? bl;
                ShowDocumentPreview(BravoLia.Printing.DocumentConversionService.FromDeliveryNote(detail, GetCurrentCompanyDocumentSettings()));
            }
        }

        private void BtnPrintBL_Click(object sender, RoutedEventArgs e) => BtnViewBLDetail_Click(sender, e);

        // --- Factures ---
        private void BtnViewInvoiceDetail_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.DataContext is Invoice inv)
            {
                // Invoices are fetched in full and previewed the same way as quotes and delivery
                // notes.
                var detail = _commercialService.GetInvoiceDetail(inv.Id) ?? inv;
                ShowDocumentPreview(BravoLia.Printing.DocumentConversionService.FromInvoice(detail, GetCurrentCompanyDocumentSettings()));
            }
        }

        private void BtnPrintInvoice_Click(object sender, RoutedEventArgs e) => BtnViewInvoiceDetail_Click(sender, e);

        /// <summary>
        /// Records one cash payment for the whole remaining amount, as the purchase invoice row
        /// does.
        /// </summary>
        private void BtnPayInvoice_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.DataContext is Invoice inv)
            {
                // Remaining is total minus paid: a 150.000 DT invoice with 100.000 already paid
                // leaves 50.000, recorded as a single cash payment.
                decimal remaining = inv.TotalAmount - inv.PaidAmount;
                // A zero or negative remainder counts as fully paid, and no payment is created.
                if (remaining <= 0)
                {
                    MessageBox.Show("Cette facture est déjà intégralement payée.", "Facture Payée", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                // The invoice is stored in _selectedInvoiceForPayment before the payment record is
                // built.
                _selectedInvoiceForPayment = inv;
                // Each click builds a new payment id, and the payment date is taken in UTC.
                var payment = new InvoicePayment
                {
                    Id = Guid.NewGuid(),
                    InvoiceId = inv.Id,
                    Method = "CASH",
                    Amount = remaining,
                    Reference = "Règlement Facture " + inv.DocumentNumber,
                    PaymentDate = DateTime.UtcNow,
                    UserId = _currentUser?.Id ?? _cashierId
                };
                try
                {
                    _commercialService.RecordInvoicePayment(inv.Id, payment);
                    MessageBox.Show($"Règlement de {remaining:N3} DT enregistré pour la facture '{inv.DocumentNumber}'.", "Paiement Enregistré", MessageBoxButton.OK, MessageBoxImage.Information);
                    // Only a successful save reloads the list, so the rows show the stored paid
                    // amounts.
                    LoadInvoicesList();
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Erreur lors du règlement : " + ex.Message, "Erreur", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        private void BtnCreateCreditNote_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.DataContext is Invoice inv)
            {
                // Nothing happens unless the user answers Yes.
                if (MessageBox.Show($"Créer une facture d'avoir (avec réintégration du stock) pour la facture {inv.DocumentNumber} ?", "Facture d'Avoir", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                    return;
                try
                {
                    // The reason text names the source invoice. The prompt announces stock
                    // reinstatement, and the call passes true as its third argument.
                    var cn = _commercialService.CreateCreditNoteFromInvoice(inv.Id, "Avoir sur facture " + inv.DocumentNumber, true, _currentUser?.Id ?? _cashierId);
                    MessageBox.Show($"Facture d'Avoir N° {cn.DocumentNumber} créée avec succès.", "Avoir Créé", MessageBoxButton.OK, MessageBoxImage.Information);
                    // Invoices, credit notes and the catalogue are reloaded together once the
                    // credit note exists.
                    LoadInvoicesList();
                    LoadCreditNotesList();
                    LoadCatalog();
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Erreur lors de la création de l'avoir : " + ex.Message, "Erreur", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        // --- Avoirs, bons de sortie, retours ---
        private void BtnViewCreditNoteDetail_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.DataContext is CreditNote cn)
            {
                // Credit notes, stock-out notes and returns are previewed straight from the row
                // object, with no detail fetch.
                ShowDocumentPreview(BravoLia.Printing.DocumentConversionService.FromCreditNote(cn, GetCurrentCompanyDocumentSettings()));
            }
        }

        private void BtnPrintCreditNote_Click(object sender, RoutedEventArgs e) => BtnViewCreditNoteDetail_Click(sender, e);

        private void BtnPrintStockOut_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.DataContext is StockOutNote bs)
            {
                ShowDocumentPreview(BravoLia.Printing.DocumentConversionService.FromStockOutNote(bs, GetCurrentCompanyDocumentSettings()));
            }
        }

        private void BtnPrintReturn_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.DataContext is ReturnRecord ret)
            {
                ShowDocumentPreview(BravoLia.Printing.DocumentConversionService.FromCustomerReturn(ret, GetCurrentCompanyDocumentSettings()));
            }
        }

        // =======================================================
        // ACHATS & FOURNISSEURS
        // =======================================================

        /// <summary>
        /// Shows one purchases panel and reloads its list; an unknown tag leaves the area empty.
        /// </summary>
        private void ShowAchatsTab(string tab)
        {
            // All five panels are collapsed first, so at most one is visible; an unknown tag
            // leaves them all collapsed and loads nothing.
            if (PanelAchatsOrders != null) PanelAchatsOrders.Visibility = Visibility.Collapsed;
            if (PanelAchatsReceipts != null) PanelAchatsReceipts.Visibility = Visibility.Collapsed;
            if (PanelAchatsInvoices != null) PanelAchatsInvoices.Visibility = Visibility.Collapsed;
            if (PanelAchatsReturns != null) PanelAchatsReturns.Visibility = Visibility.Collapsed;
            if (PanelAchatsNew != null) PanelAchatsNew.Visibility = Visibility.Collapsed;
            switch (tab)
            {
                case "ORDERS":
                    if (PanelAchatsOrders != null) PanelAchatsOrders.Visibility = Visibility.Visible;
                    LoadPurchaseOrders();
                    break;
                case "RECEIPTS":
                    if (PanelAchatsReceipts != null) PanelAchatsReceipts.Visibility = Visibility.Visible;
                    LoadPurchaseReceipts();
                    break;
                case "INVOICES":
                    if (PanelAchatsInvoices != null) PanelAchatsInvoices.Visibility = Visibility.Visible;
                    LoadPurchaseInvoices();
                    break;
                case "RETURNS":
                    if (PanelAchatsReturns != null) PanelAchatsReturns.Visibility = Visibility.Visible;
                    LoadSupplierReturns();
                    break;
                // The NEW tab loads nothing; the form keeps its content until
                // InitNewPurchaseDocument resets it.
                case "NEW":
                    if (PanelAchatsNew != null) PanelAchatsNew.Visibility = Visibility.Visible;
                    break;
            }
        }

        /// <summary>
        /// Resets the purchase form for a document type (FA, BC, BR, RF): type selected, supplier
        /// and product lists refilled, no lines, a new number.
        /// </summary>
        private void InitNewPurchaseDocument(string docType)
        {
            try
            {
                if (CmbPurchaseDocType != null)
                {
                    // The type combo is matched on each item's string Tag; an unknown type leaves
                    // the current selection.
                    var typeItem = CmbPurchaseDocType.Items.OfType<ComboBoxItem>().FirstOrDefault(i => i.Tag as string == docType);
                    if (typeItem != null) CmbPurchaseDocType.SelectedItem = typeItem;
                }

                if (CmbPurchaseSupplier != null && _supplierService != null)
                {
                    // Suppliers are reloaded on every reset, and the first one is preselected; an
                    // empty list leaves no selection.
                    var suppliers = _supplierService.GetSuppliers(null, false).ToList();
                    CmbPurchaseSupplier.ItemsSource = suppliers;
                    if (suppliers.Any()) CmbPurchaseSupplier.SelectedIndex = 0;
                }

                if (CmbPurchaseProduct != null && _productRepo != null)
                {
                    // Each product is wrapped for display, for example 'Eau [Réf: E33] (Stock:
                    // 12.5)', with the stock shown to at most two decimals.
                    var products = _productRepo.GetProductsWithStock(_storeId, null, null, false).Select(p => new ProductLookupItem
                    {
                        Id = p.Id,
                        Product = p,
                        DisplayName = $"{p.Name} [Réf: {p.Sku}] (Stock: {p.CurrentStock:0.##})"
                    }).ToList();
                    CmbPurchaseProduct.ItemsSource = products;
                    if (products.Any()) CmbPurchaseProduct.SelectedIndex = 0;
                }

                // The number joins the type, today's date and a random value from 1000 to 9998,
                // since Next excludes its upper bound, giving for example FA-yyyyMMdd-4821.
                if (TxtPurchaseDocNumber != null) TxtPurchaseDocNumber.Text = $"{docType}-{DateTime.Now:yyyyMMdd}-{new Random().Next(1000, 9999)}";
                // The due date defaults to 30 days from today, written as dd/MM/yyyy.
                if (TxtPurchaseDueDate != null) TxtPurchaseDueDate.Text = DateTime.Today.AddDays(30).ToString("dd/MM/yyyy");
                if (TxtPurchasePaidAmount != null) TxtPurchasePaidAmount.Text = "0.000";
                if (TxtPurchaseAddQty != null) TxtPurchaseAddQty.Text = "1";

                // Lines are cleared in place. The grid is then rebound through null so it re-reads
                // the emptied list, and the totals are recalculated.
                _currentPurchaseLines.Clear();
                if (GridPurchaseLines != null)
                {
                    GridPurchaseLines.ItemsSource = null;
                    GridPurchaseLines.ItemsSource = _currentPurchaseLines;
                }
                RecalculatePurchaseTotals();
            }
            catch (Exception ex)
            {
                // Any failure stops the reset at that step, leaving the later fields untouched,
                // and is reported.
                MessageBox.Show("Erreur lors de l'initialisation du document d'achat : " + ex.Message, "Erreur", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void LoadSupplierPayments()
        {
            if (_purchaseService == null || GridSupplierPayments == null) return;
            GridSupplierPayments.ItemsSource = _purchaseService.GetSupplierPayments(_storeId).ToList();
        }

        private void BtnEditSupplier_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.DataContext is Supplier s)
            {
                // _editingSupplier marks an edit, so the save handler updates this object rather
                // than creating a new one.
                _editingSupplier = s;
                TxtSupplierFormName.Text = s.Name;
                TxtSupplierFormPhone.Text = s.Phone;
                TxtSupplierFormTaxNumber.Text = s.TaxNumber ?? "";
                if (ModalSupplierForm != null) ModalSupplierForm.Visibility = Visibility.Visible;
            }
        }

        private void BtnNewSupplier_Click(object sender, RoutedEventArgs e)
        {
            // Clearing _editingSupplier makes the next save create a new supplier.
            _editingSupplier = null;
            TxtSupplierFormName.Text = "";
            TxtSupplierFormPhone.Text = "";
            TxtSupplierFormTaxNumber.Text = "";
            ModalSupplierForm.Visibility = Visibility.Visible;
        }

        private void BtnCloseSupplierModal_Click(object sender, RoutedEventArgs e)
        {
            ModalSupplierForm.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Saves the supplier being edited, or a new one whose code the repository numbers
        /// (FRN-0001...), then refreshes both supplier lists.
        /// </summary>
        private void BtnSaveSupplierModal_Click(object sender, RoutedEventArgs e)
        {
            // The name is required. Phone and tax number may be empty and are stored trimmed.
            string name = TxtSupplierFormName.Text.Trim();
            if (string.IsNullOrEmpty(name))
            {
                MessageBox.Show("Veuillez saisir le nom du fournisseur.", "Validation", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // A new supplier gets its id and the tenant here, while an edited one keeps both.
            var supplier = _editingSupplier ?? new Supplier { Id = Guid.NewGuid(), TenantId = _tenantId };
            supplier.Name = name;
            supplier.Phone = TxtSupplierFormPhone.Text.Trim();
            supplier.TaxNumber = TxtSupplierFormTaxNumber.Text.Trim();
            // After saving, both supplier lists are refreshed through LoadSuppliersList and
            // LoadStockSuppliers.
            _supplierService.SaveSupplier(supplier);
            ModalSupplierForm.Visibility = Visibility.Collapsed;
            LoadSuppliersList();
            LoadStockSuppliers();
        }

        /// <summary>
        /// The supplier is deactivated, not erased: its purchase documents keep pointing to it, and
        /// the active lists no longer show it.
        /// </summary>
        private void BtnDeleteSupplier_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.DataContext is Supplier s)
            {
                if (MessageBox.Show($"Êtes-vous sûr de vouloir supprimer le fournisseur '{s.Name}' ?", "Confirmation Suppression", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                    return;
                // Only IsActive changes, and the same SaveSupplier call writes it.
                s.IsActive = false;
                _supplierService.SaveSupplier(s);
                LoadSuppliersList();
                LoadStockSuppliers();
            }
        }

        /// <summary>
        /// Pays the supplier's whole balance in cash in one click, like the purchase invoice row.
        /// </summary>
        private void BtnSupplierQuickPay_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.DataContext is Supplier s)
            {
                // A zero or negative balance stops here; otherwise the full balance is paid after
                // confirmation.
                if (s.BalanceDue <= 0)
                {
                    MessageBox.Show("Aucun solde dû pour ce fournisseur.", "Fournisseur Soldé", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }
                if (MessageBox.Show($"Régler le solde de {s.BalanceDue:N3} DT au fournisseur '{s.Name}' en espèces ?", "Règlement Fournisseur", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                    return;

                // The payment takes BalanceDue as the row holds it, for example 320.500 DT, with
                // method ESPÈCES. Tenant, store, supplier and user identify it, and both dates are
                // in UTC.
                var payment = new SupplierPayment
                {
                    Id = Guid.NewGuid(),
                    TenantId = _tenantId,
                    StoreId = _storeId,
                    SupplierId = s.Id,
                    Method = "ESPÈCES",
                    Amount = s.BalanceDue,
                    Reference = "Règlement solde " + s.Name,
                    PaymentDate = DateTime.UtcNow,
                    UserId = _currentUser?.Id ?? _cashierId,
                    CreatedAt = DateTime.UtcNow
                };
                _purchaseService.SaveSupplierPayment(payment);
                MessageBox.Show($"Règlement de {payment.Amount:N3} DT enregistré pour '{s.Name}'.", "Paiement Enregistré", MessageBoxButton.OK, MessageBoxImage.Information);
                // The supplier list and the payments list are reloaded after the save.
                LoadSuppliersList();
                LoadSupplierPayments();
            }
        }

        // =======================================================
        // PROMOTIONS
        // =======================================================

        /// <summary>
        /// Summarises the promotion being typed in the form. The signature accepts any event, so
        /// the form's TextChanged, SelectionChanged and Checked events can all use it.
        /// </summary>
        private void UpdatePromoPreview(object? sender, EventArgs? e)
        {
            // Without the preview box there is nothing to update.
            if (TxtPromoPreview == null) return;
            // The type defaults to PERCENT when nothing is selected or the item has no Tag.
            var typeCode = (CmbPromoType?.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "PERCENT";
            var preview = new Promotion { PromoType = typeCode, Name = TxtPromoName?.Text ?? "" };
            // An unreadable value counts as 0, because TryParse sets its out variable to 0 on
            // failure; '12,5' becomes 12.5.
            decimal.TryParse(TxtPromoValue?.Text?.Replace(',', '.'), NumberStyles.Any, CultureInfo.InvariantCulture, out decimal value);
            // Percent values show up to two decimals with %, and every other type shows three
            // decimals in DT: 12.5 gives '12.5 %' and 5 gives '5.000 DT'.
            string valueText = typeCode == "PERCENT" ? $"{value:0.##} %" : $"{value:N3} DT";
            // A temporary Promotion provides TypeDisplayName for the chosen code. An empty name
            // shows as Nouvelle offre, and an unset date prints as nothing.
            TxtPromoPreview.Text = $"{(string.IsNullOrWhiteSpace(preview.Name) ? "Nouvelle offre" : preview.Name)} : {preview.TypeDisplayName} ({valueText}), du {(DpPromoStartDate?.SelectedDate):dd/MM/yyyy} au {(DpPromoEndDate?.SelectedDate):dd/MM/yyyy}";
        }

        private static void SelectComboItemByTag(ComboBox? combo, string? tag)
        {
            if (combo == null) return;
            // Tags are compared as strings, so a numeric priority is matched through its ToString
            // form; no match leaves the selection unchanged.
            var item = combo.Items.OfType<ComboBoxItem>().FirstOrDefault(i => i.Tag?.ToString() == tag);
            if (item != null) combo.SelectedItem = item;
        }

        private void BtnEditPromotion_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.DataContext is Promotion promo)
            {
                // The promotion is reloaded by id so the form shows the stored version, or the row
                // object when the lookup returns null. The field makes the save handler update
                // this promotion rather than create one.
                _selectedEditingPromotion = _promotionService.GetById(promo.Id) ?? promo;
                var p = _selectedEditingPromotion;
                // The product and category lists are filled before the selections below pick items
                // from _allAvailablePromoProducts and CmbPromoCategory.
                PopulatePromoProductsAndCategories();

                TxtModalPromoTitle.Text = "Modifier la Règle : " + p.Name;
                TxtPromoName.Text = p.Name;
                TxtPromoCode.Text = p.Code;
                TxtPromoDescription.Text = p.Description ?? "";
                SelectComboItemByTag(CmbPromoType, p.PromoType);
                SelectComboItemByTag(CmbPromoPriority, p.Priority.ToString());
                // The dates are stored in UTC and picked as local days.
                DpPromoStartDate.SelectedDate = p.StartDate.ToLocalTime();
                // Missing times default to the whole day, 00:00 to 23:59.
                TxtPromoStartTime.Text = p.StartTime ?? "00:00";
                DpPromoEndDate.SelectedDate = p.EndDate.ToLocalTime();
                TxtPromoEndTime.Text = p.EndTime ?? "23:59";

                // An empty day list means every day, as in the promotion engine.
                var days = new List<string>();
                // Day JSON that cannot be read is ignored, which leaves the list empty and
                // therefore checks every day.
                try { if (!string.IsNullOrWhiteSpace(p.AllowedDaysJson)) days = System.Text.Json.JsonSerializer.Deserialize<List<string>>(p.AllowedDaysJson) ?? new List<string>(); } catch { }
                // A day matches by its French or English name, ignoring case, so lists stored in
                // either language load; the save handler writes French names.
                bool Allowed(string fr, string en) => days.Count == 0 || days.Any(d => d.Equals(fr, StringComparison.OrdinalIgnoreCase) || d.Equals(en, StringComparison.OrdinalIgnoreCase));
                ChkDayMon.IsChecked = Allowed("Lundi", "Monday");
                ChkDayTue.IsChecked = Allowed("Mardi", "Tuesday");
                ChkDayWed.IsChecked = Allowed("Mercredi", "Wednesday");
                ChkDayThu.IsChecked = Allowed("Jeudi", "Thursday");
                ChkDayFri.IsChecked = Allowed("Vendredi", "Friday");
                ChkDaySat.IsChecked = Allowed("Samedi", "Saturday");
                ChkDaySun.IsChecked = Allowed("Dimanche", "Sunday");

                SelectComboItemByTag(CmbPromoTargetType, p.TargetType);
                // The stored products and category are selected again, so a save keeps them.
                List<string> Ids(string? json) { try { return System.Text.Json.JsonSerializer.Deserialize<List<string>>(json ?? "") ?? new List<string>(); } catch { return new List<string>(); } }
                var productIds = Ids(p.ApplicableProductsJson);
                // Products are selected by comparing their id strings with the stored list.
                foreach (var prod in _allAvailablePromoProducts.Where(x => productIds.Contains(x.Id.ToString()))) LstPromoProducts.SelectedItems.Add(prod);
                // Only the first stored category is used; an unreadable or empty list leaves the
                // category combo as it is.
                if (Guid.TryParse(Ids(p.ApplicableCategoriesJson).FirstOrDefault(), out var categoryId)) CmbPromoCategory.SelectedValue = categoryId;
                SelectComboItemByTag(CmbPromoCustomerGroup, p.TargetCustomerGroup);
                // The value shows at least one decimal: 10 gives '10.0' and 12.345 gives '12.345'.
                // All numbers are written with the invariant culture, so the save handler's
                // parsing reads them back.
                TxtPromoValue.Text = p.Value.ToString("0.0##", CultureInfo.InvariantCulture);
                TxtPromoMinSpend.Text = p.MinSpend.ToString("0.000", CultureInfo.InvariantCulture);
                TxtPromoMaxDiscount.Text = p.MaxDiscountAmount.ToString("0.000", CultureInfo.InvariantCulture);
                TxtPromoMinQuantity.Text = p.MinQuantity.ToString("0.##", CultureInfo.InvariantCulture);
                TxtPromoGetQuantityY.Text = p.GetQuantityY.ToString("0.##", CultureInfo.InvariantCulture);

                ChkPromoIsAutomatic.IsChecked = p.IsAutomatic;
                ChkPromoRequiresCode.IsChecked = p.RequiresCode;
                ChkPromoIsStackable.IsChecked = p.IsStackable;
                ChkPromoIsActive.IsChecked = p.IsActive;
                TxtPromoUsageLimit.Text = p.UsageLimit.ToString();
                TxtPromoUsageLimitCustomer.Text = p.UsageLimitPerCustomer.ToString();

                // The preview is rebuilt once the form is filled, with no sender or event.
                UpdatePromoPreview(null, null);
                ModalPromotionForm.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Reads the promotion form into the promotion being edited, or a new one, and saves it.
        /// The days are picked as local dates and stored in UTC, the end date up to the last
        /// second of its day, since the engine compares them with the cart's UTC time.
        /// </summary>
        private void BtnSavePromotion_Click(object sender, RoutedEventArgs e)
        {
            // The name is the only required field; every other field falls back to a default or to
            // 0.
            string name = TxtPromoName.Text.Trim();
            if (string.IsNullOrEmpty(name))
            {
                MessageBox.Show("Veuillez saisir le nom de l'offre.", "Validation", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // An unreadable number counts as 0, like an empty one.
            decimal Dec(TextBox box) => decimal.TryParse(box.Text.Replace(',', '.'), NumberStyles.Any, CultureInfo.InvariantCulture, out var d) ? d : 0m;
            string TagOf(ComboBox combo, string fallback) => (combo.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? fallback;
            // The priority comes from the combo's Tag, defaulting to '1' when nothing is selected,
            // and a Tag that is not a number gives 0. Empty or unreadable usage limits are also
            // stored as 0.
            int.TryParse(TagOf(CmbPromoPriority, "1"), out int priority);
            int.TryParse(TxtPromoUsageLimit.Text, out int usageLimit);
            int.TryParse(TxtPromoUsageLimitCustomer.Text, out int usageLimitPerCustomer);
            // Only checked days are kept, under their French names. With none checked the list is
            // empty, which the edit form reads back as every day.
            var days = new[] { (ChkDayMon, "Lundi"), (ChkDayTue, "Mardi"), (ChkDayWed, "Mercredi"), (ChkDayThu, "Jeudi"), (ChkDayFri, "Vendredi"), (ChkDaySat, "Samedi"), (ChkDaySun, "Dimanche") }
                .Where(d => d.Item1.IsChecked == true).Select(d => d.Item2).ToList();

            // An edit updates the loaded promotion in place, while a new one gets a fresh id and
            // the tenant.
            var p = _selectedEditingPromotion ?? new Promotion { Id = Guid.NewGuid(), TenantId = _tenantId };
            p.Name = name;
            p.Code = TxtPromoCode.Text.Trim();
            p.Description = TxtPromoDescription.Text.Trim();
            p.PromoType = TagOf(CmbPromoType, "PERCENT");
            p.Priority = priority;
            // The start is midnight of the picked local day, or of today when no date is picked.
            p.StartDate = (DpPromoStartDate.SelectedDate ?? DateTime.Today).Date.ToUniversalTime();
            // The end becomes 23:59:59 local on the picked day before conversion to UTC, so
            // picking the same day for both dates covers that whole day.
            p.EndDate = (DpPromoEndDate.SelectedDate ?? DateTime.Today).Date.AddDays(1).AddSeconds(-1).ToUniversalTime();
            p.StartTime = TxtPromoStartTime.Text.Trim();
            p.EndTime = TxtPromoEndTime.Text.Trim();
            p.AllowedDaysJson = System.Text.Json.JsonSerializer.Serialize(days);
            p.TargetType = TagOf(CmbPromoTargetType, "ALL");
            // Selected products are stored as a JSON list of id strings, empty when none is
            // selected.
            p.ApplicableProductsJson = System.Text.Json.JsonSerializer.Serialize(LstPromoProducts.SelectedItems.OfType<Product>().Select(x => x.Id.ToString()).ToList());
            // Only one category is stored, as a one-item JSON list; with no category the field
            // becomes null.
            p.ApplicableCategoriesJson = CmbPromoCategory.SelectedValue is Guid categoryId ? System.Text.Json.JsonSerializer.Serialize(new[] { categoryId.ToString() }) : null;
            p.TargetCustomerGroup = TagOf(CmbPromoCustomerGroup, "ALL");
            p.Value = Dec(TxtPromoValue);
            p.MinSpend = Dec(TxtPromoMinSpend);
            p.MaxDiscountAmount = Dec(TxtPromoMaxDiscount);
            p.MinQuantity = Dec(TxtPromoMinQuantity);
            p.GetQuantityY = Dec(TxtPromoGetQuantityY);
            // Unchecked and indeterminate check boxes both count as false.
            p.IsAutomatic = ChkPromoIsAutomatic.IsChecked == true;
            p.RequiresCode = ChkPromoRequiresCode.IsChecked == true;
            p.IsStackable = ChkPromoIsStackable.IsChecked == true;
            p.IsActive = ChkPromoIsActive.IsChecked == true;
            p.UsageLimit = usageLimit;
            p.UsageLimitPerCustomer = usageLimitPerCustomer;

            // The save passes the user id, the user's display name and the terminal id as a
            // string, as the delete, duplicate and toggle calls also do.
            _promotionService.SavePromotion(p, _currentUser?.Id, GetCurrentUserName(), _terminalId.ToString());
            ModalPromotionForm.Visibility = Visibility.Collapsed;
            // The list is reloaded after the modal is hidden, so the edited row shows its saved
            // values.
            LoadPromotionsList();
        }

        private void BtnClosePromotionModal_Click(object sender, RoutedEventArgs e)
        {
            ModalPromotionForm.Visibility = Visibility.Collapsed;
        }

        private void BtnDeletePromotion_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.DataContext is Promotion promo)
            {
                // Nothing is deleted unless the user answers Yes.
                if (MessageBox.Show($"Êtes-vous sûr de vouloir supprimer l'offre '{promo.Name}' ?", "Confirmation Suppression", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                    return;
                _promotionService.DeletePromotion(promo.Id, _currentUser?.Id, GetCurrentUserName(), _terminalId.ToString());
                LoadPromotionsList();
            }
        }

        private void BtnDuplicatePromotion_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.DataContext is Promotion promo)
            {
                try
                {
                    // The copy takes the source name with ' (Copie)' appended, and the third
                    // argument is passed as null.
                    var copy = _promotionService.DuplicatePromotion(promo.Id, promo.Name + " (Copie)", null, _currentUser?.Id, GetCurrentUserName(), _terminalId.ToString());
                    MessageBox.Show($"Offre dupliquée : '{copy.Name}'.", "Promotions", MessageBoxButton.OK, MessageBoxImage.Information);
                    LoadPromotionsList();
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Erreur lors de la duplication : " + ex.Message, "Erreur", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        private void BtnTogglePromotionStatus_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.DataContext is Promotion promo)
            {
                // The new state is the opposite of the row's IsActive, so the toggle works from
                // what the grid shows.
                _promotionService.ToggleActive(promo.Id, !promo.IsActive, _currentUser?.Id, GetCurrentUserName(), _terminalId.ToString());
                LoadPromotionsList();
            }
        }

        private void BtnViewPromotionDetail_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.DataContext is Promotion promo)
            {
                // A read-only summary built from the row itself, without reloading the promotion;
                // the value shows up to three decimals.
                MessageBox.Show(
                    $"Offre : {promo.Name} ({promo.Code})\n" +
                    $"Type : {promo.TypeDisplayName} — Valeur : {promo.Value:0.###}\n" +
                    $"Période : du {promo.StartDate:dd/MM/yyyy} au {promo.EndDate:dd/MM/yyyy}\n" +
                    $"Statut : {promo.Status}\n" +
                    $"Utilisations : {promo.TimesUsed} — Remises accordées : {promo.TotalDiscountGiven:N3} DT\n" +
                    $"{promo.Description}",
                    "Détail de l'Offre", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        // =======================================================
        // FIDELITE
        // =======================================================

        /// <summary>
        /// A stored reward is deleted through the loyalty service; the row also leaves the grid.
        /// </summary>
        private void BtnDeleteReward_Click(object sender, RoutedEventArgs e)
        {
            // Any bound row is accepted. Only LoyaltyReward rows go through the service; any other
            // row is just taken off the grid.
            if (sender is Button btn && btn.DataContext != null)
            {
                if (MessageBox.Show("Êtes-vous sûr de vouloir supprimer cette récompense ?", "Confirmation", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                    return;
                if (btn.DataContext is LoyaltyReward reward) _loyaltyService.DeleteReward(reward.Id);
                // Removal works only when ItemsSource is an IList, and Items.Refresh then redraws
                // the grid.
                if (GridLoyaltyRewards?.ItemsSource is IList rows)
                {
                    rows.Remove(btn.DataContext);
                    GridLoyaltyRewards.Items.Refresh();
                }
            }
        }

        private void BtnDeleteRule_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.DataContext != null)
            {
                if (MessageBox.Show("Êtes-vous sûr de vouloir supprimer cette règle ?", "Confirmation", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                    return;
                // Rules follow the same pattern: LoyaltyRule rows are deleted through the service,
                // then removed from the grid's list.
                if (btn.DataContext is LoyaltyRule rule) _loyaltyService.DeleteRule(rule.Id);
                if (GridLoyaltyRules?.ItemsSource is IList rows)
                {
                    rows.Remove(btn.DataContext);
                    GridLoyaltyRules.Items.Refresh();
                }
            }
        }

        // =======================================================
        // RETENUE A LA SOURCE
        // =======================================================

        /// <summary>
        /// Records a certificate from the form (same amounts as CalculateWithholdingAmounts),
        /// stores it in withholding_certificates, puts it first in the registry and prints it.
        /// </summary>
        private void BtnRsSaveAndPrint_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The amounts are recalculated first, so the computed text boxes read below are
                // current.
                CalculateWithholdingAmounts();
                // Parse strips the DT suffix and spaces and turns the comma into a dot: '1 234,500
                // DT' becomes '1234.500', that is 1234.5. Text that cannot be read gives 0.
                decimal Parse(string? text)
                {
                    decimal.TryParse((text ?? "").Replace("DT", "").Replace(" ", "").Replace(",", "."), NumberStyles.Any, CultureInfo.InvariantCulture, out decimal v);
                    return v;
                }

                decimal gross = Parse(TxtRsGrossAmount?.Text);
                // A zero, negative or unreadable gross amount stops the save before anything is
                // stored.
                if (gross <= 0)
                {
                    MessageBox.Show("Veuillez saisir un montant brut valide.", "Montant Invalide", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // The withholding rate is the operation item's Tag; without a Tag it stays 0.
                var opItem = CmbRsOperationType?.SelectedItem as ComboBoxItem;
                decimal rate = 0m;
                if (opItem?.Tag is string rateStr) decimal.TryParse(rateStr, NumberStyles.Any, CultureInfo.InvariantCulture, out rate);
                // VAT defaults to 19 only when the combo has no tagged selection. A Tag that fails
                // to parse gives 0, since TryParse overwrites the variable.
                decimal vatRate = 19m;
                if (CmbRsVatRate?.SelectedItem is ComboBoxItem vatItem && vatItem.Tag is string vatStr) decimal.TryParse(vatStr, NumberStyles.Any, CultureInfo.InvariantCulture, out vatRate);

                // The certificate number is RS, the current year and month, then the largest
                // trailing number in the registry plus one, padded to three digits. With …-007 and
                // …-012 in the list the next is 013; an empty list gives 001, and tails that are
                // not numbers count as 0. The maximum runs over every entry, whatever its month.
                var entry = new WithholdingRegistryEntry
                {
                    Id = Guid.NewGuid(),
                    CertificateNumber = "RS-" + DateTime.Today.ToString("yyyyMM") + "-" + (_withholdingEntries.Select(x => int.TryParse(x.CertificateNumber.Split('-').Last(), out var n) ? n : 0).DefaultIfEmpty(0).Max() + 1).ToString("D3"),
                    Date = DpRsDocDate?.SelectedDate ?? DateTime.Now,
                    ThirdPartyType = (CmbRsThirdPartyType?.SelectedIndex ?? 0) == 0 ? "FOURNISSEUR" : "CLIENT",
                    ThirdPartyName = (CmbRsThirdParty?.SelectedItem as ComboBoxItem)?.Tag switch
                    {
                        Supplier s => s.Name,
                        Customer c => c.Name,
                        _ => ""
                    },
                    TaxNumber = TxtRsTaxNumber?.Text?.Trim() ?? "",
                    DocRef = TxtRsDocRef?.Text?.Trim() ?? "",
                    OperationType = opItem?.Content?.ToString() ?? "",
                    GrossAmount = gross,
                    VatRate = vatRate,
                    VatAmount = Parse(TxtRsVatAmount?.Text),
                    TotalTtc = Parse(TxtRsTotalTtc?.Text),
                    WithholdingRate = rate,
                    WithholdingAmount = Parse(TxtRsWithholdingAmount?.Text),
                    NetAmount = Parse(TxtRsNetAmount?.Text)
                };

                // LoadWithholdingRegistry creates the table on first use.
                LoadWithholdingRegistry();
                // The connection is disposed after the insert. Dapper binds each @name to the
                // property of that name on the anonymous object. Ids are written as strings, and
                // created_at holds the document date in round-trip 'o' format rather than the time
                // of saving.
                using (var conn = _sqliteContext.CreateConnection())
                {
                    conn.Execute(@"
                        INSERT INTO withholding_certificates (id, tenant_id, certificate_number, party_type, party_name, tax_number, doc_ref, operation_type,
                            gross_amount, vat_amount, total_ttc, rate, withholding_amount, net_amount, notes, created_at)
                        VALUES (@Id, @TenantId, @CertificateNumber, @ThirdPartyType, @ThirdPartyName, @TaxNumber, @DocRef, @OperationType,
                            @GrossAmount, @VatAmount, @TotalTtc, @WithholdingRate, @WithholdingAmount, @NetAmount, @Notes, @CreatedAt);",
                        new
                        {
                            Id = entry.Id.ToString(),
                            TenantId = _tenantId.ToString(),
                            entry.CertificateNumber,
                            entry.ThirdPartyType,
                            entry.ThirdPartyName,
                            entry.TaxNumber,
                            entry.DocRef,
                            entry.OperationType,
                            entry.GrossAmount,
                            entry.VatAmount,
                            entry.TotalTtc,
                            entry.WithholdingRate,
                            entry.WithholdingAmount,
                            entry.NetAmount,
                            entry.Notes,
                            CreatedAt = entry.Date.ToString("o")
                        });
                }

                // The entry goes to the top of the in-memory registry, so it shows first without a
                // reload; printing comes last, after the record is stored.
                _withholdingEntries.Insert(0, entry);
                RefreshWithholdingGrid();
                PrintWithholdingCert(entry);
            }
            catch (Exception ex)
            {
                // A failure anywhere before the print call skips the grid update and the printing
                // and is reported here.
                MessageBox.Show("Erreur lors de l'enregistrement du certificat : " + ex.Message, "Erreur", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        // =======================================================
        // PARAMETRES : TPE, SAUVEGARDES, ORGANISATION
        // =======================================================

        private void LoadTpeDevicesGrid()
        {
            if (_tpeService == null || GridTpeDevices == null) return;
            // Terminals are listed for the current tenant and store.
            GridTpeDevices.ItemsSource = _tpeService.GetTpeList(_tenantId, _storeId).ToList();
        }

        /// <summary>
        /// Fills the detected-terminal and driver grids from a USB, COM and driver scan (no
        /// network sweep when the settings screen opens).
        /// </summary>
        private async Task LoadDetectedTpeAsync()
        {
            try
            {
                // With scanNetwork false the scan stays on local hardware. USB and COM devices
                // share one grid, USB first, and a failed scan leaves both grids as they were.
                var report = await _tpeService.ScanTpeHardwareAsync(scanNetwork: false);
                GridTpeDetectedDevices.ItemsSource = report.UsbDevices.Concat(report.ComDevices).ToList();
                GridTpeDrivers.ItemsSource = report.InstalledDrivers;
            }
            catch { }
        }

        /// <summary>
        /// An event handler has to be async void. Errors from the awaited test are caught and shown
        /// in a message box.
        /// </summary>
        private async void BtnTestTpeFromGrid_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.DataContext is TpeDevice tpe)
            {
                try
                {
                    var result = await _tpeService.TestTpeConnectionAsync(tpe);
                    // The icon follows result.Success, information on success and warning
                    // otherwise, and the text adds the status and the latency in ms.
                    MessageBox.Show($"{tpe.Name} : {result.Message}\nStatut : {result.Status} ({result.LatencyMs} ms)", "Test TPE",
                        MessageBoxButton.OK, result.Success ? MessageBoxImage.Information : MessageBoxImage.Warning);
                    // The terminal list is reloaded after every test that returns a result,
                    // whether it succeeded or not.
                    LoadTpeDevicesGrid();
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Erreur de test TPE : " + ex.Message, "Erreur", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        private void BtnEditTpeFromGrid_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.DataContext is TpeDevice tpe)
            {
                // _editingTpe holds the device the save handler writes back to, and the port is
                // shown as text.
                _editingTpe = tpe;
                TxtTpeFormName.Text = tpe.Name;
                TxtTpeFormTid.Text = tpe.TerminalIdTid;
                TxtTpeFormMid.Text = tpe.MerchantIdMid;
                TxtTpeFormIp.Text = tpe.IpAddress;
                TxtTpeFormPort.Text = tpe.Port.ToString();
                TxtTpeFormComPort.Text = tpe.ComPort;
                if (ModalTpeForm != null) ModalTpeForm.Visibility = Visibility.Visible;
            }
        }

        private void BtnCloseTpeModal_Click(object sender, RoutedEventArgs e)
        {
            ModalTpeForm.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Saves the terminal opened from the grid. An unreadable port keeps the stored one.
        /// </summary>
        private void BtnSaveTpeModal_Click(object sender, RoutedEventArgs e)
        {
            // Only a terminal opened from the grid can be saved; with none, the click does
            // nothing.
            if (_editingTpe == null) return;
            string name = TxtTpeFormName.Text.Trim();
            if (string.IsNullOrEmpty(name))
            {
                MessageBox.Show("Veuillez saisir le nom du terminal.", "Validation", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            _editingTpe.Name = name;
            _editingTpe.TerminalIdTid = TxtTpeFormTid.Text.Trim();
            _editingTpe.MerchantIdMid = TxtTpeFormMid.Text.Trim();
            _editingTpe.IpAddress = TxtTpeFormIp.Text.Trim();
            // A port of '8080' is stored as 8080, while 'abc' or an empty box keeps the stored
            // port.
            if (int.TryParse(TxtTpeFormPort.Text.Trim(), out int port)) _editingTpe.Port = port;
            _editingTpe.ComPort = TxtTpeFormComPort.Text.Trim();
            _tpeService.SaveTpe(_editingTpe);
            ModalTpeForm.Visibility = Visibility.Collapsed;
            LoadTpeDevicesGrid();
        }

        private void BtnDeleteTpeFromGrid_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.DataContext is TpeDevice tpe)
            {
                if (MessageBox.Show($"Êtes-vous sûr de vouloir supprimer le terminal '{tpe.Name}' ?", "Confirmation Suppression", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                    return;
                // The terminal is deleted by id after confirmation, and the list is reloaded.
                _tpeService.DeleteTpe(tpe.Id);
                LoadTpeDevicesGrid();
            }
        }

        /// <summary>
        /// Saves a detected terminal using the profile template of its brand, or the first
        /// template when no brand matches.
        /// </summary>
        private void BtnAddDetectedDevice_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.DataContext is TpeDetectedDevice detected)
            {
                // Brand matching ignores case. With no match the first template is used, and with
                // no templates at all nothing is added and no message shows.
                var templates = _tpeService.GetAvailableProfileTemplates();
                var template = templates.FirstOrDefault(t => string.Equals(t.Brand, detected.DetectedBrand, StringComparison.OrdinalIgnoreCase)) ?? templates.FirstOrDefault();
                if (template == null) return;
                // The detected device is passed with the tenant and the store to build the
                // terminal, which is then saved.
                var device = _tpeService.CreateFromTemplate(template, detected, _tenantId, _storeId);
                _tpeService.SaveTpe(device);
                MessageBox.Show($"Terminal '{device.Name}' ajouté.", "TPE", MessageBoxButton.OK, MessageBoxImage.Information);
                LoadTpeDevicesGrid();
            }
        }

        private void BtnApplyProfile_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.DataContext is TpeProfileTemplate template)
            {
                // A profile applied on its own creates a terminal without a detected device, so
                // null is passed.
                var device = _tpeService.CreateFromTemplate(template, null, _tenantId, _storeId);
                _tpeService.SaveTpe(device);
                MessageBox.Show($"Terminal '{device.Name}' créé depuis le profil {template.Name}.", "TPE", MessageBoxButton.OK, MessageBoxImage.Information);
                LoadTpeDevicesGrid();
            }
        }

        private void BtnTestDriverService_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.DataContext is TpeDriverInfo driver)
            {
                // Only shows the driver's details, with the icon set by IsServiceRunning.
                MessageBox.Show($"{driver.Brand} — {driver.MiddlewareName} {driver.Version}\n{driver.StatusDisplay}\n{driver.InstallPath}",
                    "Pilote TPE", MessageBoxButton.OK, driver.IsServiceRunning ? MessageBoxImage.Information : MessageBoxImage.Warning);
            }
        }

        private void LoadBackupHistoryGrid()
        {
            if (_backupRepo == null || GridBackupHistory == null) return;
            GridBackupHistory.ItemsSource = _backupRepo.GetHistory().ToList();
        }

        /// <summary>
        /// Keeps the chosen archive and shows the same restore guidance as the restore button;
        /// nothing is overwritten from here.
        /// </summary>
        private void BtnRestoreBackupRow_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.DataContext is BackupHistoryItem item)
            {
                // The archive must still be on disk; otherwise a warning names the missing path.
                if (!System.IO.File.Exists(item.FilePath))
                {
                    MessageBox.Show($"Fichier de sauvegarde introuvable :\n{item.FilePath}", "Restauration", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                // The row is stored in _selectedRestoreItem before the restore button's handler
                // runs, because that handler takes only the sender and event args.
                _selectedRestoreItem = item;
                BtnRestoreBackup_Click(sender, e);
            }
        }

        private void BtnDeleteBackupRow_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.DataContext is BackupHistoryItem item)
            {
                if (MessageBox.Show($"Supprimer la sauvegarde '{item.FileName}' et son fichier ?", "Confirmation Suppression", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                    return;
                try
                {
                    // The file is deleted first, if present, and then the history record, so a
                    // missing file still lets the record go. A failure in either step is reported,
                    // and the grid is not reloaded.
                    if (System.IO.File.Exists(item.FilePath)) System.IO.File.Delete(item.FilePath);
                    _backupRepo.DeleteHistoryItem(item.Id);
                    LoadBackupHistoryGrid();
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Erreur lors de la suppression : " + ex.Message, "Erreur", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        private void BtnVerifyBackupRow_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.DataContext is BackupHistoryItem item)
            {
                // FileInfo reads the file's state once for both checks below.
                var file = new System.IO.FileInfo(item.FilePath);
                if (!file.Exists)
                {
                    MessageBox.Show($"Fichier de sauvegarde introuvable :\n{item.FilePath}", "Vérification", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
                else if (item.SizeBytes > 0 && file.Length != item.SizeBytes)
                {
                    // Sizes are compared only when a size was recorded, that is when SizeBytes is
                    // above 0: a recorded 2048 against 1900 bytes found gives this warning. With
                    // no recorded size, existence alone passes.
                    MessageBox.Show($"Taille différente de celle enregistrée ({file.Length} octets au lieu de {item.SizeBytes}).", "Vérification", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
                else
                {
                    MessageBox.Show($"Sauvegarde '{item.FileName}' présente et intacte ({item.FormattedSize}).", "Vérification", MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
        }

        private void LoadOrgStoresGrid()
        {
            if (_settingsService == null || GridOrgStores == null) return;
            GridOrgStores.ItemsSource = _settingsService.GetStores(_tenantId).ToList();
        }

        private void LoadOrgWarehousesGrid()
        {
            if (_settingsService == null || GridOrgWarehouses == null) return;
            GridOrgWarehouses.ItemsSource = _settingsService.GetWarehouses(_tenantId).ToList();
        }

        private void BtnEditOrgStore_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.DataContext is Store store)
            {
                // _editingOrgStore holds the store the save handler writes back to. Null address,
                // city and phone show as empty boxes.
                _editingOrgStore = store;
                TxtOrgStoreCode.Text = store.Code;
                TxtOrgStoreName.Text = store.Name;
                TxtOrgStoreAddress.Text = store.Address ?? "";
                TxtOrgStoreCity.Text = store.City ?? "";
                TxtOrgStorePhone.Text = store.Phone ?? "";
                if (ModalOrgStoreForm != null) ModalOrgStoreForm.Visibility = Visibility.Visible;
            }
        }

        private void BtnCloseOrgStoreModal_Click(object sender, RoutedEventArgs e)
        {
            ModalOrgStoreForm.Visibility = Visibility.Collapsed;
        }

        private void BtnSaveOrgStoreModal_Click(object sender, RoutedEventArgs e)
        {
            // Only a store opened from the grid can be saved; with none, the click does nothing.
            if (_editingOrgStore == null) return;
            string name = TxtOrgStoreName.Text.Trim();
            if (string.IsNullOrEmpty(name))
            {
                MessageBox.Show("Veuillez saisir le nom du magasin.", "Validation", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // The trimmed box texts overwrite every field, so a field that was null is saved as an
            // empty string.
            _editingOrgStore.Code = TxtOrgStoreCode.Text.Trim();
            _editingOrgStore.Name = name;
            _editingOrgStore.Address = TxtOrgStoreAddress.Text.Trim();
            _editingOrgStore.City = TxtOrgStoreCity.Text.Trim();
            _editingOrgStore.Phone = TxtOrgStorePhone.Text.Trim();
            _settingsService.SaveStore(_editingOrgStore);
            ModalOrgStoreForm.Visibility = Visibility.Collapsed;
            LoadOrgStoresGrid();
        }

        private void BtnDeleteOrgStore_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.DataContext is Store store)
            {
                if (MessageBox.Show($"Êtes-vous sûr de vouloir supprimer le magasin '{store.Name}' ?", "Confirmation Suppression", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                    return;
                // The store is deleted by id after confirmation, and the grid is reloaded.
                _settingsService.DeleteStore(store.Id);
                LoadOrgStoresGrid();
            }
        }

        private void BtnEditOrgWarehouse_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.DataContext is Warehouse warehouse)
            {
                // Warehouses mirror stores: _editingOrgWarehouse holds the record, and null
                // address, city and phone show as empty boxes.
                _editingOrgWarehouse = warehouse;
                TxtOrgWarehouseCode.Text = warehouse.Code;
                TxtOrgWarehouseName.Text = warehouse.Name;
                TxtOrgWarehouseAddress.Text = warehouse.Address ?? "";
                TxtOrgWarehouseCity.Text = warehouse.City ?? "";
                TxtOrgWarehousePhone.Text = warehouse.Phone ?? "";
                if (ModalOrgWarehouseForm != null) ModalOrgWarehouseForm.Visibility = Visibility.Visible;
            }
        }

        private void BtnCloseOrgWarehouseModal_Click(object sender, RoutedEventArgs e)
        {
            ModalOrgWarehouseForm.Visibility = Visibility.Collapsed;
        }

        private void BtnSaveOrgWarehouseModal_Click(object sender, RoutedEventArgs e)
        {
            // Only a warehouse opened from the grid can be saved; with none, the click does
            // nothing.
            if (_editingOrgWarehouse == null) return;
            string name = TxtOrgWarehouseName.Text.Trim();
            if (string.IsNullOrEmpty(name))
            {
                MessageBox.Show("Veuillez saisir le nom de l'entrepôt.", "Validation", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // As with stores, the trimmed texts overwrite every field, so null fields are saved as
            // empty strings.
            _editingOrgWarehouse.Code = TxtOrgWarehouseCode.Text.Trim();
            _editingOrgWarehouse.Name = name;
            _editingOrgWarehouse.Address = TxtOrgWarehouseAddress.Text.Trim();
            _editingOrgWarehouse.City = TxtOrgWarehouseCity.Text.Trim();
            _editingOrgWarehouse.Phone = TxtOrgWarehousePhone.Text.Trim();
            _settingsService.SaveWarehouse(_editingOrgWarehouse);
            ModalOrgWarehouseForm.Visibility = Visibility.Collapsed;
            LoadOrgWarehousesGrid();
        }

        private void BtnDeleteOrgWarehouse_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.DataContext is Warehouse warehouse)
            {
                if (MessageBox.Show($"Êtes-vous sûr de vouloir supprimer l'entrepôt '{warehouse.Name}' ?", "Confirmation Suppression", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                    return;
                // The warehouse is deleted by id after confirmation, and the grid is reloaded.
                _settingsService.DeleteWarehouse(warehouse.Id);
                LoadOrgWarehousesGrid();
            }
        }
    }
}
