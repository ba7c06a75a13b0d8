/*
 * Turns a choice in the search results into navigation and handles the level filter buttons.
 * Setting, user, role and company results clear the search box, which through
 * TxtSearchSettings_TextChanged brings the category list back. They then select a category, whose
 * own selection handler opens the panel. Customer and product results switch the main view and put
 * the item's name into that view's search box, and supplier results only switch the view. Level
 * buttons store their numeric Tag in _currentLevelFilter, restyle the five buttons and re-filter
 * the categories.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace BravoLia.UI
{
    public partial class MainWindow
    {
        private void ListSettingsSearchResults_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (ListSettingsSearchResults?.SelectedItem is GlobalSearchResultItem item)
            {
                string targetModule = item.TargetModule;
                // Results whose TargetModule matches no case do nothing, and the search stays as
                // it is.
                switch (targetModule)
                {
                    case "SETTING_CATEGORY":
                        if (item.TargetData is SettingCategoryViewModel cat)
                        {
                            // Effacer la recherche pour sortir du mode results
                            TxtSearchSettings.Text = "";
                            // Sélectionner dans la liste des catégories
                            ListSettingCategories.SelectedItem = _allSettingCategories.FirstOrDefault(c => c.Id == cat.Id);
                        }
                        break;

                    case "USER":
                    case "ROLE":
                        TxtSearchSettings.Text = "";
                        // User and role results both open the first category whose code equals
                        // "SETT_USERS" or contains "USER", or whose title contains "Utilisateur"
                        // (case-sensitive). The specific user or role is not preselected. When
                        // nothing matches, the search is still cleared but no category changes.
                        var userSec = _allSettingCategories.FirstOrDefault(c => c.Code == "SETT_USERS" || c.Code.Contains("USER") || c.Title.Contains("Utilisateur"));
                        if (userSec != null)
                        {
                            ListSettingCategories.SelectedItem = userSec;
                        }
                        break;

                    case "CUSTOMER":
                        TxtSearchSettings.Text = "";
                        // All main views are hidden before the target is shown, so only one stays
                        // visible.
                        HideAllViews();
                        ViewCustomers.Visibility = Visibility.Visible;
                        if (item.TargetData is Core.Models.Customer cust && TxtSearchCustomers != null)
                        {
                            TxtSearchCustomers.Text = cust.Name;
                        }
                        break;

                    case "PRODUCT":
                        TxtSearchSettings.Text = "";
                        HideAllViews();
                        ViewStock.Visibility = Visibility.Visible;
                        if (item.TargetData is Core.Models.Product prod && TxtSearchStock != null)
                        {
                            TxtSearchStock.Text = prod.Name;
                        }
                        break;

                    case "SUPPLIER":
                        TxtSearchSettings.Text = "";
                        HideAllViews();
                        // Supplier results carry no filter text and only open the purchases view.
                        ViewPurchases.Visibility = Visibility.Visible;
                        break;

                    case "BUSINESS_PROFILE":
                    case "SECTORS":
                    case "BUSINESS_SECTOR":
                        LoadBusinessProfileSettings();
                        // This branch opens the business-profile panel directly, without clearing
                        // the search or changing the category selection.
                        if (PanelSetBusinessProfile != null) PanelSetBusinessProfile.Visibility = Visibility.Visible;
                        break;

                    case "COMPANY":
                        TxtSearchSettings.Text = "";
                        // The company category is found by the code "SETT_COMPANY", by a code
                        // containing "COMP", or by a title containing "Entreprise".
                        var compSec = _allSettingCategories.FirstOrDefault(c => c.Code == "SETT_COMPANY" || c.Code.Contains("COMP") || c.Title.Contains("Entreprise"));
                        if (compSec != null) ListSettingCategories.SelectedItem = compSec;
                        break;
                }
            }
        }
        /// <summary>
        /// A missing Tag or one that is not an integer is ignored, so the filter and the button
        /// styles stay unchanged.
        /// </summary>
        private void BtnFilterLevel_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.Tag != null)
            {
                if (int.TryParse(btn.Tag.ToString(), out int level))
                {
                    // The new level is stored before the re-filter below runs.
                    _currentLevelFilter = level;

                    // Mettre à jour le design des boutons de filtre (Active state)
                    BtnFilterAllLevels.Background = new SolidColorBrush(Color.FromRgb(51, 65, 85));      // Slate-700
                    BtnFilterLvl1.Background = new SolidColorBrush(Color.FromRgb(51, 65, 85));
                    BtnFilterLvl2.Background = new SolidColorBrush(Color.FromRgb(51, 65, 85));
                    BtnFilterLvl3.Background = new SolidColorBrush(Color.FromRgb(51, 65, 85));
                    BtnFilterLvl4.Background = new SolidColorBrush(Color.FromRgb(51, 65, 85));

                    // After all five buttons are reset to the neutral color, only the clicked
                    // button is highlighted.
                    btn.Background = new SolidColorBrush(Color.FromRgb(59, 130, 246));                  // Blue-500
                    btn.Foreground = Brushes.White;

                    FilterSettingCategories();
                }
            }
        }
    }
}
