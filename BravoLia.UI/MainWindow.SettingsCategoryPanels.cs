/*
 * Responds to a choice in the settings category list by filling the header and showing the panel
 * that belongs to the category. Every selection first collapses all known panels. It then maps the
 * category Code to a loader method and its panel, running the loader before the panel becomes
 * visible. Documentation codes leave the settings view instead. Codes that match nothing are
 * checked by title for network wording, and otherwise open a generic panel built from the code.
 * Afterwards the current theme is reapplied to the whole settings view, so controls created by the
 * loaders follow light or dark mode.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace BravoLia.UI
{
    public partial class MainWindow
    {
        /// <summary>
        /// A cleared selection or any item that is not a SettingCategoryViewModel returns at once,
        /// leaving the panel that was already showing in place.
        /// </summary>
        private void ListSettingCategories_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // On exige la sélection d'une catégorie de paramètre
            if (!(ListSettingCategories.SelectedItem is SettingCategoryViewModel cat))
            {
                return;
            }

            // The chosen category is remembered in _selectedSettingCategory before any panel work.
            _selectedSettingCategory = cat;
            TxtSettingsCategoryTitle.Text = cat.Title;
            TxtSettingsCategoryDesc.Text = cat.Description;
            TxtSettingsCategoryLevel.Text = cat.LevelLabel;
            // LevelColor must be text that BrushConverter can parse, such as "#2563EB" or a named
            // color. An unparseable value throws here, before any panel is collapsed.
            BadgeSettingsCategoryLevel.Background = (SolidColorBrush)new BrushConverter().ConvertFromString(cat.LevelColor);

            // Masquer tous les panneaux de paramètres d'abord
            PanelSetCompany.Visibility = Visibility.Collapsed;
            PanelSetUsers.Visibility = Visibility.Collapsed;
            PanelSetRoles.Visibility = Visibility.Collapsed;
            PanelSetTaxes.Visibility = Visibility.Collapsed;
            PanelSetPayments.Visibility = Visibility.Collapsed;
            PanelSetSequences.Visibility = Visibility.Collapsed;
            PanelSetPrinters.Visibility = Visibility.Collapsed;
            PanelSetSecurity.Visibility = Visibility.Collapsed;
            PanelSetAudit.Visibility = Visibility.Collapsed;
            PanelSetBackup.Visibility = Visibility.Collapsed;
            PanelSetFeatures.Visibility = Visibility.Collapsed;
            PanelSetMaintenance.Visibility = Visibility.Collapsed;
            // Panels used without a null check are expected to exist in the window's markup. The
            // guarded ones may be absent, in which case their show and hide steps are skipped.
            if (PanelSetBusinessProfile != null) PanelSetBusinessProfile.Visibility = Visibility.Collapsed;
            PanelSetLicence.Visibility = Visibility.Collapsed;
            if (PanelSetKiosk != null) PanelSetKiosk.Visibility = Visibility.Collapsed;
            if (PanelSetNetwork != null) PanelSetNetwork.Visibility = Visibility.Collapsed;
            if (PanelSetCustomerDisplay != null) PanelSetCustomerDisplay.Visibility = Visibility.Collapsed;
            if (PanelSetDisplay != null) PanelSetDisplay.Visibility = Visibility.Collapsed;
            if (PanelSetLanguage != null) PanelSetLanguage.Visibility = Visibility.Collapsed;
            if (PanelSetEInvoice != null) PanelSetEInvoice.Visibility = Visibility.Collapsed;
            PanelSetGeneric.Visibility = Visibility.Collapsed;

            string code = cat.Code;
            switch (code)
            {
                case "DOCUMENTATION":
                case "DOCS":
                case "HELP":
                    // Documentation codes hand off to the documentation view and return early. All
                    // settings panels stay collapsed and the theme sync at the end is skipped.
                    NavDocumentation_Click(this, null);
                    return;

                case "BUSINESS_PROFILE":
                case "BUSINESS_SECTOR":
                case "SECTORS":
                    LoadBusinessProfileSettings();
                    if (PanelSetBusinessProfile != null) PanelSetBusinessProfile.Visibility = Visibility.Visible;
                    break;

                case "COMPANY":
                    LoadCompanySettings();
                    PanelSetCompany.Visibility = Visibility.Visible;
                    break;

                // USERS and ROLES share PanelSetUsers. Each one checks its own tab radio button,
                // shows its own sub-panel and hides the other two before loading its data.
                case "USERS":
                    if (RadioTabUsersList != null) RadioTabUsersList.IsChecked = true;
                    if (PanelSubUsersList != null) PanelSubUsersList.Visibility = Visibility.Visible;
                    if (PanelSubRolesPermissions != null) PanelSubRolesPermissions.Visibility = Visibility.Collapsed;
                    if (PanelSubLoginHistory != null) PanelSubLoginHistory.Visibility = Visibility.Collapsed;
                    LoadUsersSettings();
                    PanelSetUsers.Visibility = Visibility.Visible;
                    break;

                case "ROLES":
                    if (RadioTabRolesPermissions != null) RadioTabRolesPermissions.IsChecked = true;
                    if (PanelSubUsersList != null) PanelSubUsersList.Visibility = Visibility.Collapsed;
                    if (PanelSubRolesPermissions != null) PanelSubRolesPermissions.Visibility = Visibility.Visible;
                    if (PanelSubLoginHistory != null) PanelSubLoginHistory.Visibility = Visibility.Collapsed;
                    LoadRolesSettings();
                    PanelSetUsers.Visibility = Visibility.Visible;
                    break;

                case "TAXES":
                    LoadTaxesSettings();
                    PanelSetTaxes.Visibility = Visibility.Visible;
                    break;

                case "PAYMENTS":
                    LoadPaymentsSettings();
                    PanelSetPayments.Visibility = Visibility.Visible;
                    break;

                case "NUMBERING":
                    LoadSequencesSettings();
                    PanelSetSequences.Visibility = Visibility.Visible;
                    break;

                case "PRINTERS":
                    LoadPrintersSettings();
                    PanelSetPrinters.Visibility = Visibility.Visible;
                    break;

                case "SECURITY":
                    LoadSecuritySettings();
                    PanelSetSecurity.Visibility = Visibility.Visible;
                    break;

                case "AUDIT":
                    LoadAuditSettings();
                    PanelSetAudit.Visibility = Visibility.Visible;
                    break;

                case "BACKUP":
                    LoadBackupSettings();
                    PanelSetBackup.Visibility = Visibility.Visible;
                    break;

                case "FEATURES":
                    LoadFeatureFlagsSettings();
                    PanelSetFeatures.Visibility = Visibility.Visible;
                    break;

                case "LANGUAGE":
                case "LOCALIZATION":
                    LoadLanguageSettings();
                    if (PanelSetLanguage != null) PanelSetLanguage.Visibility = Visibility.Visible;
                    break;

                case "DISPLAY":
                case "AFFICHAGE":
                case "APPEARANCE":
                    LoadDisplayMenuVisibilitySettings();
                    if (PanelSetDisplay != null) PanelSetDisplay.Visibility = Visibility.Visible;
                    break;

                case "LICENSE":
                    LoadLicenseSettings();
                    PanelSetLicence.Visibility = Visibility.Visible;
                    break;

                case "MAINTENANCE":
                    // Maintenance loads no data; it only resets the status line before the panel
                    // appears.
                    TxtMaintResult.Text = "Statut : Prêt à exécuter des opérations d'optimisation SQLite";
                    PanelSetMaintenance.Visibility = Visibility.Visible;
                    break;

                // The guard matches any code that contains "NETWORK" or "RESEAU", for example
                // "SETT_NETWORK". The exact code "POSTES" opens the same network panel.
                case string c when c.Contains("NETWORK") || c.Contains("RESEAU"):
                case "RESEAU":
                case "POSTES":
                    LoadNetworkSettings();
                    if (PanelSetNetwork != null) PanelSetNetwork.Visibility = Visibility.Visible;
                    break;

                case "EINVOICE":
                case "E_INVOICE":
                case "TTN":
                case "ELFATOORA":
                    // The e-invoicing panel accepts four alternative codes and uses one shared
                    // loader.
                    LoadEInvoiceSettings();
                    if (PanelSetEInvoice != null) PanelSetEInvoice.Visibility = Visibility.Visible;
                    break;

                // A null Title makes every ?? false test fail, so such a category falls through to
                // the generic panel. The title match ignores case, so "réseau local" also opens
                // the network panel.
                default:
                    // Fallback par titre pour que les options labellisées comme "Réseau" ouvrent toujours le panneau réseau
                    if ((cat.Title?.Contains("Réseau", StringComparison.OrdinalIgnoreCase) ?? false) ||
                        (cat.Title?.Contains("Reseau", StringComparison.OrdinalIgnoreCase) ?? false) ||
                        (cat.Title?.Contains("Postes", StringComparison.OrdinalIgnoreCase) ?? false) ||
                        (cat.Title?.Contains("31.", StringComparison.OrdinalIgnoreCase) ?? false))
                    {
                        LoadNetworkSettings();
                        if (PanelSetNetwork != null) PanelSetNetwork.Visibility = Visibility.Visible;
                    }
                    else
                    {
                        // The generic panel is built from the category code alone; the title and
                        // description play no part in it.
                        LoadGenericCategorySettings(cat.Code);
                        PanelSetGeneric.Visibility = Visibility.Visible;
                    }
                    break;
            }

            // Sync theme to newly generated dynamic panels
            try { ApplyThemeToLogicalTree(ViewSettings, _isLightMode); } catch { }
        }
    }
}
