/*
 * Manages the stock screens of the main window: commercial packs, the movement journal, the
 * physical inventory sheet, low-stock alerts, suppliers, manual stock adjustments and the product
 * form with its live margin preview. Each handler reads the modal controls, writes through the
 * product repository, stock repository or stock service, then hides the modal and reloads the
 * grids and KPIs it affects. The window fields `_storeId`, `_tenantId` and `_cashierId` scope
 * every query and movement. `_inventorySheet` is a collection shared between the inventory grid
 * and the submit handler. `_editingPack`, `_editingProduct` and `_currentProductImagePath` carry
 * modal state between opening and saving a form.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using BravoLia.Application.Services;
using BravoLia.Core.Models;
using BravoLia.Persistence.Repositories;
using BravoLia.Security;
using BravoLia.Sync;

namespace BravoLia.UI
{
    public partial class MainWindow
    {
        /// <summary>
        /// Checks the inputs in order (name, at least one component, valid price) and stops at the
        /// first failure, so nothing is saved until all three pass.
        /// </summary>
        private void BtnSavePackModal_Click(object sender, RoutedEventArgs e)
        {
            var packName = TxtPackName.Text.Trim();
            if (string.IsNullOrWhiteSpace(packName))
            {
                MessageBox.Show("Veuillez saisir le nom du pack.", "Validation", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (!_currentPackItems.Any())
            {
                MessageBox.Show("Veuillez ajouter au moins un produit composant au pack.", "Validation", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // A comma is turned into a dot before parsing with the invariant culture, so "12,500"
            // and "12.500" both give 12.5.
            decimal price = 0;
            // A price that cannot be parsed is rejected before the pack is saved.
            if (!decimal.TryParse(TxtPackPrice.Text.Trim().Replace(',', '.'), System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out price))
            {
                MessageBox.Show("Veuillez saisir un prix de vente valide pour le pack.", "Validation", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // When a pack is being edited its existing Product is updated in place and keeps its
            // Id; otherwise a new Pack product is created with a fresh Id for the current tenant.
            var packProduct = _editingPack ?? new Product
            {
                Id = Guid.NewGuid(),
                TenantId = _tenantId,
                ProductType = "Pack"
            };

            // An empty SKU box gets a generated code from PCK-100 to PCK-998, because the upper
            // bound of Random.Next is exclusive.
            packProduct.Sku = string.IsNullOrWhiteSpace(TxtPackSku.Text) ? $"PCK-{new Random().Next(100, 999)}" : TxtPackSku.Text.Trim();
            packProduct.Name = packName;
            packProduct.SellingPrice = price;
            // Whatever was on an edited pack, it leaves this method with a 19% tax rate, active
            // and sellable in the POS, and with stock tracking off.
            packProduct.TaxRate = 19.0m;
            packProduct.IsActive = true;
            packProduct.AvailableForSale = true;
            packProduct.AvailableInPos = true;
            packProduct.TrackStock = false;

            // ToList hands the repository a new list holding the current component items, not the
            // window's own collection.
            _productRepo.SavePack(packProduct, _currentPackItems.ToList(), _storeId);

            MessageBox.Show($"Pack Commercial '{packProduct.Name}' enregistré avec succès !", "Pack Validé", MessageBoxButton.OK, MessageBoxImage.Information);
            ModalPackForm.Visibility = Visibility.Collapsed;
            LoadStockPacks();
            RefreshStockKpis();
        }
        private void LoadStockMovements()
        {
            // If the repository or the grid is still null, the method returns and leaves the grid
            // as it was.
            if (_stockRepo == null || GridStockAllMovements == null) return;

            // The filter's items carry the movement type in Tag; "Tous" (empty Tag) lists every type.
            string? typeFilter = (CmbFilterMovementType?.SelectedItem as ComboBoxItem)?.Tag as string;
            // An empty Tag becomes null so that no type filter is applied; 100 is passed as the
            // third argument.
            var movements = _stockRepo.GetMovements(_storeId, string.IsNullOrEmpty(typeFilter) ? null : typeFilter, 100).ToList();
            GridStockAllMovements.ItemsSource = movements;
        }

        private void BtnRefreshStockMovements_Click(object sender, RoutedEventArgs e)
        {
            LoadStockMovements();
        }

        private void CmbFilterMovementType_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            LoadStockMovements();
        }
        private void LoadStockInventory()
        {
            // The grid is bound to the shared collection itself, so later Clear and Add calls show
            // up without rebinding. The sheet is only built when it is empty, so counts typed
            // earlier survive when the tab is opened again.
            GridStockInventory.ItemsSource = _inventorySheet;
            if (!_inventorySheet.Any())
            {
                BtnLoadInventorySheet_Click(this, new RoutedEventArgs());
            }
        }

        private void BtnLoadInventorySheet_Click(object sender, RoutedEventArgs e)
        {
            // Only products with TrackStock set go on the sheet, so packs and services are left
            // out.
            var products = _productRepo.GetProductsWithStock(_storeId).Where(p => p.TrackStock).ToList();
            // The collection is cleared in place rather than replaced, which keeps it bound to the
            // grid.
            _inventorySheet.Clear();

            foreach (var p in products)
            {
                // Each row starts with the counted stock equal to the system stock, so its
                // variance is zero until the user edits it. The unit cost is the PMP cost when it
                // is positive, otherwise the purchase price (PmpCost 0 and PurchasePrice 2.5 give
                // 2.5).
                _inventorySheet.Add(new InventoryItemViewModel
                {
                    ProductId = p.Id,
                    Sku = p.Sku,
                    Name = p.Name,
                    CurrentStock = p.CurrentStock,
                    CountedStock = p.CurrentStock, // Default to system stock
                    UnitCost = p.PmpCost > 0 ? p.PmpCost : p.PurchasePrice
                });
            }

            RecalculateInventoryVariance();
        }

        private void RecalculateInventoryVariance()
        {
            // Adds up each row's VarianceValue and shows the total with three decimals and the DT
            // suffix.
            decimal totalVariance = _inventorySheet.Sum(i => i.VarianceValue);
            TxtInventoryTotalVariance.Text = $"{totalVariance:N3} DT";
        }

        private void BtnSubmitInventory_Click(object sender, RoutedEventArgs e)
        {
            // Only rows with a non-zero variance lead to a movement; if every row matches, nothing
            // is written.
            var adjustments = _inventorySheet.Where(i => i.Variance != 0).ToList();
            if (!adjustments.Any())
            {
                MessageBox.Show("Aucun écart détecté. Le stock théorique correspond exactement au stock réel.", "Inventaire Parfait", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var confirmResult = MessageBox.Show($"Confirmer l'ajustement de stock pour {adjustments.Count} article(s) présentant des écarts ?", "Validation Inventaire", MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (confirmResult == MessageBoxResult.Yes)
            {
                foreach (var item in adjustments)
                {
                    // The sign of the variance picks the direction and its absolute value gives
                    // the quantity: a variance of -2 becomes a SORTIE of 2. Each row gets its own
                    // new Guid as the movement reference.
                    string moveType = item.Variance > 0 ? "ENTREE" : "SORTIE";
                    _stockService.RecordMovement(
                        _storeId,
                        item.ProductId,
                        moveType,
                        Math.Abs(item.Variance),
                        item.UnitCost,
                        "AJUSTEMENT_INVENTAIRE",
                        Guid.NewGuid(),
                        _cashierId,
                        $"Régularisation inventaire : écart de {item.Variance:N2}"
                    );
                }

                MessageBox.Show($"Inventaire validé ! {adjustments.Count} écritures d'ajustement de stock ont été enregistrées.", "Inventaire Clôturé", MessageBoxButton.OK, MessageBoxImage.Information);
                // Reloading the sheet after the movements are recorded rebuilds every row from the
                // updated stock, so the counts go back to the new system values.
                BtnLoadInventorySheet_Click(sender, e);
                RefreshStockKpis();
                LoadStockProducts();
            }
        }
        private void LoadStockAlerts()
        {
            // Returns without loading if the repository or the grid is not available yet.
            if (_stockRepo == null || GridStockAlerts == null) return;

            var alerts = _stockRepo.GetLowStockAlerts(_storeId).ToList();
            GridStockAlerts.ItemsSource = alerts;
        }

        private void BtnRefreshStockAlerts_Click(object sender, RoutedEventArgs e)
        {
            LoadStockAlerts();
        }

        private void BtnQuickReorderAlert_Click(object sender, RoutedEventArgs e)
        {
            // The alert rows are the repository's dynamic rows (ProductId, ProductName, CurrentStock…).
            var btn = sender as Button;
            // The row's ProductId value is parsed as a Guid and the product is looked up for the
            // current store. The adjustment modal opens only when a Product comes back.
            if (btn?.DataContext is IDictionary<string, object> row && _productRepo.GetProductById(Guid.Parse(row["ProductId"].ToString()!), _storeId) is Product p)
            {
                OpenStockAdjustmentModal(p, "ENTREE");
            }
        }

        private void LoadStockSuppliers()
        {
            // Returns without loading if the supplier service or the grid is not available yet.
            if (_supplierService == null || GridStockSuppliers == null) return;
            var suppliers = _supplierService.GetSuppliers().ToList();
            GridStockSuppliers.ItemsSource = suppliers;
        }

        private void BtnStockMovement_Click(object sender, RoutedEventArgs e)
        {
            OpenStockAdjustmentModal(null);
        }

        /// <summary>
        /// Loads every product with stock into the product picker. It preselects the given product
        /// by its Id, or else the first product in the list. It then fills defaults: quantity 10,
        /// the product's PMP cost with three decimals (0.000 when there is no product), and a
        /// standard note.
        /// </summary>
        private void OpenStockAdjustmentModal(Product targetProduct, string defaultType = "ENTREE")
        {
            var products = _productRepo.GetProductsWithStock(_storeId).ToList();
            CmbStockAdjProduct.ItemsSource = products;

            if (targetProduct != null)
            {
                CmbStockAdjProduct.SelectedValue = targetProduct.Id;
            }
            else if (products.Any())
            {
                CmbStockAdjProduct.SelectedIndex = 0;
            }

            TxtStockAdjQty.Text = "10";
            TxtStockAdjCost.Text = (targetProduct?.PmpCost ?? 0m).ToString("0.000");
            TxtStockAdjNotes.Text = "Ajustement de stock manuel";

            ModalStockAdjustment.Visibility = Visibility.Visible;
        }

        private void BtnCloseStockAdjModal_Click(object sender, RoutedEventArgs e)
        {
            ModalStockAdjustment.Visibility = Visibility.Collapsed;
        }

        private void BtnSaveStockAdjModal_Click(object sender, RoutedEventArgs e)
        {
            // Save and Confirm share one handler, so both buttons run the same checks and record
            // the same movement.
            BtnConfirmStockAdjustment_Click(sender, e);
        }

        private void BtnConfirmStockAdjustment_Click(object sender, RoutedEventArgs e)
        {
            if (CmbStockAdjProduct.SelectedValue == null)
            {
                MessageBox.Show("Veuillez sélectionner un article.", "Validation", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            decimal qty = 0;
            // If the text does not parse, qty stays 0, and the positive-quantity check below
            // rejects it.
            decimal.TryParse(TxtStockAdjQty.Text.Trim(), out qty);
            if (qty <= 0)
            {
                MessageBox.Show("Veuillez saisir une quantité positive.", "Validation", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            decimal unitCost = 0;
            // A cost that does not parse is not rejected; it is recorded as 0.
            decimal.TryParse(TxtStockAdjCost.Text.Trim(), out unitCost);

            Guid productId = (Guid)CmbStockAdjProduct.SelectedValue;
            // The movement type comes from the visible label of the selected item. With no
            // selection it falls back to "ENTREE".
            string typeDisplay = (CmbStockAdjType.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "ENTREE";

            string moveType = "ENTREE";
            // The substring checks run in order, so a label containing "Sortie", "Perte" or
            // "Rebut" becomes SORTIE even if it also contains "Ajustement". Any label with none of
            // these words is ENTREE.
            if (typeDisplay.Contains("Sortie") || typeDisplay.Contains("Perte") || typeDisplay.Contains("Rebut")) moveType = "SORTIE";
            else if (typeDisplay.Contains("Ajustement")) moveType = "AJUSTEMENT";

            _stockService.RecordMovement(
                _storeId,
                productId,
                moveType,
                qty,
                unitCost,
                "AJUSTEMENT_DIRECT",
                Guid.NewGuid(),
                _cashierId,
                TxtStockAdjNotes.Text.Trim()
            );

            MessageBox.Show("Mouvement de stock enregistré avec succès !", "Stock Mis à Jour", MessageBoxButton.OK, MessageBoxImage.Information);
            ModalStockAdjustment.Visibility = Visibility.Collapsed;
            RefreshStockKpis();
            LoadStockProducts();
            LoadCatalog();
            // The instant sync is triggered only when a cloud sync service is set.
            _cloudSyncService?.TriggerInstantSync("StockAdjustment");
        }
        /// <summary>
        /// Fills the product form either with defaults for a new item of `defaultType` or with the
        /// values of `prod`. It records `prod` in `_editingProduct`, null for a new item, and
        /// refreshes the margin preview before showing the form.
        /// </summary>
        private void OpenProductModal(Product prod = null, string defaultType = "Simple")
        {
            _editingProduct = prod;
            var cats = _productRepo.GetCategories(false).ToList();
            // The main category combo lists only top-level categories; subcategories are put into
            // the second combo from the same list.
            var parentCats = cats.Where(c => c.ParentId == null).ToList();
            CmbProdCategory.ItemsSource = parentCats;

            var brands = _productRepo.GetBrands(false).ToList();
            CmbProdBrand.ItemsSource = brands;

            var units = _productRepo.GetUnits(false).ToList();
            CmbProdUnit.ItemsSource = units;

            // Suppliers are shown through an anonymous projection whose DisplayName reads "Name
            // (Code)".
            var suppliers = _supplierService.GetSuppliers().Select(s => new {
                s.Id,
                s.Name,
                DisplayName = s.Name + " (" + s.Code + ")"
            }).ToList();
            CmbProdSupplier.ItemsSource = suppliers;

            if (prod == null)
            {
                TxtProductModalTitle.Text = defaultType == "RawMaterial" ? "Nouvelle Matière Première / Ingrédient" : "Fiche Article : Nouveau Produit";
                // The automatic reference comes from the number of stocked products plus one. With
                // 41 products it is "MP-0042" for a raw material or "ART-00042" otherwise.
                var count = _productRepo.GetProductsWithStock(_storeId).ToList().Count;
                string autoRef = defaultType == "RawMaterial" ? $"MP-{(count + 1):D4}" : $"ART-{(count + 1):D5}";
                TxtProdSku.Text = autoRef;
                TxtProdBarcode.Text = GenerateTunisianEan13();
                TxtProdName.Clear();

                _currentProductImagePath = null;
                LoadProductImagePreview(null);

                // Picks the type item whose Tag equals `defaultType`. If none matches, the
                // selection is left unchanged.
                for (int i = 0; i < CmbProdType.Items.Count; i++)
                {
                    if (CmbProdType.Items[i] is ComboBoxItem item && item.Tag?.ToString() == defaultType)
                    {
                        CmbProdType.SelectedIndex = i;
                        break;
                    }
                }

                CmbProdCategory.SelectedItem = parentCats.FirstOrDefault();
                CmbProdBrand.SelectedItem = brands.FirstOrDefault();
                // Prefers the PCE or KG unit, and falls back to the first unit in the list.
                CmbProdUnit.SelectedItem = units.FirstOrDefault(u => u.Code == "PCE" || u.Code == "KG") ?? units.FirstOrDefault();

                TxtProdPurchasePrice.Text = "";
                TxtProdSellingPrice.Text = "";

                CmbProdTaxRate.SelectedIndex = 0; // Default 19%

                TxtProdInitialStock.Text = "0";
                TxtProdMinStock.Text = "5";
                TxtProdMaxStock.Text = "100";

                CmbProdSupplier.SelectedItem = suppliers.FirstOrDefault();

                ChkProdTrackStock.IsChecked = true;
                ChkProdAllowNegativeStock.IsChecked = false;
                ChkProdIsActive.IsChecked = true;
                ChkProdFeatured.IsChecked = false;
            }
            else
            {
                TxtProductModalTitle.Text = "✏️ Modifier Article : " + prod.Name;
                TxtProdSku.Text = prod.Sku;
                TxtProdBarcode.Text = prod.Barcode ?? "";
                TxtProdName.Text = prod.Name;

                // Selecting the type fires CmbProdType_SelectionChanged, which sets stock tracking
                // from the type. The product's own TrackStock is assigned later, so it overrides
                // that value.
                for (int i = 0; i < CmbProdType.Items.Count; i++)
                {
                    if (CmbProdType.Items[i] is ComboBoxItem item && item.Tag?.ToString() == prod.ProductType)
                    {
                        CmbProdType.SelectedIndex = i;
                        break;
                    }
                }

                // If the product's category has a parent, the parent goes in the main combo and
                // its sibling subcategories in the second combo, with the product's category
                // selected. Otherwise the category is treated as top-level and its children are
                // listed with none selected.
                var foundCat = cats.FirstOrDefault(c => c.Id == prod.CategoryId);
                if (foundCat != null && foundCat.ParentId != null)
                {
                    CmbProdCategory.SelectedValue = foundCat.ParentId.Value;
                    var subs = cats.Where(c => c.ParentId == foundCat.ParentId.Value).ToList();
                    CmbProdSubCategory.ItemsSource = subs;
                    CmbProdSubCategory.SelectedValue = prod.CategoryId;
                }
                else
                {
                    CmbProdCategory.SelectedValue = prod.CategoryId;
                    var subs = cats.Where(c => c.ParentId == prod.CategoryId).ToList();
                    CmbProdSubCategory.ItemsSource = subs;
                    CmbProdSubCategory.SelectedItem = null;
                }

                CmbProdBrand.SelectedValue = prod.BrandId;
                // Uses the product's unit code, then the first unit's code, then "PCE".
                CmbProdUnit.SelectedValue = prod.UnitCode ?? units.FirstOrDefault()?.Code ?? "PCE";

                // A price of zero shows as an empty box instead of 0.
                TxtProdPurchasePrice.Text = prod.PurchasePrice > 0 ? FormatPriceClean(prod.PurchasePrice) : "";
                TxtProdSellingPrice.Text = prod.SellingPrice > 0 ? FormatPriceClean(prod.SellingPrice) : "";

                
                // Rates 19, 13, 7 and 0 map to items 0 to 3; any other rate shows the first item.
                if (prod.TaxRate == 19m) CmbProdTaxRate.SelectedIndex = 0;
                else if (prod.TaxRate == 13m) CmbProdTaxRate.SelectedIndex = 1;
                else if (prod.TaxRate == 7m) CmbProdTaxRate.SelectedIndex = 2;
                else if (prod.TaxRate == 0m) CmbProdTaxRate.SelectedIndex = 3;
                else CmbProdTaxRate.SelectedIndex = 0;

                TxtProdInitialStock.Text = prod.CurrentStock.ToString("0.##");
                TxtProdMinStock.Text = prod.MinStock.ToString("0.##");
                // A MaxStock of zero or less is shown as 100.
                TxtProdMaxStock.Text = (prod.MaxStock > 0 ? prod.MaxStock : 100).ToString("0.##");
                if (prod.SupplierId.HasValue) CmbProdSupplier.SelectedValue = prod.SupplierId.Value;

                ChkProdTrackStock.IsChecked = prod.TrackStock;
                ChkProdAllowNegativeStock.IsChecked = prod.AllowNegativeStock;
                ChkProdIsActive.IsChecked = prod.IsActive;
                // The Featured checkbox is loaded from AvailableInPos.
                ChkProdFeatured.IsChecked = prod.AvailableInPos;

                _currentProductImagePath = prod.ImageUrl;
                LoadProductImagePreview(prod.ImageUrl);
            }

            RecalculateProductModalMargins();
            ModalProductForm.Visibility = Visibility.Visible;
        }

        private void BtnNewProduct_Click(object sender, RoutedEventArgs e)
        {
            OpenProductModal();
        }

        private void BtnEditProduct_Click(object sender, RoutedEventArgs e)
        {
            var btn = sender as Button;
            if (btn != null && btn.DataContext is Product p)
            {
                OpenProductModal(p);
            }
        }

        private void BtnDeleteProduct_Click(object sender, RoutedEventArgs e)
        {
            var btn = sender as Button;
            if (btn != null && btn.DataContext is Product p)
            {
                // The product is deactivated only after the user confirms; the product grid, the
                // catalog and the KPIs are then reloaded.
                if (MessageBox.Show("D" + "\u00FB" + $"sactiver l'article '{p.Name}' " + "?", "Confirmation", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                {
                    _productRepo.DeactivateProduct(p.Id);
                    LoadStockProducts();
                    LoadCatalog();
                    RefreshStockKpis();
                }
            }
        }

        private void CmbProdType_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The null check covers the case where this event fires before the checkbox exists.
            // Pack and Service types clear stock tracking, and every other type sets it.
            if (CmbProdType.SelectedItem is ComboBoxItem item && ChkProdTrackStock != null)
            {
                string tag = item.Tag?.ToString();
                if (tag == "Pack" || tag == "Service")
                {
                    ChkProdTrackStock.IsChecked = false;
                }
                else
                {
                    ChkProdTrackStock.IsChecked = true;
                }
            }
        }

        private void TxtProdPrices_TextChanged(object sender, TextChangedEventArgs e)
        {
            RecalculateProductModalMargins();
        }

        private void CmbProdTaxRate_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            RecalculateProductModalMargins();
        }

        /// <summary>
        /// Converts the tax-included selling price to its before-tax amount with the selected rate,
        /// then computes profit and margin against the purchase price. For example, a selling price
        /// of 11.900 at 19% gives 10.000 before tax; with a purchase price of 8 the profit is 2.000
        /// and the margin 25.0%.
        /// </summary>
        private void RecalculateProductModalMargins()
        {
            // Returns early if the margin text block does not exist yet.
            if (TxtProdCalculatedMargin == null) return;

            decimal purchase = ParsePriceInput(TxtProdPurchasePrice?.Text);
            decimal sell = ParsePriceInput(TxtProdSellingPrice?.Text);
            decimal taxRate = 19m;

            // The rate comes from the selected item's Tag. If the Tag does not parse, TryParse
            // leaves 0, and the before-tax price equals the selling price.
            if (CmbProdTaxRate?.SelectedItem is ComboBoxItem taxItem && taxItem.Tag is string tagStr)
            {
                decimal.TryParse(tagStr, out taxRate);
            }

            decimal baseSellHT = taxRate > 0 ? Math.Round(sell / (1m + (taxRate / 100m)), 3) : sell;
            decimal profitDt = Math.Round(baseSellHT - purchase, 3);
            // With no purchase price the margin shows 0% so that no division by zero happens.
            decimal marginPct = purchase > 0 ? Math.Round((profitDt / purchase) * 100m, 1) : 0m;

            // The loss warning compares the purchase price with the tax-included selling price,
            // and only when a selling price has been entered.
            if (purchase >= sell && sell > 0)
            {
                TxtProdCalculatedMargin.Text = $"⚠️ Vente à perte ! {FormatPriceCleanWithCurrency(profitDt)} ({marginPct:N1}%)";
                TxtProdCalculatedMargin.Foreground = Brushes.Red;
            }
            else
            {
                TxtProdCalculatedMargin.Text = $"{FormatPriceCleanWithCurrency(profitDt)} ({marginPct:N1}%)";
                TxtProdCalculatedMargin.Foreground = (SolidColorBrush)new BrushConverter().ConvertFromString("#10B981");
            }
        }

        private void BtnCloseProductModal_Click(object sender, RoutedEventArgs e)
        {
            ModalProductForm.Visibility = Visibility.Collapsed;
        }

        private void BtnPickProductImage_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new Microsoft.Win32.OpenFileDialog
            {
                Title = "Sélectionner une image produit",
                Filter = "Images (*.jpg;*.jpeg;*.png;*.webp)|*.jpg;*.jpeg;*.png;*.webp",
                Multiselect = false
            };

            // Returns if the dialog is cancelled, leaving the current image as it is.
            if (dialog.ShowDialog() != true)
                return;

            // SaveOptimizedProductImage returns null on failure. In that case the previous image
            // path and preview stay as they were.
            string? savedUrl = SaveOptimizedProductImage(dialog.FileName);
            if (savedUrl == null)
            {
                MessageBox.Show("Impossible d'importer l'image. Vérifiez que le fichier est valide.", "Erreur Image", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            _currentProductImagePath = savedUrl;
            LoadProductImagePreview(savedUrl);
        }

        private void BtnDeleteProductImage_Click(object sender, RoutedEventArgs e)
        {
            // Clears only the path held in the form and its preview; no file is touched here.
            _currentProductImagePath = null;
            LoadProductImagePreview(null);
        }
    }
}
