/*
 * Drives the stock area of the main window. It switches between stock sub-panels, lists the
 * product catalog with its filters, and manages categories and brands. Categories are loaded once
 * per refresh and then filtered in memory, while the counters are always computed from the full
 * list. Creating or editing a category goes through a modal: OpenCategoryModal stores the target
 * in _editingCategory (null means a new category), and BtnSaveCategoryModal_Click later reads that
 * field to decide between updating and creating. After a save, the category grid, the stock
 * filters and the product form's category combos are refreshed.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using BravoLia.Application.Services;
using BravoLia.Core.Models;
using BravoLia.Licensing;
using BravoLia.Persistence;
using Microsoft.Data.Sqlite;
using QRCoder;

namespace BravoLia.UI;

public partial class MainWindow : Window
{
    /// <summary>
    /// Activates one stock sub-panel by tag. The button whose Tag equals subTag is highlighted, all
    /// thirteen panels are collapsed, and then only the matching panel is shown and its data
    /// loaded. A tag matching no case leaves every panel collapsed and loads nothing.
    /// </summary>
    private void ShowStockSubPanel(string subTag)
    {
        // Any button that is null is skipped, so the highlighting still works when a control is
        // absent from the visual tree.
        var btns = new[] { BtnNavStockProducts, BtnNavStockCategories, BtnNavStockBrands, BtnNavStockUnits, BtnNavStockRawMaterials, BtnNavStockComposite, BtnNavStockFabrication, BtnNavStockFabHistory, BtnNavStockPacks, BtnNavStockMovements, BtnNavStockInventory, BtnNavStockAlerts, BtnNavStockSuppliers };
        foreach (var b in btns) {
            if (b == null) continue;
            // A Tag that is not a string becomes null here and never matches a non-null subTag.
            bool act = b.Tag as string == subTag;
            b.Background = act ? new SolidColorBrush(Color.FromRgb(13, 148, 136)) : Brushes.Transparent;
            b.Foreground = act ? Brushes.White : new SolidColorBrush(Color.FromRgb(148, 163, 184));
        }
        // Every panel is collapsed before the switch, so at most one panel ends up visible.
        if (PanelStockProducts != null) PanelStockProducts.Visibility = Visibility.Collapsed;
        if (PanelStockCategories != null) PanelStockCategories.Visibility = Visibility.Collapsed;
        if (PanelStockBrands != null) PanelStockBrands.Visibility = Visibility.Collapsed;
        if (PanelStockUnits != null) PanelStockUnits.Visibility = Visibility.Collapsed;
        if (PanelStockRawMaterials != null) PanelStockRawMaterials.Visibility = Visibility.Collapsed;
        if (PanelStockComposite != null) PanelStockComposite.Visibility = Visibility.Collapsed;
        if (PanelStockFabrication != null) PanelStockFabrication.Visibility = Visibility.Collapsed;
        if (PanelStockFabHistory != null) PanelStockFabHistory.Visibility = Visibility.Collapsed;
        if (PanelStockPacks != null) PanelStockPacks.Visibility = Visibility.Collapsed;
        if (PanelStockMovements != null) PanelStockMovements.Visibility = Visibility.Collapsed;
        if (PanelStockInventory != null) PanelStockInventory.Visibility = Visibility.Collapsed;
        if (PanelStockAlerts != null) PanelStockAlerts.Visibility = Visibility.Collapsed;
        if (PanelStockSuppliers != null) PanelStockSuppliers.Visibility = Visibility.Collapsed;
        switch (subTag)
        {
            case "PRODUCTS":
                if (PanelStockProducts != null) PanelStockProducts.Visibility = Visibility.Visible;
                LoadStockProducts();
                break;
            case "CATEGORIES":
                if (PanelStockCategories != null) PanelStockCategories.Visibility = Visibility.Visible;
                LoadStockCategories();
                break;
            case "BRANDS":
                if (PanelStockBrands != null) PanelStockBrands.Visibility = Visibility.Visible;
                LoadStockBrands();
                break;
            case "UNITS":
                if (PanelStockUnits != null) PanelStockUnits.Visibility = Visibility.Visible;
                LoadStockUnits();
                break;
            case "RAW_MATERIALS":
                if (PanelStockRawMaterials != null) PanelStockRawMaterials.Visibility = Visibility.Visible;
                LoadStockRawMaterials();
                break;
            case "COMPOSITE":
                if (PanelStockComposite != null) PanelStockComposite.Visibility = Visibility.Visible;
                LoadStockComposite();
                break;
            case "FABRICATION":
                if (PanelStockFabrication != null) PanelStockFabrication.Visibility = Visibility.Visible;
                LoadStockFabrication();
                break;
            case "FAB_HISTORY":
                if (PanelStockFabHistory != null) PanelStockFabHistory.Visibility = Visibility.Visible;
                LoadStockFabHistory();
                break;
            case "PACKS":
                if (PanelStockPacks != null) PanelStockPacks.Visibility = Visibility.Visible;
                LoadStockPacks();
                break;
            case "MOVEMENTS":
                if (PanelStockMovements != null) PanelStockMovements.Visibility = Visibility.Visible;
                LoadStockMovements();
                break;
            case "INVENTORY":
                if (PanelStockInventory != null) PanelStockInventory.Visibility = Visibility.Visible;
                LoadStockInventory();
                break;
            case "ALERTS":
                if (PanelStockAlerts != null) PanelStockAlerts.Visibility = Visibility.Visible;
                LoadStockAlerts();
                break;
            // The suppliers view fills three separate lists, so it makes three load calls in a
            // row.
            case "SUPPLIERS":
                if (PanelStockSuppliers != null) PanelStockSuppliers.Visibility = Visibility.Visible;
                LoadStockSuppliers();
                LoadSuppliersList();
                LoadSupplierPayments();
                break;
        }
    }

    /// <summary>
    /// Re-queries the catalog from the service with the current search text, category and type
    /// filters. It does nothing until both the service and the grid exist.
    /// </summary>
    private void LoadStockProducts()
    {
        if (_stockService == null || GridCatalog == null) return;
        string? search = TxtSearchStock?.Text?.Trim();
        Guid? catId = CmbFilterStockCategory?.SelectedValue as Guid?;
        // The "ALL" tag, like an empty selection, becomes null, which the call below receives as
        // "no type filter".
        string typeFilter = (CmbFilterStockType?.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Tag?.ToString() is "ALL" ? null : (CmbFilterStockType?.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Tag?.ToString();

        var list = _stockService.GetCatalog(_storeId, search, catId, typeFilter, false);
        GridCatalog.ItemsSource = list;
    }

    /// <summary>
    /// Focuses the search box and selects its text, so the next input replaces the old text and,
    /// through TextChanged, reloads the catalog.
    /// </summary>
    private void BtnStockBarcodeScan_Click(object sender, RoutedEventArgs e)
    {
        TxtSearchStock?.Focus();
        TxtSearchStock?.SelectAll();
    }
    /// <summary>
    /// Every text change, including each typed character, triggers a full catalog query.
    /// </summary>
    private void TxtSearchStock_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e) => LoadStockProducts();
    private void CmbFilterStockCategory_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e) => LoadStockProducts();
    private void CmbFilterStockType_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e) => LoadStockProducts();
    /// <summary>
    /// The KPIs are refreshed before the product list is reloaded.
    /// </summary>
    private void BtnRefreshStock_Click(object sender, RoutedEventArgs e) { RefreshStockKpis(); LoadStockProducts(); }

    // ==============================================================================
    // 3. VUE CATÉGORIES
    // ==============================================================================
    private void LoadStockCategories()
    {
        // Does nothing if the repository or the grid is not available yet.
        if (_productRepo == null || GridStockCategories == null) return;
        // The list is materialised once: the filters below narrow a copy, and the counters further
        // down use the full list.
        var all = _productRepo.GetCategories(false).ToList();
        // The "parent" radio keeps only top-level categories (no ParentId), the "sub" radio keeps
        // only subcategories, and otherwise everything is kept.
        var p = (RadioCatFilterParent?.IsChecked ?? false) ? all.Where(c => !c.ParentId.HasValue).ToList() :
                (RadioCatFilterSub?.IsChecked ?? false) ? all.Where(c => c.ParentId.HasValue).ToList() : all.ToList();

        var pf = CmbStockFilterParentCat?.SelectedValue;
        // Guid.Empty is the "all families" entry and applies no filter. Any other id keeps that
        // family and its direct children. Combined with the "sub" radio, this leaves only the
        // children.
        if (pf is Guid pid && pid != Guid.Empty) p = p.Where(c => c.Id == pid || c.ParentId == pid).ToList();

        var search = TxtSearchStockCategories?.Text?.Trim().ToLowerInvariant() ?? string.Empty;
        // The search is a case-insensitive substring match on either name or code, and a null code
        // counts as empty. For example, "boi" matches a category named "Boissons" or one coded
        // "BOI-01".
        if (!string.IsNullOrEmpty(search)) p = p.Where(c => c.Name.ToLowerInvariant().Contains(search) || (c.Code ?? string.Empty).ToLowerInvariant().Contains(search)).ToList();

        GridStockCategories.ItemsSource = p;
        // The counters ignore the radio, family and search filters, so they always show the totals
        // for all loaded categories.
        if (TxtStockParentCatsCount != null) TxtStockParentCatsCount.Text = all.Count(c => !c.ParentId.HasValue) + " Categories";
        if (TxtStockSubCatsCount != null) TxtStockSubCatsCount.Text = all.Count(c => c.ParentId.HasValue) + " Sous-categories";
        if (TxtStockTotalCatProducts != null) TxtStockTotalCatProducts.Text = all.Sum(c => c.ProductCount) + " Produits Lies";

        if (CmbStockFilterParentCat != null)
        {
            var parents = all.Where(c => !c.ParentId.HasValue).ToList();
            // A sentinel entry with Guid.Empty is put first, so the filter offers an "all
            // families" option.
            parents.Insert(0, new Category { Id = Guid.Empty, Name = "Toutes les familles" });
            // The selection is read before ItemsSource is replaced and set again afterwards.
            // The SelectionChanged events raised meanwhile are ignored by the handler.
            var currentSelection = CmbStockFilterParentCat.SelectedValue as Guid?;
            // Replacing ItemsSource and reselecting raises SelectionChanged. Without this flag,
            // the handler would call back into this method while it is still running.
            _refreshingParentCatFilter = true;
            try
            {
                CmbStockFilterParentCat.ItemsSource = parents;
                if (currentSelection.HasValue) CmbStockFilterParentCat.SelectedValue = currentSelection.Value;
            }
            finally { _refreshingParentCatFilter = false; }
        }
    }

    private void BtnNewCategory_Click(object sender, RoutedEventArgs e) => OpenCategoryModal(null);
    private void BtnNewSubCategory_Click(object sender, RoutedEventArgs e) => OpenCategoryModal(null, true);
    /// <summary>
    /// On a top-level row, the new subcategory goes under that row itself. On a subcategory row, it
    /// goes under the same parent as the row.
    /// </summary>
    private void BtnAddSubCategoryFromRow_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button btn && btn.DataContext is Category c)
            OpenCategoryModal(null, true, c.IsParentCategory ? c.Id : c.ParentId);
    }
    private void RadioCatFilter_Checked(object sender, RoutedEventArgs e) => LoadStockCategories();
    /// <summary>
    /// True only while LoadStockCategories rebuilds the family filter combo.
    /// </summary>
    private bool _refreshingParentCatFilter;
    private void CmbStockFilterParentCat_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (!_refreshingParentCatFilter) LoadStockCategories();
    }
    private void TxtSearchStockCategories_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e) => LoadStockCategories();
    private void BtnRefreshStockCategories_Click(object sender, RoutedEventArgs e) => LoadStockCategories();

    private void BtnEditCategory_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button btn && btn.DataContext is Category c) OpenCategoryModal(c);
    }

    /// <summary>
    /// Runs only after a Yes confirmation. It then reloads the category grid and the shared stock
    /// filters, which also list categories.
    /// </summary>
    private void BtnDeleteCategory_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button btn && btn.DataContext is Category c && MessageBox.Show($"Désactiver la catégorie '{c.Name}' ?", "Confirmation", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
        {
            _productRepo!.DeleteCategory(c.Id);
            LoadStockCategories();
            PopulateStockFilters();
        }
    }

    /// <summary>
    /// Prepares and shows the category modal. A null cat opens it in create mode, and isSubCategory
    /// with presetParentId chooses the type and preselects the parent.
    /// </summary>
    private void OpenCategoryModal(Category? cat, bool isSubCategory = false, Guid? presetParentId = null)
    {
        _editingCategory = cat;
        var all = _productRepo!.GetCategories(false).ToList();
        // Only top-level categories can be parents, and the category being edited is left out, so
        // it cannot be chosen as its own parent.
        var parents = all.Where(c => !c.ParentId.HasValue && (cat == null || c.Id != cat.Id)).ToList();
        if (CmbCatParent != null) CmbCatParent.ItemsSource = parents;

        // A new category is a subcategory only if requested. An existing one is a subcategory if
        // it already has a ParentId.
        bool willBeSub = isSubCategory || (cat != null && cat.ParentId.HasValue);
        if (RadioModalCatMain != null) RadioModalCatMain.IsChecked = !willBeSub;
        if (RadioModalCatSub != null) RadioModalCatSub.IsChecked = willBeSub;
        if (PanelCatParentSelector != null) PanelCatParentSelector.Visibility = willBeSub ? Visibility.Visible : Visibility.Collapsed;

        if (cat == null)
        {
            TxtCategoryModalTitle.Text = willBeSub ? "📂 Nouvelle Sous-Catégorie" : "📁 Nouvelle Catégorie Principale";
            // Suggests the next code from the current count, padded to three digits: with 4
            // subcategories the code is "SUB-005", and with 12 top-level categories it is
            // "CAT-013".
            TxtCatCode.Text = willBeSub ? $"SUB-{all.Count(c => c.ParentId.HasValue) + 1:D3}" : $"CAT-{parents.Count + 1:D3}";
            TxtCatName?.Clear();
            // A null presetParentId leaves the parent combo with no selection.
            if (CmbCatParent != null) CmbCatParent.SelectedValue = presetParentId;
            if (TxtCatIcon != null) TxtCatIcon.Text = willBeSub ? "📂" : "📁";
            if (TxtCatColor != null) TxtCatColor.Text = willBeSub ? "#0D9488" : "#0284C7";
            if (TxtCatSortOrder != null) TxtCatSortOrder.Text = "1";
            if (TxtCatImageUrl != null) TxtCatImageUrl.Text = "";
            if (ChkCatIsActive != null) ChkCatIsActive.IsChecked = true;
        }
        else
        {
            TxtCategoryModalTitle.Text = $"✏️ Modifier : {cat.Name}";
            TxtCatCode.Text = cat.Code;
            TxtCatName.Text = cat.Name;
            if (CmbCatParent != null) CmbCatParent.SelectedValue = cat.ParentId;
            if (TxtCatIcon != null) TxtCatIcon.Text = cat.Icon ?? "";
            // An existing category without a color is shown with the same default as a new main
            // category.
            if (TxtCatColor != null) TxtCatColor.Text = cat.Color ?? "#0284C7";
            if (TxtCatSortOrder != null) TxtCatSortOrder.Text = cat.SortOrder.ToString();
            if (TxtCatImageUrl != null) TxtCatImageUrl.Text = cat.ImageUrl ?? "";
            if (ChkCatIsActive != null) ChkCatIsActive.IsChecked = cat.IsActive;
        }

        ModalCategoryForm.Visibility = Visibility.Visible;
    }

    private void BtnCloseCategoryModal_Click(object sender, RoutedEventArgs e) => ModalCategoryForm.Visibility = Visibility.Collapsed;

    /// <summary>
    /// Shows the parent selector only while the "subcategory" option is checked.
    /// </summary>
    private void RadioModalCatType_Checked(object sender, RoutedEventArgs e)
    {
        if (PanelCatParentSelector == null) return;
        bool isSub = RadioModalCatSub?.IsChecked ?? false;
        PanelCatParentSelector.Visibility = isSub ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Stores the chosen file's full path as the image value. A failure while showing the dialog is
    /// reported in a message box.
    /// </summary>
    private void BtnBrowseCatImage_Click(object sender, RoutedEventArgs e)
    {
        try {
            var dlg = new Microsoft.Win32.OpenFileDialog { Filter = "Images (*.png;*.jpg;*.jpeg;*.webp)|*.png;*.jpg;*.jpeg;*.webp|Tous les fichiers (*.*)|*.*", Title = "Sélectionner l'image de la catégorie" };
            if (dlg.ShowDialog() == true) { if (TxtCatImageUrl != null) TxtCatImageUrl.Text = dlg.FileName; }
        } catch (Exception ex) { MessageBox.Show("Erreur sélection image : " + ex.Message, "Erreur", MessageBoxButton.OK, MessageBoxImage.Error); }
    }

    /// <summary>
    /// Saves the modal's fields. A blank name stops the save with a warning and keeps the modal
    /// open.
    /// </summary>
    private void BtnSaveCategoryModal_Click(object sender, RoutedEventArgs e)
    {
        string name = TxtCatName.Text.Trim();
        if (string.IsNullOrWhiteSpace(name)) { MessageBox.Show("Veuillez saisir le nom de la catégorie.", "Validation", MessageBoxButton.OK, MessageBoxImage.Warning); return; }

        // When editing, the fields are written onto the same object held in _editingCategory.
        // Otherwise a new category gets a fresh id and the current tenant.
        var cat = _editingCategory ?? new Category { Id = Guid.NewGuid(), TenantId = _tenantId };
        // A blank code field falls back to "CAT".
        cat.Code = string.IsNullOrWhiteSpace(TxtCatCode.Text) ? "CAT" : TxtCatCode.Text.Trim();
        cat.Name = name;
        // ParentId is read from the combo only when "subcategory" is checked.
        cat.ParentId = (RadioModalCatSub?.IsChecked ?? false) ? CmbCatParent.SelectedValue as Guid? : null;
        cat.Icon = TxtCatIcon.Text.Trim();
        cat.Color = TxtCatColor.Text.Trim();
        // A sort order that is not an integer (for example "abc") or is missing is saved as 0.
        cat.SortOrder = int.TryParse(TxtCatSortOrder?.Text, out int ord) ? ord : 0;
        // An unchecked or missing checkbox saves the category as inactive.
        cat.IsActive = ChkCatIsActive?.IsChecked ?? false;
        cat.ImageUrl = TxtCatImageUrl?.Text?.Trim();

        // The modal closes, and the grid and filters reload, only after SaveCategory returns.
        _productRepo!.SaveCategory(cat);
        MessageBox.Show($"Catégorie '{cat.Name}' enregistrée avec succès !", "Succés", MessageBoxButton.OK, MessageBoxImage.Information);
        ModalCategoryForm.Visibility = Visibility.Collapsed;
        LoadStockCategories();
        PopulateStockFilters();

        // Rebuilds the product form's category combos and selects the saved category there. For a
        // subcategory, its parent goes in the main combo and the subcategory itself in the sub
        // combo. For a main category, its active children fill the sub combo with nothing
        // selected.
        if (CmbProdCategory != null)
        {
            var all = _productRepo.GetCategories(false).ToList();
            var parents = all.Where(c => !c.ParentId.HasValue).ToList();
            CmbProdCategory.ItemsSource = parents;
            if (cat.ParentId.HasValue)
            {
                CmbProdCategory.SelectedValue = cat.ParentId.Value;
                // Only active children are listed in the product form's sub combo.
                var children = all.Where(c => c.ParentId == cat.ParentId.Value && c.IsActive).ToList();
                if (CmbProdSubCategory != null) { CmbProdSubCategory.ItemsSource = children; CmbProdSubCategory.SelectedValue = cat.Id; }
            }
            else
            {
                CmbProdCategory.SelectedValue = cat.Id;
                var children = all.Where(c => c.ParentId == cat.Id && c.IsActive).ToList();
                if (CmbProdSubCategory != null) { CmbProdSubCategory.ItemsSource = children; CmbProdSubCategory.SelectedItem = null; }
            }
        }
    }

    // ==============================================================================
    // 4. VUE MARQUES
    // ==============================================================================
    private void LoadStockBrands()
    {
        // Loads brands into the grid, and does nothing until the repository and the grid exist.
        if (_productRepo == null || GridStockBrands == null) return;
        GridStockBrands.ItemsSource = _productRepo.GetBrands(false).ToList();
    }

    private void BtnNewBrand_Click(object sender, RoutedEventArgs e) => OpenBrandModal(null);

    private void BtnEditBrand_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button btn && btn.DataContext is Brand b) OpenBrandModal(b);
    }

    /// <summary>
    /// Runs only after a Yes confirmation. Unlike category deletion, it reloads only the brand grid
    /// and does not call PopulateStockFilters.
    /// </summary>
    private void BtnDeleteBrand_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button btn && btn.DataContext is Brand b && MessageBox.Show($"Désactiver la marque '{b.Name}' ?", "Confirmation", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
        {
            _productRepo!.DeleteBrand(b.Id);
            LoadStockBrands();
        }
    }
}
