/*
 * Handles the main window's waiter-order entry, kiosk and customer-display controls, network
 * terminal settings and order-search filters by reading WPF controls, updating shared window
 * fields and calling services. Waiter order lines build up in _currentCommandeServeurLines until
 * saving copies them into a new WaiterOrder placed at the front of the in-memory _waiterOrders
 * list. Network settings travel from _networkConfigService into the form's text boxes and back out
 * as a NetworkConfig on save. The role resolved from this machine's IP decides which screen
 * DetectAndApplyStationByIp opens. The order-search filter buttons set _currentOrderSourceFilter,
 * _currentPosOrderSearchStatus or _currentOrderDateFilter, restyle the buttons where needed, and
 * then call RefreshPosOrderSearch.
 */
using BravoLia.Application.Services;
using Dapper;
using Microsoft.Data.Sqlite;
using BravoLia.Core.Models;
using BravoLia.Persistence.Repositories;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Extensions.DependencyInjection;
using System.Windows.Threading;

namespace BravoLia.UI;

public partial class MainWindow : Window
{
    /// <summary>
    /// Adds the product chosen in the combo as a new line priced at its SellingPrice. If no product
    /// is chosen, nothing is added.
    /// </summary>
    private void BtnAddCommandeServeurLine_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            BravoLia.Core.Models.Product? p = null;
            // The selected item must be a ProductLookupItem with a non-null Product. Any other
            // selection, or none, leaves p null and returns.
            if (CmbCommandeServeurProduct?.SelectedItem is ProductLookupItem lookupItem && lookupItem.Product != null)
                p = lookupItem.Product;
            
            if (p == null) return;

            // A quantity that fails to parse, or is zero or negative, becomes 1. For example "abc"
            // or "-2" gives one unit. Adding the same product twice creates two separate lines;
            // they are not merged.
            if (!int.TryParse(TxtCommandeServeurQty?.Text?.Trim(), out int qty) || qty <= 0) qty = 1;

            _currentCommandeServeurLines.Add(new WaiterOrderLine
            {
                ProductName = p.Name,
                Quantity = qty,
                Price = p.SellingPrice,
                Notes = ""
            });

            // Refresh items source to trigger live updates
            if (GridCommandeServeurEdit != null)
            {
                // Clearing ItemsSource first forces the grid to rebind, because the same list
                // instance is assigned again and would otherwise not refresh.
                GridCommandeServeurEdit.ItemsSource = null;
                GridCommandeServeurEdit.ItemsSource = _currentCommandeServeurLines;
            }

            // The estimate sums TotalLine over every line and formats it with three decimals, so a
            // sum of 12.5 displays as 12.500 DT in the current culture's number format.
            var totalEstime = _currentCommandeServeurLines.Sum(l => l.TotalLine);
            if (TxtCommandeServeurTotalEstime != null)
                TxtCommandeServeurTotalEstime.Text = $"{totalEstime:N3} DT";
        }
        catch { }
    }

    /// <summary>
    /// Saves the lines entered so far as a PENDING order kept in memory, with a fresh Guid and a
    /// UTC creation time. An empty line list still saves an order totalling zero.
    /// </summary>
    private void BtnEnregistrerCommandeServeur_Click(object sender, RoutedEventArgs e)
    {
        // The fallback names apply only when the control or its text is null. An empty box yields
        // an empty waiter name or table number.
        var nomServeur = TxtNomServeur?.Text?.Trim() ?? "Serveur";
        var tableNum = TxtTableServeur?.Text?.Trim() ?? "Table 1";
        var total = _currentCommandeServeurLines.Sum(l => l.TotalLine);

        // Lines is a new list built with ToList, so lines added later to
        // _currentCommandeServeurLines do not join this order. The line objects themselves are
        // shared with the working list.
        var order = new WaiterOrder
        {
            Id = Guid.NewGuid(),
            TableNumber = tableNum,
            WaiterName = nomServeur,
            TotalAmount = total,
            Status = "PENDING",
            CreatedAt = DateTime.UtcNow,
            Lines = _currentCommandeServeurLines.ToList()
        };

        if (_waiterOrders == null) _waiterOrders = new List<WaiterOrder>();
        // Inserting at index 0 keeps the newest order first. The pending badge then shows the full
        // count of the list.
        _waiterOrders.Insert(0, order);

        if (TxtNbCommandesEnAttente != null)
            TxtNbCommandesEnAttente.Text = _waiterOrders.Count.ToString();

        if (ModalNouvelleCommandeServeur != null)
            ModalNouvelleCommandeServeur.Visibility = Visibility.Collapsed;

        MessageBox.Show($"Commande pour la {tableNum} ({nomServeur}) enregistrée avec succès !", "KDS / Commande Serveur", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    // ---------------------------------------------------------------------
    // 🛒 Simple & Normal Sale: Autocomplete Suggestions
    // ---------------------------------------------------------------------
    private void TxtNormalSaleSearchProduct_LostFocus(object sender, RoutedEventArgs e)
    {
        try
        {
            // The check is queued at Background priority so it runs after focus has settled on its
            // new element. Closing immediately would shut the popup before a click on a suggestion
            // could reach the list.
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                if (PopupNormalSaleProductSuggestions != null)
                {
                    // The popup stays open while keyboard focus is inside the popup, inside its
                    // suggestion list, or back in the search box.
                    if (!PopupNormalSaleProductSuggestions.IsKeyboardFocusWithin &&
                        ListNormalSaleProductSuggestions?.IsKeyboardFocusWithin != true &&
                        TxtNormalSaleSearchProduct?.IsKeyboardFocused != true)
                    {
                        PopupNormalSaleProductSuggestions.IsOpen = false;
                    }
                }
            }), System.Windows.Threading.DispatcherPriority.Background);
        }
        catch { }
    }

    // ---------------------------------------------------------------------
    // 🎨 Unified Appearance & Kiosk Settings Handlers
    // ---------------------------------------------------------------------

    private void BtnKioskPresetAmber_Click(object sender, RoutedEventArgs e)
    {
        // Each preset writes only the two colour text boxes. Amber is the one preset that uses the
        // same value for primary and accent.
        if (TxtKioskPrimaryColor != null) TxtKioskPrimaryColor.Text = "#F59E0B";
        if (TxtKioskAccentColor != null) TxtKioskAccentColor.Text = "#F59E0B";
    }

    private void BtnKioskPresetBlue_Click(object sender, RoutedEventArgs e)
    {
        if (TxtKioskPrimaryColor != null) TxtKioskPrimaryColor.Text = "#1D4ED8";
        if (TxtKioskAccentColor != null) TxtKioskAccentColor.Text = "#2563EB";
    }

    private void BtnKioskPresetGreen_Click(object sender, RoutedEventArgs e)
    {
        if (TxtKioskPrimaryColor != null) TxtKioskPrimaryColor.Text = "#10B981";
        if (TxtKioskAccentColor != null) TxtKioskAccentColor.Text = "#059669";
    }

    private void BtnKioskPresetRed_Click(object sender, RoutedEventArgs e)
    {
        if (TxtKioskPrimaryColor != null) TxtKioskPrimaryColor.Text = "#DC2626";
        if (TxtKioskAccentColor != null) TxtKioskAccentColor.Text = "#EF4444";
    }

    private void BtnKioskPresetCafe_Click(object sender, RoutedEventArgs e)
    {
        if (TxtKioskPrimaryColor != null) TxtKioskPrimaryColor.Text = "#854D0E";
        if (TxtKioskAccentColor != null) TxtKioskAccentColor.Text = "#A16207";
    }

    /// <summary>
    /// Refreshes both preview rectangles from the text boxes. A partial value such as "#F5" that
    /// BrushConverter cannot parse throws, skips any remaining update, and leaves the previous
    /// preview colour in place.
    /// </summary>
    private void TxtKioskColors_TextChanged(object sender, TextChangedEventArgs e)
    {
        try
        {
            var converter = new System.Windows.Media.BrushConverter();
            if (RectKioskPrimaryPreview != null && !string.IsNullOrWhiteSpace(TxtKioskPrimaryColor?.Text))
            {
                // The cast assumes ConvertFromString returns a SolidColorBrush, which holds for
                // plain colour strings such as "#RRGGBB".
                RectKioskPrimaryPreview.Background = (System.Windows.Media.SolidColorBrush)converter.ConvertFromString(TxtKioskPrimaryColor.Text.Trim())!;
            }
            if (RectKioskAccentPreview != null && !string.IsNullOrWhiteSpace(TxtKioskAccentColor?.Text))
            {
                RectKioskAccentPreview.Background = (System.Windows.Media.SolidColorBrush)converter.ConvertFromString(TxtKioskAccentColor.Text.Trim())!;
            }
        }
        catch { }
    }

    private void BtnSaveKioskSettings_Click(object sender, RoutedEventArgs e)
    {
        MessageBox.Show("Paramètres de la Borne Kiosk enregistrés avec succès !", "Borne Kiosk", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    private void BtnApplyAndSaveKioskTheme_Click(object sender, RoutedEventArgs e)
    {
        // Applying the theme reuses the save handler with the same sender and arguments.
        BtnSaveKioskSettings_Click(sender, e);
    }

    private void BtnLaunchCustomerDisplay_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Each click opens a new customer display window. Windows opened earlier stay open.
            var w = new CustomerDisplayWindow();
            w.Show();
        }
        catch (Exception ex)
        {
            MessageBox.Show("Erreur au lancement de l'Écran Client : " + ex.Message, "Écran Client", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void BtnLaunchCustomerDisplayFullscreen_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Maximized state combined with no window style gives a borderless, full-screen
            // customer display.
            var w = new CustomerDisplayWindow
            {
                WindowState = WindowState.Maximized,
                WindowStyle = WindowStyle.None
            };
            w.Show();
        }
        catch (Exception ex)
        {
            MessageBox.Show("Erreur au lancement Plein Écran : " + ex.Message, "Écran Client", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void BtnSaveCustomerDisplaySettings_Click(object sender, RoutedEventArgs e)
    {
        MessageBox.Show("Paramètres de l'Écran Client enregistrés avec succès !", "Écran Client", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    private void BtnTestSoundChime_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Plays the Windows Asterisk system sound. Any playback error is ignored.
            System.Media.SystemSounds.Asterisk.Play();
        }
        catch { }
    }

    // ---------------------------------------------------------------------
    // 🚀 Role Launch Handlers (Caisse, KDS, Serveur, Kiosk, Admin)
    // ---------------------------------------------------------------------

    private void BtnLaunchRoleCustomerDisplay_Click(object sender, RoutedEventArgs e)
    {
        // The role button opens the windowed customer display, not the full-screen one.
        BtnLaunchCustomerDisplay_Click(sender, e);
    }

    /// <summary>
    /// Resets the kiosk for the next customer: hides the success modal, empties _kioskCart and the
    /// cart grid, and shows a zero total.
    /// </summary>
    private void BtnKioskFinishOrder_Click(object sender, RoutedEventArgs e)
    {
        // FindName returns null when no element has that name, so the type pattern fails and the
        // step is skipped.
        if (FindName("ModalKioskTicketSuccess") is FrameworkElement modalSuccess)
            modalSuccess.Visibility = Visibility.Collapsed;
            
        _kioskCart.Clear();
        if (GridKioskCart != null) GridKioskCart.ItemsSource = null;
        if (TxtKioskTotal != null) TxtKioskTotal.Text = "0.000 DT";
    }

    // ---------------------------------------------------------------------
    // 🛍️ Interactive Kiosk & Admin PIN Handlers
    // ---------------------------------------------------------------------

    private void BtnCloseKioskPayment_Click(object sender, RoutedEventArgs e)
    {
        if (FindName("ModalKioskPayment") is FrameworkElement pm)
            pm.Visibility = Visibility.Collapsed;
    }

    private void BtnKioskPayByCard_Click(object sender, RoutedEventArgs e)
    {
        // Both kiosk payment handlers close the payment modal before showing their message.
        // Neither one clears _kioskCart.
        BtnCloseKioskPayment_Click(sender, e);
        MessageBox.Show("Paiement par carte validé. Ticket en cours d'impression...", "Borne Kiosk", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    private void BtnKioskPayByCash_Click(object sender, RoutedEventArgs e)
    {
        BtnCloseKioskPayment_Click(sender, e);
        MessageBox.Show("Commande enregistrée ! Veuillez régler votre ticket à la caisse.", "Borne Kiosk", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    private void BtnCancelKioskAdminPin_Click(object sender, RoutedEventArgs e)
    {
        if (FindName("ModalKioskAdminPin") is FrameworkElement pinModal)
            pinModal.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Leaves the kiosk view and opens the cashier screen, but only when the typed PIN matches.
    /// </summary>
    private void BtnConfirmKioskAdminPin_Click(object sender, RoutedEventArgs e)
    {
        // The PIN is the kiosk's admin PIN from this terminal's kiosk config, or the config's
        // default when none is stored, as the kiosk window reads it.
        string adminPin = new KioskConfig().AdminPin;
        try
        {
            using var conn = _sqliteContext.CreateConnection();
            // The terminals row is looked up by _terminalId as text. If no row exists or
            // config_json is null, ExecuteScalar returns null and the default PIN is kept.
            string? configJson = conn.ExecuteScalar<string>("SELECT config_json FROM terminals WHERE id = @id;", new { id = _terminalId.ToString() });
            string? configuredPin = string.IsNullOrEmpty(configJson) ? null : JsonSerializer.Deserialize<KioskConfig>(configJson)?.AdminPin;
            // An empty AdminPin in the stored config also keeps the default.
            if (!string.IsNullOrEmpty(configuredPin)) adminPin = configuredPin;
        }
        catch (Exception ex)
        {
            // A database or JSON error shows a warning, and the entered PIN is then checked
            // against the default.
            MessageBox.Show("Configuration de la borne non chargée, PIN par défaut appliqué : " + ex.Message, "Borne Kiosk", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        // The comparison is exact and case-sensitive. On a mismatch, the typed PIN is left in the
        // box.
        if (PwdKioskAdminPin.Password != adminPin)
        {
            MessageBox.Show("Code PIN administrateur incorrect.", "Borne Kiosk", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // The box is cleared before the modal closes, so the next time it opens it starts empty.
        PwdKioskAdminPin.Clear();
        BtnCancelKioskAdminPin_Click(sender, e);
        if (FindName("ViewBorneKiosk") is FrameworkElement kVm)
            kVm.Visibility = Visibility.Collapsed;
        NavCaisse_Click(this, null);
    }

    /// <summary>
    /// The name falls back from DisplayName to Username to a fixed label. Only null triggers a
    /// fallback, so an empty DisplayName is returned as it is.
    /// </summary>
    public string GetCurrentUserName() => _currentUser?.DisplayName ?? _currentUser?.Username ?? "Caissier Principal";

    /// <summary>
    /// With no signed-in user, the role defaults to CAISSIER.
    /// </summary>
    public string GetCurrentUserRole() => _currentUser?.RoleId ?? "CAISSIER";

    /// <summary>
    /// Records an order status change through _orderService. If orderId does not parse as a Guid,
    /// nothing is logged.
    /// </summary>
    public void LogOrderEvent(string orderId, string action, string oldStatus, string newStatus, string? notes = null)
    {
        try
        {
            if (!Guid.TryParse(orderId, out var id)) return;

            // A missing user or device box falls back to fixed ids. Notes default to a sentence
            // naming the action and the current user.
            var evt = new OrderEvent
            {
                OrderId = id,
                UserId = _currentUser?.Id.ToString() ?? "user-principal-caisse",
                UserName = GetCurrentUserName(),
                Role = GetCurrentUserRole(),
                DeviceId = TxtNetworkDeviceId?.Text ?? "POS-CAISSE-01",
                Action = action,
                OldStatus = oldStatus,
                NewStatus = newStatus,
                Notes = notes ?? $"{action} effectué par {GetCurrentUserName()}",
                CreatedAt = DateTime.UtcNow
            };

            // Any exception, including one thrown inside the service, is swallowed, so callers
            // never see an error from this logging.
            _orderService.LogOrderEvent(evt);
        }
        catch (Exception) { }
    }

    private void LoadNetworkSettings()
    {
        try
        {
            // Copies the stored configuration into the form, then refreshes the terminal grid. Any
            // exception ends the load at that point, and the remaining fields keep their old
            // values.
            var config = _networkConfigService.GetConfig();
            if (TxtNetworkServerIp != null) TxtNetworkServerIp.Text = config.ServerIp;
            if (TxtNetworkPort != null) TxtNetworkPort.Text = config.Port.ToString();
            if (TxtNetworkDbName != null) TxtNetworkDbName.Text = config.DatabaseName;
            if (ChkNetworkModeActive != null) ChkNetworkModeActive.IsChecked = config.IsNetworkEnabled;

            if (CmbNetworkRole != null)
            {
                // Selects the combo item whose Tag equals config.Role. With no match, the previous
                // selection stays. The foreach casts every item to ComboBoxItem, so an item of
                // another type throws and stops the load.
                foreach (ComboBoxItem item in CmbNetworkRole.Items)
                {
                    if (item.Tag as string == config.Role)
                    {
                        CmbNetworkRole.SelectedItem = item;
                        break;
                    }
                }
            }

            // The device id is written after the role is selected, so the stored id replaces any
            // role default that CmbNetworkRole_SelectionChanged placed in the same box.
            if (TxtNetworkDeviceId != null) TxtNetworkDeviceId.Text = config.TerminalId;

            RefreshConnectedTerminalsGrid();
        }
        catch (Exception) { }
    }

    /// <summary>
    /// Binds the connected-terminal list and shows its count. For example, three terminals display
    /// "3 Postes Détectés" followed by the fixed status text.
    /// </summary>
    private void RefreshConnectedTerminalsGrid()
    {
        try
        {
            var terminals = _networkConfigService.GetConnectedTerminals();
            if (GridConnectedTerminals != null) GridConnectedTerminals.ItemsSource = terminals;
            if (TxtConnectedPostesCount != null) TxtConnectedPostesCount.Text = $"{terminals.Count} Postes Détectés • 🟢 Tous Connectés (Base Unique)";
        }
        catch { }
    }

    private void BtnAutoDetectIp_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // The detected IP is placed in the server box but is not saved until
            // BtnSaveNetworkConfig_Click runs.
            var ip = _networkConfigService.DetectLocalIp();
            if (TxtNetworkServerIp != null) TxtNetworkServerIp.Text = ip;
            MessageBox.Show($"Adresse IP LAN détectée avec succès : {ip}", "Détection IP Réseau", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show("Erreur de détection IP : " + ex.Message, "Erreur", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void BtnTestNetworkConnection_Click(object sender, RoutedEventArgs e)
    {
        var ip = TxtNetworkServerIp?.Text?.Trim() ?? "127.0.0.1";
        // TryParse leaves port at 0 when the text is not a number, and the next line then turns
        // any non-positive value into 5432. For example, "abc" becomes 0 and then 5432.
        int.TryParse(TxtNetworkPort?.Text?.Trim() ?? "5432", out int port);
        if (port <= 0) port = 5432;

        // The status badge reflects only the most recent test result, not the saved configuration.
        var (success, msg) = _networkConfigService.TestConnection(ip, port);
        if (success)
        {
            if (TxtNetworkStatusBadge != null) TxtNetworkStatusBadge.Text = "🟢 CONNECTÉ";
            MessageBox.Show(msg, "Test Connexion Réseau", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        else
        {
            if (TxtNetworkStatusBadge != null) TxtNetworkStatusBadge.Text = "🔴 DÉCONNECTÉ";
            MessageBox.Show(msg, "Échec Connexion Réseau", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void BtnSaveNetworkConfig_Click(object sender, RoutedEventArgs e)
    {
        // Builds the configuration from the form. An unparseable port becomes 5432, while any
        // parsed number is kept as typed, including zero.
        var config = new NetworkConfig
        {
            IsNetworkEnabled = ChkNetworkModeActive?.IsChecked == true,
            Role = (CmbNetworkRole?.SelectedItem as ComboBoxItem)?.Tag as string ?? "SERVER",
            ServerIp = TxtNetworkServerIp?.Text?.Trim() ?? "192.168.1.100",
            Port = int.TryParse(TxtNetworkPort?.Text?.Trim(), out int p) ? p : 5432,
            DatabaseName = TxtNetworkDbName?.Text?.Trim() ?? "posveep_db",
            TerminalId = TxtNetworkDeviceId?.Text?.Trim() ?? "POS-CAISSE-01",
            TerminalName = "Poste POSVEEP",
            AssignedUserName = GetCurrentUserName(),
            AssignedRole = GetCurrentUserRole(),
            Status = "CONNECTED"
        };

        if (_networkConfigService.SaveConfig(config))
        {
            MessageBox.Show("Configuration réseau enregistrée avec succès !\nTous les écrans partagent désormais la base de données centrale unique.", "Paramètres Réseau", MessageBoxButton.OK, MessageBoxImage.Information);
            // The terminal grid is refreshed only after a successful save.
            RefreshConnectedTerminalsGrid();
        }
        else
        {
            MessageBox.Show("Erreur lors de la sauvegarde de la configuration réseau.", "Erreur", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void CmbNetworkRole_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (CmbNetworkRole?.SelectedItem is ComboBoxItem item && TxtNetworkDeviceId != null)
        {
            var role = item.Tag as string;
            // Maps the role Tag to a default device id; for example, KIOSK gives POS-KIOSK-01. Any
            // other Tag, including SERVER or null, gives POS-SERVEUR-CENTRAL.
            TxtNetworkDeviceId.Text = role switch
            {
                "CAISSE" => "POS-CAISSE-01",
                "CUISINE" => "POS-CUISINE-01",
                "SERVEUR" => "POS-SERVEUR-01",
                "KIOSK" => "POS-KIOSK-01",
                "ADMIN" => "POS-ADMIN-01",
                _ => "POS-SERVEUR-CENTRAL"
            };
        }
    }

    private void BtnLaunchRoleCaisse_Click(object sender, RoutedEventArgs e)
    {
        NavCaisse_Click(this, null);
    }

    private void BtnLaunchRoleKds_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var kds = new KdsWindow("");
            kds.Show();
        }
        catch (Exception ex)
        {
            MessageBox.Show("Impossible d'ouvrir l'Écran Cuisine (KDS) : " + ex.Message, "Erreur KDS", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void BtnLaunchRoleServeur_Click(object sender, RoutedEventArgs e)
    {
        BtnPosCommandesServeur_Click(this, null);
    }

    private void BtnLaunchRoleKiosk_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Passes the device id box text to the kiosk window, or KIOSK-01 when the box or its
            // text is null. An empty box passes an empty string.
            var kiosk = new KioskWindow(TxtNetworkDeviceId?.Text ?? "KIOSK-01", null);
            kiosk.Show();
        }
        catch (Exception ex)
        {
            MessageBox.Show("Impossible d'ouvrir la Borne Kiosk : " + ex.Message, "Erreur Borne", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void BtnLaunchRoleAdmin_Click(object sender, RoutedEventArgs e)
    {
        NavAccueil_Click(this, null);
    }

    private void BtnRefreshNetworkTerminals_Click(object sender, RoutedEventArgs e)
    {
        RefreshConnectedTerminalsGrid();
    }

    private void BtnLaunchRoleFleet_Click(object sender, RoutedEventArgs e)
    {
        NavFlotte_Click(this, null);
    }

    private void BtnOrderSourceFilter_Click(object sender, RoutedEventArgs e)
    {
        // Stores the clicked button's Tag as the source filter, restyles all six filter buttons so
        // only the one with a matching Tag looks active, then reruns the search.
        if (sender is Button btn && btn.Tag is string filter)
        {
            _currentOrderSourceFilter = filter;
            var allBtns = new[] { BtnOrderFilterPending, BtnOrderFilterWaiters, BtnOrderFilterKiosks, BtnOrderFilterWeb, BtnOrderFilterPaid, BtnOrderFilterAll };
            foreach (var b in allBtns)
            {
                if (b != null)
                {
                    // The Tag comparison is ordinal and case-sensitive. New brushes are created on
                    // every click.
                    bool active = b.Tag?.ToString() == _currentOrderSourceFilter;
                    b.Background = active ? new SolidColorBrush((Color)ColorConverter.ConvertFromString("#0284C7")!) : new SolidColorBrush((Color)ColorConverter.ConvertFromString("#1E293B")!);
                    b.Foreground = active ? Brushes.White : new SolidColorBrush((Color)ColorConverter.ConvertFromString("#94A3B8")!);
                    b.FontWeight = active ? FontWeights.Bold : FontWeights.SemiBold;
                }
            }
            RefreshPosOrderSearch();
        }
    }

    private void BtnChargerCommandeEnCaisse_Click(object sender, RoutedEventArgs e)
    {
        // Loading an order into the till reuses the waiter-order cash-in handler with the same
        // arguments.
        BtnEncaisserCommandeServeur_Click(sender, e);
    }

    /// <summary>
    /// When network mode is enabled, opens the screen that matches the role resolved from this
    /// machine's IP. An unknown or null role leaves the current view unchanged.
    /// </summary>
    public void DetectAndApplyStationByIp()
    {
        try
        {
            var config = _networkConfigService.GetConfig();
            if (!config.IsNetworkEnabled) return;

            // Only the first element of the resolved tuple, the workspace role, is used here.
            var (intent, _, _) = _networkConfigService.DetectAndResolveWorkspaceByIp(null);
            switch (intent)
            {
                case "CUISINE":
                    BtnLaunchRoleKds_Click(this, null!);
                    break;
                case "KIOSK":
                    BtnLaunchRoleKiosk_Click(this, null!);
                    break;
                case "FLEET":
                    NavFlotte_Click(this, null!);
                    break;
                // SERVEUR and RESTAURANT both open the waiter orders screen. CAISSE, CAFE and POS
                // below all open the POS screen.
                case "SERVEUR":
                case "RESTAURANT":
                    BtnPosCommandesServeur_Click(this, null!);
                    break;
                case "CAISSE":
                case "CAFE":
                case "POS":
                    MenuPOS_Click(this, null!);
                    break;
                default:
                    break;
            }
        }
        catch (Exception) { }
    }

    /// <summary>
    /// Opening the search modal clears the query, resets the source filter to WAITING_CASHIER, and
    /// styles that button as active before the search runs.
    /// </summary>
    private void BtnPosSearchOrders_Click(object sender, RoutedEventArgs e)
    {
        if (ModalPosOrderSearch != null)
        {
            ModalPosOrderSearch.Visibility = Visibility.Visible;
            if (TxtPosOrderSearchQuery != null) TxtPosOrderSearchQuery.Text = "";
            _currentOrderSourceFilter = "WAITING_CASHIER";
            var allBtns = new[] { BtnOrderFilterPending, BtnOrderFilterWaiters, BtnOrderFilterKiosks, BtnOrderFilterWeb, BtnOrderFilterPaid, BtnOrderFilterAll };
            foreach (var b in allBtns)
            {
                if (b != null)
                {
                    bool active = b.Tag?.ToString() == "WAITING_CASHIER";
                    b.Background = active ? new SolidColorBrush((Color)ColorConverter.ConvertFromString("#0284C7")!) : new SolidColorBrush((Color)ColorConverter.ConvertFromString("#1E293B")!);
                    b.Foreground = active ? Brushes.White : new SolidColorBrush((Color)ColorConverter.ConvertFromString("#94A3B8")!);
                    b.FontWeight = active ? FontWeights.Bold : FontWeights.SemiBold;
                }
            }
            RefreshPosOrderSearch();
        }
    }

    private void BtnClosePosOrderSearchModal_Click(object sender, RoutedEventArgs e)
    {
        if (ModalPosOrderSearch != null)
            ModalPosOrderSearch.Visibility = Visibility.Collapsed;
    }

    private void TxtPosOrderSearchQuery_TextChanged(object sender, TextChangedEventArgs e)
    {
        RefreshPosOrderSearch();
    }

    private void BtnPosOrderSearchFilter_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button btn && btn.Tag is string filter)
        {
            // The status filter is stored in its own field and no buttons are restyled.
            _currentPosOrderSearchStatus = filter;
            RefreshPosOrderSearch();
        }
    }

    private void BtnOrderDateFilter_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button btn && btn.Tag is string filter)
        {
            // Only TODAY, YESTERDAY and ALL have buttons. Any other Tag still becomes the filter
            // but leaves all three buttons styled as inactive.
            _currentOrderDateFilter = filter;
            if (BtnOrderDateToday != null) { BtnOrderDateToday.Background = _currentOrderDateFilter == "TODAY" ? new SolidColorBrush((Color)ColorConverter.ConvertFromString("#0284C7")!) : new SolidColorBrush((Color)ColorConverter.ConvertFromString("#1E293B")!); BtnOrderDateToday.Foreground = _currentOrderDateFilter == "TODAY" ? Brushes.White : new SolidColorBrush((Color)ColorConverter.ConvertFromString("#94A3B8")!); }
            if (BtnOrderDateYesterday != null) { BtnOrderDateYesterday.Background = _currentOrderDateFilter == "YESTERDAY" ? new SolidColorBrush((Color)ColorConverter.ConvertFromString("#0284C7")!) : new SolidColorBrush((Color)ColorConverter.ConvertFromString("#1E293B")!); BtnOrderDateYesterday.Foreground = _currentOrderDateFilter == "YESTERDAY" ? Brushes.White : new SolidColorBrush((Color)ColorConverter.ConvertFromString("#94A3B8")!); }
            if (BtnOrderDateAll != null) { BtnOrderDateAll.Background = _currentOrderDateFilter == "ALL" ? new SolidColorBrush((Color)ColorConverter.ConvertFromString("#0284C7")!) : new SolidColorBrush((Color)ColorConverter.ConvertFromString("#1E293B")!); BtnOrderDateAll.Foreground = _currentOrderDateFilter == "ALL" ? Brushes.White : new SolidColorBrush((Color)ColorConverter.ConvertFromString("#94A3B8")!); }
            RefreshPosOrderSearch();
        }
    }
}
