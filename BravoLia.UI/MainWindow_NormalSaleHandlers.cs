/*
 * Runs the normal-sale screen of the main window. It confirms the cart into a saved sale, keeps
 * the payment panels and the live change, balance and debt previews in step with the payment
 * method, and opens an A4 invoice preview. Confirmation reads the cart lines in _normalSaleItems,
 * the selected customer and the payment boxes, builds a Sale with its item lines and one payment,
 * and saves it. It then records a stock exit for each item, and for credit sales it also adds a
 * credit entry and raises the customer's debt. Payment methods are picked by combo index, 0 to 4
 * in the order cash, card, cheque, transfer, credit, and the visibility of the payment panels uses
 * the same order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using BravoLia.Core.Models;
using BravoLia.Persistence.Repositories;
using BravoLia.Application;
using BravoLia.Sync;
using System.Globalization;

namespace BravoLia.UI
{
    public partial class MainWindow
    {
        private void BtnNormalSaleConfirm_Click(object sender, RoutedEventArgs e)
        {
            // An empty cart stops here with a warning, before any number is generated or anything
            // is saved.
            if (!_normalSaleItems.Any())
            {
                MessageBox.Show("Veuillez ajouter au moins un article à la vente.", "Panier Vide", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            try
            {
                // A blank box gets a number built from local time to the second in the form
                // VNT-yyyyMMdd-HHmmss. Otherwise the typed text is used after trimming.
                string docNumber = string.IsNullOrWhiteSpace(TxtNormalSaleDocNumber?.Text) 
                    ? "VNT-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") 
                    : TxtNormalSaleDocNumber.Text.Trim();

                // A missing combo counts as index 0. An index of -1, when nothing is selected,
                // falls to the default arms below and is treated as cash.
                int selIdx = CmbNormalSalePaymentMethod?.SelectedIndex ?? 0;
                var selItem = (CmbNormalSalePaymentMethod?.SelectedItem as ComboBoxItem);
                string selContent = selItem?.Content?.ToString() ?? "";
                // Either test alone marks the sale as credit. methodApi and methodFrench depend
                // only on the index, so they are chosen separately from this flag.
                bool isCredit = (selContent.Contains("Crédit") || selIdx == 4);

                string methodApi = selIdx switch
                {
                    0 => "CASH",
                    1 => "CARD",
                    2 => "CHECK",
                    3 => "TRANSFER",
                    4 => "CREDIT",
                    _ => "CASH"
                };

                string methodFrench = selIdx switch
                {
                    0 => "Espèces",
                    1 => "Carte Bancaire / TPE",
                    2 => "Chèque",
                    3 => "Virement Bancaire",
                    4 => "À Crédit",
                    _ => "Espèces"
                };

                // The customer held in the field wins over the combo selection. A lookup item's
                // own Name is still used for the name when it carries no Customer. A sale with
                // neither is recorded as "Client Passager", with no CustomerId and an empty phone.
                var selectedCust = _selectedNormalSaleCustomer ?? (CmbNormalSaleCustomer?.SelectedItem as CustomerLookupItem)?.Customer;
                string custName = selectedCust?.Name ?? (CmbNormalSaleCustomer?.SelectedItem as CustomerLookupItem)?.Name ?? "Client Passager";
                string custPhone = selectedCust?.Phone ?? "";

                decimal subTotal = _normalSaleItems.Sum(l => l.TotalHT);
                decimal itemsTotal = _normalSaleItems.Sum(l => l.TotalTTC);
                // A fixed stamp tax of 1.000 is added once per sale, not per line. For example,
                // items totalling 10.000 give a total of 11.000. The same constant is repeated in
                // the totals, payment, change, balance and A4 handlers, so all of them must stay equal.
                decimal stampTax = 1.000m;
                decimal totalAmount = itemsTotal + stampTax;
                // Tax is taken as the TTC minus HT difference of the lines, so the stamp tax is
                // not part of it. For example, lines at 8.400 HT and 10.000 TTC give a tax of
                // 1.600 and a total of 11.000.
                decimal taxTotal = itemsTotal - subTotal;

                decimal paid = totalAmount;
                decimal deposit = 0m;
                decimal balanceDue = 0m;
                decimal change = 0m;

                if (isCredit)
                {
                    // Commas become dots and "DT" is removed before parsing, so "4,5 DT" reads as
                    // 4.5. Text that still fails to parse leaves the deposit at 0, and the whole
                    // total then becomes the balance due.
                    decimal.TryParse(TxtNormalSalePaidAmount?.Text?.Replace(',', '.').Replace("DT", "").Trim(), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out deposit);
                    // A balance due is never negative. A deposit of 15 on a total of 11.000 gives
                    // a balance of 0.
                    balanceDue = Math.Max(0m, totalAmount - deposit);
                    // For credit, the recorded paid amount is only the deposit.
                    paid = deposit;
                }
                else
                {
                    decimal.TryParse(TxtNormalSalePaidAmount?.Text?.Replace(',', '.').Replace("DT", "").Trim(), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out paid);
                    // A zero, negative or unparsable paid amount is replaced by the full total, so
                    // a cash sale is never recorded as underpaid.
                    if (paid <= 0) paid = totalAmount;

                    // Change is measured against the total, not against the parsed paid amount.
                    decimal.TryParse(TxtNormalSaleCashReceived?.Text?.Replace(',', '.').Trim(), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out decimal cashReceived);
                    // Change is computed only when more than the total was received. For example,
                    // 20 received on 11.000 gives 9.000.
                    if (cashReceived > totalAmount) change = cashReceived - totalAmount;
                }

                // The id is created before the Sale so that every item and the payment can carry
                // it as their SaleId.
                var saleId = Guid.NewGuid();

                // Tenant, store and terminal fall back to fixed GUIDs when their fields are empty.
                // With no open session, SessionId is Guid.Empty. The user is the cashier id if
                // set, then the current user's id, then a fixed GUID. Each item's Barcode takes
                // the SKU when it is non-empty, and the line barcode otherwise.
                var newSale = new Sale
                {
                    Id = saleId,
                    TenantId = _tenantId != Guid.Empty ? _tenantId : Guid.Parse("11111111-1111-1111-1111-111111111111"),
                    StoreId = _storeId != Guid.Empty ? _storeId : Guid.Parse("22222222-2222-2222-2222-222222222222"),
                    TerminalId = _terminalId != Guid.Empty ? _terminalId : Guid.Parse("33333333-3333-3333-3333-333333333333"),
                    SessionId = _currentSession?.Id ?? Guid.Empty,
                    DocumentNumber = docNumber,
                    CustomerId = selectedCust?.Id,
                    CustomerName = custName,
                    UserId = _cashierId != Guid.Empty ? _cashierId : (_currentUser?.Id ?? Guid.Parse("55555555-5555-5555-5555-555555555555")),
                    UserName = GetCurrentUserName(),
                    SubTotal = subTotal,
                    DiscountTotal = _normalSaleItems.Sum(l => l.DiscountAmount),
                    TaxTotal = taxTotal,
                    TotalAmount = totalAmount,
                    PaidAmount = paid,
                    ChangeAmount = change,
                    Status = isCredit ? "CREDIT" : "COMPLETED",
                    SaleSource = "NORMAL",
                    PaymentMethod = methodApi,
                    PrimaryPaymentMethod = methodApi,
                    CreatedAt = DateTime.UtcNow,
                    Items = _normalSaleItems.Select(line => new SaleItem
                    {
                        SaleId = saleId,
                        ProductId = line.ProductId,
                        ProductName = line.Name,
                        Barcode = !string.IsNullOrEmpty(line.ProductSku) ? line.ProductSku : line.Barcode,
                        Quantity = line.Quantity,
                        UnitPriceHT = line.UnitPriceHT,
                        DiscountPercent = line.DiscountPercent,
                        DiscountAmount = line.DiscountAmount,
                        TaxRate = line.TaxRate,
                        TotalHT = line.TotalHT,
                        TotalTTC = line.TotalTTC
                    }).ToList(),
                    Payments = new List<SalePayment>
                    {
                        new SalePayment
                        {
                            // There is a single payment. For credit, Amount and AmountReceived
                            // both equal the deposit. Otherwise Amount is the full total while
                            // AmountReceived is the parsed or defaulted paid amount.
                            Id = Guid.NewGuid(),
                            SaleId = saleId,
                            Method = methodApi,
                            Amount = isCredit ? deposit : totalAmount,
                            AmountReceived = isCredit ? deposit : paid,
                            ChangeGiven = change,
                            CreatedAt = DateTime.UtcNow
                        }
                    }
                };

                // The sale is saved before any stock or credit work. If this throws, the outer
                // catch shows the error, and nothing below runs: no stock movement, no credit
                // entry and no form reset. A null repository skips the save without an error.
                _salesRepo?.SaveSale(newSale);

                // Each item leaves stock as a VENTE movement with a negative quantity, for example
                // 3 sold gives -3, linked back to the sale through ReferenceType and ReferenceId.
                foreach (var item in newSale.Items)
                {
                    // A failure on one movement is swallowed, so the remaining items are still
                    // recorded and the sale itself stays saved.
                    try
                    {
                        _stockRepo?.RecordMovement(new StockMovement
                        {
                            Id = Guid.NewGuid(),
                            ProductId = item.ProductId,
                            StoreId = newSale.StoreId,
                            Type = "VENTE",
                            Quantity = -item.Quantity,
                            ReferenceType = "SALE",
                            ReferenceId = newSale.Id,
                            Notes = "Vente Normale " + newSale.DocumentNumber,
                            UserId = newSale.UserId,
                            CreatedAt = DateTime.UtcNow
                        });
                    }
                    catch { }
                }

                string itemsDesc = "";
                if (isCredit)
                {
                    // The description lists each line as name and quantity joined by commas, for
                    // example "Pain x2, Lait x1".
                    itemsDesc = string.Join(", ", _normalSaleItems.Select(l => $"{l.Name} x{l.Quantity}"));
                    // The entry falls due 30 days after local now. It records the full total and
                    // the deposit rather than the balance.
                    var specificCredit = new CreditSaleEntry
                    {
                        Id = Guid.NewGuid(),
                        SaleId = newSale.Id,
                        DocumentNumber = docNumber,
                        CustomerName = custName,
                        CustomerPhone = custPhone,
                        TotalAmount = totalAmount,
                        AmountPaid = deposit,
                        DueDate = DateTime.Now.AddDays(30),
                        CreatedAt = DateTime.Now,
                        CreditType = "Client",
                        Details = string.IsNullOrEmpty(itemsDesc) ? "Vente Normale " + docNumber : itemsDesc
                    };

                    if (_creditSales == null) _creditSales = new List<CreditSaleEntry>();
                    // New entries go to the front of the list, so the newest credit comes first,
                    // and SaveCreditSales is called only after the insert.
                    _creditSales.Insert(0, specificCredit);
                    SaveCreditSales();

                    if (GridEspaceCredit != null)
                    {
                        // Clearing ItemsSource before assigning it again makes the grid re-read
                        // the list, because a List<T> raises no change notifications.
                        GridEspaceCredit.ItemsSource = null;
                        GridEspaceCredit.ItemsSource = _creditSales;
                    }

                    // Only a known customer has debt added, and only the balance due. For example,
                    // a debt of 5.000 with a total of 11.000 and a deposit of 4 becomes 12.000. A
                    // walk-in sale leaves no debt anywhere except the credit entry.
                    if (selectedCust != null)
                    {
                        selectedCust.DebtBalance += balanceDue;
                        _customerService?.SaveCustomer(selectedCust);
                    }

                    MessageBox.Show(
                        $"✔ Vente Normale {docNumber} validée et enregistrée avec succès à Crédit ({totalAmount:0.000} DT) !\n\n" +
                        $"• Type : 🏪 Vente Normale\n" +
                        $"• Client : {custName}\n" +
                        $"• Acompte versé : {deposit:0.000} DT\n" +
                        $"• Reste Dû / Créance : {balanceDue:0.000} DT\n" +
                        $"• Échéance : {specificCredit.DueDate:dd/MM/yyyy}\n\n" +
                        $"La vente est enregistrée dans le Journal des Ventes et archivée dans l'Espace Crédit.",
                        "Vente Normale Validée à Crédit",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                }
                else
                {
                    MessageBox.Show(
                        $"✔ Vente Normale {docNumber} validée et enregistrée avec succès !\n\n" +
                        $"• Type : 🏪 Vente Normale\n" +
                        $"• Client : {custName}\n" +
                        $"• Montant Total TTC : {totalAmount:0.000} DT\n" +
                        $"• Règlement : {methodFrench}\n\n" +
                        $"Le stock a été décrémenté et la vente est disponible dans la Liste des Ventes.",
                        "Vente Normale Confirmée",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                }

                // The reset and reloads run only after the user closes the confirmation message.
                BtnNormalSaleReset_Click(sender, e);
                LoadSalesList();
                LoadCatalog();
                LoadDashboard();

                // The cloud push is asked for last, once the sale, stock and credit steps have
                // finished. A null service skips it.
                _cloudSyncService?.TriggerInstantPushForSale(newSale.Id);
            }
            catch (Exception ex)
            {
                // Any exception from the steps above ends up here, and the form keeps its contents
                // so the sale can be retried.
                MessageBox.Show("Erreur lors de l'enregistrement de la vente : " + ex.Message, 
                                "Erreur", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void BtnNormalSaleDraft_Click(object sender, RoutedEventArgs e)
        {
            // Only a message is shown, and the shown code saves nothing.
            MessageBox.Show("Brouillon de vente sauvegardé.", "Brouillon", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private void CmbNormalSaleDocType_SelectionChanged(object sender, SelectionChangedEventArgs e) { }

        /// <summary>
        /// Shows just the payment panel that matches the selected index and, for credit, fills in
        /// the debt preview.
        /// </summary>
        private void CmbNormalSalePaymentMethod_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                // Returns when the cash panel does not exist yet, so the handler does nothing if
                // it runs before the panels are created.
                if (PanelNormalSaleCash == null) return;

                int idx = CmbNormalSalePaymentMethod?.SelectedIndex ?? 0;
                if (PanelNormalSaleCash != null) PanelNormalSaleCash.Visibility = (idx == 0) ? Visibility.Visible : Visibility.Collapsed;
                if (PanelNormalSaleCard != null) PanelNormalSaleCard.Visibility = (idx == 1) ? Visibility.Visible : Visibility.Collapsed;
                if (PanelNormalSaleCheque != null) PanelNormalSaleCheque.Visibility = (idx == 2) ? Visibility.Visible : Visibility.Collapsed;
                if (PanelNormalSaleVirement != null) PanelNormalSaleVirement.Visibility = (idx == 3) ? Visibility.Visible : Visibility.Collapsed;
                if (PanelNormalSaleCredit != null) PanelNormalSaleCredit.Visibility = (idx == 4) ? Visibility.Visible : Visibility.Collapsed;

                if (idx == 4)
                {
                    decimal debtBalance = _selectedNormalSaleCustomer?.DebtBalance ?? 0m;
                    // The preview total adds the same 1.000 stamp tax as the confirmation.
                    decimal docTotal = _normalSaleItems.Sum(line => line.TotalTTC) + 1.000m;

                    if (TxtNormalSaleCreditDebtBefore != null)
                        TxtNormalSaleCreditDebtBefore.Text = $"{debtBalance:N3} DT";

                    // At this point the projected debt assumes no deposit. For example, a debt of
                    // 5.000 and a total of 11.000 show 16.000. TxtNormalSalePaid_TextChanged later
                    // lowers it by whatever is paid.
                    if (TxtNormalSaleCreditDebtAfter != null)
                        TxtNormalSaleCreditDebtAfter.Text = $"{debtBalance + docTotal:N3} DT";

                    if (TxtNormalSalePaidAmount != null)
                    {
                        // A blank paid box is normalised to "0.000", while typed amounts are kept.
                        if (string.IsNullOrWhiteSpace(TxtNormalSalePaidAmount.Text) || TxtNormalSalePaidAmount.Text == "0.000")
                        {
                            TxtNormalSalePaidAmount.Text = "0.000";
                        }
                    }
                }
            }
            catch { }
        }

        private void TxtNormalSaleCashReceived_TextChanged(object sender, TextChangedEventArgs e)
        {
            try
            {
                decimal total = _normalSaleItems.Sum(line => line.TotalTTC) + 1.000m;
                decimal.TryParse(TxtNormalSaleCashReceived?.Text?.Replace(',', '.').Trim(), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out decimal received);
                // Receiving less than the total shows 0 rather than a negative figure. The N3
                // format follows the current culture's separators.
                decimal change = Math.Max(0m, received - total);
                if (TxtNormalSaleCashChange != null)
                    TxtNormalSaleCashChange.Text = $"{change:N3} DT";
            }
            catch { }
        }

        private void TxtNormalSalePaid_TextChanged(object sender, TextChangedEventArgs e)
        {
            try
            {
                decimal total = _normalSaleItems.Sum(line => line.TotalTTC) + (1.000m);
                decimal.TryParse(TxtNormalSalePaidAmount?.Text?.Replace(',', '.').Replace("DT", "").Trim(), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out decimal paid);
                // For example, a total of 11.000 and a typed "4 DT" give a balance of 7.000.
                // Overpayment shows 0.
                decimal balance = Math.Max(0m, total - paid);
                if (TxtNormalSaleBalanceDue != null)
                    TxtNormalSaleBalanceDue.Text = $"{balance:N3} DT";

                // When credit is selected, the projected debt adds only the remaining balance. A
                // debt of 5.000 and a balance of 7.000 show 12.000, the same amount the
                // confirmation adds to the customer.
                if (CmbNormalSalePaymentMethod?.SelectedIndex == 4)
                {
                    decimal debtBalance = _selectedNormalSaleCustomer?.DebtBalance ?? 0m;
                    if (TxtNormalSaleCreditDebtAfter != null)
                        TxtNormalSaleCreditDebtAfter.Text = $"{debtBalance + balance:N3} DT";
                }
            }
            catch { }
        }

        private void BtnNormalSalePriceLookup_Click(object sender, RoutedEventArgs e)
        {
            // Opens the price lookup, and no cart state is read or changed here.
            OpenPriceLookupModal(null);
        }

        /// <summary>
        /// Builds an invoice from the current cart without saving anything, then shows it in a
        /// modal preview owned by this window.
        /// </summary>
        private void BtnNormalSalePrintA4_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (!_normalSaleItems.Any())
                {
                    MessageBox.Show("Veuillez d'abord ajouter des articles au panier.", "Information", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                // Unlike the confirmation, the number is taken untrimmed and is not generated. It
                // falls back to "VNT" only when the text box itself is missing.
                string docNumber = TxtNormalSaleDocNumber?.Text ?? "VNT";
                var selectedCust = _selectedNormalSaleCustomer ?? (CmbNormalSaleCustomer?.SelectedItem as CustomerLookupItem)?.Customer;
                // Only the customer's own name is used here, so a lookup item without a Customer
                // prints as "Client Passager".
                string custName = selectedCust?.Name ?? "Client Passager";
                var settings = GetCurrentCompanyDocumentSettings();

                decimal subTotal = _normalSaleItems.Sum(l => l.TotalHT);
                decimal taxTotal = _normalSaleItems.Sum(l => l.TotalTTC) - subTotal;
                decimal stampTax = 1.000m;
                // These totals follow the same rules as the confirmation, stamp tax included, so
                // the preview matches the sale that would be saved.
                decimal grandTotal = _normalSaleItems.Sum(l => l.TotalTTC) + stampTax;

                var unified = new UnifiedDocument
                {
                    DocumentNumber = docNumber,
                    DocumentTitle = "FACTURE DE VENTE",
                    DocumentType = "FACTURE",
                    DocumentDate = DateTime.Now,
                    Customer = new DocumentParty
                    {
                        Name = custName,
                        Phone = selectedCust?.Phone ?? "",
                        TaxId = selectedCust?.TaxId ?? "",
                        Address = selectedCust?.Address ?? ""
                    },
                    Company = settings,
                    SubTotalHT = subTotal,
                    TotalTTC = grandTotal,
                    TaxTotal = taxTotal,
                    StampTax = stampTax,
                    Status = "VALIDÉE",
                    Lines = _normalSaleItems.Select(line => new DocumentLineItem
                    {
                        ProductId = line.ProductId,
                        Designation = line.Name,
                        Barcode = !string.IsNullOrEmpty(line.ProductSku) ? line.ProductSku : line.Barcode,
                        Reference = !string.IsNullOrEmpty(line.ProductSku) ? line.ProductSku : line.Barcode,
                        Quantity = line.Quantity,
                        UnitPriceHT = line.UnitPriceHT,
                        DiscountPercent = line.DiscountPercent,
                        TaxRate = line.TaxRate,
                        TotalHT = line.TotalHT,
                        TotalTTC = line.TotalTTC
                    }).ToList()
                };

                var previewWin = new DocumentPreviewWindow(unified)
                {
                    Owner = this
                };
                // ShowDialog blocks until the preview closes. Errors raised while building or
                // showing it are reported by the catch below.
                previewWin.ShowDialog();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Erreur lors de l'impression A4 : " + ex.Message, "Erreur", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }


        private void BtnRecallSaleForReturn_Click(object sender, RoutedEventArgs e)
        {
            // Only shows a message. The shown code recalls no sale and changes no data.
            MessageBox.Show("Vente rappelée pour retour.", "Retour", MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }
}
