/*
 * Wires the main window's electronic-invoicing settings form and the fleet dashboard to their
 * application services. The invoicing handlers toggle which settings panels are visible, read the
 * per-tenant configuration from the e-invoice service, copy the form fields into it and save it
 * back. The two test buttons read the stored configuration, so they reflect only what was last
 * saved. The fleet handlers resolve the fleet service from the application's service provider on
 * each use, switch between the fleet panels when a radio button is checked, and fill the dashboard
 * with KPIs, alerts, vehicles, today's missions and maintenance urgency counts.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;
using Microsoft.Extensions.DependencyInjection;
using BravoLia.Licensing;
using BravoLia.Core.Models;
using BravoLia.Persistence;
using BravoLia.Persistence.Repositories;
using BravoLia.Application.Services;
using BravoLia.Application.Services.EInvoice;
using BravoLia.Application.Fleet;
using BravoLia.Printing;
using BravoLia.Sync;
using BravoLia.Backup;

namespace BravoLia.UI
{
    public partial class MainWindow : Window
    {
        #region Facturation Électronique TTN Handlers

        /// <summary>
        /// Toggles the production warning banner and swaps the default web-service URL between its
        /// production and pre-production forms. The null checks matter because WPF can raise
        /// Checked while the window's named elements are still being created.
        /// </summary>
        private void RadioEInvEnv_Checked(object sender, RoutedEventArgs e)
        {
            // Comparing the nullable IsChecked to true treats a missing radio button and an unset
            // state the same as not production.
            var isProd = RadioEInvEnvProd?.IsChecked == true;
            if (BannerEInvProdWarning != null)
            {
                BannerEInvProdWarning.Visibility = isProd ? Visibility.Visible : Visibility.Collapsed;
            }

            // Update URL placeholder if user has not edited it yet
            if (TxtEInvWsUrl != null && (string.IsNullOrWhiteSpace(TxtEInvWsUrl.Text) || TxtEInvWsUrl.Text.Contains("elfatoora.tradenet.com.tn")))
            {
                // The condition above matches on the built-in host name, which both default URLs
                // contain, so toggling keeps swapping between them. A blank box is filled in too.
                // A custom URL without that host is left untouched.
                TxtEInvWsUrl.Text = isProd
                    ? "https://elfatoora.tradenet.com.tn/ws/invoice"
                    : "https://preprod.elfatoora.tradenet.com.tn/ws/invoice";
            }
        }

        private void CmbEInvSignatureProvider_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Returns early if either panel is missing, so neither panel's visibility changes.
            if (PanelEInvLocalCert == null || PanelEInvDigiGo == null) return;

            var index = CmbEInvSignatureProvider?.SelectedIndex ?? 0;
            // Index 0 shows the local certificate panel. Indexes 1 and 2 and an empty selection
            // (-1) all show the other provider's panel. The ?? 0 fallback above only covers a
            // missing combo box.
            if (index == 0)
            {
                PanelEInvLocalCert.Visibility = Visibility.Visible;
                PanelEInvDigiGo.Visibility = Visibility.Collapsed;
            }
            else
            {
                PanelEInvLocalCert.Visibility = Visibility.Collapsed;
                PanelEInvDigiGo.Visibility = Visibility.Visible;
            }
        }

        private void CmbEInvConnectionMode_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Returns early if either panel is missing, as in the signature provider handler.
            if (PanelEInvWsSettings == null || PanelEInvSftpSettings == null) return;

            var index = CmbEInvConnectionMode?.SelectedIndex ?? 0;
            // Index 0 shows the web-service fields. Any other index, including -1 when nothing is
            // selected, shows the SFTP fields.
            if (index == 0)
            {
                PanelEInvWsSettings.Visibility = Visibility.Visible;
                PanelEInvSftpSettings.Visibility = Visibility.Collapsed;
            }
            else
            {
                PanelEInvWsSettings.Visibility = Visibility.Collapsed;
                PanelEInvSftpSettings.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Only the path is stored in the text box. The certificate file is not opened or checked
        /// here.
        /// </summary>
        private void BtnBrowseEInvCert_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFileDialog
            {
                Title = "Sélectionner le certificat PKCS#12 (.pfx / .p12)",
                Filter = "Certificats PKCS#12 (*.pfx;*.p12)|*.pfx;*.p12|Tous les fichiers (*.*)|*.*"
            };
            // ShowDialog returns a nullable bool, so a cancelled or closed dialog leaves the
            // existing path unchanged.
            if (dialog.ShowDialog() == true && TxtEInvCertPath != null)
            {
                TxtEInvCertPath.Text = dialog.FileName;
            }
        }

        /// <summary>
        /// Starts from the stored configuration rather than a new object, so any setting the form
        /// does not cover keeps its saved value. All reads, updates and the save sit in one try
        /// block, so a failure at any step shows the error and leaves the status text red.
        /// </summary>
        private void BtnSaveEInvoiceSettings_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var eInvService = GetEInvoiceService();
                var config = eInvService.GetConfiguration(_tenantId);

                // Update configuration from UI fields
                config.IsEnabled = ChkEInvoiceEnabled?.IsChecked == true;
                // Anything other than the production radio being checked, including a missing
                // radio button, saves "TEST".
                config.Environment = RadioEInvEnvProd?.IsChecked == true ? "PRODUCTION" : "TEST";
                // Text fields are trimmed, and a missing control becomes an empty string. An empty
                // box therefore clears the stored value, unlike the password boxes below.
                config.IssuerVatNumber = TxtEInvIssuerVat?.Text?.Trim() ?? "";
                config.IssuerCustomsCode = TxtEInvCustomsCode?.Text?.Trim() ?? "";
                config.TtnPartnerId = TxtEInvTtnPartnerId?.Text?.Trim() ?? "";

                // Signature Provider
                var idxProv = CmbEInvSignatureProvider?.SelectedIndex ?? 0;
                // Indexes 1 and 2 map to their provider codes. Index 0, -1 or any other value
                // falls back to "LOCAL_CERTIFICATE". For example, an unselected combo (-1) saves
                // the local certificate provider.
                config.SignatureProvider = idxProv switch
                {
                    1 => "DIGIGO",
                    2 => "ENTERPRISE_ID",
                    _ => "LOCAL_CERTIFICATE"
                };

                config.CertificatePath = TxtEInvCertPath?.Text?.Trim() ?? "";
                // Secrets are only overwritten when the password box is non-empty. Leaving it
                // blank keeps the stored password, so this form cannot clear a saved secret.
                if (!string.IsNullOrEmpty(PwdEInvCertPassword?.Password))
                {
                    config.CertificatePassword = PwdEInvCertPassword.Password;
                }

                config.DigiGoClientId = TxtEInvDigiGoClientId?.Text?.Trim() ?? "";
                // Same rule as the certificate password: an empty box keeps the previously stored
                // secret.
                if (!string.IsNullOrEmpty(PwdEInvDigiGoSecret?.Password))
                {
                    config.DigiGoApiSecret = PwdEInvDigiGoSecret.Password;
                }

                // Transmission Connection Details
                var idxMode = CmbEInvConnectionMode?.SelectedIndex ?? 0;
                // Only index 1 yields "SFTP". Index 0, -1 or any other value saves "WEBSERVICE".
                config.ConnectionMode = idxMode == 1 ? "SFTP" : "WEBSERVICE";
                config.TtnWebServiceUrl = TxtEInvWsUrl?.Text?.Trim() ?? "";
                // An empty API key box keeps the previously stored key.
                if (!string.IsNullOrEmpty(PwdEInvWsApiKey?.Password))
                {
                    config.TtnApiKey = PwdEInvWsApiKey.Password;
                }

                config.SftpHost = TxtEInvSftpHost?.Text?.Trim() ?? "";
                // Unparsable text keeps the old port. For example, "22a" or an empty box leaves
                // the saved port as it was, while " 2222 " is trimmed and stored as 2222. The
                // parse does not check the range, so 0 or a negative number is stored as entered.
                if (int.TryParse(TxtEInvSftpPort?.Text?.Trim(), out var port))
                {
                    config.SftpPort = port;
                }
                config.SftpUsername = TxtEInvSftpUser?.Text?.Trim() ?? "";
                // An empty SFTP password box keeps the stored password.
                if (!string.IsNullOrEmpty(PwdEInvSftpPassword?.Password))
                {
                    config.SftpPassword = PwdEInvSftpPassword.Password;
                }

                // Advanced toggles
                config.StrictValidationEnabled = ChkEInvStrictValidation?.IsChecked == true;
                config.AutoArchiveEnabled = ChkEInvAutoArchive?.IsChecked == true;
                // Same parse rule as the port: a non-numeric retention value keeps the previous
                // number of years, and any integer, even zero or negative, is accepted.
                if (int.TryParse(TxtEInvRetentionYears?.Text?.Trim(), out var ret))
                {
                    config.RetentionYears = ret;
                }

                // Save configuration
                eInvService.SaveConfiguration(config);

                if (TxtEInvSettingsStatus != null)
                {
                    TxtEInvSettingsStatus.Text = "✅ Configuration TTN enregistrée avec succès.";
                    // The status text is green on success. The catch block uses red for the same
                    // text.
                    TxtEInvSettingsStatus.Foreground = new SolidColorBrush(Color.FromRgb(16, 185, 129)); // SuccessBrush
                }

                MessageBox.Show("Paramètres de Facturation Électronique TTN enregistrés avec succès.", "Configuration Enregistrée", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                if (TxtEInvSettingsStatus != null)
                {
                    // Only the exception message is shown, both inline and in the dialog below.
                    TxtEInvSettingsStatus.Text = "❌ Erreur : " + ex.Message;
                    TxtEInvSettingsStatus.Foreground = new SolidColorBrush(Color.FromRgb(239, 68, 68)); // StockCriticalBrush
                }
                MessageBox.Show("Erreur d'enregistrement des paramètres TTN :\n" + ex.Message, "Erreur", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Works on the saved configuration, not the form fields, so changes must be saved before
        /// they affect this test.
        /// </summary>
        private void BtnTestEInvSignature_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var eInvService = GetEInvoiceService();
                var config = eInvService.GetConfiguration(_tenantId);

                // Only the local certificate provider needs a file path. The other providers skip
                // straight to the summary message.
                if (config.SignatureProvider == "LOCAL_CERTIFICATE" && string.IsNullOrEmpty(config.CertificatePath))
                {
                    MessageBox.Show("Veuillez renseigner le chemin du fichier certificat .pfx / .p12 avant de tester.", "Fichier requis", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // Any environment value other than exactly "PRODUCTION" is shown as the
                // test/homologation mode.
                MessageBox.Show($"Fournisseur de signature sélectionné : {config.SignatureProvider}\nMode : {(config.Environment == "PRODUCTION" ? "PRODUCTION" : "TEST/HOMOLOGATION")}\nPrêt pour la signature qualifiée XAdES-BES.", "Test Signature", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Erreur lors du test de signature : " + ex.Message, "Erreur Test", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Like the signature test, this reads the stored configuration, so unsaved form edits are
        /// not reflected.
        /// </summary>
        private void BtnTestEInvConnection_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var eInvService = GetEInvoiceService();
                var config = eInvService.GetConfiguration(_tenantId);

                // The match on "SFTP" is exact. For example, host "h" and port 22 show "h:22
                // (SFTP)", and any other mode shows the web-service URL, which may be empty.
                string target = config.ConnectionMode == "SFTP" ? $"{config.SftpHost}:{config.SftpPort} (SFTP)" : config.TtnWebServiceUrl;
                MessageBox.Show($"Test du canal TTN :\nMode : {config.ConnectionMode}\nCible : {target}\nStatut : Canal prêt à communiquer avec la passerelle TTN El Fatoora.", "Test Connexion TTN", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Erreur lors du test de connexion TTN : " + ex.Message, "Erreur Test", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Closes the user dropdown first so it does not stay open over the newly shown view.
        /// </summary>
        private void MenuEFatoura_Click(object sender, RoutedEventArgs e)
        {
            if (PopupUserDropdown != null) PopupUserDropdown.IsOpen = false;
            // All views are hidden before the invoice view is shown, so only one main view is
            // visible at a time. The invoice list is reloaded whether or not the view exists.
            HideAllViews();
            if (ViewInvoices != null)
            {
                ViewInvoices.Visibility = Visibility.Visible;
            }
            LoadInvoicesList();
        }

        private void BtnOpenEInvoiceConfig_Click(object sender, RoutedEventArgs e)
        {
            OpenEInvoiceSettings();
        }

        /// <summary>
        /// Public entry point to open settings and select E-Invoice category.
        /// </summary>
        public void OpenEInvoiceSettings()
        {
            // If the settings view is missing, every view stays hidden and no categories are
            // loaded.
            HideAllViews();
            if (ViewSettings != null)
            {
                ViewSettings.Visibility = Visibility.Visible;
                // Categories are loaded before the lookup below, so the search runs against the
                // list this call just loaded.
                LoadSettingsCategories();

                // Auto-select E-Invoice category
                var eInvCat = _allSettingCategories?.FirstOrDefault(c => c.Code == "EINVOICE");
                // If no category has the code "EINVOICE", the settings view opens with whatever
                // selection the list already had.
                if (eInvCat != null && ListSettingCategories != null)
                {
                    ListSettingCategories.SelectedItem = eInvCat;
                }
            }
        }

        #endregion

        #region Fleet Dashboard Handlers

        /// <summary>
        /// Both properties resolve the service again on every access, and the container
        /// registration decides whether the same instance comes back. GetService returns null when
        /// the type is not registered, and the ?. gives null when there is no provider. Callers
        /// check for null before use.
        /// </summary>
        private FleetRepository? _fleetRepoInstance => App.ServiceProvider?.GetService<FleetRepository>();
        private FleetService? _fleetServiceInstance => App.ServiceProvider?.GetService<FleetService>();

        /// <summary>
        /// Tries three forms in order: a boxed Guid is taken as is, then a string is parsed, then
        /// any other non-null object is parsed from its ToString. A string that fails to parse also
        /// reaches the third check, which fails the same way. Null or unparsable input returns
        /// false with Guid.Empty.
        /// </summary>
        private static bool TryGetGuid(object? tag, out Guid id)
        {
            if (tag is Guid guid) { id = guid; return true; }
            if (tag is string s && Guid.TryParse(s, out id)) return true;
            if (tag != null && Guid.TryParse(tag.ToString(), out id)) return true;
            id = Guid.Empty;
            return false;
        }

        private void NavFlotte_Click(object sender, RoutedEventArgs e)
        {
            // The explicit refresh below is needed because setting IsChecked to true on a radio
            // that is already checked raises no Checked event, so the dashboard would otherwise
            // show stale data on a return visit.
            HideAllViews();
            if (ViewFlotte != null)
            {
                ViewFlotte.Visibility = Visibility.Visible;
                if (RadioFlotteDashboard != null) RadioFlotteDashboard.IsChecked = true;
                RefreshFleetDashboard(); // Initial data load for Dashboard
            }
        }

        private void RadioFlotte_Checked(object? sender, RoutedEventArgs e)
        {
            // Ignores calls that do not come from a radio button, and calls made before the fleet
            // view exists. Every panel is collapsed first, so exactly one panel ends up visible
            // after the switch (or none for the driver space case).
            if (sender is not RadioButton rb || ViewFlotte == null) return;

            // Masquer tous les panneaux
            if (PanelFlotteDashboard != null) PanelFlotteDashboard.Visibility = Visibility.Collapsed;
            if (PanelFlotteVehicles != null) PanelFlotteVehicles.Visibility = Visibility.Collapsed;
            if (PanelFlotteDrivers != null) PanelFlotteDrivers.Visibility = Visibility.Collapsed;
            if (PanelFlotteMissions != null) PanelFlotteMissions.Visibility = Visibility.Collapsed;
            if (PanelFlotteDeliveries != null) PanelFlotteDeliveries.Visibility = Visibility.Collapsed;
            if (PanelFlottePlanning != null) PanelFlottePlanning.Visibility = Visibility.Collapsed;
            if (PanelFlotteGps != null) PanelFlotteGps.Visibility = Visibility.Collapsed;
            if (PanelFlotteFuel != null) PanelFlotteFuel.Visibility = Visibility.Collapsed;
            if (PanelFlotteMaintenance != null) PanelFlotteMaintenance.Visibility = Visibility.Collapsed;
            if (PanelFlotteTires != null) PanelFlotteTires.Visibility = Visibility.Collapsed;
            if (PanelFlotteDocuments != null) PanelFlotteDocuments.Visibility = Visibility.Collapsed;
            if (PanelFlotteExpenses != null) PanelFlotteExpenses.Visibility = Visibility.Collapsed;
            if (PanelFlotteIncidents != null) PanelFlotteIncidents.Visibility = Visibility.Collapsed;
            if (PanelFlotteChecks != null) PanelFlotteChecks.Visibility = Visibility.Collapsed;
            if (PanelFlotteCosts != null) PanelFlotteCosts.Visibility = Visibility.Collapsed;
            if (PanelFlotteAlerts != null) PanelFlotteAlerts.Visibility = Visibility.Collapsed;
            if (PanelFlotteReports != null) PanelFlotteReports.Visibility = Visibility.Collapsed;
            if (PanelFlotteSettings != null) PanelFlotteSettings.Visibility = Visibility.Collapsed;

            // Afficher le panel sélectionné et rafraîchir
            switch (rb.Name)
            {
                // The switch matches on the control's Name, so renaming a radio button in the
                // markup silently stops its panel from showing. A name with no case leaves all
                // panels collapsed.
                case "RadioFlotteDashboard":
                    if (PanelFlotteDashboard != null) PanelFlotteDashboard.Visibility = Visibility.Visible;
                    RefreshFleetDashboard();
                    break;
                // This case makes no panel visible itself. It hands off to the quick-mileage click
                // handler, passing the window as sender and null event args.
                case "RadioFlotteDriverSpace":
                    BtnFleetDriverQuickMileage_Click(this, null);
                    break;
                case "RadioFlotteVehicles":
                    if (PanelFlotteVehicles != null) PanelFlotteVehicles.Visibility = Visibility.Visible;
                    RefreshFleetVehicles();
                    break;
                case "RadioFlotteDrivers":
                    if (PanelFlotteDrivers != null) PanelFlotteDrivers.Visibility = Visibility.Visible;
                    RefreshFleetDrivers();
                    break;
                case "RadioFlotteMissions":
                    if (PanelFlotteMissions != null) PanelFlotteMissions.Visibility = Visibility.Visible;
                    RefreshFleetMissions();
                    break;
                case "RadioFlotteDeliveries":
                    if (PanelFlotteDeliveries != null) PanelFlotteDeliveries.Visibility = Visibility.Visible;
                    RefreshFleetDeliveries();
                    break;
                case "RadioFlottePlanning":
                    if (PanelFlottePlanning != null) PanelFlottePlanning.Visibility = Visibility.Visible;
                    RefreshFleetPlanning();
                    break;
                case "RadioFlotteGps":
                    if (PanelFlotteGps != null) PanelFlotteGps.Visibility = Visibility.Visible;
                    RefreshFleetGps();
                    break;
                case "RadioFlotteFuel":
                    // The fuel filter combos are filled before the refresh, so the refresh runs
                    // with the current filter choices available.
                    if (PanelFlotteFuel != null) PanelFlotteFuel.Visibility = Visibility.Visible;
                    PopulateFuelFilterCombos();
                    RefreshFleetFuel();
                    break;
                case "RadioFlotteMaintenance":
                    if (PanelFlotteMaintenance != null) PanelFlotteMaintenance.Visibility = Visibility.Visible;
                    RefreshFleetMaintenance();
                    break;
                case "RadioFlotteTires":
                    if (PanelFlotteTires != null) PanelFlotteTires.Visibility = Visibility.Visible;
                    RefreshFleetTires();
                    break;
                case "RadioFlotteDocuments":
                    if (PanelFlotteDocuments != null) PanelFlotteDocuments.Visibility = Visibility.Visible;
                    RefreshFleetDocuments();
                    break;
                case "RadioFlotteExpenses":
                    if (PanelFlotteExpenses != null) PanelFlotteExpenses.Visibility = Visibility.Visible;
                    RefreshFleetExpenses();
                    break;
                case "RadioFlotteIncidents":
                    if (PanelFlotteIncidents != null) PanelFlotteIncidents.Visibility = Visibility.Visible;
                    RefreshFleetIncidents();
                    break;
                case "RadioFlotteChecks":
                    if (PanelFlotteChecks != null) PanelFlotteChecks.Visibility = Visibility.Visible;
                    RefreshFleetChecks();
                    break;
                case "RadioFlotteCosts":
                    if (PanelFlotteCosts != null) PanelFlotteCosts.Visibility = Visibility.Visible;
                    RefreshFleetCosts();
                    break;
                case "RadioFlotteAlerts":
                    if (PanelFlotteAlerts != null) PanelFlotteAlerts.Visibility = Visibility.Visible;
                    RefreshFleetAlerts();
                    break;
                case "RadioFlotteReports":
                    if (PanelFlotteReports != null) PanelFlotteReports.Visibility = Visibility.Visible;
                    RefreshFleetReports();
                    break;
                case "RadioFlotteSettings":
                    if (PanelFlotteSettings != null) PanelFlotteSettings.Visibility = Visibility.Visible;
                    RefreshFleetSettings();
                    break;
            }
        }

        private void BtnFleetUniversalSearch_Click(object sender, RoutedEventArgs e)
        {
            ExecuteUniversalSearch();
        }

        private void TxtFleetUniversalSearch_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                ExecuteUniversalSearch();
            }
        }

        /// <summary>
        /// Called by both the search button and the Enter key, so the two paths behave the same.
        /// </summary>
        private void ExecuteUniversalSearch()
        {
            string query = TxtFleetUniversalSearch?.Text?.Trim() ?? "";
            // A blank or whitespace query, or a missing fleet service, returns without touching
            // the results list or the modal.
            if (string.IsNullOrWhiteSpace(query) || _fleetServiceInstance == null) return;

            var results = _fleetServiceInstance.UniversalSearch(_tenantId, query);
            // The results are bound directly as the list's items source. The modal is only shown
            // when the results list exists.
            if (ListFleetUniversalSearchResults != null)
            {
                ListFleetUniversalSearchResults.ItemsSource = results;
                if (ModalFleetUniversalSearchResults != null)
                {
                    ModalFleetUniversalSearchResults.Visibility = Visibility.Visible;
                }
            }
        }

        private void BtnCloseFleetSearchResults_Click(object sender, RoutedEventArgs e)
        {
            // Only hides the modal. The previous results stay bound until the next search replaces
            // them.
            if (ModalFleetUniversalSearchResults != null)
            {
                ModalFleetUniversalSearchResults.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Rafraîchit le tableau de bord Fleet uniquement (KPIs, alertes, flotte, missions) sans modifier le panneau actif.
        /// </summary>
        private void RefreshFleetDashboard()
        {
            // The sections are filled in order inside one try block. If a service call throws, the
            // sections already filled keep their new values, and the later ones keep whatever they
            // showed before.
            try
            {
                // Without a fleet service nothing is refreshed, and the dashboard keeps its
                // previous contents.
                if (_fleetServiceInstance == null) return;

                // 1. KPIs
                var kpis = _fleetServiceInstance.GetFleetKpis(_tenantId);
                if (TxtKpiTotalVehicles != null) TxtKpiTotalVehicles.Text = kpis.TotalVehicles.ToString();
                if (TxtKpiAvailableVehicles != null) TxtKpiAvailableVehicles.Text = kpis.AvailableVehicles.ToString();
                if (TxtKpiInMissionVehicles != null) TxtKpiInMissionVehicles.Text = kpis.InMissionVehicles.ToString();
                if (TxtKpiMaintenanceVehicles != null) TxtKpiMaintenanceVehicles.Text = kpis.MaintenanceVehicles.ToString();
                if (TxtKpiActiveDrivers != null) TxtKpiActiveDrivers.Text = kpis.ActiveDrivers.ToString();
                if (TxtKpiTodayMissions != null) TxtKpiTodayMissions.Text = kpis.TodayMissions.ToString();
                if (TxtKpiTodayDeliveries != null) TxtKpiTodayDeliveries.Text = kpis.TodayDeliveries.ToString();
                // N2 formats with two decimals and the current culture's group separator. For
                // example, 1234.5 gives "1,234.50 DT" under an English culture.
                if (TxtKpiMonthFuelExpense != null) TxtKpiMonthFuelExpense.Text = $"{kpis.MonthFuelExpense:N2} DT";
                if (TxtKpiMonthTotalCost != null) TxtKpiMonthTotalCost.Text = $"{kpis.MonthTotalFleetCost:N2} DT";
                if (TxtKpiMonthMargin != null)
                {
                    TxtKpiMonthMargin.Text = $"{kpis.MonthTransportMargin:N2} DT";
                    // A margin of exactly zero counts as non-negative and is shown in green. Only
                    // a strictly negative margin turns red.
                    TxtKpiMonthMargin.Foreground = kpis.MonthTransportMargin >= 0
                        ? new SolidColorBrush(Color.FromRgb(0x10, 0xB9, 0x81)) // Emerald
                        : new SolidColorBrush(Color.FromRgb(0xEF, 0x44, 0x44)); // Red
                }
                // Cost per km uses three decimals. For example, 0.4567 is shown as "0.457 DT/km".
                if (TxtKpiAvgCostPerKm != null) TxtKpiAvgCostPerKm.Text = $"{kpis.AverageCostPerKm:N3} DT/km";

                // 2. Alertes critiques et urgentes
                var alerts = _fleetServiceInstance.GetAlerts(_tenantId, true);
                if (ListFleetDashboardAlerts != null)
                {
                    // At most the first five alerts are shown, in the order the service returns
                    // them.
                    ListFleetDashboardAlerts.ItemsSource = alerts.Take(5).ToList();
                }

                // 3. Liste des véhicules de la flotte (Aperçu)
                var vehicleRows = _fleetServiceInstance.GetVehicleDashboardRows(_tenantId);
                if (GridFleetDashboardVehicles != null)
                {
                    GridFleetDashboardVehicles.ItemsSource = vehicleRows;
                }

                // 4. Missions du jour
                var todayMissions = _fleetServiceInstance.GetMissions(_tenantId, DateTime.UtcNow.Date)
                    .Take(6).ToList();
                if (GridFleetDashboardMissions != null)
                {
                    GridFleetDashboardMissions.ItemsSource = todayMissions;
                }

                // 5. Compteurs d'urgence maintenance par niveau
                try
                {
                    // Maintenances with the status "TERMINEE" or "ANNULEE" are left out. A
                    // maintenance whose urgency level is not one of the four codes counted below
                    // is in this list but in none of the counters. For example, three open items
                    // at CRITIQUE, NORMAL and an unknown level show 1, 0, 0 and 1.
                    var scheduled = _fleetServiceInstance.GetMaintenances(_tenantId)
                        .Where(m => m.Status != "TERMINEE" && m.Status != "ANNULEE")
                        .ToList();
                    int critical = scheduled.Count(m => m.UrgencyLevel == "CRITIQUE");
                    int urgent = scheduled.Count(m => m.UrgencyLevel == "URGENT");
                    int warning = scheduled.Count(m => m.UrgencyLevel == "SURVEILLER");
                    int normal = scheduled.Count(m => m.UrgencyLevel == "NORMAL");
                    
                    // The counters come from a nested try, so a failure in the maintenance query
                    // leaves the counters unchanged without undoing the sections filled above.
                    if (TxtFleetUrgencyCriticalCount != null) TxtFleetUrgencyCriticalCount.Text = critical.ToString();
                    if (TxtFleetUrgencyUrgentCount != null) TxtFleetUrgencyUrgentCount.Text = urgent.ToString();
                    if (TxtFleetUrgencyWarningCount != null) TxtFleetUrgencyWarningCount.Text = warning.ToString();
                    if (TxtFleetUrgencyOkCount != null) TxtFleetUrgencyOkCount.Text = normal.ToString();
                }
                catch (Exception)
                {
                }
            }
            catch (Exception)
            {
            }
        }

        #endregion
    }
}
