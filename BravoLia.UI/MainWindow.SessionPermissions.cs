/*
 * Filters the loaded orders grid, switches the user-administration sub-panels, and holds the menu
 * permission model for the signed-in user. ApplyUserSession stores the user, loads effective
 * permissions from _userService into _sessionPermissions keyed by sub-menu or menu code, then
 * shows or hides navigation buttons, settings entries and fleet tabs by asking CanUserAccess.
 * CanUserAccess and IsModuleVisible both read that shared map, and CanUserAccess asks _userService
 * only when the map gives no answer. For the permission editor, LoadDisplayMenuVisibilitySettings
 * fills the role and user pickers, LoadRbacPermissionsForSelection fetches permissions for the
 * chosen role or user, and ApplyRbacFilter copies matching rows into the grid's bound collection.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Printing;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using Dapper;
using BravoLia.Core.Models;
using BravoLia.Persistence.Repositories;
using QRCoder;
using Microsoft.Win32;

namespace BravoLia.UI
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Rebuilds the orders grid from _allLoadedOrders by stacking up to five independent
        /// filters (text, date, status, type, payment); each filter is skipped when its control is
        /// empty or shows its "all" entry.
        /// </summary>
        private void ApplyOrdersFilter()
        {
            try
            {
                if (GridOrders == null) return;

                // The Where clauses below only compose a lazy query; nothing is evaluated until
                // ToList at the end, so every filter sees the full in-memory list.
                var filtered = _allLoadedOrders.AsEnumerable();

                // Both the query and each field are lowercased, so the match is a case-insensitive
                // substring test; a null or blank field never matches.
                string? query = TxtSearchOrders?.Text?.Trim()?.ToLowerInvariant();
                if (!string.IsNullOrWhiteSpace(query))
                {
                    filtered = filtered.Where(o =>
                        (!string.IsNullOrWhiteSpace(o.OrderNumber) && o.OrderNumber.ToLowerInvariant().Contains(query)) ||
                        (!string.IsNullOrWhiteSpace(o.CustomerName) && o.CustomerName.ToLowerInvariant().Contains(query)) ||
                        (!string.IsNullOrWhiteSpace(o.TableNumber) && o.TableNumber.ToLowerInvariant().Contains(query)) ||
                        (!string.IsNullOrWhiteSpace(o.Notes) && o.Notes.ToLowerInvariant().Contains(query)));
                }

                string? dateFilter = (CmbFilterOrderDate?.SelectedItem as ComboBoxItem)?.Content?.ToString();
                // A combo entry whose text starts with "Toutes" means no date filter; the other
                // entries are recognised by a keyword inside their text, tested in order, so the
                // first keyword found wins.
                if (!string.IsNullOrWhiteSpace(dateFilter) && !dateFilter.StartsWith("Toutes", StringComparison.OrdinalIgnoreCase))
                {
                    // The cutoff uses the UTC date, while CreatedAt is compared by its own date
                    // part. Near midnight, "today" can differ from the local calendar day.
                    var now = DateTime.UtcNow.Date;
                    if (dateFilter.IndexOf("Aujourd'hui", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        filtered = filtered.Where(o => o.CreatedAt.Date == now);
                    }
                    else if (dateFilter.IndexOf("Hier", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        filtered = filtered.Where(o => o.CreatedAt.Date == now.AddDays(-1));
                    }
                    else if (dateFilter.IndexOf("semaine", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        // Days are counted from the order's date to today, so an order from
                        // exactly 7 days ago gives 7 and is kept while one from 8 days ago is
                        // dropped; a date after today gives a negative count and is also kept.
                        filtered = filtered.Where(o => (now - o.CreatedAt.Date).TotalDays <= 7);
                    }
                    else if (dateFilter.IndexOf("mois", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        filtered = filtered.Where(o => (now - o.CreatedAt.Date).TotalDays <= 30);
                    }
                }

                string? statusFilter = (CmbFilterOrderStatus?.SelectedItem as ComboBoxItem)?.Content?.ToString();
                // The status text from the combo is normalised before comparing: accented capital
                // E becomes E, underscores go and the result is uppercased, e.g. "PRÊT_X" becomes
                // "PRETX". The stored status only loses underscores and is uppercased, so "PRET_X"
                // also becomes "PRETX" and matches.
                if (!string.IsNullOrWhiteSpace(statusFilter) && !statusFilter.StartsWith("Tous", StringComparison.OrdinalIgnoreCase))
                {
                    string cleanStatus = statusFilter
                        .Replace("É", "E")
                        .Replace("È", "E")
                        .Replace("Ê", "E")
                        .Replace("_", "")
                        .ToUpperInvariant();

                    filtered = filtered.Where(o => (o.Status ?? "").Replace("_", "").ToUpperInvariant() == cleanStatus);
                }

                string? typeItem = (CmbFilterOrderType?.SelectedItem as ComboBoxItem)?.Content?.ToString();
                if (!string.IsNullOrWhiteSpace(typeItem) && !typeItem.StartsWith("Tous", StringComparison.OrdinalIgnoreCase))
                {
                    // Order type and payment method are compared with exact, case-sensitive
                    // equality against the combo item's text, unlike the status filter.
                    filtered = filtered.Where(o => o.OrderType == typeItem);
                }

                string? payItem = (CmbFilterOrderPayment?.SelectedItem as ComboBoxItem)?.Content?.ToString();
                if (!string.IsNullOrWhiteSpace(payItem) && !payItem.StartsWith("Tous", StringComparison.OrdinalIgnoreCase))
                {
                    filtered = filtered.Where(o => o.PaymentMethod == payItem);
                }

                // Clearing ItemsSource first makes the grid drop its old rows before the new list
                // is assigned.
                GridOrders.ItemsSource = null;
                GridOrders.ItemsSource = filtered.ToList();
            }
            catch { }
        }

        private void RefreshKDS()
        {
        }

        /// <summary>
        /// Shows exactly one of the three user-administration panels, matching the checked radio,
        /// and loads that panel's data each time it is shown; it does nothing while any of the
        /// panels is still null.
        /// </summary>
        private void RadioUsersTab_Checked(object sender, RoutedEventArgs e)
        {
            if (PanelSubUsersList == null || PanelSubRolesPermissions == null || PanelSubLoginHistory == null) return;

            if (RadioTabUsersList?.IsChecked == true)
            {
                PanelSubUsersList.Visibility = Visibility.Visible;
                PanelSubRolesPermissions.Visibility = Visibility.Collapsed;
                PanelSubLoginHistory.Visibility = Visibility.Collapsed;
                LoadUsersSettings();
            }
            else if (RadioTabRolesPermissions?.IsChecked == true)
            {
                PanelSubUsersList.Visibility = Visibility.Collapsed;
                PanelSubRolesPermissions.Visibility = Visibility.Visible;
                PanelSubLoginHistory.Visibility = Visibility.Collapsed;
                LoadRolesSettings();
            }
            else if (RadioTabLoginHistory?.IsChecked == true)
            {
                PanelSubUsersList.Visibility = Visibility.Collapsed;
                PanelSubRolesPermissions.Visibility = Visibility.Collapsed;
                PanelSubLoginHistory.Visibility = Visibility.Visible;
                LoadLoginHistorySettings();
            }
        }

        private void TabOrgStores_Checked(object sender, RoutedEventArgs e)
        {
            LoadOrgStoresGrid();
        }

        private void TabOrgWarehouses_Checked(object sender, RoutedEventArgs e)
        {
            LoadOrgWarehousesGrid();
        }
        private void TxtChangePwdNew_PasswordChanged(object sender, RoutedEventArgs e)
        {
        }

        private void LoadLanguageSettings() { }

        /// <summary>
        /// Menu-level check used by callers that only need to know whether a whole menu can be
        /// opened; equivalent to CanUserAccess with sub-menu "*" and READ.
        /// </summary>
        public bool HasMenuAccess(string menuCode)
        {
            return CanUserAccess(menuCode, "*", "READ");
        }

        public bool HasMenuPermission(string menuCode, string subMenuCode, string action)
        {
            return CanUserAccess(menuCode, subMenuCode, action);
        }

        /// <summary>
        /// Re-runs ApplyUserSession for the current user, which reloads permissions from
        /// _userService and reapplies every visibility rule; does nothing when no user is set.
        /// </summary>
        public void ApplySessionPermissions() { if (_currentUser != null) ApplyUserSession(_currentUser); }

        /// <summary>
        /// Answers from _sessionPermissions in a fixed order: SUPER_ADMIN role, the accounting
        /// special case, the sub-menu's own entry, the menu's entry, a scan for any visible child,
        /// and finally _userService. The first rule that produces an answer decides.
        /// </summary>
        public bool CanUserAccess(string menuCode, string subMenuCode = "*", string action = "READ")
        {
            if (_currentUser == null) return true;
            if (_currentUser.Role == "SUPER_ADMIN") return true;

            // The two accounting codes are treated as one area. A retention sub-menu query returns
            // the IsVisible of the first retention entry found, whatever the action. Otherwise any
            // visible entry among the three codes grants access; if none is visible the checks
            // below still run.
            if (menuCode == "COMPTABILITE" || menuCode == "RETENUE_SOURCE")
            {
                if (subMenuCode == "COMPTABILITE.RETENUE" || subMenuCode == "RETENUE_SOURCE")
                {
                    if (_sessionPermissions.TryGetValue("COMPTABILITE.RETENUE", out var pComptaRet)) return pComptaRet.IsVisible;
                    if (_sessionPermissions.TryGetValue("RETENUE_SOURCE", out var pRet)) return pRet.IsVisible;
                }
                if (_sessionPermissions.TryGetValue("COMPTABILITE", out var pCompta) && pCompta.IsVisible) return true;
                if (_sessionPermissions.TryGetValue("COMPTABILITE.RETENUE", out var pComptaRet2) && pComptaRet2.IsVisible) return true;
                if (_sessionPermissions.TryGetValue("RETENUE_SOURCE", out var pRet2) && pRet2.IsVisible) return true;
            }

            // A sub-menu with its own entry is decided by that entry alone: hidden means false,
            // otherwise the flag for the action. E.g. ("FLOTTE", "FLOTTE.FUEL", "READ") with a
            // visible FLOTTE.FUEL entry whose CanRead is false returns false even if FLOTTE itself
            // is visible.
            if (!string.IsNullOrEmpty(subMenuCode) && subMenuCode != "*")
            {
                if (_sessionPermissions.TryGetValue(subMenuCode, out var p3))
                {
                    if (!p3.IsVisible) return false;
                    switch (action.ToUpperInvariant())
                    {
                        case "CREATE": return p3.CanCreate;
                        case "UPDATE": return p3.CanUpdate;
                        case "DELETE": return p3.CanDelete;
                        default: return p3.CanRead;
                    }
                }
            }

            if (_sessionPermissions.TryGetValue(menuCode, out var p2))
            {
                // A plain menu read succeeds when the menu entry is visible or when any entry
                // whose MenuCode or ParentMenuCode equals the menu, ignoring case, is visible, so
                // one visible child keeps its parent menu reachable.
                if (subMenuCode == "*" && action == "READ")
                {
                    if (p2.IsVisible) return true;
                    return _sessionPermissions.Values.Any(p => (string.Equals(p.ParentMenuCode, menuCode, StringComparison.OrdinalIgnoreCase) || string.Equals(p.MenuCode, menuCode, StringComparison.OrdinalIgnoreCase)) && p.IsVisible);
                }
                // For a sub-menu code that has no entry of its own, or an action other than READ,
                // the menu must be visible and CREATE, UPDATE or DELETE also need the menu
                // entry's matching action flag.
                if (!p2.IsVisible) return false;
                switch (action.ToUpperInvariant())
                {
                    case "CREATE": return p2.CanCreate;
                    case "UPDATE": return p2.CanUpdate;
                    case "DELETE": return p2.CanDelete;
                    // Any action other than CREATE, UPDATE or DELETE is allowed here once the menu
                    // entry is visible, unlike the sub-menu case above, which checks CanRead.
                    default: return true;
                }
            }

            // Without a menu entry, a plain read is answered by the child scan alone and never
            // reaches _userService.
            if (subMenuCode == "*" && action == "READ")
            {
                return _sessionPermissions.Values.Any(p => (string.Equals(p.ParentMenuCode, menuCode, StringComparison.OrdinalIgnoreCase) || string.Equals(p.MenuCode, menuCode, StringComparison.OrdinalIgnoreCase)) && p.IsVisible);
            }

            // Reached only when the map holds neither the sub-menu nor the menu and the query is
            // not a plain menu read.
            return _userService.HasMenuPermission(_currentUser.Id, _currentUser.Role, _tenantId, menuCode, subMenuCode, action);
        }

        /// <summary>
        /// Module-level visibility for the map's contents; the two accounting codes share one
        /// answer, and any other module is visible when its own entry or any entry naming it as
        /// menu or parent is visible.
        /// </summary>
        public bool IsModuleVisible(string moduleCode)
        {
            if (_currentUser == null) return true;
            if (_currentUser.Role == "SUPER_ADMIN") return true;

            if (moduleCode == "COMPTABILITE" || moduleCode == "RETENUE_SOURCE")
            {
                return CanUserAccess("COMPTABILITE", "*", "READ") || CanUserAccess("RETENUE_SOURCE", "*", "READ");
            }

            if (_sessionPermissions.TryGetValue(moduleCode, out var p) && p.IsVisible) return true;
            return _sessionPermissions.Values.Any(perm => (string.Equals(perm.ParentMenuCode, moduleCode, StringComparison.OrdinalIgnoreCase) || string.Equals(perm.MenuCode, moduleCode, StringComparison.OrdinalIgnoreCase)) && perm.IsVisible);
        }

        /// <summary>
        /// Sets _currentUser first, because CanUserAccess, called throughout this method, reads it.
        /// The header and POS labels are filled before permissions are loaded, so they still show
        /// the user if the permission step throws.
        /// </summary>
        private void ApplyUserSession(User user)
        {
            if (user == null)
                return;

            try
            {
                _currentUser = user;

                // Display name falls back to the username, then to "Utilisateur"; the role label
                // falls back to the raw role code for roles not listed.
                string display = !string.IsNullOrWhiteSpace(user.DisplayName) ? user.DisplayName : (!string.IsNullOrWhiteSpace(user.Username) ? user.Username : "Utilisateur");
                string roleLabel = user.Role switch
                {
                    "SUPER_ADMIN" => "Super Administrateur",
                    "ADMIN" => "Administrateur",
                    "CAISSIER" => "Caissier",
                    "GESTIONNAIRE" => "Gestionnaire",
                    "VENDEUR" => "Vendeur",
                    "SERVEUR" => "Serveur / Salle",
                    _ => user.Role ?? "Utilisateur"
                };

                if (TxtHeaderUserName != null) TxtHeaderUserName.Text = display;
                if (TxtPopupUserName != null) TxtPopupUserName.Text = display;

                if (TxtHeaderUserRole != null)
                {
                    TxtHeaderUserRole.Text = roleLabel;
                    TxtHeaderUserRole.Visibility = Visibility.Visible;
                }

                if (TxtHeaderUserRoleBadge != null)
                {
                    TxtHeaderUserRoleBadge.Text = user.Role ?? "USER";
                }

                if (BadgeHeaderUserRole != null)
                {
                    BadgeHeaderUserRole.Visibility = Visibility.Visible;
                }

                if (TxtPopupUserRole != null) TxtPopupUserRole.Text = $"({roleLabel})";

                if (BtnUserProfileMenu != null)
                {
                    BtnUserProfileMenu.ToolTip = $"Session active : {display} ({roleLabel})";
                }

                if (TxtPosOperatorName != null)
                {
                    TxtPosOperatorName.Text = "Utilisateur : " + display;
                }

                var perms = _userService.GetEffectivePermissions(user.Id, user.Role, _tenantId);
                _sessionPermissions.Clear();
                foreach (var ep in perms)
                {
                    string key = string.IsNullOrEmpty(ep.SubMenuCode) || ep.SubMenuCode == "*" ? ep.MenuCode : ep.SubMenuCode;
                    _sessionPermissions[key] = ep;

                    if (!_sessionPermissions.ContainsKey(ep.MenuCode))
                    {
                        _sessionPermissions[ep.MenuCode] = ep;
                    }
                }
                bool isSuper = user.Role == "SUPER_ADMIN";

                // Shows a nav button when it has no menu code, when the user is SUPER_ADMIN, or
                // when CanUserAccess grants a plain read of its menu; otherwise collapses it. Null
                // buttons are skipped.
                void ApplyNavVisibility(Button? btn, string? menuCode)
                {
                    if (btn == null) return;
                    if (string.IsNullOrEmpty(menuCode)) { btn.Visibility = Visibility.Visible; return; }
                    if (isSuper) { btn.Visibility = Visibility.Visible; return; }
                    btn.Visibility = CanUserAccess(menuCode, "*", "READ") ? Visibility.Visible : Visibility.Collapsed;
                }

                ApplyNavVisibility(BtnNavAccueil, "DASHBOARD");
                ApplyNavVisibility(BtnNavVentes, "VENTES");
                ApplyNavVisibility(BtnNavCreditDirect, "CREDIT");
                ApplyNavVisibility(BtnNavCaisse, "CAISSE");
                ApplyNavVisibility(BtnNavCommandes, "COMMANDES");
                ApplyNavVisibility(BtnNavLivraisons, "LIVRAISONS");
                ApplyNavVisibility(BtnNavFlotte, "FLOTTE");
                ApplyNavVisibility(BtnNavStock, "STOCK");
                ApplyNavVisibility(BtnNavClients, "CLIENTS");
                ApplyNavVisibility(BtnNavPromo, "PROMOTIONS");
                ApplyNavVisibility(BtnNavFidelite, "FIDELITE");
                ApplyNavVisibility(BtnNavAchats, "ACHATS");
                ApplyNavVisibility(BtnNavRapports, "RAPPORTS");
                // The retention button is governed by the COMPTABILITE code, which CanUserAccess
                // merges with RETENUE_SOURCE.
                ApplyNavVisibility(BtnNavRetenueSource, "COMPTABILITE");
                ApplyNavVisibility(BtnNavBorneKiosk, "BORNE");
                ApplyNavVisibility(BtnNavKDS, "KDS");

                // These three elements are collapsed for every role, including SUPER_ADMIN.
                if (BdTopBrand != null) BdTopBrand.Visibility = Visibility.Collapsed;
                if (BtnNavBackup != null) BtnNavBackup.Visibility = Visibility.Collapsed;
                if (BtnNavParametres != null) BtnNavParametres.Visibility = Visibility.Collapsed;

                // The ADMIN role gets the settings entries even without a SETTINGS permission
                // entry.
                bool hasParametresPermission = isSuper ||
                                               user.Role == "ADMIN" ||
                                               CanUserAccess("SETTINGS", "*", "READ");

                if (BtnMenuParametres != null) BtnMenuParametres.Visibility = hasParametresPermission ? Visibility.Visible : Visibility.Collapsed;
                if (BtnPosMenuSettings != null) BtnPosMenuSettings.Visibility = hasParametresPermission ? Visibility.Visible : Visibility.Collapsed;
                if (BtnDashboardManageProfile != null) BtnDashboardManageProfile.Visibility = hasParametresPermission ? Visibility.Visible : Visibility.Collapsed;

                ApplySubMenuDetailsVisibility(BtnNavVentes?.ContextMenu, "VENTES");
                ApplySubMenuDetailsVisibility(BtnNavCaisse?.ContextMenu, "CAISSE");
                ApplySubMenuDetailsVisibility(BtnNavAchats?.ContextMenu, "ACHATS");
                ApplySubMenuDetailsVisibility(BtnNavRetenueSource?.ContextMenu, "COMPTABILITE");

                // Hide child radios inside FlotteShell's segmented control for sub-menus the
                // user lost permission on. Tabs are hidden (not disabled) so the operator
                // never sees a lock or a path they cannot use. SUPER_ADMIN keeps everything
                // visible.
                if (RadioFlotteChecks != null)
                    RadioFlotteChecks.Visibility = isSuper || CanUserAccess("FLOTTE", "FLOTTE.CHECKS", "READ") ? Visibility.Visible : Visibility.Collapsed;
                // Each remaining fleet tab follows the same rule as the checks tab above, using
                // its own FLOTTE sub-menu code.
                if (RadioFlotteVehicles != null)
                    RadioFlotteVehicles.Visibility = isSuper || CanUserAccess("FLOTTE", "FLOTTE.VEHICLES", "READ") ? Visibility.Visible : Visibility.Collapsed;
                if (RadioFlotteDrivers != null)
                    RadioFlotteDrivers.Visibility = isSuper || CanUserAccess("FLOTTE", "FLOTTE.DRIVERS", "READ") ? Visibility.Visible : Visibility.Collapsed;
                if (RadioFlotteMissions != null)
                    RadioFlotteMissions.Visibility = isSuper || CanUserAccess("FLOTTE", "FLOTTE.MISSIONS", "READ") ? Visibility.Visible : Visibility.Collapsed;
                if (RadioFlotteFuel != null)
                    RadioFlotteFuel.Visibility = isSuper || CanUserAccess("FLOTTE", "FLOTTE.FUEL", "READ") ? Visibility.Visible : Visibility.Collapsed;
                if (RadioFlotteMaintenance != null)
                    RadioFlotteMaintenance.Visibility = isSuper || CanUserAccess("FLOTTE", "FLOTTE.MAINTENANCE", "READ") ? Visibility.Visible : Visibility.Collapsed;
                if (RadioFlotteTires != null)
                    RadioFlotteTires.Visibility = isSuper || CanUserAccess("FLOTTE", "FLOTTE.TIRES", "READ") ? Visibility.Visible : Visibility.Collapsed;
                if (RadioFlotteCosts != null)
                    RadioFlotteCosts.Visibility = isSuper || CanUserAccess("FLOTTE", "FLOTTE.COSTS", "READ") ? Visibility.Visible : Visibility.Collapsed;

                // Top navigation is switched on only after every visibility rule has run; the
                // catch below switches it off.
                SetTopNavVisibility(true);

                if (BtnHeaderDocumentation != null)
                {
                    BtnHeaderDocumentation.Visibility = Visibility.Collapsed;
                }
            }
            catch (Exception)
            {
                // On any failure, the permission map is emptied and the top navigation hidden, so
                // no partial permission set stays in effect.
                _sessionPermissions.Clear();
                SetTopNavVisibility(false);
            }
        }
        /// <summary>
        /// Entry point of the permission editor: binds the grid, fills the role and user pickers
        /// while keeping earlier selections, then loads the rows for the current selection. Errors
        /// are swallowed, leaving the view as far as it got.
        /// </summary>
        private void LoadDisplayMenuVisibilitySettings()
        {
            try
            {
                // Ensure DataGrid is bound (in case XAML setter was overridden)
                if (DataGridRbacPermissions != null && DataGridRbacPermissions.ItemsSource != _rbacPermissionRows)
                {
                    // The grid must be bound to _rbacPermissionRows itself, because
                    // ApplyRbacFilter refills that collection in place rather than assigning a new
                    // source.
                    DataGridRbacPermissions.ItemsSource = _rbacPermissionRows;
                }

                // Load Roles
                var roles = _userService.GetAvailableRoles(_tenantId).ToList();
                if (CmbDisplayRoles != null)
                {
                    CmbDisplayRoles.ItemsSource = roles;
                    // With no role chosen yet, CASHIER is preselected when that role code exists,
                    // otherwise the first role returned.
                    if (string.IsNullOrEmpty(_rbacSelectedRoleCode) && roles.Any())
                    {
                        var defaultRole = roles.FirstOrDefault(r => r.Code == "CASHIER") ?? roles.First();
                        _rbacSelectedRoleCode = defaultRole.Code;
                        CmbDisplayRoles.SelectedValue = _rbacSelectedRoleCode;
                    }
                    else if (!string.IsNullOrEmpty(_rbacSelectedRoleCode))
                    {
                        CmbDisplayRoles.SelectedValue = _rbacSelectedRoleCode;
                    }
                }

                // Load Users
                var users = _userService.GetUsers(_tenantId).ToList();
                // The Guid.Empty option stands for editing the role's defaults rather than one
                // user's override; it is always first, so index 0 selects it.
                var userOptions = new List<RbacUserOption>
                {
                    new RbacUserOption { Id = Guid.Empty, DisplayName = "-- Aucun (Configuration du Rôle) --" }
                };
                userOptions.AddRange(users.Select(u => new RbacUserOption
                {
                    Id = u.Id,
                    DisplayName = $"{u.DisplayName} (@{u.Username} - {u.Role})"
                }));

                if (CmbDisplayUsers != null)
                {
                    CmbDisplayUsers.ItemsSource = userOptions;
                    if (_rbacSelectedUserId != null && _rbacSelectedUserId != Guid.Empty)
                    {
                        CmbDisplayUsers.SelectedValue = _rbacSelectedUserId;
                    }
                    else
                    {
                        CmbDisplayUsers.SelectedIndex = 0;
                    }
                }

                // Setting SelectedValue above can raise the SelectionChanged handlers, which
                // reload on their own; this call makes sure rows load even when the selection did
                // not change.
                LoadRbacPermissionsForSelection();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Fetches effective permissions for the selected user, or for the role alone when no user
        /// is selected, updates the target caption, then re-filters the grid.
        /// </summary>
        private void LoadRbacPermissionsForSelection()
        {
            try
            {
                if (string.IsNullOrEmpty(_rbacSelectedRoleCode))
                {
                    // Falls back to the role combo's selection, then to "CASHIER", so a role code
                    // is always set before fetching.
                    _rbacSelectedRoleCode = CmbDisplayRoles?.SelectedValue?.ToString() ?? "CASHIER";
                }

                List<EffectiveMenuPermission> effectivePerms;
                if (_rbacSelectedUserId != null && _rbacSelectedUserId != Guid.Empty)
                {
                    effectivePerms = _userService.GetEffectivePermissions(_rbacSelectedUserId.Value, _rbacSelectedRoleCode, _tenantId);
                    if (TxtRbacCurrentTarget != null)
                    {
                        var user = _userService.GetUsers(_tenantId).FirstOrDefault(u => u.Id == _rbacSelectedUserId.Value);
                        TxtRbacCurrentTarget.Text = "Configuration active : Surcharge spécifique pour " + (user?.DisplayName ?? "l'utilisateur");
                    }
                }
                else
                {
                    // Guid.Empty as user id requests the role's default profile.
                    effectivePerms = _userService.GetEffectivePermissions(Guid.Empty, _rbacSelectedRoleCode, _tenantId);
                    if (TxtRbacCurrentTarget != null)
                    {
                        TxtRbacCurrentTarget.Text = "Configuration active : Profil par défaut du rôle [" + _rbacSelectedRoleCode + "]";
                    }
                }

                // The full list is kept so the text filter can be changed later without another
                // fetch.
                _rbacAllPermissionRows = effectivePerms;
                ApplyRbacFilter();

                if (TxtDisplayStatusMsg != null)
                {
                    // The count is of the rows left after filtering, e.g. 40 fetched and a filter
                    // matching 6 shows "6 menu(s)...".
                    TxtDisplayStatusMsg.Text = $"{_rbacPermissionRows.Count} menu(s) & sous-menu(s) chargés";
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Clears the bound collection and re-adds rows whose menu code, menu label, sub-menu code,
        /// sub-menu label or display label contains the filter text, ignoring case; e.g. "fuel"
        /// keeps a row with sub-menu code "FLOTTE.FUEL". An empty filter keeps every row.
        /// </summary>
        private void ApplyRbacFilter()
        {
            string filter = TxtRbacMenuFilter?.Text?.Trim().ToLowerInvariant() ?? "";
            _rbacPermissionRows.Clear();

            var filtered = string.IsNullOrEmpty(filter)
                ? _rbacAllPermissionRows
                : _rbacAllPermissionRows.Where(p =>
                    p.MenuCode.ToLowerInvariant().Contains(filter) ||
                    p.MenuLabel.ToLowerInvariant().Contains(filter) ||
                    p.SubMenuCode.ToLowerInvariant().Contains(filter) ||
                    p.SubMenuLabel.ToLowerInvariant().Contains(filter) ||
                    p.DisplayLabel.ToLowerInvariant().Contains(filter));

            foreach (var row in filtered)
            {
                _rbacPermissionRows.Add(row);
            }
        }

        private void TxtRbacMenuFilter_TextChanged(object sender, TextChangedEventArgs e)
        {
            ApplyRbacFilter();
        }

        private void CmbDisplayRoles_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Only a non-empty string role code triggers a reload; other selected values are
            // ignored.
            if (CmbDisplayRoles?.SelectedValue is string roleCode && !string.IsNullOrEmpty(roleCode))
            {
                _rbacSelectedRoleCode = roleCode;
                LoadRbacPermissionsForSelection();
            }
        }

        private void CmbDisplayUsers_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (CmbDisplayUsers?.SelectedValue is Guid userId)
            {
                // The "none" option (Guid.Empty) is stored as null, and both values mean
                // role-level editing in LoadRbacPermissionsForSelection.
                _rbacSelectedUserId = userId == Guid.Empty ? null : userId;
                LoadRbacPermissionsForSelection();
            }
        }
    }
}
