/*
 * Builds commercial documents in a modal form, one document type at a time (FACTURE, DEVIS,
 * BON_LIVRAISON, FACTURE_AVOIR, BON_SORTIE, RETOUR). OpenDocumentCreationModal resets the shared
 * state: the document type, the line collection bound to the grid, and the selected customer and
 * product. It then fills the pickers and applies the labels, number badge and panels for that
 * type. The selection handlers update the shared selections, the add and remove handlers edit the
 * line collection, and each edit ends in RecalculateDocFormTotals. The paid-amount handler and the
 * pay-in-full button recompute the same total on their own, and the three save buttons pass
 * different flags to SaveCreatedDocument.
 */
using BravoLia.Core.Models;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace BravoLia.UI
{
    public partial class MainWindow : Window
    {
        // =========================================================================
        // DYNAMIC DOCUMENT DESIGNER & MODAL
        // =========================================================================

        private void OpenDocumentCreationModal(string docType)
        {
            // Any exception during setup goes to the message box below, and the modal then stays
            // hidden because showing it is the last step.
            try
            {
                // The totals code reads this field to decide whether the stamp tax applies, so it
                // must be set before RecalculateDocFormTotals runs at the end.
                _currentCreatingDocType = docType;
                // The same line collection is reused every time the modal opens, so lines from the
                // previous document are dropped here. The add, remove and total methods all work
                // on this one collection.
                _currentDocFormLines.Clear();
                GridDocFormItems.ItemsSource = _currentDocFormLines;

                // Pre-fill default dates
                TxtDocFormDate.Text = DateTime.Now.ToString("dd/MM/yyyy");
                TxtDocNotes.Text = "";
                TxtDocAddQty.Text = "1";
                // The paid amount starts at zero, so the remaining amount equals the full total
                // until a payment is typed.
                TxtDocPaidAmount.Text = "0.000";

                // All Customers
                var docCustomersList = _customerService.GetCustomers(null, false).Select(c => new CustomerLookupItem
                {
                    Id = c.Id,
                    Customer = c,
                    DisplayName = $"{c.Name} ({c.Code}) - Tel: {c.Phone}"
                }).ToList();
                // The field is set directly as well as through SelectedIndex, so the
                // delivery-address default further down sees the first customer. With no customers
                // the field is null and that address falls back to the placeholder text.
                CmbDocFormCustomer.ItemsSource = docCustomersList;
                if (docCustomersList.Any()) { CmbDocFormCustomer.SelectedIndex = 0; _selectedDocFormCustomer = docCustomersList[0].Customer; }
                else { _selectedDocFormCustomer = null; }

                // All Products with stock
                var docProductsList = _productRepo.GetProductsWithStock(_storeId, null, null, false).Select(p => new ProductLookupItem
                {
                    Id = p.Id,
                    Product = p,
                    DisplayName = $"{p.Name} [Réf: {p.Sku}] - {p.SellingPrice:0.000} DT (Stock: {p.CurrentStock:0.##})"
                }).ToList();
                // With no products the field stays null, and adding a line then only shows the
                // warning that an article is required.
                CmbDocFormProduct.ItemsSource = docProductsList;
                if (docProductsList.Any()) { CmbDocFormProduct.SelectedIndex = 0; _selectedDocFormProduct = docProductsList[0].Product; }
                else { _selectedDocFormProduct = null; }

                // Custom defaults based on Document Type
                PanelDocDeliverySpecifics.Visibility = Visibility.Collapsed;
                // The modal is reused between types, and the switch only turns on what its own
                // type needs. So every type-specific panel and label returns to its neutral state
                // first.
                PanelDocOriginalInvoiceSpecifics.Visibility = Visibility.Collapsed;
                RowDocStampTax.Visibility = Visibility.Collapsed;
                if (LblDocFormDate != null) LblDocFormDate.Text = "Date du Document *";
                if (LblDocFormDueDate != null) LblDocFormDueDate.Text = "Date d'échéance / Validité";

                // Each case builds its badge from a prefix, the current year and the count of
                // existing documents of that kind plus one, padded to six digits. For example, 41
                // existing invoices give FAC-, the year, then -000042. If counting throws, the
                // count stays 0 and the badge ends in 000001. An unrecognised type matches no case
                // and keeps the neutral labels.
                switch (docType)
                {
                    case "FACTURE":
                        TxtDocFormTitle.Text = "Créer une Nouvelle Facture de Vente";
                        int factCount = 0;
                        try { factCount = _commercialService.GetInvoices(_storeId, null, null).Count(); } catch { }
                        TxtDocFormNumberBadge.Text = $"FAC-{DateTime.Now.Year}-{(factCount + 1):D6}";
                        TxtDocFormDueDate.Text = DateTime.Now.AddDays(30).ToString("dd/MM/yyyy");
                        LblDocFormDueDate.Text = "Date d'échéance (30j)";
                        RowDocStampTax.Visibility = Visibility.Visible; // Show stamp tax for official Invoice
                        break;

                    case "DEVIS":
                        TxtDocFormTitle.Text = "Créer un Nouveau Devis Commercial";
                        int quoteCount = 0;
                        try { quoteCount = _commercialService.GetQuotes(_storeId, null, null).Count(); } catch { }
                        TxtDocFormNumberBadge.Text = $"DEV-{DateTime.Now.Year}-{(quoteCount + 1):D6}";
                        TxtDocFormDueDate.Text = DateTime.Now.AddDays(30).ToString("dd/MM/yyyy");
                        LblDocFormDueDate.Text = "Date de Validité (30j)";
                        break;

                    case "BON_LIVRAISON":
                        TxtDocFormTitle.Text = "Créer un Nouveau Bon de Livraison";
                        int bonCount = 0;
                        try { bonCount = _commercialService.GetDeliveryNotes(_storeId, null, null).Count(); } catch { }
                        TxtDocFormNumberBadge.Text = $"BL-{DateTime.Now.Year}-{(bonCount + 1):D6}";
                        TxtDocFormDueDate.Text = DateTime.Now.ToString("dd/MM/yyyy");
                        LblDocFormDueDate.Text = "Date Prévue Livraison";
                        PanelDocDeliverySpecifics.Visibility = Visibility.Visible;
                        // Delivery address starts from the first customer; the customer handler
                        // replaces it when another customer is chosen, unless it was retyped.
                        TxtDocFormDeliveryAddress.Text = _selectedDocFormCustomer?.Address ?? "Adresse de livraison";
                        // The driver field gets a fixed default text that the user can overwrite
                        // before saving.
                        TxtDocFormDriver.Text = "Chauffeur Nabil";
                        break;

                    case "FACTURE_AVOIR":
                        TxtDocFormTitle.Text = "Créer une Facture d'Avoir";
                        int avoirCount = 0;
                        try { avoirCount = _commercialService.GetCreditNotes(_storeId, null).Count(); } catch { }
                        TxtDocFormNumberBadge.Text = $"AV-{DateTime.Now.Year}-{(avoirCount + 1):D6}";
                        // Credit notes and returns show the original-invoice picker. Choosing an
                        // entry there goes through CmbDocFormOriginalInvoice_SelectionChanged,
                        // which copies that invoice's lines into the form.
                        PanelDocOriginalInvoiceSpecifics.Visibility = Visibility.Visible;
                        try
                        {
                            // If loading the invoices throws, ItemsSource is not reassigned and
                            // the picker keeps the items it had before.
                            var invs = _commercialService.GetInvoices(_storeId, null, null).Select(i => new InvoiceLookupItem
                            {
                                Id = i.Id,
                                Invoice = i,
                                DisplayInfo = $"Facture {i.DocumentNumber} - {i.CustomerName} ({i.TotalAmount:0.000} DT)"
                            }).ToList();
                            CmbDocFormOriginalInvoice.ItemsSource = invs;
                            if (invs.Any()) CmbDocFormOriginalInvoice.SelectedIndex = 0;
                        }
                        catch { }
                        break;

                    case "BON_SORTIE":
                        TxtDocFormTitle.Text = "Créer un Bon de Sortie de Stock (Période)";
                        int bsCount = 0;
                        try { bsCount = _commercialService.GetStockOutNotes(_storeId, null).Count(); } catch { }
                        TxtDocFormNumberBadge.Text = $"BS-{DateTime.Now.Year}-{(bsCount + 1):D6}";
                        // For this type the two date fields mark the start and end of a period,
                        // and the end defaults to seven days after today.
                        if (LblDocFormDate != null) LblDocFormDate.Text = "Date de Sortie (Du) *";
                        if (LblDocFormDueDate != null) LblDocFormDueDate.Text = "Date de Sortie (Jusqu'au) *";
                        TxtDocFormDueDate.Text = DateTime.Now.AddDays(7).ToString("dd/MM/yyyy");
                        break;

                    case "RETOUR":
                        TxtDocFormTitle.Text = "↩ Réceptionner un Retour Marchandise";
                        int retCount = 0;
                        try { retCount = _commercialService.GetCustomerReturns(_storeId, null).Count(); } catch { }
                        TxtDocFormNumberBadge.Text = $"RET-{DateTime.Now.Year}-{(retCount + 1):D6}";
                        // Returns reuse the same original-invoice picker as credit notes, filled
                        // the same way.
                        PanelDocOriginalInvoiceSpecifics.Visibility = Visibility.Visible;
                        try
                        {
                            var invs = _commercialService.GetInvoices(_storeId, null, null).Select(i => new InvoiceLookupItem
                            {
                                Id = i.Id,
                                Invoice = i,
                                DisplayInfo = $"Facture {i.DocumentNumber} - {i.CustomerName} ({i.TotalAmount:0.000} DT)"
                            }).ToList();
                            CmbDocFormOriginalInvoice.ItemsSource = invs;
                            if (invs.Any()) CmbDocFormOriginalInvoice.SelectedIndex = 0;
                        }
                        catch { }
                        break;
                }

                // Totals are computed only after all defaults are in place, so the summary
                // reflects the cleared or copied lines and this type's stamp tax before the modal
                // appears.
                RecalculateDocFormTotals();
                ModalDocumentForm.Visibility = Visibility.Visible;
            }
            catch (Exception ex)
            {
                MessageBox.Show("Erreur lors de l'ouverture du formulaire : " + ex.Message, "Erreur", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Accepts both wrapped lookup items and raw Customer objects, and both branches have the
        /// same effect. If the selection is neither, the previous customer and summary texts stay
        /// as they were.
        /// </summary>
        private void CmbDocFormCustomer_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The address prefilled from the previous customer follows the new one; a typed address is kept.
            string? previousAddress = _selectedDocFormCustomer?.Address ?? "Adresse de livraison";
            // previousAddress is read before _selectedDocFormCustomer is replaced, which is what
            // lets the comparison detect an untouched default. Example: the address was prefilled
            // as "Rue A" from the old customer, and the new customer has "Rue B", so the text
            // becomes "Rue B". If the user had typed "Dépôt 3", it stays "Dépôt 3".
            if (CmbDocFormCustomer.SelectedItem is CustomerLookupItem docSelectedCust)
            {
                _selectedDocFormCustomer = docSelectedCust.Customer;
                TxtDocCustName.Text = $"Client : {_selectedDocFormCustomer.Name} ({_selectedDocFormCustomer.Code})";
                TxtDocCustPhone.Text = $"Tél : {_selectedDocFormCustomer.Phone}";
                TxtDocCustTaxId.Text = $"MF : {_selectedDocFormCustomer.TaxId ?? "N/A"}";
                TxtDocCustBalance.Text = $"Dette : {_selectedDocFormCustomer.DebtBalance:0.000} DT";

                // A new customer with no address empties the box, and the next switch still treats
                // the empty box as untouched.
                if (string.IsNullOrEmpty(TxtDocFormDeliveryAddress.Text) || TxtDocFormDeliveryAddress.Text == previousAddress)
                    TxtDocFormDeliveryAddress.Text = _selectedDocFormCustomer.Address ?? "";
            }
            else if (CmbDocFormCustomer.SelectedItem is Customer rawC)
            {
                // Same steps as the branch above, for items that are plain Customer objects.
                _selectedDocFormCustomer = rawC;
                TxtDocCustName.Text = $"Client : {_selectedDocFormCustomer.Name} ({_selectedDocFormCustomer.Code})";
                TxtDocCustPhone.Text = $"Tél : {_selectedDocFormCustomer.Phone}";
                TxtDocCustTaxId.Text = $"MF : {_selectedDocFormCustomer.TaxId ?? "N/A"}";
                TxtDocCustBalance.Text = $"Dette : {_selectedDocFormCustomer.DebtBalance:0.000} DT";

                if (string.IsNullOrEmpty(TxtDocFormDeliveryAddress.Text) || TxtDocFormDeliveryAddress.Text == previousAddress)
                    TxtDocFormDeliveryAddress.Text = _selectedDocFormCustomer.Address ?? "";
            }
        }

        /// <summary>
        /// Accepts wrapped or raw products. The selling price goes into the editable unit-price
        /// box, which BtnDocAddLine_Click later reads back. A selection that is neither type leaves
        /// the previous product in the field.
        /// </summary>
        private void CmbDocFormProduct_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (CmbDocFormProduct.SelectedItem is ProductLookupItem docSelectedProd)
            {
                _selectedDocFormProduct = docSelectedProd.Product;
                TxtDocProdStockBadge.Text = _selectedDocFormProduct.CurrentStock.ToString("0.##");
                TxtDocAddUnitPrice.Text = _selectedDocFormProduct.SellingPrice.ToString("0.000");
            }
            else if (CmbDocFormProduct.SelectedItem is Product rawP)
            {
                _selectedDocFormProduct = rawP;
                TxtDocProdStockBadge.Text = _selectedDocFormProduct.CurrentStock.ToString("0.##");
                TxtDocAddUnitPrice.Text = _selectedDocFormProduct.SellingPrice.ToString("0.000");
            }
        }

        /// <summary>
        /// Replaces every current line with the lines of the chosen invoice. The picker entry only
        /// supplies the invoice Id, and the lines come from GetInvoiceDetail. A missing detail or
        /// an invoice with no items leaves the current lines untouched.
        /// </summary>
        private void CmbDocFormOriginalInvoice_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            Invoice docSelectedInv = null;
            if (CmbDocFormOriginalInvoice.SelectedItem is InvoiceLookupItem ili) 
                docSelectedInv = ili.Invoice;
            else if (CmbDocFormOriginalInvoice.SelectedItem is Invoice rawInv) 
                docSelectedInv = rawInv;

            if (docSelectedInv != null)
            {
                var fullInv = _commercialService.GetInvoiceDetail(docSelectedInv.Id);
                if (fullInv != null && fullInv.Items.Any())
                {
                    _currentDocFormLines.Clear();
                    int idx = 1;
                    foreach (var item in fullInv.Items)
                    {
                        // Copied lines keep the invoice's stored amounts instead of recomputing
                        // them. TotalHT is the stored line total, TotalTTC adds the stored tax,
                        // there is no discount, and numbering restarts at 1. The reference is
                        // "ART-" followed by the first six characters of the product id in upper
                        // case.
                        _currentDocFormLines.Add(new DocumentLineItem
                        {
                            LineIndex = idx++,
                            ProductId = item.ProductId,
                            Reference = "ART-" + item.ProductId.ToString().Substring(0, 6).ToUpper(),
                            Designation = item.ProductName,
                            Quantity = item.Quantity,
                            Unit = "Pièce",
                            UnitPriceHT = item.UnitPrice,
                            DiscountPercent = 0,
                            TaxRate = item.TaxRate,
                            TaxAmount = item.TaxAmount,
                            TotalHT = item.TotalLine,
                            TotalTTC = item.TotalLine + item.TaxAmount
                        });
                    }
                    // The copied lines change the sums, so the summary is rebuilt here rather than
                    // waiting for the next edit.
                    RecalculateDocFormTotals();
                }
            }
        }

        private void BtnDocQtyMinus_Click(object sender, RoutedEventArgs e)
        {
            // Only values above 1 are lowered: 3 becomes 2, while 1, anything smaller, or
            // unparsable text is left unchanged.
            if (decimal.TryParse(TxtDocAddQty.Text.Trim(), out decimal qty) && qty > 1)
                TxtDocAddQty.Text = (qty - 1).ToString("0.##");
        }

        private void BtnDocQtyPlus_Click(object sender, RoutedEventArgs e)
        {
            // Unparsable text resets the quantity to 1 instead of raising an error.
            if (decimal.TryParse(TxtDocAddQty.Text.Trim(), out decimal qty))
                TxtDocAddQty.Text = (qty + 1).ToString("0.##");
            else
                TxtDocAddQty.Text = "1";
        }

        private void BtnDocAddLine_Click(object sender, RoutedEventArgs e)
        {
            // Adding a line needs a selected product and a positive quantity. An unreadable or
            // negative price is not an error and falls back to the product's selling price.
            if (_selectedDocFormProduct == null)
            {
                MessageBox.Show("Veuillez sélectionner un article.", "Article Requis", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            if (!decimal.TryParse(TxtDocAddQty.Text.Trim(), out decimal qty) || qty <= 0)
            {
                MessageBox.Show("Veuillez saisir une quantité valide (>0).", "Quantité Invalide", MessageBoxButton.OK, MessageBoxImage.Warning);
                TxtDocAddQty.Focus();
                return;
            }
            // A "DT" suffix is stripped first, so "12.500 DT" parses the same as "12.500".
            if (!decimal.TryParse(TxtDocAddUnitPrice.Text.Replace("DT", "").Trim(), out decimal price) || price < 0)
            {
                price = _selectedDocFormProduct.SellingPrice;
            }

            // Lines are merged only for the same product at the same unit price; another price
            // gives its own line.
            var docExisting = _currentDocFormLines.FirstOrDefault(l => l.ProductId == _selectedDocFormProduct.Id && l.UnitPriceHT == price);
            if (docExisting != null)
            {
                // The merged line's totals are rebuilt from the new quantity with its stored tax
                // rate. Example: 2 at 5.000 with a 19% rate, plus 3 more, gives quantity 5, HT
                // 25.000, tax 4.750 and TTC 29.750. The grid refresh redraws the row so the new
                // figures show.
                docExisting.Quantity += qty;
                docExisting.TotalHT = Math.Round(docExisting.Quantity * docExisting.UnitPriceHT, 3);
                docExisting.TaxAmount = Math.Round(docExisting.TotalHT * (docExisting.TaxRate / 100), 3);
                docExisting.TotalTTC = docExisting.TotalHT + docExisting.TaxAmount;
                GridDocFormItems.Items.Refresh();
            }
            else
            {
                // New lines are numbered from the current count plus one. Each amount is rounded
                // to three decimals from qty × price directly. Example: 3 × 4.200 at 19% gives HT
                // 12.600, tax 2.394 and TTC 14.994.
                var lineNew = new DocumentLineItem
                {
                    ProductId = _selectedDocFormProduct.Id,
                    LineIndex = _currentDocFormLines.Count + 1,
                    Reference = _selectedDocFormProduct.Sku,
                    Barcode = _selectedDocFormProduct.Barcode,
                    Designation = _selectedDocFormProduct.Name,
                    Quantity = qty,
                    Unit = _selectedDocFormProduct.UnitCode ?? "Pièce",
                    UnitPriceHT = price,
                    DiscountPercent = 0,
                    DiscountAmount = 0,
                    TaxRate = _selectedDocFormProduct.TaxRate,
                    TaxAmount = Math.Round(qty * price * (_selectedDocFormProduct.TaxRate / 100), 3),
                    TotalHT = Math.Round(qty * price, 3),
                    TotalTTC = Math.Round(qty * price * (1 + (_selectedDocFormProduct.TaxRate / 100)), 3)
                };
                _currentDocFormLines.Add(lineNew);
            }
            RecalculateDocFormTotals();
        }

        private void BtnDocRemoveLine_Click(object sender, RoutedEventArgs e)
        {
            // The remove button sits inside a grid row, so its DataContext is that row's line. Any
            // other sender or context does nothing.
            if (sender is Button b && b.DataContext is DocumentLineItem l)
            {
                _currentDocFormLines.Remove(l);
                RecalculateDocFormTotals();
            }
        }

        /// <summary>
        /// Sums the line amounts into the summary boxes. The taxable base is the HT total
        /// unchanged, and only FACTURE adds a fixed stamp tax of 1.000. Example: 12.600 HT and
        /// 2.394 tax on a FACTURE give 12.600 + 2.394 + 1.000 = 15.994 TTC. With 5.000 paid, the
        /// remaining amount is 10.994.
        /// </summary>
        private void RecalculateDocFormTotals()
        {
            decimal rawTotalHT = _currentDocFormLines.Sum(l => l.TotalHT);
            decimal rawDiscountTotal = _currentDocFormLines.Sum(l => l.DiscountAmount);
            decimal rawTaxableBase = rawTotalHT;
            decimal rawTaxTotal = _currentDocFormLines.Sum(l => l.TaxAmount);
            decimal rawStampTax = _currentCreatingDocType == "FACTURE" ? 1.000m : 0.000m;
            decimal rawTotalTTC = Math.Round(rawTaxableBase + rawTaxTotal + rawStampTax, 3);

            TxtDocSubTotal.Text = $"{rawTotalHT:0.000} DT";
            TxtDocDiscountTotal.Text = $"{rawDiscountTotal:0.000} DT";
            TxtDocTaxableBase.Text = $"{rawTaxableBase:0.000} DT";
            TxtDocTaxTotal.Text = $"{rawTaxTotal:0.000} DT";
            TxtDocStampTax.Text = $"{rawStampTax:0.000} DT";
            TxtDocTotalTTC.Text = $"{rawTotalTTC:0.000} DT";

            decimal docPaid = 0;
            // Unparsable paid text leaves docPaid at 0, so the remaining amount equals the full
            // total. A payment above the total shows 0.000, never a negative amount.
            decimal.TryParse(TxtDocPaidAmount.Text.Replace("DT", "").Trim(), out docPaid);
            decimal rawRemaining = Math.Max(0, rawTotalTTC - docPaid);
            TxtDocRemainingAmount.Text = $"{rawRemaining:0.000} DT";
        }

        /// <summary>
        /// Runs on each change to the paid box and returns early while the remaining-amount box
        /// does not exist yet. It repeats the total formula of RecalculateDocFormTotals but updates
        /// only the remaining amount, so any change to that formula must also be made here and in
        /// BtnDocPayFull_Click.
        /// </summary>
        private void TxtDocPaidAmount_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (TxtDocRemainingAmount == null) return;
            decimal rawTotalHT = _currentDocFormLines.Sum(l => l.TotalHT);
            decimal rawTaxTotal = _currentDocFormLines.Sum(l => l.TaxAmount);
            decimal rawStampTax = _currentCreatingDocType == "FACTURE" ? 1.000m : 0.000m;
            decimal rawTotalTTC = Math.Round(rawTotalHT + rawTaxTotal + rawStampTax, 3);

            decimal docPaid = 0;
            decimal.TryParse(TxtDocPaidAmount.Text.Replace("DT", "").Trim(), out docPaid);
            decimal rawRemaining = Math.Max(0, rawTotalTTC - docPaid);
            TxtDocRemainingAmount.Text = $"{rawRemaining:0.000} DT";
        }

        /// <summary>
        /// Writes the full total, stamp tax included, into the paid box as plain text without "DT".
        /// The remaining amount is then updated by the paid box's text-change handler.
        /// </summary>
        private void BtnDocPayFull_Click(object sender, RoutedEventArgs e)
        {
            decimal rawTotalHT = _currentDocFormLines.Sum(l => l.TotalHT);
            decimal rawTaxTotal = _currentDocFormLines.Sum(l => l.TaxAmount);
            decimal rawStampTax = _currentCreatingDocType == "FACTURE" ? 1.000m : 0.000m;
            decimal rawTotalTTC = Math.Round(rawTotalHT + rawTaxTotal + rawStampTax, 3);

            TxtDocPaidAmount.Text = rawTotalTTC.ToString("0.000");
        }

        /// <summary>
        /// Opens the customer form in create mode with every field cleared, a default credit limit
        /// of 500.000 and RadioCustParticulier checked. The document modal stays open underneath
        /// it.
        /// </summary>
        private void BtnDocFormNewCustomer_Click(object sender, RoutedEventArgs e)
        {
            _editingCustomer = null;
            TxtCustName.Text = "";
            TxtCustTaxId.Text = "";
            TxtCustContact.Text = "";
            TxtCustPhone.Text = "";
            TxtCustEmail.Text = "";
            TxtCustAddress.Text = "";
            TxtCustCreditLimit.Text = "500.000";
            RadioCustParticulier.IsChecked = true;
            ModalCustomerForm.Visibility = Visibility.Visible;
        }

        private void BtnCloseDocModal_Click(object sender, RoutedEventArgs e)
        {
            // Closing only hides the modal. The lines, type and selections remain until the next
            // OpenDocumentCreationModal resets them.
            ModalDocumentForm.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// All three save buttons call SaveCreatedDocument and differ only in the isDraft and
        /// printAfter flags they pass.
        /// </summary>
        private void BtnDocSaveDraft_Click(object sender, RoutedEventArgs e)
        {
            SaveCreatedDocument(isDraft: true, printAfter: false);
        }

        private void BtnDocSaveFinal_Click(object sender, RoutedEventArgs e)
        {
            SaveCreatedDocument(isDraft: false, printAfter: false);
        }

        private void BtnDocSaveAndPrint_Click(object sender, RoutedEventArgs e)
        {
            SaveCreatedDocument(isDraft: false, printAfter: true);
        }
    }
}
