/*
 * Runs the point-of-sale screen of the main window: the cart, its totals, the on-screen keypad,
 * the hardware keyboard, customer selection and the side action buttons. Most actions change the
 * shared cart state (_cartItems, _selectedCartItem, _currentCartPromoCode) and then call
 * UpdateTotals, which evaluates promotions through _promotionService and rewrites both totals
 * panels. The keypad keeps typed characters in _numpadBuffer, and _numpadTargetMode decides what
 * Enter does with them: change the quantity, price or discount of the selected line, or look up a
 * product to add. Keyboard presses are routed into the same keypad handlers, so both input paths
 * behave the same.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using BravoLia.Core.Models;
using BravoLia.Application;

namespace BravoLia.UI
{
    public partial class MainWindow
    {
        // ================= POS INVOICE FLOW =================
        private void UpdateTotals()
        {
            // Without a promotion service nothing is recomputed and the totals panels keep their
            // old text, even after the cart has changed.
            if (_promotionService == null) return;

            // Lines still holding the amount written by the previous promotion evaluation are
            // reset, so that the promotion is evaluated again for them below.
            foreach (var item in _cartItems)
            {
                if (!string.IsNullOrEmpty(item.PromotionName) && _currentCartEvaluation != null
                    && _currentCartEvaluation.LineItemDiscounts.TryGetValue(item.Product.Id, out var previous)
                    && item.DiscountAmount == previous.TotalDiscount)
                {
                    item.DiscountAmount = 0;
                    item.PromotionName = null;
                    item.PromotionCode = null;
                }
            }

            // Sum pre-discount gross amounts and explicit line-level discounts
            decimal grossSubTotal = _cartItems.Sum(i => i.Quantity * i.UnitPrice);
            // This sum is taken after the reset loop and before promotion amounts are written back
            // below, so it holds only discounts that did not come from the last evaluation, such
            // as keypad discounts.
            decimal explicitLineDiscountTotal = _cartItems.Sum(i => i.DiscountAmount);

            // Build evaluation request
            var request = new CartEvaluationRequest
            {
                TenantId = _tenantId,
                StoreId = _storeId,
                TerminalId = _terminalId,
                CustomerId = _posSelectedCustomer?.Id,
                CustomerGroup = (_posSelectedCustomer != null && !string.IsNullOrWhiteSpace(_posSelectedCustomer.CustomerType)) ? _posSelectedCustomer.CustomerType : "PARTICULIER",
                PromoCode = _currentCartPromoCode,
                Items = _cartItems.ToList(),
                EvaluationTime = DateTime.UtcNow
            };

            // Execute promotion evaluation
            _currentCartEvaluation = _promotionService.EvaluateCart(request);

            // If promotion engine finds auto-promotions and no manual explicit line discount was applied,
            // apply the promotion values automatically to cart lines for instant visibility!
            if (_currentCartEvaluation != null && _currentCartEvaluation.LineItemDiscounts.Any())
            {
                foreach (var item in _cartItems)
                {
                    // Lines that already carry a non-zero discount keep it, so a manual discount
                    // is never replaced by a promotion. Matching is by product Id, so every
                    // undiscounted line of the same product receives that entry's amount.
                    if (item.DiscountAmount == 0 && _currentCartEvaluation.LineItemDiscounts.TryGetValue(item.Product.Id, out var discount))
                    {
                        // Writing the promotion into DiscountAmount means the line is seen as
                        // discounted. On the next call it is reset first while it still matches
                        // the previous promotion amount, so it is only kept if the promotion
                        // still applies.
                        item.DiscountAmount = discount.TotalDiscount;
                        item.PromotionName = discount.PromotionName;
                        item.PromotionCode = _currentCartPromoCode;
                    }
                }
            }

            // Promotion evaluation discount amount
            decimal promoAmount = _currentCartEvaluation?.TotalDiscountAmount ?? 0m;

            // Total discount is the larger of explicit line discounts and promotion discounts
            decimal totalDiscount = Math.Max(explicitLineDiscountTotal, promoAmount);
            // The two discount kinds are not added together. Example: gross 100.000, manual
            // discounts 15.000 and promotion 10.000 give a discount of 15.000 and a net of 85.000,
            // and the VAT share is then 85 × 19 / 119 = 13.571. The net is clamped at zero when
            // the discount is larger than the gross.
            decimal totalNet = Math.Max(0m, grossSubTotal - totalDiscount);

            // VAT 19% included in the net amount, ONLY if the store has VAT enabled (Not tax exempt)
            decimal taxAmount = _applyVatOnSales ? (totalNet * 19m / 119m) : 0m;

            // Bottom totals panel
            if (TxtSubTotal != null) TxtSubTotal.Text = $"{grossSubTotal:0.000} DT";
            // The bottom panel and the top banner show the same four figures. Each control is
            // checked for null before it is written, and the discount row is collapsed when there
            // is no discount.
            if (TxtPromoDiscountTotal != null) TxtPromoDiscountTotal.Text = totalDiscount > 0 ? $"-{totalDiscount:0.000} DT" : "0.000 DT";
            if (RowPromoDiscount != null) RowPromoDiscount.Visibility = totalDiscount > 0 ? Visibility.Visible : Visibility.Collapsed;
            if (TxtTaxTotal != null) TxtTaxTotal.Text = _applyVatOnSales ? $"{taxAmount:0.000} DT" : "0.000 DT (0%)";
            if (TxtTotalToPay != null) TxtTotalToPay.Text = $"{totalNet:0.000} DT";

            // Update top real-time status bar banner!
            if (TxtPosTopHt != null) TxtPosTopHt.Text = $"{grossSubTotal:0.000} DT";
            if (TxtPosTopDiscount != null) TxtPosTopDiscount.Text = totalDiscount > 0 ? $"-{totalDiscount:0.000} DT" : "0.000 DT";
            if (TxtPosTopTax != null) TxtPosTopTax.Text = _applyVatOnSales ? $"{taxAmount:0.000} DT" : "0.000 DT (0%)";
            if (TxtPosTopTotal != null) TxtPosTopTotal.Text = $"{totalNet:0.000} DT";

            // Refresh cart items display
            GridCart?.Items.Refresh();
        }

        /// <summary>
        /// When no line is selected, the banner shows the last cart line instead, or is cleared
        /// when the cart is empty. _selectedCartItem is not changed here.
        /// </summary>
        private void GridCart_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (GridCart.SelectedItem is CartItem selected)
            {
                UpdateSelectedProductBanner(selected);
            }
            else
            {
                UpdateSelectedProductBanner(_cartItems.LastOrDefault());
            }
        }

        /// <summary>
        /// Clearing the promotion code before UpdateTotals makes the evaluation run on an empty
        /// cart with no code, so both panels show zero totals.
        /// </summary>
        private void BtnClearCart_Click(object sender, RoutedEventArgs e)
        {
            _cartItems.Clear();
            _payingRestaurantOrder = null;
            _currentCartPromoCode = null;
            _selectedCartItem = null;
            UpdateSelectedProductBanner(null);
            UpdateTotals();
            _givenCashAmount = 0m;
        }

        /// <summary>
        /// The row's remove button carries its cart line as DataContext. After removal, the last
        /// remaining line becomes the selected one.
        /// </summary>
        private void BtnRemoveCartItem_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.DataContext is CartItem item)
            {
                _cartItems.Remove(item);
                _selectedCartItem = _cartItems.LastOrDefault();
                UpdateSelectedProductBanner(_selectedCartItem);
                UpdateTotals();
            }
        }

        // ================= DIGITAL KEYPAD LOGIC =================
        private void UpdateNumpadDisplay()
        {
            // Returns early while any of the three keypad controls is null.
            if (TxtNumpadDisplay == null || TxtNumpadMode == null || BadgeNumpadMode == null) return;

            // Each mode gets its own label and badge colour. Any mode not listed here, BARCODE
            // included, shows the barcode label.
            switch (_numpadTargetMode)
            {
                case "QTY":
                    TxtNumpadMode.Text = "QTé";
                    BadgeNumpadMode.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#2563EB")); // blue-600
                    break;
                case "PRICE":
                    TxtNumpadMode.Text = "PRIX";
                    BadgeNumpadMode.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#059669")); // emerald-600
                    break;
                case "DISCOUNT":
                    TxtNumpadMode.Text = "REMISE";
                    BadgeNumpadMode.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#D97706")); // amber-600
                    break;
                case "BARCODE":
                default:
                    TxtNumpadMode.Text = "CODE-BARRES";
                    BadgeNumpadMode.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#4F46E5")); // indigo-600
                    break;
            }

            // An empty buffer is shown as dashes rather than as a blank field.
            TxtNumpadDisplay.Text = string.IsNullOrEmpty(_numpadBuffer) ? "---" : _numpadBuffer;
        }

        /// <summary>
        /// Each keypad button's Content is the text it adds to the buffer. Both comma and point add
        /// a single point, and a second separator is ignored. The ".00" key adds two zeros without
        /// a point.
        /// </summary>
        private void BtnNumpadDigit_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.Content is string digit)
            {
                if (digit == "," || digit == ".")
                {
                    if (!_numpadBuffer.Contains("."))
                    {
                        _numpadBuffer += ".";
                    }
                }
                else if (digit == ".00")
                {
                    _numpadBuffer += "00";
                }
                else
                {
                    _numpadBuffer += digit;
                }
                UpdateNumpadDisplay();
            }
        }

        /// <summary>
        /// Removes the last character, whether it is a digit or the point, and does nothing on an
        /// empty buffer.
        /// </summary>
        private void BtnNumpadBackspace_Click(object sender, RoutedEventArgs e)
        {
            if (_numpadBuffer.Length > 0)
            {
                _numpadBuffer = _numpadBuffer.Substring(0, _numpadBuffer.Length - 1);
            }
            UpdateNumpadDisplay();
        }

        /// <summary>
        /// Clearing also returns the keypad to quantity mode, so the next number entered sets a
        /// quantity.
        /// </summary>
        private void BtnNumpadClear_Click(object sender, RoutedEventArgs e)
        {
            _numpadBuffer = "";
            _numpadTargetMode = "QTY"; // reset back to qty
            UpdateNumpadDisplay();
        }

        /// <summary>
        /// Enter on an empty or blank buffer finalises the sale through the same handler as the big
        /// total button. With an empty cart it does nothing.
        /// </summary>
        private void BtnNumpadEnter_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(_numpadBuffer))
            {
                if (_cartItems.Count > 0)
                {
                    // Empty buffer confirms sale and prints!
                    BtnPosGiantTotal_Click(sender, e);
                }
                return;
            }

            string input = _numpadBuffer.Trim();
            // Changes go to the selected line, or to the last line when none is selected.
            var selectedItem = _selectedCartItem ?? _cartItems.LastOrDefault();

            // Commas become points and the invariant culture is used, so "2,5" and "2.5" both
            // parse as 2.5 whatever the system locale.
            bool isNumeric = decimal.TryParse(input.Replace(",", "."), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out decimal numVal);

            if (isNumeric)
            {
                // A number is treated as a product code when the cart is empty or the keypad is in
                // barcode mode.
                if (selectedItem != null && _numpadTargetMode != "BARCODE")
                {
                    // Applying quantity, price or discount modifications
                    switch (_numpadTargetMode)
                    {
                        case "QTY":
                            // A quantity of zero or less is ignored without a message, but the
                            // buffer is still cleared below.
                            if (numVal > 0) selectedItem.Quantity = numVal;
                            break;
                        case "PRICE":
                            if (numVal >= 0)
                            {
                                // Both prices are set, so the subtotal button, which prefers
                                // OriginalUnitPrice, uses the new price too.
                                selectedItem.UnitPrice = numVal;
                                selectedItem.OriginalUnitPrice = numVal;
                            }
                            break;
                        case "DISCOUNT":
                            // If input is 0-100, treat as percentage, otherwise fixed amount
                            if (numVal >= 0 && numVal <= 100)
                            {
                                // Values from 0 to 100 are a percentage of the line gross.
                                // Example: unit price 12.50 and quantity 2 with input 10 give
                                // 2.500. Input 0 sets the discount to zero, which lets
                                // UpdateTotals apply a promotion to the line again.
                                selectedItem.DiscountAmount = Math.Round(selectedItem.UnitPrice * selectedItem.Quantity * (numVal / 100m), 3);
                            }
                            else if (numVal > 100)
                            {
                                // Values above 100 are a fixed amount, capped at the line gross.
                                // Example: a line of 25.000 with input 150 gets a discount of
                                // 25.000.
                                selectedItem.DiscountAmount = Math.Min(selectedItem.UnitPrice * selectedItem.Quantity, numVal);
                            }
                            break;
                    }
                }
                else
                {
                    // Quick lookup by SKU/Barcode or matching name prefix
                    var foundProduct = _allProducts.FirstOrDefault(p => (p.Barcode != null && p.Barcode.Equals(input, StringComparison.OrdinalIgnoreCase)) ||
                                                                       (p.Sku != null && p.Sku.Equals(input, StringComparison.OrdinalIgnoreCase)) ||
                                                                       p.Name.Contains(input, StringComparison.OrdinalIgnoreCase));

                    // Fallback search in database if not in local cache
                    if (foundProduct == null)
                    {
                        // When the cached list has no match, the store's products are fetched from
                        // the repository and searched with the same rule: exact barcode or SKU
                        // ignoring case, or a name containing the input. The first match wins.
                        foundProduct = _productRepo.GetProductsWithStock(_storeId).FirstOrDefault(p => (p.Barcode != null && p.Barcode.Equals(input, StringComparison.OrdinalIgnoreCase)) ||
                                                                                                       (p.Sku != null && p.Sku.Equals(input, StringComparison.OrdinalIgnoreCase)) ||
                                                                                                       p.Name.Contains(input, StringComparison.OrdinalIgnoreCase));
                    }

                    if (foundProduct != null)
                    {
                        AddProductToCart(foundProduct);
                    }
                    else
                    {
                        MessageBox.Show($"Aucun article trouvé pour le code/référence '{input}'.", "Article Introuvable", MessageBoxButton.OK, MessageBoxImage.Warning);
                    }
                }
            }
            else
            {
                // Input is text: search product by sku or name text
                var foundProduct = _allProducts.FirstOrDefault(p => (p.Sku != null && p.Sku.Equals(input, StringComparison.OrdinalIgnoreCase)) || p.Name.Contains(input, StringComparison.OrdinalIgnoreCase));
                // Text input is searched only in the cached list, by exact SKU or by name, with no
                // barcode match and no repository fallback.
                if (foundProduct != null)
                {
                    AddProductToCart(foundProduct);
                }
                else
                {
                    MessageBox.Show($"Aucun article trouvé pour '{input}'.", "Article Introuvable", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }

            // Clear buffer and reset target mode
            _numpadBuffer = "";
            // Every non-empty Enter ends in quantity mode with an empty buffer. The totals and the
            // grid are then refreshed, because the line may have changed.
            _numpadTargetMode = "QTY";
            UpdateNumpadDisplay();
            UpdateSelectedProductBanner(_selectedCartItem);
            UpdateTotals();
            GridCart?.Items.Refresh();
        }

        /// <summary>
        /// Handle global hardware keyboard presses (both main-row and numpad digits) 
        /// allowing direct typing of quantities without mouse clicking.
        /// </summary>
        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Every key press counts as activity, even when it is ignored below.
            _lastActivityTime = DateTime.UtcNow; // Track active use for idle timeout

            // Function keys F1-F12 are swallowed
            if (e.Key >= Key.F1 && e.Key <= Key.F12)
            {
                // All twelve function keys are marked handled. F1, F2, F3 and F12 go on to their
                // actions below, and the rest stop here. When the checks below return early, those
                // four keys are still handled but do nothing.
                e.Handled = true;
                if (e.Key != Key.F1 && e.Key != Key.F2 && e.Key != Key.F3 && e.Key != Key.F12)
                    return;
            }

            // Keys act only while the POS view is visible, no listed modal is open, and focus is
            // not in a text box. Otherwise typing in forms would go into the keypad buffer.
            if (ViewPos != null && ViewPos.Visibility == Visibility.Visible)
            {
                // Ignore while a modal is open over the POS screen
                if (((List<UIElement>)[ModalDocumentForm, ModalPosCustomerSelect, ModalProductForm, ModalPriceLookup, ModalPosDiscountInput, ModalPosFinancials, ModalPosOtherOperations, ModalPackManagement, ModalCustomerForm, ModalSupplierForm, ModalReceipt, ModalLogin])
                        .Any(v => v != null && v.Visibility == Visibility.Visible))
                {
                    return;
                }

                // Ignore if key press target is already inside a textbox
                if (FocusManager.GetFocusedElement(this) is TextBox)
                {
                    return;
                }

                // TOP DIGITS 0-9
                if (e.Key >= Key.D0 && e.Key <= Key.D9 && Keyboard.Modifiers == ModifierKeys.None)
                {
                    // Top-row digits count only without modifier keys, so shifted or Ctrl
                    // combinations pass through. Numpad digits below are taken with any modifier.
                    int digit = e.Key - Key.D0;
                    _numpadBuffer += digit.ToString();
                    UpdateNumpadDisplay();
                    e.Handled = true;
                }
                // NUMPAD DIGITS 0-9
                else if (e.Key >= Key.NumPad0 && e.Key <= Key.NumPad9)
                {
                    int digit = e.Key - Key.NumPad0;
                    _numpadBuffer += digit.ToString();
                    UpdateNumpadDisplay();
                    e.Handled = true;
                }
                // Decimal Separator (, or . or numpad decimal)
                else if (e.Key == Key.OemPeriod || e.Key == Key.OemComma || e.Key == Key.Decimal)
                {
                    if (!_numpadBuffer.Contains("."))
                    {
                        // A separator typed into an empty buffer becomes "0.", unlike the
                        // on-screen keypad, which adds just the point.
                        _numpadBuffer += (string.IsNullOrEmpty(_numpadBuffer) ? "0." : ".");
                        UpdateNumpadDisplay();
                    }
                    e.Handled = true;
                }
                // Backspace (Supprimer digit)
                else if (e.Key == Key.Back)
                {
                    BtnNumpadBackspace_Click(this, new RoutedEventArgs());
                    e.Handled = true;
                }
                // Escape (Clear numpad)
                else if (e.Key == Key.Escape || e.Key == Key.Delete)
                {
                    // Escape and Delete both clear the buffer and reset to quantity mode through
                    // the keypad handler.
                    BtnNumpadClear_Click(this, new RoutedEventArgs());
                    e.Handled = true;
                }
                // Enter / Return (Confirm input)
                else if (e.Key == Key.Enter || e.Key == Key.Return)
                {
                    BtnNumpadEnter_Click(this, new RoutedEventArgs());
                    e.Handled = true;
                }
                // F1 key = Modifier Quantité
                else if (e.Key == Key.F1)
                {
                    // F1 and F2 only switch the keypad mode. The value is applied on the next
                    // Enter.
                    BtnPosActionQty_Click(this, new RoutedEventArgs());
                    e.Handled = true;
                }
                // F2 key = Modifier Prix de vente
                else if (e.Key == Key.F2)
                {
                    BtnPosActionPrice_Click(this, new RoutedEventArgs());
                    e.Handled = true;
                }
                // F3 key = Appliquer Réduction (Remise)
                else if (e.Key == Key.F3)
                {
                    BtnPosActionDiscount_Click(this, new RoutedEventArgs());
                    e.Handled = true;
                }
                // F12 key = Validate & Print
                else if (e.Key == Key.F12)
                {
                    BtnPosGiantTotal_Click(this, new RoutedEventArgs());
                    e.Handled = true;
                }
            }
        }

        // ================= POS CUSTOMER SEARCH DROPDOWN =================
        private void TxtPosCustomerSearch_KeyDown(object sender, KeyEventArgs e)
        {
            // Enter in the customer search box runs the same search as the search button.
            if (e.Key == Key.Enter)
            {
                BtnPosSearchCustomer_Click(sender, e);
            }
        }

        private void BtnPosSearchCustomer_Click(object sender, RoutedEventArgs e)
        {
            string q = TxtPosCustomerSearch?.Text?.Trim() ?? "";
            // A blank query is passed as null. The result list is kept in _allPosCustomers and
            // bound to the grid before the selection modal is shown.
            _allPosCustomers = _customerService.GetCustomers(string.IsNullOrWhiteSpace(q) ? null : q, false).ToList();
            GridPosCustomers.ItemsSource = _allPosCustomers;
            ModalPosCustomerSelect.Visibility = Visibility.Visible;
        }

        private void BtnPosNewCustomer_Click(object sender, RoutedEventArgs e)
        {
            ModalPosCustomerSelect.Visibility = Visibility.Collapsed;
            BtnNewCustomer_Click(sender, e);
        }

        /// <summary>
        /// Totals are recomputed because the customer type feeds the promotion request. Without a
        /// customer the group sent is "PARTICULIER".
        /// </summary>
        private void BtnPosClearCustomer_Click(object sender, RoutedEventArgs e)
        {
            ResetPosCustomerDisplay();
            UpdateTotals();
        }

        private void BtnClosePosCustomerSelect_Click(object sender, RoutedEventArgs e)
        {
            ModalPosCustomerSelect.Visibility = Visibility.Collapsed;
        }

        private void TxtModalSearchCustomer_TextChanged(object sender, TextChangedEventArgs e)
        {
            string q = TxtModalSearchCustomer?.Text?.Trim() ?? "";
            // Returns before any query while the grid is null. Otherwise the service is queried
            // again on every keystroke.
            if (GridPosCustomers == null) return;
            _allPosCustomers = _customerService.GetCustomers(string.IsNullOrWhiteSpace(q) ? null : q, false).ToList();
            GridPosCustomers.ItemsSource = _allPosCustomers;
        }

        private void BtnSelectCustomerForPos_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.DataContext is Customer c)
            {
                SetPosCustomer(c);
                ModalPosCustomerSelect.Visibility = Visibility.Collapsed;
            }
        }

        private void BtnPosSaleModeToggle_Click(object sender, RoutedEventArgs e)
        {
            // Cycles through four modes in fixed order. Any other current value restarts the cycle
            // at "Vente Directe".
            _posSaleMode = _posSaleMode switch
            {
                "Vente Directe" => "é Emporter",
                "é Emporter" => "Livraison",
                "Livraison" => "Sur Place",
                _ => "Vente Directe"
            };
            
            if (TxtPosSaleMode != null) TxtPosSaleMode.Text = "Mode : " + _posSaleMode;
            if (TxtPosBannerMode != null) TxtPosBannerMode.Text = "Mode : " + _posSaleMode;
        }

        /// <summary>
        /// Entering quantity mode discards anything typed so far.
        /// </summary>
        private void BtnPosActionQty_Click(object sender, RoutedEventArgs e)
        {
            _numpadTargetMode = "QTY";
            _numpadBuffer = "";
            UpdateNumpadDisplay();
        }

        private void BtnPosActionPrice_Click(object sender, RoutedEventArgs e)
        {
            _numpadTargetMode = "PRICE";
            _numpadBuffer = "";
            UpdateNumpadDisplay();
        }

        private void BtnPosActionDiscount_Click(object sender, RoutedEventArgs e)
        {
            // The title names the selected line only when one is explicitly selected. Unlike the
            // other actions, it does not fall back to the last line.
            if (_selectedCartItem != null)
            {
                TxtModalDiscountTitle.Text = $"Remise sur '{_selectedCartItem.Product.Name}'";
            }
            else
            {
                TxtModalDiscountTitle.Text = "Remise sur Panier Global";
            }
            ModalPosDiscountInput.Visibility = Visibility.Visible;
        }


        private void BtnPosActionStock_Click(object sender, RoutedEventArgs e)
        {
            var item = _selectedCartItem ?? _cartItems.LastOrDefault();
            if (item == null)
            {
                MessageBox.Show("Veuillez sélectionner un article dans le panier pour consulter son stock.", "Consultation Stock", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            // Stock figures come from the cached product with the same Id when there is one.
            // Otherwise the product object stored on the cart line is used.
            var p = _allProducts.FirstOrDefault(x => x.Id == item.Product.Id) ?? item.Product;
            MessageBox.Show($"Article : {p.Name}\nCode : {p.Barcode ?? p.Sku}\nStock Disponible : {p.CurrentStock:0.##} unités\nStock Minimum : {p.MinStock:0.##} unités", "état de Stock Réel", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private void BtnPosActionPriceCheck_Click(object sender, RoutedEventArgs e)
        {
            OpenPriceLookupModal(null);
        }

        private void BtnPosActionDeleteLine_Click(object sender, RoutedEventArgs e)
        {
            var item = _selectedCartItem ?? _cartItems.LastOrDefault();
            if (item != null)
            {
                // The line is removed only after a Yes answer. The selection then moves to the
                // last remaining line.
                if (MessageBox.Show($"ÊÊtes-vous sûr de vouloir suppriméer la ligne '{item.Product.Name}' ?", "Confirmation Suppression", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                {
                    _cartItems.Remove(item);
                    _selectedCartItem = _cartItems.LastOrDefault();
                    UpdateSelectedProductBanner(_selectedCartItem);
                    UpdateTotals();
                }
            }
        }

        private void BtnPosActionSubTotal_Click(object sender, RoutedEventArgs e)
        {
            // Each line is priced at OriginalUnitPrice when that is positive, else at UnitPrice.
            // Example: quantity 2 at original 10 and unit 8 gives 20. Only the promotion amount is
            // subtracted, not manual line discounts, so this figure can differ from the totals
            // panel.
            decimal grossSubTotal = _cartItems.Sum(i => i.Quantity * (i.OriginalUnitPrice > 0 ? i.OriginalUnitPrice : i.UnitPrice));
            decimal promoAmount = _currentCartEvaluation?.TotalDiscountAmount ?? 0m;
            decimal totalNet = Math.Max(0m, grossSubTotal - promoAmount);
            // The article count is the sum of quantities, so fractional quantities such as 1.5 are
            // added as they are.
            MessageBox.Show($"Sous-total brut : {grossSubTotal:0.000} DT\nRemises appliquées : {promoAmount:0.000} DT\nTotal Net TTC é payéer : {totalNet:0.000} DT\nNombre d'articles : {_cartItems.Sum(i => i.Quantity)}", "Sous-Total de Vente", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        // ================= POS PRODUCT CATALOG NAV =================
        private void BtnPosCatPrev_Click(object sender, RoutedEventArgs e)
        {
            // Placeholders for horizontal category scrolling
        }

        private void BtnPosCatNext_Click(object sender, RoutedEventArgs e)
        {
            // Placeholders for horizontal category scrolling
        }

        // ================= POS RIGHT NAV PANEL =================
        private void BtnPosRightDiscountPercent_Click(object sender, RoutedEventArgs e)
        {
            // Each right-panel discount button preselects the percentage or amount radio button
            // and sets a matching title before showing the shared discount modal.
            RadioDiscountPercent.IsChecked = true;
            TxtModalDiscountTitle.Text = "Appliquer une Remise en Pourcentage (%)";
            ModalPosDiscountInput.Visibility = Visibility.Visible;
        }

        private void BtnPosRightDiscountAmount_Click(object sender, RoutedEventArgs e)
        {
            RadioDiscountAmount.IsChecked = true;
            TxtModalDiscountTitle.Text = "Appliquer une Remise en Montant Fixe (DT)";
            ModalPosDiscountInput.Visibility = Visibility.Visible;
        }

        private void BtnPosRightDocuments_Click(object sender, RoutedEventArgs e)
        {
            HideAllViews();
            ViewInvoices.Visibility = Visibility.Visible;
            LoadInvoicesList();
        }

        private void BtnPosRightCategories_Click(object sender, RoutedEventArgs e)
        {
            // The categories and products buttons both leave the POS view and open the stock view
            // with the catalog loaded.
            HideAllViews();
            ViewStock.Visibility = Visibility.Visible;
            LoadCatalog();
        }

        private void BtnPosRightProducts_Click(object sender, RoutedEventArgs e)
        {
            HideAllViews();
            ViewStock.Visibility = Visibility.Visible;
            LoadCatalog();
        }

        /// <summary>
        /// Both pack buttons open the same packs modal.
        /// </summary>
        private void BtnPosRightPacks_Click(object sender, RoutedEventArgs e)
        {
            OpenPacksModal();
        }

        private void BtnPosRightManagePacks_Click(object sender, RoutedEventArgs e)
        {
            OpenPacksModal();
        }
    }
}
