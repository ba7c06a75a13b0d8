/*
 * Code-behind for the product form and the promotions screen of the main window. Saving a product
 * checks that the barcode is not taken, reads the form fields and fills in defaults, then stores
 * the product through the repository. After that it reloads the stock and catalog views and the
 * product pickers of any open document, reception or recipe forms. Product images are shrunk into
 * JPEG copies and previewed from disk. The promotions part reloads the grid and KPI counters from
 * the promotion service on every filter change, and resets the promotion modal to defaults for a
 * new rule.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using BravoLia.Core.Models;
using BravoLia.Persistence.Repositories;
using BravoLia.Application;
using BravoLia.Backup.Services;
using BravoLia.Licensing;
using System.Collections.Generic;

namespace BravoLia.UI
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Shows the picture at imagePath in the product form, or the placeholder when there is no
        /// path, the file is missing or it cannot be decoded. The delete-image button is shown only
        /// while a picture is displayed.
        /// </summary>
        private void LoadProductImagePreview(string imagePath)
        {
            // The form controls may not exist yet, for example during window construction, so
            // nothing is touched until they do.
            if (ImgProductPreview == null) return;

            if (!string.IsNullOrWhiteSpace(imagePath) && File.Exists(imagePath))
            {
                try
                {
                    var uri = new Uri(imagePath, UriKind.Absolute);
                    var bitmap = new BitmapImage();
                    bitmap.BeginInit();
                    bitmap.UriSource = uri;
                    // OnLoad decodes the whole file during EndInit, so the file is not held open
                    // afterwards. Freeze makes the bitmap read-only, and it is assigned only after
                    // that.
                    bitmap.CacheOption = BitmapCacheOption.OnLoad;
                    bitmap.EndInit();
                    bitmap.Freeze();

                    ImgProductPreview.Source = bitmap;

                    ImgProductPlaceholder.Visibility = Visibility.Collapsed;
                    ImgProductPreview.Visibility = Visibility.Visible;
                    TxtProdImagePath.Text = Path.GetFileName(imagePath);
                    if (BtnDeleteProductImage != null) BtnDeleteProductImage.Visibility = Visibility.Visible;
                }
                catch
                {
                    // Any decode error lands here, so a corrupt file leaves the form usable and
                    // shows the unreadable-file text.
                    ImgProductPreview.Source = null;
                    ImgProductPlaceholder.Visibility = Visibility.Visible;
                    TxtProdImagePath.Text = "\uFE0F Fichier image illisible";
                    if (BtnDeleteProductImage != null) BtnDeleteProductImage.Visibility = Visibility.Collapsed;
                }
            }
            else
            {
                ImgProductPreview.Source = null;
                ImgProductPlaceholder.Visibility = Visibility.Visible;
                TxtProdImagePath.Text = "Aucune image sélectionnée";
                if (BtnDeleteProductImage != null) BtnDeleteProductImage.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Copies the image at sourcePath into ProductImagesDir as a downscaled JPEG with a new
        /// GUID name, and returns the new full path. It returns null on any failure, such as an
        /// unreadable file or a write error, so callers must check for null.
        /// </summary>
        private static string SaveOptimizedProductImage(string sourcePath)
        {
            try
            {
                Directory.CreateDirectory(ProductImagesDir);
                string sourceExt = Path.GetExtension(sourcePath).ToLowerInvariant();
                // The target name is always a .jpg, whatever the source format, because the
                // encoder below always writes JPEG.
                string fileName = $"prod_{Guid.NewGuid():N}.jpg";
                string destPath = Path.Combine(ProductImagesDir, fileName);

                // Load source image file
                var bitmap = new BitmapImage();
                bitmap.BeginInit();
                bitmap.UriSource = new Uri(sourcePath, UriKind.Absolute);
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                bitmap.EndInit();
                bitmap.Freeze();

                // Resize (max 200x200) keeping aspect ratio
                double scale = Math.Min(200.0 / bitmap.PixelWidth, 200.0 / bitmap.PixelHeight);
                // Images already within 200x200 keep scale 1.0 and are never enlarged. For an
                // 800x400 source the factors are 0.25 and 0.5, so the smaller one, 0.25, gives a
                // 200x100 result.
                if (scale > 1.0) scale = 1.0;

                int targetWidth = bitmap.PixelWidth;
                int targetHeight = bitmap.PixelHeight;

                var transform = new TransformedBitmap(bitmap, new ScaleTransform(scale, scale));
                // Quality 85 on a 0 to 100 scale trades some detail for a smaller file.
                var encoder = new JpegBitmapEncoder { QualityLevel = 85 };
                encoder.Frames.Add(BitmapFrame.Create(transform));

                // FileMode.Create overwrites, but the GUID name makes a clash with an existing
                // file practically impossible.
                using (var fileStream = new FileStream(destPath, FileMode.Create, FileAccess.Write))
                {
                    encoder.Save(fileStream);
                }

                return destPath;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Validates the product modal, creates or updates the product, saves it, and then
        /// refreshes every view and open picker that lists products so the new or edited item is
        /// selected.
        /// </summary>
        private void BtnSaveProductModal_Click(object sender, RoutedEventArgs e)
        {
            string prodBarcode = TxtProdBarcode.Text.Trim();
            if (!string.IsNullOrWhiteSpace(prodBarcode))
            {
                // The barcode must be unique across the store catalog, compared without case. The
                // product being edited is excluded, so it can keep its own barcode. This check
                // runs before the name check.
                var conflictingOwner = _stockService.GetCatalog(_storeId)
                    .FirstOrDefault(p => string.Equals(p.Barcode, prodBarcode, StringComparison.OrdinalIgnoreCase)
                                         && (_editingProduct == null || p.Id != _editingProduct.Id));
                if (conflictingOwner != null)
                {
                    MessageBox.Show($"Le code-barres « {prodBarcode} » est déjà attribué é l'article « {conflictingOwner.Name} » (Réf: {conflictingOwner.Sku}).\n\nVeuillez saisir ou générérer un code-barres unique.",
                                    "Code-barres en doublon",
                                    MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
            }

            string prodName = TxtProdName.Text.Trim();
            if (string.IsNullOrWhiteSpace(prodName))
            {
                MessageBox.Show("Veuillez saisir le nom de l'article.", "Champ Obligatoire",
                                MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            string prodSku = TxtProdSku.Text.Trim();
            // With no SKU typed, a random one from ART-1000 to ART-9998 is used, because
            // Random.Next excludes its upper bound.
            if (string.IsNullOrWhiteSpace(prodSku)) prodSku = $"ART-{new Random().Next(1000, 9999)}";
            
            if (CmbProdCategory.SelectedValue == null)
            {
                MessageBox.Show("Veuillez sélectionner une catégorie pour ce produit.", "Catégorie Requise",
                                MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Each TryParse that fails leaves its value at 0, so empty or invalid price and stock
            // fields save as zero rather than blocking the save.
            decimal.TryParse(TxtProdPurchasePrice.Text.Trim(), out decimal pPrice);
            decimal.TryParse(TxtProdSellingPrice.Text.Trim(), out decimal sPrice);
            decimal.TryParse(TxtProdInitialStock.Text.Trim(), out decimal cStock);
            decimal.TryParse(TxtProdMinStock.Text.Trim(), out decimal mStock);
            decimal.TryParse(TxtProdMaxStock.Text.Trim(), out decimal xStock);

            decimal taxRate = 19.0m;
            if (CmbProdTaxRate.SelectedItem is ComboBoxItem taxItem && taxItem.Tag is string taxTagStr)
            {
                // The 19% default only holds when no tagged item is selected. A tag that does not
                // parse sets taxRate to 0, because TryParse always writes its out value.
                decimal.TryParse(taxTagStr, out taxRate);
            }

            // A selected subcategory takes precedence, so the product is filed under the most
            // specific category chosen.
            Guid categoryId = CmbProdSubCategory?.SelectedValue is Guid sub ? sub : (Guid)CmbProdCategory.SelectedValue;

            Guid? brandId = CmbProdBrand.SelectedValue as Guid?;
            string unitCode = CmbProdUnit.SelectedValue as string ?? "PCE";
            string productType = (CmbProdType.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "Simple";
            Guid? supplierId = CmbProdSupplier.SelectedValue as Guid?;

            Product product;
            if (_editingProduct == null)
            {
                // A new product starts with its weighted cost (PmpCost) equal to the purchase
                // price. Its stock comes from the initial-stock field, and AvailableForSale is
                // always true.
                product = new Product
                {
                    Id = Guid.NewGuid(),
                    TenantId = _tenantId,
                    Sku = prodSku,
                    Barcode = !string.IsNullOrWhiteSpace(TxtProdBarcode.Text) ? TxtProdBarcode.Text.Trim() : GenerateTunisianEan13(),
                    Name = prodName,
                    CategoryId = categoryId,
                    BrandId = brandId,
                    UnitCode = unitCode,
                    PurchasePrice = pPrice,
                    PmpCost = pPrice,
                    SellingPrice = sPrice,
                    TaxRate = taxRate,
                    ProductType = productType,
                    CurrentStock = cStock,
                    MinStock = mStock > 0 ? mStock : 5,
                    MaxStock = xStock > 0 ? xStock : 100,
                    SupplierId = supplierId,
                    IsActive = ChkProdIsActive.IsChecked ?? false,
                    AvailableForSale = true,
                    AvailableInPos = ChkProdFeatured.IsChecked ?? false,
                    TrackStock = ChkProdTrackStock.IsChecked ?? false,
                    AllowNegativeStock = ChkProdAllowNegativeStock.IsChecked ?? false,
                    ImageUrl = _currentProductImagePath
                };
            }
            else
            {
                // The tracked instance is edited in place. CurrentStock is not changed here, so
                // the initial-stock field has no effect when editing.
                product = _editingProduct;
                product.Sku = prodSku;
                // A blank barcode field keeps the existing barcode instead of generating a new
                // one.
                product.Barcode = !string.IsNullOrWhiteSpace(TxtProdBarcode.Text) ? TxtProdBarcode.Text.Trim() : product.Barcode;
                product.Name = prodName;
                product.CategoryId = categoryId;
                product.BrandId = brandId;
                product.UnitCode = unitCode;
                product.PurchasePrice = pPrice;
                // PmpCost is only seeded from the purchase price when it is not yet positive, so
                // an existing weighted cost is kept.
                if (product.PmpCost <= 0) product.PmpCost = pPrice;
                product.SellingPrice = sPrice;
                product.TaxRate = taxRate;
                product.ProductType = productType;
                product.MinStock = mStock > 0 ? mStock : 5;
                product.MaxStock = xStock > 0 ? xStock : 100;
                product.SupplierId = supplierId;
                product.IsActive = ChkProdIsActive.IsChecked ?? false;
                product.AvailableInPos = ChkProdFeatured.IsChecked ?? false;
                product.TrackStock = ChkProdTrackStock.IsChecked ?? false;
                product.AllowNegativeStock = ChkProdAllowNegativeStock.IsChecked ?? false;
                product.ImageUrl = _currentProductImagePath;
            }

            // Both the new and the edited product go through the same SaveProduct call with the
            // current store.
            _productRepo.SaveProduct(product, _storeId);

            MessageBox.Show($"Article '{product.Name}' enregistré avec succès dans le référentiel !",
                            "Article Validé", MessageBoxButton.OK, MessageBoxImage.Information);

            ModalProductForm.Visibility = Visibility.Collapsed;
            LoadStockProducts();
            LoadCatalog();
            RefreshStockKpis();
            // The document form's product list is rebuilt with fresh stock data and the saved
            // product is selected, so a product added from there is picked at once.
            if (CmbDocFormProduct != null)
            {
                var products = _productRepo.GetProductsWithStock(_storeId);
                var docLines = products.Select(p => new ProductLookupItem(p)).ToList();
                CmbDocFormProduct.ItemsSource = docLines;
                CmbDocFormProduct.SelectedValue = product.Id;
            }

            // 2. Auto-select and update direct Reception Modal if open
            if (CmbPurchaseProduct != null)
            {
                // The same rebuild runs for the reception product picker.
                var products = _productRepo.GetProductsWithStock(_storeId);
                var receptionLines = products.Select(p => new ProductLookupItem(p)).ToList();
                CmbPurchaseProduct.ItemsSource = receptionLines;
                CmbPurchaseProduct.SelectedValue = product.Id;
            }

            // 3. Auto-select and update visual Recipe/BOM Editor ComboBoxes if editor is open
            if (ModalRecipeForm != null && ModalRecipeForm.Visibility == Visibility.Visible)
            {
                // If it's a Composite product, refresh composite dropdown and select the new product
                if (product.ProductType == "Composite" || _quickAddSource == "RecipeProduct")
                {
                    // A composite product, or a quick-add started from the recipe's product
                    // picker, rebuilds the composite list and selects the saved product.
                    var recipes = _stockService.GetCompositeProducts(_storeId).ToList();
                    CmbRecipeProduct.ItemsSource = recipes;
                    CmbRecipeProduct.SelectedValue = product.Id;
                }

                // If it's a RawMaterial, refresh raw ingredient dropdown and select the new ingredient
                if (product.ProductType == "RawMaterial" || _quickAddSource == "RecipeIngredient")
                {
                    var rawMaterials = _stockService.GetRawMaterials(_storeId).ToList();
                    CmbRecipeAddIngredient.ItemsSource = rawMaterials;
                    CmbRecipeAddIngredient.SelectedValue = product.Id;
                    if (TxtRecipeAddCost != null)
                    {
                        // The ingredient cost prefers the purchase price and falls back to PmpCost
                        // when the price is zero. It is shown with three decimals, for example 2.5
                        // becomes 2.500.
                        decimal unitCost = product.PurchasePrice > 0 ? product.PurchasePrice : product.PmpCost;
                        TxtRecipeAddCost.Text = unitCost.ToString("0.000");
                    }
                }

                // _quickAddSource is cleared only when the recipe modal is visible, so a value set
                // elsewhere lasts until this path runs.
                _quickAddSource = null; // Reset quick-add source tracking
            }
        }

        /// <summary>
        /// Builds a 13-digit barcode: the 3-digit prefix, 9 random digits from
        /// Random.Next(100000000, 999999999), and a check digit. It is not checked against the
        /// catalog for uniqueness.
        /// </summary>
        private string GenerateTunisianEan13()
        {
            var rand = new Random();
            string prefix = "619"; // Tunisian GS1 Prefix
            string core = prefix + rand.Next(100000000, 999999999).ToString();
            
            int oddSum = 0;
            int evenSum = 0;
            
            // Digits at even indexes weigh 1 and digits at odd indexes weigh 3. For core
            // 619123456789, the even positions give 6+9+2+4+6+8=35 and the odd ones give
            // (1+1+3+5+7+9)*3=78, so the sum is 113.
            for (int i = 0; i < 12; i++)
            {
                int digit = core[i] - '0';
                if (i % 2 == 0)
                    oddSum += digit;
                else
                    evenSum += digit * 3;
            }
            
            // The check digit tops the sum up to a multiple of 10, and the outer %10 turns 10 into
            // 0. A sum of 113 gives (10-3)%10=7, so the barcode becomes 6191234567897.
            int checksum = (10 - ((oddSum + evenSum) % 10)) % 10;
            return core + checksum;
        }

        /// <summary>
        /// Prints a shelf label for the product bound to the clicked row button. It reuses the
        /// receipt modal as its display, and does nothing when the button's DataContext is not a
        /// Product.
        /// </summary>
        private void BtnPrintProductLabel_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.DataContext is Product prod)
            {
                string labelReceipt = $"========================================\n" +
                                      $"éTIQUETTE RAYON / PRIX \n" +
                                      $"========================================\n" +
                                      $"ARTICLE : {prod.Name}\n" +
                                      $"RéF/SKU : {prod.Sku}\n" +
                                      $"CODE-BARRES : {prod.Barcode}\n" +
                                      $"PRIX VENTE TTC : {prod.SellingPrice:N3} DT\n" +
                                      $"TVA : {prod.TaxRate:0}%\n" +
                                      $"TYPE : {prod.ProductType}\n" +
                                      $"DATE : {DateTime.Now:dd/MM/yyyy HH:mm}\n" +
                                      $"========================================\n";

                // The change-due text of the receipt modal is reused here as the label title.
                TxtModalChangeDue.Text = "étiquette Produit Prête";
                TxtThermalReceipt.Text = labelReceipt;
                ModalReceipt.Visibility = Visibility.Visible;
            }
        }

        // ── PROMOTIONS & PRICING ENGINE CONTROLLERS ──
        
        private void NavPromo_Click(object sender, RoutedEventArgs e)
        {
            // Other views are hidden first so that only the promotions view is visible, and the
            // list is reloaded each time the view is opened.
            HideAllViews();
            ViewPromotions!.Visibility = Visibility.Visible;
            LoadPromotionsList();
        }

        /// <summary>
        /// Reloads the promotions grid with the current search and filter tags, then refreshes the
        /// KPI counters from the tenant-wide stats. These stats are fetched separately and do not
        /// depend on the filters.
        /// </summary>
        private void LoadPromotionsList()
        {
            // This can run from change events before the service or grid exists, so it returns
            // early until both are ready.
            if (_promotionService == null || GridPromotions == null) return;

            string? search = TxtSearchPromotions?.Text?.Trim();
            // The filters use the selected item's Tag. A missing selection or tag yields null,
            // which is passed on as is.
            string? typeFilter = (CmbPromoTypeFilter?.SelectedItem as ComboBoxItem)?.Tag?.ToString();
            string? statusFilter = (CmbPromoStatusFilter?.SelectedItem as ComboBoxItem)?.Tag?.ToString();

            var list = _promotionService.GetPromotions(_tenantId, false, search, typeFilter, statusFilter).ToList();
            GridPromotions.ItemsSource = list;

            var stats = _promotionService.GetStats(_tenantId);
            if (TxtPromoKpiActive != null) TxtPromoKpiActive.Text = stats.TotalActive.ToString();
            if (TxtPromoKpiScheduled != null) TxtPromoKpiScheduled.Text = stats.TotalScheduled.ToString();
            if (TxtPromoKpiExpired != null) TxtPromoKpiExpired.Text = stats.TotalExpired.ToString();
            if (TxtPromoKpiUsageCount != null) TxtPromoKpiUsageCount.Text = stats.TotalTimesUsed.ToString();
            // Discount and revenue totals use three decimals, like the other amounts in DT.
            if (TxtPromoKpiDiscountTotal != null) TxtPromoKpiDiscountTotal.Text = $"{stats.TotalDiscountsGiven:N3} DT";
            if (TxtPromoKpiRevenueTotal != null) TxtPromoKpiRevenueTotal.Text = $"{stats.TotalRevenueGenerated:N3} DT";
        }

        private void BtnRefreshPromotions_Click(object sender, RoutedEventArgs e)
        {
            LoadPromotionsList();
        }

        private void TxtSearchPromotions_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Every keystroke requeries the service, with no delay.
            LoadPromotionsList();
        }

        private void CmbPromoFilter_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            LoadPromotionsList();
        }

        private void BtnResetPromoFilters_Click(object sender, RoutedEventArgs e)
        {
            // The final LoadPromotionsList call reloads the list once the search box and both
            // filters are back to their defaults.
            if (TxtSearchPromotions != null) TxtSearchPromotions.Text = "";
            if (CmbPromoTypeFilter != null) CmbPromoTypeFilter.SelectedIndex = 0;
            if (CmbPromoStatusFilter != null) CmbPromoStatusFilter.SelectedIndex = 0;
            LoadPromotionsList();
        }

        /// <summary>
        /// Fills the promotion modal's product list with the active products from _allProducts, or
        /// with none when it is null, and loads the categories with the first one selected. Any
        /// exception is swallowed, leaving the controls as they were.
        /// </summary>
        private void PopulatePromoProductsAndCategories()
        {
            try
            {
                _allAvailablePromoProducts = (_allProducts ?? new List<BravoLia.Core.Models.Product>())
                    .Where(p => p.IsActive).ToList();
                
                if (LstPromoProducts != null)
                    LstPromoProducts.ItemsSource = _allAvailablePromoProducts;

                if (CmbPromoCategory != null)
                {
                    var cats = _stockService.GetCategories().ToList();
                    CmbPromoCategory.ItemsSource = cats;
                    if (cats.Any()) CmbPromoCategory.SelectedIndex = 0;
                }
            }
            catch { }
        }

        private void BtnNewPromotion_Click(object sender, RoutedEventArgs e)
        {
            // Clearing the promotion being edited marks the modal as creating a new rule rather
            // than editing one.
            _selectedEditingPromotion = null;
            PopulatePromoProductsAndCategories();

            TxtModalPromoTitle.Text = "Nouvelle Régle Commerciale";
            TxtPromoName.Text = "";
            TxtPromoCode.Text = "";
            TxtPromoDescription.Text = "";
            CmbPromoType.SelectedIndex = 0;
            CmbPromoPriority.SelectedIndex = 0;
            // A new rule is valid by default from midnight today to 23:59 one month later, on
            // every weekday.
            DpPromoStartDate.SelectedDate = DateTime.Today;
            TxtPromoStartTime.Text = "00:00";
            DpPromoEndDate.SelectedDate = DateTime.Today.AddMonths(1);
            TxtPromoEndTime.Text = "23:59";
            
            ChkDayMon.IsChecked = true;
            ChkDayTue.IsChecked = true;
            ChkDayWed.IsChecked = true;
            ChkDayThu.IsChecked = true;
            ChkDayFri.IsChecked = true;
            ChkDaySat.IsChecked = true;
            ChkDaySun.IsChecked = true;
            
            CmbPromoTargetType.SelectedIndex = 0;
            CmbPromoCustomerGroup.SelectedIndex = 0;
            // Default values: 10.0 for the rule value, no minimum spend or maximum discount, a
            // minimum quantity of 1, and 0 for the Y quantity and both usage limits.
            TxtPromoValue.Text = "10.0";
            TxtPromoMinSpend.Text = "0.000";
            TxtPromoMaxDiscount.Text = "0.000";
            TxtPromoMinQuantity.Text = "1";
            TxtPromoGetQuantityY.Text = "0";
            
            ChkPromoIsAutomatic.IsChecked = true;
            ChkPromoRequiresCode.IsChecked = false;
            ChkPromoIsStackable.IsChecked = false;
            ChkPromoIsActive.IsChecked = true;
            TxtPromoUsageLimit.Text = "0";
            TxtPromoUsageLimitCustomer.Text = "0";

            // The preview is recomputed from the reset fields before the modal is shown, so it
            // does not show the previous rule.
            UpdatePromoPreview(null, null);
            ModalPromotionForm.Visibility = Visibility.Visible;
        }
    }
}
