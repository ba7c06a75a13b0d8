/*
 * Drives a customer-facing order board window: on load it reads display settings from
 * CustomerDisplayService, applies sound, branding and fullscreen preferences, then starts two
 * DispatcherTimers. The 1.5-second poll timer calls RefreshOrders, which fetches in-preparation
 * and ready orders using the current config, plays a chime when some orders newly became ready,
 * updates a connection indicator and rebuilds both card panels from scratch. The 1-second clock
 * timer updates the clock and decrements the countdown kept on each ready card between polls. The
 * config held in _config is shared by loading, polling and card building.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using BravoLia.Application;
using BravoLia.UI.Services;

namespace BravoLia.UI
{
    public partial class CustomerDisplayWindow : Window
    {
        /// <summary>
        /// Source of the display config and of the two order lists; every poll goes through it.
        /// </summary>
        private readonly CustomerDisplayService _displayService;
        /// <summary>
        /// Plays the ready chime; its enabled flag and volume are copied from the config on load.
        /// </summary>
        private readonly AudioNotificationService _audioService;
        private DispatcherTimer? _clockTimer;
        private DispatcherTimer? _pollTimer;
        /// <summary>
        /// Starts as a default config so polling and card building have settings even before Loaded
        /// runs or if loading the stored config throws.
        /// </summary>
        private CustomerDisplayConfig _config = new CustomerDisplayConfig();
        /// <summary>
        /// Tracks the current fullscreen mode so the button and F11 can flip it and Escape only
        /// acts while it is true.
        /// </summary>
        private bool _isFullscreen;

        public CustomerDisplayWindow()
        {
            // Must run first so the named XAML elements exist before any handler touches them.
            InitializeComponent();
            
            // Initialization of core engine components (DI fallback handled here)
            var context = App.ServiceProvider != null 
                ? (BravoLia.Persistence.SqliteDatabaseContext)App.ServiceProvider.GetService(typeof(BravoLia.Persistence.SqliteDatabaseContext))!
                : new BravoLia.Persistence.SqliteDatabaseContext();
            // When a provider exists but has no registration for the service, a new instance is
            // built on the resolved context; without a provider both the context and the service
            // are created locally.
            _displayService = App.ServiceProvider != null
                ? (CustomerDisplayService?)App.ServiceProvider.GetService(typeof(CustomerDisplayService)) ?? new CustomerDisplayService(context)
                : new CustomerDisplayService(context);
            _audioService = App.ServiceProvider != null
                ? (AudioNotificationService?)App.ServiceProvider.GetService(typeof(AudioNotificationService)) ?? new AudioNotificationService()
                : new AudioNotificationService();

            // Setup that touches named controls and starts timers is deferred to Loaded rather
            // than done in the constructor.
            Loaded += CustomerDisplayWindow_Loaded;
            Closing += CustomerDisplayWindow_Closing;
        }

        private void CustomerDisplayWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // Any exception in config loading or applying it jumps to the catch, which still
            // brings the board up with whatever config is in _config.
            try
            {
                // Load preferences
                _config = _displayService.GetConfig();

                // Apply audio configuration
                _audioService.IsEnabled = _config.IsSoundEnabled;
                // The volume is also passed explicitly to each chime call in RefreshOrders, so
                // both places read the same config value.
                _audioService.VolumePercent = _config.SoundVolume;

                // Apply brand configurations
                if (!string.IsNullOrWhiteSpace(_config.BrandTitle))
                {
                    // Blank or whitespace-only titles leave the XAML default text in place.
                    TxtBrandTitle.Text = _config.BrandTitle;
                }
                if (!string.IsNullOrWhiteSpace(_config.WelcomeSubtitle))
                {
                    // Same rule as the title: only a non-blank subtitle replaces the default.
                    TxtWelcomeSubtitle.Text = _config.WelcomeSubtitle;
                }

                // Set maximized fullscreen by default if configuration requests it
                if (_config.IsFullscreen)
                {
                    // Only turns fullscreen on; a false setting leaves the window in its
                    // XAML-defined style.
                    ToggleFullscreen(true);
                }

                // Start application timers
                StartTimers();

                // Load initial queue state
                RefreshOrders();
            }
            catch
            {
                // Fail gracefully
                if (_clockTimer == null)
                {
                    // The null check keeps timers from being started twice: if the exception came
                    // after StartTimers had already run, _clockTimer is set and no second pair of
                    // timers is created.
                    StartTimers();
                }
                // RefreshOrders catches its own errors, so calling it here cannot throw out of the
                // Loaded handler.
                RefreshOrders();
            }
        }

        /// <summary>
        /// Stopping both timers keeps their ticks from running against a window that is closing.
        /// </summary>
        private void CustomerDisplayWindow_Closing(object? sender, System.ComponentModel.CancelEventArgs e)
        {
            // Null-conditional because Closing can fire before Loaded has started the timers.
            _clockTimer?.Stop();
            _pollTimer?.Stop();
        }

        /// <summary>
        /// Each call creates new timers and overwrites the fields without stopping earlier ones,
        /// which is why the Loaded catch checks _clockTimer before calling it.
        /// </summary>
        private void StartTimers()
        {
            // Timer 1: Clock & ready card countdowns
            _clockTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            // DispatcherTimer ticks on the window's dispatcher thread, so these handlers can edit
            // controls directly.
            _clockTimer.Tick += (s, e) =>
            {
                // Uses the local machine time in 24-hour form, e.g. 14:05:09.
                TxtClock.Text = DateTime.Now.ToString("HH:mm:ss");
                // Runs once per second, so a ready card showing 30s reaches 0 after thirty ticks
                // unless a poll replaces it first.
                UpdateCardCountdowns();
            };
            _clockTimer.Start();

            // Timer 2: Polling for order changes
            _pollTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(1500) };
            // Polling every 1.5 seconds means each ready card is rebuilt with fresh service data
            // at that rate, between the one-second countdown ticks.
            _pollTimer.Tick += (s, e) =>
            {
                RefreshOrders();
            };
            _pollTimer.Start();
        }

        /// <summary>
        /// Public so other code can force an immediate refresh outside the poll cycle. Any
        /// exception from the service call or rendering switches the indicator to the offline
        /// style; cards already on screen stay as they were unless rendering had begun clearing
        /// them.
        /// </summary>
        public void RefreshOrders()
        {
            try
            {
                // The config is passed in so the service applies its current settings; the third
                // value lists orders that became ready since the previous call.
                var (inPrepOrders, readyOrders, newReadyIds) = _displayService.GetCustomerOrders(_config);

                // Play sound if new orders became ready
                if (newReadyIds.Count > 0 && _config.IsSoundEnabled)
                {
                    // The chime plays once per poll however many orders became ready, and before
                    // the panels are redrawn.
                    _audioService.PlayOrderReadyChime(_config.SoundVolume);
                }

                // Update LAN status indicators to Green
                BorderLanStatus.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#064E3B")!);
                // Reached only after the service call succeeded, so the indicator shows connected
                // whenever data was actually fetched.
                BorderLanStatus.BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#10B981")!);
                DotLanStatus.Fill = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#34D399")!);
                TxtLanStatus.Text = "RESEAU LAN CONNECTE";
                TxtLanStatus.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#6EE7B7")!);

                // Render queues
                RenderInPrepOrders(inPrepOrders);
                // In-preparation orders are drawn before ready ones; each panel is independently
                // cleared and refilled.
                RenderReadyOrders(readyOrders);
            }
            catch
            {
                // Indicate offline status
                BorderLanStatus.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#78350F")!);
                // The offline style is applied on every failed poll and replaced by the connected
                // style on the next successful one.
                BorderLanStatus.BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#F59E0B")!);
                DotLanStatus.Fill = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FBBF24")!);
                TxtLanStatus.Text = "CONNEXION AU SERVEUR...";
                TxtLanStatus.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FDE68A")!);
            }
        }

        /// <summary>
        /// Rebuilds the panel on every poll; no card is reused between calls.
        /// </summary>
        private void RenderInPrepOrders(List<CustomerOrderCardViewModel> orders)
        {
            // Example: three orders give "3 EN COURS"; an empty list gives "0 EN COURS" plus the
            // empty-state element.
            TxtInPrepCount.Text = $"{orders.Count} EN COURS";
            // Cleared before the empty check so an empty list also removes the previous poll's
            // cards.
            PanelInPrepCards.Children.Clear();

            // Empty lists show the placeholder and skip card creation.
            if (orders.Count == 0)
            {
                EmptyInPrepState.Visibility = Visibility.Visible;
                return;
            }

            // Hidden again whenever at least one order exists, undoing the placeholder from an
            // earlier empty poll.
            EmptyInPrepState.Visibility = Visibility.Collapsed;

            foreach (var o in orders)
            {
                var card = CreateInPrepCardUI(o);
                PanelInPrepCards.Children.Add(card);
            }
        }

        /// <summary>
        /// Mirrors RenderInPrepOrders for ready orders; replacing the cards also replaces the view
        /// models whose countdowns UpdateCardCountdowns decrements.
        /// </summary>
        private void RenderReadyOrders(List<CustomerOrderCardViewModel> orders)
        {
            // Example: two ready orders give "2 PRETE(S)".
            TxtReadyCount.Text = $"{orders.Count} PRETE(S)";
            // Clearing drops the old cards along with their Tag models, so the countdown shown
            // after a poll comes from the service again.
            PanelReadyCards.Children.Clear();

            if (orders.Count == 0)
            {
                EmptyReadyState.Visibility = Visibility.Visible;
                return;
            }

            EmptyReadyState.Visibility = Visibility.Collapsed;

            foreach (var o in orders)
            {
                var card = CreateReadyCardUI(o);
                PanelReadyCards.Children.Add(card);
            }
        }

        /// <summary>
        /// Builds one fixed-width card as a vertical stack: header badges, ticket number, optional
        /// table and waiter badges, then a status block.
        /// </summary>
        private Border CreateInPrepCardUI(CustomerOrderCardViewModel o)
        {
            // Width 280 keeps every in-preparation card the same size regardless of content.
            var card = new Border
            {
                Width = 280,
                Margin = new Thickness(6, 8, 6, 8),
                Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#111F42")!),
                BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#1E3A8A")!),
                BorderThickness = new Thickness(2),
                CornerRadius = new CornerRadius(14),
                Padding = new Thickness(14)
            };

            var stack = new StackPanel();

            // Badge: Sur Place or Emporter + Priority Badges
            var headerGrid = new Grid { Margin = new Thickness(0, 0, 0, 8) };
            // The star column takes the remaining width so the service badge sits left and the
            // auto-sized priority badge hugs the right edge.
            headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            // Takeout and dine-in orders differ in both background and label.
            var serviceBadgeBorder = new Border
            {
                Background = o.IsTakeout ? new SolidColorBrush((Color)ColorConverter.ConvertFromString("#854D0E")!) : new SolidColorBrush((Color)ColorConverter.ConvertFromString("#1E293B")!),
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(8, 3, 8, 3),
                HorizontalAlignment = HorizontalAlignment.Left
            };
            serviceBadgeBorder.Child = new TextBlock
            {
                Text = o.IsTakeout ? "🛍\uFE0F A Emporter" : "🍽\uFE0F Sur Place",
                FontSize = 11,
                FontWeight = FontWeights.Bold,
                Foreground = Brushes.White
            };
            // Column 0 is the star-width column.
            Grid.SetColumn(serviceBadgeBorder, 0);
            headerGrid.Children.Add(serviceBadgeBorder);

            // Priority badge
            if (!string.IsNullOrEmpty(o.PriorityBadge))
            {
                // Only built when the order carries a non-empty priority label; otherwise column 1
                // stays empty and collapses to zero width.
                var prioBorder = new Border
                {
                    Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#991B1B")!),
                    CornerRadius = new CornerRadius(6),
                    Padding = new Thickness(8, 3, 8, 3),
                    HorizontalAlignment = HorizontalAlignment.Right
                };
                prioBorder.Child = new TextBlock
                {
                    Text = o.PriorityBadge,
                    FontSize = 10,
                    FontWeight = FontWeights.ExtraBold,
                    Foreground = Brushes.White
                };
                // Column 1 is the auto-width column, keeping this badge right-aligned.
                Grid.SetColumn(prioBorder, 1);
                headerGrid.Children.Add(prioBorder);
            }

            // The header is always added, even when it holds only the service badge.
            stack.Children.Add(headerGrid);

            // Ticket Number Title
            var ticketText = new TextBlock
            {
                Text = o.FormattedTicketNumber,
                FontSize = 38,
                FontWeight = FontWeights.ExtraBold,
                Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#38BDF8")!),
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 4, 0, 4)
            };
            // The number text is taken as already formatted from the view model.
            stack.Children.Add(ticketText);

            // Metadata row
            var metaStack = new StackPanel 
            { 
                Orientation = Orientation.Horizontal, 
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 0, 0, 8)
            };

            // Shown only when the config allows table display and the order has a non-blank table
            // number.
            if (_config.ShowTable && !string.IsNullOrWhiteSpace(o.TableNumber))
            {
                // Shares the waiter badge's styling so both read as one metadata row.
                var tableBadge = new Border
                {
                    Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#1E293B")!),
                    CornerRadius = new CornerRadius(4),
                    Padding = new Thickness(6, 2, 6, 2),
                    Margin = new Thickness(2, 0, 2, 0)
                };
                // Example: table number "12" renders as "Table 12".
                tableBadge.Child = new TextBlock
                {
                    Text = $"Table {o.TableNumber}",
                    FontSize = 11,
                    FontWeight = FontWeights.SemiBold,
                    Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#CBD5E1")!)
                };
                // Added before the waiter badge, so the table always appears on the left.
                metaStack.Children.Add(tableBadge);
            }

            // Controlled independently of the table badge by its own config flag.
            if (_config.ShowServer && !string.IsNullOrWhiteSpace(o.WaiterName))
            {
                // Built only for orders with a non-blank waiter name.
                var waiterBadge = new Border
                {
                    Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#1E293B")!),
                    CornerRadius = new CornerRadius(4),
                    Padding = new Thickness(6, 2, 6, 2),
                    Margin = new Thickness(2, 0, 2, 0)
                };
                // The name is shown after a fixed label prefix.
                waiterBadge.Child = new TextBlock
                {
                    Text = $"Serveur : {o.WaiterName}",
                    FontSize = 11,
                    FontWeight = FontWeights.SemiBold,
                    Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#94A3B8")!)
                };
                // Appended after any table badge in the horizontal row.
                metaStack.Children.Add(waiterBadge);
            }

            // Keeps an empty row and its bottom margin out of the card when neither badge applies.
            if (metaStack.Children.Count > 0)
            {
                stack.Children.Add(metaStack);
            }

            // Progress pipeline
            var pipeBorder = new Border
            {
                Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#0B132B")!),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(10, 8, 10, 8),
                Margin = new Thickness(0, 4, 0, 0)
            };
            // Holds the status line above the progress line.
            var pipeStack = new StackPanel();
            // Only the exact status "CONFIRMED" gets the transmitted label; every other status
            // shows the in-preparation label.
            var statusText = new TextBlock
            {
                Text = o.Status == "CONFIRMED" ? "● Commande transmise" : "👨\u200D🍳 En cours de préparation",
                FontSize = 11,
                FontWeight = FontWeights.Bold,
                Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#38BDF8")!),
                HorizontalAlignment = HorizontalAlignment.Center
            };
            // The progress line text is a fixed literal and does not change with the order's
            // status.
            var pipeText = new TextBlock
            {
                Text = "✓â”€â”€â”€â”€✓â”€â”€â”€â”€â—\u008Fâ”€â”€â”€â”€â—‹",
                FontFamily = new FontFamily("Consolas"),
                FontSize = 13,
                FontWeight = FontWeights.Bold,
                Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#60A5FA")!),
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 3, 0, 0)
            };
            // Status text comes first, progress line second.
            pipeStack.Children.Add(statusText);
            pipeStack.Children.Add(pipeText);
            // The pipeline block is always the last element on an in-preparation card.
            pipeBorder.Child = pipeStack;
            stack.Children.Add(pipeBorder);

            // The assembled stack becomes the card's only child.
            card.Child = stack;
            return card;
        }

        /// <summary>
        /// Builds a ready card whose last stack element must stay the countdown block, because
        /// UpdateCardCountdowns finds the text by taking the final child.
        /// </summary>
        private Border CreateReadyCardUI(CustomerOrderCardViewModel o)
        {
            // Same size as in-preparation cards, with a slightly thicker border.
            var card = new Border
            {
                Width = 280,
                Margin = new Thickness(6, 8, 6, 8),
                Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#064E3B")!),
                BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#10B981")!),
                BorderThickness = new Thickness(2.5),
                CornerRadius = new CornerRadius(14),
                Padding = new Thickness(14),
                Tag = o // Store model for live countdown updates
            };

            // Children are added in a fixed order; the countdown block is appended last.
            var stack = new StackPanel();

            // Ready badge
            var readyBadge = new Border
            {
                Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#059669")!),
                CornerRadius = new CornerRadius(20),
                Padding = new Thickness(12, 4, 12, 4),
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 0, 0, 4)
            };
            // The banner text is the same for every ready order.
            readyBadge.Child = new TextBlock
            {
                Text = "🔔 COMMANDE PRÊTE !",
                FontSize = 12,
                FontWeight = FontWeights.ExtraBold,
                Foreground = Brushes.White
            };
            // First child of the stack, ahead of the ticket number.
            stack.Children.Add(readyBadge);

            // Ticket Number
            var ticketText = new TextBlock
            {
                Text = o.FormattedTicketNumber,
                FontSize = 44,
                FontWeight = FontWeights.ExtraBold,
                Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#34D399")!),
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 4, 0, 4)
            };
            // Second child of the stack.
            stack.Children.Add(ticketText);

            // Location Info
            var infoText = new TextBlock
            {
                Text = o.IsTakeout ? "Comptoir de Retrait" : (string.IsNullOrWhiteSpace(o.TableNumber) ? "Comptoir Client" : $"Service Table {o.TableNumber}"),
                FontSize = 13,
                FontWeight = FontWeights.Bold,
                Foreground = Brushes.White,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 0, 0, 8)
            };
            // Always present, so the countdown index does not depend on it.
            stack.Children.Add(infoText);

            // Payment status
            if (_config.ShowPaymentStatus)
            {
                // Paid and unpaid orders differ in background as well as text.
                var payBorder = new Border
                {
                    Background = o.IsPaid ? new SolidColorBrush((Color)ColorConverter.ConvertFromString("#047857")!) : new SolidColorBrush((Color)ColorConverter.ConvertFromString("#B45309")!),
                    CornerRadius = new CornerRadius(6),
                    Padding = new Thickness(8, 3, 8, 3),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Margin = new Thickness(0, 0, 0, 6)
                };
                // The label switches on IsPaid alone.
                payBorder.Child = new TextBlock
                {
                    Text = o.IsPaid ? "✓ Payée" : "⚠\uFE0F\u008F Paiement en caisse requis",
                    FontSize = 10,
                    FontWeight = FontWeights.Bold,
                    Foreground = Brushes.White
                };
                // Added only when the payment flag is set in the config.
                stack.Children.Add(payBorder);
            }

            // Countdown
            var countdownBorder = new Border
            {
                Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#022C22")!),
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(8, 4, 8, 4),
                Margin = new Thickness(0, 4, 0, 0)
            };
            // The initial text uses the service's value; later ticks rewrite it in the same
            // format.
            var countdownText = new TextBlock
            {
                Name = "TxtCountdown",
                Text = $"⏱ Retrait en cours ({o.SecondsRemaining}s)",
                FontSize = 10,
                FontWeight = FontWeights.SemiBold,
                Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#6EE7B7")!),
                HorizontalAlignment = HorizontalAlignment.Center
            };
            // UpdateCardCountdowns requires this TextBlock to be the border's direct child.
            countdownBorder.Child = countdownText;
            // Appended last, satisfying the rule relied on by the countdown update.
            stack.Children.Add(countdownBorder);

            // The card's Tag already holds the model needed for later updates.
            card.Child = stack;
            return card;
        }

        /// <summary>
        /// Walks the ready panel once per second, identifying ready cards by their Tag model rather
        /// than by name lookup.
        /// </summary>
        private void UpdateCardCountdowns()
        {
            // Tick every ready card element visually
            foreach (UIElement child in PanelReadyCards.Children)
            {
                // Elements that are not Borders carrying a view model are skipped.
                if (child is Border card && card.Tag is CustomerOrderCardViewModel o)
                {
                    // Local visual countdown
                    if (o.SecondsRemaining > 0)
                    {
                        // Mutates the shared view model, floored at zero: 2 becomes 1 then 0 and
                        // then stays 0 on later ticks.
                        o.SecondsRemaining--;
                    }

                    // Guards against a card whose child is missing or empty.
                    if (card.Child is StackPanel stack && stack.Children.Count > 0)
                    {
                        // Last child will be the countdown border
                        var lastChild = stack.Children[stack.Children.Count - 1];
                        // Text is rewritten only if the last child has the expected
                        // Border-with-TextBlock shape.
                        if (lastChild is Border countBorder && countBorder.Child is TextBlock txt)
                        {
                            // Same format as at card creation, so the text stays the same apart
                            // from the number.
                            txt.Text = $"⏱ Retrait en cours ({o.SecondsRemaining}s)";
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Sets the mode explicitly instead of flipping it, so callers pass the target state.
        /// </summary>
        private void ToggleFullscreen(bool enable)
        {
            // Recorded first so the button and key handlers read the new mode.
            _isFullscreen = enable;
            if (_isFullscreen)
            {
                // Restoring to Normal before removing the frame and maximizing again makes the
                // maximized size get computed for a borderless window.
                this.WindowState = WindowState.Normal;
                this.WindowStyle = WindowStyle.None;
                this.WindowState = WindowState.Maximized;
                // Keeps the board above other windows while in fullscreen.
                this.Topmost = true;
                // The button text names the key that leaves fullscreen.
                this.BtnToggleFullscreen.Content = "✕ Quitter Plein Écran (Esc)";
            }
            else
            {
                // Cleared first so the restored window can fall behind others again.
                this.Topmost = false;
                this.WindowStyle = WindowStyle.SingleBorderWindow;
                this.WindowState = WindowState.Normal;
                // The button label switches back to the enter-fullscreen text.
                this.BtnToggleFullscreen.Content = "â›¶ Plein Écran (F11)";
            }
        }

        /// <summary>
        /// Flips whichever mode is current.
        /// </summary>
        private void BtnToggleFullscreen_Click(object sender, RoutedEventArgs e)
        {
            // Same toggle as F11.
            ToggleFullscreen(!_isFullscreen);
        }

        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            // F11 toggles in both directions.
            if (e.Key == Key.F11)
            {
                ToggleFullscreen(!_isFullscreen);
                // Marking the key handled stops further processing of this key press.
                e.Handled = true;
            }
            else if (e.Key == Key.Escape && _isFullscreen)
            {
                // Escape only exits fullscreen; in windowed mode it falls through unhandled.
                ToggleFullscreen(false);
                e.Handled = true;
            }
        }
    }
}
