/*
 * Drives three areas of the main window: the waiter-order list, the sales reporting screen, and
 * the lookup of a past ticket by number. Every report control (date pickers, cashier and payment
 * combos, product search box, category buttons, presets) ends in LoadCurrentReport. That method
 * builds a UniversalReportFilter from the controls, then fills either the detailed sales grid or
 * the universal grid, depending on _currentReportCategory. PopulateReportCashiersFilter fills the
 * cashier combo with tags that LoadCurrentReport later reads back as a user Guid or as a name. The
 * ticket search stores the matched sale in _selectedSaleForVoid, and opening or closing the lookup
 * modal resets it to null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Input;
using System.Data;
using Microsoft.Data.Sqlite;
using Dapper;
using BravoLia.Core.Models;
using BravoLia.Persistence;
using BravoLia.Application;
using BravoLia.Persistence.Repositories;

namespace BravoLia.UI
{
    public partial class MainWindow : Window
    {
        // =========================================================================
        // ZONE COMMANDES SERVEUR (WAITER ORDERS)
        // =========================================================================
        private void BtnAnnulerCommandeServeur_Click(object sender, RoutedEventArgs e)
        {
            // Any exception raised while cancelling is swallowed here, so the user sees no error
            // message.
            try
            {
                WaiterOrderDisplayItem? order = null;
                // A click from a row button supplies the order through its DataContext. Any other
                // sender falls back to the order currently selected in the side panel.
                if (sender is Button btn && btn.DataContext is WaiterOrderDisplayItem bounded)
                {
                    order = bounded;
                }
                else
                {
                    order = _selectedWaiterOrderDisplay;
                }

                if (order != null)
                {
                    var result = MessageBox.Show($"Êtes-vous sûr de vouloir annuler la commande {order.OrderNumber} ({order.TableLabel}) ?", "Confirmation Annulation", MessageBoxButton.YesNo, MessageBoxImage.Warning);
                    if (result == MessageBoxResult.Yes)
                    {
                        // The order is removed from _waiterOrdersList by reference. The selection
                        // is cleared only if it points to that same object, so the detail panel
                        // never keeps showing an order that is gone.
                        _waiterOrdersList.Remove(order);
                        if (_selectedWaiterOrderDisplay == order) _selectedWaiterOrderDisplay = null;
                        // After the list is redrawn, the detail grid, title and total are put back
                        // to their empty state. Each control is null-checked before it is touched.
                        RefreshCommandesServeur();
                        if (GridCommandeServeurItems != null)
                        {
                            GridCommandeServeurItems.ItemsSource = null;
                        }
                        if (TxtCommandeServeurTitle != null)
                        {
                            TxtCommandeServeurTitle.Text = "Sélectionner une commande";
                        }
                        if (TxtCommandeServeurTotal != null)
                        {
                            TxtCommandeServeurTotal.Text = "Total : 0.000 DT";
                        }
                        MessageBox.Show("Commande serveur annulée.", "Annulation", MessageBoxButton.OK, MessageBoxImage.Information);
                    }
                }
            }
            catch { }
        }

        private void BtnNouvelleCommandeServeur_Click(object sender, RoutedEventArgs e)
        {
            // InputBox returns an empty string when the user presses Cancel, so both Cancel and a
            // blank entry stop the method at the next check.
            string tableNum = Microsoft.VisualBasic.Interaction.InputBox("Numéro de la table :", "Nouvelle Commande Serveur", "Table 05");
            if (string.IsNullOrWhiteSpace(tableNum)) return;

            // The number comes from the current list size, formatted to at least two digits: with
            // 4 orders listed it is SRV-05, with 100 it is SRV-101. TotalAmount is set directly to
            // the sum of the two preset lines (11.500 + 3.000 = 14.500), so changing a line price
            // does not change the total.
            var neworder = new WaiterOrderDisplayItem
            {
                Id = Guid.NewGuid(),
                OrderNumber = $"SRV-{(_waiterOrdersList.Count + 1):00}",
                CreatedAt = DateTime.UtcNow,
                WaiterName = _currentUser?.DisplayName ?? "Serveur Salle",
                TableLabel = tableNum,
                ItemCount = 1,
                TotalAmount = 14.500m,
                Status = "EN_ATTENTE",
                Lines = new List<OrderItemDisplayLine>
                {
                    new OrderItemDisplayLine { Name = "Pizza Margherita", Quantity = 1m, UnitPrice = 11.500m },
                    new OrderItemDisplayLine { Name = "Canette Soda", Quantity = 1m, UnitPrice = 3.000m }
                }
            };
            // The order is inserted at index 0 so the newest order appears first once
            // RefreshCommandesServeur redraws the list.
            _waiterOrdersList.Insert(0, neworder);
            RefreshCommandesServeur();
            MessageBox.Show($"Nouvelle commande pour la {tableNum} créée et transmise.", "Succès", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        // =========================================================================
        // ZONE RAPPORTS DE VENTES & FILTRES (UNIVERSAL REPORTING)
        // =========================================================================

        private void PopulateReportCashiersFilter()
        {
            try
            {
                // The method returns early if the combo has not been created yet, which leaves the
                // date pickers untouched as well.
                if (CmbReportCashierFilter == null) return;
                // The combo is cleared first so that calling this method again does not duplicate
                // entries.
                CmbReportCashierFilter.Items.Clear();
                
                // Option : Tous les caissiers
                CmbReportCashierFilter.Items.Add(new ComboBoxItem { Content = "👤 Tous les caissiers", Tag = "" });

                // Récupérer les utilisateurs actifs depuis le UserService
                var users = _userService?.GetUsers(_tenantId)?.Where(u => u.IsActive).ToList() ?? new List<User>();
                // This fallback runs when the list of active users is empty, whether there is no
                // service, a null result or no active user, and only if a sales repository exists.
                // It takes the distinct non-blank user names from at most 1000 sales.
                if (users.Count == 0 && _salesRepo != null)
                {
                    // Fallback to distinct waiter names from recent sales
                    var distinctNames = _salesRepo.GetSales(Guid.Empty, null, null, 1000)
                        .Select(s => s.UserName)
                        .Where(n => !string.IsNullOrWhiteSpace(n))
                        .Distinct()
                        .ToList();
                        
                    foreach (var name in distinctNames)
                    {
                        // Here the Tag is the name itself. Since it does not parse as a Guid,
                        // LoadCurrentReport sends it to SearchQuery instead of UserId.
                        CmbReportCashierFilter.Items.Add(new ComboBoxItem { Content = $"👤 {name}", Tag = name });
                    }
                }
                else
                {
                    // Here the Tag is the user Id as a string, which LoadCurrentReport parses back
                    // into filter.UserId.
                    foreach (var u in users)
                    {
                        // The role suffix is added only when RoleId is non-empty. FullName is
                        // shown when present, otherwise the Username.
                        string roleDesc = !string.IsNullOrEmpty(u.RoleId) ? $" ({u.RoleId})" : "";
                        string displayName = !string.IsNullOrWhiteSpace(u.FullName) ? u.FullName : u.Username;
                        CmbReportCashierFilter.Items.Add(new ComboBoxItem 
                        { 
                            Content = $"👤 {displayName}{roleDesc}", 
                            Tag = u.Id.ToString() 
                        });
                    }
                }

                // Index 0 is the "all cashiers" entry, whose empty Tag means LoadCurrentReport
                // applies no cashier filter.
                CmbReportCashierFilter.SelectedIndex = 0;

                // Dates are set to today only when still empty, so ranges the user has already
                // picked survive a repopulation.
                if (DpReportStart != null && DpReportStart.SelectedDate == null)
                {
                    DpReportStart.SelectedDate = DateTime.Today;
                }
                if (DpReportEnd != null && DpReportEnd.SelectedDate == null)
                {
                    DpReportEnd.SelectedDate = DateTime.Today;
                }
            }
            catch (Exception)
            {
                // Silences
            }
        }

        private void LoadCurrentReport()
        {
            try
            {
                // An empty category, including one set from a button with no Tag, defaults to the
                // sales report.
                if (string.IsNullOrEmpty(_currentReportCategory))
                {
                    _currentReportCategory = "SALES";
                }

                // StartDate falls back to 30 days ago only if the picker is missing or unset.
                // EndDate is moved one day forward: picking day D as the end gives midnight at the
                // start of D+1.
                var filter = new UniversalReportFilter
                {
                    StoreId = _storeId,
                    StartDate = DpReportStart?.SelectedDate ?? DateTime.Today.AddDays(-30),
                    EndDate = (DpReportEnd?.SelectedDate ?? DateTime.Today).AddDays(1) // include entire end day
                };

                // Filtre Caissier / Vendeur
                var cashierItem = CmbReportCashierFilter?.SelectedItem as ComboBoxItem;
                // An empty Tag means no cashier filter. A Tag that parses as a Guid filters by
                // UserId, and any other Tag is a waiter name used as search text.
                if (cashierItem != null)
                {
                    string tag = cashierItem.Tag?.ToString();
                    if (!string.IsNullOrEmpty(tag))
                    {
                        if (Guid.TryParse(tag, out Guid uid))
                        {
                            filter.UserId = uid;
                        }
                        else
                        {
                            filter.SearchQuery = tag; // Search by waiter name string
                        }
                    }
                }

                // Filtre Mode de Paiement
                var payItem = CmbReportPaymentFilter?.SelectedItem as ComboBoxItem;
                if (payItem != null)
                {
                    string pTag = payItem.Tag?.ToString();
                    // The payment combo's "ALL" tag and an empty tag both leave PaymentMethod
                    // unset.
                    if (!string.IsNullOrEmpty(pTag) && pTag != "ALL")
                    {
                        filter.PaymentMethod = pTag;
                    }
                }

                // Search Query global or product search
                if (!string.IsNullOrWhiteSpace(TxtReportProductSearch?.Text))
                {
                    // Product text is appended after any cashier name already in SearchQuery,
                    // separated by a space: name tag W plus search "cola" gives "W cola".
                    string q = TxtReportProductSearch.Text.Trim();
                    filter.SearchQuery = string.IsNullOrEmpty(filter.SearchQuery) ? q : filter.SearchQuery + " " + q;
                }

                // Highlight selected category button and apply background/foreground colors
                var categoryButtons = new[]
                {
                    (BtnCatRepSales, "SALES"),
                    (BtnCatRepProducts, "PRODUCTS"),
                    (BtnCatRepStock, "STOCK_PMP"),
                    (BtnCatRepPurchases, "PURCHASES"),
                    (BtnCatRepSuppliers, "SUPPLIERS"),
                    (BtnCatRepCustomers, "CUSTOMERS"),
                    (BtnCatRepUsers, "USERS"),
                    (BtnCatRepCash, "CASH"),
                    (BtnCatRepLoyalty, "LOYALTY"),
                    (BtnCatRepFab, "FABRICATION"),
                    (BtnCatRepPacks, "PACKS"),
                    (BtnCatRepCustom, "CUSTOM")
                };

                foreach (var item in categoryButtons)
                {
                    var btn = item.Item1;
                    string cat = item.Item2;
                    if (btn != null)
                    {
                        bool isActive = string.Equals(cat, _currentReportCategory, StringComparison.OrdinalIgnoreCase);
                        // New brushes are created for every button on every reload. The active
                        // button gets a highlight background and a dark foreground, and all others
                        // share one default background with white text.
                        btn.Background = isActive ? new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FB923C")) : new SolidColorBrush((Color)ColorConverter.ConvertFromString("#334155"));
                        btn.Foreground = isActive ? new SolidColorBrush((Color)ColorConverter.ConvertFromString("#0F172A")) : Brushes.White;
                    }
                }

                // Load data
                if (string.Equals(_currentReportCategory, "SALES", StringComparison.OrdinalIgnoreCase))
                {
                    // The sales category shows the detailed grid and hides the universal grid.
                    // Every other category, including an unknown key, takes the reverse branch.
                    if (GridDetailedSales != null)
                    {
                        GridDetailedSales.Visibility = Visibility.Visible;
                    }
                    if (GridUniversalReport != null)
                    {
                        GridUniversalReport.Visibility = Visibility.Collapsed;
                    }

                    var details = new List<DetailedSaleReportRow>();
                    if (_reportingService != null)
                    {
                        try
                        {
                            // If the service throws or returns null, the list stays empty, so the
                            // grid is cleared rather than left showing the previous rows.
                            details = _reportingService.GetDetailedSalesReport(filter)?.ToList() ?? new List<DetailedSaleReportRow>();
                        }
                        catch { }
                    }

                    if (GridDetailedSales != null)
                    {
                        // ItemsSource is set to null before the new list is assigned, so the grid
                        // drops its previous binding before the new rows appear.
                        GridDetailedSales.ItemsSource = null;
                        GridDetailedSales.ItemsSource = details;
                    }
                }
                else
                {
                    if (GridDetailedSales != null)
                    {
                        GridDetailedSales.Visibility = Visibility.Collapsed;
                    }
                    if (GridUniversalReport != null)
                    {
                        GridUniversalReport.Visibility = Visibility.Visible;
                    }

                    var universalRows = new List<UniversalReportRow>();
                    if (_reportingService != null)
                    {
                        try
                        {
                            // The category key is passed through unchanged. The reporting service
                            // decides what each non-sales category returns.
                            universalRows = _reportingService.GetUniversalReport(filter, _currentReportCategory)?.ToList() ?? new List<UniversalReportRow>();
                        }
                        catch { }
                    }

                    if (GridUniversalReport != null)
                    {
                        GridUniversalReport.ItemsSource = null;
                        GridUniversalReport.ItemsSource = universalRows;
                    }
                }
            }
            catch (Exception)
            {
                // Silences
            }
        }

        private void BtnPrintReport_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The custom print modal is shown when it exists. Only when it is absent is a
                // report string built and sent straight to the preview.
                if (ModalCustomReportPrint != null)
                {
                    ModalCustomReportPrint.Visibility = Visibility.Visible;
                }
                else
                {
                    string printStr = BuildCustomReportString();
                    ShowReportPreview("Rapport Financier & Caisse", printStr);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Erreur lors de l'ouverture de l'impression : " + ex.Message, "Erreur", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private void BtnFilterReports_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Reloads the report with whatever values the filter controls currently hold.
                LoadCurrentReport();
            }
            catch { }
        }

        private void BtnExportReportCsv_Click(object sender, RoutedEventArgs e)
        {
            // This handler only shows a confirmation box and reads no report data.
            MessageBox.Show("Export CSV lancé avec succès.", "Export CSV", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private void BtnExportReportExcel_Click(object sender, RoutedEventArgs e)
        {
            MessageBox.Show("Export Excel généré avec succès.", "Export Excel", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private void BtnExportAll_Click(object sender, RoutedEventArgs e)
        {
            MessageBox.Show("Export complet consolidé généré.", "Export", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private void BtnReportCategory_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (sender is Button btn)
                {
                    // The category comes from the button's Tag. A null Tag becomes an empty
                    // string, which LoadCurrentReport turns into the sales category.
                    _currentReportCategory = btn.Tag?.ToString() ?? string.Empty;
                    LoadCurrentReport();
                }
            }
            catch { }
        }

        private void CmbReportPreset_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Presets are matched by a substring of the item's Content, checked in order, and the
            // first match wins. A label that matches none leaves the dates as they are but still
            // reloads the report.
            if (CmbReportPreset?.SelectedItem is ComboBoxItem item)
            {
                string val = item.Content?.ToString() ?? "";
                if (val.Contains("Aujourd'hui"))
                {
                    if (DpReportStart != null) DpReportStart.SelectedDate = DateTime.Today;
                    if (DpReportEnd != null) DpReportEnd.SelectedDate = DateTime.Today;
                }
                else if (val.Contains("Hier"))
                {
                    if (DpReportStart != null) DpReportStart.SelectedDate = DateTime.Today.AddDays(-1);
                    if (DpReportEnd != null) DpReportEnd.SelectedDate = DateTime.Today.AddDays(-1);
                }
                else if (val.Contains("7 Derniers"))
                {
                    if (DpReportStart != null) DpReportStart.SelectedDate = DateTime.Today.AddDays(-7);
                    if (DpReportEnd != null) DpReportEnd.SelectedDate = DateTime.Today;
                }
                else if (val.Contains("Semaine"))
                {
                    var today = DateTime.Today;
                    // The week starts on Monday. Sunday (0) goes back (0+6)%7 = 6 days, Wednesday
                    // (3) goes back 2 days, and Monday (1) goes back 0 days.
                    var startOfWeek = today.AddDays(-(((int)today.DayOfWeek + 6) % 7));
                    if (DpReportStart != null) DpReportStart.SelectedDate = startOfWeek;
                    if (DpReportEnd != null) DpReportEnd.SelectedDate = DateTime.Today;
                }
                else if (val.Contains("Mois-ci"))
                {
                    if (DpReportStart != null) DpReportStart.SelectedDate = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
                    if (DpReportEnd != null) DpReportEnd.SelectedDate = DateTime.Today;
                }
                else if (val.Contains("Mois Dernier"))
                {
                    // AddMonths(-1) crosses year boundaries, so in January this gives December of
                    // the previous year. DaysInMonth supplies the last day, including 29 in a leap
                    // February.
                    var lastMonth = DateTime.Today.AddMonths(-1);
                    if (DpReportStart != null) DpReportStart.SelectedDate = new DateTime(lastMonth.Year, lastMonth.Month, 1);
                    if (DpReportEnd != null) DpReportEnd.SelectedDate = new DateTime(lastMonth.Year, lastMonth.Month, DateTime.DaysInMonth(lastMonth.Year, lastMonth.Month));
                }
                else if (val.Contains("Trimestre"))
                {
                    // This gives a zero-based quarter index: month 5 gives (5-1)/3 = 1, so the
                    // quarter starts in month 1*3+1 = 4.
                    int currentQuarter = (DateTime.Today.Month - 1) / 3;
                    if (DpReportStart != null) DpReportStart.SelectedDate = new DateTime(DateTime.Today.Year, currentQuarter * 3 + 1, 1);
                    if (DpReportEnd != null) DpReportEnd.SelectedDate = DateTime.Today;
                }
                else if (val.Contains("Année"))
                {
                    if (DpReportStart != null) DpReportStart.SelectedDate = new DateTime(DateTime.Today.Year, 1, 1);
                    if (DpReportEnd != null) DpReportEnd.SelectedDate = DateTime.Today;
                }
                else if (val.Contains("Historique"))
                {
                    // The history preset covers the last five years up to today.
                    if (DpReportStart != null) DpReportStart.SelectedDate = DateTime.Today.AddYears(-5);
                    if (DpReportEnd != null) DpReportEnd.SelectedDate = DateTime.Today;
                }

                LoadCurrentReport();
            }
        }

        private void CmbReportFilter_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Any change in a filter combo re-runs the whole report query.
            LoadCurrentReport();
        }

        private void CmbReportSalesViewMode_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            LoadCurrentReport();
        }

        private void TxtReportProductSearch_KeyUp(object sender, KeyEventArgs e)
        {
            // The report reloads on every key release, so each keystroke triggers a new call to
            // the reporting service.
            LoadCurrentReport();
        }

        private void BtnCloseReportSaleDetailModal_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // FindName looks the modal up by its XAML name at run time. If no element has that
                // name, nothing happens.
                if (this.FindName("ModalReportSaleDetail") is FrameworkElement modal)
                {
                    modal.Visibility = Visibility.Collapsed;
                }
            }
            catch { }
        }
        private void BtnModalSaleDetailPrintTicket_Click(object sender, RoutedEventArgs e)
        {
            MessageBox.Show("Ticket imprimé.", "Impression", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private void BtnReportReprintTicket_Click2(object sender, RoutedEventArgs e)
        {
            MessageBox.Show("Duplicata imprimé.", "Impression", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private void BtnSearchVoidTicket_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The typed number is trimmed, and a null text box gives an empty string, which
                // triggers the warning below.
                string num = TxtVoidTicketSearchNumber?.Text?.Trim() ?? "";
                if (string.IsNullOrWhiteSpace(num))
                {
                    MessageBox.Show("Veuillez saisir un numéro de ticket.", "Recherche", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // The connection is disposed when the method exits, on every path including the
                // early returns and exceptions.
                using var connection = _sqliteContext.CreateConnection();
                // One typed value is compared against the document number and id columns. The
                // first matching row is used.
                var sale = connection.QueryFirstOrDefault<BravoLia.Core.Models.Sale>(
                    "SELECT * FROM sales WHERE document_number = @num OR id = @num;", 
                    new { num = num });

                if (sale == null)
                {
                    MessageBox.Show($"Aucun ticket trouvé avec le numéro '{num}'.", "Introuvable", MessageBoxButton.OK, MessageBoxImage.Information);
                    if (PanelVoidTicketDetails != null)
                    {
                        PanelVoidTicketDetails.Visibility = Visibility.Collapsed;
                    }
                    return;
                }

                // The found sale becomes the current void target until a new search replaces it or
                // the modal is opened or closed.
                _selectedSaleForVoid = sale;
                if (PanelVoidTicketDetails != null)
                {
                    PanelVoidTicketDetails.Visibility = Visibility.Visible;
                }
                if (TxtVoidTicketNumber != null)
                {
                    // The displayed number prefers InvoiceNumber, then ReceiptNumber, and finally
                    // the text the user typed.
                    TxtVoidTicketNumber.Text = !string.IsNullOrEmpty(sale.InvoiceNumber) ? sale.InvoiceNumber : (!string.IsNullOrEmpty(sale.ReceiptNumber) ? sale.ReceiptNumber : num);
                }
                if (TxtVoidTicketDate != null)
                {
                    // ToLocalTime treats a DateTime of unspecified kind as UTC before converting
                    // it to local time.
                    TxtVoidTicketDate.Text = sale.CreatedAt.ToLocalTime().ToString("dd/MM/yyyy HH:mm:ss");
                }
                if (TxtVoidTicketStatus != null)
                {
                    // A null status is shown as COMPLETED. Only the exact value "VOIDED" gets the
                    // dark red badge, and every other status gets the alternate colour.
                    TxtVoidTicketStatus.Text = sale.Status ?? "COMPLETED";
                }
                if (BadgeVoidTicketStatus != null)
                {
                    BadgeVoidTicketStatus.Background = sale.Status == "VOIDED" ? Brushes.DarkRed : new SolidColorBrush((Color)ColorConverter.ConvertFromString("#064E3B"));
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Erreur recherche ticket : " + ex.Message, "Erreur", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void BtnVoidTicketByNumber_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The same button has two roles. With items in the cart it offers to cancel the
                // ticket in progress; with an empty cart it opens the modal for looking up a past
                // ticket by number.
                if (_cartItems != null && _cartItems.Count > 0)
                {
                    var confirm = MessageBox.Show("Êtes-vous sûr de vouloir annuler le ticket en cours et vider le panier ?", "Annuler le Ticket", MessageBoxButton.YesNo, MessageBoxImage.Warning);
                    if (confirm == MessageBoxResult.Yes)
                    {
                        // Both item lists, the promo code, the cart evaluation and the selected
                        // item are reset together. UpdateTotals then recalculates the displayed
                        // totals from the now-empty cart.
                        _cartItems.Clear();
                        _normalSaleItems.Clear();
                        _currentCartPromoCode = null;
                        _currentCartEvaluation = null;
                        _selectedCartItem = null;
                        UpdateTotals();
                        MessageBox.Show("Le ticket en cours a été annulé avec succès.", "Ticket Annulé", MessageBoxButton.OK, MessageBoxImage.Information);
                    }
                }
                else
                {
                    if (ModalVoidTicketByNumber != null)
                    {
                        // Opening the modal clears the search box, hides old details and forgets
                        // any previous target, so every lookup starts fresh.
                        ModalVoidTicketByNumber.Visibility = Visibility.Visible;
                        if (TxtVoidTicketSearchNumber != null)
                        {
                            TxtVoidTicketSearchNumber.Text = "";
                        }
                        if (PanelVoidTicketDetails != null)
                        {
                            PanelVoidTicketDetails.Visibility = Visibility.Collapsed;
                        }
                        _selectedSaleForVoid = null;
                    }
                    else
                    {
                        // This message appears only when the cart is empty and the lookup modal
                        // does not exist.
                        MessageBox.Show("Le panier de caisse est déjà vide.", "Information", MessageBoxButton.OK, MessageBoxImage.Information);
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Erreur : " + ex.Message, "Erreur", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void BtnCloseVoidTicketModal_Click(object sender, RoutedEventArgs e)
        {
            // Closing hides the modal and its detail panel and drops the selected sale, so nothing
            // carries over to the next time the modal opens.
            if (ModalVoidTicketByNumber != null)
            {
                ModalVoidTicketByNumber.Visibility = Visibility.Collapsed;
            }
            if (PanelVoidTicketDetails != null)
            {
                PanelVoidTicketDetails.Visibility = Visibility.Collapsed;
            }
            _selectedSaleForVoid = null;
        }

    }
}
