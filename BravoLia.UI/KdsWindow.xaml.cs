/*
 * Shows open orders from the SQLite tables orders and order_items as live kitchen cards, and lets
 * staff move orders and single items through preparation states. RefreshKdsOrders is the central
 * path: it runs on load, on a two-second poll, after each filter change and after each status
 * action. It queries active orders, filters their lines by the two filter fields _showPrepOnly and
 * _activeStation, and passes the resulting cards to RenderKdsCards, which rebuilds the whole
 * panel. A one-second clock separately rewrites the elapsed-time text inside existing cards by
 * walking the element tree that CreateKdsOrderCardUI builds, so the two must keep the same child
 * layout.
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
using BravoLia.Persistence;

namespace BravoLia.UI
{
    /// <summary>
    /// Vue KDS (Kitchen Display System) en temps réel pour la cuisine (V2.6.0).
    /// Écoute les commandes entrantes des bornes (KIOSK), serveurs (WAITER) et caisses (POS).
    /// Permet de trier par postes de préparation (CUISINE, PIZZA, GRILL, BAR, DESSERT).
    /// </summary>
    public partial class KdsWindow : Window
    {
        /// <summary>
        /// Source of connections: every query or update opens its own connection with
        /// CreateConnection and disposes it when the method returns.
        /// </summary>
        private readonly SqliteDatabaseContext _dbContext;
        private DispatcherTimer? _clockTimer;
        private DispatcherTimer? _pollTimer;
        /// <summary>
        /// Station filter; an empty string means items from every station are shown. Items are
        /// matched against it ignoring case, while filter buttons are matched against it exactly.
        /// </summary>
        private string _activeStation = "";
        /// <summary>
        /// When true, RefreshKdsOrders skips items that fail its preparation test;
        /// BtnTogglePrepOnly_Click flips it.
        /// </summary>
        private bool _showPrepOnly = true;

        public KdsWindow(string defaultStation = "")
        {
            InitializeComponent();
            // A null argument is normalised to the empty string, so later IsNullOrEmpty checks
            // treat it as "all stations".
            _activeStation = defaultStation ?? "";

            // Takes the context from the application's service provider when one is set, otherwise
            // builds one directly; the null-forgiving cast assumes the provider has it registered.
            _dbContext = App.ServiceProvider != null 
                ? (SqliteDatabaseContext)App.ServiceProvider.GetService(typeof(SqliteDatabaseContext))! 
                : new SqliteDatabaseContext();

            // Timers start on Loaded rather than here, and Closing stops them so no further ticks
            // query the database or touch the window's elements.
            this.Loaded += KdsWindow_Loaded;
            this.Closing += KdsWindow_Closing;
        }

        private void KdsWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // Timers start first, then the active station's button is highlighted, then one
            // immediate load fills the panel instead of waiting for the first two-second tick.
            StartTimers();
            UpdateStationButtonsUI();
            RefreshKdsOrders();
        }

        private void KdsWindow_Closing(object? sender, System.ComponentModel.CancelEventArgs e)
        {
            _clockTimer?.Stop();
            _pollTimer?.Stop();
        }

        private void StartTimers()
        {
            // Horloge digitale et mise à jour des temps d'attente (chaque seconde)
            _clockTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            // DispatcherTimer ticks run on the UI thread, so this handler can write to controls;
            // it only updates existing cards and never queries the database.
            _clockTimer.Tick += (s, e) => {
                TxtKdsClock.Text = DateTime.Now.ToString("HH:mm:ss");
                UpdateElapsedTimesOnCards();
            };
            _clockTimer.Start();

            // Polling automatique de la BDD pour détecter les nouvelles commandes (toutes les 2 sec)
            _pollTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
            // Each poll rebuilds every card from scratch, so any element-level state on a card
            // lasts at most two seconds.
            _pollTimer.Tick += (s, e) => RefreshKdsOrders();
            _pollTimer.Start();
        }

        private void BtnStationFilter_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn)
            {
                // The button's Tag carries the station code; a button with no Tag selects all
                // stations.
                _activeStation = btn.Tag?.ToString() ?? "";
                UpdateStationButtonsUI();
                RefreshKdsOrders();
            }
        }

        private void BtnTogglePrepOnly_Click(object sender, RoutedEventArgs e)
        {
            // Filtering happens while items are read in RefreshKdsOrders, not on rendered cards,
            // so after the label and colour change a full reload is needed to apply the new mode.
            _showPrepOnly = !_showPrepOnly;
            if (_showPrepOnly)
            {
                BtnTogglePrepOnly.Content = "🍳 Préparation Seule";
                BtnTogglePrepOnly.Background = (SolidColorBrush)new BrushConverter().ConvertFromString("#0D9488")!;
                TxtFooterFilterMode.Text = "  •  Mode : Plats de préparation uniquement (Cuisine / Bar / Pizza / Grill / Dessert)";
            }
            else
            {
                BtnTogglePrepOnly.Content = "📋 Tous les Articles";
                BtnTogglePrepOnly.Background = (SolidColorBrush)new BrushConverter().ConvertFromString("#6366F1")!;
                TxtFooterFilterMode.Text = "  •  Mode : Tous les articles de chaque commande sont affichés";
            }
            RefreshKdsOrders();
        }

        private void UpdateStationButtonsUI()
        {
            foreach (var child in PanelStationFilters.Children)
            {
                if (child is Button btn)
                {
                    string tag = btn.Tag?.ToString() ?? "";
                    // Exact, case-sensitive comparison, so a button is highlighted only when its
                    // Tag text equals _activeStation character for character.
                    if (tag == _activeStation)
                    {
                        btn.Background = (SolidColorBrush)new BrushConverter().ConvertFromString("#2563EB")!;
                        btn.Foreground = Brushes.White;
                    }
                    else
                    {
                        btn.Background = (SolidColorBrush)new BrushConverter().ConvertFromString("#111C35")!;
                        btn.Foreground = (SolidColorBrush)new BrushConverter().ConvertFromString("#94A3B8")!;
                    }
                }
            }

            // An empty filter shows a generic label; otherwise the raw station code is displayed.
            TxtCurrentStationName.Text = string.IsNullOrEmpty(_activeStation) ? "Toutes les Stations" : _activeStation;
        }

        private void BtnRefresh_Click(object sender, RoutedEventArgs e)
        {
            RefreshKdsOrders();
        }

        /// <summary>
        /// Runs one query for active orders and then one items query per order, builds display
        /// objects, and renders them. Any exception is swallowed before RenderKdsCards runs, so the
        /// previously rendered cards stay on screen unchanged until a later refresh succeeds.
        /// </summary>
        public void RefreshKdsOrders()
        {
            try
            {
                using var conn = _dbContext.CreateConnection();

                // Requête des commandes actives (PayËE, PR… ou Borne/Serveur envoyées comme nouvelles DRAFT)
                string sqlOrders = @"
                    SELECT id, order_number, sequence_number, order_source, terminal_code, order_type, status, created_at, customer_name
                    FROM orders
                    WHERE status NOT IN ('SERVED', 'SERVIE', 'COMPLETED', 'ANNULÉE', 'CANCELLED', 'REJECTED')
                      AND (
                          status IN ('CONFIRMED', 'CONFIRMÉE', 'SENT_TO_KITCHEN', 'IN_PREPARATION', 'READY', 'PAID', 'PAYÉ', 'WAITING_CASHIER')
                          OR (order_source IN ('KIOSK', 'WAITER', 'TABLET') AND status IN ('DRAFT', 'PENDING_PAYMENT', 'WAITING_CASHIER', 'NEW'))
                      )
                    ORDER BY created_at ASC;
                ";
                // An order is shown when its status is outside the closed list and is either a
                // kitchen status, or the order came from KIOSK, WAITER or TABLET while still
                // DRAFT, PENDING_PAYMENT, WAITING_CASHIER or NEW. Example: a KIOSK order in DRAFT
                // appears, a POS order in DRAFT does not. Sorting by created_at ascending puts the
                // oldest orders first in the panel.
                var dbRows = conn.Query(sqlOrders).ToList();

                var cards = new List<KdsOrderCard>();

                foreach (var row in dbRows)
                {
                    string id = row.id;
                    // A null or unparseable created_at falls back to the current UTC time, which
                    // the card then uses as its creation time.
                    DateTime createdAt = DateTime.TryParse((string)row.created_at, out DateTime parsedAt) ? parsedAt : DateTime.UtcNow;

                    // Requête des lignes de la commande
                    string sqlItems = @"
                        SELECT id, product_name, quantity, kitchen_station_code, item_status, requires_preparation
                        FROM order_items
                        WHERE order_id = @orderId;
                    ";
                    // Parameterised by order id; all items of the order are loaded and filtering
                    // happens below in memory.
                    var dbItems = conn.Query(sqlItems, new { orderId = id }).ToList();

                    var displayItems = new List<KdsOrderItemDisplay>();

                    foreach (var it in dbItems)
                    {
                        // Null columns get defaults: requires_preparation counts as 1, the station
                        // becomes CUISINE and the name becomes "Article", so rows with missing
                        // data always pass the preparation test.
                        int requiresPrep = it.requires_preparation != null ? Convert.ToInt32(it.requires_preparation) : 1;
                        string stationCode = it.kitchen_station_code != null ? it.kitchen_station_code.ToString() : "CUISINE";
                        string productName = it.product_name != null ? it.product_name.ToString() : "Article";
                        decimal qty = Convert.ToDecimal(it.quantity);

                        // An item needs preparation if its flag is 1, or its station is one of
                        // five codes, or its name contains one of four words, all ignoring case.
                        // Example: flag 0, station "BAR" gives true; flag 0, station "BOISSONS",
                        // name "Coca" gives false and is hidden while _showPrepOnly is true.
                        bool isPrepNeeded = requiresPrep == 1 || 
                                            stationCode.Equals("CUISINE", StringComparison.OrdinalIgnoreCase) ||
                                            stationCode.Equals("PIZZA", StringComparison.OrdinalIgnoreCase) ||
                                            stationCode.Equals("GRILL", StringComparison.OrdinalIgnoreCase) ||
                                            stationCode.Equals("BAR", StringComparison.OrdinalIgnoreCase) ||
                                            stationCode.Equals("DESSERT", StringComparison.OrdinalIgnoreCase) ||
                                            productName.IndexOf("Menu", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                            productName.IndexOf("Burger", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                            productName.IndexOf("Pizza", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                            productName.IndexOf("Sandwich", StringComparison.OrdinalIgnoreCase) >= 0;

                        // Filtrage 1 : Plats accompagnements/préparation purs ou tous
                        if (_showPrepOnly && !isPrepNeeded) continue;

                        // Filtrage 2 : Stations actives
                        if (!string.IsNullOrEmpty(_activeStation) && !stationCode.Equals(_activeStation, StringComparison.OrdinalIgnoreCase))
                            continue;

                        // The item's database id is kept so ToggleItemStatus can update exactly
                        // this row; a null item_status is shown as PENDING.
                        displayItems.Add(new KdsOrderItemDisplay
                        {
                            Id = it.id,
                            ProductName = productName,
                            Quantity = qty,
                            StationCode = stationCode,
                            ItemStatus = it.item_status != null ? it.item_status.ToString() : "PENDING",
                            RequiresPreparation = isPrepNeeded
                        });
                    }

                    // An order whose items were all filtered out gets no card, so the station and
                    // preparation filters hide whole orders, not just lines.
                    if (displayItems.Count > 0)
                    {
                        // Null order columns get display defaults; a missing sequence number shows
                        // as 1 and a missing source is treated as POS, which selects the
                        // cash-register badge.
                        cards.Add(new KdsOrderCard
                        {
                            OrderId = id,
                            OrderNumber = row.order_number != null ? row.order_number.ToString() : "",
                            SequenceNumber = row.sequence_number != null ? Convert.ToInt32(row.sequence_number) : 1,
                            OrderSource = row.order_source != null ? row.order_source.ToString() : "POS",
                            TerminalCode = row.terminal_code != null ? row.terminal_code.ToString() : "POS-01",
                            OrderType = row.order_type != null ? row.order_type.ToString() : "SUR_PLACE",
                            Status = row.status != null ? row.status.ToString() : "CONFIRMED",
                            CustomerName = row.customer_name != null ? row.customer_name.ToString() : "",
                            CreatedAt = createdAt,
                            Items = displayItems
                        });
                    }
                }

                // Only reached when every query succeeded, so the panel is replaced in one step.
                RenderKdsCards(cards);
            }
            catch
            {
                // En cas d'erreur SQLite silencieuse
            }
        }

        private void RenderKdsCards(List<KdsOrderCard> cards)
        {
            // The counter shows cards after filtering, not every order the query matched.
            TxtActiveTicketsCount.Text = cards.Count.ToString();
            // Clearing discards the old elements and their click handlers; new handlers close over
            // the card and item objects created by this refresh.
            PanelKdsTicketsWrap.Children.Clear();

            if (cards.Count == 0)
            {
                PanelKdsEmpty.Visibility = Visibility.Visible;
                return;
            }

            PanelKdsEmpty.Visibility = Visibility.Collapsed;

            foreach (var card in cards)
            {
                PanelKdsTicketsWrap.Children.Add(CreateKdsOrderCardUI(card));
            }
        }

        private Border CreateKdsOrderCardUI(KdsOrderCard card)
        {
            // Status takes priority over waiting time: READY is green and IN_PREPARATION cyan;
            // otherwise 20 minutes or more is red, 10 or more orange, else the default slate.
            // Example: a CONFIRMED order at 12 minutes is orange, an IN_PREPARATION order at 25
            // minutes stays cyan. The border is set only here, so colour changes appear at the
            // next refresh.
            string borderColorHex = "#334155";

            // Statut des couleurs d'attente :
            if (card.Status == "READY")
                borderColorHex = "#10B981"; // Vert Prêt !
            else if (card.Status == "IN_PREPARATION")
                borderColorHex = "#38BDF8"; // Bleu Cyan (En préparation)
            else if (card.ElapsedTime.TotalMinutes >= 20)
                borderColorHex = "#EF4444"; // Rouge d'attente
            else if (card.ElapsedTime.TotalMinutes >= 10)
                borderColorHex = "#F59E0B"; // Orange

            // The Tag holding the card object is how UpdateElapsedTimesOnCards finds the data
            // behind each border.
            var mainBorder = new Border
            {
                Width = 340,
                Margin = new Thickness(8),
                Background = (SolidColorBrush)new BrushConverter().ConvertFromString("#0B132B")!,
                BorderBrush = (SolidColorBrush)new BrushConverter().ConvertFromString(borderColorHex)!,
                BorderThickness = new Thickness(2),
                CornerRadius = new CornerRadius(12),
                Tag = card
            };

            // Three rows: fixed-height header, star-sized item list, fixed-height footer for the
            // action button.
            var mainGrid = new Grid();
            mainGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(68) }); // Header
            mainGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) }); // Items list
            mainGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(56) }); // Footer anchor (Bumped up for KDS Ready button visibility)

            // 1. Header de la carte ticket
            var headerBorder = new Border
            {
                Background = (SolidColorBrush)new BrushConverter().ConvertFromString("#111C35")!,
                CornerRadius = new CornerRadius(10, 10, 0, 0),
                Padding = new Thickness(12, 8, 12, 8)
            };

            var headerGrid = new Grid();
            headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var leftHeaderStack = new StackPanel();
            // The "00" format pads to two digits, so sequence 7 shows as "#07" followed by the
            // order number in brackets.
            var orderNoText = new TextBlock 
            { 
                Text = $"#{card.SequenceNumber:00} ({card.OrderNumber})", 
                FontSize = 17, 
                FontWeight = FontWeights.ExtraBold, 
                Foreground = (SolidColorBrush)new BrushConverter().ConvertFromString("#38BDF8")! 
            };

            // Badge Source et Terminal
            string badgeText = $"💼 Caisse {card.TerminalCode}";
            // Defaults to the cash-register badge; only KIOSK and WAITER sources, compared
            // ignoring case, change it, so TABLET orders also get the default. The WAITER badge
            // shows the customer name instead of the terminal code.
            string badgeColor = "#1E293B";
            if (card.OrderSource.Equals("KIOSK", StringComparison.OrdinalIgnoreCase))
            {
                badgeText = $"🖥️ Borne {card.TerminalCode}";
                badgeColor = "#065F46"; // Vert émeraude
            }
            else if (card.OrderSource.Equals("WAITER", StringComparison.OrdinalIgnoreCase))
            {
                badgeText = $"🍽️ Serveur ({card.CustomerName})";
                badgeColor = "#854D0E"; // Orange or
            }

            var sourceBadge = new Border
            {
                Background = (SolidColorBrush)new BrushConverter().ConvertFromString(badgeColor)!,
                CornerRadius = new CornerRadius(4),
                Padding = new Thickness(6, 2, 6, 2),
                Margin = new Thickness(0, 3, 0, 0),
                HorizontalAlignment = HorizontalAlignment.Left,
                Child = new TextBlock 
                { 
                    Text = badgeText, 
                    FontSize = 11, 
                    Foreground = Brushes.White, 
                    FontWeight = FontWeights.SemiBold 
                }
            };

            leftHeaderStack.Children.Add(orderNoText);
            leftHeaderStack.Children.Add(sourceBadge);
            // The left stack is added to the header grid first so that the right stack ends up at
            // index 1, the position UpdateElapsedTimesOnCards reads.
            Grid.SetColumn(leftHeaderStack, 0);
            headerGrid.Children.Add(leftHeaderStack);

            // The time text must remain this stack's first child, since the clock tick updates
            // Children[0] of it.
            var rightHeaderStack = new StackPanel { HorizontalAlignment = HorizontalAlignment.Right };
            // The time text turns red at 15 minutes, a different threshold from the 10 and 20
            // minutes used for the border colour.
            var timeText = new TextBlock 
            { 
                Text = card.ElapsedFormatted, 
                FontFamily = new FontFamily("Consolas"),
                FontWeight = FontWeights.Bold, 
                Foreground = card.ElapsedTime.TotalMinutes >= 15 ? 
                             (SolidColorBrush)new BrushConverter().ConvertFromString("#EF4444")! : 
                             (SolidColorBrush)new BrushConverter().ConvertFromString("#F59E0B")!,
                FontSize = 14,
                HorizontalAlignment = HorizontalAlignment.Right
            };

            // Takeaway is detected by a case-sensitive substring check for "EMPORTER" in the order
            // type; any other value, including the default SUR_PLACE, shows as eat-in.
            var typeBadge = new Border
            {
                Background = card.OrderType.Contains("EMPORTER") ? 
                             (SolidColorBrush)new BrushConverter().ConvertFromString("#854D0E")! : 
                             (SolidColorBrush)new BrushConverter().ConvertFromString("#1E293B")!,
                CornerRadius = new CornerRadius(4),
                Padding = new Thickness(6, 2, 6, 2),
                Margin = new Thickness(0, 3, 0, 0),
                HorizontalAlignment = HorizontalAlignment.Right,
                Child = new TextBlock 
                { 
                    Text = card.OrderType.Contains("EMPORTER") ? "🛍️ À Emporter" : "🍽️ Sur Place", 
                    FontSize = 10, 
                    Foreground = Brushes.White,
                    FontWeight = FontWeights.Bold
                }
            };

            rightHeaderStack.Children.Add(timeText);
            rightHeaderStack.Children.Add(typeBadge);
            Grid.SetColumn(rightHeaderStack, 1);
            headerGrid.Children.Add(rightHeaderStack);

            headerBorder.Child = headerGrid;
            Grid.SetRow(headerBorder, 0);
            mainGrid.Children.Add(headerBorder);

            // 2. Liste des Produits à préparer dans le ticket
            var itemsStack = new StackPanel { Margin = new Thickness(12, 10, 12, 10) };

            foreach (var item in card.Items)
            {
                var itemGrid = new Grid { Margin = new Thickness(0, 4, 0, 4) };
                // Fixed 32 and 70 pixel columns for quantity and action button, with the name
                // taking the remaining width.
                itemGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(32) }); // Qty
                itemGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }); // Name
                itemGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(70) }); // Actions col

                // The "0" format drops decimals, so a fractional quantity is shown rounded to a
                // whole number.
                var qtyBlock = new Border
                {
                    Background = (SolidColorBrush)new BrushConverter().ConvertFromString("#1D4ED8")!,
                    CornerRadius = new CornerRadius(6),
                    Padding = new Thickness(4, 2, 4, 2),
                    HorizontalAlignment = HorizontalAlignment.Left,
                    Child = new TextBlock 
                    { 
                        Text = $"x{item.Quantity:0}", 
                        FontWeight = FontWeights.Bold, 
                        FontSize = 11, 
                        Foreground = Brushes.White 
                    }
                };
                Grid.SetColumn(qtyBlock, 0);
                itemGrid.Children.Add(qtyBlock);

                var nameStack = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
                var prodNameText = new TextBlock 
                { 
                    Text = item.ProductName, 
                    FontWeight = FontWeights.Bold, 
                    FontSize = 13, 
                    Foreground = Brushes.White,
                    TextTrimming = TextTrimming.CharacterEllipsis
                };
                var stationText = new TextBlock 
                { 
                    Text = $"Poste : {item.StationCode}", 
                    FontSize = 10, 
                    Foreground = (SolidColorBrush)new BrushConverter().ConvertFromString("#64748B")!
                };
                nameStack.Children.Add(prodNameText);
                nameStack.Children.Add(stationText);
                Grid.SetColumn(nameStack, 1);
                itemGrid.Children.Add(nameStack);

                // Only the exact status READY shows the done state; PENDING, IN_PREPARATION or
                // anything else shows the to-do label.
                var itemStatusBtn = new Button
                {
                    Content = item.ItemStatus == "READY" ? "✓ Prêt" : "À Faire",
                    Background = item.ItemStatus == "READY" ? 
                                 (SolidColorBrush)new BrushConverter().ConvertFromString("#10B981")! : 
                                 (SolidColorBrush)new BrushConverter().ConvertFromString("#334155")!,
                    Foreground = Brushes.White,
                    FontSize = 10,
                    FontWeight = FontWeights.Bold,
                    Height = 26,
                    Cursor = Cursors.Hand
                };
                // The handler captures this refresh's card and item objects; the next rebuild
                // replaces them with fresh ones.
                itemStatusBtn.Click += (s, e) => ToggleItemStatus(card, item);
                Grid.SetColumn(itemStatusBtn, 2);
                itemGrid.Children.Add(itemStatusBtn);

                itemsStack.Children.Add(itemGrid);
            }

            Grid.SetRow(itemsStack, 1);
            mainGrid.Children.Add(itemsStack);

            // 3. Footer de la carte avec bouton de transition de statut serveur
            var footerBorder = new Border
            {
                Background = (SolidColorBrush)new BrushConverter().ConvertFromString("#070D1B")!,
                CornerRadius = new CornerRadius(0, 0, 10, 10),
                Padding = new Thickness(10, 8, 10, 8)
            };

            // READY shows the served button, IN_PREPARATION the ready button, and every other
            // shown status, such as CONFIRMED, PAID or DRAFT, the start-preparation button. All
            // three use the KdsActionBtn style found through the window's resource lookup.
            if (card.Status == "READY")
            {
                // État Prêt -> livrer à table !
                var readyBtn = new Button
                {
                    Content = "🍽️ Marquer comme Servi (Clôturer)",
                    Background = (SolidColorBrush)new BrushConverter().ConvertFromString("#059669")!,
                    Foreground = Brushes.White,
                    FontWeight = FontWeights.Bold,
                    Height = 38,
                    Style = (Style)FindResource("KdsActionBtn")
                };
                readyBtn.Click += (s, e) => MarkOrderServed(card.OrderId);
                footerBorder.Child = readyBtn;
            }
            else if (card.Status == "IN_PREPARATION")
            {
                // En préparation -> marquer prêt
                var prepDoneBtn = new Button
                {
                    Content = "✓ TERMINÉ (COMMANDE PRÊTE)",
                    Background = (SolidColorBrush)new BrushConverter().ConvertFromString("#10B981")!,
                    Foreground = Brushes.White,
                    FontWeight = FontWeights.ExtraBold,
                    Height = 38,
                    Style = (Style)FindResource("KdsActionBtn")
                };
                prepDoneBtn.Click += (s, e) => MarkOrderReady(card.OrderId);
                footerBorder.Child = prepDoneBtn;
            }
            else
            {
                // Confirmé -> mettre en préparation
                var startPrepBtn = new Button
                {
                    Content = "⏳ PRISE EN CHARGE (PRÉPARATION)",
                    Background = (SolidColorBrush)new BrushConverter().ConvertFromString("#2563EB")!,
                    Foreground = Brushes.White,
                    FontWeight = FontWeights.Bold,
                    Height = 38,
                    Style = (Style)FindResource("KdsActionBtn")
                };
                startPrepBtn.Click += (s, e) => MarkOrderInPreparation(card.OrderId);
                footerBorder.Child = startPrepBtn;
            }

            // The footer goes in the fixed 56-pixel third row so the action button keeps a
            // constant place at the card bottom.
            Grid.SetRow(footerBorder, 2);
            mainGrid.Children.Add(footerBorder);

            mainBorder.Child = mainGrid;
            return mainBorder;
        }

        /// <summary>
        /// Flips one item between READY and IN_PREPARATION, with any non-READY status going to
        /// READY, then either marks the whole order ready or just refreshes. Setting an item back
        /// from READY does not change the order's own status.
        /// </summary>
        private void ToggleItemStatus(KdsOrderCard card, KdsOrderItemDisplay item)
        {
            try
            {
                // Example: PENDING becomes READY, READY becomes IN_PREPARATION.
                string nextStatus = item.ItemStatus == "READY" ? "IN_PREPARATION" : "READY";

                using var conn = _dbContext.CreateConnection();
                conn.Execute("UPDATE order_items SET item_status = @status WHERE id = @id;", 
                             new { status = nextStatus, id = item.Id });

                // Updates the in-memory copy so the All check below sees the new value without
                // reloading.
                item.ItemStatus = nextStatus;

                // Automatiquement, si TOUS les plats de la commande sont Prêts → la commande passe Ready
                bool allReady = card.Items.All(i => i.ItemStatus == "READY") &&
                                conn.ExecuteScalar<int>("SELECT COUNT(*) FROM order_items WHERE order_id = @id AND (item_status IS NULL OR item_status <> 'READY');",
                                                        new { id = card.OrderId }) == 0;
                if (allReady)
                {
                    // MarkOrderReady refreshes by itself, so only the other branch calls
                    // RefreshKdsOrders.
                    MarkOrderReady(card.OrderId);
                }
                else
                {
                    RefreshKdsOrders();
                }
            }
            catch { }
        }

        /// <summary>
        /// Sets the order to IN_PREPARATION and moves only PENDING items along, so items already
        /// marked READY keep their state. The event insert has its own try so a failure there still
        /// lets the panel refresh.
        /// </summary>
        private void MarkOrderInPreparation(string orderId)
        {
            try
            {
                using var conn = _dbContext.CreateConnection();
                conn.Execute("UPDATE orders SET status = 'IN_PREPARATION' WHERE id = @id;", new { id = orderId });
                conn.Execute("UPDATE order_items SET item_status = 'IN_PREPARATION' WHERE order_id = @id AND item_status = 'PENDING';", new { id = orderId });

                // Audit trail
                try
                {
                    // Each event row gets a new GUID as its id and a timestamp from SQLite's
                    // datetime('now'), which is UTC; user, role, device and the CONFIRMED to
                    // IN_PREPARATION statuses are fixed literals.
                    conn.Execute(@"
                        INSERT INTO order_events (id, order_id, user_id, user_name, role, device_id, action, old_status, new_status, notes, created_at)
                        VALUES (@eid, @oid, 'a0000002-0000-0000-0000-000000000002', 'Alex (Cuisinier)', 'COOK', 'POS-CUISINE-01', 'PRISE_EN_PREPARATION', 'CONFIRMED', 'IN_PREPARATION', 'Prise en charge cuisine par le chef', datetime('now'));",
                        new { eid = Guid.NewGuid().ToString(), oid = orderId });
                }
                catch { }

                RefreshKdsOrders();
            }
            catch { }
        }

        /// <summary>
        /// Sets the order and every one of its items to READY, including items hidden by the
        /// current filters. Reached from the footer button or automatically from ToggleItemStatus
        /// once all items are ready.
        /// </summary>
        private void MarkOrderReady(string orderId)
        {
            try
            {
                using var conn = _dbContext.CreateConnection();
                conn.Execute("UPDATE orders SET status = 'READY' WHERE id = @id;", new { id = orderId });
                conn.Execute("UPDATE order_items SET item_status = 'READY' WHERE order_id = @id;", new { id = orderId });

                // Audit trail
                try
                {
                    // Logs the READY transition as a fixed-value event in its own try, so a failed
                    // insert does not block the refresh.
                    conn.Execute(@"
                        INSERT INTO order_events (id, order_id, user_id, user_name, role, device_id, action, old_status, new_status, notes, created_at)
                        VALUES (@eid, @oid, 'a0000002-0000-0000-0000-000000000002', 'Alex (Cuisinier)', 'COOK', 'POS-CUISINE-01', 'COMMANDE_PRETE', 'IN_PREPARATION', 'READY', 'Preparation terminee - Commande prete a servir', datetime('now'));",
                        new { eid = Guid.NewGuid().ToString(), oid = orderId });
                }
                catch { }

                RefreshKdsOrders();
            }
            catch { }
        }

        /// <summary>
        /// Sets the order to SERVED with delivered_at stamped by SQLite and all its items to
        /// SERVED; since SERVED is in the query's exclusion list, the card disappears on the
        /// refresh below.
        /// </summary>
        private void MarkOrderServed(string orderId)
        {
            try
            {
                using var conn = _dbContext.CreateConnection();
                conn.Execute("UPDATE orders SET status = 'SERVED', delivered_at = datetime('now') WHERE id = @id;", new { id = orderId });
                conn.Execute("UPDATE order_items SET item_status = 'SERVED' WHERE order_id = @id;", new { id = orderId });

                // Audit trail
                try
                {
                    // Logs the delivery with fixed user, role and device values; failures are
                    // ignored so the refresh still runs.
                    conn.Execute(@"
                        INSERT INTO order_events (id, order_id, user_id, user_name, role, device_id, action, old_status, new_status, notes, created_at)
                        VALUES (@eid, @oid, 'a0000003-0000-0000-0000-000000000003', 'Sam (Serveur)', 'WAITER', 'POS-SERVEUR-01', 'COMMANDE_LIVREE', 'READY', 'SERVED', 'Commande servie a table / remise au client', datetime('now'));",
                        new { eid = Guid.NewGuid().ToString(), oid = orderId });
                }
                catch { }

                RefreshKdsOrders();
            }
            catch { }
        }

        /// <summary>
        /// Finds each card's time text by a fixed path: card Border, main Grid, Children[0] header
        /// Border, header Grid, Children[1] right StackPanel, Children[0] TextBlock. Each step is
        /// type- and count-checked, so an element of another shape is skipped instead of throwing.
        /// Only the text and its 15-minute colour change; border colours wait for the next rebuild.
        /// </summary>
        private void UpdateElapsedTimesOnCards()
        {
            foreach (var child in PanelKdsTicketsWrap.Children)
            {
                if (child is Border b && b.Tag is KdsOrderCard card)
                {
                    if (b.Child is Grid gridMain && gridMain.Children.Count > 0)
                    {
                        // The header border is the main grid's first child because
                        // CreateKdsOrderCardUI adds it before the item list and footer.
                        if (gridMain.Children[0] is Border headerB &&
                            headerB.Child is Grid headerG &&
                            headerG.Children.Count > 1)
                        {
                            if (headerG.Children[1] is StackPanel rightHeaderS &&
                                rightHeaderS.Children.Count > 0)
                            {
                                if (rightHeaderS.Children[0] is TextBlock timeTxt)
                                {
                                    timeTxt.Text = card.ElapsedFormatted;
                                    timeTxt.Foreground = card.ElapsedTime.TotalMinutes >= 15 ? 
                                                         (SolidColorBrush)new BrushConverter().ConvertFromString("#EF4444")! : 
                                                         (SolidColorBrush)new BrushConverter().ConvertFromString("#F59E0B")!;
                                }
                            }
                        }
                    }
                }
            }
        }
    }
}
