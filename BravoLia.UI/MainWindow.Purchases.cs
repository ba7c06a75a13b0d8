/*
 * Drives the purchase-entry form and the purchase lists. Picking a product pre-fills its stock,
 * unit cost and quantity, and adding it builds a line view model in _currentPurchaseLines.
 * RecalculatePurchaseTotals then redraws subtotal, tax, stamp duty, total and remaining debt from
 * that list. Saving reads the document type tag (FA, BC, BR or RF), maps the lines to that type's
 * model, hands it to _purchaseService and reloads the affected lists. The Load* methods fill each
 * list grid from the service, using the matching search box's trimmed text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using BravoLia.Persistence;
using BravoLia.Core.Models;
using BravoLia.Application;
using BravoLia.Hardware;
using BravoLia.Printing;
using BravoLia.Security;
using BravoLia.Backup;
using BravoLia.Sync;
using BravoLia.Licensing;
using Microsoft.Data.Sqlite;

namespace BravoLia.UI
{
    public partial class MainWindow : Window
    {
        #region Purchase & Supplier Management

        /// <summary>
        /// Fills the stock badge, suggested unit cost and default quantity when the product
        /// selection changes. The empty catch means any error while filling these fields is
        /// swallowed and the user sees no message.
        /// </summary>
        private void CmbPurchaseProduct_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                Product? selectedProduct = null;

                // The combo can hold either lookup wrappers or bare Product objects, so both
                // shapes are accepted. A wrapper with a null Product falls through to the second
                // test, which fails, so nothing is filled.
                if (CmbPurchaseProduct?.SelectedItem is ProductLookupItem selectedProdItem && selectedProdItem.Product != null)
                {
                    selectedProduct = selectedProdItem.Product;
                }
                else if (CmbPurchaseProduct?.SelectedItem is Product p)
                {
                    selectedProduct = p;
                }

                if (selectedProduct != null)
                {
                    if (TxtPurchaseProdStockBadge != null)
                    {
                        TxtPurchaseProdStockBadge.Text = selectedProduct.CurrentStock.ToString("0.##");
                    }

                    if (TxtPurchaseAddPriceHT != null)
                    {
                        // The suggested cost is the purchase price if one is set, else 70% of the
                        // selling price, else a flat 5.000. For example, PurchasePrice 0 and
                        // SellingPrice 10 give 7.000.
                        decimal costPrice = selectedProduct.PurchasePrice > 0
                            ? selectedProduct.PurchasePrice
                            : (selectedProduct.SellingPrice > 0
                                ? selectedProduct.SellingPrice * 0.7m
                                : 5.000m);

                        TxtPurchaseAddPriceHT.Text = FormatPriceClean(costPrice);
                    }

                    // Only an empty quantity box is set to 1, so a quantity the user already typed
                    // is kept when they switch products.
                    if (TxtPurchaseAddQty != null && string.IsNullOrWhiteSpace(TxtPurchaseAddQty.Text))
                    {
                        TxtPurchaseAddQty.Text = "1";
                    }
                }
            }
            catch
            {
            }
        }

        // --- 2. Purchase Quantity Stepper Buttons ---

        private void BtnPurchaseQtyMinus_Click(object sender, RoutedEventArgs e)
        {
            decimal currentQty = ParsePriceInput(TxtPurchaseAddQty?.Text);
            // The quantity is only lowered while above 1, so the stepper never takes it below 1.
            // At 1 or less, clicking does nothing.
            if (currentQty > 1)
            {
                TxtPurchaseAddQty!.Text = FormatPriceClean(currentQty - 1);
            }
        }

        /// <summary>
        /// Adds one to whatever ParsePriceInput reads from the quantity box and writes it back in
        /// the same clean price format.
        /// </summary>
        private void BtnPurchaseQtyPlus_Click(object sender, RoutedEventArgs e)
        {
            decimal currentQty = ParsePriceInput(TxtPurchaseAddQty?.Text);
            TxtPurchaseAddQty!.Text = FormatPriceClean(currentQty + 1);
        }

        /// <summary>
        /// Checks the selected product, quantity, unit cost and tax rate, then asks for
        /// confirmation if the cost would be at or above the selling price. It appends the line and
        /// refreshes the grid and totals. Any exception is shown to the user and no line is added
        /// past that point.
        /// </summary>
        private void BtnPurchaseAddLine_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Product? selectedProduct = null;

                // 1. Get the selected product
                if (CmbPurchaseProduct?.SelectedItem is ProductLookupItem pLookup && pLookup.Product != null)
                {
                    selectedProduct = pLookup.Product;
                }
                else if (CmbPurchaseProduct?.SelectedItem is Product p)
                {
                    selectedProduct = p;
                }

                // Stops with a warning when no product can be read from the combo, because every
                // later step needs the product.
                if (selectedProduct == null)
                {
                    MessageBox.Show("Veuillez sélectionner un article.", "Sélection Requise", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // 2. Get custom quantity and price
                decimal qty = ParsePriceInput(TxtPurchaseAddQty?.Text);
                // A zero, negative or unreadable quantity becomes 1, so each added line has at
                // least one unit.
                if (qty <= 0) qty = 1;

                decimal priceHT = ParsePriceInput(TxtPurchaseAddPriceHT?.Text);
                // A missing or non-positive cost falls back to the product's purchase price, or to
                // 5.000 if that is not positive either. Unlike the selection handler, this
                // fallback does not use 70% of the selling price.
                if (priceHT <= 0)
                {
                    priceHT = selectedProduct.PurchasePrice > 0 ? selectedProduct.PurchasePrice : 5.000m;
                }

                // 3. Get custom tax rate
                decimal taxRate = 19.0m;
                // The tax rate comes from the selected item's Tag. If no item is selected or the
                // Tag does not parse as a decimal, the 19% default is kept.
                if (CmbPurchaseAddTaxRate?.SelectedItem is ComboBoxItem taxItem)
                {
                    if (decimal.TryParse(taxItem.Tag?.ToString(), out decimal tr))
                    {
                        taxRate = tr;
                    }
                }

                // Selling price alert
                if (selectedProduct.SellingPrice > 0 && priceHT >= selectedProduct.SellingPrice)
                {
                    // Shown only when the product has a selling price above zero and the cost is
                    // at or above it. Any answer but Yes stops before the line is built.
                    var result = MessageBox.Show(
                        $"ATTENTION : ALERTE VENTE A PERTE !\n\n" +
                        $"Article : {selectedProduct.Name}\n" +
                        $"• Prix d'Achat Unitaire saisi : {FormatPriceCleanWithCurrency(priceHT)}\n" +
                        $"• Prix de Vente Actuel : {FormatPriceCleanWithCurrency(selectedProduct.SellingPrice)}\n\n" +
                        $"Le prix d'achat est supérieur ou égal au prix de vente (marge négative de {FormatPriceCleanWithCurrency(selectedProduct.SellingPrice - priceHT)}).\n\n" +
                        $"Souhaitez-vous quand même enregistrer cet achat avec ce prix ?",
                        "Avertissement Sécurité Prix",
                        MessageBoxButton.YesNo,
                        MessageBoxImage.Warning);

                    if (result != MessageBoxResult.Yes)
                    {
                        return;
                    }
                }

                // Both values are rounded to three decimals. For example, 3 units at 2.5 give
                // 7.500, and 19% tax on that gives 1.425.
                decimal totalLineHT = Math.Round(qty * priceHT, 3);
                decimal taxValue = Math.Round(totalLineHT * (taxRate / 100m), 3);

                // UnitCost and UnitPrice both get the entered cost. The SKU falls back to the
                // barcode, then to an empty string.
                var lineVM = new PurchaseInvoiceItemViewModel
                {
                    Id = Guid.NewGuid(),
                    ProductId = selectedProduct.Id,
                    ProductName = selectedProduct.Name,
                    ProductSku = selectedProduct.Sku ?? selectedProduct.Barcode ?? "",
                    Name = selectedProduct.Name,
                    Quantity = qty,
                    UnitCost = priceHT,
                    UnitPrice = priceHT,
                    TaxRate = taxRate,
                    TaxAmount = taxValue
                };

                // The shared line list is the single source for the totals and for the save
                // handler.
                _currentPurchaseLines.Add(lineVM);
                
                // Force DataGrid synchronization
                if (GridPurchaseLines != null)
                {
                    // Clearing ItemsSource and setting it back makes the grid rebuild its rows
                    // from the list. This way the new line shows even if the list raises no change
                    // notice.
                    GridPurchaseLines.ItemsSource = null;
                    GridPurchaseLines.ItemsSource = _currentPurchaseLines;
                }

                // Recalculate totals (including Timbre Fiscal of 1.000 DT for invoices)
                RecalculatePurchaseTotals();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Erreur lors de l'ajout de la ligne : " + ex.Message, "Erreur", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// The Remove button sits inside a grid row, so the row's line is taken from the button's
        /// DataContext. Clicks from anything else are ignored.
        /// </summary>
        private void BtnPurchaseRemoveLine_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.DataContext is PurchaseInvoiceItemViewModel lineVM)
            {
                _currentPurchaseLines.Remove(lineVM);
                RecalculatePurchaseTotals();
            }
        }

        /// <summary>
        /// Recomputes every displayed total from _currentPurchaseLines and the paid-amount box. It
        /// is called after lines change and on each keystroke in the paid box, and each text block
        /// is updated only if it exists.
        /// </summary>
        private void RecalculatePurchaseTotals()
        {
            decimal subTotalHT = _currentPurchaseLines.Sum(l => l.TotalHT);
            decimal taxTotal = _currentPurchaseLines.Sum(l => l.TaxAmount);

            // A missing selection or Tag counts as an invoice (FA).
            string docType = (CmbPurchaseDocType?.SelectedItem as ComboBoxItem)?.Tag as string ?? "FA";
            // The 1.000 stamp duty applies only to invoices that have at least one line, so an
            // empty form shows a zero total.
            decimal stampTax = (_currentPurchaseLines.Count > 0 && docType == "FA") ? 1.000m : 0.000m;

            decimal totalTTC = subTotalHT + taxTotal + stampTax;

            // Parse dynamic paid amount from dynamic TextBox
            decimal paidAmount = ParsePriceInput(TxtPurchasePaidAmount?.Text);
            if (paidAmount < 0) paidAmount = 0;
            // Negative paid amounts count as zero, and the debt is floored at zero. For example,
            // 7.500 + 1.425 + 1.000 = 9.925 total, and paying 5 leaves 4.925 owed. Paying 12 shows
            // a debt of 0.
            decimal remainingDebt = Math.Max(0, totalTTC - paidAmount);

            // Update UI Controls
            if (TxtPurchaseSubTotalHT != null)
                TxtPurchaseSubTotalHT.Text = FormatPriceCleanWithCurrency(subTotalHT);

            if (TxtPurchaseTaxTotal != null)
                TxtPurchaseTaxTotal.Text = FormatPriceCleanWithCurrency(taxTotal);

            if (TxtPurchaseStampTax != null)
                TxtPurchaseStampTax.Text = FormatPriceCleanWithCurrency(stampTax);

            if (TxtPurchaseTotalTTC != null)
                TxtPurchaseTotalTTC.Text = FormatPriceCleanWithCurrency(totalTTC);

            if (TxtPurchaseRemainingDebt != null)
                TxtPurchaseRemainingDebt.Text = FormatPriceCleanWithCurrency(remainingDebt);
        }

        /// <summary>
        /// Recomputes the totals on every change to the paid amount, so the remaining debt follows
        /// the user's typing.
        /// </summary>
        private void TxtPurchasePaidAmount_TextChanged(object sender, TextChangedEventArgs e)
        {
            RecalculatePurchaseTotals();
        }

        /// <summary>
        /// Starts a fresh document of the currently selected type, so a reset keeps the chosen
        /// type.
        /// </summary>
        private void BtnResetPurchaseForm_Click(object sender, RoutedEventArgs e)
        {
            string docType = (CmbPurchaseDocType?.SelectedItem as ComboBoxItem)?.Tag as string ?? "FA";
            InitNewPurchaseDocument(docType);
        }

        /// <summary>
        /// Checks that a supplier and at least one line are present, then builds and saves the
        /// document for the selected type. Each branch reloads the lists its save affects and
        /// switches to that tab. A failing save shows the error, and the form is left as it was.
        /// </summary>
        private void BtnSavePurchaseInvoice_Click(object sender, RoutedEventArgs e)
        {
            // The supplier combo must hold a Supplier object. Anything else, or no selection,
            // stops the save.
            if (!(CmbPurchaseSupplier?.SelectedItem is Supplier selSupp))
            {
                MessageBox.Show("Veuillez sélectionner un fournisseur.", "Fournisseur Requis", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (_currentPurchaseLines.Count == 0)
            {
                MessageBox.Show("Veuillez ajouter au moins un article au document.", "Document Vide", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            string docType = (CmbPurchaseDocType?.SelectedItem as ComboBoxItem)?.Tag as string ?? "FA";
            string docNumber = TxtPurchaseDocNumber?.Text?.Trim();
            // An empty document number is replaced by a generated one.
            if (string.IsNullOrWhiteSpace(docNumber))
            {
                // The number is built from the type, today's date as yyyyMMdd and a random number
                // from 1000 to 9998.
                docNumber = $"{docType}-{DateTime.Now:yyyyMMdd}-{new Random().Next(1000, 9999)}";
            }

            decimal subTotalHT = _currentPurchaseLines.Sum(l => l.TotalHT);
            decimal taxTotal = _currentPurchaseLines.Sum(l => l.TaxAmount);
            // Unlike the on-screen total, stamp duty here does not check the line count. This
            // makes no difference here, because an empty document was already rejected.
            decimal stampTax = docType == "FA" ? 1.000m : 0.000m;
            decimal totalAmount = subTotalHT + taxTotal + stampTax;

            // Parse due date from dynamic TextBox
            DateTime.TryParse(TxtPurchaseDueDate?.Text, out DateTime parsedDueDate);
            // A failed parse leaves DateTime.MinValue, which is before today. So an unreadable or
            // past date becomes 30 days from today.
            if (parsedDueDate < DateTime.Today) parsedDueDate = DateTime.Today.AddDays(30);

            try
            {
                // Each branch maps the same lines to its own item type. Unknown tags fall through
                // to the invoice branch.
                switch (docType)
                {
                    case "BC":
                        // Save Purchase Order
                        var bc = new PurchaseOrder
                        {
                            Id = Guid.NewGuid(),
                            TenantId = _tenantId,
                            StoreId = _storeId,
                            DocumentNumber = docNumber,
                            SupplierId = selSupp.Id,
                            SupplierName = selSupp.Name,
                            UserId = _currentUser?.Id ?? _cashierId,
                            SubTotal = subTotalHT,
                            TaxTotal = taxTotal,
                            TotalAmount = totalAmount,
                            Status = "CONFIRMéE",
                            ExpectedDelivery = parsedDueDate,
                            CreatedAt = DateTime.UtcNow,
                            Items = _currentPurchaseLines.Select(l => new PurchaseOrderItem
                            {
                                Id = Guid.NewGuid(),
                                ProductId = l.ProductId,
                                ProductName = l.ProductName,
                                Quantity = l.Quantity,
                                UnitPrice = l.UnitPrice,
                                TaxRate = l.TaxRate,
                                TotalLine = l.TotalLine
                            }).ToList()
                        };

                        // A purchase order refreshes only the order list, with no stock or
                        // supplier reload.
                        _purchaseService.SavePurchaseOrder(bc);
                        MessageBox.Show($"Bon de commande '{bc.DocumentNumber}' enregistré avec succès !", "Commande Enregistrée", MessageBoxButton.OK, MessageBoxImage.Information);
                        LoadPurchaseOrders();
                        ShowAchatsTab("ORDERS");
                        break;

                    case "BR":
                        // Save Purchase Receipt (Reception)
                        var br = new PurchaseReceipt
                        {
                            Id = Guid.NewGuid(),
                            TenantId = _tenantId,
                            StoreId = _storeId,
                            DocumentNumber = docNumber,
                            SupplierId = selSupp.Id,
                            SupplierName = selSupp.Name,
                            UserId = _currentUser?.Id ?? _cashierId,
                            SubTotal = subTotalHT,
                            TaxTotal = taxTotal,
                            TotalAmount = totalAmount,
                            Status = "REÇU",
                            CreatedAt = DateTime.UtcNow,
                            Items = _currentPurchaseLines.Select(l => new PurchaseReceiptItem
                            {
                                Id = Guid.NewGuid(),
                                ProductId = l.ProductId,
                                ProductName = l.ProductName,
                                Quantity = l.Quantity,
                                UnitPrice = l.UnitPrice,
                                TaxRate = l.TaxRate,
                                TotalLine = l.TotalLine
                            }).ToList()
                        };

                        // After a receipt, the receipts, stock, catalog and stock KPIs are
                        // reloaded so the screens show current quantities.
                        _purchaseService.SavePurchaseReceipt(br);
                        MessageBox.Show($"Bon de Réception '{br.DocumentNumber}' enregistré avec succès !\nLes stocks physiques ont été mis à jour.", "Réception validée", MessageBoxButton.OK, MessageBoxImage.Information);
                        LoadPurchaseReceipts();
                        LoadStockProducts();
                        LoadCatalog();
                        RefreshStockKpis();
                        ShowAchatsTab("RECEIPTS");
                        break;

                    case "RF":
                        // Save Supplier Return
                        var rf = new SupplierReturn
                        {
                            Id = Guid.NewGuid(),
                            TenantId = _tenantId,
                            StoreId = _storeId,
                            DocumentNumber = docNumber,
                            SupplierId = selSupp.Id,
                            SupplierName = selSupp.Name,
                            UserId = _currentUser?.Id ?? _cashierId,
                            Reason = "Retour marchandise / dûfaut",
                            TotalRefunded = totalAmount,
                            ActionTaken = "AVOIR_FOURNISSEUR",
                            CreatedAt = DateTime.UtcNow,
                            Items = _currentPurchaseLines.Select(l => new SupplierReturnItem
                            {
                                Id = Guid.NewGuid(),
                                ProductId = l.ProductId,
                                ProductName = l.ProductName,
                                Quantity = l.Quantity,
                                UnitPrice = l.UnitPrice,
                                TotalLine = l.TotalLine
                            }).ToList()
                        };

                        // A return reloads the return list, stock, suppliers, catalog and KPIs.
                        // TotalRefunded takes the full document total, stamp duty included.
                        _purchaseService.SaveSupplierReturn(rf);
                        MessageBox.Show($"Retour fournisseur '{rf.DocumentNumber}' enregistré avec succès !\nLes stocks ont été dûcréermentés et l'avoir a été créerdité sur le compte fournisseur.", "Retour Enregistré", MessageBoxButton.OK, MessageBoxImage.Information);
                        LoadSupplierReturns();
                        LoadStockProducts();
                        LoadSuppliersList();
                        LoadCatalog();
                        RefreshStockKpis();
                        ShowAchatsTab("RETURNS");
                        break;

                    case "FA":
                    // The invoice branch reads the paid amount with decimal.TryParse, not
                    // ParsePriceInput as RecalculatePurchaseTotals does. Text that does not parse
                    // here counts as zero.
                    default:
                        // Save Purchase Invoice with payment status
                        decimal.TryParse(TxtPurchasePaidAmount?.Text?.Trim(), out decimal paidAmount);
                        // Overpayment is capped at the total, so PaidAmount never exceeds
                        // TotalAmount.
                        if (paidAmount > totalAmount) paidAmount = totalAmount;

                        // For example, with a total of 9.925, paying 9.925 or more gives PAYÉE, 5
                        // gives PARTIELLE, and 0 gives NON_PAYÉE.
                        string status = paidAmount >= totalAmount ? "PAYÉE" : (paidAmount > 0 ? "PARTIELLE" : "NON_PAYÉE");

                        var fa = new PurchaseInvoice
                        {
                            Id = Guid.NewGuid(),
                            TenantId = _tenantId,
                            StoreId = _storeId,
                            DocumentNumber = docNumber,
                            SupplierId = selSupp.Id,
                            SupplierName = selSupp.Name,
                            SupplierTaxNumber = selSupp.TaxNumber,
                            SubTotal = subTotalHT,
                            DiscountTotal = 0.000m,
                            TaxTotal = taxTotal,
                            StampTax = stampTax,
                            TotalAmount = totalAmount,
                            PaidAmount = paidAmount,
                            Status = status,
                            DueDate = parsedDueDate,
                            UserId = _currentUser?.Id ?? _cashierId,
                            CreatedAt = DateTime.UtcNow,
                            Items = _currentPurchaseLines.Select(l => new PurchaseInvoiceItem
                            {
                                Id = Guid.NewGuid(),
                                ProductId = l.ProductId,
                                ProductName = l.ProductName,
                                Quantity = l.Quantity,
                                UnitPrice = l.UnitPrice,
                                TaxRate = l.TaxRate,
                                TaxAmount = l.TaxAmount,
                                TotalLine = l.TotalLine
                            }).ToList()
                        };

                        // After saving, the invoices, stock, suppliers, catalog and KPIs are
                        // reloaded, since an invoice affects all of them.
                        _purchaseService.SavePurchaseInvoice(fa);
                        MessageBox.Show($"Facture d'achat '{fa.DocumentNumber}' enregistrée avec succès !\nLes stocks physiques et le coût moyen pondéré (PMP) ont été mis à jour.", "Achat Validé", MessageBoxButton.OK, MessageBoxImage.Information);
                        LoadPurchaseInvoices();
                        LoadStockProducts();
                        LoadSuppliersList();
                        LoadCatalog();
                        RefreshStockKpis();
                        ShowAchatsTab("INVOICES");
                        break;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Erreur lors de l'enregistréement : {ex.Message}", "Erreur", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Opens the entry tab already set up for a purchase invoice.
        /// </summary>
        private void BtnNewPurchaseInvoiceTab_Click(object sender, RoutedEventArgs e)
        {
            ShowAchatsTab("NEW");
            InitNewPurchaseDocument("FA");
        }

        // --- Orders handlers ---
        private void LoadPurchaseOrders()
        {
            // Returns without doing anything if the service or grid is not available. The search
            // text is passed as typed, after trimming.
            if (_purchaseService == null || GridPurchaseOrders == null) return;
            string search = TxtSearchPurchaseOrders?.Text?.Trim();
            var list = _purchaseService.GetPurchaseOrders(_storeId, null, search).ToList();
            GridPurchaseOrders.ItemsSource = list;
        }

        private void TxtSearchPurchaseOrders_TextChanged(object sender, TextChangedEventArgs e) => LoadPurchaseOrders();
        private void BtnRefreshPurchaseOrders_Click(object sender, RoutedEventArgs e) => LoadPurchaseOrders();

        private void BtnNewPurchaseOrder_Click(object sender, RoutedEventArgs e)
        {
            ShowAchatsTab("NEW");
            InitNewPurchaseDocument("BC");
        }

        /// <summary>
        /// Turns a purchase order row into a new receipt (BR) form pre-filled with the order's
        /// supplier and lines.
        /// </summary>
        private void BtnReceivePurchaseOrder_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.DataContext is PurchaseOrder po)
            {
                // Fetches the order with its items, and uses the grid row itself if the lookup
                // returns null.
                var loadedPo = _purchaseService.GetPurchaseOrderDetail(po.Id) ?? po;
                ShowAchatsTab("NEW");
                // The form is set up as BR first, and the supplier, number and lines are written
                // after it.
                InitNewPurchaseDocument("BR");
                
                if (CmbPurchaseSupplier != null)
                {
                    // Selects the order's supplier by matching Id. If no combo item matches, the
                    // selection is left as it was.
                    for (int i = 0; i < CmbPurchaseSupplier.Items.Count; i++)
                    {
                        if (CmbPurchaseSupplier.Items[i] is Supplier s && s.Id == po.SupplierId)
                        {
                            CmbPurchaseSupplier.SelectedIndex = i;
                            break;
                        }
                    }
                }
                
                if (TxtPurchaseDocNumber != null)
                {
                    // The generated receipt number uses a random number from 100 to 998, a shorter
                    // range than the one used in the save handler.
                    TxtPurchaseDocNumber.Text = $"BR-{DateTime.Now:yyyyMMdd}-{new Random().Next(100, 999)}";
                }
                
                // Existing lines are cleared so the receipt holds only this order's items.
                _currentPurchaseLines.Clear();
                if (loadedPo.Items != null && loadedPo.Items.Count > 0)
                {
                    foreach (var poItem in loadedPo.Items)
                    {
                        // The copied lines carry quantity, unit price and tax rate. TaxAmount is
                        // not set here.
                        var vm = new PurchaseInvoiceItemViewModel
                        {
                            Id = Guid.NewGuid(),
                            ProductId = poItem.ProductId,
                            ProductName = poItem.ProductName,
                            Quantity = poItem.Quantity,
                            UnitPrice = poItem.UnitPrice,
                            TaxRate = poItem.TaxRate
                        };
                        _currentPurchaseLines.Add(vm);
                    }
                }
                // Totals are recomputed from the copied lines. Unlike the add handler, the grid's
                // ItemsSource is not reassigned here.
                RecalculatePurchaseTotals();
            }
        }

        // --- Receipts handlers ---
        private void LoadPurchaseReceipts()
        {
            // Fills the receipts grid from the service for the current store and the trimmed
            // search text. It returns early if either is not available.
            if (_purchaseService == null || GridPurchaseReceipts == null) return;
            string search = TxtSearchPurchaseReceipts?.Text?.Trim();
            var list = _purchaseService.GetPurchaseReceipts(_storeId, search).ToList();
            GridPurchaseReceipts.ItemsSource = list;
        }

        private void TxtSearchPurchaseReceipts_TextChanged(object sender, TextChangedEventArgs e) => LoadPurchaseReceipts();
        private void BtnRefreshPurchaseReceipts_Click(object sender, RoutedEventArgs e) => LoadPurchaseReceipts();

        // --- Invoices handlers ---
        private void LoadPurchaseInvoices()
        {
            // Fills the invoices grid the same way. The second argument passed is null.
            if (_purchaseService == null || GridPurchaseInvoices == null) return;
            string search = TxtSearchPurchaseInvoices?.Text?.Trim();
            var list = _purchaseService.GetPurchaseInvoices(_storeId, null, search).ToList();
            GridPurchaseInvoices.ItemsSource = list;
        }

        private void TxtSearchPurchaseInvoices_TextChanged(object sender, TextChangedEventArgs e) => LoadPurchaseInvoices();
        private void BtnRefreshPurchaseInvoices_Click(object sender, RoutedEventArgs e) => LoadPurchaseInvoices();

        /// <summary>
        /// Pays an invoice row's whole remaining balance in one cash payment.
        /// </summary>
        private void BtnPayPurchaseInvoice_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.DataContext is PurchaseInvoice inv)
            {
                // An invoice with nothing left to pay gets an information message and no payment
                // is recorded.
                decimal debt = inv.TotalAmount - inv.PaidAmount;
                if (debt <= 0)
                {
                    MessageBox.Show("Cette facture est déjà intégralement payée.", "Facture Payée", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                // The amount is the full debt, with the fixed method ESPÈCES and a reference that
                // includes the invoice number.
                var payment = new SupplierPayment
                {
                    Id = Guid.NewGuid(),
                    TenantId = _tenantId,
                    StoreId = _storeId,
                    SupplierId = inv.SupplierId,
                    PurchaseInvoiceId = inv.Id,
                    Method = "ESPÈCES",
                    Amount = debt,
                    Reference = "Règlement Facture " + inv.DocumentNumber,
                    PaymentDate = DateTime.UtcNow,
                    UserId = _currentUser?.Id ?? _cashierId,
                    CreatedAt = DateTime.UtcNow
                };

                // After saving, the invoices, suppliers and supplier-payment lists are reloaded so
                // balances and statuses show the new state.
                _purchaseService.SaveSupplierPayment(payment);
                MessageBox.Show($"Règlement de {debt:N3} DT effectué avec succès pour la facture '{inv.DocumentNumber}'.", "Paiement Enregistré", MessageBoxButton.OK, MessageBoxImage.Information);
                LoadPurchaseInvoices();
                LoadSuppliersList();
                LoadSupplierPayments();
            }
        }

        // --- Returns handlers ---
        private void LoadSupplierReturns()
        {
            // Fills the supplier-returns grid for the current store from the trimmed search text.
            // It returns early if the service or grid is not available.
            if (_purchaseService == null || GridSupplierReturns == null) return;
            string search = TxtSearchSupplierReturns?.Text?.Trim();
            var list = _purchaseService.GetSupplierReturns(_storeId, search).ToList();
            GridSupplierReturns.ItemsSource = list;
        }

        private void TxtSearchSupplierReturns_TextChanged(object sender, TextChangedEventArgs e) => LoadSupplierReturns();
        private void BtnRefreshSupplierReturns_Click(object sender, RoutedEventArgs e) => LoadSupplierReturns();

        private void BtnNewSupplierReturn_Click(object sender, RoutedEventArgs e)
        {
            ShowAchatsTab("NEW");
            InitNewPurchaseDocument("RF");
        }

        // --- Suppliers handlers ---
        private void LoadSuppliersList()
        {
            // Reads from _supplierService rather than _purchaseService, with the trimmed search
            // text and a false flag.
            if (_supplierService == null || GridSuppliers == null) return;
            string search = TxtSearchSuppliers?.Text?.Trim();
            var list = _supplierService.GetSuppliers(search, false).ToList();
            GridSuppliers.ItemsSource = list;
        }

        private void TxtSearchSuppliers_TextChanged(object sender, TextChangedEventArgs e) => LoadSuppliersList();
        private void BtnRefreshSuppliers_Click(object sender, RoutedEventArgs e) => LoadSuppliersList();
        #endregion
    }
}
