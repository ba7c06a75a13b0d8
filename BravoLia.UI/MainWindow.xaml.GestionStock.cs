using Dapper;
using Microsoft.Data.Sqlite;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using BravoLia.Core.Models;

namespace BravoLia.UI;

public partial class MainWindow
{
    /// <summary>
    /// A null brand means creation, and the form is reset to defaults. Otherwise the form shows the
    /// brand's values. _editingBrand tells BtnSaveBrandModal_Click whether to update that object or
    /// build a new one.
    /// </summary>
    private void OpenBrandModal(Brand? b)
    {
        _editingBrand = b;
        if (b == null)
        {
            TxtBrandModalTitle.Text = "Nouvelle Marque";
            // Random.Next(100, 999) excludes its upper bound, so the proposed code runs from
            // BRD-100 to BRD-998.
            TxtBrandCode.Text = $"BRD-{new Random().Next(100, 999)}";
            TxtBrandName.Clear();
            TxtBrandCountry.Text = "Tunisie";
            TxtBrandWebsite.Clear();
        }
        else
        {
            TxtBrandModalTitle.Text = "️ Modifier Marque : " + b.Name;
            TxtBrandCode.Text = b.Code;
            TxtBrandName.Text = b.Name;
            // Null country and website are shown as the default country and an empty box, so the
            // text boxes never receive null.
            TxtBrandCountry.Text = b.Country ?? "Tunisie";
            TxtBrandWebsite.Text = b.Website ?? "";
        }
        ModalBrandForm.Visibility = Visibility.Visible;
    }

    private void BtnCloseBrandModal_Click(object sender, RoutedEventArgs e) => ModalBrandForm.Visibility = Visibility.Collapsed;

    /// <summary>
    /// The trimmed name is required. When editing, _editingBrand is reused so the same Id is saved
    /// again. A blank code falls back to "BRD". IsActive is set to true on every save.
    /// </summary>
    private void BtnSaveBrandModal_Click(object sender, RoutedEventArgs e)
    {
        string name = TxtBrandName.Text.Trim();
        if (string.IsNullOrWhiteSpace(name)) { MessageBox.Show("Veuillez saisir le nom de la marque.", "Validation", MessageBoxButton.OK, MessageBoxImage.Warning); return; }

        var b = _editingBrand ?? new Brand { Id = Guid.NewGuid(), TenantId = _tenantId };
        b.Code = string.IsNullOrWhiteSpace(TxtBrandCode.Text) ? "BRD" : TxtBrandCode.Text.Trim();
        b.Name = name;
        b.Country = TxtBrandCountry.Text.Trim();
        b.Website = TxtBrandWebsite.Text.Trim();
        b.IsActive = true;

        _productRepo.SaveBrand(b);
        MessageBox.Show($"Marque '{b.Name}' enregistrée avec succès !", "Succés", MessageBoxButton.OK, MessageBoxImage.Information);
        ModalBrandForm.Visibility = Visibility.Collapsed;
        // The brand grid is reloaded only after SaveBrand returns, so it reflects the stored data.
        LoadStockBrands();

        // Rafraîchir éventuellement le menu déroulant du catalogue articles si il existe
        if (CmbProdBrand != null)
        {
            // The product form's brand dropdown is refilled from the repository so it includes the
            // new brand, and the saved brand is selected by its Id.
            var brands = _productRepo.GetBrands().ToList();
            CmbProdBrand.ItemsSource = brands;
            CmbProdBrand.SelectedValue = b.Id;
        }
    }

    // ==========================================
    // LISTENER UNITÉS
    // ==========================================
    private void LoadStockUnits()
    {
        // Returns without doing anything while the repository or the grid is null.
        if (_productRepo == null || GridStockUnits == null) return;
        GridStockUnits.ItemsSource = _productRepo.GetUnits().ToList();
    }

    private void BtnNewUnit_Click(object sender, RoutedEventArgs e) => OpenUnitModal(null);

    private void BtnEditUnit_Click(object sender, RoutedEventArgs e)
    {
        // The edit button's DataContext is the row's Unit. Rows bound to any other type are
        // ignored.
        if (sender is Button btn && btn.DataContext is Unit u) OpenUnitModal(u);
    }

    private void BtnDeleteUnit_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button btn && btn.DataContext is Unit u)
        {
            // Nothing is deleted unless the user answers Yes. The grid is reloaded after
            // DeleteUnit so the change is shown.
            if (MessageBox.Show($"Dûsactiver l'unité '{u.Name}' ?", "Confirmation", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                _productRepo.DeleteUnit(u.Id);
                LoadStockUnits();
            }
        }
    }

    /// <summary>
    /// A new unit starts as code PCE, symbol pce, rate 1.0, with decimals allowed. When editing,
    /// the rate is formatted with "0.##", so 2.000 shows as "2" and 1.25 as "1.25".
    /// </summary>
    private void OpenUnitModal(Unit? u)
    {
        _editingUnit = u;
        if (u == null)
        {
            TxtUnitModalTitle.Text = "Nouvelle Unité";
            TxtUnitCode.Text = "PCE";
            TxtUnitName.Clear();
            TxtUnitSymbol.Text = "pce";
            TxtUnitConversionRate.Text = "1.0";
            ChkUnitAllowDecimals.IsChecked = true;
        }
        else
        {
            TxtUnitModalTitle.Text = "️ Modifier Unité : " + u.Name;
            TxtUnitCode.Text = u.Code;
            TxtUnitName.Text = u.Name;
            TxtUnitSymbol.Text = u.Symbol;
            TxtUnitConversionRate.Text = u.ConversionRate.ToString("0.##");
            ChkUnitAllowDecimals.IsChecked = u.AllowDecimals;
        }
        ModalUnitForm.Visibility = Visibility.Visible;
    }

    private void BtnCloseUnitModal_Click(object sender, RoutedEventArgs e) => ModalUnitForm.Visibility = Visibility.Collapsed;

    /// <summary>
    /// Both code and name must be non-blank after trimming.
    /// </summary>
    private void BtnSaveUnitModal_Click(object sender, RoutedEventArgs e)
    {
        string name = TxtUnitName.Text.Trim();
        string code = TxtUnitCode.Text.Trim();
        if (string.IsNullOrWhiteSpace(name) || string.IsNullOrWhiteSpace(code)) { MessageBox.Show("Veuillez saisir le code et le nom de l'unité.", "Validation", MessageBoxButton.OK, MessageBoxImage.Warning); return; }

        // TryParse leaves rate at 0 when the text is not a number in the current culture. That 0,
        // or any negative value, becomes 1.0 below, so "abc" saves a rate of 1.0.
        decimal.TryParse(TxtUnitConversionRate.Text.Trim(), out decimal rate);

        var u = _editingUnit ?? new Unit { Id = Guid.NewGuid(), TenantId = _tenantId };
        u.Code = code;
        u.Name = name;
        u.Symbol = TxtUnitSymbol.Text.Trim();
        u.ConversionRate = rate > 0 ? rate : 1.0m;
        // A checkbox whose state is null counts as not allowing decimals.
        u.AllowDecimals = ChkUnitAllowDecimals.IsChecked ?? false;
        u.IsActive = true;

        _productRepo.SaveUnit(u);
        MessageBox.Show($"Unité '{u.Name}' enregistrée avec succès !", "Succés", MessageBoxButton.OK, MessageBoxImage.Information);
        ModalUnitForm.Visibility = Visibility.Collapsed;
        LoadStockUnits();

        // Unlike the brand dropdown, the product form's unit dropdown selects the saved unit by
        // its Code, not by its Id.
        if (CmbProdUnit != null)
        {
            var units = _productRepo.GetUnits().ToList();
            CmbProdUnit.ItemsSource = units;
            CmbProdUnit.SelectedValue = u.Code;
        }
    }

    // ==========================================
    // PAGE : MATIÈRES PREMIÈRES
    // ==========================================
    private void LoadStockRawMaterials()
    {
        if (_stockService == null || GridStockRawMaterials == null) return;
        // The list is filtered by the current store and the shared search box. If the box is
        // missing, null is passed as the filter.
        GridStockRawMaterials.ItemsSource = _stockService.GetRawMaterials(_storeId, TxtSearchStock?.Text?.Trim());
    }

    /// <summary>
    /// No separate raw material form exists here; the product form is opened with its type preset.
    /// </summary>
    private void BtnNewRawMaterial_Click(object sender, RoutedEventArgs e)
    {
        // Ouvre le formulaire d'article existant en pré-sélectionnant ProductType = "RawMaterial"
        OpenProductModal(null, "RawMaterial");
    }

    // ==========================================
    // PAGE : PRODUITS COMPOSÉS (BOM)
    // ==========================================
    private void LoadStockComposite()
    {
        if (_stockService == null || GridStockComposite == null) return;
        GridStockComposite.ItemsSource = _stockService.GetCompositeProducts(_storeId, TxtSearchStock?.Text?.Trim());
    }

    private void BtnNewRecipe_Click(object sender, RoutedEventArgs e) => OpenRecipeModal(null);

    private void BtnOpenRecipeFromProduct_Click(object sender, RoutedEventArgs e)
    {
        // Loads the row product's existing recipe, if any. The product Id is also passed so that,
        // when no recipe exists, the new recipe opens with this product preselected.
        if (sender is Button btn && btn.DataContext is Product p)
        {
            var existing = _productRepo.GetRecipeForProduct(p.Id);
            OpenRecipeModal(existing, p.Id);
        }
    }

    // ── Ajout Rapide Produit Composé ──
    private void BtnRecipeQuickAddProduct_Click(object sender, RoutedEventArgs e)
    {
        // _quickAddSource records that the product form was opened from the recipe editor's
        // product field. The form is preset to the Composite type.
        _quickAddSource = "RecipeProduct";
        OpenProductModal(null, "Composite");
    }

    // ── Ajout Rapide Matière Première ──
    private void BtnRecipeQuickAddRawMaterial_Click(object sender, RoutedEventArgs e)
    {
        // Same as above, but tagged as the ingredient field and preset to RawMaterial.
        _quickAddSource = "RecipeIngredient";
        OpenProductModal(null, "RawMaterial");
    }

    private void CmbRecipeAddIngredient_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Picking an ingredient prefills its unit cost. The purchase price is used when positive,
        // else PmpCost. For example, a purchase price of 0 and a PmpCost of 2.5 show "2.500".
        if (CmbRecipeAddIngredient?.SelectedItem is Product raw && TxtRecipeAddCost != null)
        {
            decimal cost = raw.PurchasePrice > 0 ? raw.PurchasePrice : raw.PmpCost;
            TxtRecipeAddCost.Text = cost.ToString("0.000");
        }
    }

    /// <summary>
    /// The working item list is cleared first so lines from an earlier opening don't carry over.
    /// Both dropdowns load the store's full lists without the search filter, and the first raw
    /// material is preselected with its cost prefilled.
    /// </summary>
    private void OpenRecipeModal(ProductRecipe? recipe, Guid? targetCompositeProductId = null)
    {
        _editingRecipe = recipe;
        _currentRecipeItems.Clear();

        // Charger Produits Composés pour le dropdown haut
        var composites = _stockService.GetCompositeProducts(_storeId).ToList();
        CmbRecipeProduct.ItemsSource = composites;

        // Charger Matières Premières pour le dropdown d'ajout
        var raws = _stockService.GetRawMaterials(_storeId).ToList();
        CmbRecipeAddIngredient.ItemsSource = raws;
        if (raws.Any())
        {
            CmbRecipeAddIngredient.SelectedIndex = 0;
            var firstRaw = raws[0];
            decimal cost = firstRaw.PurchasePrice > 0 ? firstRaw.PurchasePrice : firstRaw.PmpCost;
            if (TxtRecipeAddCost != null) TxtRecipeAddCost.Text = cost.ToString("0.000");
        }

        // A new recipe starts with yield 1 and loss 0. The product comes from
        // targetCompositeProductId when given, else the first composite product.
        if (recipe == null)
        {
            TxtRecipeModalTitle.Text = "Création d'une Nouvelle Recette BOM";
            TxtRecipeYieldQty.Text = "1";
            TxtRecipeLossPercent.Text = "0";

            if (targetCompositeProductId.HasValue)
            {
                CmbRecipeProduct.SelectedValue = targetCompositeProductId.Value;
            }
            else if (composites.Any()) CmbRecipeProduct.SelectedIndex = 0;
        }
        else
        {
            // The title shows the recipe name and its version number.
            TxtRecipeModalTitle.Text = $"Recette : {recipe.Name} (v{recipe.Version})";
            TxtRecipeYieldQty.Text = recipe.YieldQuantity.ToString("0.##");
            TxtRecipeLossPercent.Text = recipe.LossPercent.ToString("0.##");
            CmbRecipeProduct.SelectedValue = recipe.CompositeProductId;

            foreach (var item in recipe.Items)
            {
                // Migration rétroactive : recalculer le coût manquant en mémoire pour le calcul dynamique
                if (item.TotalCost <= 0)
                {
                    item.TotalCost = Math.Round(item.Quantity * item.UnitCost * (1m + item.LossPercent / 100m), 3);
                }
                _currentRecipeItems.Add(item);
            }
        }

        // Binds the grid to the shared collection and sets the total before the panel is shown.
        GridRecipeItems.ItemsSource = _currentRecipeItems;
        RecalculateRecipeTotalCost();
        ModalRecipeForm.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// An invalid or non-positive quantity becomes 1. An invalid or non-positive cost falls back to
    /// the purchase price, else PmpCost.
    /// </summary>
    private void BtnRecipeAddIngredient_Click(object sender, RoutedEventArgs e)
    {
        if (CmbRecipeAddIngredient.SelectedItem is Product raw)
        {
            decimal.TryParse(TxtRecipeAddQty.Text.Trim(), out decimal qty);
            decimal.TryParse(TxtRecipeAddCost.Text.Trim(), out decimal unitCost);
            if (qty <= 0) qty = 1m;
            if (unitCost <= 0) unitCost = raw.PurchasePrice > 0 ? raw.PurchasePrice : raw.PmpCost;

            // Adding an ingredient that is already listed merges into its line. The quantities are
            // summed, the unit cost is replaced by the new one and the total is recomputed.
            // Example: 2 at 3.000 plus 1 at 3.500 gives quantity 3, unit cost 3.500, total 10.500.
            var existing = _currentRecipeItems.FirstOrDefault(i => i.RawMaterialId == raw.Id);
            if (existing != null)
            {
                existing.Quantity += qty;
                existing.UnitCost = unitCost; // Write-back du coût actif
                existing.TotalCost = Math.Round(existing.Quantity * unitCost, 3);
            }
            else
            {
                _currentRecipeItems.Add(new ProductRecipeItem
                {
                    Id = Guid.NewGuid(),
                    RawMaterialId = raw.Id,
                    RawMaterialName = raw.Name,
                    UnitCode = raw.UnitCode ?? "PCE",
                    Quantity = qty,
                    UnitCost = unitCost,
                    TotalCost = Math.Round(qty * unitCost, 3)
                });
            }
            // The displayed total is not bound to the items, so it must be recomputed after every
            // change to the list.
            RecalculateRecipeTotalCost();
        }
    }

    private void BtnRecipeRemoveItem_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button btn && btn.DataContext is ProductRecipeItem item)
        {
            _currentRecipeItems.Remove(item);
            RecalculateRecipeTotalCost();
        }
    }

    /// <summary>
    /// Sums the line totals and shows them with three decimals and the DT suffix. An empty list
    /// shows 0.000 DT.
    /// </summary>
    private void RecalculateRecipeTotalCost()
    {
        decimal total = _currentRecipeItems.Sum(i => i.TotalCost);
        TxtRecipeTotalCost.Text = $"{total:N3} DT";
    }

    private void BtnCloseRecipeModal_Click(object sender, RoutedEventArgs e) => ModalRecipeForm.Visibility = Visibility.Collapsed;

    private void BtnSaveRecipeModal_Click(object sender, RoutedEventArgs e)
    {
        // A selected product and at least one ingredient line are required before anything is read
        // or saved.
        if (CmbRecipeProduct.SelectedValue == null) { MessageBox.Show("Veuillez sélectionner le produit composé à fabriquer.", "Validation", MessageBoxButton.OK, MessageBoxImage.Warning); return; }
        if (!_currentRecipeItems.Any()) { MessageBox.Show("Veuillez ajouter au moins une matière première à la recette.", "Validation", MessageBoxButton.OK, MessageBoxImage.Warning); return; }

        // SelectedValue is cast directly to Guid, so the dropdown's value must be the product Id.
        Guid compositeId = (Guid)CmbRecipeProduct.SelectedValue;
        var compositeProd = _productRepo.GetProductById(compositeId, _storeId);

        // An invalid yield becomes 0 and then 1 below. An invalid loss percent stays 0, and any
        // parsed value, negative included, is kept as is.
        decimal.TryParse(TxtRecipeYieldQty.Text.Trim(), out decimal yieldQty);
        decimal.TryParse(TxtRecipeLossPercent.Text.Trim(), out decimal lossPercent);

        // A new recipe is named after its composite product, or "Standard" when the product lookup
        // returns null.
        var recipe = _editingRecipe ?? new ProductRecipe { Id = Guid.NewGuid(), TenantId = _tenantId, CompositeProductId = compositeId, Name = "Recette " + (compositeProd?.Name ?? "Standard") };
        recipe.CompositeProductId = compositeId;
        recipe.YieldQuantity = yieldQty > 0 ? yieldQty : 1m;
        recipe.LossPercent = lossPercent;
        // Unit cost is the sum of line totals divided by the yield. For example, 12.600 over a
        // yield of 4 gives 3.150. The recipe-level LossPercent does not enter this figure.
        recipe.EstimatedUnitCost = _currentRecipeItems.Sum(i => i.TotalCost) / (recipe.YieldQuantity > 0 ? recipe.YieldQuantity : 1m);

        // ToList gives the recipe its own list, so later edits to the working collection don't add
        // or remove its lines. The item objects themselves are shared.
        recipe.Items = _currentRecipeItems.ToList();

        _productRepo.SaveRecipe(recipe);

        // ── WRITE-BACK : Mise é jour du PrixAchat (PMP) de l'article composé ──
        if (compositeProd != null)
        {
            compositeProd.PmpCost = recipe.EstimatedUnitCost;
            _productRepo.SaveProduct(compositeProd, _storeId);
        }

        MessageBox.Show($"Recette pour '{compositeProd?.Name}' enregistrée avec succès !\nCoût unitaire calculé : {recipe.EstimatedUnitCost:N3} DT", "Recette BOM Enregistrée", MessageBoxButton.OK, MessageBoxImage.Information);

        ModalRecipeForm.Visibility = Visibility.Collapsed;
        // Reloads the composite list and the KPIs so the new cost is shown.
        LoadStockComposite();
        RefreshStockKpis();
    }

    // ==========================================
    // PAGE : FABRICATION ATELIER
    // ==========================================
    private void LoadStockFabrication()
    {
        // Selecting the first composite product raises SelectionChanged, which builds the preview.
        // The preview grid is bound to the shared collection that UpdateFabricationPreview
        // rebuilds.
        var composites = _stockService.GetCompositeProducts(_storeId).ToList();
        CmbFabCompositeProduct.ItemsSource = composites;
        if (composites.Any()) CmbFabCompositeProduct.SelectedIndex = 0;

        GridFabIngredientsPreview.ItemsSource = _fabIngredientsPreview;
    }

    private void BtnLaunchFabrication_Click(object sender, RoutedEventArgs e)
    {
        ShowStockSubPanel("FABRICATION");
    }

    private void BtnLaunchFabFromProduct_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button btn && btn.DataContext is Product p)
        {
            ShowStockSubPanel("FABRICATION");
            // The panel is shown first, then the row's product is selected by Id. Its selection
            // change refreshes the preview.
            CmbFabCompositeProduct.SelectedValue = p.Id; // Pré-selectionne dans atelier
        }
    }

    private void CmbFabCompositeProduct_SelectionChanged(object sender, SelectionChangedEventArgs e) => UpdateFabricationPreview();

    private void TxtFabTargetQty_TextChanged(object sender, TextChangedEventArgs e) => UpdateFabricationPreview();

    /// <summary>
    /// Called on every product or quantity change. Returns early until a product is selected and
    /// the preview grid exists.
    /// </summary>
    private void UpdateFabricationPreview()
    {
        if (CmbFabCompositeProduct?.SelectedValue == null || GridFabIngredientsPreview == null) return;

        Guid compositeId = (Guid)CmbFabCompositeProduct.SelectedValue;

        // 🔹 Quantité maximale fabricable selon le stock disponible
        decimal maxPossible = _stockService.CalculateMaxFabricable(compositeId, _storeId);
        TxtFabMaxPossible.Text = maxPossible.ToString("0.##");

        // For the preview only, a blank or non-positive target becomes 1. Submitting rejects such
        // a value instead.
        decimal.TryParse(TxtFabTargetQty?.Text?.Trim(), out decimal targetQty);
        if (targetQty <= 0) targetQty = 1m;

        // The preview is rebuilt from scratch. With no recipe the grid stays empty and the total
        // cost text keeps its previous value.
        _fabIngredientsPreview.Clear();
        var recipe = _productRepo.GetRecipeForProduct(compositeId);

        if (recipe != null)
        {
            decimal totalRecipeCost = 0;
            // Raw materials are keyed by Id so each recipe line finds its stock. A line whose
            // material is not in this store's list shows 0 in stock.
            var rawMapping = _stockService.GetRawMaterials(_storeId).ToDictionary(r => r.Id);

            foreach (var item in recipe.Items)
            {
                rawMapping.TryGetValue(item.RawMaterialId, out var rm);
                decimal availableStock = rm?.CurrentStock ?? 0m;

                // The required amount is the line quantity times the target. For example, 0.25 per
                // unit for 8 units needs 2. A line's own unit cost wins, and PmpCost is used only
                // when that cost is not positive.
                decimal required = item.Quantity * targetQty;
                decimal unitCost = item.UnitCost > 0 ? item.UnitCost : (rm?.PmpCost ?? 0m);

                _fabIngredientsPreview.Add(new FabricationIngredientPreview
                {
                    RawMaterialId = item.RawMaterialId,
                    IngredientName = item.RawMaterialName,
                    IngredientUnit = item.UnitCode,
                    QuantityRequired = required,
                    AvailableStock = availableStock,
                    UnitCost = unitCost
                });

                totalRecipeCost += required * unitCost;
            }

            TxtFabTotalCostPreview.Text = $"{totalRecipeCost:N3} DT";
        }
    }

    private void BtnSubmitFabricationOrder_Click(object sender, RoutedEventArgs e)
    {
        // The product must be selected and the quantity must parse to more than 0 before the
        // service is called.
        if (CmbFabCompositeProduct.SelectedValue == null) { MessageBox.Show("Veuillez sélectionner le produit composé é fabriquer.", "Validation", MessageBoxButton.OK, MessageBoxImage.Warning); return; }

        decimal.TryParse(TxtFabTargetQty.Text.Trim(), out decimal targetQty);
        if (targetQty <= 0) { MessageBox.Show("Veuillez saisir une quantité supérieure é 0.", "Validation", MessageBoxButton.OK, MessageBoxImage.Warning); return; }

        Guid compositeId = (Guid)CmbFabCompositeProduct.SelectedValue;

        // Any exception from LaunchFabrication is shown as a warning and nothing is refreshed. On
        // success the KPIs, the preview (whose stock figures have changed) and the history are all
        // refreshed.
        try
        {
            var order = _stockService.LaunchFabrication(
                storeId: _storeId,
                compositeProductId: compositeId,
                quantity: targetQty,
                userId: _cashierId,
                userName: "Sami Exemple",
                notes: "Fabrication atelier"
            );

            MessageBox.Show($"Ordre de fabrication exécuté avec succès !\nN° Ordre : {order.OrderNumber}\nCoét Total Réel : {order.TotalCost:N3} DT\nStock produit fini créerdité (+{targetQty:N2}).",
                "Production Réussie", MessageBoxButton.OK, MessageBoxImage.Information);

            RefreshStockKpis();
            UpdateFabricationPreview();
            LoadStockFabHistory();
        }
        catch (Exception ex)
        {
            MessageBox.Show($"️ {ex.Message}", "Stock Insuffisant / Erreur", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    // ==========================================
    // PAGE : HISTORIQUE FABRICATIONS
    // ==========================================
    private void LoadStockFabHistory()
    {
        if (_productRepo == null || GridStockFabOrders == null) return;
        // Passes the store and the value 100 to the repository.
        GridStockFabOrders.ItemsSource = _productRepo.GetFabricationOrders(_storeId, 100).ToList();
    }

    private void BtnRefreshFabHistory_Click(object sender, RoutedEventArgs e) => LoadStockFabHistory();

    // ==========================================
    // PAGE : PACKS & OFFRES COMPOSÉES
    // ==========================================
    private void LoadStockPacks()
    {
        // Packs are filtered by store and by the shared search box.
        if (_stockService == null || GridStockPacks == null) return;
        GridStockPacks.ItemsSource = _stockService.GetPacks(_storeId, TxtSearchStock?.Text?.Trim());
    }

    private void BtnNewPack_Click(object sender, RoutedEventArgs e) => OpenPackModal(null);

    private void BtnEditPack_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button btn && btn.DataContext is Product pack) OpenPackModal(pack);
    }

    /// <summary>
    /// The component list excludes products of type "Pack", so a pack cannot contain another pack.
    /// A new pack gets a code from PCK-100 to PCK-998 and a price of 0.000. An edited pack loads
    /// its stored items into the working collection.
    /// </summary>
    private void OpenPackModal(Product? pack)
    {
        _editingPack = pack;
        _currentPackItems.Clear();

        // Charge composants elligibles (hors packs)
        var components = _productRepo.GetProductsWithStock(_storeId).Where(p => p.ProductType != "Pack").ToList();
        CmbPackAddComponent.ItemsSource = components;
        if (components.Any()) CmbPackAddComponent.SelectedIndex = 0;

        if (pack == null)
        {
            TxtPackModalTitle.Text = "Création d'un Nouveau Pack Commercial";
            TxtPackName.Clear();
            TxtPackSku.Text = $"PCK-{new Random().Next(100, 999)}";
            TxtPackPrice.Text = "0.000";
        }
        else
        {
            TxtPackModalTitle.Text = "️ Modifier Pack : " + pack.Name;
            TxtPackName.Text = pack.Name;
            TxtPackSku.Text = pack.Sku;
            TxtPackPrice.Text = pack.SellingPrice.ToString("0.000");

            var items = _productRepo.GetPackItems(pack.Id, _storeId);
            foreach (var item in items) _currentPackItems.Add(item);
        }

        GridPackItems.ItemsSource = _currentPackItems;
        ModalPackForm.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// An invalid or non-positive quantity becomes 1. A component already in the pack only has its
    /// quantity increased. A new line copies the product's selling price and current stock at the
    /// time it is added.
    /// </summary>
    private void BtnPackAddComponent_Click(object sender, RoutedEventArgs e)
    {
        if (CmbPackAddComponent.SelectedItem is Product prod)
        {
            decimal.TryParse(TxtPackAddQty.Text.Trim(), out decimal qty);
            if (qty <= 0) qty = 1;

            var existing = _currentPackItems.FirstOrDefault(i => i.ComponentProductId == prod.Id);
            if (existing != null) existing.Quantity += qty;
            else
            {
                _currentPackItems.Add(new PackItem
                {
                    Id = Guid.NewGuid(),
                    ComponentProductId = prod.Id,
                    ComponentName = prod.Name,
                    ComponentSku = prod.Sku,
                    ComponentBarcode = prod.Barcode,
                    Quantity = qty,
                    UnitSellingPrice = prod.SellingPrice,
                    ComponentStock = prod.CurrentStock
                });
            }
        }
    }

    private void BtnPackRemoveItem_Click(object sender, RoutedEventArgs e)
    {
        // Removing from the bound collection updates the grid directly. No total is kept for
        // packs, so nothing else needs recomputing.
        if (sender is Button btn && btn.DataContext is PackItem item) _currentPackItems.Remove(item);
    }

    private void BtnClosePackModal_Click(object sender, RoutedEventArgs e) => ModalPackForm.Visibility = Visibility.Collapsed;
}
