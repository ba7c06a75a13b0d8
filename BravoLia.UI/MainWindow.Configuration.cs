/*
 * Event handlers and loaders behind the main window's configuration screens: a permission tree
 * edited for either a role or one user, role creation, quick role reassignment, login history, the
 * sales VAT switch, and the tax, payment method, document sequence and printer grids. Permission
 * editing runs in two steps: RefreshPermissionsTree loads a tree into _currentPermissionTree and
 * remembers its target, then the bulk buttons change that tree in memory and
 * BtnSaveRolePermissions_Click writes it back. The record forms share one pattern: Add clears the
 * _editingX field and fills defaults, Edit puts the bound row into that field, and Save either
 * updates that row or builds a new one, persists it, hides the modal and reloads the grid.
 */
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
        /// Builds the tree for whichever mode the radio buttons select: a user's own overrides
        /// (role code plus user id) or a role's standard profile (role code, null id). When the
        /// combo has no selection it falls back to the first user or role the service returns. If
        /// that list is empty nothing is assigned, so the tree and banner keep what they showed
        /// before.
        /// </summary>
        private void RefreshPermissionsTree()
        {
            try
            {
                if (RadioTargetUser?.IsChecked == true)
                {
                    User? target = CmbSettingsUsersTarget?.SelectedItem as User;
                    if (target is null)
                    {
                        target = _userService.GetUsers(_tenantId).ToList().FirstOrDefault();
                    }
                    if (target != null)
                    {
                        // Remembered so that the save handler still has a target when the combo's
                        // selection is empty.
                        _selectedUserForPermissions = target;
                        _currentPermissionTree = _userService.GetPermissionTree(_tenantId, target.Role, target.Id);
                        if (TreePermissions != null)
                        {
                            TreePermissions.ItemsSource = _currentPermissionTree;
                        }
                        if (TxtTargetPermissionsBanner != null)
                        {
                            TxtTargetPermissionsBanner.Text = $"👤 Droits personnalisés pour : {target.DisplayName} (@{target.Username}) — Rôle de base : {target.RoleName}. Ces droits sur-mesure ont la priorité absolue.";
                        }
                    }
                }
                else
                {
                    Role? targetRole = CmbSettingsRoles?.SelectedItem as Role;
                    if (targetRole is null)
                    {
                        targetRole = _settingsService.GetRoles(_tenantId).ToList().FirstOrDefault();
                    }
                    if (targetRole != null)
                    {
                        _selectedRoleForPermissions = targetRole;
                        _currentPermissionTree = _userService.GetPermissionTree(_tenantId, targetRole.Code, null);
                        if (TreePermissions != null)
                        {
                            TreePermissions.ItemsSource = _currentPermissionTree;
                        }
                        if (TxtTargetPermissionsBanner != null)
                        {
                            TxtTargetPermissionsBanner.Text = $"🛡️ Profil standard du rôle : {targetRole.Name} ({targetRole.Code}) — Définit les permissions par défaut attribuées à ce rôle.";
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Failures are only written to debug output; a failing load clears the tree so
                // that no previous tree can be saved against the new target.
                System.Diagnostics.Debug.WriteLine("RefreshPermissionsTree error: " + ex.Message);
                _currentPermissionTree = null;
                if (TreePermissions != null)
                {
                    TreePermissions.ItemsSource = null;
                }
            }
        }
        /// <summary>
        /// Jumps from a user row to that user's custom permissions: it switches to the roles and
        /// permissions tab, puts the editor in user mode, selects the user and loads the tree.
        /// </summary>
        private void BtnUserConfigurePermissions_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.DataContext is User user)
            {
                if (RadioTabRolesPermissions != null)
                {
                    RadioTabRolesPermissions.IsChecked = true;
                }
                if (RadioTargetUser != null)
                {
                    RadioTargetUser.IsChecked = true;
                }
                if (CmbSettingsUsersTarget != null)
                {
                    // The list is reloaded and the match is found by Id rather than assigning the
                    // row's own object, because SelectedItem must be an instance that is in the
                    // combo's ItemsSource.
                    List<User> usersList = _userService.GetUsers(_tenantId).ToList();
                    CmbSettingsUsersTarget.ItemsSource = usersList;
                    
                    var toSel = usersList.FirstOrDefault(u => u.Id == user.Id);
                    if (toSel != null)
                    {
                        CmbSettingsUsersTarget.SelectedItem = toSel;
                    }
                }
                // Called directly so that the tree reflects the newly selected user once the
                // selection is set.
                RefreshPermissionsTree();
            }
        }
        /// <summary>
        /// Changes only the in-memory tree; nothing is persisted until the save button is used.
        /// Each root cascades its state to its own children.
        /// </summary>
        private void BtnSelectAllRolePerms_Click(object sender, RoutedEventArgs e)
        {
            if (_currentPermissionTree != null)
            {
                foreach (var node in _currentPermissionTree)
                {
                    node.CascadeToChildren(true);
                }
            }
        }
        /// <summary>
        /// Applies the read-only preset to each root through ApplyReadOnlyPermissions; like the
        /// other bulk buttons it does nothing when no tree is loaded.
        /// </summary>
        private void BtnReadOnlyRolePerms_Click(object sender, RoutedEventArgs e)
        {
            if (_currentPermissionTree != null)
            {
                foreach (var node in _currentPermissionTree)
                {
                    ApplyReadOnlyPermissions(node);
                }
            }
        }
        private void BtnDeselectAllRolePerms_Click(object sender, RoutedEventArgs e)
        {
            if (_currentPermissionTree != null)
            {
                foreach (var node in _currentPermissionTree)
                {
                    node.CascadeToChildren(false);
                }
            }
        }
        /// <summary>
        /// Expand calls SetTreeExpanded on each root, while collapse calls ApplyTreeExpansion with
        /// false.
        /// </summary>
        private void BtnExpandAllTreePerms_Click(object sender, RoutedEventArgs e)
        {
            if (_currentPermissionTree != null)
            {
                foreach (var node in _currentPermissionTree)
                {
                    SetTreeExpanded(node, true);
                }
            }
        }
        private void BtnCollapseAllTreePerms_Click(object sender, RoutedEventArgs e)
        {
            if (_currentPermissionTree != null)
            {
                foreach (var node in _currentPermissionTree)
                {
                    ApplyTreeExpansion(node, false);
                }
            }
        }
        /// <summary>
        /// Writes _currentPermissionTree back to the target chosen by the same radio buttons that
        /// RefreshPermissionsTree reads, so switching mode without reloading saves the tree already
        /// shown against the target of the new mode.
        /// </summary>
        private void BtnSaveRolePermissions_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (_currentPermissionTree == null) return;

                if (RadioTargetUser?.IsChecked == true)
                {
                    // Targeting individual user
                    User? target = CmbSettingsUsersTarget?.SelectedItem as User ?? _selectedUserForPermissions;
                    if (target == null)
                    {
                        MessageBox.Show("Veuillez sélectionner un utilisateur cible.", "Validation", MessageBoxButton.OK, MessageBoxImage.Warning);
                        return;
                    }
                    _userService.SavePermissionTree(_tenantId, target.Role, target.Id, _currentPermissionTree);
                    
                    // If we change our own permissions, reload current session immediately!
                    if (_currentUser != null && _currentUser.Id == target.Id)
                    {
                        ApplyUserSession(_currentUser);
                    }
                    MessageBox.Show($"Permissions personnalisées pour '{target.DisplayName}' enregistrées avec succès !\nLes menus et accès ont été immédiatement actualisés.", "Permissions Utilisateur", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                else
                {
                    // Targeting generic role
                    Role? role = CmbSettingsRoles?.SelectedItem as Role ?? _selectedRoleForPermissions;
                    if (role == null)
                    {
                        MessageBox.Show("Veuillez sélectionner un rôle à configurer.", "Validation", MessageBoxButton.OK, MessageBoxImage.Warning);
                        return;
                    }
                    _userService.SavePermissionTree(_tenantId, role.Code, null, _currentPermissionTree);
                    
                    // A role save touches the logged-in session when the current user's Role
                    // equals the saved code; for example, saving role code CAISSIER while logged
                    // in as a CAISSIER user reapplies the session.
                    if (_currentUser != null && _currentUser.Role == role.Code)
                    {
                        ApplyUserSession(_currentUser);
                    }
                    MessageBox.Show($"Permissions du rôle '{role.Name}' enregistrées avec succès !\nCe profil standard s'applique à tous les utilisateurs assignés à ce rôle.", "Permissions Rôle", MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Erreur lors de l'enregistrement des permissions : " + ex.Message, "Erreur", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        /// <summary>
        /// Proposes a code made of a 14-digit local timestamp to the second, such as ROLE_ followed
        /// by year, month, day, hour, minute and second; the user may overwrite it.
        /// </summary>
        private void BtnAddRole_Click(object sender, RoutedEventArgs e)
        {
            TxtRoleFormCode.Text = $"ROLE_{DateTime.Now:yyyyMMddHHmmss}";
            TxtRoleFormName.Clear();
            TxtRoleFormDesc.Clear();
            ModalRoleForm.Visibility = Visibility.Visible;
        }
        private void BtnCloseRoleModal_Click(object sender, RoutedEventArgs e)
        {
            ModalRoleForm.Visibility = Visibility.Collapsed;
        }
        /// <summary>
        /// Only the code and name are checked, after trimming; whitespace-only entries count as
        /// empty.
        /// </summary>
        private void BtnSaveRoleModal_Click(object sender, RoutedEventArgs e)
        {
            string code = TxtRoleFormCode.Text.Trim();
            string name = TxtRoleFormName.Text.Trim();
            if (string.IsNullOrEmpty(code) || string.IsNullOrEmpty(name))
            {
                MessageBox.Show("Veuillez renseigner le code et le nom du rôle.", "Validation", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            Role newRole = new Role
            {
                Id = Guid.NewGuid(),
                TenantId = _tenantId,
                Code = code,
                Name = name,
                Description = TxtRoleFormDesc.Text.Trim(),
                IsSystem = false,
                IsActive = true
            };
            // A new role is saved with an empty list as its second argument, then the roles screen
            // is reloaded so the new role appears.
            _settingsService.SaveRole(newRole, new List<string>());
            ModalRoleForm.Visibility = Visibility.Collapsed;
            LoadRolesSettings();
        }
        /// <summary>
        /// Opens the quick reassignment modal for one user and preselects that user's current role.
        /// _quickRoleUser carries the user to the save handler.
        /// </summary>
        private void BtnQuickAssignRole_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.DataContext is User user)
            {
                _quickRoleUser = user;
                if (TxtQuickRoleTargetUser != null)
                {
                    TxtQuickRoleTargetUser.Text = $"Utilisateur : {user.DisplayName} (@{user.Username}) — Actuel : {user.RoleName}";
                }
                List<Role> roles = _userService.GetAvailableRoles(_tenantId).ToList();
                if (CmbQuickAssignRole != null)
                {
                    CmbQuickAssignRole.ItemsSource = roles;
                    // RoleId is matched against both the role's Code and its Id as text, ignoring
                    // case, so the preselection works whichever of the two the user record holds.
                    var currentRole = roles.FirstOrDefault(r => r.Code.Equals(user.RoleId, StringComparison.OrdinalIgnoreCase) || r.Id.ToString().Equals(user.RoleId, StringComparison.OrdinalIgnoreCase));
                    if (currentRole != null)
                    {
                        CmbQuickAssignRole.SelectedItem = currentRole;
                    }
                }
                if (ModalQuickRoleAssign != null)
                {
                    ModalQuickRoleAssign.Visibility = Visibility.Visible;
                }
            }
        }
        private void BtnCancelQuickRoleAssign_Click(object sender, RoutedEventArgs e)
        {
            if (ModalQuickRoleAssign != null)
            {
                ModalQuickRoleAssign.Visibility = Visibility.Collapsed;
            }
        }
        /// <summary>
        /// Does nothing unless a user was set by the open handler.
        /// </summary>
        private void BtnSaveQuickRoleAssign_Click(object sender, RoutedEventArgs e)
        {
            if (_quickRoleUser == null) return;
            Role? selectedRole = CmbQuickAssignRole?.SelectedItem as Role;
            if (selectedRole != null)
            {
                // The user's RoleId is set to the role's Code before the update call; if
                // UpdateUser reports failure, the object in memory keeps the new code and the
                // modal stays open.
                _quickRoleUser.RoleId = selectedRole.Code;
                (bool success, string msg) = _userService.UpdateUser(_quickRoleUser, null, null, _cashierId, "Admin", _terminalId);
                if (success)
                {
                    MessageBox.Show($"Rôle de '{_quickRoleUser.DisplayName}' modifié avec succès en '{selectedRole.Name}' !", "Affectation Rôle", MessageBoxButton.OK, MessageBoxImage.Information);
                    if (ModalQuickRoleAssign != null) 
                        ModalQuickRoleAssign.Visibility = Visibility.Collapsed;
                    // The list is reloaded only on success, so that the row's displayed role name
                    // comes from the stored data.
                    RefreshUsersList();
                }
                else
                {
                    MessageBox.Show("Erreur : " + msg, "Erreur Affectation", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
            else
            {
                MessageBox.Show("Veuillez sélectionner un rôle.", "Validation", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
        /// <summary>
        /// Takes the 200 audit entries returned by GetAuditLogs(200) and keeps those whose Action
        /// contains any of five keywords, ignoring case. USER is one of them, so any user-related
        /// action is listed along with logins.
        /// </summary>
        private void LoadLoginHistorySettings()
        {
            try
            {
                if (GridLoginHistorySettings == null) return;
                List<AuditLog> allLogs = _settingsService.GetAuditLogs(200).ToList();
                var loginLogs = allLogs.Where(l => 
                    l.Action.Contains("LOGIN", StringComparison.OrdinalIgnoreCase) ||
                    l.Action.Contains("AUTH", StringComparison.OrdinalIgnoreCase) ||
                    l.Action.Contains("USER", StringComparison.OrdinalIgnoreCase) ||
                    l.Action.Contains("CONNEXION", StringComparison.OrdinalIgnoreCase) ||
                    l.Action.Contains("SESSION", StringComparison.OrdinalIgnoreCase)).ToList();

                // When no entry matches, the grid shows all 200 instead of an empty list.
                GridLoginHistorySettings.ItemsSource = loginLogs.Any() ? loginLogs : allLogs;
            }
            catch (Exception)
            {
            }
        }
        private void BtnRefreshLoginHistory_Click(object sender, RoutedEventArgs e)
        {
            LoadLoginHistorySettings();
        }
        /// <summary>
        /// Navigates from the display panel to the users panel and shows only the roles and
        /// permissions sub-panel, hiding the user list and login history, then reloads the roles.
        /// </summary>
        private void BtnGoToUnifiedRoles_Click(object sender, RoutedEventArgs e)
        {
            if (PanelSetDisplay != null) PanelSetDisplay.Visibility = Visibility.Collapsed;
            if (PanelSetUsers != null) PanelSetUsers.Visibility = Visibility.Visible;

            if (RadioTabRolesPermissions != null) RadioTabRolesPermissions.IsChecked = true;
            if (PanelSubUsersList != null) PanelSubUsersList.Visibility = Visibility.Collapsed;
            if (PanelSubRolesPermissions != null) PanelSubRolesPermissions.Visibility = Visibility.Visible;
            if (PanelSubLoginHistory != null) PanelSubLoginHistory.Visibility = Visibility.Collapsed;

            LoadRolesSettings();
        }
        /// <summary>
        /// Reads the effective setting for the current tenant, store and terminal with true as
        /// default. Only the text false, ignoring case and surrounding spaces, turns VAT off; a
        /// null result, including when _settingsService itself is null, or any other text such as
        /// no, keeps it on. For example, " FALSE " gives false and "0" gives true.
        /// </summary>
        private void LoadVatSetting()
        {
            string? dbVal = _settingsService?.GetEffectiveSetting("pos.apply_vat_on_sales", _tenantId, _storeId, _terminalId, "true");
            _applyVatOnSales = dbVal == null || dbVal.Trim().ToLowerInvariant() != "false";
            if (ChkApplyTaxOnSales != null)
            {
                ChkApplyTaxOnSales.IsChecked = _applyVatOnSales;
            }
        }
        private void ChkApplyTaxOnSales_Click(object sender, RoutedEventArgs e)
        {
            // The value is saved under the GLOBAL scope with no scope id, and UpdateTotals is
            // called so the totals on screen follow the new flag at once.
            _applyVatOnSales = ChkApplyTaxOnSales.IsChecked == true;
            _settingsService.SaveSetting("pos.apply_vat_on_sales", _applyVatOnSales ? "true" : "false", "GLOBAL", null, "admin", _cashierId, "Administrateur", _terminalId, "Paramètre TVA sur vente en caisse");
            UpdateTotals();
            MessageBox.Show(_applyVatOnSales ? "Application de la TVA activée sur les ventes en caisse." : "ℹ️ Ventes en caisse configurées HORS TVA (TVA dûsactivée / Exonéréré).", "Fiscalité & Caisse", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        /// <summary>
        /// Reloads the VAT flag before the tax grid, so the checkbox and the grid are refreshed
        /// together.
        /// </summary>
        private void LoadTaxesSettings()
        {
            LoadVatSetting();
            List<TaxRateItem> taxes = _settingsService.GetTaxes(_tenantId).ToList();
            GridTaxesSettings.ItemsSource = taxes;
        }
        private void BtnAddTax_Click(object sender, RoutedEventArgs e)
        {
            _editingTax = null;
            TxtModalTaxTitle.Text = "Configurer un Taux de Taxe / TVA";
            // The proposed code uses only the current seconds, for example TVA_07 at second 7, and
            // the form starts at a rate of 19.0.
            TxtTaxFormCode.Text = $"TVA_{DateTime.Now:ss}";
            TxtTaxFormName.Clear();
            TxtTaxFormRate.Text = "19.0";
            ChkTaxFormFixed.IsChecked = false;
            ChkTaxFormDefault.IsChecked = false;
            ChkTaxFormActive.IsChecked = true;
            ModalTaxForm.Visibility = Visibility.Visible;
        }
        private void BtnEditTax_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.DataContext is TaxRateItem tax)
            {
                _editingTax = tax;
                TxtModalTaxTitle.Text = "\uFE0F Modifier la Taxe : " + tax.Name;
                TxtTaxFormCode.Text = tax.Code;
                TxtTaxFormName.Text = tax.Name;
                // The rate is shown with up to three decimals and no trailing zeros, for example
                // 19.000 becomes 19 and 7.5 becomes 7.5.
                TxtTaxFormRate.Text = tax.Rate.ToString("0.###");
                ChkTaxFormFixed.IsChecked = tax.IsFixedAmount;
                ChkTaxFormDefault.IsChecked = tax.IsDefault;
                ChkTaxFormActive.IsChecked = tax.IsActive;
                ModalTaxForm.Visibility = Visibility.Visible;
            }
        }
        private void BtnCloseTaxModal_Click(object sender, RoutedEventArgs e)
        {
            ModalTaxForm.Visibility = Visibility.Collapsed;
        }
        /// <summary>
        /// The rate is the only field validated. Commas are replaced by dots and the text is parsed
        /// with the invariant culture, so "19,5" and "19.5" both give 19.5; "1,000.5" becomes
        /// "1.000.5" and is rejected.
        /// </summary>
        private void BtnSaveTaxModal_Click(object sender, RoutedEventArgs e)
        {
            string code = TxtTaxFormCode.Text.Trim();
            string name = TxtTaxFormName.Text.Trim();
            if (!decimal.TryParse(TxtTaxFormRate.Text.Replace(',', '.'), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out decimal rate))
            {
                MessageBox.Show("Taux de taxe invalide.", "Validation", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // The code from the form is used only when creating a tax; when editing, the existing
            // object keeps its own code and the form's code field is not applied.
            TaxRateItem taxObj = _editingTax ?? new TaxRateItem
            {
                Id = Guid.NewGuid(),
                TenantId = _tenantId,
                Code = code
            };
            taxObj.Name = name;
            taxObj.Rate = rate;
            taxObj.IsFixedAmount = ChkTaxFormFixed.IsChecked == true;
            taxObj.IsDefault = ChkTaxFormDefault.IsChecked == true;
            taxObj.IsActive = ChkTaxFormActive.IsChecked == true;
            _settingsService.SaveTax(taxObj);
            ModalTaxForm.Visibility = Visibility.Collapsed;
            LoadTaxesSettings();
        }
        /// <summary>
        /// Loads payment methods, payment terminal devices and profile templates, then starts the
        /// detection of terminals without awaiting it, so this method returns before detection
        /// completes.
        /// </summary>
        private void LoadPaymentsSettings()
        {
            List<PaymentMethodItem> payments = _settingsService.GetPaymentMethods(_tenantId).ToList();
            GridPaymentMethodsSettings.ItemsSource = payments;
            LoadTpeDevicesGrid();
            GridTpeProfileTemplates.ItemsSource = _tpeService.GetAvailableProfileTemplates();
            _ = LoadDetectedTpeAsync();
        }
        private void BtnAddPaymentMethod_Click(object sender, RoutedEventArgs e)
        {
            _editingPaymentMethod = null;
            TxtModalPaymentTitle.Text = "Configurer un Mode de Paiement";
            TxtPayFormCode.Text = "MODE_PAY";
            TxtPayFormName.Clear();
            ChkPayFormDrawer.IsChecked = true;
            ChkPayFormRef.IsChecked = false;
            ChkPayFormPos.IsChecked = true;
            ChkPayFormCommercial.IsChecked = true;
            ChkPayFormActive.IsChecked = true;
            ModalPaymentForm.Visibility = Visibility.Visible;
        }
        /// <summary>
        /// Puts the row's payment method into _editingPaymentMethod so that the save handler
        /// updates that object.
        /// </summary>
        private void BtnEditPaymentMethod_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.DataContext is PaymentMethodItem pay)
            {
                _editingPaymentMethod = pay;
                TxtModalPaymentTitle.Text = "\uFE0F Modifier le Mode : " + pay.Name;
                TxtPayFormCode.Text = pay.Code;
                TxtPayFormName.Text = pay.Name;
                ChkPayFormDrawer.IsChecked = pay.OpensCashDrawer;
                ChkPayFormRef.IsChecked = pay.RequiresReference;
                ChkPayFormPos.IsChecked = pay.IsAllowedInPos;
                ChkPayFormCommercial.IsChecked = pay.IsAllowedInCommercial;
                ChkPayFormActive.IsChecked = pay.IsActive;
                ModalPaymentForm.Visibility = Visibility.Visible;
            }
        }
        private void BtnClosePaymentModal_Click(object sender, RoutedEventArgs e)
        {
            ModalPaymentForm.Visibility = Visibility.Collapsed;
        }
        /// <summary>
        /// Code and name must be non-empty after trimming; as with taxes, the code is applied only
        /// to a new method and an edited one keeps its existing code.
        /// </summary>
        private void BtnSavePaymentModal_Click(object sender, RoutedEventArgs e)
        {
            string code = TxtPayFormCode.Text.Trim();
            string name = TxtPayFormName.Text.Trim();
            if (string.IsNullOrEmpty(code) || string.IsNullOrEmpty(name))
            {
                MessageBox.Show("Veuillez renseigner le code et le libellé.", "Validation", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            PaymentMethodItem payObj = _editingPaymentMethod ?? new PaymentMethodItem
            {
                Id = Guid.NewGuid(),
                TenantId = _tenantId,
                Code = code
            };
            payObj.Name = name;
            payObj.OpensCashDrawer = ChkPayFormDrawer.IsChecked == true;
            payObj.RequiresReference = ChkPayFormRef.IsChecked == true;
            payObj.IsAllowedInPos = ChkPayFormPos.IsChecked == true;
            payObj.IsAllowedInCommercial = ChkPayFormCommercial.IsChecked == true;
            payObj.IsActive = ChkPayFormActive.IsChecked == true;
            _settingsService.SavePaymentMethod(payObj);
            ModalPaymentForm.Visibility = Visibility.Collapsed;
            LoadPaymentsSettings();
        }
        private void LoadSequencesSettings()
        {
            List<DocumentSequenceItem> seqs = _settingsService.GetSequences(_tenantId).ToList();
            GridSequencesSettings.ItemsSource = seqs;
        }
        /// <summary>
        /// Saves each sequence currently bound to the grid, which are the objects the grid edits in
        /// place, then reloads them from the service. If the grid's source is not a sequence
        /// collection, nothing is saved and no message appears.
        /// </summary>
        private void SaveSequencesSettings()
        {
            if (GridSequencesSettings.ItemsSource is IEnumerable<DocumentSequenceItem> seqs)
            {
                foreach (DocumentSequenceItem seq in seqs)
                {
                    _settingsService.SaveSequence(seq);
                }
                MessageBox.Show("Séquences chronologiques des documents enregistrées !", "Numérotation", MessageBoxButton.OK, MessageBoxImage.Information);
                LoadSequencesSettings();
            }
        }
        private void LoadPrintersSettings()
        {
            List<PrinterItem> printers = _settingsService.GetPrinters(_tenantId).ToList();
            GridPrintersSettings.ItemsSource = printers;
        }
        /// <summary>
        /// Clears the printer being edited and opens the form with a sample address, the first type
        /// and interface, and the POS default flag set while the A4 default flag is cleared.
        /// </summary>
        private void BtnAddPrinter_Click(object sender, RoutedEventArgs e)
        {
            _editingPrinter = null;
            TxtPrintFormName.Clear();
            TxtPrintFormAddress.Text = "POS-80 / 192.168.1.200";
            CmbPrintFormType.SelectedIndex = 0;
            CmbPrintFormInterface.SelectedIndex = 0;
            ChkPrintFormDefaultPos.IsChecked = true;
            ChkPrintFormDefaultA4.IsChecked = false;
            ModalPrinterForm.Visibility = Visibility.Visible;
        }
        private void BtnClosePrinterModal_Click(object sender, RoutedEventArgs e)
        {
            ModalPrinterForm.Visibility = Visibility.Collapsed;
        }
}
