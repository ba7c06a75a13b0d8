/*
 * Runs the checkout side of the point-of-sale screen: the pack picker, the bottom and side menu
 * buttons, cash-in and cash-out entries, manual discounts, payment, and the receipt modal with its
 * change calculator. ProcessPayment turns the cart into a CheckoutRequest and hands it to the
 * sales service. It then closes any linked kitchen or table order, resets the cart and opens the
 * receipt modal. The receipt modal keeps the finished sale in _currentReceiptSale. Each later
 * change to the amount received recomputes the change, regenerates the ticket text and QR code,
 * and writes the paid and change amounts back to the sales table. _lastCompletedSaleReceipt holds
 * the latest ticket text so the bottom print button can show it again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Extensions.DependencyInjection;
using BravoLia.Application;
using BravoLia.Core.Models;
using BravoLia.Persistence.Repositories;
using BravoLia.Printing;
using Dapper;
using Microsoft.Data.Sqlite;
using BravoLia.UI.Services;

namespace BravoLia.UI
{
    public partial class MainWindow : Window
    {
        // 8. PACK MANAGEMENT DYNAMIC MODAL POPULATION
        private void OpenPacksModal()
        {
            // A product counts as a pack if its type is "Composite" or its name contains "pack" in
            // any letter case; products with a null name are only matched by type.
            var packs = _allProducts.Where(p => p.ProductType == "Composite" || (p.Name != null && p.Name.ToLower().Contains("pack"))).ToList();
            if (!packs.Any())
            {
                // Fall back to the first products of the catalog
                packs = _allProducts.Take(6).ToList();
            }
            // Each listed product becomes the DataContext of its row's controls, which is how
            // BtnAddPackToCart_Click gets back the Product to add.
            GridPacksList.ItemsSource = packs;
            ModalPackManagement.Visibility = Visibility.Visible;
        }

        private void BtnClosePackManagement_Click(object sender, RoutedEventArgs e)
        {
            ModalPackManagement.Visibility = Visibility.Collapsed;
        }

        private void BtnAddPackToCart_Click(object sender, RoutedEventArgs e)
        {
            // Nothing happens, and the modal stays open, unless the sender is a Button whose
            // DataContext is a Product.
            if (sender is Button btn && btn.DataContext is Product pack)
            {
                AddProductToCart(pack);
                ModalPackManagement.Visibility = Visibility.Collapsed;
            }
        }

        // 9. RIGHT ARROW BOTTOM OPERATIONS & SHORTCUTS INTEGRATION
        private void BtnPosGiantTotal_Click(object sender, RoutedEventArgs e)
        {
            OpenPosPaymentSelectionModal(0);
        }

        private void BtnPosBottomPrint_Click(object sender, RoutedEventArgs e)
        {
            // A ticket from the last finished sale takes priority. It is set by OpenReceiptModal
            // and refreshed by UpdateReceiptChangeCalculation, so the reprint shows the latest
            // paid amount.
            if (!string.IsNullOrEmpty(_lastCompletedSaleReceipt))
            {
                TxtThermalReceipt.Text = _lastCompletedSaleReceipt;
                ModalReceipt.Visibility = Visibility.Visible;
            }
            else if (_cartItems != null && _cartItems.Any())
            {
                // With no finished sale, a provisional note is built from the current cart, so a
                // table can get a bill before payment.
                var provisionalNote = new StringBuilder();
                provisionalNote.AppendLine("========================================");
                provisionalNote.AppendLine("        NOTE PROVISOIRE DE COMMANDE     ");
                provisionalNote.AppendLine("========================================");
                provisionalNote.AppendLine($"Date : {DateTime.Now:dd/MM/yyyy HH:mm:ss}");
                provisionalNote.AppendLine($"Opérateur : {_currentUser?.DisplayName ?? "Caissier"}");
                provisionalNote.AppendLine($"Client : {_posSelectedCustomer?.Name ?? "Client Passager"}");
                provisionalNote.AppendLine("----------------------------------------");
                foreach (var i in _cartItems)
                {
                    // Each line is quantity, the name padded to 20 characters, and the line total
                    // right-aligned in 8 characters with three decimals; for example 2 × 1.500
                    // prints 3.000 DT.
                    provisionalNote.AppendLine($"{i.Quantity}x {i.Product.Name,-20} {i.Quantity * i.UnitPrice,8:N3} DT");
                }
                provisionalNote.AppendLine("----------------------------------------");
                provisionalNote.AppendLine($"SOUS-TOTAL HT : {_cartItems.Sum(i => i.Quantity * i.UnitPrice):N3} DT");
                // Only per-line DiscountAmount is subtracted here, not the promotion evaluation
                // that ProcessPayment also weighs. For example, 2 × 1.500 with a 0.500 line
                // discount gives 3.000 sub-total and 2.500 total.
                provisionalNote.AppendLine($"TOTAL TTC : {_cartItems.Sum(i => (i.Quantity * i.UnitPrice) - i.DiscountAmount):N3} DT");
                provisionalNote.AppendLine("========================================");
                provisionalNote.AppendLine("    *** TICKET PROVISOIRE / TABLE ***   ");
                provisionalNote.AppendLine("========================================");
                TxtThermalReceipt.Text = provisionalNote.ToString();
                ModalReceipt.Visibility = Visibility.Visible;
            }
            else
            {
                MessageBox.Show("Aucun ticket précédent enregistré pour réimpression et aucun article dans le panier.", "Réimpression", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        private void BtnPosBottomDrawer_Click(object sender, RoutedEventArgs e)
        {
            MessageBox.Show("Impulsion d'ouverture envoyée au tiroir-caisse connecté (RJ12).", "Tiroir-Caisse", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private void BtnPosBottomCancel_Click(object sender, RoutedEventArgs e)
        {
            // An empty cart returns at once, without asking the user.
            if (!_cartItems.Any()) return;
            if (MessageBox.Show("ÊÊtes-vous sûr de vouloir annuléer la vente en cours et vider le ticket ?", "Annuler Vente", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
            {
                // Clears the cart, then the promo code and the selection, then refreshes the
                // banner and totals so the screen matches the emptied cart.
                _cartItems.Clear();
                _currentCartPromoCode = null;
                _selectedCartItem = null;
                UpdateSelectedProductBanner(null);
                UpdateTotals();
            }
        }

        private void BtnPosBottomDiscounts_Click(object sender, RoutedEventArgs e)
        {
            ModalPosDiscountInput.Visibility = Visibility.Visible;
        }

        // 10. LEFT BOTTOM MENU AND SETTINGS ACCESS
        private void BtnPosMenuSettings_Click(object sender, RoutedEventArgs e)
        {
            // Only users for whom IsSuperOrAdmin is true reach the settings view; others get a
            // warning and stay on the POS.
            if (!IsSuperOrAdmin)
            {
                MessageBox.Show("Accès réservé exclusivement aux administrateurs.", "Accès Restreint", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // Other views are hidden before settings is shown. Then its categories are loaded and
            // the current light or dark theme is applied to the newly visible tree.
            HideAllViews();
            ViewSettings.Visibility = Visibility.Visible;
            LoadSettingsCategories();
            ApplyThemeToLogicalTree(ViewSettings, _isLightMode);
        }

        private void BtnPosMenuOtherOperations_Click(object sender, RoutedEventArgs e)
        {
            ModalPosOtherOperations.Visibility = Visibility.Visible;
        }

        private void BtnClosePosOtherOperations_Click(object sender, RoutedEventArgs e)
        {
            ModalPosOtherOperations.Visibility = Visibility.Collapsed;
        }

        private void BtnPosMenuFinancials_Click(object sender, RoutedEventArgs e)
        {
            // Metrics are taken for the open session, so _currentSession must be set before this
            // menu is used.
            var m = _sessionService.CalculateMetrics(_currentSession.Id);
            TxtPosSessionSummaryInfo.Text = $"Fond de caisse : {m.OpeningAmount:0.000} DT | Ventes Espèces : {m.CashSalesAmount:0.000} DT";
            ModalPosFinancials.Visibility = Visibility.Visible;
        }

        private void BtnClosePosFinancials_Click(object sender, RoutedEventArgs e)
        {
            ModalPosFinancials.Visibility = Visibility.Collapsed;
        }

        private void BtnSubmitCashIn_Click(object sender, RoutedEventArgs e)
        {
            // Commas become dots and parsing uses the invariant culture, so "12,5" and "12.5" both
            // give 12.5. Unparsable, zero or negative input shows the warning instead.
            if (decimal.TryParse(TxtCashInAmount.Text?.Replace(",", "."), NumberStyles.Any, CultureInfo.InvariantCulture, out decimal amt) && amt > 0)
            {
                string reason = string.IsNullOrWhiteSpace(TxtCashInReason.Text) ? "Entrée de caisse" : TxtCashInReason.Text;
                // Stored as a DEPOSIT with direction IN, tied to the current tenant, store,
                // terminal, session and cashier; the user name field is the literal "ADMIN".
                _sessionService.RecordCashMovement(new CashMovement
                {
                    TenantId = _tenantId,
                    StoreId = _storeId,
                    TerminalId = _terminalId,
                    SessionId = _currentSession.Id,
                    UserId = _cashierId,
                    UserName = "ADMIN",
                    Type = "DEPOSIT",
                    Direction = "IN",
                    Amount = amt,
                    Reason = reason,
                    Status = "ACTIVE",
                    CreatedAt = DateTime.UtcNow
                });
                MessageBox.Show($"Entrée de caisse de {amt:0.000} DT enregistrée avec succès.", "Succés", MessageBoxButton.OK, MessageBoxImage.Information);
                TxtCashInAmount.Text = "";
                TxtCashInReason.Text = "";
                ModalPosFinancials.Visibility = Visibility.Collapsed;
                // Sync runs only after the movement is recorded, and is skipped when no sync
                // service is present.
                _cloudSyncService?.TriggerInstantSync("CashIn");
            }
            else
            {
                MessageBox.Show("Veuillez saisir un montant valide.", "Attention", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private void BtnSubmitCashOut_Click(object sender, RoutedEventArgs e)
        {
            // Same parsing and rejection rules as cash-in; a valid amount is stored as a
            // WITHDRAWAL with direction OUT.
            if (decimal.TryParse(TxtCashOutAmount.Text?.Replace(",", "."), NumberStyles.Any, CultureInfo.InvariantCulture, out decimal amt) && amt > 0)
            {
                string reason = string.IsNullOrWhiteSpace(TxtCashOutReason.Text) ? "Sortie de caisse" : TxtCashOutReason.Text;
                _sessionService.RecordCashMovement(new CashMovement
                {
                    TenantId = _tenantId,
                    StoreId = _storeId,
                    TerminalId = _terminalId,
                    SessionId = _currentSession.Id,
                    UserId = _cashierId,
                    UserName = "ADMIN",
                    Type = "WITHDRAWAL",
                    Direction = "OUT",
                    Amount = amt,
                    Reason = reason,
                    Status = "ACTIVE",
                    CreatedAt = DateTime.UtcNow
                });
                MessageBox.Show($"Sortie de caisse de {amt:0.000} DT enregistrée avec succès.", "Succés", MessageBoxButton.OK, MessageBoxImage.Information);
                TxtCashOutAmount.Text = "";
                TxtCashOutReason.Text = "";
                ModalPosFinancials.Visibility = Visibility.Collapsed;
                _cloudSyncService?.TriggerInstantSync("CashOut");
            }
            else
            {
                MessageBox.Show("Veuillez saisir un montant valide.", "Attention", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private void BtnPosMenuCustomers_Click(object sender, RoutedEventArgs e)
        {
            // The menu entry reuses the customer search handler with the same sender and
            // arguments.
            BtnPosSearchCustomer_Click(sender, e);
        }

        // 11. INTERACTIVE RATE PROMO REMISE MODAL & CALCULATORS
        private void BtnClosePosDiscountInput_Click(object sender, RoutedEventArgs e)
        {
            ModalPosDiscountInput.Visibility = Visibility.Collapsed;
        }

        private void BtnSubmitPosDiscount_Click(object sender, RoutedEventArgs e)
        {
            // The discount value goes through the same comma-to-dot invariant parsing and must be
            // strictly positive.
            if (decimal.TryParse(TxtModalDiscountValue.Text?.Replace(",", "."), NumberStyles.Any, CultureInfo.InvariantCulture, out decimal val) && val > 0)
            {
                // An unset radio button (null) counts as a fixed amount, not a percentage.
                bool isPercent = RadioDiscountPercent.IsChecked ?? false;
                if (isPercent)
                {
                    if (_selectedCartItem != null)
                    {
                        // The percentage applies to the line's gross amount and is not capped; for
                        // example, unit 2.000, quantity 3 and 10% gives 0.600.
                        _selectedCartItem.DiscountAmount = (_selectedCartItem.UnitPrice * _selectedCartItem.Quantity * val) / 100m;
                    }
                    else
                    {
                        // With no line selected, the same percentage overwrites the discount on
                        // every line, replacing any earlier discounts.
                        foreach (var item in _cartItems)
                        {
                            item.DiscountAmount = (item.UnitPrice * item.Quantity * val) / 100m;
                        }
                    }
                }
                else
                {
                    if (_selectedCartItem != null)
                    {
                        // A fixed amount on the selected line is capped at its gross value; for
                        // example, unit 2.000, quantity 3 and value 10 gives 6.000.
                        _selectedCartItem.DiscountAmount = Math.Min(_selectedCartItem.UnitPrice * _selectedCartItem.Quantity, val);
                    }
                    else if (_cartItems.Any())
                    {
                        // With no line selected, the whole fixed amount goes on the first cart
                        // line without the cap; other lines keep their discounts. An empty cart
                        // changes nothing.
                        _cartItems.First().DiscountAmount = val;
                    }
                }
                // The banner is refreshed with the current selection, which may be null, before
                // the totals are recomputed.
                UpdateSelectedProductBanner(_selectedCartItem);
                UpdateTotals();
                ModalPosDiscountInput.Visibility = Visibility.Collapsed;
            }
            else
            {
                MessageBox.Show("Veuillez saisir une valeur de remise valide.", "Attention", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        // 7. FINALIZE PAYMENT AND TERMINATE CASH REGISTER TRANSACTION
        private void ProcessPayment(string method)
        {
            // Checkout stops here for an empty cart, before any totals or request are built.
            if (!_cartItems.Any())
            {
                MessageBox.Show("Le panier est vide.", "Information", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            decimal subTotal = _cartItems.Sum(i => i.Quantity * i.UnitPrice);
            // The larger of the summed line discounts and the promotion evaluation's discount is
            // used, not their sum; for example, line discounts of 1.000 against a promotion of
            // 1.500 gives 1.500.
            decimal discountTotal = Math.Max(_cartItems.Sum(i => i.DiscountAmount), _currentCartEvaluation?.TotalDiscountAmount ?? 0m);
            // The total is clamped at zero, so discounts above the sub-total never give a negative
            // sale.
            decimal totalTtc = Math.Max(0m, subTotal - discountTotal);

            // Compute TVA 19%
            decimal tvaTotal = _applyVatOnSales ? totalTtc * 19m / 119m : 0m;

            // Only a cash payment that covers the total keeps the amount given. For a total of
            // 8.500, giving 10 yields received 10 and change 1.500; giving 5, or paying by card,
            // yields received 8.500 and change 0.
            decimal received = method == "CASH" && _givenCashAmount >= totalTtc ? _givenCashAmount : totalTtc;
            decimal change = Math.Max(0, received - totalTtc);

            // TaxTotal is the VAT taken out of the tax-inclusive total, for example 119.000 × 19 /
            // 119 = 19.000, or zero when _applyVatOnSales is off. Items is a new list, so the
            // cart's later Clear does not empty the request. The single payment line carries the
            // sale total, while the cash handed over is sent separately as PaidAmount.
            var req = new CheckoutRequest
            {
                TenantId = _tenantId,
                StoreId = _storeId,
                TerminalId = _terminalId,
                SessionId = _currentSession.Id,
                UserId = _cashierId,
                UserName = (_currentUser?.DisplayName ?? _currentUser?.Username) ?? "Caissier",
                UserRole = _currentUser?.RoleId ?? "ADMIN",
                CustomerId = _posSelectedCustomer?.Id,
                CustomerName = _posSelectedCustomer?.Name ?? "Client Passager",
                PromoCode = _currentCartPromoCode,
                Items = _cartItems.ToList(),
                Payments = new List<SalePayment>
                {
                    new SalePayment { Method = method, Amount = totalTtc }
                },
                AppliedPromotions = _currentCartEvaluation?.AppliedPromotions ?? new List<AppliedPromotionDetail>(),

                SubTotal = subTotal,
                DiscountTotal = discountTotal,
                TaxTotal = tvaTotal,
                TotalAmount = totalTtc,
                PaidAmount = received,
                ChangeAmount = change
            };

            try
            {
                // Without a logged-in user the role defaults to "ADMIN". Price adjustment is
                // allowed when the role contains ADMIN or MANAGER in any letter case.
                string effectiveRole = _currentUser?.RoleId ?? "ADMIN";
                bool canAdjust = effectiveRole.ToUpper().Contains("ADMIN") || effectiveRole.ToUpper().Contains("MANAGER");

                // If the checkout throws, the outer catch shows the error and the cart, promo and
                // selection are left as they were, so the cashier can retry.
                var newSale = _salesService.ProcessCheckout(req, effectiveRole, canAdjust);

                // Update POS Order linkage and state to PAID if the checkout was triggered from a KDS order
                if (_payingOrderId.HasValue)
                {
                    try
                    {
                        // The linked order gets the received amount when positive, else the sale
                        // total. CASH, CARD and TRANSFER map to the French labels the order
                        // service records; any other method passes through unchanged.
                        decimal amountPaid = received > 0 ? received : newSale.TotalAmount;
                        _orderService.ProcessOrderPayment(_payingOrderId.Value, amountPaid, method switch { "CASH" => "ESPÈCES", "CARD" => "CARTE", "TRANSFER" => "VIREMENT", _ => method }, newSale.DocumentNumber, _currentUser?.Id ?? Guid.Empty, GetCurrentUserName());
                        LogOrderEvent(_payingOrderId.Value.ToString(), "PAIEMENT_CAISSE", "EN_COURS_CAISSE", "TERMINÉE", "Paiement caisse encaissé #" + newSale.DocumentNumber + " par " + GetCurrentUserName());
                    }
                    catch (Exception)
                    {
                        // The sale stays recorded even if the order linkage cannot be updated
                    }
                    // The order link is cleared even when updating the order failed, so the next
                    // sale is not tied to it again.
                    _payingOrderId = null;
                    if (BannerActiveOrderCaisse != null)
                    {
                        BannerActiveOrderCaisse.Visibility = Visibility.Collapsed;
                    }
                }

                // A sale begun from a table's "Encaisser" closes the table's order and frees the table
                if (_payingRestaurantOrder != null)
                {
                    // These calls are outside the inner try. An exception here goes to the outer
                    // catch after the sale was recorded, and the cart is then not cleared.
                    _payingRestaurantOrder.Status = "CLÔTURÉ";
                    _restaurantService.SaveRestaurantOrder(_payingRestaurantOrder);
                    _restaurantService.UpdateTableStatus(_payingRestaurantOrder.TableId, "LIBRE");
                    _payingRestaurantOrder = null;
                }

                // Clear inputs, reset selected customer and table, and refresh UI
                _cartItems.Clear();
                // Reset happens only after a successful checkout. It also zeroes the cash given,
                // then reloads the catalog after the totals are refreshed.
                _currentCartPromoCode = null;
                _selectedCartItem = null;
                ResetPosCustomerDisplay();
                UpdateSelectedProductBanner(null);
                _givenCashAmount = 0;
                UpdateTotals();
                LoadCatalog();

                // The receipt modal gets the received and change values computed above, not values
                // read back from the saved sale.
                OpenReceiptModal(newSale, received, change);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Erreur lors de la vente : " + ex.Message, "Erreur Transaction", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void OpenReceiptModal(Sale sale, decimal paidAmount, decimal changeAmount)
        {
            // The sale and received amount are kept in fields so that denomination buttons and the
            // custom amount box can recompute the change later. A paid amount of zero falls back
            // to the sale total.
            _currentReceiptSale = sale;
            _currentReceiptReceived = paidAmount > 0 ? paidAmount : sale.TotalAmount;

            // Set up Modal fields showing payment details
            TxtReceiptCustTotal.Text = $"{sale.TotalAmount:0.000} DT";
            TxtReceiptCustPaid.Text = $"{_currentReceiptReceived:0.000} DT";
            // Setting this text raises TextChanged. Because _currentReceiptSale is already set,
            // that handler recomputes the change at once. The next line then runs the same
            // calculation, which also saves the paid amount to the database.
            TxtCustomPaidAmount.Text = _currentReceiptReceived.ToString("0.000");
            UpdateReceiptChangeCalculation(_currentReceiptReceived);

            // Generate verification QR code token
            var qr = _saleQrService?.GetOrCreateSaleQr(sale, "https://verify.example/v/");
            // Without a QR service or token, the token is empty and the QR image below is not
            // updated.
            string verificationToken = qr?.QrToken ?? "";

            // Render text receipt
            var d = GetCurrentCompanyDocumentSettings();
            // Without a company name a fixed default store name is used; the phone number is
            // passed in the address position of the ticket.
            string effStoreName = !string.IsNullOrWhiteSpace(d.CompanyName) ? d.CompanyName : "Mon Magasin CYLAFEN";
            string effAddress = d.Phone ?? "";
            // The ticket title comes from the "pos.ticket_title" setting resolved for this tenant,
            // store and terminal, with "Ticket de Caisse" as fallback.
            string effTitle = _settingsService?.GetEffectiveSetting("pos.ticket_title", _tenantId, _storeId, _terminalId, "Ticket de Caisse") ?? "Ticket de Caisse";
            string ticketText = BravoLia.Printing.TicketGenerator.GenerateSaleReceipt(
                sale,
                effStoreName,
                effAddress,
                verificationToken,
                effTitle,
                null
            );
            // Saved so the bottom print button can show this ticket again after the modal is
            // closed.
            _lastCompletedSaleReceipt = ticketText;
            TxtThermalReceipt.Text = ticketText;

            // Afficher le code QR de vérification dans le modal
            if (ImgTicketQrCode != null && !string.IsNullOrEmpty(verificationToken))
            {
                // The QR record's own verification URL is preferred; otherwise one is built from
                // the token.
                string qrUrl = qr?.VerificationUrl ?? "https://verify.example/v/" + verificationToken;
                ImgTicketQrCode.Source = QrCodeWpfHelper.GenerateQrCodeBitmap(qrUrl, 10);
                if (BorderTicketQrContainer != null)
                {
                    BorderTicketQrContainer.Visibility = Visibility.Visible;
                }
            }

            // The modal is shown before sync starts, so the cashier sees the receipt without
            // waiting on the network.
            ModalReceipt.Visibility = Visibility.Visible;

            // Trigger immediate cloud synchronization
            if (_cloudSyncService != null)
            {
                // Sync runs on the thread pool and is not awaited. Any exception it throws is
                // swallowed, so a failed sync never reaches the UI.
                _ = System.Threading.Tasks.Task.Run(async () =>
                {
                    try
                    {
                        await _cloudSyncService.TriggerSyncAsync(System.Threading.CancellationToken.None);
                    }
                    catch { }
                });
            }
        }

        private void UpdateReceiptChangeCalculation(decimal received, Button selectedBtn = null)
        {
            // Does nothing until a sale has been opened in the receipt modal.
            if (_currentReceiptSale == null) return;

            _currentReceiptReceived = received;
            decimal totalAmount = _currentReceiptSale.TotalAmount;
            // A negative result is a shortfall; for example, a total of 8.500 with 10 received
            // gives 1.500 change, and with 5 received a shortfall of 3.500.
            decimal calculatedChange = received - totalAmount;

            TxtReceiptCustTotal.Text = $"{totalAmount:0.000} DT";
            TxtReceiptCustPaid.Text = $"{received:0.000} DT";

            // Update visual selected stroke style for denomination buttons
            ResetDenomButtonStyles();
            // Every denomination button is reset first, so at most one button shows as selected.
            if (selectedBtn != null)
            {
                selectedBtn.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#059669"));
                selectedBtn.BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#34D399"));
                selectedBtn.BorderThickness = new Thickness(2);
            }

            // Zero counts as exact payment and takes the change branch, showing 0.000 to return.
            if (calculatedChange >= 0)
            {
                TxtModalChangeDue.Text = $"Rendu Monnaie : {calculatedChange:0.000} DT";
                TxtModalChangeDue.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#10B981"));
                BadgeModalChangeDue.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#064E3B"));
                BadgeModalChangeDue.BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#059669"));

                TxtReceiptChangeSubtitle.Text = $"Total : {totalAmount:0.000} DT | Reçu : {received:0.000} DT | Rendu : {calculatedChange:0.000} DT";
                TxtReceiptChangeSubtitle.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#A7F3D0"));
            }
            else
            {
                decimal shortfall = Math.Abs(calculatedChange);
                TxtModalChangeDue.Text = $"⚠️ Montant insuffisant : {shortfall:0.000} DT restant";
                TxtModalChangeDue.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#EF4444"));
                BadgeModalChangeDue.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#450A0A"));
                BadgeModalChangeDue.BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#DC2626"));

                TxtReceiptChangeSubtitle.Text = $"Total : {totalAmount:0.000} DT | Reçu : {received:0.000} DT | Manque : {shortfall:0.000} DT";
                TxtReceiptChangeSubtitle.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FCA5A5"));
            }

            // Mettre à jour le dépôt client (PaidAmount) dans la vente en base de données SQLite
            _currentReceiptSale.PaidAmount = received;
            // Stored change never goes below zero, so a shortfall records zero change while
            // PaidAmount keeps the lower amount received.
            _currentReceiptSale.ChangeAmount = Math.Max(0, calculatedChange);

            // Re-générer le ticket texte avec le montant payé mis à jour
            var qr = _saleQrService?.GetOrCreateSaleQr(_currentReceiptSale, "https://verify.example/v/");
            // The ticket and QR are rebuilt from the updated sale, so the printed paid and change
            // figures match the screen.
            string verificationToken = qr?.QrToken ?? "";

            var d = GetCurrentCompanyDocumentSettings();
            string effStoreName = !string.IsNullOrWhiteSpace(d.CompanyName) ? d.CompanyName : "Mon Magasin CYLAFEN";
            string effAddress = d.Phone ?? "";
            string effTitle = _settingsService?.GetEffectiveSetting("pos.ticket_title", _tenantId, _storeId, _terminalId, "Ticket de Caisse") ?? "Ticket de Caisse";
            string ticketText = BravoLia.Printing.TicketGenerator.GenerateSaleReceipt(
                _currentReceiptSale,
                effStoreName,
                effAddress,
                verificationToken,
                effTitle,
                null
            );
            _lastCompletedSaleReceipt = ticketText;
            TxtThermalReceipt.Text = ticketText;

            // As in OpenReceiptModal, an empty token leaves the QR image and its container as they
            // were.
            if (ImgTicketQrCode != null && !string.IsNullOrEmpty(verificationToken))
            {
                string qrUrl = qr?.VerificationUrl ?? "https://verify.example/v/" + verificationToken;
                ImgTicketQrCode.Source = QrCodeWpfHelper.GenerateQrCodeBitmap(qrUrl, 10);
                if (BorderTicketQrContainer != null)
                {
                    BorderTicketQrContainer.Visibility = Visibility.Visible;
                }
            }

            // The paid and change amounts are written to the sales row matched by the sale id as
            // text. Any database error is ignored, so the stored row can lag behind the values on
            // screen.
            try
            {
                using var con = _sqliteContext.CreateConnection();
                con.Execute("UPDATE sales SET paid_amount = @paid, change_amount = @change WHERE id = @id;",
                    new
                    {
                        paid = received,
                        change = Math.Max(0, calculatedChange),
                        id = _currentReceiptSale.Id.ToString()
                    });
            }
            catch { }
        }

        private void ResetDenomButtonStyles()
        {
            // These are the nine denomination buttons reset to their normal look; any that is null
            // is skipped.
            var groups = new Button[] { BtnDenom5, BtnDenom10, BtnDenom20, BtnDenom50, BtnDenom100, BtnDenomExact, BtnDenom500m, BtnDenom1, BtnDenom2 };
            foreach (var b in groups)
            {
                if (b != null)
                {
                    b.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#1E293B"));
                    b.BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#334155"));
                    b.BorderThickness = new Thickness(1);
                }
            }
        }

        private void BtnDenomination_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn)
            {
                // The denomination value comes from the button's Tag, parsed with the invariant
                // culture; an unparsable Tag does nothing.
                if (decimal.TryParse(btn.Tag?.ToString(), NumberStyles.Any, CultureInfo.InvariantCulture, out decimal val))
                {
                    // Setting the text first recomputes through TextChanged with no button
                    // selected. The explicit call after it then highlights this button.
                    TxtCustomPaidAmount.Text = val.ToString("0.000");
                    UpdateReceiptChangeCalculation(val, btn);
                }
            }
        }

        private void BtnExactAmount_Click(object sender, RoutedEventArgs e)
        {
            if (_currentReceiptSale != null)
            {
                decimal total = _currentReceiptSale.TotalAmount;
                TxtCustomPaidAmount.Text = total.ToString("0.000");
                // Same pattern as a denomination button: the total becomes the received amount and
                // the exact-amount button is highlighted.
                UpdateReceiptChangeCalculation(total, BtnDenomExact);
            }
        }

        private void TxtCustomPaidAmount_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            if (_currentReceiptSale == null) return;
            // Input is trimmed and commas become dots. Unparsable or negative text is ignored,
            // leaving the previous change and stored amounts in place.
            string raw = TxtCustomPaidAmount.Text?.Trim().Replace(",", ".") ?? "";
            if (decimal.TryParse(raw, NumberStyles.Any, CultureInfo.InvariantCulture, out decimal received))
            {
                if (received >= 0)
                {
                    UpdateReceiptChangeCalculation(received);
                }
            }
        }

        private void BtnPrintReceiptFromModal_Click(object sender, RoutedEventArgs e)
        {
            // Only a confirmation message is shown here.
            MessageBox.Show("Impression du ticket envoyée vers l'imprimante thermique de caisse (80mm).", "Impression Ticket", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private void BtnCloseReceiptModal_Click(object sender, RoutedEventArgs e)
        {
            ModalReceipt.Visibility = Visibility.Collapsed;
        }

        private void BtnOpenCashCloseModal_Click(object sender, RoutedEventArgs e)
        {
            // The financials modal is closed before the POS view is hidden, so it does not stay
            // open over the closure view.
            ModalPosFinancials.Visibility = Visibility.Collapsed;
            HideAllViews();
            ViewClose.Visibility = Visibility.Visible;
            LoadClosureView();
        }

        private void TxtSearch_GotFocus(object sender, RoutedEventArgs e)
        {
            if (TxtSearch != null)
            {
                // Focus turns the search box back on and makes it focusable, in case another part
                // of the window disabled it.
                TxtSearch.IsEnabled = true;
                TxtSearch.Focusable = true;
            }
        }
    }
}
