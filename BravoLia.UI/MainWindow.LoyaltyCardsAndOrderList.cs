/*
 * Runs the loyalty-card row actions, the new-driver form and the order list of the main window.
 * Card buttons take their card from the button's DataContext and call the loyalty service. After a
 * change, each handler shows a message box and then reloads the affected loyalty panel by name.
 * The points modal is a two-step flow: opening it stores the card in _adjustingLoyaltyCard, and
 * saving reads that field. LoadOrders fills the shared _allLoadedOrders list, computes the KPI
 * counters from it, and then calls ApplyOrdersFilter.
 */
using System;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Collections.Generic;
using System.Linq;
using BravoLia.Application;
using BravoLia.Core.Models;

namespace BravoLia.UI
{
    public partial class MainWindow : Window
    {
        // The card whose row opened the points-adjust modal.
        private LoyaltyCard? _adjustingLoyaltyCard;

        private void BtnAdjustCardPoints_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.DataContext != null)
            {
                // The as-cast leaves the field null when the DataContext is not a LoyaltyCard, and
                // saving then shows the warning. If the sender is not a button with a DataContext,
                // this line is skipped and the field keeps the card stored by an earlier click.
                _adjustingLoyaltyCard = btn.DataContext as LoyaltyCard;
                try
                {
                    // DataContext is read dynamically, so a bound item without CardNumber,
                    // CustomerName or CurrentPoints throws a runtime binder error. The empty catch
                    // then skips the summary, but the modal still opens below.
                    dynamic card = btn.DataContext;
                    // These fallback texts are used only when the property exists but holds null.
                    // A missing property throws instead.
                    string cardNumber = (string)(card.CardNumber ?? "FID-2026");
                    string clientName = (string)(card.CustomerName ?? "Client");
                    // A null CurrentPoints, or one that cannot be converted to int, also throws,
                    // so no summary line is written.
                    int balance = (int)card.CurrentPoints;

                    if (TxtLoyaltyAdjustClientSummary != null)
                    {
                        TxtLoyaltyAdjustClientSummary.Text = $"Carte : {cardNumber} | Client : {clientName} | Solde actuel : {balance} pts";
                    }
                }
                catch { }
            }

            // The modal opens whether or not the summary was filled.
            if (ModalLoyaltyPointsAdjust != null)
            {
                ModalLoyaltyPointsAdjust.Visibility = Visibility.Visible;
            }
        }

        private void BtnCloseLoyaltyAdjustModal_Click(object sender, RoutedEventArgs e)
        {
            if (ModalLoyaltyPointsAdjust != null)
            {
                ModalLoyaltyPointsAdjust.Visibility = Visibility.Collapsed;
            }
        }

        private void BtnSaveLoyaltyAdjustModal_Click(object sender, RoutedEventArgs e)
        {
            // This guard is reached when the modal was opened without a LoyaltyCard being stored.
            if (_adjustingLoyaltyCard == null)
            {
                MessageBox.Show("Veuillez ouvrir l'ajustement depuis la ligne d'une carte.", "Validation", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // The adjustment falls back to 50 when the box is empty or unparsable. For example,
            // "abc" gives 50 and " 120 " gives 120. A signed entry such as "-20" also parses, and
            // the debit branch then sends +20.
            int adjustment = 50;
            if (int.TryParse(TxtLoyaltyAdjustPoints?.Text?.Trim(), out int parsed)) adjustment = parsed;
            // Any index other than 0 counts as a debit. This includes a missing combo, because
            // null == 0 is false.
            bool isCrediting = CmbLoyaltyAdjustType?.SelectedIndex == 0; // 0 = Créditer

            // Trim of an empty box yields "" rather than null, so the default reason applies only
            // when the textbox itself is null.
            string reason = TxtLoyaltyAdjustReason?.Text?.Trim() ?? "Geste commercial";
            string actionText = isCrediting ? $"+{adjustment} points" : $"-{adjustment} points";

            // The card, the customer's balance and the ledger are written together.
            _loyaltyService.AdjustCardPoints(_adjustingLoyaltyCard.Id, isCrediting ? adjustment : -adjustment, reason);
            // The service call has no try/catch, so if it throws, this message, the closing of the
            // modal and the reloads below do not run.
            MessageBox.Show($"Solde de points ajusté avec succès ({actionText}) !\nMotif : {reason}", "Fidélité CYLAFEN", MessageBoxButton.OK, MessageBoxImage.Information);
            
            if (ModalLoyaltyPointsAdjust != null)
            {
                ModalLoyaltyPointsAdjust.Visibility = Visibility.Collapsed;
            }

            // The cards and ledger panels are reloaded after the modal closes, so the lists
            // reflect the stored data.
            PopulateLoyaltySubPanelData("PanelLoyaltyCards");
            PopulateLoyaltySubPanelData("PanelLoyaltyLedger");
        }

        private void BtnToggleCardStatus_Click(object sender, RoutedEventArgs e)
        {
            // The property pattern returns early unless the sender is a Button whose DataContext
            // is a LoyaltyCard.
            if (sender is not Button { DataContext: LoyaltyCard card }) return;
            _loyaltyService.ToggleCardStatus(card.Id);
            MessageBox.Show($"Statut de la carte fidélité mis à jour.", "Fidélité", MessageBoxButton.OK, MessageBoxImage.Information);
            // Only the cards panel is reloaded after a status toggle.
            PopulateLoyaltySubPanelData("PanelLoyaltyCards");
        }

        private void BtnDeleteCard_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not Button { DataContext: LoyaltyCard card }) return;
            // The card is deleted only when the user answers Yes. Any other answer leaves it and
            // shows nothing.
            if (MessageBox.Show("Êtes-vous sûr de vouloir supprimer cette carte de fidélité ?", "Confirmation", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                _loyaltyService.DeleteCard(card.Id);
                MessageBox.Show("Carte de fidélité supprimée.", "Fidélité", MessageBoxButton.OK, MessageBoxImage.Information);
                PopulateLoyaltySubPanelData("PanelLoyaltyCards");
            }
        }

        private void BtnPrintLoyaltyCard_Click(object sender, RoutedEventArgs e)
        {
            MessageBox.Show("Impression de la Écarte fidélité avec QR code...", "Impression", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private void BtnRefreshLoyaltyDashboard_Click(object sender, RoutedEventArgs e)
        {
            LoadLoyaltyDashboard();
        }

        private void BtnRecalculateSegments_Click(object sender, RoutedEventArgs e)
        {
            // Segments are recalculated before the segments panel is reloaded, so the panel shows
            // the new result.
            _loyaltyService.RecalculateSegments();
            PopulateLoyaltySubPanelData("PanelLoyaltySegments");
            MessageBox.Show("Segmentation client recalculée avec succès.", "Fidélité", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private void BtnClaimCashback_Click(object sender, RoutedEventArgs e)
        {
            // Only shows a message; no service is called and no panel is reloaded.
            MessageBox.Show("Cashback appliqué© sur le panier de vente.", "Fidélité", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private void BtnClaimLoyalty_Click(object sender, RoutedEventArgs e)
        {
            MessageBox.Show("Points de fidélité échangés contre une remise.", "Fidélité", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private void LoadDeliveries() { }

        private void BtnNewDriver_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The form is reset on each opening, so entries from an earlier driver do not
                // carry over. The defaults are vehicle index 0 with both Active and Available
                // checked.
                if (ModalDriverForm != null)
                {
                    if (TxtDriverFormName != null) TxtDriverFormName.Text = "";
                    if (TxtDriverFormPhone != null) TxtDriverFormPhone.Text = "";
                    if (CmbDriverFormVehicle != null) CmbDriverFormVehicle.SelectedIndex = 0;
                    if (ChkDriverFormActive != null) ChkDriverFormActive.IsChecked = true;
                    if (ChkDriverFormAvailable != null) ChkDriverFormAvailable.IsChecked = true;
                    ModalDriverForm.Visibility = Visibility.Visible;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Erreur : " + ex.Message, "Erreur", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void BtnCloseDriverModal_Click(object sender, RoutedEventArgs e)
        {
            if (ModalDriverForm != null)
            {
                ModalDriverForm.Visibility = Visibility.Collapsed;
            }
        }

        private void BtnSaveDriverModal_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // A whitespace-only name trims to "", so it fails the check below.
                string name = TxtDriverFormName?.Text?.Trim() ?? "";
                // Phone may stay null here; it becomes "" when the driver is built.
                string phone = TxtDriverFormPhone?.Text?.Trim();

                if (string.IsNullOrEmpty(name))
                {
                    MessageBox.Show("Veuillez renseigner le nom du livreur.", "Validation", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // Vehicle takes the combo's displayed Text, not its index. Comparing IsChecked
                // with == true maps an unchecked or indeterminate (null) box to false.
                _deliveryService.SaveDriver(new DeliveryDriver
                {
                    TenantId = _tenantId,
                    Name = name,
                    Phone = phone ?? "",
                    Vehicle = CmbDriverFormVehicle?.Text ?? "",
                    IsActive = ChkDriverFormActive?.IsChecked == true,
                    IsAvailable = ChkDriverFormAvailable?.IsChecked == true
                });
                MessageBox.Show("✔ Livreur '" + name + "' enregistré avec succès et disponible pour les affectations !", "Livreur Cré", MessageBoxButton.OK, MessageBoxImage.Information);
                // The modal closes only after a successful save. When the save throws, the catch
                // below shows the error and the form stays open with its entries.
                if (ModalDriverForm != null)
                {
                    ModalDriverForm.Visibility = Visibility.Collapsed;
                }
                // The delivery view's driver list picks up the new driver.
                LoadDeliveriesView();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Erreur : " + ex.Message, "Erreur", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void LoadOrders()
        {
            // The outer catch is empty, so an error in the KPI updates or in ApplyOrdersFilter is
            // swallowed. Anything already written before the failure stays as it is.
            try
            {
                var orders = new List<Order>();

                // Sample orders are never mixed with service data: the samples below are added
                // only when no service exists.
                if (_orderService != null)
                {
                    try
                    {
                        // A failing or null result from the service leaves the list empty. A load
                        // error is therefore never shown to the user.
                        var loaded = _orderService.GetOrders(_storeId, null, null);
                        if (loaded != null) orders.AddRange(loaded);
                    }
                    catch { }
                }

                // Sans service de commandes, peupler des commandes d'exemple avec statuts variés
                if (orders.Count == 0 && _orderService == null)
                {
                    // When a service exists but returns nothing, the list stays empty and all KPIs
                    // show zero.
                    orders.Add(new Order
                    {
                        Id = System.Guid.NewGuid(),
                        OrderNumber = "CMD-2026-001",
                        CreatedAt = System.DateTime.UtcNow.AddHours(-2),
                        CustomerName = "Alpha Distribution SARL",
                        CustomerPhone = "+216 00 000 001",
                        OrderType = "SUR_PLACE",
                        SubTotal = 45.000m,
                        DiscountTotal = 0m,
                        TaxAmount = 8.550m,
                        TotalAmount = 53.550m,
                        PaidAmount = 53.550m,
                        PaymentStatus = "PAYE",
                        Status = "LIVRÉE",
                        Items = new List<OrderItem> { new OrderItem { Quantity = 2, ProductName = "Menu Maxi Burger", TotalLine = 53.550m } }
                    });
                    orders.Add(new Order
                    {
                        Id = System.Guid.NewGuid(),
                        OrderNumber = "CMD-2026-002",
                        CreatedAt = System.DateTime.UtcNow.AddMinutes(-45),
                        CustomerName = "Client Démo Un",
                        CustomerPhone = "+216 00 000 002",
                        OrderType = "RETRAIT_MAGASIN",
                        SubTotal = 25.200m,
                        DiscountTotal = 0m,
                        TaxAmount = 4.788m,
                        TotalAmount = 29.988m,
                        PaidAmount = 29.988m,
                        PaymentStatus = "PAYE",
                        Status = "PRÊTE",
                        Items = new List<OrderItem> { new OrderItem { Quantity = 1, ProductName = "Pizza Fruits de Mer", TotalLine = 29.988m } }
                    });
                    orders.Add(new Order
                    {
                        Id = System.Guid.NewGuid(),
                        OrderNumber = "CMD-2026-003",
                        CreatedAt = System.DateTime.UtcNow.AddMinutes(-12),
                        CustomerName = "Restaurant Le Gourmet",
                        CustomerPhone = "+216 00 000 003",
                        OrderType = "LIVRAISON",
                        SubTotal = 105.000m,
                        DiscountTotal = 0m,
                        TaxAmount = 19.950m,
                        TotalAmount = 124.950m,
                        PaidAmount = 0m,
                        PaymentStatus = "NON_PAYE",
                        Status = "EN_PRÉPARATION",
                        Items = new List<OrderItem> { new OrderItem { Quantity = 3, ProductName = "Assortiment Grillades", TotalLine = 124.950m } }
                    });
                    orders.Add(new Order
                    {
                        Id = System.Guid.NewGuid(),
                        OrderNumber = "CMD-2026-004",
                        CreatedAt = System.DateTime.UtcNow.AddMinutes(-5),
                        CustomerName = "Client Démo Deux",
                        CustomerPhone = "+216 00 000 004",
                        OrderType = "COMMANDE_CLIENT",
                        SubTotal = 32.100m,
                        DiscountTotal = 0m,
                        TaxAmount = 6.100m,
                        TotalAmount = 38.200m,
                        PaidAmount = 20.000m,
                        PaymentStatus = "PARTIELLEMENT_PAYE",
                        Status = "CONFIRMÉE",
                        Items = new List<OrderItem> { new OrderItem { Quantity = 2, ProductName = "Sandwich Spécial", TotalLine = 38.200m } }
                    });
                    orders.Add(new Order
                    {
                        Id = System.Guid.NewGuid(),
                        OrderNumber = "CMD-2026-005",
                        CreatedAt = System.DateTime.UtcNow.AddMinutes(-2),
                        CustomerName = "Société Maghreb IT",
                        CustomerPhone = "+216 00 000 005",
                        OrderType = "LIVRAISON",
                        SubTotal = 85.000m,
                        DiscountTotal = 5.000m,
                        TaxAmount = 15.200m,
                        TotalAmount = 95.200m,
                        PaidAmount = 0m,
                        PaymentStatus = "NON_PAYE",
                        Status = "EN_LIVRAISON",
                        Items = new List<OrderItem> { new OrderItem { Quantity = 4, ProductName = "Formule Déjeuner", TotalLine = 95.200m } }
                    });
                }

                // The shared field is replaced before the KPIs and the filter run, so both read
                // this load's orders.
                _allLoadedOrders = orders;

                // Mise à jour des indicateurs KPI calculés dynamiquement
                if (TxtKpiOrdersTotal != null) TxtKpiOrdersTotal.Text = _allLoadedOrders.Count.ToString();
                // Both the plain and the accented spelling are searched, so "EN_PRÉPARATION"
                // counts. Among the samples, only one order matches.
                if (TxtKpiOrdersInPrep != null) TxtKpiOrdersInPrep.Text = _allLoadedOrders.Count(o => (o.Status ?? "").IndexOf("PREPAR", StringComparison.OrdinalIgnoreCase) >= 0 || (o.Status ?? "").IndexOf("PRÉPAR", StringComparison.OrdinalIgnoreCase) >= 0).ToString();
                // "PRÊTE" matches through "PRÊT". Of the samples, one order counts here.
                if (TxtKpiOrdersReady != null) TxtKpiOrdersReady.Text = _allLoadedOrders.Count(o => (o.Status ?? "").IndexOf("PRET", StringComparison.OrdinalIgnoreCase) >= 0 || (o.Status ?? "").IndexOf("PRÊT", StringComparison.OrdinalIgnoreCase) >= 0).ToString();
                // A status containing "LIVR" or the LIVRAISON type is enough, so a delivered order
                // also counts. In the samples, the LIVRÉE, EN_LIVRAISON and LIVRAISON-type orders
                // give 3.
                if (TxtKpiOrdersToDeliver != null) TxtKpiOrdersToDeliver.Text = _allLoadedOrders.Count(o => (o.Status ?? "").IndexOf("LIVR", StringComparison.OrdinalIgnoreCase) >= 0 || o.OrderType == "LIVRAISON").ToString();
                // The search is on Status, not PaymentStatus, so "PAYE" counts only if it appears
                // in the status text. Counters can overlap: the sample LIVRÉE order counts both
                // here (1) and as to-deliver.
                if (TxtKpiOrdersCompleted != null) TxtKpiOrdersCompleted.Text = _allLoadedOrders.Count(o => (o.Status ?? "").IndexOf("TERMINE", StringComparison.OrdinalIgnoreCase) >= 0 || (o.Status ?? "").IndexOf("PAYE", StringComparison.OrdinalIgnoreCase) >= 0 || (o.Status ?? "").IndexOf("LIVREE", StringComparison.OrdinalIgnoreCase) >= 0 || (o.Status ?? "").IndexOf("LIVRÉE", StringComparison.OrdinalIgnoreCase) >= 0).ToString();
                // The sum covers every order regardless of status or payment. The samples give
                // 53.550 + 29.988 + 124.950 + 38.200 + 95.200 = 341.888, shown with three decimals
                // in current-culture format.
                if (TxtKpiOrdersRevenue != null) TxtKpiOrdersRevenue.Text = $"{_allLoadedOrders.Sum(o => o.TotalAmount):N3} DT";

                // The filter runs last, after the shared list and the KPIs are set.
                ApplyOrdersFilter();
            }
            catch (Exception)
            {
            }
        }
    }
}
