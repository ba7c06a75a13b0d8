/*
 * Backs the settings screens of the main window: company details, user accounts and the permission
 * target pickers. Company fields are read from text boxes, trimmed and saved onto the tenant
 * record, then pushed to the document conversion service. User management keeps the full user list
 * in _allUsers and filters it in memory. One modal form serves both create and edit, with
 * _editingUser null meaning create. Every user action goes through _userService with the same
 * _cashierId, "Admin" and _terminalId arguments, and a successful action reloads the list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using BravoLia.Core.Models;
using BravoLia.Security;
using BravoLia.Printing;

namespace BravoLia.UI;

public partial class MainWindow
{
    /// <summary>
    /// Last username filled in automatically. TxtUserName_TextChanged compares the username box
    /// against it, so it overwrites only its own suggestion and never a name the user typed.
    /// </summary>
    private string _suggestedUsername = "";

    /// <summary>
    /// Loads the existing tenant, or starts a new one with only _tenantId set when GetTenant
    /// returns null. Every text field is trimmed before it is stored, so stray spaces never reach
    /// saved records.
    /// </summary>
    private void SaveCompanySettings()
    {
        var tenant = _settingsService.GetTenant(_tenantId) ?? new Tenant { Id = _tenantId };
        
        tenant.Name = TxtCompName.Text.Trim();
        tenant.TradeName = TxtCompTradeName.Text.Trim();
        tenant.TaxNumber = TxtCompTaxNumber.Text.Trim();
        tenant.LegalId = TxtCompLegalId.Text.Trim();
        tenant.Address = TxtCompAddress.Text.Trim();
        tenant.City = TxtCompCity.Text.Trim();
        tenant.PostalCode = TxtCompPostalCode.Text.Trim();
        tenant.Phone = TxtCompPhone.Text.Trim();
        tenant.Email = TxtCompEmail.Text.Trim();
        tenant.Website = TxtCompWebsite.Text.Trim();
        // If the currency control is absent, the stored currency is left as it was. A blank entry
        // becomes "DT".
        if (CboCompCurrency != null)
            tenant.Currency = !string.IsNullOrWhiteSpace(CboCompCurrency.Text) ? CboCompCurrency.Text.Trim() : "DT";
        tenant.Timezone = TxtCompTimezone.Text.Trim();
        tenant.DateFormat = TxtCompDateFormat.Text.Trim();
        tenant.BankDetails = TxtCompBankDetails.Text.Trim();
        tenant.GeneralTerms = TxtCompGeneralTerms.Text.Trim();
        tenant.DocumentFooter = TxtCompDocumentFooter.Text.Trim();

        // The tenant is saved before the global document settings are refreshed, and the success
        // box is shown only after both steps.
        _settingsService.SaveTenant(tenant);
        
        DocumentConversionService.SetGlobalCompanySettings(GetCurrentCompanyDocumentSettings());
        
        MessageBox.Show("Informations de l'entreprise enregistrées avec succès !", "Paramètres Entreprise", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    /// <summary>
    /// Fills both role combos and then loads users. The form combo keeps any existing selection and
    /// falls back to the first role only when none is selected.
    /// </summary>
    private void LoadUsersSettings()
    {
        var roles = _userService.GetAvailableRoles(_tenantId).ToList();
        CmbUserRole.ItemsSource = roles;
        if (roles.Any() && CmbUserRole.SelectedItem == null)
        {
            CmbUserRole.SelectedIndex = 0;
        }

        // A synthetic entry with Code "ALL" goes first, matching the sentinel that FilterUsers
        // treats as no role filter. Resetting SelectedIndex to 0 clears the role filter on each
        // load.
        var filterRoles = new List<Role>
        {
            new Role { Code = "ALL", Name = "Tous les rôles", Description = "Afficher tous les utilisateurs" }
        };
        filterRoles.AddRange(roles);
        CmbFilterUserRole.ItemsSource = filterRoles;
        CmbFilterUserRole.DisplayMemberPath = "Name";
        CmbFilterUserRole.SelectedValuePath = "Code";
        CmbFilterUserRole.SelectedIndex = 0;

        // Setting SelectedIndex above can already fire FilterUsers. On the first load _allUsers is
        // still null then, so that call returns early, and this refresh does the real filtering.
        RefreshUsersList();
    }

    /// <summary>
    /// Fetches users from the service, then reapplies the current search, role and status filters,
    /// so a reload keeps what the user has narrowed down.
    /// </summary>
    private void RefreshUsersList()
    {
        _allUsers = _userService.GetUsers(_tenantId).ToList();
        FilterUsers();
    }

    /// <summary>
    /// Filters the cached _allUsers without calling the service. It returns quietly if the list or
    /// the grid does not exist yet.
    /// </summary>
    private void FilterUsers()
    {
        if (_allUsers == null || GridUsersSettings == null) return;

        // Missing controls fall back to an empty query and to "ALL" for role and status, so each
        // filter that cannot be read lets every user through.
        string query = TxtSearchUsers?.Text?.Trim()?.ToLowerInvariant() ?? "";
        string selectedRole = (CmbFilterUserRole?.SelectedItem as Role)?.Code ?? "ALL";
        string selectedStatus = (CmbFilterUserStatus?.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "ALL";

        var filtered = _allUsers.Where(u =>
        {
            // The query is matched as a lowercase substring against display name, username, email
            // and cashier code. A null email or cashier code counts as no match. For example,
            // "ali" matches the display name "Alice".
            bool matchesSearch = string.IsNullOrEmpty(query) ||
                                 u.DisplayName.ToLowerInvariant().Contains(query) ||
                                 u.Username.ToLowerInvariant().Contains(query) ||
                                 (u.Email?.ToLowerInvariant().Contains(query) ?? false) ||
                                 (u.CashierCode?.ToLowerInvariant().Contains(query) ?? false);

            // Case-insensitive match of RoleId against the role Code or its numeric Id as text.
            bool matchesRole = selectedRole == "ALL" || u.RoleId.Equals(selectedRole, StringComparison.OrdinalIgnoreCase) ||
                               ((CmbFilterUserRole?.SelectedItem as Role)?.Id.ToString().Equals(u.RoleId, StringComparison.OrdinalIgnoreCase) ?? false);
            
            // The status combo's Tag carries "ALL", "Actif" or "Inactif", and only IsActive is
            // checked, not Status. Any other tag value matches no user.
            bool matchesStatus = selectedStatus == "ALL" ||
                                 (selectedStatus == "Actif" && u.IsActive) ||
                                 (selectedStatus == "Inactif" && !u.IsActive);

            // The result is sorted by first name, then last name, and bound as a new list each
            // time.
            return matchesSearch && matchesRole && matchesStatus;
        }).OrderBy(u => u.FirstName)
          .ThenBy(u => u.LastName)
          .ToList();

        GridUsersSettings.ItemsSource = filtered;
    }

    /// <summary>
    /// Search text and both filter combos re-run the in-memory filter on each change, while the
    /// refresh button reloads from the service.
    /// </summary>
    private void TxtSearchUsers_TextChanged(object sender, TextChangedEventArgs e) => FilterUsers();
    private void CmbFilterUserRole_SelectionChanged(object sender, SelectionChangedEventArgs e) => FilterUsers();
    private void CmbFilterUserStatus_SelectionChanged(object sender, SelectionChangedEventArgs e) => FilterUsers();

    private void BtnRefreshUsers_Click(object sender, RoutedEventArgs e) => RefreshUsersList();

    /// <summary>
    /// Clearing _editingUser switches the shared modal and BtnSaveUserForm_Click into create mode
    /// and allows username suggestions. The password help line is hidden here and shown only when
    /// editing.
    /// </summary>
    private void BtnAddUser_Click(object sender, RoutedEventArgs e)
    {
        _editingUser = null;
        TxtModalUserTitle.Text = "Nouvel Utilisateur";

        TxtUserFirstName.Clear();
        TxtUserLastName.Clear();
        TxtUserUsername.Clear();
        TxtUserEmail.Clear();
        TxtUserPhone.Clear();
        TxtUserPassword.Password = string.Empty;
        TxtUserConfirmPassword.Password = string.Empty;
        TxtUserPasswordStrength.Text = "Force : Non saisi";
        TxtUserPasswordHelp.Visibility = Visibility.Collapsed;

        RbUserActive.IsChecked = true;
        ChkUserMustChangePassword.IsChecked = false;
        ChkUserAllowLogin.IsChecked = true;

        // Roles are fetched again so the modal sees current roles, and the first one is
        // preselected when the list is not empty.
        var roles = _userService.GetAvailableRoles(_tenantId).ToList();
        CmbUserRole.ItemsSource = roles;
        if (roles.Any()) CmbUserRole.SelectedIndex = 0;

        // Show modal
        ModalUserForm.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// The user comes from the clicked button's DataContext, which is the row item. Clicks on
    /// buttons without a User context do nothing.
    /// </summary>
    private void BtnEditUser_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button btn && btn.DataContext is User user)
        {
            _editingUser = user;
            TxtModalUserTitle.Text = $"✏️ Modifier l'Utilisateur : {user.DisplayName}";

            TxtUserFirstName.Text = user.FirstName;
            TxtUserLastName.Text = user.LastName;
            TxtUserUsername.Text = user.Username;
            TxtUserEmail.Text = user.Email;
            TxtUserPhone.Text = user.Phone;
            // Password boxes always start empty when editing. The save path turns empty passwords
            // into null.
            TxtUserPassword.Password = string.Empty;
            TxtUserConfirmPassword.Password = string.Empty;
            TxtUserPasswordStrength.Text = "Force : Inchangé";
            TxtUserPasswordHelp.Visibility = Visibility.Visible;

            // The active radio is chosen only when Status is "ACTIF" and IsActive is true as well.
            // Any mismatch shows the user as inactive.
            if (user.Status == "ACTIF" && user.IsActive)
                RbUserActive.IsChecked = true;
            else
                RbUserInactive.IsChecked = true;

            ChkUserMustChangePassword.IsChecked = user.MustChangePassword;
            ChkUserAllowLogin.IsChecked = user.AllowLogin;

            var roles = _userService.GetAvailableRoles(_tenantId).ToList();
            CmbUserRole.ItemsSource = roles;
            // RoleId may hold either a role Code or a numeric Id as text, so both are compared
            // without regard to case. If nothing matches, the code sets no selection.
            var currentRole = roles.FirstOrDefault(r => r.Code.Equals(user.RoleId, StringComparison.OrdinalIgnoreCase) || r.Id.ToString().Equals(user.RoleId, StringComparison.OrdinalIgnoreCase));
            if (currentRole != null)
            {
                CmbUserRole.SelectedItem = currentRole;
            }

            ModalUserForm.Visibility = Visibility.Visible;
        }
    }

    private void BtnCancelUserForm_Click(object sender, RoutedEventArgs e)
    {
        ModalUserForm.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Reads the form once, checks that a role is chosen, then branches on _editingUser. Any other
    /// validation, such as password match, is left to the service, whose message is shown as-is.
    /// </summary>
    private void BtnSaveUserForm_Click(object sender, RoutedEventArgs e)
    {
        string firstName = TxtUserFirstName.Text.Trim();
        string lastName = TxtUserLastName.Text.Trim();
        string username = TxtUserUsername.Text.Trim();
        string email = TxtUserEmail.Text.Trim();
        string phone = TxtUserPhone.Text.Trim();
        string password = TxtUserPassword.Password;
        string confirmPassword = TxtUserConfirmPassword.Password;
        
        // IsChecked is nullable, so "== true" makes an indeterminate or null state count as false.
        var selectedRole = CmbUserRole.SelectedItem as Role;
        bool isActive = RbUserActive.IsChecked == true;
        bool mustChange = ChkUserMustChangePassword.IsChecked == true;
        bool allowLogin = ChkUserAllowLogin.IsChecked == true;

        if (selectedRole == null)
        {
            MessageBox.Show("Veuillez sélectionner un rôle pour l'utilisateur.", "Validation", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // New users always store the role Code in RoleId, and Status and IsActive are both set
        // from the single active radio.
        if (_editingUser == null)
        {
            var newUser = new User
            {
                FirstName = firstName,
                LastName = lastName,
                Username = username,
                Email = email,
                Phone = phone,
                RoleId = selectedRole.Code,
                Status = isActive ? "ACTIF" : "INACTIF",
                IsActive = isActive,
                MustChangePassword = mustChange,
                AllowLogin = allowLogin,
                TenantId = _tenantId
            };

            // On success the modal closes and the list reloads. On failure the modal stays open
            // with its input intact, so the user can correct it.
            var (success, msg, user) = _userService.CreateUser(
                _tenantId,
                newUser,
                password,
                confirmPassword,
                _cashierId,
                "Admin",
                _terminalId
            );

            if (success)
            {
                MessageBox.Show(msg ?? "", "Utilisateur Cré", MessageBoxButton.OK, MessageBoxImage.Information);
                ModalUserForm.Visibility = Visibility.Collapsed;
                RefreshUsersList();
            }
            else
            {
                MessageBox.Show($"⚠️ {msg}", "Erreur de Création", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
        else
        {
            // The edited values are copied onto the User instance bound to the grid row before
            // UpdateUser is called.
            _editingUser.FirstName = firstName;
            _editingUser.LastName = lastName;
            _editingUser.Username = username;
            _editingUser.Email = email;
            _editingUser.Phone = phone;
            _editingUser.RoleId = selectedRole.Code;
            _editingUser.Status = isActive ? "ACTIF" : "INACTIF";
            _editingUser.IsActive = isActive;
            _editingUser.MustChangePassword = mustChange;
            _editingUser.AllowLogin = allowLogin;

            // Blank password boxes are passed as null rather than empty strings.
            var (updateSuccess, updateMsg) = _userService.UpdateUser(
                _editingUser,
                string.IsNullOrEmpty(password) ? null : password,
                string.IsNullOrEmpty(confirmPassword) ? null : confirmPassword,
                _cashierId,
                "Admin",
                _terminalId
            );

            if (updateSuccess)
            {
                MessageBox.Show(updateMsg ?? "", "Utilisateur Mis à Jour", MessageBoxButton.OK, MessageBoxImage.Information);
                ModalUserForm.Visibility = Visibility.Collapsed;
                RefreshUsersList();
            }
            else
            {
                MessageBox.Show($"⚠️ {updateMsg}", "Erreur de Modification", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
    }

    /// <summary>
    /// Fires for both name boxes, and only in create mode. Example: first name "Jean" and last name
    /// "Du Pont" give "j" + "du pont", and with the space removed the suggestion is "jdupont".
    /// Nothing is suggested until both names are non-empty.
    /// </summary>
    private void TxtUserName_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Suggest username from first letter firstname + lastname if adding new
        if (_editingUser == null && (string.IsNullOrWhiteSpace(TxtUserUsername.Text) || TxtUserUsername.Text == _suggestedUsername))
        {
            string first = TxtUserFirstName.Text.Trim().ToLowerInvariant();
            string last = TxtUserLastName.Text.Trim().ToLowerInvariant();
            if (!string.IsNullOrEmpty(first) && !string.IsNullOrEmpty(last))
            {
                string initial = first.Length > 0 ? first[0].ToString() : "";
                _suggestedUsername = (initial + last).Replace(" ", "");
                TxtUserUsername.Text = _suggestedUsername;
            }
        }
    }

    /// <summary>
    /// The strength label comes from SecurityService. Each of the three known labels gets its own
    /// brush, and any other result, such as the empty-input case, gets the fallback brush.
    /// </summary>
    private void TxtUserPassword_PasswordChanged(object sender, RoutedEventArgs e)
    {
        string pwd = TxtUserPassword.Password;
        string strength = SecurityService.EvaluatePasswordStrength(pwd);
        TxtUserPasswordStrength.Text = $"Force : {strength}";
        TxtUserPasswordStrength.Foreground = strength switch
        {
            "Faible" => new SolidColorBrush(Color.FromRgb(239, 68, 68)),
            "Moyen" => new SolidColorBrush(Color.FromRgb(245, 158, 11)),
            "Fort" => new SolidColorBrush(Color.FromRgb(16, 185, 129)),
            _ => new SolidColorBrush(Color.FromRgb(148, 163, 184))
        };
    }

    /// <summary>
    /// Shows the selected role's description, or a fixed default text when it has none. Nothing
    /// changes while no role is selected.
    /// </summary>
    private void CmbUserRole_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (CmbUserRole.SelectedItem is Role role)
        {
            TxtUserRoleDesc.Text = !string.IsNullOrEmpty(role.Description) ? role.Description : "Rôle standard CYLAFEN";
        }
    }

    /// <summary>
    /// Remembers the target in _passwordResetUser for the confirm handler. Must-change is checked
    /// by default on each opening.
    /// </summary>
    private void BtnResetUserPassword_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button btn && btn.DataContext is User user)
        {
            _passwordResetUser = user;
            TxtResetPasswordUserTarget.Text = $"Utilisateur : {user.DisplayName} (@{user.Username}) — Rôle : {user.RoleName}";
            TxtResetNewPassword.Password = string.Empty;
            TxtResetConfirmPassword.Password = string.Empty;
            ChkResetMustChange.IsChecked = true;

            ModalUserPasswordForm.Visibility = Visibility.Visible;
        }
    }

    private void BtnCancelResetPassword_Click(object sender, RoutedEventArgs e)
    {
        ModalUserPasswordForm.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Without a target chosen through BtnResetUserPassword_Click this does nothing.
    /// </summary>
    private void BtnConfirmResetPassword_Click(object sender, RoutedEventArgs e)
    {
        if (_passwordResetUser == null) return;

        string newPassword = TxtResetNewPassword.Password;
        string confirmPassword = TxtResetConfirmPassword.Password;

        // ChangePassword takes no must-change flag. The checkbox is handled separately below, only
        // after a successful change.
        var (success, msg) = _userService.ChangePassword(
            _passwordResetUser.Id,
            newPassword,
            confirmPassword,
            _cashierId,
            "Admin",
            _terminalId
        );

        if (success)
        {
            // When checked, the new password is hashed again and written straight through
            // _userRepo with the must-change flag set to true.
            if (ChkResetMustChange.IsChecked == true)
            {
                string hash = SecurityService.HashPassword(newPassword);
                _userRepo.UpdatePassword(_passwordResetUser.Id, hash, true);
            }

            MessageBox.Show(msg ?? "", "Mot de Passe Réinitialisé", MessageBoxButton.OK, MessageBoxImage.Information);
            ModalUserPasswordForm.Visibility = Visibility.Collapsed;
            RefreshUsersList();
        }
        else
        {
            MessageBox.Show($"⚠️ {msg}", "Erreur Mot de Passe", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// The confirmation verb comes from the current state, and the service receives the opposite of
    /// IsActive. Declining the prompt makes no call.
    /// </summary>
    private void BtnToggleUserStatus_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button btn && btn.DataContext is User user)
        {
            string action = user.IsActive ? "dûsactiver" : "activer";
            var confirm = MessageBox.Show($"Voulez-vous vraiment {action} l'accès de l'utilisateur « {user.DisplayName} » (@{user.Username}) ?", "Confirmation de Statut", MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (confirm == MessageBoxResult.Yes)
            {
                var (success, msg) = _userService.ToggleUserStatus(user.Id, !user.IsActive, _cashierId, "Admin", _terminalId);
                if (success)
                {
                    MessageBox.Show(msg ?? "", "Statut Utilisateur", MessageBoxButton.OK, MessageBoxImage.Information);
                    RefreshUsersList();
                }
                else
                {
                    MessageBox.Show($"⚠️ {msg}", "Erreur", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
        }
    }

    /// <summary>
    /// The service decides whether the user is removed or only deactivated, and its message is
    /// shown. The list reloads only on success.
    /// </summary>
    private void BtnDeleteUser_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button btn && btn.DataContext is User user)
        {
            var confirm = MessageBox.Show(
                $"ÊÊtes-vous sûr de vouloir suppriméer l'utilisateur « {user.DisplayName} » (@{user.Username}) ?\n\nNote : Si cet utilisateur possède un historique de ventes ou de caisse, son compte sera dûsactivé et archivé pour préserver l'intégrité comptable.",
                "Confirmation de Suppression",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning
            );

            if (confirm == MessageBoxResult.Yes)
            {
                var (success, msg) = _userService.DeleteUser(user.Id, _cashierId, "Admin", _terminalId);
                if (success)
                {
                    MessageBox.Show(msg ?? "", "Suppression Utilisateur", MessageBoxButton.OK, MessageBoxImage.Information);
                    RefreshUsersList();
                }
                else
                {
                    MessageBox.Show($"⚠️ {msg}", "Erreur", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
        }
    }

    /// <summary>
    /// Fills the read-only detail modal and keeps the user in _detailUser. Empty email or phone is
    /// shown as a placeholder text.
    /// </summary>
    private void BtnViewUser_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button btn && btn.DataContext is User user)
        {
            _detailUser = user;

            TxtDetailUserDisplayName.Text = user.DisplayName;
            TxtDetailUserRole.Text = $"Rôle : {user.RoleName}";
            TxtDetailUsername.Text = user.Username;
            TxtDetailEmail.Text = string.IsNullOrEmpty(user.Email) ? "Non renseigné" : user.Email;
            TxtDetailPhone.Text = string.IsNullOrEmpty(user.Phone) ? "Non renseigné" : user.Phone;
            TxtDetailUserStatus.Text = user.Status;
            // StatusBadgeColor is a color string parsed by BrushConverter, so it must be in a
            // format WPF can parse.
            TxtDetailUserStatus.Foreground = (SolidColorBrush)new BrushConverter().ConvertFromString(user.StatusBadgeColor);
            TxtDetailLastLogin.Text = user.LastLoginDisplay;

            // Roles here come from _settingsService rather than _userService, matched by Code or
            // Id as in the edit form. The result selects one of three texts: the permission list,
            // a no-permissions line, or a standard-role line when no role matches.
            var roles = _settingsService.GetRoles(_tenantId).ToList();
            var matchedRole = roles.FirstOrDefault(r => r.Code.Equals(user.RoleId, StringComparison.OrdinalIgnoreCase) || r.Id.ToString().Equals(user.RoleId, StringComparison.OrdinalIgnoreCase));
            if (matchedRole != null)
            {
                var perms = _settingsService.GetRolePermissions(matchedRole.Id).ToList();
                if (perms.Any())
                {
                    // One permission per line. Null entries become blank lines instead of failing
                    // the join.
                    TxtDetailPermissionsList.Text = string.Join("\n", perms.Select(c => c ?? ""));
                }
                else
                {
                    TxtDetailPermissionsList.Text = "Aucune permission spécifique accordûe.";
                }
            }
            else
            {
                TxtDetailPermissionsList.Text = "• Permissions standard du rôle système";
            }

            ModalUserDetail.Visibility = Visibility.Visible;
        }
    }

    private void BtnCloseUserDetail_Click(object sender, RoutedEventArgs e)
    {
        ModalUserDetail.Visibility = Visibility.Collapsed;
    }

    // PERMISSIONS

    private void LoadRolesSettings()
    {
        // Each combo is filled only if it exists, and the first item is selected only when nothing
        // is selected yet, so a reload keeps the current target.
        var roles = _settingsService.GetRoles(_tenantId).ToList();
        if (CmbSettingsRoles != null)
        {
            CmbSettingsRoles.ItemsSource = roles;
            if (roles.Any() && CmbSettingsRoles.SelectedIndex < 0)
                CmbSettingsRoles.SelectedIndex = 0;
        }

        var users = _userService.GetUsers(_tenantId).ToList();
        if (CmbSettingsUsersTarget != null)
        {
            CmbSettingsUsersTarget.ItemsSource = users;
            CmbSettingsUsersTarget.DisplayMemberPath = "DisplayName";
            // The user target combo shows DisplayName, and its SelectedValue is the user's Id.
            CmbSettingsUsersTarget.SelectedValuePath = "Id";

            if (users.Any() && CmbSettingsUsersTarget.SelectedIndex < 0)
                CmbSettingsUsersTarget.SelectedIndex = 0;
        }

        // The tree is redrawn even when one of the combos is missing.
        RefreshPermissionsTree();
    }

    /// <summary>
    /// Switches which combo is visible, role or user, and redraws the tree for the new target. It
    /// returns early while either combo is still null.
    /// </summary>
    private void RadioTargetPerm_Checked(object sender, RoutedEventArgs e)
    {
        if (CmbSettingsRoles == null || CmbSettingsUsersTarget == null)
            return;

        if (RadioTargetRole?.IsChecked == true)
        {
            CmbSettingsRoles.Visibility = Visibility.Visible;
            CmbSettingsUsersTarget.Visibility = Visibility.Collapsed;
        }
        else
        {
            CmbSettingsRoles.Visibility = Visibility.Collapsed;
            CmbSettingsUsersTarget.Visibility = Visibility.Visible;
        }
        RefreshPermissionsTree();
    }

    /// <summary>
    /// Each combo redraws the tree only while its own target mode is active, so the hidden combo's
    /// selection changes trigger nothing.
    /// </summary>
    private void CmbSettingsRoles_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (RadioTargetRole?.IsChecked == true) RefreshPermissionsTree();
    }

    private void CmbSettingsUsersTarget_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (RadioTargetUser?.IsChecked == true) RefreshPermissionsTree();
    }
}
