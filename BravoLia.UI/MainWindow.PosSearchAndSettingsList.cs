/*
 * Drives the point-of-sale product and customer search boxes, the sync status badge and the
 * settings category list of the main window. Each edit in the product box filters the in-memory
 * catalogue into suggestions, and a product goes straight into the cart when the text equals its
 * barcode or SKU. Enter in that box falls back from an exact code, to the repository search, to a
 * name match. Both suggestion lists share one keyboard pattern: the text box's preview handler
 * moves the highlight, and Enter or a mouse click confirms it. Opening settings requires the admin
 * flag, then builds category view models, makes sure two fixed categories exist, and filters them
 * by level and text.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using BravoLia.Core.Models;
using Microsoft.Win32;

namespace BravoLia.UI;

public partial class MainWindow
{
    /// <summary>
    /// Runs on every edit. Empty or whitespace text hides the panel and only refreshes the product
    /// grid. Otherwise matching is a case-insensitive substring test on name, barcode or SKU over
    /// _allProducts, keeping the first 12 hits in catalogue order.
    /// </summary>
    private void TxtSearch_TextChanged(object sender, TextChangedEventArgs e)
    {
        var query = TxtSearch?.Text?.Trim() ?? "";
        if (string.IsNullOrWhiteSpace(query))
        {
            if (PanelPosProductSuggestions != null) PanelPosProductSuggestions.Visibility = Visibility.Collapsed;
            FilterProducts();
            return;
        }

        var queryLower = query.ToLowerInvariant();
        var results = _allProducts
            .Where(p => (p.Name != null && p.Name.ToLowerInvariant().Contains(queryLower)) ||
                        (p.Barcode != null && p.Barcode.ToLowerInvariant().Contains(queryLower)) ||
                        (p.Sku != null && p.Sku.ToLowerInvariant().Contains(queryLower)))
            .Take(12)
            .ToList();

        // CODE-BARRES / SKU EXACT : déclencher AUTOMATIQUEMENT l'ajout en caisse dès que la valeur saisie (ou scannée) correspond exactement à un barcode ou un SKU
        // Requiert une longueur d'au moins 5 caractères sans espaces pour éviter les faux positifs au tapotage manuel
        if (query.Length >= 5 && !query.Contains(' '))
        {
            // The comparison ignores case, so a scanned "abc123" matches a stored "ABC123".
            // string.Equals also accepts products whose Barcode or Sku is null. For example,
            // "12345" is checked here, while "1234" or "12 345" only produce suggestions.
            var exactMatchProduct = _allProducts.FirstOrDefault(p => 
                string.Equals(p.Barcode, query, StringComparison.OrdinalIgnoreCase) || 
                string.Equals(p.Sku, query, StringComparison.OrdinalIgnoreCase));

            if (exactMatchProduct != null)
            {
                // Masquer le panneau des suggestions
                if (PanelPosProductSuggestions != null) PanelPosProductSuggestions.Visibility = Visibility.Collapsed;
                
                // AJOUTER AUTOMATIQUEMENT au panier
                AddProductToCart(exactMatchProduct);

                // Vider le champ de recherche immédiatement, avant la touche Entrée du scanner
                TxtSearch?.Clear();
                
                // Returning skips the suggestion list and FilterProducts. The Clear call above
                // raises TextChanged again with empty text, and that pass hides the panel and
                // refreshes the grid through the first branch.
                return;
            }
        }

        // Each named control is null-checked before use, so the handler does nothing to a control
        // that is not yet assigned.
        if (PanelPosProductSuggestions != null && ListPosProductSuggestions != null)
        {
            ListPosProductSuggestions.ItemsSource = results;
            // The panel stays visible only while at least one product matches.
            PanelPosProductSuggestions.Visibility = results.Any() ? Visibility.Visible : Visibility.Collapsed;
        }

        FilterProducts();
    }

    /// <summary>
    /// Runs in the preview phase, so the arrow keys, Escape and Enter are acted on before the text
    /// box itself sees them, and only while the panel is visible. Down wraps from the last item to
    /// 0, and from no selection (-1) it also goes to 0. Up from 0 or -1 goes to the last item. With
    /// three items, Down at index 2 gives 0, and Up at index 0 gives 2.
    /// </summary>
    private void TxtSearch_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (PanelPosProductSuggestions != null && PanelPosProductSuggestions.Visibility == Visibility.Visible && ListPosProductSuggestions != null)
        {
            if (e.Key == Key.Down)
            {
                if (ListPosProductSuggestions.SelectedIndex < ListPosProductSuggestions.Items.Count - 1)
                    ListPosProductSuggestions.SelectedIndex++;
                else
                    ListPosProductSuggestions.SelectedIndex = 0;
                e.Handled = true;
            }
            else if (e.Key == Key.Up)
            {
                if (ListPosProductSuggestions.SelectedIndex > 0)
                    ListPosProductSuggestions.SelectedIndex--;
                else
                    ListPosProductSuggestions.SelectedIndex = ListPosProductSuggestions.Items.Count - 1;
                e.Handled = true;
            }
            else if (e.Key == Key.Escape)
            {
                PanelPosProductSuggestions.Visibility = Visibility.Collapsed;
                e.Handled = true;
            }
            else if (e.Key == Key.Enter)
            {
                // When no item is highlighted, Enter is left unhandled and passes on to the normal
                // KeyDown handling of the box.
                if (ListPosProductSuggestions.SelectedItem is Product p)
                {
                    AddProductToCart(p);
                    TxtSearch.Clear();
                    PanelPosProductSuggestions.Visibility = Visibility.Collapsed;
                    e.Handled = true;
                }
            }
        }
    }

    private void BtnCloseProductSuggestions_Click(object sender, RoutedEventArgs e)
    {
        if (PanelPosProductSuggestions != null) PanelPosProductSuggestions.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Only a selection made with the mouse adds the product. Selection changes made with the arrow
    /// keys only move the highlight; Enter adds the highlighted item.
    /// </summary>
    private void ListPosProductSuggestions_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Setting ItemsSource or SelectedIndex from the search box also raises this event, and
        // with the left button up those changes are ignored. Focus is then handed back to
        // TxtSearch so the next scan lands there.
        if (Mouse.LeftButton == MouseButtonState.Pressed && ListPosProductSuggestions.SelectedItem is Product p)
        {
            AddProductToCart(p);
            TxtSearch.Clear();
            if (PanelPosProductSuggestions != null) PanelPosProductSuggestions.Visibility = Visibility.Collapsed;
            TxtSearch.Focus();
        }
    }

    /// <summary>
    /// Covers Enter when the list itself has keyboard focus, with the same result as Enter in the
    /// search box.
    /// </summary>
    private void ListPosProductSuggestions_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            if (ListPosProductSuggestions.SelectedItem is Product p)
            {
                AddProductToCart(p);
                TxtSearch.Clear();
                if (PanelPosProductSuggestions != null) PanelPosProductSuggestions.Visibility = Visibility.Collapsed;
                TxtSearch.Focus();
                e.Handled = true;
            }
        }
    }

    /// <summary>
    /// Rereads every customer from _customerService on each edit. Name and code match
    /// case-insensitively, while phone and tax id use a case-sensitive substring test on the
    /// trimmed query. At most 8 customers are kept.
    /// </summary>
    private void TxtPosCustomerSearch_TextChanged(object sender, TextChangedEventArgs e)
    {
        var query = TxtPosCustomerSearch?.Text?.Trim() ?? "";
        if (string.IsNullOrWhiteSpace(query))
        {
            if (PopupPosCustomerSuggestions != null) PopupPosCustomerSuggestions.IsOpen = false;
            return;
        }

        var queryLower = query.ToLowerInvariant();
        var results = _customerService.GetCustomers()
            .Where(c => (c.Name != null && c.Name.ToLowerInvariant().Contains(queryLower)) ||
                        (c.Phone != null && c.Phone.Contains(query)) ||
                        (c.Code != null && c.Code.ToLowerInvariant().Contains(queryLower)) ||
                        (c.TaxId != null && c.TaxId.Contains(query)))
            .Take(8)
            .ToList();

        if (PopupPosCustomerSuggestions != null && ListPosCustomerSuggestions != null)
        {
            ListPosCustomerSuggestions.ItemsSource = results;
            // The popup opens only when something matches and closes as soon as nothing does.
            PopupPosCustomerSuggestions.IsOpen = results.Any();
        }
    }

    /// <summary>
    /// Uses the same wrap-around arrow navigation as the product list, active only while the popup
    /// is open.
    /// </summary>
    private void TxtPosCustomerSearch_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (PopupPosCustomerSuggestions != null && PopupPosCustomerSuggestions.IsOpen && ListPosCustomerSuggestions != null)
        {
            if (e.Key == Key.Down)
            {
                if (ListPosCustomerSuggestions.SelectedIndex < ListPosCustomerSuggestions.Items.Count - 1)
                    ListPosCustomerSuggestions.SelectedIndex++;
                else
                    ListPosCustomerSuggestions.SelectedIndex = 0;
                e.Handled = true;
            }
            else if (e.Key == Key.Up)
            {
                if (ListPosCustomerSuggestions.SelectedIndex > 0)
                    ListPosCustomerSuggestions.SelectedIndex--;
                else
                    ListPosCustomerSuggestions.SelectedIndex = ListPosCustomerSuggestions.Items.Count - 1;
                e.Handled = true;
            }
            else if (e.Key == Key.Escape)
            {
                PopupPosCustomerSuggestions.IsOpen = false;
                e.Handled = true;
            }
            else if (e.Key == Key.Enter)
            {
                if (ListPosCustomerSuggestions.SelectedItem is Customer c)
                {
                    // SetPosCustomer attaches the chosen customer to the sale, and then the box is
                    // emptied, which also closes the popup through the empty-text branch.
                    SetPosCustomer(c);
                    TxtPosCustomerSearch.Clear();
                    PopupPosCustomerSuggestions.IsOpen = false;
                    e.Handled = true;
                }
            }
        }
    }

    /// <summary>
    /// Only a selection made with the mouse sets the sale customer. Moving through the list with the
    /// arrow keys only moves the highlight; Enter confirms it.
    /// </summary>
    private void ListPosCustomerSuggestions_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // The left-button test separates real clicks from selection changes made by the arrow keys
        // or by replacing ItemsSource. Unlike the product list, this path does not move focus back
        // to the box.
        if (Mouse.LeftButton == MouseButtonState.Pressed && ListPosCustomerSuggestions.SelectedItem is Customer c)
        {
            SetPosCustomer(c);
            TxtPosCustomerSearch.Clear();
            if (PopupPosCustomerSuggestions != null) PopupPosCustomerSuggestions.IsOpen = false;
        }
    }

    private void ListPosCustomerSuggestions_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            if (ListPosCustomerSuggestions.SelectedItem is Customer c)
            {
                SetPosCustomer(c);
                TxtPosCustomerSearch.Clear();
                if (PopupPosCustomerSuggestions != null) PopupPosCustomerSuggestions.IsOpen = false;
                TxtPosCustomerSearch.Focus();
                e.Handled = true;
            }
        }
    }

    /// <summary>
    /// Focusing the box and selecting all its text makes a scanner's next input replace the old
    /// text instead of appending to it.
    /// </summary>
    private void BtnPosBarcodeScan_Click(object sender, RoutedEventArgs e)
    {
        TxtSearch.Focus();
        TxtSearch.SelectAll();
    }

    /// <summary>
    /// Empties the box, hides the suggestions and refreshes the grid.
    /// </summary>
    private void BtnClearSearch_Click(object sender, RoutedEventArgs e)
    {
        TxtSearch.Clear();
        if (PanelPosProductSuggestions != null) PanelPosProductSuggestions.Visibility = Visibility.Collapsed;
        FilterProducts();
    }

    /// <summary>
    /// On Enter, the lookup tries three sources in order: an exact barcode or SKU in memory, then
    /// the first result of _productRepo.SearchProducts for this store, then the first product whose
    /// name contains the text. For example, "cola" is not a code, so it goes to the repository. If
    /// that returns nothing, the first product named like "Cola 33cl" is used.
    /// </summary>
    private void TxtSearch_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            var query = TxtSearch.Text.Trim();
            if (!string.IsNullOrEmpty(query))
            {
                // 1. Exact Match Barcode / SKU dans le catalogue local en RAM
                var exactMatch = _allProducts.FirstOrDefault(p => 
                    (p.Barcode != null && p.Barcode.Equals(query, StringComparison.OrdinalIgnoreCase)) || 
                    (p.Sku != null && p.Sku.Equals(query, StringComparison.OrdinalIgnoreCase)));

                if (exactMatch == null)
                {
                    // Vérification dans SQLite directement si non chargé en RAM
                    var dbResults = _productRepo.SearchProducts(query, _storeId).ToList();
                    // The first repository result is taken whatever kind of match the repository
                    // made.
                    exactMatch = dbResults.FirstOrDefault();
                }

                // 2. Correspondance partielle du Nom dans le catalogue local
                if (exactMatch == null)
                {
                    exactMatch = _allProducts.FirstOrDefault(p => p.Name != null && 
                        p.Name.Contains(query, StringComparison.OrdinalIgnoreCase));
                }

                if (exactMatch != null)
                {
                    AddProductToCart(exactMatch);
                    TxtSearch.Clear();
                    if (PanelPosProductSuggestions != null) PanelPosProductSuggestions.Visibility = Visibility.Collapsed;
                    TxtSearch.Focus();
                    // Totals are recalculated right after the product is added.
                    UpdateTotals();
                    e.Handled = true;
                }
                else
                {
                    // Article introuvable : MessageBox informatif + SelectAll prêt pour le bip suivant
                    System.Windows.MessageBox.Show($"⚠️ Code-barres ou article « {query} » introuvable.", "Article Inconnu", MessageBoxButton.OK, MessageBoxImage.Warning);
                    // Selecting the text means a new scan overwrites the unknown code.
                    TxtSearch.SelectAll();
                    e.Handled = true;
                }
            }
            else
            {
                // Valider/relancer la recherche de produit si saisie vide
                FilterProducts();
            }
        }
    }

    private void BtnSearch_Click(object sender, RoutedEventArgs e)
    {
        FilterProducts();
    }

    /// <summary>
    /// Flips the client's online flag by hand and redraws the badge straight away.
    /// </summary>
    private void BtnSyncBadge_Click(object sender, RoutedEventArgs e)
    {
        _cloudClient.SetOnlineStatus(!_cloudClient.IsOnline);
        RefreshSyncStatus();
    }

    /// <summary>
    /// Shows one of three states. When offline, it shows the pending count in amber. When online
    /// with pending items, it shows the count in blue. When online with none pending, it shows "En
    /// Ligne" in green. The count is read from _syncRepo on each call, and nothing is drawn if
    /// either dependency is null.
    /// </summary>
    private void RefreshSyncStatus()
    {
        if (_syncRepo == null || _cloudClient == null) return;
        var pending = _syncRepo.GetPendingCount();

        if (!_cloudClient.IsOnline)
        {
            TxtSyncIcon.Text = "\ue2b4"; // WiFiOff 
            TxtSyncText.Text = $"Hors Ligne ({pending})";
            TxtSyncText.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(217, 119, 6)); // Orange Amber
        }
        else
        {
            if (pending > 0)
            {
                TxtSyncIcon.Text = "\ue895"; // RefreshCcw / Syncing
                TxtSyncText.Text = $"Synchro ({pending})";
                TxtSyncText.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(37, 99, 235)); // Blue Premium
            }
            else
            {
                TxtSyncIcon.Text = "\ue2c3"; // CheckCircle
                TxtSyncText.Text = "En Ligne";
                TxtSyncText.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(5, 150, 105)); // Green Success
            }
        }
    }

    private void NavParametres_Click(object sender, RoutedEventArgs e)
    {
        // Non-admin users get a warning, and the current view stays as it is.
        if (!IsSuperOrAdmin)
        {
            System.Windows.MessageBox.Show("Accès réservé exclusivement aux administrateurs.", "Accès Restreint", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // Other views are hidden before settings are shown. Categories are reloaded each time the
        // view opens, and the theme is applied last, after the list has been filled.
        HideAllViews();
        ViewSettings.Visibility = Visibility.Visible;
        LoadSettingsCategories();
        ApplyThemeToLogicalTree(ViewSettings, _isLightMode);
    }

    /// <summary>
    /// Rebuilds _allSettingCategories from _settingsService on each call by copying every category
    /// into a view model. Nothing happens when the service is null.
    /// </summary>
    private void LoadSettingsCategories()
    {
        if (_settingsService == null) return;
        
        var actualCategories = _settingsService.GetCategories().ToList();
        _allSettingCategories = actualCategories.Select(c => new SettingCategoryViewModel
        {
            Id = c.Id,
            Code = c.Code,
            Title = c.Title,
            Description = c.Description,
            Icon = c.Icon,
            Level = c.Level,
            SortOrder = c.SortOrder,
            IsActive = c.IsActive
        }).ToList();
        
        // Injecter le tout premier onglet virtuel "Métier Adaptatif" avec l'ID correct "33333333-3333-3333-3333-333333333333"
        var profilTab = _allSettingCategories.FirstOrDefault(c => c.Code == "BUSINESS_PROFILE");
        // A missing profile category is inserted with a fixed id. An existing one has its level,
        // sort order, title and icon overwritten, so at level 1 it sorts ahead of any category
        // with a higher sort order.
        if (profilTab == null)
        {
            profilTab = new SettingCategoryViewModel
            {
                Id = Guid.Parse("33333333-3333-3333-3333-333333333333"),
                Code = "BUSINESS_PROFILE",
                Title = "00. Moteur Métier Adaptatif (15 Secteurs)",
                Description = "15 profils commerce intelligents : Restauration, Prêt-à-porter, Électroménager, Coiffure, etc.",
                Icon = "🏢",
                Level = 1,
                SortOrder = 0,
                IsActive = true
            };
            _allSettingCategories.Insert(0, profilTab);
        }
        else
        {
            profilTab.Level = 1;
            profilTab.SortOrder = 0;
            profilTab.Title = "00. Moteur Métier Adaptatif (15 Secteurs)";
            profilTab.Icon = "🏢";
        }
        
        // Garantir l'existence des onglets de facturation et intégrations (EINVOICE) pour TTN e-Invoicing
        var einvoiceTab = _allSettingCategories.FirstOrDefault(c => c.Code == "EINVOICE");
        // The e-invoicing category is added only when missing, and one returned by the service is
        // kept unchanged. Where it sits in the list does not matter, because the filter sorts
        // every category.
        if (einvoiceTab == null)
        {
            einvoiceTab = new SettingCategoryViewModel
            {
                Id = Guid.Parse("77777777-7777-7777-7777-777777777777"),
                Code = "EINVOICE",
                Title = "32. Facturation Électronique TTN",
                Description = "Conformité TEIF 2.0, signature DigiGo/PKCS#12, connecteurs WebService TTN, archivage légal",
                Icon = "⚡",
                Level = 2,
                SortOrder = 32,
                IsActive = true
            };
            _allSettingCategories.Add(einvoiceTab);
        }
        
        FilterSettingCategories();

        // The first category is selected only when nothing is selected yet.
        if (ListSettingCategories.SelectedItem == null && ListSettingCategories.Items.Count > 0)
        {
            ListSettingCategories.SelectedIndex = 0;
        }
    }

    /// <summary>
    /// A level filter of 0 shows all levels. The text is matched in lower case against title,
    /// description and code, and the result is ordered by level, then sort order. For example,
    /// level 2 with "fact" keeps only level-2 categories whose title, description or code contains
    /// "fact".
    /// </summary>
    private void FilterSettingCategories()
    {
        var query = TxtSearchSettings?.Text?.Trim()?.ToLowerInvariant() ?? "";
        var filtered = _allSettingCategories.Where(c => 
            (_currentLevelFilter == 0 || c.Level == _currentLevelFilter) &&
            (string.IsNullOrEmpty(query) || c.Title.ToLowerInvariant().Contains(query) || c.Description.ToLowerInvariant().Contains(query) || c.Code.ToLowerInvariant().Contains(query))
        ).OrderBy(c => c.Level).ThenBy(c => c.SortOrder).ToList();
        
        ListSettingCategories.ItemsSource = filtered;
    }
}
