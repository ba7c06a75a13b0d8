/*
 * Runs the employee withholding tab of the main window. It loads the selected fiscal year's
 * records from the tax withholding service into row view models, totals them into the KPI text
 * blocks, filters rows locally, edits them in a modal form and exports the year to a text file.
 * _allTejEmployees is the shared cache: LoadTejEmployees rebuilds it, the text filter reads it
 * without calling the service, and the edit, delete and save handlers look up records and order
 * numbers in it. The fiscal year is read from the year combo box at the moment each action runs.
 * Saving and deleting go through the service and then reload the cache, grid and totals.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using BravoLia.Core.Models;

namespace BravoLia.UI
{
    /// <summary>
    /// Partie UI - Module Tunisien d'Audit Retenue à la Source (Annexe 1 - Taxe sur les Salaires sur la plateforme TEJ)
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Switches to the employee view. It hides the third-party grid and action panel, shows the
        /// employee ones, and fills the selected tab button blue while the other becomes
        /// transparent with grey text. Each element is null-checked, so any control that is not set
        /// is skipped instead of throwing.
        /// </summary>
        private void BtnTabRsTejEmployees_Click(object sender, RoutedEventArgs e)
        {
            if (GridRsThirdPartiesView != null) GridRsThirdPartiesView.Visibility = Visibility.Collapsed;
            if (GridRsTejEmployeesView != null) GridRsTejEmployeesView.Visibility = Visibility.Visible;
            if (PanelRsThirdPartyActions != null) PanelRsThirdPartyActions.Visibility = Visibility.Collapsed;
            if (PanelRsTejActions != null) PanelRsTejActions.Visibility = Visibility.Visible;

            if (BtnTabRsThirdParties != null)
            {
                BtnTabRsThirdParties.Background = System.Windows.Media.Brushes.Transparent;
                BtnTabRsThirdParties.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(148, 163, 184));
            }
            if (BtnTabRsTejEmployees != null)
            {
                BtnTabRsTejEmployees.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(37, 99, 235));
                BtnTabRsTejEmployees.Foreground = System.Windows.Media.Brushes.White;
            }

            // Reloads on every switch, so the grid and totals match the year currently selected in
            // the combo box.
            LoadTejEmployees();
        }

        // Helper pour récupérer l'année fiscale sélectionnée
        private int GetSelectedTejFiscalYear()
        {
            // Reads the year from the selected ComboBoxItem's content text. If nothing is
            // selected, the selection is not a ComboBoxItem or its text is not an integer, the
            // current UTC year is used. For example, an item "2023" gives 2023, and an empty
            // selection gives the current UTC year.
            var selectedYearItem = CmbTejYearFilter?.SelectedItem as ComboBoxItem;
            if (selectedYearItem != null && int.TryParse(selectedYearItem.Content?.ToString(), out int year))
            {
                return year;
            }
            return DateTime.UtcNow.Year;
        }

        private void CmbTejYearFilter_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Reloads only while the employee grid is shown. Otherwise the tab switch handler
            // loads the newly selected year when the tab is next opened.
            if (GridRsTejEmployeesView?.Visibility == Visibility.Visible)
            {
                LoadTejEmployees();
            }
        }

        // Filtrage local instantané
        private void TxtTejFilterQuery_TextChanged(object sender, TextChangedEventArgs e)
        {
            // The query is trimmed and lowercased once. An empty result puts the full cached list
            // back into the grid without reloading from the service.
            var query = TxtTejFilterQuery?.Text?.Trim()?.ToLowerInvariant() ?? "";
            if (string.IsNullOrEmpty(query))
            {
                if (GridTejEmployees != null)
                {
                    GridTejEmployees.ItemsSource = _allTejEmployees;
                }
                return;
            }

            // The search is a case-insensitive substring match on CIN, full name or job title, run
            // against the cache only. For example, "ali" matches the name "BEN ALI", and "0123"
            // matches any CIN containing those digits.
            var filtered = _allTejEmployees.Where(emp =>
                emp.EmployeeCin.ToLowerInvariant().Contains(query) ||
                emp.EmployeeFullName.ToLowerInvariant().Contains(query) ||
                emp.JobTitle.ToLowerInvariant().Contains(query)
            ).ToList();

            if (GridTejEmployees != null)
            {
                GridTejEmployees.ItemsSource = filtered;
            }
        }

        // Chargement et mappage vers la grille MVVM/ViewModel
        public void LoadTejEmployees()
        {
            // The cache is assigned only after the service call and the mapping both complete. A
            // failure at either step therefore shows the error box and leaves the previous cache,
            // KPIs and grid as they were.
            try
            {
                int fiscalYear = GetSelectedTejFiscalYear();
                var records = GetTaxWithholdingService().GetEmployees(_tenantId, fiscalYear);

                // Each record becomes a row with display strings (three decimals plus " DT"), raw
                // decimals used for the totals, and SourceRecord, which the edit handler reads
                // back into the form. The period shows the start as day/month and the end in full,
                // for example "01/01 au 31/12/2024". The net taxable column is built from
                // GrossTaxableIncome.
                _allTejEmployees = records.Select(r => new TejEmployeeRowViewModel
                {
                    Id = r.Id,
                    EmployeeCin = r.NationalId,
                    EmployeeFullName = r.FullName,
                    JobTitle = r.JobTitle,
                    PeriodDisplay = $"{r.PeriodStartDate:dd/MM} au {r.PeriodEndDate:dd/MM/yyyy}",
                    GrossAmountFormatted = $"{r.GrossSalary:N3} DT",
                    SocialSecurityAmountFormatted = $"{r.SocialSecurityContributions:N3} DT",
                    NetTaxableAmountFormatted = $"{r.GrossTaxableIncome:N3} DT",
                    WithholdingTaxAmountFormatted = $"{r.TaxWithheld:N3} DT",
                    NetPaidAmountFormatted = $"{r.NetSalaryPaid:N3} DT",
                    GrossSalary = r.GrossSalary,
                    SocialSecurity = r.SocialSecurityContributions,
                    TaxWithheld = r.TaxWithheld,
                    NetPaid = r.NetSalaryPaid,
                    SourceRecord = r
                }).ToList();

                // Mise à jour des KPI
                int count = _allTejEmployees.Count;
                // Totals are summed from the raw decimals, not the formatted strings. An empty
                // year gives a count of 0 and totals of 0.000 DT.
                decimal totalGross = _allTejEmployees.Sum(e => e.GrossSalary);
                decimal totalCnss = _allTejEmployees.Sum(e => e.SocialSecurity);
                decimal totalWithheld = _allTejEmployees.Sum(e => e.TaxWithheld);
                decimal totalNet = _allTejEmployees.Sum(e => e.NetPaid);

                if (TxtKpiTejCount != null) TxtKpiTejCount.Text = count.ToString();
                if (TxtKpiTejTotalGross != null) TxtKpiTejTotalGross.Text = $"{totalGross:N3} DT";
                if (TxtKpiTejTotalCnss != null) TxtKpiTejTotalCnss.Text = $"{totalCnss:N3} DT";
                if (TxtKpiTejTotalWithholding != null) TxtKpiTejTotalWithholding.Text = $"{totalWithheld:N3} DT";
                if (TxtKpiTejTotalNet != null) TxtKpiTejTotalNet.Text = $"{totalNet:N3} DT";

                // The grid is rebound to the full list, so any text still in the filter box is not
                // applied after a reload.
                if (GridTejEmployees != null)
                {
                    GridTejEmployees.ItemsSource = _allTejEmployees;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Erreur de chargement des salariés TEJ : " + ex.Message, "Erreur", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void BtnTejRefresh_Click(object sender, RoutedEventArgs e)
        {
            LoadTejEmployees();
        }

        /// <summary>
        /// Opens the form in create mode. A null _editingTejEmployeeId makes the save handler
        /// generate a new Id.
        /// </summary>
        private void BtnTejAddEmployee_Click(object sender, RoutedEventArgs e)
        {
            _editingTejEmployeeId = null;
            if (TxtModalTejEmployeeTitle != null) TxtModalTejEmployeeTitle.Text = "Nouveau Salarié - Déclaration TEJ (Annexe 1)";
            int fiscalYear = GetSelectedTejFiscalYear();

            if (TxtTejEmpCin != null) TxtTejEmpCin.Text = "";
            if (TxtTejEmpFullName != null) TxtTejEmpFullName.Text = "";
            if (TxtTejEmpJobTitle != null) TxtTejEmpJobTitle.Text = "EMPLOYE";
            // The default period covers the whole selected fiscal year, 1 January to 31 December.
            if (DpTejEmpStartDate != null) DpTejEmpStartDate.SelectedDate = new DateTime(fiscalYear, 1, 1);
            if (DpTejEmpEndDate != null) DpTejEmpEndDate.SelectedDate = new DateTime(fiscalYear, 12, 31);
            // The amounts start at "0.000" so the save handler's parse succeeds even if the user
            // enters nothing.
            if (TxtTejEmpGrossAmount != null) TxtTejEmpGrossAmount.Text = "0.000";
            if (TxtTejEmpSocialSecurity != null) TxtTejEmpSocialSecurity.Text = "0.000";
            if (TxtTejEmpWithholding != null) TxtTejEmpWithholding.Text = "0.000";
            if (TxtTejEmpNetAmount != null) TxtTejEmpNetAmount.Text = "0.000";
            if (TxtModalTejError != null) TxtModalTejError.Text = "";

            if (ModalTaxWithholdingEmployeeForm != null) ModalTaxWithholdingEmployeeForm.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Takes the id from the clicked button's Tag when that holds a Guid (a button inside a
        /// row), and otherwise from the grid's selected row.
        /// </summary>
        private void BtnTejEditEmployee_Click(object sender, RoutedEventArgs e)
        {
            Guid id = Guid.Empty;
            if (sender is Button btn && btn.Tag is Guid g)
            {
                id = g;
            }
            else if (GridTejEmployees?.SelectedItem is TejEmployeeRowViewModel vm)
            {
                id = vm.Id;
            }

            // With no id resolved, the handler returns silently and the form stays closed.
            if (id == Guid.Empty) return;

            // The record comes from the cached SourceRecord, not from the service, so the form
            // shows the data as of the last load. An id that is not in the cache returns silently.
            var emp = _allTejEmployees.FirstOrDefault(x => x.Id == id)?.SourceRecord;
            if (emp == null) return;

            // Keeping the existing Id here makes the save handler send the same Id to SaveEmployee
            // instead of creating a new one.
            _editingTejEmployeeId = emp.Id;
            if (TxtModalTejEmployeeTitle != null) TxtModalTejEmployeeTitle.Text = "Modifier Salarié : " + emp.FullName;

            if (TxtTejEmpCin != null) TxtTejEmpCin.Text = emp.NationalId;
            if (TxtTejEmpFullName != null) TxtTejEmpFullName.Text = emp.FullName;
            if (TxtTejEmpJobTitle != null) TxtTejEmpJobTitle.Text = emp.JobTitle;
            if (DpTejEmpStartDate != null) DpTejEmpStartDate.SelectedDate = emp.PeriodStartDate;
            if (DpTejEmpEndDate != null) DpTejEmpEndDate.SelectedDate = emp.PeriodEndDate;
            // Amounts are written with a dot and invariant culture, matching the save and
            // recalculation handlers, which turn commas into dots and parse invariantly.
            if (TxtTejEmpGrossAmount != null) TxtTejEmpGrossAmount.Text = emp.GrossSalary.ToString("0.000", CultureInfo.InvariantCulture);
            if (TxtTejEmpSocialSecurity != null) TxtTejEmpSocialSecurity.Text = emp.SocialSecurityContributions.ToString("0.000", CultureInfo.InvariantCulture);
            if (TxtTejEmpWithholding != null) TxtTejEmpWithholding.Text = emp.TaxWithheld.ToString("0.000", CultureInfo.InvariantCulture);
            if (TxtTejEmpNetAmount != null) TxtTejEmpNetAmount.Text = emp.NetSalaryPaid.ToString("0.000", CultureInfo.InvariantCulture);
            if (TxtModalTejError != null) TxtModalTejError.Text = "";

            if (ModalTaxWithholdingEmployeeForm != null) ModalTaxWithholdingEmployeeForm.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Resolves the id the same way as the edit handler: the button Tag first, then the
        /// selected row.
        /// </summary>
        private void BtnTejDeleteEmployee_Click(object sender, RoutedEventArgs e)
        {
            Guid id = Guid.Empty;
            if (sender is Button btn && btn.Tag is Guid g)
            {
                id = g;
            }
            else if (GridTejEmployees?.SelectedItem is TejEmployeeRowViewModel vm)
            {
                id = vm.Id;
            }

            if (id == Guid.Empty) return;

            // The cached row is used only for the name and CIN in the prompt. If the id is not
            // cached, the prompt shows blanks, but the delete still goes ahead after confirmation.
            var target = _allTejEmployees.FirstOrDefault(x => x.Id == id);
            if (MessageBox.Show($"Êtes-vous sûr de vouloir supprimer le salarié '{target?.EmployeeFullName ?? ""}' (CIN: {target?.EmployeeCin}) de la déclaration TEJ ?",
                "Confirmer la suppression", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
            {
                try
                {
                    // The reload runs only when the delete succeeds, so the grid and totals drop
                    // the removed row. An exception skips the reload and shows its message.
                    GetTaxWithholdingService().DeleteEmployee(id);
                    LoadTejEmployees();
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Erreur lors de la suppression : " + ex.Message, "Erreur", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        private void BtnCloseTejEmployeeModal_Click(object sender, RoutedEventArgs e)
        {
            // Closing only hides the form. Field values and _editingTejEmployeeId stay as they are
            // until the next add or edit resets them.
            if (ModalTaxWithholdingEmployeeForm != null) ModalTaxWithholdingEmployeeForm.Visibility = Visibility.Collapsed;
        }

        private void TxtTejEmpAmounts_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Recomputes the net amount whenever an amount box changes. A comma is accepted as the
            // decimal separator. A box that fails to parse leaves its value at 0, so it counts as
            // zero here.
            decimal.TryParse(TxtTejEmpGrossAmount?.Text?.Replace(',', '.'), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out decimal gross);
            decimal.TryParse(TxtTejEmpSocialSecurity?.Text?.Replace(',', '.'), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out decimal cnss);
            decimal.TryParse(TxtTejEmpWithholding?.Text?.Replace(',', '.'), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out decimal withheld);

            // Net is gross minus social security minus withholding, clamped at zero. For example,
            // 1000 - 91.8 - 150 gives 758.200, while 100 - 50 - 80 gives 0.000 instead of a
            // negative value.
            decimal net = Math.Max(0m, gross - cnss - withheld);
            if (TxtTejEmpNetAmount != null)
            {
                TxtTejEmpNetAmount.Text = net.ToString("0.000", CultureInfo.InvariantCulture);
            }
        }

        private void BtnSaveTejEmployeeModal_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Empty boxes give empty strings. "EMPLOYE" is used only when the job title box
                // itself is null.
                string cin = TxtTejEmpCin?.Text?.Trim() ?? "";
                string fullName = TxtTejEmpFullName?.Text?.Trim() ?? "";
                string job = TxtTejEmpJobTitle?.Text?.Trim() ?? "EMPLOYE";

                // The CIN must be exactly 8 characters, all digits. Each validation error is shown
                // in the form, and the form stays open.
                if (string.IsNullOrEmpty(cin) || cin.Length != 8 || !cin.All(char.IsDigit))
                {
                    if (TxtModalTejError != null) TxtModalTejError.Text = "Le N° CIN doit comporter exactement 8 chiffres.";
                    return;
                }
                if (string.IsNullOrWhiteSpace(fullName))
                {
                    if (TxtModalTejError != null) TxtModalTejError.Text = "Le nom et prénom du salarié sont requis.";
                    return;
                }

                int fiscalYear = GetSelectedTejFiscalYear();
                // A date picker with no selection falls back to the matching boundary of the
                // selected fiscal year.
                DateTime startDate = DpTejEmpStartDate?.SelectedDate ?? new DateTime(fiscalYear, 1, 1);
                DateTime endDate = DpTejEmpEndDate?.SelectedDate ?? new DateTime(fiscalYear, 12, 31);

                // All four amounts must parse, and the net box is saved as it reads, not
                // recomputed. With comma-to-dot replacement, "1,000.5" becomes "1.000.5" and is
                // rejected.
                if (!decimal.TryParse(TxtTejEmpGrossAmount?.Text?.Replace(',', '.'), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out decimal gross) ||
                    !decimal.TryParse(TxtTejEmpSocialSecurity?.Text?.Replace(',', '.'), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out decimal cnss) ||
                    !decimal.TryParse(TxtTejEmpWithholding?.Text?.Replace(',', '.'), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out decimal withheld) ||
                    !decimal.TryParse(TxtTejEmpNetAmount?.Text?.Replace(',', '.'), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out decimal net))
                {
                    if (TxtModalTejError != null) TxtModalTejError.Text = "Montant invalide : veuillez saisir un nombre valide.";
                    return;
                }

                // OrderNumber is the cached row count plus one at save time, in edit mode too, so
                // saving with 4 rows loaded gives 5. Names and job titles are stored uppercased.
                // GrossTaxableIncome is gross minus social security, floored at 0. DaysWorked
                // scales 312 by the period's inclusive calendar days. For example, 1 Jan to 30 Jun
                // 2024 is 182 days, and 312 × 182 / 366 = 155.15, which rounds to 155. A full
                // non-leap year gives 365/365, so exactly 312.
                var record = new EmployeeWithholdingRecord
                {
                    Id = _editingTejEmployeeId ?? Guid.NewGuid(),
                    TenantId = _tenantId,
                    FiscalYear = fiscalYear,
                    OrderNumber = _allTejEmployees.Count + 1,
                    IdType = "2", // CIN Tunisien
                    NationalId = cin,
                    FullName = fullName.ToUpperInvariant(),
                    JobTitle = job.ToUpperInvariant(),
                    PeriodStartDate = startDate,
                    PeriodEndDate = endDate,
                    // 312 working days for the whole year, in proportion to the period's calendar days.
                    DaysWorked = (int)Math.Round(312m * ((endDate.Date - startDate.Date).Days + 1) / (DateTime.IsLeapYear(fiscalYear) ? 366m : 365m)),
                    GrossSalary = gross,
                    GrossTaxableIncome = Math.Max(0m, gross - cnss),
                    SocialSecurityContributions = cnss,
                    TaxWithheld = withheld,
                    NetSalaryPaid = net
                };

                // The form closes and the list reloads only after SaveEmployee returns. If it
                // throws, the catch shows the message in the form's error text and the form stays
                // open.
                GetTaxWithholdingService().SaveEmployee(record);
                if (ModalTaxWithholdingEmployeeForm != null) ModalTaxWithholdingEmployeeForm.Visibility = Visibility.Collapsed;
                LoadTejEmployees();
            }
            catch (Exception ex)
            {
                if (TxtModalTejError != null) TxtModalTejError.Text = "Erreur : " + ex.Message;
            }
        }

        private void BtnTejExportTxt_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                int fiscalYear = GetSelectedTejFiscalYear();
                // Uses the tenant from the settings service. When the service field is null or it
                // returns no tenant, a tenant built from fixed values fills the header fields
                // instead.
                var tenant = _settingsService?.GetTenant(_tenantId) ?? new Tenant
                {
                    Id = _tenantId,
                    Name = "ENTREPRISE COMMERCE",
                    TaxNumber = "12345678AM000",
                    Phone = "71000000",
                    City = "TUNIS",
                    Address = "AVENUE HABIB BOURGUIBA"
                };

                // The service builds the file content, the suggested file name and the totals.
                // With no beneficiaries, the handler stops before asking for a path.
                var exportResult = GetTaxWithholdingService().ExportAnnexe1ToTxt(_tenantId, fiscalYear, tenant);

                if (exportResult.TotalBeneficiaries == 0)
                {
                    MessageBox.Show($"Aucun salarié enregistré pour l'exercice fiscal {fiscalYear}.\nVeuillez ajouter au moins un salarié avant de générer l'export TEJ.", 
                        "Aucune donnée", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                var saveDialog = new SaveFileDialog
                {
                    Title = "Enregistrer le Fichier Déclaration TEJ (DGI Tunisie - Annexe 1)",
                    Filter = "Fichier Texte TEJ (*.txt)|*.txt|Tous les fichiers (*.*)|*.*",
                    FileName = exportResult.SuggestedFileName
                };

                // ShowDialog returns a nullable bool. A cancelled or closed dialog writes nothing.
                if (saveDialog.ShowDialog() == true)
                {
                    // WriteAllText replaces any existing file. Encoding.UTF8 writes a byte order
                    // mark before the content.
                    File.WriteAllText(saveDialog.FileName, exportResult.FileContent, System.Text.Encoding.UTF8);
                    MessageBox.Show(
                        $"🇹🇳 Export officiel pour la Plateforme TEJ généré avec succès !\n\n" +
                        $"Fichier : {Path.GetFileName(saveDialog.FileName)}\n" +
                        $"Chemin : {saveDialog.FileName}\n\n" +
                        $"📊 Statistiques Déclaration :\n" +
                        $"• Exercice fiscal : {fiscalYear}\n" +
                        $"• Salariés déclarés : {exportResult.TotalBeneficiaries}\n" +
                        $"• Total Brut : {exportResult.TotalGrossAmount:N3} DT\n" +
                        $"• Total Retenues IR : {exportResult.TotalWithheldAmount:N3} DT\n" +
                        $"• Lignes générées : {exportResult.TotalLines}\n\n" +
                        "Ce fichier respecte strictement la structure d'enregistrement DGI (Lignes E, L et 2) et est prêt à être téléversé sur la plateforme TEJ (tej.finances.gov.tn).",
                        "Export TEJ Réussi", MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
            catch (Exception ex)
            {
                // Any failure, in the service export or in the file write, ends up in this error
                // box.
                MessageBox.Show("Erreur lors de la génération de l'export TEJ :\n" + ex.Message, "Erreur Export", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        // ============================================================================
        // UTILITAIRES DE PARSING & FORMATAGE INTELLIGENT DES PRIX (3 DÉCIMALES)
        // ============================================================================
        public static decimal ParsePriceInput(string? text)
        {
            // Null, empty or whitespace input returns 0. The "DT" and "TND" suffixes (any case)
            // and spaces are stripped before parsing.
            if (string.IsNullOrWhiteSpace(text)) return 0m;
            string clean = text.Trim().Replace("DT", "", StringComparison.OrdinalIgnoreCase).Replace("TND", "", StringComparison.OrdinalIgnoreCase).Replace(" ", "");
            // When both separators appear, the later one is taken as the decimal point and the
            // other is dropped. For example, "1.234,567" becomes "1234.567", and "1,234.567" also
            // becomes "1234.567".
            if (clean.Contains(',') && clean.Contains('.'))
            {
                int lastComma = clean.LastIndexOf(',');
                int lastDot = clean.LastIndexOf('.');
                if (lastComma > lastDot)
                    clean = clean.Replace(".", "").Replace(',', '.');
                else
                    clean = clean.Replace(",", "");
            }
            else
            {
                // With a single kind of separator, commas become dots, so "12,5" gives 12.5 and
                // "1,234" gives 1.234, not 1234.
                clean = clean.Replace(',', '.');
            }
            // Text that still does not parse returns 0 instead of throwing, so callers cannot tell
            // an invalid entry from a real zero.
            if (decimal.TryParse(clean, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out decimal result))
            {
                return result;
            }
            return 0m;
        }

        public static string FormatPriceClean(decimal val)
        {
            // Formats with at most three decimals, drops trailing zeros and uses a dot with no
            // grouping. For example, 12.500 gives "12.5", 7.000 gives "7", and 1.23456 gives
            // "1.235".
            return val.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);
        }

        public static string FormatPriceCleanWithCurrency(decimal val)
        {
            // Adds the " DT" suffix to the same format, so 12.5 gives "12.5 DT".
            return FormatPriceClean(val) + " DT";
        }

        #region Propriétés CurrentUser / Rôle

        /// <summary>
        /// Utilisateur connecté actuellement. Null si aucun utilisateur n'est connecté.
        /// </summary>
        public Core.Models.User? CurrentUser => _currentUser;

        /// <summary>
        /// Indique si l'utilisateur courant est SUPER_ADMIN ou ADMIN.
        /// </summary>
        public bool IsSuperOrAdmin =>
            _currentUser != null &&
            (_currentUser.Role == "SUPER_ADMIN" || _currentUser.Role == "ADMIN");

        #endregion
    }
}
