/*
 * A point-of-sale window that builds a cart from an in-memory catalogue and records each checkout
 * as a row in the sales table. When the window loads it reads active categories, products and the
 * tenant's currency, then draws category buttons and product cards. Card clicks, the text filter
 * and barcode scans all lead to AddProduct, and every cart change redraws the cart panel through
 * UpdateCartUI. A BORNE- ticket code, or a row picked in the pending-orders modal, replaces the
 * cart with a kiosk order's items and keeps its id, so that ProcessSale also marks that order
 * paid. A timer keeps the pending kiosk badge current until the window closes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Dapper;
using BravoLia.Core.Models;
using BravoLia.Persistence;
using System.Data;

namespace BravoLia.UI
{
    public partial class CashRegisterWindow : Window
    {
        /// <summary>
        /// Comes from App.ServiceProvider when one exists; otherwise the window builds its own
        /// context. Every query in this window opens a fresh connection from it.
        /// </summary>
        private readonly SqliteDatabaseContext _dbContext;
        private readonly string _terminalCode;
        private readonly string _cashierName;
        private readonly Guid _storeId;
        private readonly Guid _tenantId;

        /// <summary>
        /// Filled once by LoadCatalogData; RenderProducts and BtnScan_Click only ever search this
        /// copy, so catalogue changes made after load do not show up here.
        /// </summary>
        private List<Product> _allProducts = new();
        private List<Category> _allCategories = new();
        /// <summary>
        /// AddProduct keeps one row per product by raising the quantity, but LoadOrderFromCode adds
        /// one row per order item without merging.
        /// </summary>
        private List<PosCartRow> _activeCart = new();
        /// <summary>
        /// Null means the "Tous" button is active and no category filter is applied.
        /// </summary>
        private Guid? _selectedCategoryId = null;

        /// <summary>
        /// Id of the kiosk order now in the cart. While it is set, ProcessSale also updates that
        /// order row; BtnNewTicket_Click clears it.
        /// </summary>
        private string? _loadedOrderId = null;
        /// <summary>
        /// Kept when the tenant lookup fails or returns a blank value.
        /// </summary>
        private string _currencySymbol = "DT";

        private DispatcherTimer? _clockTimer;
        private DispatcherTimer? _pollPendingOrdersTimer;

        /// <summary>
        /// Inputs are normalised before use; for example " pos-02 " becomes "POS-02", and a blank
        /// cashier name falls back to "Caissier".
        /// </summary>
        public CashRegisterWindow(string terminalCode = "POS-01", string cashierName = "Caissier", Guid? storeId = null)
        {
            InitializeComponent();

            _terminalCode = string.IsNullOrWhiteSpace(terminalCode) ? "POS-01" : terminalCode.Trim().ToUpperInvariant();
            _cashierName = string.IsNullOrWhiteSpace(cashierName) ? "Caissier" : cashierName.Trim();
            _storeId = storeId ?? Guid.Parse("22222222-2222-2222-2222-222222222222");
            _tenantId = Guid.Parse("11111111-1111-1111-1111-111111111111");

            _dbContext = App.ServiceProvider != null ? (SqliteDatabaseContext)App.ServiceProvider.GetService(typeof(SqliteDatabaseContext))! : new SqliteDatabaseContext(null, false);

            this.Title = $"POSVEEP — Caisse {_terminalCode} ({_cashierName})";
            TxtTerminalTitle.Text = $"CAISSE {_terminalCode}";
            TxtFooterTerminal.Text = _terminalCode;
            TxtCashierName.Text = _cashierName;

            // The handlers are attached only after every field is set, because each of them reads
            // those fields.
            this.Loaded += CashRegisterWindow_Loaded;
            this.Closing += CashRegisterWindow_Closing;
            this.KeyDown += CashRegisterWindow_KeyDown;
        }

        private void CashRegisterWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // The catalogue must load before rendering, since both render methods read the lists
            // and the currency symbol. UpdateCartUI shows "0.000" with the loaded symbol. The
            // direct badge check fills the count without waiting for the first timer tick.
            StartTimers();
            LoadCatalogData();
            RenderCategories();
            RenderProducts();
            UpdateCartUI();
            CheckPendingBorneOrders();
        }

        private void CashRegisterWindow_Closing(object? sender, System.ComponentModel.CancelEventArgs e)
        {
            // Stops both timers so the ticks stop touching the closed window's controls and stop
            // querying the database.
            _clockTimer?.Stop();
            _pollPendingOrdersTimer?.Stop();
        }

        private void StartTimers()
        {
            _clockTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            _clockTimer.Tick += (s, e) => TxtPosClock.Text = DateTime.Now.ToString("HH:mm:ss");
            _clockTimer.Start();
            // Set once right away so the clock is not blank during the first second.
            TxtPosClock.Text = DateTime.Now.ToString("HH:mm:ss");

            // Polling commandes Borne en attente toutes les 3 secondes
            _pollPendingOrdersTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
            _pollPendingOrdersTimer.Tick += (s, e) => CheckPendingBorneOrders();
            _pollPendingOrdersTimer.Start();
        }

        private void LoadCatalogData()
        {
            try
            {
                using var conn = _dbContext.CreateConnection();
                // Dapper maps the columns onto Category. The sort order here is the order of the
                // category buttons.
                _allCategories = conn.Query<Category>("SELECT * FROM categories WHERE is_active = 1 ORDER BY sort_order ASC, name ASC;").ToList();
                _allProducts = conn.Query<Product>("SELECT * FROM products WHERE is_active = 1 ORDER BY name ASC;").ToList();

                // The tenant id is passed as text to match the stored id column. When no tenant
                // row exists the scalar is null and the default symbol stays.
                var sym = conn.ExecuteScalar<string>("SELECT currency FROM tenants WHERE id = @id;", new { id = _tenantId.ToString() });
                if (!string.IsNullOrWhiteSpace(sym)) _currencySymbol = sym.Trim();
            }
            catch { }
        }

        /// <summary>
        /// The whole bar is rebuilt on each selection so that only the active button gets the
        /// highlight background. With a category selected, "Tous" and the other buttons take the
        /// default background.
        /// </summary>
        private void RenderCategories()
        {
            PanelPosCategories.Children.Clear();

            // Bouton "Tous"
            var btnAll = new Button
            {
                Content = "🌟 Tous",
                Padding = new Thickness(12, 6, 12, 6),
                Margin = new Thickness(0, 0, 6, 0),
                Background = !_selectedCategoryId.HasValue ? new SolidColorBrush((Color)ColorConverter.ConvertFromString("#2563EB")) : new SolidColorBrush((Color)ColorConverter.ConvertFromString("#111C35")),
                Foreground = Brushes.White,
                FontWeight = FontWeights.Bold,
                Tag = null,
                Style = (Style)FindResource("PosBtn")
            };
            // Clearing the selection redraws both panels: the bar for the highlight and the grid
            // for the now unfiltered products.
            btnAll.Click += (s, e) =>
            {
                _selectedCategoryId = null;
                RenderCategories();
                RenderProducts();
            };
            PanelPosCategories.Children.Add(btnAll);

            // Each iteration has its own cat variable, so each button's lambda selects its own
            // category.
            foreach (var cat in _allCategories)
            {
                var btn = new Button
                {
                    Content = cat.Name,
                    Padding = new Thickness(12, 6, 12, 6),
                    Margin = new Thickness(0, 0, 6, 0),
                    Background = _selectedCategoryId == cat.Id ? new SolidColorBrush((Color)ColorConverter.ConvertFromString("#2563EB")) : new SolidColorBrush((Color)ColorConverter.ConvertFromString("#111C35")),
                    Foreground = Brushes.White,
                    FontWeight = FontWeights.Bold,
                    Tag = cat.Id,
                    Style = (Style)FindResource("PosBtn")
                };
                btn.Click += (s, e) =>
                {
                    _selectedCategoryId = cat.Id;
                    RenderCategories();
                    RenderProducts();
                };
                PanelPosCategories.Children.Add(btn);
            }
        }

        /// <summary>
        /// Filters the cached product list by category and search text, then draws one clickable
        /// card for each product that matches.
        /// </summary>
        private void RenderProducts()
        {
            PanelPosProductsWrap.Children.Clear();
            // The search text is lowercased once. Names are lowercased before matching, so "Cola"
            // finds "coca cola". Barcodes are compared as stored.
            var search = TxtProductFilter.Text?.Trim().ToLowerInvariant() ?? "";

            var filtered = _allProducts.AsEnumerable();
            // Both filters are applied together. With a category selected and "cola" typed, only
            // that category's products whose name or barcode contains "cola" remain.
            if (_selectedCategoryId.HasValue)
            {
                filtered = filtered.Where(p => p.CategoryId == _selectedCategoryId.Value);
            }
            if (!string.IsNullOrEmpty(search))
            {
                filtered = filtered.Where(p => p.Name.ToLowerInvariant().Contains(search) || (p.Barcode != null && p.Barcode.Contains(search)));
            }

            foreach (var p in filtered)
            {
                var productCard = new Border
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
                // Each card captures its own product, so a click always adds that card's item.
                productCard.MouseLeftButtonDown += (s, e) => AddProduct(p);

                var spStack = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
                spStack.Children.Add(new TextBlock
                {
                    Text = p.RequiresPreparation ? $"🍳 {p.Name}" : p.Name,
                    FontWeight = FontWeights.Bold,
                    FontSize = 12,
                    Foreground = Brushes.White,
                    TextWrapping = TextWrapping.Wrap,
                    TextTrimming = TextTrimming.CharacterEllipsis
                });
                spStack.Children.Add(new TextBlock
                {
                    Text = $"{p.SellingPrice:0.000} {_currencySymbol}",
                    FontWeight = FontWeights.ExtraBold,
                    FontSize = 13,
                    Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#38BDF8")),
                    Margin = new Thickness(0, 6, 0, 0)
                });

                productCard.Child = spStack;
                PanelPosProductsWrap.Children.Add(productCard);
            }
        }

        /// <summary>
        /// Matches on product id. Clicking the same card twice leaves one row with Quantity 2
        /// instead of two rows.
        /// </summary>
        private void AddProduct(Product p)
        {
            var existing = _activeCart.FirstOrDefault(r => r.Product.Id == p.Id);
            if (existing != null) existing.Quantity += 1;
            else _activeCart.Add(new PosCartRow { Product = p, Quantity = 1 });
            UpdateCartUI();
        }

        /// <summary>
        /// Rebuilds the cart panel from _activeCart and sums each row's TotalPrice into the footer
        /// total. Every cart change ends here.
        /// </summary>
        private void UpdateCartUI()
        {
            PanelCartRows.Children.Clear();
            decimal total = 0;

            foreach (var row in _activeCart)
            {
                total += row.TotalPrice;

                var rowBorder = new Border
                {
                    Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#111C35")),
                    CornerRadius = new CornerRadius(6),
                    Margin = new Thickness(0, 2, 0, 2),
                    Padding = new Thickness(8, 4, 8, 4)
                };

                var grid = new Grid();
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(70) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(65) });
                // Columns: name (takes the remaining width), quantity, line total, remove button.
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(25) });

                var tbName = new TextBlock
                {
                    Text = row.Name,
                    Foreground = Brushes.White,
                    FontSize = 12,
                    FontWeight = FontWeights.Bold,
                    VerticalAlignment = VerticalAlignment.Center,
                    TextTrimming = TextTrimming.CharacterEllipsis
                };
                Grid.SetColumn(tbName, 0);
                grid.Children.Add(tbName);

                var tbQty = new TextBlock
                {
                    Text = $"x{row.Quantity}",
                    Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#38BDF8")),
                    FontSize = 12,
                    FontWeight = FontWeights.Bold,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                };
                Grid.SetColumn(tbQty, 1);
                grid.Children.Add(tbQty);

                var tbTot = new TextBlock
                {
                    Text = $"{row.TotalPrice:0.000}",
                    Foreground = Brushes.White,
                    FontSize = 12,
                    FontWeight = FontWeights.Bold,
                    HorizontalAlignment = HorizontalAlignment.Right,
                    VerticalAlignment = VerticalAlignment.Center
                };
                Grid.SetColumn(tbTot, 2);
                grid.Children.Add(tbTot);

                var btnRem = new Button
                {
                    Content = "✕",
                    Width = 20,
                    Height = 20,
                    Background = Brushes.Transparent,
                    Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#EF4444")),
                    BorderThickness = new Thickness(0),
                    Cursor = Cursors.Hand
                };
                // Removes this exact row object, then redraws, which also recomputes the total.
                btnRem.Click += (s, e) =>
                {
                    _activeCart.Remove(row);
                    UpdateCartUI();
                };
                Grid.SetColumn(btnRem, 3);
                grid.Children.Add(btnRem);

                rowBorder.Child = grid;
                PanelCartRows.Children.Add(rowBorder);
            }

            // An empty cart shows "0.000" with the currency symbol.
            TxtCartNetTotal.Text = $"{total:0.000} {_currencySymbol}";
        }

        private void TxtProductFilter_TextChanged(object sender, TextChangedEventArgs e)
        {
            RenderProducts();
        }

        private void TxtBarcodeSearch_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                // Enter in the scan box does the same as pressing the scan button.
                BtnScan_Click(sender, e);
            }
        }

        private void BtnScan_Click(object sender, RoutedEventArgs e)
        {
            // An empty or whitespace-only box is ignored without a message.
            var code = TxtBarcodeSearch.Text?.Trim() ?? "";
            if (string.IsNullOrEmpty(code)) return;

            // The prefix check ignores case and comes before the product lookup, so a ticket code
            // is never treated as a barcode.
            if (code.StartsWith("BORNE-", StringComparison.OrdinalIgnoreCase))
            {
                // C'est un ticket de borne client ! Récupérer ses articles et les aligner sur la caisse
                LoadOrderFromCode(code);
                TxtBarcodeSearch.Text = "";
                return;
            }

            // Exact match on barcode or SKU, ignoring case. If several products match, the first
            // in name order wins, because the list is sorted by name.
            var product = _allProducts.FirstOrDefault(x => (x.Barcode != null && x.Barcode.Equals(code, StringComparison.OrdinalIgnoreCase)) || (x.Sku != null && x.Sku.Equals(code, StringComparison.OrdinalIgnoreCase)));
            if (product != null)
            {
                AddProduct(product);
                // The box is cleared only on success, so an unknown code stays in place to be
                // corrected.
                TxtBarcodeSearch.Text = "";
            }
            else
            {
                MessageBox.Show($"Code '{code}' non reconnu.", "Recherche", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        /// <summary>
        /// Finds a kiosk order by order number or payment reference. It refuses settled orders and
        /// otherwise replaces the cart with the order's items.
        /// </summary>
        private void LoadOrderFromCode(string ticketCode)
        {
            try
            {
                using var conn = _dbContext.CreateConnection();
                // Dapper returns a dynamic row, or null when nothing matches; the branches below
                // test for both cases.
                var orderRow = conn.QueryFirstOrDefault("SELECT * FROM orders WHERE order_number = @code OR payment_reference = @code;", new { code = ticketCode });

                // An order already settled is not loaded again, so it cannot be paid twice.
                string paymentStatus = (string?)orderRow?.payment_status ?? "";
                // Both spellings of the paid status are treated as settled.
                if (orderRow != null && (paymentStatus == "PAYE" || paymentStatus == "PAYÉ"))
                {
                    MessageBox.Show($"La commande {ticketCode} est déjà réglée.", "Commande Borne", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
                else if (orderRow != null)
                {
                    // The order id is read as text and used as the key for its order_items rows.
                    string id = (string)orderRow.id;
                    var itemsRows = conn.Query("SELECT * FROM order_items WHERE order_id = @id;", new { id }).ToList();

                    // The cart is replaced, not merged, so any items already in it are dropped.
                    _activeCart.Clear();
                    foreach (var it in itemsRows)
                    {
                        // Guid.ToString gives lowercase text, so the comparison ignores case to
                        // match ids stored in any case.
                        Product? prod = _allProducts.FirstOrDefault(p => p.Id.ToString().Equals((string)it.product_id, StringComparison.OrdinalIgnoreCase));
                        if (prod == null)
                        {
                            // When the product is not in the active catalogue, a stand-alone
                            // Product is built from the item's stored name and unit price, so the
                            // item is still charged. A product_id that cannot be parsed throws and
                            // reaches the catch below after the cart has already been cleared.
                            prod = new Product
                            {
                                Id = Guid.Parse((string)it.product_id),
                                Name = (string)it.product_name,
                                SellingPrice = (decimal)Convert.ToDecimal(it.unit_price)
                            };
                        }
                        _activeCart.Add(new PosCartRow
                        {
                            Product = prod,
                            Quantity = (int)Convert.ToInt32(it.quantity)
                        });
                    }

                    // Set only after all items load. From now on ProcessSale will mark this order
                    // paid.
                    _loadedOrderId = id;
                    TxtLoadedOrderBanner.Text = $"[Commande Borne {ticketCode}]";
                    TxtCustomerLabel.Text = $"👤 Client : {orderRow.customer_name}";
                    UpdateCartUI();

                    // Reads the total from the footer text that UpdateCartUI has just written.
                    MessageBox.Show($"Commande {ticketCode} chargée avec succès ! Montant : {TxtCartNetTotal.Text}", "Commande Borne", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                else
                {
                    MessageBox.Show($"Aucune commande trouvée pour le ticket '{ticketCode}'.", "Ticket introuvable", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Erreur chargement ticket : " + ex.Message, "Erreur", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Updates the pending kiosk badge. Any error is swallowed and leaves the previous count on
        /// screen.
        /// </summary>
        private void CheckPendingBorneOrders()
        {
            try
            {
                using var conn = _dbContext.CreateConnection();
                // Uses the same status and source filter as the modal list, so the badge count
                // matches the rows the modal shows.
                int count = conn.ExecuteScalar<int>("SELECT COUNT(*) FROM orders WHERE status IN ('DRAFT', 'PENDING_PAYMENT') AND order_source = 'KIOSK';");
                TxtBornePendingCount.Text = count.ToString();
                BdBornePendingBadge.Visibility = count > 0 ? Visibility.Visible : Visibility.Collapsed;
            }
            catch { }
        }

        /// <summary>
        /// Fills the modal with pending kiosk orders, newest first, and gives each one a button
        /// that loads it for payment.
        /// </summary>
        private void BtnOpenBorneOrdersModal_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                PanelBorneOrdersList.Children.Clear();
                using var conn = _dbContext.CreateConnection();
                var orders = conn.Query(@"
                    SELECT id, order_number, sequence_number, terminal_code, total_amount, created_at, customer_name
                    FROM orders
                    WHERE status IN ('DRAFT', 'PENDING_PAYMENT') AND order_source = 'KIOSK'
                    ORDER BY created_at DESC;
                ").ToList();

                if (orders.Count == 0)
                {
                    PanelBorneOrdersList.Children.Add(new TextBlock
                    {
                        Text = "Aucune commande borne en attente de paiement.",
                        Foreground = Brushes.White,
                        FontWeight = FontWeights.Bold,
                        HorizontalAlignment = HorizontalAlignment.Center,
                        Margin = new Thickness(20)
                    });
                }
                else
                {
                    foreach (var o in orders)
                    {
                        var rowBorder = new Border
                        {
                            Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#111C35")),
                            CornerRadius = new CornerRadius(10),
                            Padding = new Thickness(14),
                            Margin = new Thickness(0, 4, 0, 4),
                            BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#1E293B")),
                            BorderThickness = new Thickness(1)
                        };

                        var grid = new Grid();
                        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(120) });

                        var spLeft = new StackPanel();
                        spLeft.Children.Add(new TextBlock
                        {
                            Text = string.Format("Commande #{0:00} ({1})", o.sequence_number, o.order_number),
                            FontWeight = FontWeights.ExtraBold,
                            FontSize = 14,
                            Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#38BDF8"))
                        });
                        spLeft.Children.Add(new TextBlock
                        {
                            Text = string.Format("Borne : {0} | {1} | Montant : {2:0.000} {3}", o.terminal_code, o.customer_name, Convert.ToDecimal(o.total_amount), _currencySymbol),
                            FontSize = 12,
                            Foreground = Brushes.White,
                            Margin = new Thickness(0, 2, 0, 0)
                        });
                        Grid.SetColumn(spLeft, 0);
                        grid.Children.Add(spLeft);

                        var btnLoad = new Button
                        {
                            Content = "⚡ Encaisser",
                            Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#10B981")),
                            Foreground = Brushes.White,
                            FontWeight = FontWeights.Bold,
                            Height = 36,
                            Style = (Style)FindResource("PosBtn")
                        };

                        // Copied to a local string so each button's handler loads its own order.
                        string ticketCode = (string)o.order_number;
                        btnLoad.Click += (s, ev) =>
                        {
                            // The modal is hidden first, so the messages from LoadOrderFromCode
                            // appear over the cart.
                            ModalBorneOrders.Visibility = Visibility.Collapsed;
                            LoadOrderFromCode(ticketCode);
                        };
                        Grid.SetColumn(btnLoad, 1);
                        grid.Children.Add(btnLoad);

                        rowBorder.Child = grid;
                        PanelBorneOrdersList.Children.Add(rowBorder);
                    }
                }

                // Reached only when the query succeeded. On an error the catch skips this line, so
                // the modal stays hidden.
                ModalBorneOrders.Visibility = Visibility.Visible;
            }
            catch { }
        }

        private void BtnCloseBorneOrders_Click(object sender, RoutedEventArgs e)
        {
            ModalBorneOrders.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Resets the cart, the loaded-order link and the customer label. ProcessSale calls it too
        /// after a sale is recorded.
        /// </summary>
        private void BtnNewTicket_Click(object sender, RoutedEventArgs e)
        {
            _activeCart.Clear();
            _loadedOrderId = null;
            TxtLoadedOrderBanner.Text = "";
            TxtCustomerLabel.Text = "👤 Client : Client Passager";
            UpdateCartUI();
        }

        private void BtnPayCashQuick_Click(object sender, RoutedEventArgs e)
        {
            // The method code string is stored as written in payment_method on both the sale and
            // any linked order.
            ProcessSale("ESPECES");
        }

        private void BtnPayCardQuick_Click(object sender, RoutedEventArgs e)
        {
            ProcessSale("CARTE_TPE");
        }

        private void BtnPayCredit_Click(object sender, RoutedEventArgs e)
        {
            ProcessSale("CREDIT");
        }

        private void BtnFinalizeSale_Click(object sender, RoutedEventArgs e)
        {
            // Finalising, whether by button or by F12, records the sale with the same method code
            // as the quick cash button.
            ProcessSale("ESPECES");
        }

        /// <summary>
        /// Refuses an empty cart. Otherwise it numbers the sale, marks any loaded kiosk order paid,
        /// inserts the sale row, then resets the screen.
        /// </summary>
        private void ProcessSale(string paymentMethod)
        {
            if (_activeCart.Count == 0)
            {
                MessageBox.Show("Le panier est vide. Veuillez ajouter des articles.", "Panier vide", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            try
            {
                // The same subtotal is written as sub_total and total_amount in the sale insert
                // below, with tax_total fixed at 0.
                decimal subTotal = _activeCart.Sum(i => i.TotalPrice);
                Guid saleId = Guid.NewGuid();
                string now = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss");

                using var conn = _dbContext.CreateConnection();
                // The number is made from the UTC date and the day's next counter, e.g.
                // "VTE-20240105-0001".
                string dayPrefix = $"VTE-{DateTime.UtcNow:yyyyMMdd}-";
                // The prefix is 13 characters, so SQLite's one-based substr starts at position 14
                // and reads only the counter. If the day's highest number ends in "0003", MAX
                // gives 3 and the new number ends in "0004". With no sales that day MAX is null,
                // so ?? 0 makes the first number "0001".
                int lastOfDay = conn.ExecuteScalar<int?>("SELECT MAX(CAST(substr(document_number, @start) AS INTEGER)) FROM sales WHERE document_number LIKE @pattern;", new { start = dayPrefix.Length + 1, pattern = dayPrefix + "%" }) ?? 0;
                string saleNum = $"{dayPrefix}{lastOfDay + 1:D4}";

                // 1. Mettre à jour commande borne liée
                if (!string.IsNullOrEmpty(_loadedOrderId))
                {
                    // Runs only when a kiosk order is loaded. Its paid_amount becomes the cart
                    // total, which the cashier may have changed after loading the order.
                    conn.Execute(@"
                            UPDATE orders 
                            SET status = 'PAID', payment_status = 'PAYE', paid_amount = @tot, payment_method = @pm
                            WHERE id = @id;
                        ", new { tot = subTotal, pm = paymentMethod, id = _loadedOrderId });
                }

                // 2. Insérer vente comptable
                conn.Execute(@"
                        INSERT INTO sales (
                            id, tenant_id, store_id, document_number, sub_total, tax_total, total_amount,
                            payment_method, sale_source, status, user_id, created_at
                        ) VALUES (
                            @id, @tenantId, @storeId, @num, @tot, 0, @tot,
                            @pm, 'POS', 'COMPLETED', '00000000-0000-0000-0000-000000000000', @now
                        );
                    ", new
                {
                    id = saleId.ToString(),
                    tenantId = _tenantId.ToString(),
                    storeId = _storeId.ToString(),
                    num = saleNum,
                    tot = subTotal,
                    pm = paymentMethod,
                    now = now
                });

                // After the confirmation, the cart and order link are reset.
                MessageBox.Show($"Vente finalisée avec succès ({subTotal:0.000} {_currencySymbol} - {paymentMethod}) !", "Vente Enregistrée", MessageBoxButton.OK, MessageBoxImage.Information);
                BtnNewTicket_Click(this, new RoutedEventArgs());
                // Refreshed now rather than on the next tick, so the order just paid drops out of
                // the badge count at once.
                CheckPendingBorneOrders();
            }
            catch (Exception ex)
            {
                // The cart and loaded-order id are left as they were, so the sale can be retried.
                MessageBox.Show("Erreur lors de la vente : " + ex.Message, "Erreur Vente", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// F12 anywhere in the window finalises the current cart.
        /// </summary>
        private void CashRegisterWindow_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.F12)
            {
                BtnFinalizeSale_Click(sender, e);
            }
        }
    }
}
