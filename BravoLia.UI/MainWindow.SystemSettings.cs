/*
 * Runs the main window's system settings panels. It saves the printer form and shows and updates
 * license state through the LicenseManager taken from the app service provider. It reads and
 * writes the tenant security policy, lists audit logs and feature flags, creates backups and runs
 * SQLite maintenance commands. It also loads generic settings for a category and drives the meal
 * card panel (operator, capture mode, barcode check). Most handlers read controls, call a
 * settings, backup, repository or service field, then reload the matching grid or text so the
 * screen shows what was stored. SelectMealOperatorByCode sets _selectedMealOperator, which the
 * barcode check then reads for the operator Id and name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using BravoLia.Core.Models;
using BravoLia.Printing;
using Microsoft.Extensions.DependencyInjection;

namespace BravoLia.UI
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Updates _editingPrinter in place when it is set, otherwise builds a new printer with a
        /// fresh Id and the current tenant and store. After SavePrinter the modal is hidden and the
        /// list is reloaded.
        /// </summary>
        private void BtnSavePrinterModal_Click(object sender, RoutedEventArgs e)
        {
            string name = TxtPrintFormName.Text.Trim();
            // A name that is empty after trimming stops here, before any printer object is created
            // or changed.
            if (string.IsNullOrEmpty(name))
            {
                MessageBox.Show("Veuillez saisir un nom d'imprimante.", "Validation", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var typeItem = CmbPrintFormType.SelectedItem as ComboBoxItem;
            var interfaceItem = CmbPrintFormInterface.SelectedItem as ComboBoxItem;

            // Reusing the edited instance keeps its Id, so SavePrinter gets the same identity back
            // rather than a new row.
            var printer = _editingPrinter ?? new PrinterItem
            {
                Id = Guid.NewGuid(),
                TenantId = _tenantId,
                StoreId = _storeId
            };

            printer.Name = name;
            // Only the first space-separated word of the combo item label is kept as the code,
            // e.g. label "A B" gives "A". No selection, or a selected item that is not a
            // ComboBoxItem, falls back to the default.
            printer.PrinterType = typeItem?.Content?.ToString()?.Split(' ')[0] ?? "THERMAL_80";
            printer.InterfaceType = interfaceItem?.Content?.ToString()?.Split(' ')[0] ?? "WINDOWS_DRIVER";
            printer.WindowsDriverName = TxtPrintFormAddress.Text.Trim();
            printer.IpAddress = TxtPrintFormAddress.Text.Trim();
            // IsChecked is a nullable bool, so "== true" turns both null and false into false.
            printer.IsDefaultPos = ChkPrintFormDefaultPos.IsChecked == true;
            printer.IsDefaultCommercial = ChkPrintFormDefaultA4.IsChecked == true;
            // Every save through this form marks the printer active.
            printer.IsActive = true;

            _settingsService.SavePrinter(printer);

            ModalPrinterForm.Visibility = Visibility.Collapsed;
            // The reload runs after saving so the list reflects stored data, including a newly
            // added printer.
            LoadPrintersSettings();
        }
        #region License Management

        /// <summary>
        /// Fills the license panel from GetLicenseDetails. Any exception is swallowed, so controls
        /// not yet reached keep their previous values.
        /// </summary>
        private void LoadLicenseSettings()
        {
            try
            {
                var licenseManager = App.ServiceProvider.GetRequiredService<BravoLia.Licensing.LicenseManager>();
                var details = licenseManager.GetLicenseDetails();

                TxtLicenseBadgeText.Text = details.Status;
                // The background depends only on IsActive. Border and text take StatusColor, which
                // must be a string BrushConverter accepts; otherwise the exception lands in the
                // catch and the fields below stay unchanged.
                BadgeLicenseStatus.Background = (Brush)new System.Windows.Media.BrushConverter().ConvertFromString(details.IsActive ? "#064E3B" : "#450A0A")!;
                BadgeLicenseStatus.BorderBrush = (Brush)new System.Windows.Media.BrushConverter().ConvertFromString(details.StatusColor)!;
                TxtLicenseBadgeText.Foreground = (Brush)new System.Windows.Media.BrushConverter().ConvertFromString(details.StatusColor)!;

                TxtLicKeyVal.Text = details.LicenseKey;
                TxtLicClientVal.Text = details.ClientName;
                TxtLicShopVal.Text = details.ShopName;
                TxtLicPosVal.Text = details.PointOfSaleName;
                TxtLicActivatedVal.Text = details.ActivatedAt;
                TxtLicExpiresVal.Text = details.ExpiresAt;
                TxtLicMachineIdVal.Text = details.MachineId;
                TxtLicMacVal.Text = details.MacAddress;
                TxtLicHostVal.Text = details.Hostname;
                TxtLicLastCheckVal.Text = details.LastCheckAt;
                TxtLicVersionVal.Text = details.AppVersion;
                TxtLicSyncVal.Text = details.SyncStatus;
            }
            catch
            {
                // Keep defaults
            }
        }

        /// <summary>
        /// An async void handler, so its own try/catch is the only place errors from the heartbeat
        /// are handled. If ValidateHeartbeatAsync throws, the panel is not reloaded and only the
        /// error text is shown.
        /// </summary>
        private async void BtnSyncLicense_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var licenseManager = App.ServiceProvider.GetRequiredService<BravoLia.Licensing.LicenseManager>();
                var success = await licenseManager.ValidateHeartbeatAsync();
                // Reloads before either message so the panel already shows the new state while the
                // dialog is open, whatever the heartbeat returned.
                LoadLicenseSettings();
                
                if (success)
                {
                    MessageBox.Show("Synchronisation réussie auprés du serveur officiel.", "Licence CYLAFEN", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                else
                {
                    // A false heartbeat result is reported as offline mode rather than as an
                    // error.
                    MessageBox.Show("⚠️ Impossible de joindre le serveur. Mode hors-ligne actif (30 jours de grâce).", "Mode Hors-Ligne", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Erreur sync : " + ex.Message, "Erreur", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Nothing happens unless the user answers Yes. The panel is reloaded only when the
        /// activation dialog returns true; cancelling or closing it leaves the panel as it was.
        /// </summary>
        private void BtnReactivateLicense_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var res = MessageBox.Show("Souhaitez-vous réactiver ou modifiéer la licence de cette caisse ?\n\nCela ouvrira la fenêtre d'activation officielle.", "Réactivation CYLAFEN", MessageBoxButton.YesNo, MessageBoxImage.Question);
                if (res == MessageBoxResult.Yes)
                {
                    var licenseManager = App.ServiceProvider.GetRequiredService<BravoLia.Licensing.LicenseManager>();
                    // Setting Owner makes the dialog an owned window of this one, so it stays
                    // above the main window while it is open.
                    var activationWindow = new ActivationWindow(licenseManager)
                    {
                        Owner = this
                    };
                    // ShowDialog blocks here until the activation window closes and returns a
                    // nullable bool.
                    var result = activationWindow.ShowDialog();
                    if (result == true)
                    {
                        LoadLicenseSettings();
                        MessageBox.Show("Licence mise à jour avec succès.", "Activation Réussie", MessageBoxButton.OK, MessageBoxImage.Information);
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Erreur : " + ex.Message, "Erreur", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// After Yes, calls DeactivateOnlineAsync with a fixed reason, shows the message it returns
        /// and then shuts the application down.
        /// </summary>
        private async void BtnDeactivateLicense_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var res = MessageBox.Show(
                    "⚠️ ATTENTION : TRANSFERT OU REMPLACEMENT DE MACHINE\n\n" +
                    "Souhaitez-vous libérer cette licence de ce PC ?\n\n" +
                    "• La liaison matérielle avec ce poste sera supprimée sur le serveur officiel licences.example.\n" +
                    "• Vous pourrez ensuite installer et réactiver cette même licence sur un autre ordinateur.\n" +
                    "• L'application CYLAFEN se fermera sur ce poste.\n\n" +
                    "Confirmez-vous la libération et le transfert de votre licence ?",
                    "Transférer / Libérer la licence", MessageBoxButton.YesNo, MessageBoxImage.Warning);

                if (res == MessageBoxResult.Yes)
                {
                    var licenseManager = App.ServiceProvider.GetRequiredService<BravoLia.Licensing.LicenseManager>();
                    var (success, message) = await licenseManager.DeactivateOnlineAsync("Demande de transfert par le commerçant");
                    MessageBox.Show(message, "Licence libérée", MessageBoxButton.OK, MessageBoxImage.Information);
                    
                    // Runs only after the message box closes, because MessageBox.Show is modal.
                    System.Windows.Application.Current.Shutdown();
                }
            }
            catch (Exception ex)
            {
                // An exception thrown before Shutdown lands here, and the application keeps
                // running.
                MessageBox.Show("Erreur lors de la libération : " + ex.Message, "Erreur", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        #endregion

        #region Security Management

        /// <summary>
        /// Copies the tenant policy into the form: numbers as plain text, booleans into the
        /// checkboxes.
        /// </summary>
        private void LoadSecuritySettings()
        {
            var policy = _settingsService.GetSecurityPolicy(_tenantId);
            TxtSecSessionTimeout.Text = policy.SessionTimeoutMinutes.ToString();
            TxtSecAutoLock.Text = policy.AutoLockScreenMinutes.ToString();
            TxtSecMaxAttempts.Text = policy.MaxLoginAttempts.ToString();
            TxtSecLockoutDuration.Text = policy.LockoutDurationMinutes.ToString();
            TxtSecMinPassLen.Text = policy.MinPasswordLength.ToString();
            TxtSecPassExpiryDays.Text = policy.PasswordExpiryDays.ToString();
            ChkSecRequireComplex.IsChecked = policy.RequireComplexPassword;
            ChkSecAllowPin.IsChecked = policy.AllowQuickPinLogin;
        }

        /// <summary>
        /// Re-reads the stored policy and overwrites only the fields on screen, so other policy
        /// fields keep their stored values. Each TryParse leaves 0 when parsing fails.
        /// </summary>
        private void SaveSecuritySettings()
        {
            var policy = _settingsService.GetSecurityPolicy(_tenantId);
            int.TryParse(TxtSecSessionTimeout.Text, out int st);
            int.TryParse(TxtSecAutoLock.Text, out int al);
            int.TryParse(TxtSecMaxAttempts.Text, out int ma);
            int.TryParse(TxtSecLockoutDuration.Text, out int ld);
            int.TryParse(TxtSecMinPassLen.Text, out int mp);
            int.TryParse(TxtSecPassExpiryDays.Text, out int pe);

            // Zero, negative or unparsable input falls back to a default: "abc" gives 0 and then
            // 60, "-3" gives 60, "20" stays 20. The same pattern applies below with defaults 5, 15
            // and 4.
            policy.SessionTimeoutMinutes = st > 0 ? st : 60;
            // Has no fallback: 0 or unparsable text stores 0, and negative numbers are kept as
            // typed. The same holds for PasswordExpiryDays.
            policy.AutoLockScreenMinutes = al;
            policy.MaxLoginAttempts = ma > 0 ? ma : 5;
            policy.LockoutDurationMinutes = ld > 0 ? ld : 15;
            policy.MinPasswordLength = mp > 0 ? mp : 4;
            policy.PasswordExpiryDays = pe;
            policy.RequireComplexPassword = ChkSecRequireComplex.IsChecked == true;
            policy.AllowQuickPinLogin = ChkSecAllowPin.IsChecked == true;

            // The confirmation only appears if the save returns. An exception from
            // SaveSecurityPolicy goes to the caller with no message.
            _settingsService.SaveSecurityPolicy(policy);
            MessageBox.Show("Politiques de sécurité et d'authentification enregistrées !", "Sécurité", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        #endregion

        #region Audit Logs Management

        /// <summary>
        /// Asks the service with the argument 100. ToList fixes the results in a list, so the grid
        /// shows a snapshot until the refresh button reloads it.
        /// </summary>
        private void LoadAuditSettings()
        {
            var logs = _settingsService.GetAuditLogs(100).ToList();
            GridAuditSettings.ItemsSource = logs;
        }

        private void BtnRefreshAudit_Click(object sender, RoutedEventArgs e)
        {
            LoadAuditSettings();
        }

        #endregion

        #region Backup & Restore Management

        /// <summary>
        /// Fills fixed defaults instead of stored values: a Backups folder under local application
        /// data, 30 days, and both checkboxes on. The history grid is then loaded.
        /// </summary>
        private void LoadBackupSettings()
        {
            TxtBackupDir.Text = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BravoLia", "Backups");
            TxtBackupRetentionDays.Text = "30";
            ChkBackupAutoZ.IsChecked = true;
            ChkBackupZip.IsChecked = true;
            LoadBackupHistoryGrid();
        }

        private void BtnCreateBackupNow_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // A blank folder falls back to the same default path used when the panel loads.
                var dir = TxtBackupDir.Text.Trim();
                if (string.IsNullOrEmpty(dir))
                {
                    dir = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BravoLia", "Backups");
                }

                var result = _backupService.CreateBackup(dir, ChkBackupZip.IsChecked == true);
                if (result.Success)
                {
                    // Size is shown in kilobytes with up to two decimals and trailing zeros
                    // dropped: 1536 bytes gives "1.5", 2048 gives "2".
                    MessageBox.Show($"Sauvegarde crée avec succès !\nFichier : {result.BackupFilePath}\nTaille : {result.SizeBytes / 1024.0:0.##} Ko",
                        "Sauvegarde Réussie", MessageBoxButton.OK, MessageBoxImage.Information);
                    // The history grid is refreshed only when the backup succeeded.
                    LoadBackupHistoryGrid();
                }
                else
                {
                    MessageBox.Show("éÉchec de la sauvegarde : " + result.ErrorMessage, "Erreur Sauvegarde", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Erreur : " + ex.Message, "Erreur Sauvegarde", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void BtnRestoreBackup_Click(object sender, RoutedEventArgs e)
        {
            MessageBox.Show("Pour restaurer une base de données, assurez-vous d'avoir fermé toutes les autres sessions de caisse.\nSélectionnez le fichier .db ou .zip d'archive.", "Restauration", MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        #endregion

        #region Feature Flags Management

        /// <summary>
        /// Binds a materialized list. SaveFeatureFlagsSettings reads this same ItemsSource back, so
        /// the grid rows and the saved values are the same objects.
        /// </summary>
        private void LoadFeatureFlagsSettings()
        {
            var flags = _settingsService.GetFeatureFlags(_tenantId).ToList();
            GridFeatureFlags.ItemsSource = flags;
        }

        /// <summary>
        /// The "as" cast yields null when ItemsSource is unset or not a sequence of
        /// FeatureFlagItem; then nothing is saved and no message is shown.
        /// </summary>
        private void SaveFeatureFlagsSettings()
        {
            var flags = GridFeatureFlags.ItemsSource as IEnumerable<FeatureFlagItem>;
            if (flags != null)
            {
                // One ToggleFeatureFlag call per row with the IsEnabled it now holds, changed or
                // not. If a call throws, the flags before it stay written.
                foreach (var flag in flags)
                {
                    _settingsService.ToggleFeatureFlag(_tenantId, flag.FeatureKey, flag.IsEnabled);
                }
                MessageBox.Show("Feature Flags et modules activés avec succès !", "Modules Système", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        #endregion

        #region Maintenance Actions

        /// <summary>
        /// Each maintenance handler opens its own connection, and the using declarations dispose it
        /// and the command when the method ends.
        /// </summary>
        private void BtnMaintCheckIntegrity_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                using var conn = _sqliteContext.CreateConnection();
                using var cmd = conn.CreateCommand();
                cmd.CommandText = "PRAGMA integrity_check;";
                // ExecuteScalar returns only the first column of the first row. integrity_check
                // returns "ok" when it finds no problem, so here only the first reported problem
                // would show.
                var res = cmd.ExecuteScalar()?.ToString();
                TxtMaintResult.Text = "Résultat Intégrité : " + res;
                MessageBox.Show("Intégrité de la base SQLite :\n" + res, "Vérification Base de Donnéeses", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                // Failures here appear only in the result text, with no dialog; the other
                // maintenance handlers do the same.
                TxtMaintResult.Text = "Erreur : " + ex.Message;
            }
        }

        /// <summary>
        /// VACUUM rewrites the whole database file and runs on the UI thread, so the window does
        /// not respond until it finishes.
        /// </summary>
        private void BtnMaintVacuum_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                using var conn = _sqliteContext.CreateConnection();
                using var cmd = conn.CreateCommand();
                cmd.CommandText = "VACUUM;";
                cmd.ExecuteNonQuery();
                TxtMaintResult.Text = "Base compactée et optimisée (VACUUM exécuté avec succès)";
                MessageBox.Show("Optimisation VACUUM terminée avec succès !", "Maintenance", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                TxtMaintResult.Text = "Erreur VACUUM : " + ex.Message;
            }
        }

        /// <summary>
        /// REINDEX with no argument rebuilds every index in the databases on this connection.
        /// </summary>
        private void BtnMaintReindex_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                using var conn = _sqliteContext.CreateConnection();
                using var cmd = conn.CreateCommand();
                cmd.CommandText = "REINDEX;";
                cmd.ExecuteNonQuery();
                TxtMaintResult.Text = "Tous les index ont été reconstruits (REINDEX terminé)";
                MessageBox.Show("Index reconstruits avec succès !", "Maintenance", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                TxtMaintResult.Text = "Erreur REINDEX : " + ex.Message;
            }
        }

        /// <summary>
        /// shrink_memory frees cache held by the connection it runs on, here the one opened just
        /// above.
        /// </summary>
        private void BtnMaintClearCache_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                using var conn = _sqliteContext.CreateConnection();
                using var cmd = conn.CreateCommand();
                cmd.CommandText = "PRAGMA shrink_memory;";
                cmd.ExecuteNonQuery();
                TxtMaintResult.Text = "Mémoire cache SQLite libérérée";
                MessageBox.Show("Caches SQLite purgés !", "Maintenance", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                TxtMaintResult.Text = "Erreur : " + ex.Message;
            }
        }

        #endregion

        #region Generic Parameters Loading

        /// <summary>
        /// Resolves each definition's effective value for the current tenant, store and terminal,
        /// with the definition default as fallback. Each result is wrapped as a view model in the
        /// shared _currentGenericSettings collection.
        /// </summary>
        private void LoadGenericCategorySettings(string categoryCode)
        {
            var definitions = _settingsService.GetCategoryDefinitions(categoryCode).ToList();
            // Clearing first keeps rows from a previously shown category out of the new one.
            _currentGenericSettings.Clear();

            foreach (var def in definitions)
            {
                var val = _settingsService.GetEffectiveSetting(def.Key, _tenantId, _storeId, _terminalId, def.DefaultValue);
                _currentGenericSettings.Add(new GenericSettingViewModel
                {
                    SettingId = def.Id,
                    Key = def.Key,
                    Title = def.Title,
                    Description = def.Description ?? "",
                    ValueType = def.DataType,
                    CurrentValue = val,
                    DefaultValue = def.DefaultValue,
                    Scope = def.AllowedScopes
                });
            }

            // The grid field is checked for null, and without a grid the collection is still
            // filled but nothing is bound.
            if (GridGenericSettings != null)
            {
                // Setting null first makes the grid rebuild its rows. Assigning the same
                // collection instance again would not change the property value.
                GridGenericSettings.ItemsSource = null;
                GridGenericSettings.ItemsSource = _currentGenericSettings;
            }
        }

        #endregion

        #region Meal Cards Management

        /// <summary>
        /// The operator code comes from the button Tag. A sender that is not a Button, or a Tag
        /// that is not a string, is ignored.
        /// </summary>
        private void BtnSelectMealOperator_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.Tag is string code)
            {
                SelectMealOperatorByCode(code);
            }
        }

        /// <summary>
        /// Highlights the button matching the code and resets the other two to the neutral color.
        /// It then looks up the operator and stores it in _selectedMealOperator for the barcode
        /// check.
        /// </summary>
        private void SelectMealOperatorByCode(string code)
        {
            if (BtnMealOpPluxee != null)
                BtnMealOpPluxee.Background = (Brush)new BrushConverter().ConvertFromString(code == "PLUXEE" ? "#0284C7" : "#1E293B")!;
            if (BtnMealOpServiMax != null)
                BtnMealOpServiMax.Background = (Brush)new BrushConverter().ConvertFromString(code == "SERVIMAX" ? "#E11D48" : "#1E293B")!;
            if (BtnMealOpOther != null)
                BtnMealOpOther.Background = (Brush)new BrushConverter().ConvertFromString(code == "OTHER" ? "#8B5CF6" : "#1E293B")!;

            // With no repository, or no operator for the code, this is null and an in-memory
            // operator is built below.
            var op = _mealCardRepo?.GetOperatorByCode(code);
            if (op == null)
            {
                // The fallback operator is not saved. Its name depends on the code, and any code
                // other than the two named ones gets the generic issuer name.
                op = new RestaurantCardOperator
                {
                    Code = code,
                    Name = code == "PLUXEE" ? "Pluxee Tunisie (Sodexo)" : (code == "SERVIMAX" ? "Up Tunisie / ServiMax" : "Autre Émetteur"),
                    CardType = "Carte Repas",
                    IntegrationStatus = "READY_FOR_INTEGRATION"
                };
            }
            _selectedMealOperator = op;

            if (TxtMealCardSelectedOpName != null)
                TxtMealCardSelectedOpName.Text = _selectedMealOperator.Name;

            // FindName looks the element up by its XAML name at run time; if it is missing or not
            // a TextBlock, the card type is not shown.
            if (this.FindName("TxtMealCardType") is TextBlock txtCardType)
                txtCardType.Text = _selectedMealOperator.CardType;
        }

        /// <summary>
        /// Records the mode, highlights its button and shows only its panel. A Tag matching none of
        /// the three modes leaves every button neutral and every panel collapsed.
        /// </summary>
        private void BtnMealModeSelect_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.Tag is string mode)
            {
                _selectedMealCaptureMode = mode;

                if (BtnMealModeScan != null)
                {
                    BtnMealModeScan.Background = (Brush)new BrushConverter().ConvertFromString(mode == "SCAN" ? "#0284C7" : "#1E293B")!;
                    BtnMealModeScan.Foreground = (Brush)new BrushConverter().ConvertFromString(mode == "SCAN" ? "White" : "#94A3B8")!;
                }

                if (BtnMealModeTpe != null)
                {
                    BtnMealModeTpe.Background = (Brush)new BrushConverter().ConvertFromString(mode == "TPE" ? "#0284C7" : "#1E293B")!;
                    BtnMealModeTpe.Foreground = (Brush)new BrushConverter().ConvertFromString(mode == "TPE" ? "White" : "#94A3B8")!;
                }

                if (BtnMealModeManual != null)
                {
                    BtnMealModeManual.Background = (Brush)new BrushConverter().ConvertFromString(mode == "MANUAL" ? "#0284C7" : "#1E293B")!;
                    BtnMealModeManual.Foreground = (Brush)new BrushConverter().ConvertFromString(mode == "MANUAL" ? "White" : "#94A3B8")!;
                }

                if (PanelMealScanZone != null)
                    PanelMealScanZone.Visibility = mode == "SCAN" ? Visibility.Visible : Visibility.Collapsed;
                if (PanelMealTpeZone != null)
                    PanelMealTpeZone.Visibility = mode == "TPE" ? Visibility.Visible : Visibility.Collapsed;
                if (PanelMealManualZone != null)
                    PanelMealManualZone.Visibility = mode == "MANUAL" ? Visibility.Visible : Visibility.Collapsed;

                // Focusing the field in scan mode sends typed or scanned characters straight to
                // it.
                if (mode == "SCAN" && TxtMealCardBarcodeInput != null)
                    TxtMealCardBarcodeInput.Focus();
            }
        }

        /// <summary>
        /// Enter runs the same check as the verify button. Handled stops the key from routing
        /// further.
        /// </summary>
        private void TxtMealCardBarcodeInput_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == System.Windows.Input.Key.Enter)
            {
                e.Handled = true;
                BtnVerifyMealCardBarcode_Click(this, new RoutedEventArgs());
            }
        }

        /// <summary>
        /// Shows the hint only once the trimmed text reaches 8 characters. Shorter text leaves
        /// whatever feedback was last shown.
        /// </summary>
        private void TxtMealCardBarcodeInput_TextChanged(object sender, TextChangedEventArgs e)
        {
            string text = TxtMealCardBarcodeInput?.Text?.Trim() ?? string.Empty;
            if (text.Length >= 8 && TxtMealCardBarcodeFeedback != null)
            {
                TxtMealCardBarcodeFeedback.Text = "Code-barres détecté. Appuyez sur Entrée ou cliquez sur 'Vérifier Carte' pour valider.";
                TxtMealCardBarcodeFeedback.Foreground = (Brush)new BrushConverter().ConvertFromString("#38BDF8")!;
            }
        }

        /// <summary>
        /// Blank input shows an error and makes no service call. Otherwise the card is checked
        /// against the selected operator's Id.
        /// </summary>
        private void BtnVerifyMealCardBarcode_Click(object sender, RoutedEventArgs e)
        {
            string barcode = TxtMealCardBarcodeInput?.Text?.Trim() ?? string.Empty;
            if (string.IsNullOrWhiteSpace(barcode))
            {
                if (TxtMealCardBarcodeFeedback != null)
                {
                    TxtMealCardBarcodeFeedback.Text = "Veuillez scanner ou saisir le code-barres de la Écarte.";
                    TxtMealCardBarcodeFeedback.Foreground = (Brush)new BrushConverter().ConvertFromString("#EF4444")!;
                }
                return;
            }

            Guid opId = _selectedMealOperator?.Id ?? Guid.NewGuid();
            var res = _mealCardService?.VerifyCard(barcode, opId);
            // Null when the service field is null or VerifyCard returned null. Either way an
            // invalid result is built so the feedback code below always has a result.
            if (res == null)
            {
                res = new BravoLia.Application.CardVerificationResult
                {
                    IsValid = false,
                    BarcodeOrCardNumber = barcode,
                    OperatorName = _selectedMealOperator?.Name ?? "Pluxee",
                    AvailableBalance = 0m,
                    StatusMessage = "Vérification de la carte impossible : service indisponible"
                };
            }

            if (TxtMealCardBarcodeFeedback != null)
            {
                if (res.IsValid)
                {
                    // N3 shows three decimals using the current culture, e.g. a balance of 12.5
                    // appears as 12.500.
                    TxtMealCardBarcodeFeedback.Text = $"✔ {res.OperatorName} | {res.CardholderName} | Solde dispo: {res.AvailableBalance:N3} DT";
                    TxtMealCardBarcodeFeedback.Foreground = (Brush)new BrushConverter().ConvertFromString("#10B981")!;
                }
                else
                {
                    TxtMealCardBarcodeFeedback.Text = "✕ " + res.StatusMessage;
                    TxtMealCardBarcodeFeedback.Foreground = (Brush)new BrushConverter().ConvertFromString("#EF4444")!;
                }
            }
        }

        private void TxtMealCardAmountInput_TextChanged(object sender, TextChangedEventArgs e)
        {
        }

        #endregion
    }
}
