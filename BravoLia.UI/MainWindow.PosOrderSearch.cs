/*
 * Drives the point-of-sale order search panel, the loading of a found order into the cashier cart,
 * the order audit and reprint buttons, and a few kiosk handlers. The sort, table-filter and group
 * toggles each update shared fields (_currentOrderSortHour, _currentOrderTableFilter,
 * _isGroupedByTable), then call RefreshPosOrderSearch. That method fetches up to 200 orders,
 * filters and sorts them in memory, and binds the result to the list. Opening an order replaces
 * _cartItems with the order's lines and sets _payingOrderId, which the banner's pay and cancel
 * buttons rely on. InitKiosk builds the kiosk category list, with a fallback set when none are
 * loaded.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Printing;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using BravoLia.Core.Models;
using BravoLia.Licensing;
using BravoLia.Application;
using BravoLia.Backup;
using BravoLia.Hardware;
using BravoLia.Persistence;
using BravoLia.Persistence.Repositories;
using BravoLia.Printing;
using BravoLia.Sync;
using QRCoder;
using Microsoft.Extensions.DependencyInjection;

namespace BravoLia.UI
{
    public partial class MainWindow : Window
    {
        private void BtnOrderSortHour_Click(object sender, RoutedEventArgs e)
        {
            // The button's Tag holds the sort direction. Only "DESC" and "ASC" highlight a button;
            // any other tag leaves both inactive, and the refresh then sorts newest first because
            // it only checks for "ASC".
            if (sender is Button b && b.Tag is string sortVal)
            {
                _currentOrderSortHour = sortVal;
                // Named controls are null-checked because this handler can fire before the
                // window's content has finished loading.
                if (BtnOrderSortRecent != null)
                {
                    BtnOrderSortRecent.Background = _currentOrderSortHour == "DESC" ? new SolidColorBrush((Color)ColorConverter.ConvertFromString("#10B981")) : new SolidColorBrush((Color)ColorConverter.ConvertFromString("#1E293B"));
                    BtnOrderSortRecent.Foreground = _currentOrderSortHour == "DESC" ? Brushes.White : new SolidColorBrush((Color)ColorConverter.ConvertFromString("#94A3B8"));
                }
                if (BtnOrderSortOldest != null)
                {
                    BtnOrderSortOldest.Background = _currentOrderSortHour == "ASC" ? new SolidColorBrush((Color)ColorConverter.ConvertFromString("#10B981")) : new SolidColorBrush((Color)ColorConverter.ConvertFromString("#1E293B"));
                    BtnOrderSortOldest.Foreground = _currentOrderSortHour == "ASC" ? Brushes.White : new SolidColorBrush((Color)ColorConverter.ConvertFromString("#94A3B8"));
                }
                RefreshPosOrderSearch();
            }
        }

        private void CmbOrderTableFilter_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (CmbOrderTableFilter?.SelectedItem is ComboBoxItem selected)
            {
                // A missing Tag becomes an empty string, which RefreshPosOrderSearch treats as
                // "all tables"; the tag "NO_TABLE" is handled separately there.
                _currentOrderTableFilter = selected.Tag?.ToString() ?? "";
                RefreshPosOrderSearch();
            }
        }

        private void BtnToggleGroupTable_Click(object sender, RoutedEventArgs e)
        {
            // Each click flips grouping; the button uses the active brushes while grouping is on
            // and the muted ones while it is off.
            _isGroupedByTable = !_isGroupedByTable;
            if (BtnToggleGroupTable != null)
            {
                BtnToggleGroupTable.Background = _isGroupedByTable ? new SolidColorBrush((Color)ColorConverter.ConvertFromString("#0284C7")) : new SolidColorBrush((Color)ColorConverter.ConvertFromString("#334155"));
                BtnToggleGroupTable.Foreground = _isGroupedByTable ? Brushes.White : new SolidColorBrush((Color)ColorConverter.ConvertFromString("#E2E8F0"));
            }
            RefreshPosOrderSearch();
        }

        /// <summary>
        /// Builds the visible order list in four stages: a service search, table-combo population,
        /// in-memory date/table/source filters, then sorting. Any exception is swallowed, so on
        /// failure the list and count keep their previous contents.
        /// </summary>
        private void RefreshPosOrderSearch()
        {
            try
            {
                string queryStr = TxtPosOrderSearchQuery?.Text?.Trim() ?? "";

                // The service applies the trimmed text query and the current status, capped at 200
                // results; every later filter only narrows these 200, so older matches beyond the
                // cap never appear.
                var orders = _orderService.SearchOrdersFast(_tenantId, queryStr, _currentPosOrderSearchStatus, 200, null).ToList();

                // Dynamically populate distinct table numbers in ComboBox
                if (CmbOrderTableFilter != null)
                {
                    // Tags already in the combo are collected case-insensitively so a table such
                    // as "a1" is not added again when "A1" exists. Entries are only ever added,
                    // never removed, so tables from earlier searches stay selectable.
                    var existingTags = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    foreach (var itm in CmbOrderTableFilter.Items)
                    {
                        if (itm is ComboBoxItem cbi && cbi.Tag != null)
                        {
                            existingTags.Add(cbi.Tag.ToString()!);
                        }
                    }

                    // Table numbers are trimmed before de-duplication, so " 5" and "5" produce one
                    // entry, and ordered by string, so "10" is listed before "2".
                    var distinctTables = orders
                        .Where(o => !string.IsNullOrWhiteSpace(o.TableNumber))
                        .Select(o => o.TableNumber!.Trim())
                        .Distinct(StringComparer.OrdinalIgnoreCase)
                        .OrderBy(t => t)
                        .ToList();

                    foreach (var distTable in distinctTables)
                    {
                        if (!existingTags.Contains(distTable))
                        {
                            var comboItem = new ComboBoxItem { Content = "🍽️ Table " + distTable, Tag = distTable };
                            CmbOrderTableFilter.Items.Add(comboItem);
                        }
                    }
                }

                IEnumerable<Order> query = orders.AsEnumerable();

                // Apply Date Filter
                var today = DateTime.Today;
                var yesterday = today.AddDays(-1);

                if (_currentOrderDateFilter == "TODAY")
                {
                    // An order matches if either its stored date or its local-time date is today,
                    // which covers CreatedAt values held in UTC as well as local time.
                    query = query.Where(o => o.CreatedAt.Date == today || o.CreatedAt.ToLocalTime().Date == today);
                }
                else if (_currentOrderDateFilter == "YESTERDAY")
                {
                    query = query.Where(o => o.CreatedAt.Date == yesterday || o.CreatedAt.ToLocalTime().Date == yesterday);
                }

                // Apply Table Filter
                if (_currentOrderTableFilter == "NO_TABLE")
                {
                    query = query.Where(o => string.IsNullOrWhiteSpace(o.TableNumber));
                }
                else if (!string.IsNullOrWhiteSpace(_currentOrderTableFilter))
                {
                    // Both sides are trimmed and compared case-insensitively, mirroring how the
                    // combo entries were built from trimmed table numbers.
                    query = query.Where(o => o.TableNumber != null && o.TableNumber.Trim().Equals(_currentOrderTableFilter.Trim(), StringComparison.OrdinalIgnoreCase));
                }

                // Apply Source Filter
                if (_currentOrderSourceFilter == "WAITING_CASHIER")
                {
                    // "Waiting for cashier" means neither the payment status nor the order status
                    // is one of the listed paid, finished or cancelled literals. The cancelled
                    // literal is excluded here but is not part of the PAYEE filter, so such orders
                    // appear under neither.
                    query = query.Where(o => o.PaymentStatus != "PAYE" && o.PaymentStatus != "PAYÃ‰E" && o.Status != "SERVIE_PAYEE" && o.Status != "PAYÃ‰E" && o.Status != "TERMINÃ‰E" && o.Status != "ANNULÃ‰E");
                }
                else if (_currentOrderSourceFilter == "WAITER")
                {
                    // An order counts as a waiter order if its source mentions a waiter, or if it
                    // has any server name at all, whatever its source.
                    query = query.Where(o => (o.OrderSource != null && (o.OrderSource.ToUpper().Contains("WAITER") || o.OrderSource.ToUpper().Contains("SERVEUR"))) || !string.IsNullOrWhiteSpace(o.ServerName));
                }
                else if (_currentOrderSourceFilter == "KIOSK")
                {
                    // Kiosk orders are recognised by source text or, failing that, by the same
                    // keyword inside the order notes.
                    query = query.Where(o => (o.OrderSource != null && (o.OrderSource.ToUpper().Contains("KIOSK") || o.OrderSource.ToUpper().Contains("BORNE"))) || (o.Notes != null && o.Notes.ToUpper().Contains("BORNE")));
                }
                else if (_currentOrderSourceFilter == "WEB")
                {
                    query = query.Where(o => o.OrderSource != null && (o.OrderSource.ToUpper().Contains("WEB") || o.OrderSource.ToUpper().Contains("ONLINE") || o.OrderSource.ToUpper().Contains("CLIENT")));
                }
                else if (_currentOrderSourceFilter == "PAYEE")
                {
                    query = query.Where(o => o.PaymentStatus == "PAYE" || o.PaymentStatus == "PAYÃ‰E" || o.Status == "SERVIE_PAYEE" || o.Status == "PAYÃ‰E" || o.Status == "TERMINÃ‰E");
                }

                // Grouping & Sorting Logic
                List<Order> sorted;
                // When grouped, orders sort by table number as a string, with blank tables mapped
                // to "ZZZ" so they usually fall after named tables. Within each table the time
                // direction follows _currentOrderSortHour.
                if (_isGroupedByTable)
                {
                    sorted = _currentOrderSortHour == "ASC"
                        ? query.OrderBy(o => string.IsNullOrWhiteSpace(o.TableNumber) ? "ZZZ" : o.TableNumber).ThenBy(o => o.CreatedAt).ToList()
                        : query.OrderBy(o => string.IsNullOrWhiteSpace(o.TableNumber) ? "ZZZ" : o.TableNumber).ThenByDescending(o => o.CreatedAt).ToList();
                }
                else
                {
                    // Ungrouped sorting uses CreatedAt only; anything other than "ASC" means
                    // newest first.
                    sorted = _currentOrderSortHour == "ASC"
                        ? query.OrderBy(o => o.CreatedAt).ToList()
                        : query.OrderByDescending(o => o.CreatedAt).ToList();
                }

                if (ListPosOrderSearchResults != null)
                {
                    // Clearing ItemsSource before assigning makes the list rebind to the new
                    // collection.
                    ListPosOrderSearchResults.ItemsSource = null;
                    ListPosOrderSearchResults.ItemsSource = sorted;
                }

                if (TxtPosOrderSearchCount != null)
                {
                    TxtPosOrderSearchCount.Text = $"{sorted.Count} commande(s) trouvée(s)";
                }
            }
            catch (Exception)
            {
                // Silent
            }
        }

        /// <summary>
        /// Loads the order on the clicked card into the POS cart as the order currently being paid.
        /// The whole cart is replaced and _payingOrderId is set, so the later payment flow is tied
        /// to this order. BtnDirectPayOrder_Click reuses this handler before opening payment.
        /// </summary>
        private void BtnOpenOrderCardInPos_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (sender is Button btn && btn.Tag is Order ord)
                {
                    // The full detail with lines is preferred; if the service returns null, the
                    // summary object from the card is used instead, which may carry no items.
                    var orderDetail = _orderService.GetOrderDetail(ord.Id) ?? ord;

                    if (ModalPosOrderSearch != null) ModalPosOrderSearch.Visibility = Visibility.Collapsed;

                    HideAllViews();
                    if (ViewPos != null) ViewPos.Visibility = Visibility.Visible;

                    LoadCatalog();
                    LoadCategories();

                    // The existing cart is discarded rather than merged, so any items entered
                    // before opening the order are lost.
                    _cartItems.Clear();
                    
                    // 🎯 ASSOCIATE THIS PAYMENT FLOW TO THE SELECTED ORDER
                    _payingOrderId = orderDetail.Id;

                    // Each order line becomes a cart item with a Product built from the line's own
                    // fields, not loaded from the catalog. A tax rate of zero or less becomes 19,
                    // and a quantity of zero or less becomes 1; for example a line with Quantity 0
                    // and TaxRate 0 loads as 1 unit at 19.
                    if (orderDetail.Items != null && orderDetail.Items.Any())
                    {
                        foreach (var it in orderDetail.Items)
                        {
                            var cartItem = new CartItem
                            {
                                Product = new Product
                                {
                                    Id = it.ProductId,
                                    Name = !string.IsNullOrWhiteSpace(it.ProductName) ? it.ProductName : "Article",
                                    Sku = it.Sku ?? "",
                                    Barcode = it.Barcode ?? "",
                                    SellingPrice = it.UnitPrice,
                                    TaxRate = it.TaxRate > 0 ? it.TaxRate : 19m
                                },
                                Quantity = it.Quantity > 0 ? it.Quantity : 1m,
                                UnitPrice = it.UnitPrice,
                                OriginalUnitPrice = it.UnitPrice,
                                DiscountAmount = it.DiscountAmount,
                                TaxRate = it.TaxRate > 0 ? it.TaxRate : 19m,
                                Notes = it.Notes
                            };
                            _cartItems.Add(cartItem);
                        }
                    }

                    // 🎯 HYDRATE PREMIUM CUSTOMER CRM CARD ON LOAD
                    if (orderDetail.CustomerId.HasValue && !string.IsNullOrWhiteSpace(orderDetail.CustomerName))
                    {
                        var loadedCustomer = new Customer 
                        { 
                            Id = orderDetail.CustomerId.Value, 
                            Name = orderDetail.CustomerName, 
                            Phone = orderDetail.CustomerPhone ?? ""
                        };
                        SetPosCustomer(loadedCustomer);
                    }
                    else
                    {
                        ResetPosCustomerDisplay();
                    }

                    // Totals are recalculated after both the cart and the customer are set, since
                    // both were replaced above.
                    UpdateTotals();

                    // Show active banner
                    if (BannerActiveOrderCaisse != null)
                        BannerActiveOrderCaisse.Visibility = Visibility.Visible;

                    if (TxtBannerActiveOrderNumber != null)
                        TxtBannerActiveOrderNumber.Text = "#" + orderDetail.OrderNumber;

                    if (TxtBannerActiveOrderDetails != null)
                    {
                        // A blank table number is shown as takeaway; the origin label falls back
                        // to the raw source and then to a generic word.
                        string tableStr = !string.IsNullOrWhiteSpace(orderDetail.TableNumber) ? "Table " + orderDetail.TableNumber : "À Emporter";
                        string providerStr = orderDetail.DisplayOriginLabel ?? orderDetail.OrderSource ?? "Commande";
                        TxtBannerActiveOrderDetails.Text = $"{providerStr} • {tableStr} • Total: {orderDetail.FormattedTotal}";
                    }

                    // 🔔 TRACEABILITY: Log status change to EN_COURS_CAISSE
                    LogOrderEvent(orderDetail.Id.ToString(), "CHARGEMENT_CAISSE", orderDetail.Status, "EN_COURS_CAISSE", $"Commande #{orderDetail.OrderNumber} ({orderDetail.DisplayOriginLabel}) chargée en caisse par {GetCurrentUserName()}");

                    MessageBox.Show($"⚡ Commande #{orderDetail.OrderNumber} chargée avec succès en Caisse !\n\n" +
                        $"• Provenance : {orderDetail.DisplayOriginLabel}\n" +
                        $"• Articles : {_cartItems.Count} ligne(s)\n" +
                        $"• Total : {orderDetail.FormattedTotal}\n\n" +
                        $"Vous pouvez maintenant finaliser l'encaissement ou modifier les articles.",
                        "Commande Ouverte en Caisse",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Erreur lors de l'ouverture de la commande : " + ex.Message, "Erreur", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void BtnBannerPayActiveOrder_Click(object sender, RoutedEventArgs e)
        {
            // Opens payment for whatever order and cart are currently loaded; _payingOrderId, set
            // when the order was opened, links the payment to it.
            OpenPosPaymentSelectionModal(0m);
        }

        private void BtnBannerCancelActiveOrder_Click(object sender, RoutedEventArgs e)
        {
            // Clearing _payingOrderId first detaches any later payment from the order before the
            // cart is emptied and totals reset.
            _payingOrderId = null;
            if (BannerActiveOrderCaisse != null)
                BannerActiveOrderCaisse.Visibility = Visibility.Collapsed;

            _cartItems?.Clear();
            ResetPosCustomerDisplay();
            UpdateTotals();

            MessageBox.Show("La commande a été dissociée de la caisse et le panier réinitialisé.", "Commande Dissociée", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        /// <summary>
        /// Chains opening the order with opening the payment selection.
        /// </summary>
        private void BtnDirectPayOrder_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (sender is Button btn && btn.Tag is Order ord)
                {
                    // Open it in POS cart & trigger payment
                    BtnOpenOrderCardInPos_Click(sender, e);
                    // The open handler catches its own errors, so success is checked through
                    // _payingOrderId. If loading failed before the id was set, or another order's
                    // id remains, payment is not opened.
                    if (_payingOrderId != ord.Id) return;
                    OpenPosPaymentSelectionModal(0m);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Erreur lors de l'encaissement direct : " + ex.Message, "Erreur", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Shows the event history for the clicked order in the audit modal. When the service has
        /// no events, a creation entry is made from the order's own fields, plus a kitchen-ready
        /// entry for ready orders. These entries only exist in the local list that is displayed.
        /// </summary>
        private void BtnOrderCardAudit_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (sender is Button btn && btn.Tag is Order ord)
                {
                    var events = _orderService.GetOrderEvents(ord.Id).ToList();
                    if (!events.Any())
                    {
                        events.Add(new OrderEvent 
                        { 
                            OrderId = ord.Id, 
                            Action = "CRÉATION DE COMMANDE", 
                            UserName = ord.ServerName ?? ord.UserName ?? "N/A", 
                            Role = ord.OrderSource == "KIOSK" ? "BORNE" : "SERVEUR", 
                            DeviceId = ord.DeviceId ?? "-", 
                            Notes = $"Commande #{ord.OrderNumber} passée pour {ord.TableNumber ?? "À Emporter"}", 
                            CreatedAt = ord.CreatedAt 
                        });
                        if (ord.Status == "READY" || ord.Status == "PRÊTE")
                        {
                            events.Add(new OrderEvent 
                            { 
                                OrderId = ord.Id, 
                                Action = "COMMANDE PRÊTE EN CUISINE", 
                                UserName = ord.CookName ?? "N/A", 
                                Role = "CUISINIER", 
                                DeviceId = "-", 
                                Notes = "Tous les plats sont cuits et dressés", 
                                CreatedAt = ord.ReadyAt ?? ord.CreatedAt.AddMinutes(12) 
                            });
                        }
                    }

                    if (TxtOrderAuditTitle != null) TxtOrderAuditTitle.Text = "📜 HISTORIQUE DU TICKET #" + ord.OrderNumber;
                    if (TxtOrderAuditSubtitle != null) TxtOrderAuditSubtitle.Text = $"Table : {ord.TableNumber ?? "-"} • Serveur : {ord.ServerName ?? "N/A"} • Caissier : {ord.CashierName ?? "N/A"} • Montant : {ord.FormattedTotal}";
                    
                    if (ListOrderAuditEvents != null) ListOrderAuditEvents.ItemsSource = events;
                    
                    if (ModalOrderEventsHistory != null) ModalOrderEventsHistory.Visibility = Visibility.Visible;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Erreur historique : " + ex.Message, "Erreur", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void BtnCloseOrderAuditModal_Click(object sender, RoutedEventArgs e)
        {
            if (ModalOrderEventsHistory != null) ModalOrderEventsHistory.Visibility = Visibility.Collapsed;
        }

        private void BtnOrderCardPrint_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Shows a confirmation and logs a reprint event; the old and new status passed to
                // the log are both the order's current status, so the status is recorded as
                // unchanged.
                if (sender is Button btn && btn.Tag is Order ord)
                {
                    MessageBox.Show($"Ticket #{ord.OrderNumber} envoyé à l'imprimante 80mm !\nTable : {ord.TableNumber}\nTotal : {ord.FormattedTotal}", "Impression Ticket", MessageBoxButton.OK, MessageBoxImage.Information);
                    LogOrderEvent(ord.Id.ToString(), "IMPRESSION_TICKET", ord.Status, ord.Status, $"Ticket #{ord.OrderNumber} réimprimé par {GetCurrentUserName()}");
                }
            }
            catch { }
        }

        // ==========================================================
        // KIOSK (BORNE)
        // ==========================================================
        private void BtnKioskAdmin_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The kiosk view is looked up by name with FindName rather than through a field;
                // if it is absent nothing happens, and any error is ignored.
                if (FindName("ViewBorneKiosk") is FrameworkElement kioskView)
                {
                    kioskView.Visibility = Visibility.Collapsed;
                }
            }
            catch { }
        }

        private void BtnKioskClear_Click(object sender, RoutedEventArgs e)
        {
            // Empties the kiosk cart, unbinds the grid and resets the total text;
            // BtnKioskPlaceOrder_Click reuses it after an order.
            _kioskCart.Clear();
            if (GridKioskCart != null) GridKioskCart.ItemsSource = null;
            if (TxtKioskTotal != null) TxtKioskTotal.Text = "0.000 DT";
        }

        private void BtnKioskPlaceOrder_Click(object sender, RoutedEventArgs e)
        {
            // An empty cart stops here with a notice; otherwise a confirmation is shown and the
            // cart is cleared.
            if (_kioskCart.Count == 0)
            {
                MessageBox.Show("Votre panier est vide. Veuillez sélectionner un article.", "Panier Vide", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            MessageBox.Show("Commande enregistrée avec succès ! Veuillez retirer votre ticket et vous diriger vers la caisse.", "Commande Validée", MessageBoxButton.OK, MessageBoxImage.Information);
            // Passes the window itself as sender, since the clear handler does not read its
            // arguments.
            BtnKioskClear_Click(this, new RoutedEventArgs());
        }

        /// <summary>
        /// Sets the kiosk clock, builds the category list with an "all articles" entry first, binds
        /// it, and renders the products for no category. Errors anywhere are ignored, which can
        /// leave the kiosk partly set up.
        /// </summary>
        private void InitKiosk()
        {
            try
            {
                if (TxtKioskClock != null)
                    TxtKioskClock.Text = DateTime.Now.ToString("HH:mm");

                // 1. Load DB Categories + Colors
                var cats = new List<KioskCategoryItem>
                {
                    new KioskCategoryItem { Id = null, Name = "Tous les articles", Color = "#38BDF8" }
                };

                if (_productRepo != null)
                {
                    try
                    {
                        var dbCats = _productRepo.GetCategories(false);
                        if (dbCats != null)
                        {
                            foreach (var c in dbCats)
                            {
                                // A category's colour comes from the first keyword group its
                                // lower-cased name matches, checked top to bottom; for example
                                // "Jus d'orange" contains "jus" and gets the drinks colour. Names
                                // matching no group keep the default colour.
                                string catColor = "#3B82F6";
                                string name = (c.Name ?? "").ToLowerInvariant();
                                if (name.Contains("boisson") || name.Contains("jus") || name.Contains("caf") || name.Contains("eau")) catColor = "#0284C7";
                                else if (name.Contains("pizza") || name.Contains("burger") || name.Contains("restau")) catColor = "#EF4444";
                                else if (name.Contains("dessert") || name.Contains("chocolat") || name.Contains("croissant")) catColor = "#F59E0B";
                                else if (name.Contains("sandwich") || name.Contains("tacos") || name.Contains("snack")) catColor = "#10B981";
                                else if (name.Contains("alim") || name.Contains("épicerie") || name.Contains("matière")) catColor = "#8B5CF6";

                                cats.Add(new KioskCategoryItem { Id = c.Id, Name = c.Name, Color = catColor });
                            }
                        }
                    }
                    catch { }
                }

                // 2. Fallback Default Categories if DB is empty
                if (cats.Count <= 1)
                {
                    // These fallback ids are new Guids on each call, so they differ every time
                    // InitKiosk runs and match no stored category.
                    cats.Add(new KioskCategoryItem { Id = Guid.NewGuid(), Name = "Restauration & Pizzas", Color = "#EF4444" });
                    cats.Add(new KioskCategoryItem { Id = Guid.NewGuid(), Name = "Boissons & Jus", Color = "#0284C7" });
                    cats.Add(new KioskCategoryItem { Id = Guid.NewGuid(), Name = "Desserts & Pâtisseries", Color = "#F59E0B" });
                    cats.Add(new KioskCategoryItem { Id = Guid.NewGuid(), Name = "Snacks & Sandwichs", Color = "#10B981" });
                    cats.Add(new KioskCategoryItem { Id = Guid.NewGuid(), Name = "Alimentation & Épicerie", Color = "#8B5CF6" });
                }

                if (KioskCategoriesList != null)
                {
                    KioskCategoriesList.ItemsSource = null;
                    KioskCategoriesList.ItemsSource = cats;
                }

                // Null is the same Id carried by the "all articles" entry, so the first render
                // matches that entry.
                RenderKioskProducts(null);
            }
            catch (Exception) { }
        }
    }
}
