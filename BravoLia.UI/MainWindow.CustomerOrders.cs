/*
 * Runs the customer-order screens and the waiter-order checkout inside the main window. The order
 * form builds priced lines in _orderFormItems and shows running totals through
 * RecalculateOrderFormTotals. SaveOrderFromForm turns those lines into an Order for OrderService,
 * for a draft, a confirmed order or a confirmed order with a printed preview. The grid, detail,
 * payment and cancel buttons find their order through OrderIdOf and the stored ids
 * _selectedDetailOrderId, _orderPaymentModalOrderId and _cancellingOrderId, so a modal's opening
 * button must set its id before its confirm button runs a job through RunOrderJob. The waiter view
 * lists _waiterOrdersList and copies a chosen order's lines into the POS cart _cartItems.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using BravoLia.Core.Models;
using BravoLia.Printing;
using BravoLia.Security;
using Microsoft.Extensions.DependencyInjection;

namespace BravoLia.UI;

// ══════════════════════════════════════════════════════════════════════════════
// PARTIAL CLASS : MainWindow — Extension gestion Commandes & Encaissements Serveurs
// ══════════════════════════════════════════════════════════════════════════════
public partial class MainWindow
{
    #region 📝 Formulaire de Commande Events & Logic

    /// <summary>
    /// Builds one form line from the chosen product and the quantity, price and discount boxes,
    /// appends it to _orderFormItems, redraws the grid and refreshes the summary. For example,
    /// quantity 2 at price 10 with discount 1 and tax 19 gives base 20, net 19 and total
    /// Math.Round(19 × 1.19, 3) = 22.610.
    /// </summary>
    private void BtnAddOrderFormItem_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            Product? selectedProduct = null;
            // The product combo can hold bare Product items or ProductLookupItem wrappers, and
            // either one yields the product. Any other item, or no selection, leaves it null and
            // stops the add.
            if (CmbOrderFormProduct?.SelectedItem is Product p1)
            {
                selectedProduct = p1;
            }
            else if (CmbOrderFormProduct?.SelectedItem is ProductLookupItem p2)
            {
                selectedProduct = p2.Product;
            }

            if (selectedProduct == null)
            {
                MessageBox.Show("Veuillez sélectionner un article.", "Article Requis", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Parsing uses the invariant culture with NumberStyles.Any after a comma is turned into
            // a decimal point, so "1,5" and "1.5" both parse as 1.5. An empty, unparsable, zero or
            // negative quantity falls back to 1.
            if (!decimal.TryParse(TxtOrderFormQty?.Text?.Trim().Replace(',', '.'), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out decimal qty) || qty <= 0)
                qty = 1m;

            // An empty, unparsable or non-positive price falls back to the product's selling
            // price.
            if (!decimal.TryParse(TxtOrderFormUnitPrice?.Text?.Trim().Replace(',', '.'), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out decimal price) || price <= 0)
                price = selectedProduct.SellingPrice;

            // Unlike quantity and price, an empty or unparsable discount needs no fallback,
            // because a failed TryParse sets the out value to 0. The discount is an amount taken
            // off the whole line, not a percentage.
            decimal.TryParse(TxtOrderFormDiscount?.Text?.Trim().Replace(',', '.'), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out decimal discount);
            if (discount < 0) discount = 0m;

            // A product tax rate of zero or less is replaced by 19 percent, so every line carries
            // a positive rate.
            decimal tax = selectedProduct.TaxRate > 0 ? selectedProduct.TaxRate : 19m;

            decimal baseAmount = qty * price;
            // The discount can't push the net below zero. A 5.000 discount on a 3.000 base gives
            // net 0 and total 0.
            decimal net = Math.Max(0, baseAmount - discount);
            decimal total = Math.Round(net * (1m + tax / 100m), 3);

            // Each line gets a new Guid, so adding the same product twice creates two separate
            // lines instead of merging them. The Sku falls back to the barcode and then to an
            // empty string.
            var lineItem = new OrderItemViewModel
            {
                Id = Guid.NewGuid(),
                ProductId = selectedProduct.Id,
                Name = selectedProduct.Name,
                Sku = selectedProduct.Sku ?? selectedProduct.Barcode ?? "",
                Quantity = qty,
                UnitPrice = price,
                DiscountAmount = discount,
                TaxRate = tax,
                TotalPrice = total
            };

            _orderFormItems.Add(lineItem);
            if (GridOrderFormItems != null)
            {
                // Setting the source to null and back makes the grid rebuild its rows from the
                // list's current contents, so the new line appears.
                GridOrderFormItems.ItemsSource = null;
                GridOrderFormItems.ItemsSource = _orderFormItems;
            }

            RecalculateOrderFormTotals();
        }
        catch (Exception ex)
        {
            // Any failure while building the line is reported, and nothing is added.
            MessageBox.Show("Erreur d'ajout : " + ex.Message, "Erreur", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// A row's remove button has that row's OrderItemViewModel as its DataContext, and that is the
    /// entry taken out of _orderFormItems. A sender of any other shape changes nothing, and errors
    /// are swallowed.
    /// </summary>
    private void BtnRemoveOrderFormItem_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            if (sender is Button btn && btn.DataContext is OrderItemViewModel item)
            {
                _orderFormItems.Remove(item);
                if (GridOrderFormItems != null)
                {
                    GridOrderFormItems.ItemsSource = null;
                    GridOrderFormItems.ItemsSource = _orderFormItems;
                }
                RecalculateOrderFormTotals();
            }
        }
        catch { }
    }

    /// <summary>
    /// Recomputes the summary on each text change in any box wired to this handler, so totals
    /// follow typing without a button.
    /// </summary>
    private void TxtOrderFormRecalc_TextChanged(object sender, TextChangedEventArgs e)
    {
        RecalculateOrderFormTotals();
    }

    /// <summary>
    /// Derives the six summary figures from _orderFormItems and the delivery-fee and paid boxes,
    /// and writes each one only if its TextBlock exists. For example, with one line totalling
    /// 22.610, a fee of 3 and 20 paid, the total is 25.610 and the remaining due is 5.610. A
    /// payment above the total shows 0 remaining, not a negative amount.
    /// </summary>
    private void RecalculateOrderFormTotals()
    {
        try
        {
            // The subtotal is the gross quantity × price before any discount. Discounts are shown
            // separately in discountTotal.
            decimal subTotal = _orderFormItems.Sum(i => i.Quantity * i.UnitPrice);
            decimal discountTotal = _orderFormItems.Sum(i => i.DiscountAmount);

            decimal deliveryFee = 0m;
            // An empty or unparsable fee counts as 0, and a negative one is clamped to 0.
            if (TxtOrderDeliveryFee != null && decimal.TryParse(TxtOrderDeliveryFee.Text?.Trim().Replace(',', '.'), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out decimal df))
            {
                deliveryFee = Math.Max(0m, df);
            }

            // Tax is recomputed from each line's clamped net and rounded to three decimals per
            // line before summing. This is the same formula SaveOrderFromForm stores as each
            // item's TaxAmount.
            decimal taxTotal = _orderFormItems.Sum(i => Math.Round(Math.Max(0, (i.Quantity * i.UnitPrice) - i.DiscountAmount) * (i.TaxRate / 100m), 3));
            // The total adds up each line's stored TotalPrice instead of recomputing it, so a line
            // keeps the rate and rounding it was added with.
            decimal totalTtc = _orderFormItems.Sum(i => i.TotalPrice) + deliveryFee;
            
            decimal paidAmount = 0m;
            if (TxtOrderFormPaidAmount != null && decimal.TryParse(TxtOrderFormPaidAmount.Text?.Trim().Replace(',', '.'), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out decimal pAmt))
            {
                paidAmount = Math.Max(0m, pAmt);
            }

            decimal remaining = Math.Max(0m, totalTtc - paidAmount);

            if (TxtOrderFormSubTotal != null) TxtOrderFormSubTotal.Text = $"{subTotal:N3} DT";
            if (TxtOrderFormDiscountTotal != null) TxtOrderFormDiscountTotal.Text = $"{discountTotal:N3} DT";
            if (TxtOrderFormDeliveryFeeDisplay != null) TxtOrderFormDeliveryFeeDisplay.Text = $"{deliveryFee:N3} DT";
            if (TxtOrderFormTaxTotal != null) TxtOrderFormTaxTotal.Text = $"{taxTotal:N3} DT";
            if (TxtOrderFormTotalTTC != null) TxtOrderFormTotalTTC.Text = $"{totalTtc:N3} DT";
            if (TxtOrderFormRemainingDue != null) TxtOrderFormRemainingDue.Text = $"{remaining:N3} DT";
        }
        catch { }
    }

    /// <summary>
    /// Stores the order the form describes through OrderService.SaveOrder: customer, type (the
    /// Tag of CmbOrderFormType), the lines of _orderFormItems, the delivery fee and the totals as
    /// RecalculateOrderFormTotals computes them, and the paid amount if one is typed. An empty
    /// order number lets the repository number it. Returns null when the form has no line.
    /// </summary>
    private Order? SaveOrderFromForm(string status)
    {
        // A form with no lines is refused before anything is parsed or stored.
        if (_orderFormItems.Count == 0)
        {
            MessageBox.Show("Veuillez ajouter au moins un article à la commande.", "Commande Vide", MessageBoxButton.OK, MessageBoxImage.Warning);
            return null;
        }

        var inv = System.Globalization.CultureInfo.InvariantCulture;
        // A failed parse leaves 0 in the out value, so an empty fee or paid box stores 0. Negative
        // values are clamped just below.
        decimal.TryParse(TxtOrderDeliveryFee?.Text?.Trim().Replace(',', '.'), System.Globalization.NumberStyles.Any, inv, out decimal deliveryFee);
        decimal.TryParse(TxtOrderFormPaidAmount?.Text?.Trim().Replace(',', '.'), System.Globalization.NumberStyles.Any, inv, out decimal paid);
        deliveryFee = Math.Max(0m, deliveryFee);
        paid = Math.Max(0m, paid);
        // Each form line becomes a stored OrderItem. TotalLine copies the line's TotalPrice, and
        // TaxAmount is recomputed with the same rounding RecalculateOrderFormTotals shows.
        var items = _orderFormItems.Select(i => new OrderItem
        {
            ProductId = i.ProductId, Sku = i.Sku, ProductName = i.Name, Quantity = i.Quantity, UnitPrice = i.UnitPrice,
            DiscountAmount = i.DiscountAmount, TaxRate = i.TaxRate, TotalLine = i.TotalPrice,
            TaxAmount = Math.Round(Math.Max(0, (i.Quantity * i.UnitPrice) - i.DiscountAmount) * (i.TaxRate / 100m), 3)
        }).ToList();
        decimal total = items.Sum(i => i.TotalLine) + deliveryFee;
        // With no customer chosen, the name is stored as "Client Passager" and the phone and email
        // come from the form boxes. A chosen customer whose phone or email is null also falls back
        // to those boxes.
        var cust = CmbOrderFormCustomer?.SelectedItem as Customer;

        // PaymentStatus compares the paid amount with the total that includes delivery. With a
        // 25.610 total, paying 30 gives PAYE, paying 10 gives PARTIELLEMENT_PAYE and paying 0
        // gives NON_PAYE. A zero total with nothing paid counts as PAYE, since 0 >= 0.
        var order = new Order
        {
            TenantId = _tenantId, StoreId = _storeId, TerminalId = _terminalId,
            OrderNumber = TxtOrderFormNumber?.Text?.Trim() ?? "",
            OrderType = (CmbOrderFormType?.SelectedItem as ComboBoxItem)?.Tag as string ?? "COMMANDE_CLIENT",
            CustomerId = cust?.Id, CustomerName = cust?.Name ?? "Client Passager",
            CustomerPhone = cust?.Phone ?? TxtOrderCustomerPhone?.Text ?? "", CustomerEmail = cust?.Email ?? TxtOrderCustomerEmail?.Text ?? "",
            CustomerAddress = cust?.Address ?? "", CustomerTaxNumber = cust?.TaxId ?? "",
            SubTotal = items.Sum(i => i.Quantity * i.UnitPrice), DiscountTotal = items.Sum(i => i.DiscountAmount),
            TaxAmount = items.Sum(i => i.TaxAmount), DeliveryFee = deliveryFee, TotalAmount = total, PaidAmount = paid,
            PaymentStatus = paid >= total ? "PAYE" : (paid > 0 ? "PARTIELLEMENT_PAYE" : "NON_PAYE"),
            Status = status, UserId = OrderUserId, UserName = GetCurrentUserName(), Items = items
        };
        // Exceptions from SaveOrder are not caught here. They reach the calling click handler,
        // which reports them and leaves the form open.
        _orderService.SaveOrder(order);
        return order;
    }

    /// <summary>
    /// The acting user for orders is the logged-in user's id when there is one, otherwise
    /// _cashierId.
    /// </summary>
    private Guid OrderUserId => _currentUser?.Id ?? _cashierId;

    /// <summary>
    /// Saves the form as CONFIRMÉE, and hides the form only after a successful save, so a failure
    /// keeps the entered lines on screen. The lines stay in _orderFormItems until BtnNewOrder_Click
    /// clears them.
    /// </summary>
    private void BtnSaveConfirmedOrder_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var order = SaveOrderFromForm("CONFIRMÉE");
            if (order == null) return;

            if (ModalOrderForm != null) ModalOrderForm.Visibility = Visibility.Collapsed;

            MessageBox.Show($"Commande client {order.OrderNumber} enregistrée avec succès pour {order.CustomerName} !\nTotal : {order.TotalAmount:N3} DT.", "Commande Enregistrée", MessageBoxButton.OK, MessageBoxImage.Information);
            LoadOrders();
        }
        catch (Exception ex)
        {
            MessageBox.Show("Erreur : " + ex.Message, "Erreur", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Saves the form as CONFIRMÉE, then builds a printable UnifiedDocument from the same lines.
    /// _orderFormItems is still filled at this point because saving does not clear it. The preview
    /// is modal, so LoadOrders runs only after it is closed.
    /// </summary>
    private void BtnSaveAndPrintOrder_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var order = SaveOrderFromForm("CONFIRMÉE");
            if (order == null) return;

            // The customer is read again from the combo so the document can show its phone and
            // email, with the form boxes as the fallback.
            var selectedCust = CmbOrderFormCustomer?.SelectedItem as Customer;
            string custName = order.CustomerName;
            string docNum = order.OrderNumber;

            // Document lines are numbered from 1 in form order, and each line's TotalTTC reuses
            // the line's stored TotalPrice.
            var docLines = _orderFormItems.Select((it, idx) => new DocumentLineItem
            {
                LineIndex = idx + 1,
                Reference = it.Sku,
                Designation = it.Name,
                Quantity = it.Quantity,
                UnitPriceHT = it.UnitPrice,
                DiscountAmount = it.DiscountAmount,
                TaxRate = it.TaxRate,
                TotalHT = (it.Quantity * it.UnitPrice) - it.DiscountAmount,
                TotalTTC = it.TotalPrice
            }).ToList();

            // The printed total is the sum of the line totals only; the stored order adds the
            // delivery fee to it.
            decimal total = _orderFormItems.Sum(i => i.TotalPrice);

            // The document's status text is fixed. Its notes show the order type's visible
            // Content, while the saved order stored the item's Tag.
            var unifiedDoc = new UnifiedDocument
            {
                DocumentType = "BON_COMMANDE_CLIENT",
                DocumentTitle = "BON DE COMMANDE CLIENT",
                DocumentNumber = docNum,
                DocumentDate = DateTime.Now,
                Customer = new DocumentParty 
                { 
                    Name = custName, 
                    Phone = selectedCust?.Phone ?? TxtOrderCustomerPhone?.Text, 
                    Email = selectedCust?.Email ?? TxtOrderCustomerEmail?.Text 
                },
                Company = GetCurrentCompanyDocumentSettings(),
                Status = "VALIDÉ",
                Lines = docLines,
                SubTotalHT = _orderFormItems.Sum(i => i.Quantity * i.UnitPrice),
                DiscountTotal = _orderFormItems.Sum(i => i.DiscountAmount),
                TotalTTC = total,
                Notes = $"Commande confirmée. Mode : {(CmbOrderFormType?.SelectedItem as ComboBoxItem)?.Content ?? "Standard"}."
            };

            // The form is hidden before the preview opens, so only the preview is in front of the
            // window.
            if (ModalOrderForm != null) ModalOrderForm.Visibility = Visibility.Collapsed;

            var previewWin = new DocumentPreviewWindow(unifiedDoc) { Owner = this };
            previewWin.ShowDialog();

            LoadOrders();
        }
        catch (Exception ex)
        {
            MessageBox.Show("Erreur : " + ex.Message, "Erreur", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    #endregion

    #region 🗂️ Grille des Commandes Events

    private void BtnRefreshOrders_Click(object sender, RoutedEventArgs e)
    {
        LoadOrders();
    }

    /// <summary>
    /// Opens an empty order form: no line, customers as Customer objects and products as
    /// ProductLookupItem, the two shapes the form's handlers read.
    /// </summary>
    private void BtnNewOrder_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            _orderFormItems.Clear();
            if (GridOrderFormItems != null)
            {
                GridOrderFormItems.ItemsSource = null;
                GridOrderFormItems.ItemsSource = _orderFormItems;
            }
            // Clearing the quantity, price and discount boxes means the next added line falls back
            // to quantity 1, the product's selling price and no discount.
            foreach (var tb in new[] { TxtOrderFormNumber, TxtOrderCustomerPhone, TxtOrderCustomerEmail, TxtOrderFormQty, TxtOrderFormUnitPrice, TxtOrderFormDiscount, TxtOrderDeliveryFee, TxtOrderFormPaidAmount })
                if (tb != null) tb.Text = "";
            // The customer and product lists are reloaded each time the form opens, with products
            // limited to what GetProductsWithStock returns for this store.
            if (CmbOrderFormCustomer != null) CmbOrderFormCustomer.ItemsSource = _customerService.GetCustomers().ToList();
            if (CmbOrderFormProduct != null) CmbOrderFormProduct.ItemsSource = _productRepo.GetProductsWithStock(_storeId).Select(p => new ProductLookupItem(p)).ToList();
            // With no lines and empty boxes, this shows every summary figure as 0.
            RecalculateOrderFormTotals();
            if (ModalOrderForm != null) ModalOrderForm.Visibility = Visibility.Visible;
        }
        catch (Exception ex)
        {
            MessageBox.Show("Erreur : " + ex.Message, "Erreur", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// The order a button acts on: a grid row button's own Order, otherwise the order whose row
    /// opened the modal.
    /// </summary>
    private static Guid? OrderIdOf(object sender, Guid? modalOrderId) =>
        (sender as FrameworkElement)?.DataContext is Order o ? o.Id : modalOrderId;

    /// <summary>
    /// Runs one OrderService job on a stored order and shows what it did, or its refusal, then
    /// reloads the list. An id no stored order has (a sample row) is refused as not found.
    /// </summary>
    private bool RunOrderJob(Guid? orderId, string title, Func<Guid, string> job)
    {
        bool done = false;
        try
        {
            // The order must still be found by GetOrderDetail before the job runs. A missing id
            // and an unknown id both end in the same "Commande introuvable" error.
            if (orderId == null || _orderService.GetOrderDetail(orderId.Value) == null)
                throw new InvalidOperationException("Commande introuvable");
            // The job's returned text becomes the success message. An exception from the job skips
            // this and is shown as an error instead.
            MessageBox.Show(job(orderId.Value), title, MessageBoxButton.OK, MessageBoxImage.Information);
            done = true;
        }
        catch (Exception ex)
        {
            MessageBox.Show("Erreur : " + ex.Message, "Erreur", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        // The list is reloaded on success and on failure alike. Callers use the returned flag to
        // close their modal only when the job succeeded.
        LoadOrders();
        return done;
    }

    /// <summary>
    /// Reapplies the orders filter on each keystroke in the search box.
    /// </summary>
    private void TxtSearchOrders_TextChanged(object sender, TextChangedEventArgs e)
    {
        ApplyOrdersFilter();
    }

    /// <summary>
    /// Reapplies the same filter when the filter combo selection changes.
    /// </summary>
    private void CmbFilterOrders_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        ApplyOrdersFilter();
    }

    private void BtnExportOrdersReport_Click(object sender, RoutedEventArgs e)
    {
        MessageBox.Show("Export du registre des commandes en cours...", "Export", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    /// <summary>
    /// Records which order the detail modal concerns, for the detail buttons that read
    /// _selectedDetailOrderId. A sender without an Order DataContext keeps the previously recorded
    /// id.
    /// </summary>
    private void BtnOpenOrderDetail_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            _selectedDetailOrderId = OrderIdOf(sender, _selectedDetailOrderId);
            // FindName looks the modal up by its XAML name, and showing it is skipped if no
            // element has that name.
            var modalDetail = FindName("ModalOrderDetail") as FrameworkElement;
            if (modalDetail != null) modalDetail.Visibility = Visibility.Visible;
        }
        catch { }
    }

    /// <summary>
    /// Passes no fallback id, so only a grid row button carrying its Order can advance a status.
    /// The message shows the status that AdvanceOrderStatus returns.
    /// </summary>
    private void BtnAdvanceOrderStatus_Click(object sender, RoutedEventArgs e) =>
        RunOrderJob(OrderIdOf(sender, null), "Statut Commande", id => "Commande passée au statut " + _orderService.AdvanceOrderStatus(id, OrderUserId, GetCurrentUserName()) + ".");

    /// <summary>The order the payment modal pays, set by the row (or detail) button that opened it.</summary>
    private Guid? _orderPaymentModalOrderId;

    /// <summary>
    /// Records the order to pay, taking a row's Order first and otherwise the detail order. It
    /// clears both amount boxes so a previous payment's figures are not reused.
    /// </summary>
    private void BtnOpenOrderPayment_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            _orderPaymentModalOrderId = OrderIdOf(sender, _selectedDetailOrderId);
            if (TxtOrderPayModalAmount != null) TxtOrderPayModalAmount.Text = "";
            if (TxtOrderModalCashReceived != null) TxtOrderModalCashReceived.Text = "";
            var modalPay = FindName("ModalOrderPayment") as FrameworkElement;
            if (modalPay != null) modalPay.Visibility = Visibility.Visible;
        }
        catch { }
    }

    /// <summary>
    /// Creates an invoice for the row's order, or else the detail order, and reports the new
    /// document's number.
    /// </summary>
    private void BtnCreateInvoiceFromGrid_Click(object sender, RoutedEventArgs e) 
    {
        RunOrderJob(OrderIdOf(sender, _selectedDetailOrderId), "Facture", id => $"Facture {_orderService.CreateInvoiceFromOrder(id, OrderUserId).DocumentNumber} générée depuis la commande.");
    }

    /// <summary>
    /// Creates a delivery note the same way and reports its number.
    /// </summary>
    private void BtnCreateBLFromGrid_Click(object sender, RoutedEventArgs e) 
    {
        RunOrderJob(OrderIdOf(sender, _selectedDetailOrderId), "BL", id => $"Bon de livraison {_orderService.CreateDeliveryNoteFromOrder(id, OrderUserId).DocumentNumber} créé.");
    }
    /// <summary>
    /// Only a row button carrying an Order sets _cancellingOrderId, which
    /// BtnConfirmCancelOrder_Click reads. The reason box is emptied so each cancellation needs a
    /// new reason.
    /// </summary>
    private void BtnOpenCancelOrderModal_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            _cancellingOrderId = OrderIdOf(sender, null);
            if (TxtCancelOrderReason != null) TxtCancelOrderReason.Text = "";
            var modalCancel = FindName("ModalCancelOrder") as FrameworkElement;
            if (modalCancel != null) modalCancel.Visibility = Visibility.Visible;
        }
        catch { }
    }

    #endregion

    #region 📋 Modal Détail Commande Client Events

    /// <summary>
    /// Hides the detail modal but keeps _selectedDetailOrderId. A payment, invoice or delivery note
    /// opened later without a row can still fall back to that order.
    /// </summary>
    private void BtnCloseOrderDetail_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var modal = FindName("ModalOrderDetail") as FrameworkElement;
            if (modal != null) modal.Visibility = Visibility.Collapsed;
        }
        catch { }
    }

    /// <summary>
    /// The detail buttons act on _selectedDetailOrderId, which the opening row set, not on their
    /// own sender. Each calls one OrderService transition and reports it.
    /// </summary>
    private void BtnConfirmFromDetail_Click(object sender, RoutedEventArgs e) =>
        RunOrderJob(_selectedDetailOrderId, "Commande", id => { _orderService.ConfirmOrder(id, OrderUserId, GetCurrentUserName()); return "Commande confirmée."; });
    private void BtnCancelFromDetail_Click(object sender, RoutedEventArgs e)
    {
        BtnCloseOrderDetail_Click(sender, e);
    }
    /// <summary>
    /// Forwards to the grid handler, which resolves the order through OrderIdOf with
    /// _selectedDetailOrderId as the fallback.
    /// </summary>
    private void BtnCreateInvoiceFromDetail_Click(object sender, RoutedEventArgs e) { BtnCreateInvoiceFromGrid_Click(sender, e); }
    private void BtnCreateBLFromDetail_Click(object sender, RoutedEventArgs e) { BtnCreateBLFromGrid_Click(sender, e); }
    private void BtnDeliverFromDetail_Click(object sender, RoutedEventArgs e) =>
        RunOrderJob(_selectedDetailOrderId, "Commande", id => { _orderService.MarkDelivered(id, OrderUserId, GetCurrentUserName()); return "Commande livrée."; });
    /// <summary>
    /// The duplicate is reported by the order number that DuplicateOrder returns for the new draft.
    /// </summary>
    private void BtnDuplicateFromDetail_Click(object sender, RoutedEventArgs e) =>
        RunOrderJob(_selectedDetailOrderId, "Commande", id => $"Commande dupliquée en brouillon : {_orderService.DuplicateOrder(id).OrderNumber}.");
    private void BtnMarkReadyFromDetail_Click(object sender, RoutedEventArgs e) =>
        RunOrderJob(_selectedDetailOrderId, "Commande", id => { _orderService.MarkOrderReady(id, OrderUserId, GetCurrentUserName()); return "Commande prête."; });
    /// <summary>
    /// Opens the payment modal through the same path as the grid, so the detail order becomes the
    /// order to pay unless the sender carries an Order.
    /// </summary>
    private void BtnPayFromDetail_Click(object sender, RoutedEventArgs e) { BtnOpenOrderPayment_Click(sender, e); }
    private void BtnPrintOrderA4FromDetail_Click(object sender, RoutedEventArgs e)
    {
        MessageBox.Show("Impression A4 commande...", "Impression", MessageBoxButton.OK, MessageBoxImage.Information);
    }
    private void BtnPrintOrderTicketFromDetail_Click(object sender, RoutedEventArgs e)
    {
        MessageBox.Show("Ticket commande imprimé.", "Impression", MessageBoxButton.OK, MessageBoxImage.Information);
    }
    private void BtnStartPrepFromDetail_Click(object sender, RoutedEventArgs e) =>
        RunOrderJob(_selectedDetailOrderId, "Commande", id => { _orderService.StartPreparation(id, OrderUserId, GetCurrentUserName()); return "Commande mise en préparation."; });

    #endregion

    #region 📝 Modal Formulaire d'Édition Commande Events

    /// <summary>
    /// Only hides the form. Its lines and typed values remain until BtnNewOrder_Click resets them.
    /// </summary>
    private void BtnCloseOrderFormModal_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            if (ModalOrderForm != null) ModalOrderForm.Visibility = Visibility.Collapsed;
        }
        catch { }
    }

    /// <summary>
    /// Saves the form with status BROUILLON, and closes the form and refreshes the list only when
    /// the save returned an order.
    /// </summary>
    private void BtnSaveDraftOrder_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var order = SaveOrderFromForm("BROUILLON");
            if (order == null) return;
            BtnCloseOrderFormModal_Click(sender, e);
            MessageBox.Show($"Brouillon de commande {order.OrderNumber} enregistré.", "Brouillon", MessageBoxButton.OK, MessageBoxImage.Information);
            LoadOrders();
        }
        catch (Exception ex)
        {
            MessageBox.Show("Erreur : " + ex.Message, "Erreur", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    #endregion

    #region 💸 Modal Paiement Commande Events

    /// <summary>
    /// Hides the payment modal without clearing _orderPaymentModalOrderId.
    /// </summary>
    private void BtnCloseOrderPaymentModal_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var modal = FindName("ModalOrderPayment") as FrameworkElement;
            if (modal != null) modal.Visibility = Visibility.Collapsed;
        }
        catch { }
    }

    private void CmbOrderPayModalMethod_SelectionChanged(object sender, SelectionChangedEventArgs e) { }
    private void TxtOrderPayModalAmount_TextChanged(object sender, TextChangedEventArgs e) { }
    private void TxtOrderModalCashReceived_TextChanged(object sender, TextChangedEventArgs e) { }
    /// <summary>
    /// Reloads the order so the amount reflects payments made since the modal opened. It writes
    /// RemainingAmount with three decimals in invariant culture, so 5.61 becomes "5.610", which the
    /// confirm handler parses back unchanged.
    /// </summary>
    private void BtnOrderPayModalPayAll_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var order = _orderPaymentModalOrderId.HasValue ? _orderService.GetOrderDetail(_orderPaymentModalOrderId.Value) : null;
            if (order == null) throw new InvalidOperationException("Commande introuvable");
            if (TxtOrderPayModalAmount != null) TxtOrderPayModalAmount.Text = order.RemainingAmount.ToString("0.000", System.Globalization.CultureInfo.InvariantCulture);
        }
        catch (Exception ex)
        {
            MessageBox.Show("Erreur : " + ex.Message, "Erreur", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// The amount must parse to more than zero, using the same comma-to-point rule as the form.
    /// Otherwise nothing is sent to the service.
    /// </summary>
    private void BtnConfirmOrderPayment_Click(object sender, RoutedEventArgs e)
    {
        if (!decimal.TryParse(TxtOrderPayModalAmount?.Text?.Trim().Replace(',', '.'), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out decimal amount) || amount <= 0)
        {
            MessageBox.Show("Veuillez saisir un montant de paiement valide.", "Montant Requis", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // The payment method is the visible text of the chosen item, or "ESPÈCES" when nothing is
        // chosen.
        string method = (CmbOrderPayModalMethod?.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "ESPÈCES";
        // ProcessOrderPayment completes and invoices the order once its payments reach the total.
        if (RunOrderJob(_orderPaymentModalOrderId, "Paiement", id =>
            {
                _orderService.ProcessOrderPayment(id, amount, method, null, OrderUserId, GetCurrentUserName());
                // The order is read again after payment so the message reflects the new
                // PaymentStatus and RemainingAmount. When the order is fully paid, the message
                // shows its status and linked invoice number.
                var o = _orderService.GetOrderDetail(id)!;
                return o.PaymentStatus == "PAYE"
                    ? $"Commande {o.OrderNumber} soldée ({o.Status}). Facture : {o.LinkedInvoiceNumber}."
                    : $"Paiement de {amount:N3} DT enregistré. Reste à payer : {o.RemainingAmount:N3} DT.";
            }))
            BtnCloseOrderPaymentModal_Click(sender, e);
    }

    #endregion

    #region ❌ Modal Annuler Commande Events

    private void BtnCloseCancelOrderModal_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var modal = FindName("ModalCancelOrder") as FrameworkElement;
            if (modal != null) modal.Visibility = Visibility.Collapsed;
        }
        catch { }
    }

    /// <summary>
    /// The reason is trimmed, so a reason made only of spaces is refused. The modal closes only if
    /// CancelOrder succeeded, which keeps the reason on screen after a failure.
    /// </summary>
    private void BtnConfirmCancelOrder_Click(object sender, RoutedEventArgs e)
    {
        string reason = TxtCancelOrderReason?.Text?.Trim() ?? "";
        if (reason.Length == 0)
        {
            MessageBox.Show("Veuillez saisir le motif d'annulation.", "Motif Requis", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        if (RunOrderJob(_cancellingOrderId, "Annulé", id => { _orderService.CancelOrder(id, reason, OrderUserId, GetCurrentUserName()); return "Commande annulée."; }))
            BtnCloseCancelOrderModal_Click(sender, e);
    }

    #endregion

    #region 🍽️ LOGIQUE POINT DE VENTE SERVEUR — RÉCUPÉRATION & ENCAISSEMENT COMMANDES SERVEURS
    // Objectif : Afficher les commandes envoyées depuis les terminaux serveurs externes (Mobile / Tablette / Bornes)
    // et permettre au caissier de les encaisser et passer le ticket de caisse en un clic.

    /// <summary>
    /// Affiche le registre des commandes live en attente
    /// </summary>
    private void BtnPosCommandesServeur_Click(object sender, RoutedEventArgs e)
    {
        // Hides every view before showing the waiter-order view, and refreshes the list only when
        // that view exists.
        HideAllViews();
        if (ViewCommandesServeur != null) 
        {
            ViewCommandesServeur.Visibility = Visibility.Visible;
            RefreshCommandesServeur();
        }
    }

    /// <summary>
    /// Ferme le registre des commandes live pour revenir à la caisse classique
    /// </summary>
    private void BtnCloseCommandesServeur_Click(object sender, RoutedEventArgs e)
    {
        // Returns to the POS view without touching the cart.
        HideAllViews();
        if (ViewPos != null) ViewPos.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Rafraîchit la liste des commandes serveurs en attente
    /// </summary>
    private void BtnRefreshCommandesServeur_Click(object sender, RoutedEventArgs e)
    {
        RefreshCommandesServeur();
    }

    /// <summary>
    /// Rafraîchit la collection des commandes live envoyées par les smartphones serveurs
    /// </summary>
    private void RefreshCommandesServeur()
    {
        // Rebinds the grid and counters from _waiterOrdersList. Errors are ignored, so the view
        // keeps whatever it last showed.
        try
        {
            // Génération de commandes simulées premium si vide pour premier démarrage
            if (!_waiterOrdersList.Any())
            {
                // The list is refilled with three fixed EN_ATTENTE orders whenever it is empty,
                // including after every order has been cashed. Each order's TotalAmount equals the
                // sum of its lines, for example 14.500 + 7.000 + 3.200 = 24.700.
                _waiterOrdersList = new List<WaiterOrderDisplayItem>
                {
                    new WaiterOrderDisplayItem
                    {
                        Id = Guid.NewGuid(),
                        OrderNumber = "SRV-01",
                        CreatedAt = DateTime.UtcNow.AddMinutes(-12),
                        WaiterName = "Youssef (Salle)",
                        TableLabel = "Table 04",
                        ItemCount = 3,
                        TotalAmount = 24.700m,
                        Status = "EN_ATTENTE",
                        Lines = new System.Collections.Generic.List<OrderItemDisplayLine>
                        {
                            new OrderItemDisplayLine { Name = "Pizza Royale Suprême", Quantity = 1, UnitPrice = 14.500m },
                            new OrderItemDisplayLine { Name = "Salade César Poulet", Quantity = 1, UnitPrice = 7.000m },
                            new OrderItemDisplayLine { Name = "Boisson Fraîche 33cl", Quantity = 1, UnitPrice = 3.200m }
                        }
                    },
                    new WaiterOrderDisplayItem
                    {
                        Id = Guid.NewGuid(),
                        OrderNumber = "SRV-02",
                        CreatedAt = DateTime.UtcNow.AddMinutes(-7),
                        WaiterName = "Amine (Terrasse)",
                        TableLabel = "Table 12",
                        ItemCount = 2,
                        TotalAmount = 15.200m,
                        Status = "EN_ATTENTE",
                        Lines = new System.Collections.Generic.List<OrderItemDisplayLine>
                        {
                            new OrderItemDisplayLine { Name = "Burger Gourmet Double Cheese", Quantity = 1, UnitPrice = 12.000m },
                            new OrderItemDisplayLine { Name = "Espresso Illy Intense", Quantity = 1, UnitPrice = 3.200m }
                        }
                    },
                    new WaiterOrderDisplayItem
                    {
                        Id = Guid.NewGuid(),
                        OrderNumber = "SRV-03",
                        CreatedAt = DateTime.UtcNow.AddMinutes(-3),
                        WaiterName = "Mehdi (Comptoir Bar)",
                        TableLabel = "Table 02",
                        ItemCount = 2,
                        TotalAmount = 8.500m,
                        Status = "EN_ATTENTE",
                        Lines = new System.Collections.Generic.List<OrderItemDisplayLine>
                        {
                            new OrderItemDisplayLine { Name = "Sandwich Poulet Pané", Quantity = 1, UnitPrice = 6.000m },
                            new OrderItemDisplayLine { Name = "Eau Minérale 0.5L", Quantity = 1, UnitPrice = 2.500m }
                        }
                    }
                };
            }

            if (GridCommandesServeur != null)
            {
                GridCommandesServeur.ItemsSource = null;
                GridCommandesServeur.ItemsSource = _waiterOrdersList;
            }

            if (TxtNbCommandesEnAttente != null)
            {
                // The pending count is simply the number of orders in the list.
                TxtNbCommandesEnAttente.Text = _waiterOrdersList.Count.ToString();
            }

            if (TxtCompteurJournalier != null)
            {
                // The counter shows the same count padded to two digits, so 3 orders display as
                // "#03".
                TxtCompteurJournalier.Text = $"#{_waiterOrdersList.Count:00}";
            }
        }
        catch (Exception)
        {
            // ignorer
        }
    }

    /// <summary>
    /// Détails commande sélectionnée
    /// </summary>
    private void GridCommandesServeur_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Remembers the selected order for the cash-in button and fills the header, meta line,
        // item grid and total from it. A selection that is not a WaiterOrderDisplayItem changes
        // nothing.
        try
        {
            if (GridCommandesServeur?.SelectedItem is WaiterOrderDisplayItem o)
            {
                _selectedWaiterOrderDisplay = o;
                if (TxtCommandeServeurTitle != null)
                {
                    TxtCommandeServeurTitle.Text = "Commande " + o.OrderNumber + " — " + o.TableLabel;
                }
                if (TxtCommandeServeurMeta != null)
                {
                    TxtCommandeServeurMeta.Text = $"Serveur : {o.WaiterName} | Table : {o.TableLabel} | Heure : {o.CreatedAt:HH:mm}";
                }
                if (GridCommandeServeurItems != null)
                {
                    GridCommandeServeurItems.ItemsSource = null;
                    GridCommandeServeurItems.ItemsSource = o.Lines;
                }
                if (TxtCommandeServeurTotal != null)
                {
                    TxtCommandeServeurTotal.Text = $"Total : {o.TotalAmount:N3} DT";
                }
            }
        }
        catch { }
    }

    /// <summary>
    /// Encaisse la commande de service choisie
    /// </summary>
    private void BtnEncaisserCommandeServeur_Click(object sender, RoutedEventArgs e)
    {
        // Takes the order from a row button's DataContext, otherwise from the remembered grid
        // selection. With neither, it only shows a notice.
        try
        {
            WaiterOrderDisplayItem? o = null;
            
            // Récupérer la commande via le bouton sur la ligne de la grille ou celle sélectionnée
            if (sender is Button btn && btn.DataContext is WaiterOrderDisplayItem orderCtx)
            {
                o = orderCtx;
            }
            else
            {
                o = _selectedWaiterOrderDisplay;
            }

            if (o == null)
            {
                MessageBox.Show("Veuillez sélectionner une commande serveur à encaisser.", "Information", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // Injecter les articles de la commande serveur dans le panier de caisse courant
            _cartItems.Clear();
            // Each waiter line becomes a cart item with a new Product that has a fresh Guid and a
            // fixed 19 percent tax. These cart products carry no catalog product id.
            foreach (var l in o.Lines)
            {
                _cartItems.Add(new CartItem
                {
                    Product = new Product { Id = Guid.NewGuid(), Name = l.Name, SellingPrice = l.UnitPrice, TaxRate = 19m },
                    Quantity = l.Quantity,
                    UnitPrice = l.UnitPrice,
                    OriginalUnitPrice = l.UnitPrice,
                    TaxRate = 19m
                });
            }

            // Supprimer la commande des attentes de service PDV
            _waiterOrdersList.Remove(o);
            // Forgets the remembered selection when it was the order just removed, so it can't be
            // cashed twice.
            if (_selectedWaiterOrderDisplay == o) _selectedWaiterOrderDisplay = null;
            if (GridCommandesServeur != null)
            {
                GridCommandesServeur.ItemsSource = null;
                GridCommandesServeur.ItemsSource = _waiterOrdersList;
            }
            if (TxtNbCommandesEnAttente != null)
            {
                TxtNbCommandesEnAttente.Text = _waiterOrdersList.Count.ToString();
            }

            // Revenir sur la vue caisse PDV principale et rafraîchir les montants
            HideAllViews();
            if (ViewPos != null) ViewPos.Visibility = Visibility.Visible;
            
            // UpdateTotals recomputes the POS totals from the new _cartItems. The message
            // afterwards shows the waiter order's own stored TotalAmount.
            UpdateTotals();

            MessageBox.Show($"🍽️ Commande {o.TableLabel} ({o.WaiterName}) chargée avec succès en Caisse !\nTotal à encaisser : {o.TotalAmount:N3} DT.", "Encaissement Commande Serveur", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show("Erreur encaissement commande : " + ex.Message, "Erreur", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    #endregion
}
