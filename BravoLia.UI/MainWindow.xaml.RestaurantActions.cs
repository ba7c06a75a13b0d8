/*
 * Event handlers behind the restaurant floor plan, kitchen display, text preview dialog,
 * deliveries screen and stock dashboard. Each handler reads selections or text from named controls
 * and calls one of the services (_restaurantService, _deliveryService, _stockService,
 * _productRepo). It then hides or shows a modal and reloads the affected view, so the screen
 * matches the service's new state. Shared fields carry state between handlers: _selectedRestoTable
 * feeds the send and checkout buttons, _currentKdsStation keeps the kitchen filter across
 * refreshes, and _cartItems with _payingRestaurantOrder hand a table's bill to the POS screen.
 * Statuses travel as French string literals, and the KDS button compares against the same literals
 * it sends.
 */
using BravoLia.Core.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace BravoLia.UI
{
    public partial class MainWindow
    {
        // =================================================================================
        // 🍽️ GESTION COMPLÈTE RESTAURATION : CRUD SALLES, TRANSFERT & FUSION (SOUTENANCE)
        // =================================================================================

        /// <summary>
        /// Enregistrer la nouvelle table
        /// </summary>
        private void BtnSaveNewTable_Click(object sender, RoutedEventArgs e)
        {
            // Any exception from parsing, the service or the reload lands in the catch as an error
            // dialog; since the modal is collapsed only after AddTable returns, a failed save
            // leaves it open for correction.
            try
            {
                // The null-conditional chain yields null when the text box is absent, and
                // IsNullOrWhiteSpace then rejects it exactly like an empty entry.
                string tableNum = TxtAddTableNumber?.Text?.Trim();
                if (string.IsNullOrWhiteSpace(tableNum)) { MessageBox.Show("Veuillez saisir un numéro de table.", "Champ Requis", MessageBoxButton.OK, MessageBoxImage.Warning); return; }
                // Capacity falls back to 4 unless the field parses to a positive integer: "6"
                // gives 6, while "", "abc", "0" or "-2" all keep 4.
                int capacity = 4;
                if (int.TryParse(TxtAddTableCapacity?.Text?.Trim(), out int parsedCap) && parsedCap > 0) { capacity = parsedCap; }

                // The zone is resolved in two tries: first SelectedValue as a Guid (when the combo
                // binds a value path), then the selected RestaurantZone object itself; with
                // neither, zoneId stays Guid.Empty and is stored as the table's RoomId.
                Guid zoneId = Guid.Empty;
                if (CmbAddTableZone?.SelectedValue is Guid gid) { zoneId = gid; }
                else if (CmbAddTableZone?.SelectedItem is RestaurantZone zone) { zoneId = zone.Id; }

                // New tables start as LIBRE with a zero total at the fixed position 50,50, so
                // successive additions are placed at the same coordinates.
                RestaurantTable newTable = new RestaurantTable
                {
                    Id = Guid.NewGuid(),
                    RoomId = zoneId,
                    TableNumber = tableNum,
                    Capacity = capacity,
                    Status = "LIBRE",
                    CurrentTotal = 0,
                    PositionX = 50, PositionY = 50
                };

                // The table is persisted before any UI change, so a throwing service skips both
                // the modal collapse and the reload.
                _restaurantService.AddTable(newTable);
                if (ModalAddRestaurantTable != null) { ModalAddRestaurantTable.Visibility = Visibility.Collapsed; }
                // Passes null instead of Guid.Empty when no zone was resolved, otherwise the zone
                // the table was saved under.
                LoadRestaurantTables(zoneId != Guid.Empty ? zoneId : null);
                MessageBox.Show($"Table '{tableNum}' (Capacité : {capacity} couverts) ajoutée avec succès au plan de salle !", "Table Restaurant Ajoutée", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex) { MessageBox.Show("Erreur lors de l'ajout de la table : " + ex.Message, "Erreur", MessageBoxButton.OK, MessageBoxImage.Error); }
        }

        /// <summary>
        /// Exécuter le transfert de table (déplacement addition & commandes KDS)
        /// </summary>
        private void BtnConfirmTransferTable_Click(object sender, RoutedEventArgs e)
        {
            // Both combos must hold a Guid SelectedValue; if either is empty the click does
            // nothing and shows no message.
            if (CmbTransferSourceTable.SelectedValue is Guid sourceId && CmbTransferTargetTable.SelectedValue is Guid targetId)
            {
                try
                {
                    // The cashier id, current user name and trimmed reason go along with the two
                    // table ids; the modal closes only if the service returns without throwing.
                    _restaurantService.TransferTable(sourceId, targetId, _cashierId, GetCurrentUserName(), TxtTransferReason.Text.Trim());
                    ModalTableTransfer.Visibility = Visibility.Collapsed;
                    MessageBox.Show("Transfert de table effectué avec succès !", "Table Transférérée", MessageBoxButton.OK, MessageBoxImage.Information);
                    // Reloads with no zone argument, unlike the add-table handler, which passes
                    // the new table's zone.
                    LoadRestaurantTables();
                }
                catch (Exception ex) { MessageBox.Show("Erreur transfert : " + ex.Message, "Erreur", MessageBoxButton.OK, MessageBoxImage.Error); }
            }
        }

        /// <summary>
        /// Ouvrir modal de fusion de tables clients d'une autre table (fusion d'addition)
        /// </summary>
        private void BtnOpenMergeModal_Click(object sender, RoutedEventArgs e)
        {
            // Only tables whose status is not LIBRE are offered. Both combos receive the same list
            // instance, so each lists exactly the same tables.
            var activeTables = _restaurantService.GetTables().Where(t => t.Status != "LIBRE").ToList();
            CmbMergePrimaryTable.ItemsSource = activeTables;
            CmbMergeSecondaryTable.ItemsSource = activeTables;
            ModalTableMerge.Visibility = Visibility.Visible;
        }

        private void BtnCloseMergeModal_Click(object sender, RoutedEventArgs e) { ModalTableMerge.Visibility = Visibility.Collapsed; }

        /// <summary>
        /// Exécuter la fusion de tables : transfert commandes et table esclave libérée
        /// </summary>
        private void BtnConfirmMergeTables_Click(object sender, RoutedEventArgs e)
        {
            // As with transfer, a missing selection in either combo makes the click a silent
            // no-op.
            if (CmbMergePrimaryTable.SelectedValue is Guid primaryId && CmbMergeSecondaryTable.SelectedValue is Guid secondaryId)
            {
                // Choosing the same table on both sides is rejected here, before the service is
                // called.
                if (primaryId == secondaryId) { MessageBox.Show("Veuillez sélectionner deux tables différentes pour la fusion.", "Erreur", MessageBoxButton.OK, MessageBoxImage.Warning); return; }
                try
                {
                    // Argument order carries the roles: the first combo's table is passed as
                    // primary, the second as secondary.
                    _restaurantService.MergeTables(primaryId, secondaryId, GetCurrentUserName());
                    ModalTableMerge.Visibility = Visibility.Collapsed;
                    MessageBox.Show("Fusion de tables validée !", "Tables Fusionnées", MessageBoxButton.OK, MessageBoxImage.Information);
                    LoadRestaurantTables();
                }
                catch (Exception ex) { MessageBox.Show("Erreur fusion : " + ex.Message, "Erreur", MessageBoxButton.OK, MessageBoxImage.Error); }
            }
        }

        // =================================================================================
        // 🍲 GESTION COMPLÈTE RESTAURATION DEPUIS CAISSE POS & CUISINE KDS VIVANT
        // =================================================================================

        private void BtnRestoSendKitchen_Click(object sender, RoutedEventArgs e)
        {
            // Requires a table picked on the floor plan; _selectedRestoTable is assigned outside
            // these handlers.
            if (_selectedRestoTable == null) { MessageBox.Show("Veuillez sélectionner une table active.", "Information", MessageBoxButton.OK, MessageBoxImage.Warning); return; }
            // When the table has no active order, the handler ends without any message.
            var activeOrder = _restaurantService.GetActiveOrderByTable(_selectedRestoTable.Id);
            if (activeOrder != null)
            {
                // Each line is set to EN_PRÉPARATION with one service call per item, whatever its
                // current kitchen status.
                foreach (var item in activeOrder.Items) { _restaurantService.UpdateKitchenItemStatus(item.Id, "EN_PRÉPARATION"); }
                MessageBox.Show("Commande de la Table " + _selectedRestoTable.TableNumber + " envoyée au KDS cuisine !", "KDS Cuisine", MessageBoxButton.OK, MessageBoxImage.Information);
                // Re-selecting the same table reloads its bill so the updated statuses appear.
                SelectRestaurantTable(_selectedRestoTable); // Rafraîchir addition
            }
        }

        private void BtnRestoCheckout_Click(object sender, RoutedEventArgs e)
        {
            // Uses the CurrentTotal cached on the selected table object; zero or negative is
            // treated as having no bill to pay.
            if (_selectedRestoTable == null || _selectedRestoTable.CurrentTotal <= 0) { MessageBox.Show("Sélectionnez une table avec une addition active.", "Information", MessageBoxButton.OK, MessageBoxImage.Warning); return; }
            var activeOrder = _restaurantService.GetActiveOrderByTable(_selectedRestoTable.Id);
            if (activeOrder != null)
            {
                // The cart is emptied first so the POS sale holds only this table's lines and
                // nothing left from an earlier sale.
                _cartItems.Clear();
                // Remembers which restaurant order the cart was filled from, for use once the POS
                // screen takes over.
                _payingRestaurantOrder = activeOrder;
                foreach (var item in activeOrder.Items)
                {
                    // Each order line becomes a cart line with a lightweight Product built from
                    // the line's own id, name and price rather than loaded from the catalogue; the
                    // tax rate is set to 19 on both product and cart line.
                    _cartItems.Add(new CartItem
                    {
                        Product = new BravoLia.Core.Models.Product { Id = item.ProductId, Name = item.ProductName, SellingPrice = item.UnitPrice, TaxRate = 19m },
                        Quantity = item.Quantity, UnitPrice = item.UnitPrice, TaxRate = 19m
                    });
                }
                // Totals are recomputed before switching screens so the POS opens with correct
                // figures.
                UpdateTotals();
                // Basculer sur POS
                MenuPOS_Click(sender, e);
            }
        }

        private void BtnRefreshResto_Click(object sender, RoutedEventArgs e) { LoadRestaurantTables(); }

        /// <summary>
        /// An empty station means every station and is sent to the service as null. The station is
        /// stored first so the refresh button and each card's button reload with the same filter.
        /// </summary>
        private void LoadKdsOrders(string station = "")
        {
            _currentKdsStation = station;
            // Cards are rebuilt from scratch on every call, so no old card survives a status
            // change.
            PanelKdsCards.Children.Clear();
            var orders = _restaurantService.GetKitchenOrders(string.IsNullOrEmpty(station) ? null : station).ToList();
            foreach (var item in orders)
            {
                // The border colour comes from the item's KitchenStatusBadgeColor string;
                // BrushConverter throws on an unparseable string, and no catch surrounds this
                // loop.
                Border kCard = new Border { Width = 240, Height = 150, Background = (SolidColorBrush)new BrushConverter().ConvertFromString("#0F172A")!, BorderBrush = (new BrushConverter().ConvertFromString(item.KitchenStatusBadgeColor) as SolidColorBrush)!, BorderThickness = new Thickness(2), CornerRadius = new CornerRadius(8), Margin = new Thickness(6), Padding = new Thickness(10) };
                StackPanel kSp = new StackPanel();
                kSp.Children.Add(new TextBlock { Text = "\u200D " + item.ProductName, FontSize = 14, FontWeight = FontWeights.Bold, Foreground = Brushes.White });
                kSp.Children.Add(new TextBlock { Text = $"Station : {item.Station} | Qté : {item.Quantity:0.##}", FontSize = 11, Foreground = Brushes.Orange, Margin = new Thickness(0, 2, 0, 2) });
                kSp.Children.Add(new TextBlock { Text = "Statut : " + item.KitchenStatus, FontSize = 11, FontWeight = FontWeights.Bold, Foreground = Brushes.LightGreen });
                
                // Label and background follow the current status: EN_ATTENTE gets the "En
                // Préparation" label, EN_PRÉPARATION gets "Prêt", and any other status gets
                // "Servi", each with its own background.
                var b = new Button { Content = item.KitchenStatus == "EN_ATTENTE" ? "\u200D En Préparation" : (item.KitchenStatus == "EN_PRÉPARATION" ? "Prêt" : "Servi"), Background = (SolidColorBrush)new BrushConverter().ConvertFromString(item.KitchenStatus == "EN_ATTENTE" ? "#D97706" : (item.KitchenStatus == "EN_PRÉPARATION" ? "#3B82F6" : "#059669"))!, Foreground = Brushes.White, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 8, 0, 0), Padding = new Thickness(6, 4, 6, 4), Style = (Style)FindResource("TactileBtn") };
                // The lambda captures this iteration's item, so each button advances its own
                // card's line.
                b.Click += (s, e) =>
                {
                    // Status advance: EN_ATTENTE goes to EN_PRÉPARATION, EN_PRÉPARATION goes to
                    // PRÊT, and every other value, including PRÊT and SERVI, goes to SERVI.
                    string nextStatus = (item.KitchenStatus == "EN_ATTENTE") ? "EN_PRÉPARATION" : (item.KitchenStatus == "EN_PRÉPARATION" ? "PRÊT" : "SERVI");
                    _restaurantService.UpdateKitchenItemStatus(item.Id, nextStatus);
                    // Reloading with the stored station rebuilds all cards, including the one just
                    // clicked, with fresh service data.
                    LoadKdsOrders(_currentKdsStation);
                };
                kSp.Children.Add(b);
                kCard.Child = kSp;
                PanelKdsCards.Children.Add(kCard);
            }
        }

        /// <summary>
        /// The station code comes from the clicked button's Tag; a button without a string Tag is
        /// ignored.
        /// </summary>
        private void BtnKdsFilterStation_Click(object sender, RoutedEventArgs e) { if (sender is Button b && b.Tag is string tag) LoadKdsOrders(tag); }

        private void BtnPrintKdsTicket_Click(object sender, RoutedEventArgs e)
        {
            // Simulation génération ticket de preuve cuisine physique
            RestaurantOrder testOrder = new RestaurantOrder { TableNumber = "T1", WaiterName = "Serveur 1", GuestCount = 3, Items = new List<RestaurantOrderItem> { new RestaurantOrderItem { ProductName = "Steak Grillé au Poivre", Quantity = 2, Station = "GRILL", Notes = "Cuisson é point" }, new RestaurantOrderItem { ProductName = "Pizza Royale", Quantity = 1, Station = "PIZZA", Notes = "Sans olives" } } };
            // The order is built in place with fixed sample lines rather than read from the
            // service, and the generated text goes to the preview dialog with the "GRILL" and
            // "RESTAURANT" arguments shown.
            string kitchenTicketText = BravoLia.Printing.TicketGenerator.GenerateKitchenTicket(testOrder, "GRILL", "RESTAURANT");
            ShowReportPreview("Bon Commande Cuisine", kitchenTicketText);
        }

        private void BtnRefreshKDS_Click(object sender, RoutedEventArgs e) { LoadKdsOrders(_currentKdsStation); }

        // =================================================================================
        // 🖥️ RECEIPT PREVIEW
        // =================================================================================

        
private void ShowReportPreview(string title, string body)
{
    // The body is kept in _previewedTicketBody as well as displayed, so later handlers can reuse
    // the same text.
    TxtReportPreviewTitle.Text = title;
    TxtReportPreviewBody.Text = body;
    _previewedTicketBody = body;

    // Dynamically adapt dialog colors
    try
    {
        // All recolouring sits in a try with an empty catch, so a failed brush conversion or
        // missing element never stops the preview from opening.
        var bc = new System.Windows.Media.BrushConverter();
        // Two palettes: light mode uses dark text on light backgrounds, dark mode uses light text
        // on dark backgrounds, for the same four elements.
        if (_isLightMode)
        {
            TxtReportPreviewTitle.Foreground = (System.Windows.Media.SolidColorBrush)bc.ConvertFromString("#0F172A")!;
            TxtReportPreviewBody.Foreground = (System.Windows.Media.SolidColorBrush)bc.ConvertFromString("#0F172A")!;
            if (BorderReportPreviewContainer != null)
            {
                BorderReportPreviewContainer.Background = (System.Windows.Media.SolidColorBrush)bc.ConvertFromString("#FFFFFF")!;
                BorderReportPreviewContainer.BorderBrush = (System.Windows.Media.SolidColorBrush)bc.ConvertFromString("#CBD5E1")!;
            }
            // Besides the named container, the first Border directly inside ModalReportPreview
            // gets its background recoloured; with no such Border, this step is skipped.
            var container = ModalReportPreview?.Children.OfType<System.Windows.Controls.Border>().FirstOrDefault();
            if (container != null)
            {
                container.Background = (System.Windows.Media.SolidColorBrush)bc.ConvertFromString("#FFFFFF")!;
            }
        }
        else
        {
            TxtReportPreviewTitle.Foreground = System.Windows.Media.Brushes.White;
            TxtReportPreviewBody.Foreground = (System.Windows.Media.SolidColorBrush)bc.ConvertFromString("#F8FAFC")!;
            if (BorderReportPreviewContainer != null)
            {
                BorderReportPreviewContainer.Background = (System.Windows.Media.SolidColorBrush)bc.ConvertFromString("#0F172A")!;
                BorderReportPreviewContainer.BorderBrush = (System.Windows.Media.SolidColorBrush)bc.ConvertFromString("#334155")!;
            }
            // Same lookup as the light branch, with the dark background.
            var container = ModalReportPreview?.Children.OfType<System.Windows.Controls.Border>().FirstOrDefault();
            if (container != null)
            {
                container.Background = (System.Windows.Media.SolidColorBrush)bc.ConvertFromString("#1E293B")!;
            }
        }
    }
    catch { }

    // Runs after the try, so the dialog becomes visible whether or not the colours were applied.
    ModalReportPreview.Visibility = Visibility.Visible;
}

        private void BtnCloseReportPreview_Click(object sender, RoutedEventArgs e) { ModalReportPreview.Visibility = Visibility.Collapsed; }
        
        /// <summary>
        /// Shows the confirmation and closes the preview; the printer is not called in this
        /// handler.
        /// </summary>
        private void BtnPrintPreviewTicket_Click(object sender, RoutedEventArgs e) { MessageBox.Show("Ticket thermique envoyé é l'imprimante (ESC/POS 80mm).", "Impression Réussie", MessageBoxButton.OK, MessageBoxImage.Information); ModalReportPreview.Visibility = Visibility.Collapsed; }

        // =================================================================================
        // 🚚 GESTION DES LIVRAISONS
        // =================================================================================

        private void NavLivraisons_Click(object sender, RoutedEventArgs e)
        {
            // Every view is hidden first, so only the deliveries screen is left visible.
            HideAllViews();
            ViewDeliveries.Visibility = Visibility.Visible;
            LoadDeliveriesView();
        }

        private void LoadDeliveriesView()
        {
            // Without a delivery service the view stays empty; the drivers and grid keep whatever
            // they held before.
            if (_deliveryService == null) return;
            var drivers = _deliveryService.GetDrivers().ToList();
            CmbDrivers.ItemsSource = drivers;
            // The first driver is preselected so assignment works without touching the list; an
            // empty list leaves no selection.
            if (drivers.Any()) { CmbDrivers.SelectedIndex = 0; }
            // Loads all deliveries, whichever sub-tab radio is currently checked.
            GridDeliveries.ItemsSource = _deliveryService.GetDeliveries(null, null).ToList();
        }

        private void BtnRefreshDeliveries_Click(object sender, RoutedEventArgs e) { LoadDeliveriesView(); }

        private void DeliverySubTab_Changed(object sender, RoutedEventArgs e)
        {
            // The guard covers calls before the grid or service exists, as can happen when a
            // checked event fires during window initialisation.
            if (GridDeliveries == null || _deliveryService == null) return;
            // Tabs are tested in order: in progress, all, then delivered history; if none is
            // checked, the grid keeps its previous source.
            if (TabLivEnCours.IsChecked == true) { GridDeliveries.ItemsSource = _deliveryService.GetDeliveries("EN_LIVRAISON", null).ToList(); }
            else if (TabLivCRUD.IsChecked == true) { GridDeliveries.ItemsSource = _deliveryService.GetDeliveries(null, null).ToList(); }
            else if (TabLivHist.IsChecked == true) { GridDeliveries.ItemsSource = _deliveryService.GetDeliveries("LIVRÉE", null).ToList(); }
            // The theme is reapplied to the whole view after the grid gets its new items.
            if (ViewDeliveries != null) { ApplyThemeToLogicalTree(ViewDeliveries, _isLightMode); }
        }

        private void BtnAssignDriver_Click(object sender, RoutedEventArgs e)
        {
            // Both a grid row and a driver are required, each with its own warning when missing.
            if (GridDeliveries.SelectedItem is Delivery delivery)
            {
                if (CmbDrivers.SelectedItem is DeliveryDriver driver)
                {
                    // Assignment moves the delivery to EN_LIVRAISON and passes the driver's id and
                    // name together.
                    _deliveryService.UpdateDeliveryStatus(delivery.Id, "EN_LIVRAISON", driver.Id, driver.Name);
                    MessageBox.Show($"Course {delivery.DeliveryNumber} assignée avec succès au livreur '{driver.Name}' !", "Assignation Réussie", MessageBoxButton.OK, MessageBoxImage.Information);
                    // Reloading resets the grid to all deliveries and reselects the first driver.
                    LoadDeliveriesView();
                }
                else { MessageBox.Show("Veuillez sélectionner un livreur dans la liste dûroulante.", "Livreur requis", MessageBoxButton.OK, MessageBoxImage.Warning); }
            }
            else { MessageBox.Show("Veuillez sélectionner une livraison dans le tableau.", "Sélection requise", MessageBoxButton.OK, MessageBoxImage.Warning); }
        }

        private void BtnSetInTransit_Click(object sender, RoutedEventArgs e)
        {
            if (GridDeliveries.SelectedItem is Delivery delivery)
            {
                // Same status as assignment, but driver id and name are passed as null.
                _deliveryService.UpdateDeliveryStatus(delivery.Id, "EN_LIVRAISON", null, null);
                MessageBox.Show("Course " + delivery.DeliveryNumber + " marquée 'En Course' / En route vers le client !", "Statut Mis à Jour", MessageBoxButton.OK, MessageBoxImage.Information);
                LoadDeliveriesView();
            }
            else { MessageBox.Show("Veuillez sélectionner une livraison dans le tableau.", "Sélection requise", MessageBoxButton.OK, MessageBoxImage.Warning); }
        }

        private void BtnSetDelivered_Click(object sender, RoutedEventArgs e)
        {
            if (GridDeliveries.SelectedItem is Delivery delivery)
            {
                // The amount is shown with three decimals, e.g. 12.5 becomes 12.500 DT; answering
                // No changes nothing.
                if (MessageBox.Show($"Confirmer la livraison de la course {delivery.DeliveryNumber} au client '{delivery.CustomerName}' ?\nMontant : {delivery.TotalAmount:N3} DT", "Confirmation Livraison", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                {
                    // Status becomes LIVRÉE, the value the history tab filters on.
                    _deliveryService.UpdateDeliveryStatus(delivery.Id, "LIVRÉE", null, null);
                    MessageBox.Show("Course " + delivery.DeliveryNumber + " marquée 'LIVRÉE' avec succès !", "Livraison Terminée", MessageBoxButton.OK, MessageBoxImage.Information);
                    LoadDeliveriesView();
                }
            }
            else { MessageBox.Show("Veuillez sélectionner une livraison dans le tableau.", "Sélection requise", MessageBoxButton.OK, MessageBoxImage.Warning); }
        }

        private void BtnSetNotDelivered_Click(object sender, RoutedEventArgs e)
        {
            if (GridDeliveries.SelectedItem is Delivery delivery)
            {
                // Only a Yes answer marks the delivery as failed.
                if (MessageBox.Show("Marquer la course " + delivery.DeliveryNumber + " comme 'Non Livrée' / Échec de remise ?\n(Client absent, adresse incorrecte ou refus)", "Échec Livraison", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
                {
                    // The stored status is ÉCHEC, while the confirmation text speaks of NON
                    // LIVRÉE.
                    _deliveryService.UpdateDeliveryStatus(delivery.Id, "ÉCHEC", null, null);
                    MessageBox.Show("Course " + delivery.DeliveryNumber + " marquée 'NON LIVRÉE'.", "Statut Mis À Jour", MessageBoxButton.OK, MessageBoxImage.Information);
                    LoadDeliveriesView();
                }
            }
            else { MessageBox.Show("Veuillez sélectionner une livraison dans le tableau.", "Sélection requise", MessageBoxButton.OK, MessageBoxImage.Warning); }
        }

        // =================================================================================
        // 📦 COCKPIT STOCK
        // =================================================================================

        private void NavStock_Click(object sender, RoutedEventArgs e)
        {
            // Hides other views before showing the stock screen, as the deliveries navigation
            // does.
            HideAllViews();
            ViewStock.Visibility = Visibility.Visible;
            LoadStockCockpit();
        }

        private void LoadStockCockpit()
        {
            // Order: KPI counters first, then the family filter, then the products sub-panel.
            RefreshStockKpis();
            PopulateStockFilters();
            ShowStockSubPanel("PRODUCTS");
        }

        private void RefreshStockKpis()
        {
            // Without a stock service the KPI texts keep their previous values.
            if (_stockService == null) return;
            // Statistics are requested for the current store and tenant together.
            var stats = _stockService.GetStockKpiStats(_storeId, _tenantId);
            TxtKpiStockTotalProds.Text = stats.TotalProducts.ToString();
            TxtKpiStockActiveProds.Text = stats.ActiveProducts.ToString();
            TxtKpiStockOutOfStock.Text = stats.OutOfStockCount.ToString();
            TxtKpiStockLowStock.Text = stats.LowStockCount.ToString();
            // Stock value is shown with three decimals followed by DT.
            TxtKpiStockTotalValue.Text = $"{stats.TotalStockValuePmp:N3} DT";
            TxtKpiStockRawMaterials.Text = stats.RawMaterialsCount.ToString();
            TxtKpiStockComposite.Text = stats.CompositeProductsCount.ToString();
            TxtKpiStockPacks.Text = stats.PacksCount.ToString();
        }

        private void PopulateStockFilters()
        {
            // Both the repository and the combo must exist, or the filter is left untouched.
            if (_productRepo == null || CmbFilterStockCategory == null) return;
            var categories = _productRepo.GetCategories(false).ToList();
            // A leading entry with a null Id stands for all families; through SelectedValuePath
            // "Id", selecting it gives a null SelectedValue.
            var items = new List<object> { new { Id = (Guid?)null, Name = "Toutes les Familles" } };
            // Each category becomes an anonymous object with the same Id and Name shape, so one
            // display path and one value path serve every entry.
            items.AddRange(categories.Select(c => new { Id = (Guid?)c.Id, Name = c.Name }));
            CmbFilterStockCategory.ItemsSource = items;
            CmbFilterStockCategory.DisplayMemberPath = "Name";
            CmbFilterStockCategory.SelectedValuePath = "Id";
            // Index 0 selects the all-families entry after every repopulation.
            CmbFilterStockCategory.SelectedIndex = 0;
        }

        private void KpiCard_Click(object sender, MouseButtonEventArgs e)
        {
            // The card's Tag selects the action; a card without a string Tag is ignored.
            if (sender is Border card && card.Tag is string tag)
            {
                switch (tag)
                {
                    case "ALL":
                        ShowStockSubPanel("PRODUCTS");
                        // ALL also resets the type filter to its first entry before loading, while
                        // ACTIVE loads with the filter unchanged.
                        if (CmbFilterStockType != null) { CmbFilterStockType.SelectedIndex = 0; }
                        LoadStockProducts();
                        break;
                    case "ACTIVE":
                        ShowStockSubPanel("PRODUCTS");
                        LoadStockProducts();
                        break;
                    // Both the out-of-stock and low-stock cards open the same alerts sub-panel.
                    case "OUT_OF_STOCK":
                    case "LOW_STOCK":
                        ShowStockSubPanel("ALERTS");
                        break;
                    // An unrecognised tag matches no case and does nothing.
                    case "RAW_MATERIAL":
                        ShowStockSubPanel("RAW_MATERIALS");
                        break;
                    case "COMPOSITE":
                        ShowStockSubPanel("COMPOSITE");
                        break;
                    case "PACKS":
                        ShowStockSubPanel("PACKS");
                        break;
                }
            }
        }

        /// <summary>
        /// Sub-panel navigation takes the panel name from the button's Tag, as the station filter
        /// does.
        /// </summary>
        private void NavStockSub_Click(object sender, RoutedEventArgs e) { if (sender is Button b && b.Tag is string tag) ShowStockSubPanel(tag); }
    }
}
