/*
 * Holds the part of the main window that saves the document being built in the document form and
 * runs the customer screens. SaveCreatedDocument reads the shared form state
 * (_currentDocFormLines, _selectedDocFormCustomer, _currentCreatingDocType) and several text
 * boxes. It builds one of six record types, hands it to _commercialService, refreshes the matching
 * lists and can open a print preview. The customer handlers switch between the directory, ledger
 * and dossier panels and fill the customer modal. _editingCustomer records which customer, if any,
 * the modal is editing.
 */
using System;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using BravoLia.Application;
using BravoLia.Core.Models;
using BravoLia.Persistence;
using BravoLia.Printing;
using BravoLia.Sync;
using BravoLia.Backup;
using BravoLia.Hardware;
using BravoLia.Licensing;
using BravoLia.Security;
using System.Text.Json;

namespace BravoLia.UI
{
    public partial class MainWindow : Window
    {

        /// <summary>
        /// isDraft selects draft statuses and is passed on to some save calls, and printAfter opens
        /// a preview of the saved document. If a save call throws, control leaves before the modal
        /// is hidden or any list is reloaded.
        /// </summary>
        private void SaveCreatedDocument(bool isDraft, bool printAfter)
        {
            // An empty line list stops here, before any total is computed or anything is saved.
            if (!_currentDocFormLines.Any())
            {
                MessageBox.Show("Veuillez ajouter au moins un article dans le document.", "Document Vide", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Resolve client (defaults to the first customer if none is selected)
            var cust = _selectedDocFormCustomer;
            if (cust == null)
            {
                // With no customer picked, the first customer the service returns is used, so the
                // document may carry a customer the user never chose. If that list is empty too,
                // cust stays null and each branch falls back to its own literal name.
                cust = _customerService.GetCustomers(null, false).FirstOrDefault();
            }

            decimal subTotal = _currentDocFormLines.Sum(x => x.TotalHT);
            decimal taxTotal = _currentDocFormLines.Sum(x => x.TaxAmount);
            // Only invoices get the fixed 1.000 stamp; every other type's total is lines plus tax.
            // Example: HT 100.000 and tax 19.000 give an invoice total of 120.000 and a quote
            // total of 119.000.
            decimal stampTax = _currentCreatingDocType == "FACTURE" ? 1.000m : 0.000m;
            // Rounds to three decimals, matching the three-decimal amounts used throughout the
            // form.
            decimal total = Math.Round(subTotal + taxTotal + stampTax, 3);

            decimal paidAmtInput = 0m;
            // The "DT" suffix is stripped before parsing with the current culture. Text that does
            // not parse leaves paidAmtInput at 0, so the document is saved as unpaid.
            decimal.TryParse(TxtDocPaidAmount.Text.Replace("DT", "").Trim(), out paidAmtInput);

            // The document number is taken as displayed in the form badge, not generated here.
            string docNum = TxtDocFormNumberBadge.Text.Trim();
            string notes = TxtDocNotes.Text.Trim();

            UnifiedDocument? unifiedDoc = null;

            // No default branch: an unrecognised type saves nothing, and unifiedDoc stays null, so
            // no preview opens even when printAfter is set.
            switch (_currentCreatingDocType)
            {
                case "FACTURE":
                    // Status is chosen in order: full payment, then any partial payment, then
                    // draft or unpaid. With total 120.000, paying 150.000 gives PAYÉE with
                    // PaidAmount capped at 120.000. Paying 50.000 gives PAYÉE_PARTIEL even for a
                    // draft. Paying 0 gives BROUILLON or NON_PAYÉE, and a zero total with nothing
                    // paid never counts as PAYÉE.
                    var inv = new Invoice
                    {
                        Id = Guid.NewGuid(),
                        TenantId = _tenantId,
                        StoreId = _storeId,
                        DocumentNumber = docNum,
                        CustomerId = cust?.Id,
                        CustomerName = cust?.Name ?? "Client Passager",
                        CustomerTaxNumber = cust?.TaxId,
                        SubTotal = subTotal,
                        DiscountTotal = 0m,
                        TaxTotal = taxTotal,
                        StampTax = stampTax,
                        TotalAmount = total,
                        PaidAmount = Math.Min(paidAmtInput, total),
                        Status = (paidAmtInput >= total && total > 0m) ? "PAYÉE" : (paidAmtInput > 0m ? "PAYÉE_PARTIEL" : (isDraft ? "BROUILLON" : "NON_PAYÉE")),
                        DueDate = DateTime.UtcNow.AddDays(30),
                        Notes = notes,
                        UserId = _cashierId,
                        Items = _currentDocFormLines.Select(x => x.ToInvoiceItem()).ToList()
                    };

                    // Add a payment entry if a paid amount was entered
                    if (paidAmtInput > 0m)
                    {
                        // The method is the first space-separated word of the selected item's
                        // text, upper-cased. "CASH" applies only when no ComboBoxItem or content
                        // is selected.
                        var payMethod = (CmbDocPaymentMethod.SelectedItem as ComboBoxItem)?.Content?.ToString()?.Split(' ')[0]?.ToUpper() ?? "CASH";
                        // The payment amount uses the same cap as PaidAmount, so the payment never
                        // exceeds the invoice total. The reference is built from the UTC date
                        // alone, so payments saved on the same day share it.
                        inv.Payments.Add(new InvoicePayment
                        {
                            Id = Guid.NewGuid(),
                            InvoiceId = inv.Id,
                            Method = payMethod,
                            Amount = Math.Min(paidAmtInput, total),
                            Reference = $"REG-{DateTime.UtcNow:yyyyMMdd}",
                            UserId = _cashierId
                        });
                    }

                    // The second argument is true for a validated invoice and false for a draft.
                    // The confirmation box is shown before the printable form is built.
                    _commercialService.SaveInvoice(inv, !isDraft);
                    MessageBox.Show($"Facture N° {inv.DocumentNumber} enregistrée avec succès !", "Facture validée", MessageBoxButton.OK, MessageBoxImage.Information);
                    unifiedDoc = BravoLia.Printing.DocumentConversionService.FromInvoice(inv, GetCurrentCompanyDocumentSettings());
                    // After invoices, delivery notes, credit notes, stock-out notes and returns
                    // the catalog is reloaded as well; quotes reload only their own list.
                    LoadInvoicesList();
                    LoadCatalog();
                    break;

                case "DEVIS":
                    // Quotes take BROUILLON or VALIDÉ from isDraft alone and ignore the
                    // paid-amount field.
                    var quote = new Quote
                    {
                        Id = Guid.NewGuid(),
                        TenantId = _tenantId,
                        StoreId = _storeId,
                        DocumentNumber = docNum,
                        CustomerId = cust?.Id,
                        CustomerName = cust?.Name ?? "Client Passager",
                        SubTotal = subTotal,
                        DiscountTotal = 0m,
                        TaxTotal = taxTotal,
                        TotalAmount = total,
                        Status = isDraft ? "BROUILLON" : "VALIDÉ",
                        ValidUntil = DateTime.UtcNow.AddDays(30),
                        Notes = notes,
                        UserId = _cashierId,
                        Items = _currentDocFormLines.Select(x => x.ToQuoteItem()).ToList()
                    };
                    _commercialService.SaveQuote(quote);
                    MessageBox.Show($"Devis N° {quote.DocumentNumber} enregistré avec succès !", "Devis Validé", MessageBoxButton.OK, MessageBoxImage.Information);
                    unifiedDoc = BravoLia.Printing.DocumentConversionService.FromQuote(quote, GetCurrentCompanyDocumentSettings());
                    LoadQuotesList();
                    break;

                case "BON_LIVRAISON":
                    // The delivery address and driver come straight from their text boxes,
                    // trimmed, and may be empty.
                    var bl = new DeliveryNote
                    {
                        Id = Guid.NewGuid(),
                        TenantId = _tenantId,
                        StoreId = _storeId,
                        DocumentNumber = docNum,
                        CustomerId = cust?.Id,
                        CustomerName = cust?.Name ?? "Client Destinataire",
                        DeliveryAddress = TxtDocFormDeliveryAddress.Text.Trim(),
                        DriverName = TxtDocFormDriver.Text.Trim(),
                        SubTotal = subTotal,
                        TaxTotal = taxTotal,
                        TotalAmount = total,
                        Status = isDraft ? "BROUILLON" : "EN_PRÉPARATION",
                        Notes = notes,
                        UserId = _cashierId,
                        Items = _currentDocFormLines.Select(x => x.ToDeliveryNoteItem()).ToList()
                    };
                    // As with invoices, the save receives true only when the note is not a draft.
                    _commercialService.SaveDeliveryNote(bl, !isDraft);
                    MessageBox.Show($"Bon de Livraison N° {bl.DocumentNumber} enregistré avec succès !", "BL Validé", MessageBoxButton.OK, MessageBoxImage.Information);
                    unifiedDoc = BravoLia.Printing.DocumentConversionService.FromDeliveryNote(bl, GetCurrentCompanyDocumentSettings());
                    LoadBLList();
                    LoadCatalog();
                    break;

                case "FACTURE_AVOIR":
                    // The credit note always restocks its articles and is always ACTIF, whatever
                    // isDraft is. Its reason comes from the same reason box used by returns.
                    var cn = new CreditNote
                    {
                        Id = Guid.NewGuid(),
                        TenantId = _tenantId,
                        StoreId = _storeId,
                        DocumentNumber = docNum,
                        CustomerId = cust?.Id,
                        CustomerName = cust?.Name ?? "Client Avoir",
                        SubTotal = subTotal,
                        TaxTotal = taxTotal,
                        TotalAmount = total,
                        RestockArticles = true,
                        Status = "ACTIF",
                        Reason = TxtDocFormReason.Text.Trim(),
                        UserId = _cashierId,
                        Items = _currentDocFormLines.Select(x => x.ToCreditNoteItem()).ToList()
                    };
                    _commercialService.SaveCreditNote(cn);
                    MessageBox.Show($"Facture d'Avoir N° {cn.DocumentNumber} enregistrée avec succès !", "Avoir Validé", MessageBoxButton.OK, MessageBoxImage.Information);
                    unifiedDoc = BravoLia.Printing.DocumentConversionService.FromCreditNote(cn, GetCurrentCompanyDocumentSettings());
                    LoadCreditNotesList();
                    LoadCatalog();
                    break;

                case "BON_SORTIE":
                    // The start date defaults to the current local time and is replaced only when
                    // the text matches one of the three exact formats.
                    DateTime sDate = DateTime.Now;
                    string sInput = TxtDocFormDate.Text.Trim();
                    if (DateTime.TryParseExact(sInput, new[] { "dd/MM/yyyy", "yyyy-MM-dd", "d/M/yyyy" }, CultureInfo.InvariantCulture, DateTimeStyles.None, out var sDateParsed))
                    {
                        sDate = sDateParsed;
                    }

                    // The end date defaults to start plus 7 days. A typed due date replaces it,
                    // and an end before the start is clamped to the start. Example: a due date
                    // typed 3 days before the start yields a zero-length period.
                    DateTime endDate = sDate.AddDays(7);
                    string eInput = TxtDocFormDueDate.Text.Trim();
                    if (DateTime.TryParseExact(eInput, new[] { "dd/MM/yyyy", "yyyy-MM-dd", "d/M/yyyy" }, CultureInfo.InvariantCulture, DateTimeStyles.None, out var eDateParsed))
                    {
                        endDate = eDateParsed;
                    }

                    if (endDate < sDate) endDate = sDate;

                    // The period is written into the notes ahead of any user notes, joined by " |
                    // ", so it also appears wherever only notes are shown.
                    string validityText = $"Période de sortie : Du {sDate:dd/MM/yyyy} jusqu'au {endDate:dd/MM/yyyy}";
                    string fullNotes = string.IsNullOrWhiteSpace(notes) ? validityText : validityText + " | " + notes;

                    // The cost total is the sum of line HT amounts, without tax. The beneficiary
                    // may be the fallback first customer when none was selected.
                    var bs = new StockOutNote
                    {
                        Id = Guid.NewGuid(),
                        TenantId = _tenantId,
                        StoreId = _storeId,
                        DocumentNumber = docNum,
                        Beneficiary = cust?.Name ?? "Usage Interne",
                        Reason = "USAGE_INTERNE",
                        Notes = fullNotes,
                        StartDate = sDate,
                        EndDate = endDate,
                        TotalCostPmp = subTotal,
                        UserId = _cashierId,
                        Items = _currentDocFormLines.Select(x => x.ToStockOutNoteItem()).ToList()
                    };
                    _commercialService.SaveStockOutNote(bs);
                    MessageBox.Show($"Bon de Sortie N° {bs.DocumentNumber} enregistré avec succès !\nPériode : Du {sDate:dd/MM/yyyy} jusqu'au {endDate:dd/MM/yyyy}", "Bon de Sortie Validé", MessageBoxButton.OK, MessageBoxImage.Information);
                    unifiedDoc = BravoLia.Printing.DocumentConversionService.FromStockOutNote(bs, GetCurrentCompanyDocumentSettings());
                    LoadStockOutList();
                    LoadCatalog();
                    break;

                case "RETOUR":
                    // Returns store only a customer name, not a CustomerId. The refunded amount is
                    // the tax-inclusive total, and the action is fixed to AVOIR.
                    var ret = new ReturnRecord
                    {
                        Id = Guid.NewGuid(),
                        TenantId = _tenantId,
                        StoreId = _storeId,
                        DocumentNumber = docNum,
                        CustomerName = cust?.Name ?? "Client Magasin",
                        Reason = TxtDocFormReason.Text.Trim(),
                        TotalRefunded = total,
                        ActionTaken = "AVOIR",
                        UserId = _cashierId,
                        Items = _currentDocFormLines.Select(x => x.ToReturnItem()).ToList()
                    };
                    _commercialService.SaveCustomerReturn(ret);
                    MessageBox.Show($"Retour Client N° {ret.DocumentNumber} enregistré avec succès !", "Retour Validé", MessageBoxButton.OK, MessageBoxImage.Information);
                    unifiedDoc = BravoLia.Printing.DocumentConversionService.FromCustomerReturn(ret, GetCurrentCompanyDocumentSettings());
                    LoadReturnsList();
                    LoadCatalog();
                    break;
            }

            // Close modal
            ModalDocumentForm.Visibility = Visibility.Hidden;

            // Print preview if requested
            if (printAfter && unifiedDoc != null)
            {
                // Owner keeps the preview above the main window. ShowDialog blocks until the user
                // closes the preview.
                var previewWin = new DocumentPreviewWindow(unifiedDoc);
                previewWin.Owner = this;
                previewWin.ShowDialog();
            }
        }

        private void NavClients_Click(object sender, RoutedEventArgs e)
        {
            // Other views are hidden first so that only the customer view remains visible.
            HideAllViews();
            ViewCustomers.Visibility = Visibility.Visible;
            LoadCustomersList();
        }

        private void LoadCustomersList()
        {
            // Returns quietly when the service or grid does not exist yet, since text and tab
            // events can fire before setup completes.
            if (_customerService == null || GridCustomers == null) return;
            var searchStr = TxtSearchCustomers?.Text?.Trim();
            // ToList materialises the query, so the grid binds to a fixed snapshot that the next
            // call replaces.
            GridCustomers.ItemsSource = _customerService.GetCustomers(searchStr, false).ToList();
        }

        /// <summary>
        /// Every keystroke re-queries the service with the trimmed search text.
        /// </summary>
        private void TxtSearchCustomers_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            LoadCustomersList();
        }

        private void BtnRefreshCustomers_Click(object sender, RoutedEventArgs e)
        {
            LoadCustomersList();
        }

        private void ClientSubTab_Changed(object sender, RoutedEventArgs e)
        {
            // The guard skips the handler when any panel is still null, as happens while the tab
            // buttons are first being checked.
            if (PanelCustomerList == null || PanelCustomerLedger == null || PanelCustomerDossier360 == null) return;

            // Exactly one panel is made visible, and only the selected tab's data is loaded, each
            // time the tab changes.
            if (TabClientRepertoire.IsChecked == true)
            {
                PanelCustomerList.Visibility = Visibility.Visible;
                PanelCustomerLedger.Visibility = Visibility.Collapsed;
                PanelCustomerDossier360.Visibility = Visibility.Collapsed;
                LoadCustomersList();
            }
            else if (TabClientGrandLivre.IsChecked == true)
            {
                PanelCustomerList.Visibility = Visibility.Collapsed;
                PanelCustomerLedger.Visibility = Visibility.Visible;
                PanelCustomerDossier360.Visibility = Visibility.Collapsed;
                LoadCustomerLedger();
            }
            else if (TabClientDossier.IsChecked == true)
            {
                PanelCustomerList.Visibility = Visibility.Collapsed;
                PanelCustomerLedger.Visibility = Visibility.Collapsed;
                PanelCustomerDossier360.Visibility = Visibility.Visible;
                LoadCustomerDossierView();
            }

            // Theme refresh of client view controls
            if (ViewCustomers != null)
            {
                // Theme is re-applied after switching so that newly visible or reloaded controls
                // match the current light or dark mode.
                ApplyThemeToLogicalTree(ViewCustomers, _isLightMode);
            }
        }

        private void RadioCustType_Checked(object sender, RoutedEventArgs e)
        {
            if (LblCustName == null || PanelCustContact == null || PanelCustTaxId == null) return;

            if (RadioCustParticulier.IsChecked == true)
            {
                LblCustName.Text = "Nom & Prénom du Client *";
                PanelCustContact.Visibility = Visibility.Collapsed;
                PanelCustTaxId.Visibility = Visibility.Collapsed;

                // Default credit limit (DT 200.000) for individual clients
                if (string.IsNullOrEmpty(TxtCustCreditLimit.Text) || TxtCustCreditLimit.Text == "2000.000")
                {
                    TxtCustCreditLimit.Text = "200.000";
                }
            }
            else if (RadioCustPro.IsChecked == true)
            {
                LblCustName.Text = "Raison Sociale / Nom de la Société *";
                PanelCustContact.Visibility = Visibility.Visible;
                PanelCustTaxId.Visibility = Visibility.Visible;

                // Switching to professional raises the limit only if it was empty or still the
                // individual default of 200.000.
                if (string.IsNullOrEmpty(TxtCustCreditLimit.Text) || TxtCustCreditLimit.Text == "200.000")
                {
                    TxtCustCreditLimit.Text = "2000.000";
                }
            }
        }

        private void BtnNewCustomer_Click(object sender, RoutedEventArgs e)
        {
            // Clearing the editing customer marks the modal as creating a new record.
            _editingCustomer = null;
            TxtCustomerModalTitle.Text = "Nouveau Client";
            // Checking the radio may run the type handler. The explicit limit below still resets
            // the value when the radio was already checked.
            RadioCustParticulier.IsChecked = true;
            TxtCustName.Clear();
            TxtCustContact.Clear();
            TxtCustTaxId.Clear();
            TxtCustPhone.Clear();
            TxtCustEmail.Clear();
            TxtCustAddress.Clear();
            TxtCustCreditLimit.Text = "200.000";
            CmbCustTier.SelectedIndex = 0;

            ModalCustomerForm.Visibility = Visibility.Visible;
        }

        private void BtnEditCustomer_Click(object sender, RoutedEventArgs e)
        {
            // The customer comes from the clicked button's DataContext, so a button outside a
            // customer row does nothing.
            if (sender is Button btn && btn.DataContext is Customer c)
            {
                _editingCustomer = c;
                TxtCustomerModalTitle.Text = $"✏️ Modifier la Fiche Client : {c.Name} ({c.Code})";

                // Any type other than "PROFESSIONNEL" is shown as an individual.
                if (c.CustomerType == "PROFESSIONNEL")
                    RadioCustPro.IsChecked = true;
                else
                    RadioCustParticulier.IsChecked = true;

                TxtCustName.Text = c.Name;
                TxtCustTaxId.Text = c.TaxId ?? "";
                // A customer stores no contact, so the field is cleared rather than left from an earlier form.
                TxtCustContact.Clear();
                TxtCustPhone.Text = c.Phone;
                TxtCustEmail.Text = c.Email ?? "";
                TxtCustAddress.Text = c.Address ?? "";
                // This is set after the radio so that the type handler's default-limit swap cannot
                // overwrite the stored limit. It is formatted with three decimals in the current
                // culture.
                TxtCustCreditLimit.Text = c.MaxCreditLimit.ToString("0.000");

                // Select tier
                for (int i = 0; i < CmbCustTier.Items.Count; i++)
                {
                    if (CmbCustTier.Items[i] is ComboBoxItem item && item.Content.ToString() == c.LoyaltyTierName)
                    {
                        CmbCustTier.SelectedIndex = i;
                        break;
                    }
                }

                ModalCustomerForm.Visibility = Visibility.Visible;
            }
        }

        private void BtnCloseCustomerModal_Click(object sender, RoutedEventArgs e)
        {
            // Hiding the modal clears neither its fields nor _editingCustomer; the next New or
            // Edit click resets them.
            ModalCustomerForm.Visibility = Visibility.Hidden;
        }
    }
}
