/*
 * Routes the main window's navigation and menu clicks to its views, and handles the point-of-sale
 * cart actions. Each navigation handler calls HideAllViews, makes one view visible, and then runs
 * that view's loaders. Menu items that share a handler carry a menu code in their Tag, and a
 * switch uses it to pick the view or purchases tab. The cart in _cartItems can be parked as a
 * SuspendedSale with its items serialized to JSON, restored later, given a flat discount, or
 * refunded by document number through the sales service. The cash-count denomination list is also
 * built here, and each entry triggers a recount when it changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using BravoLia.Core.Models;

namespace BravoLia.UI
{
    public partial class MainWindow
    {
        private void NavCaisse_Click(object sender, RoutedEventArgs e)
        {
            var btn = sender as Button;
            // When OpenMenuOrDirectAction returns true, it has already handled the click and the
            // POS view is not opened. Clicks from a non-Button sender skip that check.
            if (btn != null && OpenMenuOrDirectAction(btn)) return;

            HideAllViews();
            // Unlike MenuPOS_Click, ViewPos is null-checked here, but the catalog and categories
            // are loaded either way.
            if (ViewPos != null) ViewPos.Visibility = Visibility.Visible;
            LoadCatalog();
            LoadCategories();
        }

        private void MenuPOS_Click(object sender, RoutedEventArgs e)
        {
            HideAllViews();
            ViewPos.Visibility = Visibility.Visible;
            LoadCatalog();
            LoadCategories();
        }

        private void MenuResto_Click(object sender, RoutedEventArgs e)
        {
            HideAllViews();
            ViewRestaurant.Visibility = Visibility.Visible;
            LoadRestaurantZones();
            LoadRestaurantTables();
        }

        private void MenuKDS_Click(object sender, RoutedEventArgs e)
        {
            HideAllViews();
            ViewKDS.Visibility = Visibility.Visible;
            LoadKdsOrders("");
        }

        private void MenuDepenses_Click(object sender, RoutedEventArgs e)
        {
            HideAllViews();
            ViewExpenses.Visibility = Visibility.Visible;
            LoadExpensesView();
        }

        private void MenuVersements_Click(object sender, RoutedEventArgs e)
        {
            HideAllViews();
            ViewBankDeposits.Visibility = Visibility.Visible;
            LoadBankDepositsView();
        }

        private void MenuOuvertureFermeture_Click(object sender, RoutedEventArgs e)
        {
            HideAllViews();
            ViewClose.Visibility = Visibility.Visible;
            LoadClosureView();
        }

        private void MenuRapportX_Click(object sender, RoutedEventArgs e)
        {
            // The X report has no menu view of its own, so the click is forwarded with the same
            // sender and arguments.
            BtnReportX_Click(sender, e);
        }

        private void MenuRapportZ_Click(object sender, RoutedEventArgs e)
        {
            // The Z report is reached through the opening/closing view rather than a separate
            // handler.
            MenuOuvertureFermeture_Click(sender, e);
        }

        // =======================================================
        // VENTES, COMMANDES, ACHATS, RAPPORTS (barre du haut)
        // =======================================================

        /// <summary>
        /// Items of the Ventes menu: the Tag (a VENTES.* menu code) picks the document list shown.
        /// </summary>
        private void MenuVentesDocuments_Click(object sender, RoutedEventArgs e)
        {
            HideAllViews();
            // A missing or non-string Tag gives null, so no case matches and every view stays
            // hidden after HideAllViews.
            switch ((sender as FrameworkElement)?.Tag as string)
            {
                case "VENTES.LISTE": ViewSales.Visibility = Visibility.Visible; LoadSalesList(); break;
                case "VENTES.DEVIS": ViewQuotes.Visibility = Visibility.Visible; LoadQuotesList(); break;
                case "VENTES.BL": ViewDeliveryNotes.Visibility = Visibility.Visible; LoadBLList(); break;
                case "VENTES.AVOIRS": ViewCreditNotes.Visibility = Visibility.Visible; LoadCreditNotesList(); break;
                case "VENTES.BONSSORTIE": ViewStockOut.Visibility = Visibility.Visible; LoadStockOutList(); break;
                case "VENTES.RETOURS": ViewReturns.Visibility = Visibility.Visible; LoadReturnsList(); break;
            }
        }

        /// <summary>
        /// The "Nouveau" button of each document list opens the creation form for the type in its Tag.
        /// </summary>
        private void BtnNewDocument_Click(object sender, RoutedEventArgs e)
        {
            // Without a string Tag, nothing opens.
            if ((sender as FrameworkElement)?.Tag is string docType) OpenDocumentCreationModal(docType);
        }

        private void NavCommandes_Click(object sender, RoutedEventArgs e)
        {
            HideAllViews();
            ViewOrders.Visibility = Visibility.Visible;
            LoadOrders();
        }

        /// <summary>
        /// Items of the Achats menu: the Tag (an ACHATS.* menu code) picks the purchases tab, or the
        /// supplier directory of the stock view.
        /// </summary>
        private void MenuAchats_Click(object sender, RoutedEventArgs e)
        {
            HideAllViews();
            var code = (sender as FrameworkElement)?.Tag as string;
            // The supplier directory lives inside the stock view, so it is handled before the
            // purchases view is made visible.
            if (code == "ACHATS.FOURNISSEURS")
            {
                ViewStock.Visibility = Visibility.Visible;
                ShowStockSubPanel("SUPPLIERS");
                return;
            }
            ViewPurchases.Visibility = Visibility.Visible;
            // An unrecognised code still shows the purchases view but leaves its tab unchanged.
            switch (code)
            {
                // Only the new-purchase tab initializes a fresh document, with the code "FA". The
                // other tabs just switch.
                case "ACHATS.NOUVEL_ACHAT": ShowAchatsTab("NEW"); InitNewPurchaseDocument("FA"); break;
                case "ACHATS.COMMANDES": ShowAchatsTab("ORDERS"); break;
                case "ACHATS.RECEPTIONS": ShowAchatsTab("RECEIPTS"); break;
                case "ACHATS.FACTURES": ShowAchatsTab("INVOICES"); break;
                case "ACHATS.RETOURS": ShowAchatsTab("RETURNS"); break;
            }
        }

        private void NavRapports_Click(object sender, RoutedEventArgs e)
        {
            HideAllViews();
            ViewReports.Visibility = Visibility.Visible;
            // The cashier filter is filled before LoadCurrentReport runs.
            PopulateReportCashiersFilter();
            LoadCurrentReport();
        }

        // =======================================================
        // VENTES EN ATTENTE & REMBOURSEMENTS
        // =======================================================

        private void BtnHoldSale_Click(object sender, RoutedEventArgs e)
        {
            // Parking an empty cart is refused, so a suspended sale always has at least one item.
            if (!_cartItems.Any())
            {
                MessageBox.Show("Le panier est vide. Impossible de mettre en attente.", "Panier Vide", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The parked sale is always recorded under this fixed counter-customer name.
            string selectedCustName = "Client Comptoir";

            // Totals are computed here rather than read from the screen. For example, 2 × 10.000
            // with a 1.000 discount gives a subtotal of 20.000 and a total of 19.000. If discounts
            // exceed the subtotal, Math.Max clamps the total to 0.
            decimal subTotal = _cartItems.Sum(i => i.Quantity * i.UnitPrice);
            decimal discountTotal = _cartItems.Sum(i => i.DiscountAmount);
            decimal total = Math.Max(0, subTotal - discountTotal);

            // _currentSession is dereferenced for its Id, so a session must be open before a sale
            // can be parked.
            var sale = new SuspendedSale
            {
                TenantId = _tenantId,
                StoreId = _storeId,
                TerminalId = _terminalId,
                SessionId = _currentSession.Id,
                UserId = _cashierId,
                UserName = GetCurrentUserName(),
                CustomerName = selectedCustName,
                SubTotal = subTotal,
                DiscountTotal = discountTotal,
                TotalAmount = total,
                ItemsJson = System.Text.Json.JsonSerializer.Serialize(_cartItems.ToList())
            };

            // ReferenceNumber is not set in the initializer, so the message below reads it only
            // after SuspendSale has run. The cart is cleared only after the save call returns.
            _salesService.SuspendSale(sale);
            _cartItems.Clear();
            UpdateTotals();

            MessageBox.Show($"Panier mis en attente sous la référence {sale.ReferenceNumber}.", "Vente en Attente", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private void BtnResumeSale_Click(object sender, RoutedEventArgs e)
        {
            // Only sales parked on this terminal are offered.
            var suspended = _salesService.GetSuspendedSales(_terminalId).ToList();
            if (!suspended.Any())
            {
                MessageBox.Show("Aucune vente en attente sur ce terminal.", "Information", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            GridSuspendedSales.ItemsSource = suspended;
            ModalSuspendedSales.Visibility = Visibility.Visible;
        }

        private void BtnCloseSuspendedModal_Click(object sender, RoutedEventArgs e)
        {
            ModalSuspendedSales.Visibility = Visibility.Collapsed;
        }

        private void BtnResumeSpecificSale_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.DataContext is SuspendedSale sale)
            {
                try
                {
                    // Malformed JSON throws and is reported by the catch below. A JSON null gives
                    // null items, and then nothing changes and the modal stays open.
                    var items = System.Text.Json.JsonSerializer.Deserialize<List<CartItem>>(sale.ItemsJson);
                    if (items != null)
                    {
                        // The restored items replace whatever is currently in the cart.
                        _cartItems.Clear();
                        foreach (var item in items) _cartItems.Add(item);
                        UpdateTotals();
                        
                        // The parked sale is deleted only after its items are back in the cart, so
                        // a failed restore leaves it available.
                        _salesService.DeleteSuspendedSale(sale.Id);
                        ModalSuspendedSales.Visibility = Visibility.Collapsed;
                        MessageBox.Show($"Panier {sale.ReferenceNumber} restauré avec succès !", "Panier Restauré", MessageBoxButton.OK, MessageBoxImage.Information);
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show($"Erreur lors du rechargement : {ex.Message}", "Erreur", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        private void BtnDeleteSuspendedSale_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.DataContext is SuspendedSale sale)
            {
                if (MessageBox.Show($"Supprimer dûfinitivement la vente en attente {sale.ReferenceNumber} ?", "Confirmation", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                {
                    _salesService.DeleteSuspendedSale(sale.Id);
                    // The grid is re-queried after the deletion. If none remain, the modal stays
                    // open with an empty grid.
                    GridSuspendedSales.ItemsSource = _salesService.GetSuspendedSales(_terminalId).ToList();
                }
            }
        }

        private void BtnApplyDiscount_Click(object sender, RoutedEventArgs e)
        {
            if (!_cartItems.Any())
            {
                MessageBox.Show("Le panier est vide. Veuillez d'abord ajouter des articles.", "Panier Vide", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The rate is fixed at 5%. DiscountAmount is assigned, not added, so applying the
            // discount twice still gives 5%. For example, a line of 3 × 4.000 = 12.000 gets a
            // discount of 0.600.
            decimal discountPercent = 5.0m; // default percent for quick compute
            foreach (var item in _cartItems)
            {
                decimal lineTotal = item.Quantity * item.UnitPrice;
                item.DiscountAmount = (lineTotal * discountPercent) / 100m;
            }

            UpdateTotals();
            MessageBox.Show($"Remise globale de {discountPercent:0}% appliquée sur le panier.", "Remise Appliquée", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private void BtnOpenRefundModal_Click(object sender, RoutedEventArgs e)
        {
            // Both fields are reset each time the modal opens, so earlier input never carries
            // over.
            TxtRefundDocNumber.Text = "";
            TxtRefundReason.Text = "";
            ModalRefundSale.Visibility = Visibility.Visible;
        }

        private void BtnCloseRefundModal_Click(object sender, RoutedEventArgs e)
        {
            ModalRefundSale.Visibility = Visibility.Collapsed;
        }

        private void BtnConfirmRefundSale_Click(object sender, RoutedEventArgs e)
        {
            string docNum = TxtRefundDocNumber.Text.Trim();
            string reason = TxtRefundReason.Text.Trim();

            if (string.IsNullOrWhiteSpace(docNum))
            {
                MessageBox.Show("Veuillez saisir le numéro de ticket / vente.", "Champ Obligatoire", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (string.IsNullOrWhiteSpace(reason))
            {
                MessageBox.Show("Le motif du remboursement est obligatoire pour l'audit.", "Champ Obligatoire", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The sale is looked up through _salesRepo by its document number, but the refund
            // itself goes through _salesService by Id.
            var sale = _salesRepo.GetSaleByDocumentNumber(docNum);
            if (sale == null)
            {
                MessageBox.Show($"Vente {docNum} introuvable.", "Introuvable", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            try
            {
                // If ProcessRefund throws, the modal stays open with the entered values so the
                // user can retry.
                _salesService.ProcessRefund(sale.Id, _cashierId, GetCurrentUserName(), reason);
                ModalRefundSale.Visibility = Visibility.Collapsed;
                MessageBox.Show($"Remboursement de la vente {docNum} ({sale.TotalAmount:N3} DT) validé avec succès !\nLes articles ont été réintégrés au stock et le mouvement de caisse a été enregistré.", "Remboursement Validé", MessageBoxButton.OK, MessageBoxImage.Information);
                // The catalog is reloaded only after a successful refund.
                LoadCatalog();
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Erreur remboursement : {ex.Message}", "Erreur", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void InitDenominationsList()
        {
            // Clearing first means repeated calls rebuild the list instead of duplicating it.
            _denominations.Clear();
            // Values are in DT with three decimals, so the millime coins are fractions such as
            // 0.500. The list order, from largest note to smallest coin, is the display order.
            var spec = new List<(string Type, string Name, decimal UnitValue)>
            {
                ("BILLET", "Billet 200 DT", 200.000m),
                ("BILLET", "Billet 100 DT", 100.000m),
                ("BILLET", "Billet 50 DT", 50.000m),
                ("BILLET", "Billet 20 DT", 20.000m),
                ("BILLET", "Billet 10 DT", 10.000m),
                ("BILLET", "Billet 5 DT", 5.000m),
                ("PIÈCE", "Pièce 2 DT", 2.000m),
                ("PIÈCE", "Pièce 1 DT", 1.000m),
                ("PIÈCE", "Pièce 500 millimes", 0.500m),
                ("PIÈCE", "Pièce 200 millimes", 0.200m),
                ("PIÈCE", "Pièce 100 millimes", 0.100m),
                ("PIÈCE", "Pièce 50 millimes", 0.050m),
                ("PIÈCE", "Pièce 20 millimes", 0.020m),
                ("PIÈCE", "Pièce 10 millimes", 0.010m)
            };

            foreach (var s in spec)
            {
                var item = new DenominationCountItem
                {
                    Type = s.Type,
                    Name = s.Name,
                    UnitValue = s.UnitValue,
                    Quantity = 0
                };
                // Any property change on any entry, such as an edited Quantity, triggers a full
                // RecalculateDenominations.
                item.PropertyChanged += (sender, e) => RecalculateDenominations();
                _denominations.Add(item);
            }
        }
    }
}
