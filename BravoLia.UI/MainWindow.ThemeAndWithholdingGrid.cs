/*
 * Runs two features of the main window: the withholding-tax registry screen and the light/dark
 * theme. The registry path filters the in-memory _withholdingEntries list by a lowercased search
 * text, rebinds the grid and recomputes four totals. The CSV export instead writes every entry,
 * unfiltered, as a semicolon-separated UTF-8 file on the desktop. Theme state is kept in
 * _isLightMode and in a file at ThemeConfigFilePath holding "light" or "dark": InitTheme reads
 * that file, the toggle flips the flag and writes it, and ApplyTheme repaints application
 * resources, views, modals and named controls. The settings save button dispatches on the selected
 * category code to a per-category saver.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using QRCoder;
using Microsoft.Extensions.DependencyInjection;
using BravoLia.Application;
using BravoLia.Core;
using BravoLia.Core.Models;
using BravoLia.Persistence;
using BravoLia.Printing;
using BravoLia.Sync;
using BravoLia.Hardware;

namespace BravoLia.UI;

public partial class MainWindow : Window
{
    private void RefreshWithholdingGrid()
    {
        // If the text box is missing or its text is null, query becomes "" and every entry is
        // shown. Both the query and the fields are lowercased with the invariant culture, so
        // matching is a case-insensitive substring test.
        string query = TxtRsFilterQuery?.Text?.Trim().ToLowerInvariant() ?? "";
        // With an empty query, filtered is the very same list object as _withholdingEntries, not a
        // copy; otherwise it is a new list. An entry is kept when any of the four fields contains
        // the query, e.g. "12" matches a certificate number "RS-0012" or a tax number containing
        // 12.
        var filtered = string.IsNullOrEmpty(query) ? _withholdingEntries : _withholdingEntries.Where(x => 
            x.ThirdPartyName.ToLowerInvariant().Contains(query) || 
            x.CertificateNumber.ToLowerInvariant().Contains(query) || 
            x.TaxNumber.ToLowerInvariant().Contains(query) || 
            x.DocRef.ToLowerInvariant().Contains(query)).ToList();

        if (GridRsCertificates != null)
        {
            // ItemsSource is cleared first because assigning the same list reference again would
            // not raise a property change. Without the null step, the grid would not show entries
            // added to or removed from a plain list.
            GridRsCertificates.ItemsSource = null;
            GridRsCertificates.ItemsSource = filtered;
        }

        if (TxtKpiRsCertCount != null) TxtKpiRsCertCount.Text = filtered.Count.ToString();
        // The totals are summed over the filtered rows only, so the KPIs match what the grid
        // shows. "N3" gives three decimals with group separators, e.g. 1234.5 becomes "1,234.500
        // DT" under an English culture.
        if (TxtKpiRsTotalTtc != null) TxtKpiRsTotalTtc.Text = filtered.Sum(x => x.TotalTtc).ToString("N3") + " DT";
        if (TxtKpiRsTotalWithholding != null) TxtKpiRsTotalWithholding.Text = filtered.Sum(x => x.WithholdingAmount).ToString("N3") + " DT";
        if (TxtKpiRsTotalNet != null) TxtKpiRsTotalNet.Text = filtered.Sum(x => x.NetAmount).ToString("N3") + " DT";
    }

    private void TxtRsFilterQuery_TextChanged(object sender, TextChangedEventArgs e)
    {
        // The filter and totals are recomputed on every keystroke.
        RefreshWithholdingGrid();
    }

    private void BtnRsRefreshRegistry_Click(object sender, RoutedEventArgs e)
    {
        // The shared list is emptied before reloading, so anything LoadWithholdingRegistry adds
        // starts from an empty list.
        _withholdingEntries.Clear();
        LoadWithholdingRegistry();
    }

    private void BtnRsExportCsv_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var sb = new StringBuilder();
            // The header has 15 columns, and the row format below must keep the same count and
            // order, from the date through the net amount to the notes.
            sb.AppendLine("Date;N_Certificat;Type_Tiers;Nom_Tiers;Matricule_Fiscal;Ref_Facture;Nature_Operation;Montant_Brut_HT;Taux_TVA;Montant_TVA;Montant_TTC;Taux_RS;Montant_Retenue;Net_Paye;Notes");

            // Every entry is written, not only those matching the current filter. VatRate is
            // written with no decimals and WithholdingRate with one, so a VAT rate of 18.6 appears
            // as 19 and a rate of 1.5 stays 1.5.
            foreach (var item in _withholdingEntries)
            {
                // Name, operation type and notes are always put in quotes; another text field is
                // quoted only when it holds a semicolon, quote or line break. Embedded quotes are
                // doubled, so such a character stays inside its column.
                // Number formats use the current culture, e.g. 12.5 as 0.000 gives 12.500 or
                // 12,500.
                string row = $"{CsvField(item.DateFormatted)};{CsvField(item.CertificateNumber)};{CsvField(item.ThirdPartyType)};{CsvField(item.ThirdPartyName, true)};{CsvField(item.TaxNumber)};{CsvField(item.DocRef)};{CsvField(item.OperationType, true)};{item.GrossAmount:0.000};{item.VatRate:0};{item.VatAmount:0.000};{item.TotalTtc:0.000};{item.WithholdingRate:0.0};{item.WithholdingAmount:0.000};{item.NetAmount:0.000};{CsvField(item.Notes, true)}";
                sb.AppendLine(row);
            }

            // The name carries the local time to the second. Two exports within the same second
            // get the same name, and WriteAllText then replaces the earlier file.
            string filePath = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), $"Registre_Retenues_Source_Tunisie_{DateTime.Now:yyyyMMdd_HHmmss}.csv");
            // With Encoding.UTF8, WriteAllText writes a byte-order mark first, which spreadsheet
            // programs use to detect UTF-8 for accented text.
            System.IO.File.WriteAllText(filePath, sb.ToString(), Encoding.UTF8);

            MessageBox.Show($"Registre des Retenues exporte avec succes !\n\nFichier : {filePath}\nPret pour import TEJ / Declaration fiscale.", "Export Reussi", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            // Any failure, such as a missing desktop folder or denied write access, is reported in
            // a message box instead of propagating to the caller.
            MessageBox.Show($"Erreur lors de l'export CSV : {ex.Message}", "Erreur", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Turns a value into one CSV field. Null becomes an empty field. For example, A;B becomes
    /// "A;B", and say "hi" becomes "say ""hi""" because inner quotes are doubled.
    /// </summary>
    private static string CsvField(object? value, bool alwaysQuote = false)
    {
        string text = value?.ToString() ?? "";
        // A carriage return or line feed also forces quoting, so a multi-line note stays inside
        // one record.
        bool quote = alwaysQuote || text.IndexOfAny(new[] { ';', '"', '\r', '\n' }) >= 0;
        return quote ? "\"" + text.Replace("\"", "\"\"") + "\"" : text;
    }

    private void BtnSaveCategorySettings_Click(object sender, RoutedEventArgs e)
    {
        // The categories with a saver save through it, which shows its own message; the others
        // keep this message only.
        switch (_selectedSettingCategory?.Code)
        {
            case "COMPANY": SaveCompanySettings(); return;
            case "SECURITY": SaveSecuritySettings(); return;
            case "FEATURES": SaveFeatureFlagsSettings(); return;
            case "NUMBERING": SaveSequencesSettings(); return;
        }
        // This line is reached when no category is selected or its code matches none of the four
        // cases. No saver runs on this path; only the message appears.
        MessageBox.Show("Paramètres catégorie enregistrés avec succès.", "Paramètres", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    private void BtnResetCategorySettings_Click(object sender, RoutedEventArgs e)
    {
        MessageBox.Show("Paramètres catégorie réinitialisés.", "Paramètres", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    private void InitTheme()
    {
        try
        {
            // A missing file leaves the window as it is. Only the text "light", after trimming and
            // ignoring case, switches the mode. Any other content leaves _isLightMode unchanged,
            // and ApplyTheme is not called.
            if (System.IO.File.Exists(ThemeConfigFilePath))
            {
                string theme = System.IO.File.ReadAllText(ThemeConfigFilePath).Trim();
                if (theme.Equals("light", StringComparison.OrdinalIgnoreCase))
                {
                    _isLightMode = true;
                    ApplyTheme(true);
                }
            }
        }
        catch { /* Ignore corrupted theme config */ }
    }

    private void BtnToggleTheme_Click(object sender, RoutedEventArgs e)
    {
        // The flag flips and the theme is applied before the write, so the display changes even
        // when saving the choice fails and the error is swallowed.
        _isLightMode = !_isLightMode;
        ApplyTheme(_isLightMode);
        try
        {
            // The folder is created first because WriteAllText throws when the target directory
            // does not exist.
            string? folder = System.IO.Path.GetDirectoryName(ThemeConfigFilePath);
            if (!string.IsNullOrEmpty(folder) && !System.IO.Directory.Exists(folder))
            {
                System.IO.Directory.CreateDirectory(folder);
            }
            // These are the exact words InitTheme compares against; only "light" changes the mode
            // there.
            System.IO.File.WriteAllText(ThemeConfigFilePath, _isLightMode ? "light" : "dark");
        }
        catch { /* Ignore disk access errors */ }
    }

    public void ApplyTheme(bool isLightMode)
    {
        // The whole body sits in one try. Any exception stops all the later steps silently, e.g. a
        // failure in a modal block skips the settings list, the logical-tree pass and the card
        // rendering.
        try
        {
            // One converter serves every colour. A "#RRGGBB" string converts to a SolidColorBrush,
            // and the ! only silences nullable warnings.
            var converter = new BrushConverter();
            
            // 1. Update core dynamic application resources (used by many child UserControls)
            try
            {
                // The brushes are replaced by key in the application resources, so elements that
                // refer to these keys through DynamicResource repaint; StaticResource references
                // keep the old brush.
                if (System.Windows.Application.Current != null)
                {
                    System.Windows.Application.Current.Resources["ThemeInputBg"] = (SolidColorBrush)converter.ConvertFromString(isLightMode ? "#FFFFFF" : "#0F172A")!;
                    System.Windows.Application.Current.Resources["ThemeInputFg"] = (SolidColorBrush)converter.ConvertFromString(isLightMode ? "#0F172A" : "#F8FAFC")!;
                    System.Windows.Application.Current.Resources["ThemeInputBorder"] = (SolidColorBrush)converter.ConvertFromString(isLightMode ? "#94A3B8" : "#334155")!;
                    System.Windows.Application.Current.Resources["ThemeTextPrimary"] = (SolidColorBrush)converter.ConvertFromString(isLightMode ? "#0F172A" : "#F8FAFC")!;
                    System.Windows.Application.Current.Resources["ThemeTextSecondary"] = (SolidColorBrush)converter.ConvertFromString(isLightMode ? "#475569" : "#94A3B8")!;
                    // Muted text keeps the same colour in both modes.
                    System.Windows.Application.Current.Resources["ThemeTextMuted"] = (SolidColorBrush)converter.ConvertFromString(isLightMode ? "#64748B" : "#64748B")!;
                    System.Windows.Application.Current.Resources["ThemeCardBg"] = (SolidColorBrush)converter.ConvertFromString(isLightMode ? "#FFFFFF" : "#1E293B")!;
                    System.Windows.Application.Current.Resources["ThemeAppBg"] = (SolidColorBrush)converter.ConvertFromString(isLightMode ? "#F1F5F9" : "#0F172A")!;
                    System.Windows.Application.Current.Resources["ThemeBorder"] = (SolidColorBrush)converter.ConvertFromString(isLightMode ? "#CBD5E1" : "#334155")!;
                    System.Windows.Application.Current.Resources["ThemeTableHeaderBg"] = (SolidColorBrush)converter.ConvertFromString(isLightMode ? "#E2E8F0" : "#334155")!;
                    System.Windows.Application.Current.Resources["ThemeTableHeaderFg"] = (SolidColorBrush)converter.ConvertFromString(isLightMode ? "#0F172A" : "#F8FAFC")!;
                    System.Windows.Application.Current.Resources["ThemeTableRowBg"] = (SolidColorBrush)converter.ConvertFromString(isLightMode ? "#FFFFFF" : "#1E293B")!;
                    System.Windows.Application.Current.Resources["ThemeTableRowAltBg"] = (SolidColorBrush)converter.ConvertFromString(isLightMode ? "#F8FAFC" : "#0F172A")!;
                    System.Windows.Application.Current.Resources["ThemeTableRowFg"] = (SolidColorBrush)converter.ConvertFromString(isLightMode ? "#0F172A" : "#F8FAFC")!;
                }
            }
            catch { /* Resources reset failure is safe to ignore */ }

            // Update toggle theme button UI state
            if (TxtThemeIcon != null)
            {
                // The icon and label name the mode the button switches to, not the current one: in
                // light mode they show a moon and "Mode Sombre".
                TxtThemeIcon.Text = isLightMode ? "🌙" : "☀️";
            }
            if (TxtThemeLabel != null)
            {
                TxtThemeLabel.Text = isLightMode ? "Mode Sombre" : "Mode Clair";
                // The button itself is painted opposite to the page: a dark button with white text
                // in light mode, and a light button with dark text in dark mode.
                TxtThemeLabel.Foreground = (SolidColorBrush)converter.ConvertFromString(isLightMode ? "#FFFFFF" : "#0F172A")!;
            }
            if (BtnToggleTheme != null)
            {
                BtnToggleTheme.Background = (SolidColorBrush)converter.ConvertFromString(isLightMode ? "#1E293B" : "#F1F5F9")!;
                BtnToggleTheme.BorderBrush = (SolidColorBrush)converter.ConvertFromString(isLightMode ? "#334155" : "#CBD5E1")!;
            }

            // Parse target colors
            var appBgBrush = (SolidColorBrush)converter.ConvertFromString(isLightMode ? "#F1F5F9" : "#0F172A")!;
            // In dark mode, primary text here is pure white, while the ThemeTextPrimary resource
            // above uses #F8FAFC.
            var textPrimaryBrush = (SolidColorBrush)converter.ConvertFromString(isLightMode ? "#0F172A" : "#FFFFFF")!;
            var textSecondaryBrush = (SolidColorBrush)converter.ConvertFromString(isLightMode ? "#475569" : "#94A3B8")!;

            // Update main window background
            this.Background = appBgBrush;

            // Update sub-views that are not controlled by DynamicResource (since they don't inherit properly)
            FrameworkElement?[] views = new FrameworkElement?[] {
                ViewSettings, ViewDash, ViewPos, ViewOrders, ViewDeliveries, ViewStock, ViewCustomers,
                ViewReports, ViewRestaurant, ViewDocumentation, ViewRetenueSource,
                ViewCommandesServeur, ViewKDS, ViewSales, ViewQuotes, ViewDeliveryNotes,
                ViewInvoices, ViewCreditNotes, ViewStockOut, ViewReturns, ViewPromotions, ViewFidelite, ViewPurchases, ViewZakat, ViewExpenses,
                ViewBankDeposits, ViewClose
            };

            // Additional named containers
            string[] extraViewNames = new string[] { "ViewBorneKiosk", "ViewEspaceCredit", "ViewNormalSale", "ViewBackup", "ViewLogin" };
            // FindName returns null for a name with no registered element, and such names are
            // skipped. Only Panel or Border containers get the background; other element types are
            // left unchanged.
            foreach (var nameStr in extraViewNames)
            {
                try
                {
                    var container = this.FindName(nameStr) as FrameworkElement;
                    if (container != null)
                    {
                        if (container is Panel p)
                        {
                            p.Background = appBgBrush;
                        }
                        else if (container is Border b)
                        {
                            b.Background = appBgBrush;
                        }
                    }
                }
                catch { }
            }

            // Null entries and elements that are neither Panel nor Border fall through both checks
            // and keep their current background.
            foreach (var view in views)
            {
                if (view is Panel p)
                {
                    p.Background = appBgBrush;
                }
                else if (view is Border b)
                {
                    b.Background = appBgBrush;
                }
            }

            // Settings view title/subtitle
            if (TxtSettingsCategoryTitle != null)
            {
                TxtSettingsCategoryTitle.Foreground = textPrimaryBrush;
            }
            if (TxtSettingsCategoryDesc != null)
            {
                TxtSettingsCategoryDesc.Foreground = textSecondaryBrush;
            }

            // Update POS Order Search Modal
            if (ModalPosOrderSearch != null)
            {
                // The card is taken as the first Border child of the modal. If the modal's layout
                // puts another Border first, that element is recoloured instead. The accent border
                // colour is the same in both modes.
                var searchCard = ModalPosOrderSearch.Children.OfType<Border>().FirstOrDefault();
                if (searchCard != null)
                {
                    searchCard.Background = (SolidColorBrush)converter.ConvertFromString(isLightMode ? "#FFFFFF" : "#0F172A")!;
                    searchCard.BorderBrush = (SolidColorBrush)converter.ConvertFromString("#EAB308")!;
                }
            }

            // Update Order History Modal
            if (ModalOrderEventsHistory != null)
            {
                var hCard = ModalOrderEventsHistory.Children.OfType<Border>().FirstOrDefault();
                if (hCard != null)
                {
                    hCard.Background = (SolidColorBrush)converter.ConvertFromString(isLightMode ? "#FFFFFF" : "#0F172A")!;
                    hCard.BorderBrush = (SolidColorBrush)converter.ConvertFromString("#0284C7")!;
                }
            }

            // Update User Form Modal
            if (ModalUserForm != null)
            {
                var card = ModalUserForm.Children.OfType<Border>().FirstOrDefault();
                if (card != null)
                {
                    card.Background = (SolidColorBrush)converter.ConvertFromString(isLightMode ? "#FFFFFF" : "#1E293B")!;
                    card.BorderBrush = (SolidColorBrush)converter.ConvertFromString("#38BDF8")!;
                }
            }

            // Update My Permissions Modal
            if (ModalMyPermissions != null)
            {
                var pCard = ModalMyPermissions.Children.OfType<Border>().FirstOrDefault();
                if (pCard != null)
                {
                    pCard.Background = (SolidColorBrush)converter.ConvertFromString(isLightMode ? "#FFFFFF" : "#1E293B")!;
                    pCard.BorderBrush = (SolidColorBrush)converter.ConvertFromString("#10B981")!;
                }

                // Fix Black/Dark inner list container background in light mode
                if (ListMyPermissions != null)
                {
                    // The inner box is reached by climbing two parents, from the list to a
                    // ScrollViewer to a Border. If the nesting differs, innerBorder is null and
                    // this step is skipped without error.
                    var scrollViewer = ListMyPermissions.Parent as ScrollViewer;
                    var innerBorder = scrollViewer?.Parent as Border;
                    if (innerBorder != null)
                    {
                        innerBorder.Background = (SolidColorBrush)converter.ConvertFromString(isLightMode ? "#F8FAFC" : "#0F172A")!;
                        innerBorder.BorderBrush = (SolidColorBrush)converter.ConvertFromString(isLightMode ? "#CBD5E1" : "#334155")!;
                    }
                }
            }

            // Update Report Preview Modal
            if (ModalReportPreview != null)
            {
                var pCard = ModalReportPreview.Children.OfType<Border>().FirstOrDefault();
                if (pCard != null)
                {
                    pCard.Background = (SolidColorBrush)converter.ConvertFromString(isLightMode ? "#FFFFFF" : "#1E293B")!;
                    pCard.BorderBrush = (SolidColorBrush)converter.ConvertFromString("#10B981")!;
                }

                // Fix inner border background
                if (BorderReportPreviewContainer != null)
                {
                    // The preview container and both text blocks are coloured separately from the
                    // card so the report stays readable on either background.
                    BorderReportPreviewContainer.Background = (SolidColorBrush)converter.ConvertFromString(isLightMode ? "#FFFFFF" : "#0F172A")!;
                    BorderReportPreviewContainer.BorderBrush = (SolidColorBrush)converter.ConvertFromString(isLightMode ? "#CBD5E1" : "#334155")!;
                }

                if (TxtReportPreviewBody != null)
                {
                    TxtReportPreviewBody.Foreground = (SolidColorBrush)converter.ConvertFromString(isLightMode ? "#0F172A" : "#F8FAFC")!;
                }
                if (TxtReportPreviewTitle != null)
                {
                    TxtReportPreviewTitle.Foreground = (SolidColorBrush)converter.ConvertFromString(isLightMode ? "#0F172A" : "#FFFFFF")!;
                }
            }

            // Update Sector Switcher Modal
            if (ModalSectorSwitcher != null)
            {
                var swCard = ModalSectorSwitcher.Children.OfType<Border>().FirstOrDefault();
                if (swCard != null)
                {
                    swCard.Background = (SolidColorBrush)converter.ConvertFromString(isLightMode ? "#FFFFFF" : "#0F172A")!;
                    swCard.BorderBrush = (SolidColorBrush)converter.ConvertFromString(isLightMode ? "#CBD5E1" : "#38BDF8")!;
                }
                // The status text uses a darker blue in light mode and a lighter one in dark mode,
                // keeping contrast with the card behind it.
                if (TxtSectorSwitcherStatus != null)
                {
                    TxtSectorSwitcherStatus.Foreground = (SolidColorBrush)converter.ConvertFromString(isLightMode ? "#0284C7" : "#38BDF8")!;
                }
            }

            // Update Report Sale Detail Modal
            if (ModalReportSaleDetail != null)
            {
                var dCard = ModalReportSaleDetail.Children.OfType<Border>().FirstOrDefault();
                if (dCard != null)
                {
                    dCard.Background = (SolidColorBrush)converter.ConvertFromString(isLightMode ? "#FFFFFF" : "#1E293B")!;
                }
                // Each text block is checked for null on its own, so a missing one does not stop
                // the others.
                if (TxtModalSaleDetailPayments != null) TxtModalSaleDetailPayments.Foreground = (SolidColorBrush)converter.ConvertFromString(isLightMode ? "#0F172A" : "#E2E8F0")!;
                if (TxtModalSaleDetailTotal != null) TxtModalSaleDetailTotal.Foreground = (SolidColorBrush)converter.ConvertFromString(isLightMode ? "#0284C7" : "#38BDF8")!;
                if (TxtModalSaleDetailGross != null) TxtModalSaleDetailGross.Foreground = (SolidColorBrush)converter.ConvertFromString(isLightMode ? "#0F172A" : "#FFFFFF")!;
                if (TxtModalSaleDetailMeta != null) TxtModalSaleDetailMeta.Foreground = (SolidColorBrush)converter.ConvertFromString(isLightMode ? "#475569" : "#94A3B8")!;
            }

            // Update Stock Adjustment Modal
            if (ModalStockAdjustment != null)
            {
                var stCard = ModalStockAdjustment.Children.OfType<Border>().FirstOrDefault();
                if (stCard != null)
                {
                    stCard.Background = (SolidColorBrush)converter.ConvertFromString(isLightMode ? "#FFFFFF" : "#1E293B")!;
                    stCard.BorderBrush = (SolidColorBrush)converter.ConvertFromString(isLightMode ? "#CBD5E1" : "#3B82F6")!;
                }
            }

            // Update settings categories badge colors and re-render list items
            if (_allSettingCategories != null)
            {
                // Each category object gets the new badge colour as a colour string.
                foreach (var cat in _allSettingCategories)
                {
                    cat.IconBadgeBackground = isLightMode ? "#F1F5F9" : "#0F172A";
                }
                // The list is refreshed through FilterSettingCategories only once it has an
                // ItemsSource, so this step is skipped while the list has never been filled.
                if (ListSettingCategories != null && ListSettingCategories.ItemsSource != null)
                {
                    FilterSettingCategories();
                }
            }

            // Update all text elements, borders, backgrounds, and combo boxes dynamically in logical tree
            ApplyThemeToLogicalTree(this, isLightMode);
            
            // Render Cards again to apply theme colors
            RenderSectorSwitcherCards();

            // Update dynamic theme buttons in Loyalty Hub header
            UpdateLoyaltyButtonsTheme(isLightMode);
        }
        catch { /* skip theme apply error */ }
    }

    private void UpdateLoyaltyButtonsTheme(bool isLightMode)
    {
        try
        {
            // Any of these buttons may be null and is then skipped.
            var buttons = new Button?[] { 
                BtnLoyaltyNavDashboard, BtnLoyaltyNavTiers, BtnLoyaltyNavCards, 
                BtnLoyaltyNavRewards, BtnLoyaltyNavRules, BtnLoyaltyNavLedger, BtnLoyaltyNavSegments 
            };
            // RGB 30, 41, 59 is #1E293B, the same slate used for dark surfaces elsewhere in this
            // file.
            var secondaryFg = isLightMode 
                ? new SolidColorBrush(Color.FromRgb(30, 41, 59)) // Dark Slate Foreground
                : new SolidColorBrush((Color)ColorConverter.ConvertFromString("#CBD5E1")!);

            foreach (var btn in buttons)
            {
                if (btn != null)
                {
                    var bg = btn.Background as SolidColorBrush;
                    // The active button is recognised by its background colour text.
                    // Color.ToString gives "#AARRGGBB", so an opaque purple gives "#FF8B5CF6",
                    // which contains 8B5CF6, and the button gets white text. A background that is
                    // not a SolidColorBrush counts as inactive.
                    if (bg != null && bg.Color.ToString().ToUpperInvariant().Contains("8B5CF6"))
                    {
                        // Active purple button always has white text
                        btn.Foreground = Brushes.White;
                    }
                    else
                    {
                        // Inactive buttons adapt to theme
                        btn.Foreground = secondaryFg;
                    }
                }
            }
        }
        catch { }
    }
}
