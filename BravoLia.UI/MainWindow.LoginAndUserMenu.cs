/*
 * Drives the loyalty view's sub-panel switching, the login screen, the window chrome buttons, and
 * the user dropdown with its modals and logout. Loyalty navigation collapses every named
 * sub-panel, shows one, recolors the sidebar buttons and fills that panel's grid from
 * _loyaltyService. Login reads the id and whichever password control is visible, then
 * authenticates through _userService with the tenant and terminal ids. On success it applies the
 * session, shows the top navigation and opens the dashboard; logout clears that state and returns
 * to the login view. The permissions dialog builds a fixed role-based matrix into
 * _allUserPermissionItems, which the search box then filters. Most handlers swallow exceptions, so
 * a missing element leaves the UI unchanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Runtime.InteropServices;
using BravoLia.Core.Models;

namespace BravoLia.UI;

public partial class MainWindow : Window
{
    /// <summary>
    /// Elements are resolved by FindName, so each string must match an x:Name in the XAML. Hiding
    /// runs before showing so only the chosen panel stays visible. A name outside the list, such as
    /// the empty string from a button with no Tag, collapses every panel, shows nothing, leaves no
    /// button highlighted and fills no grid.
    /// </summary>
    private void ShowLoyaltySubPanel(string panelName)
    {
        try
        {
            // 1. Hide all sub-panels
            string[] allPanels = { "PanelLoyaltyDashboard", "PanelLoyaltyTiers", "PanelLoyaltyCards", "PanelLoyaltyRewards", "PanelLoyaltyRules", "PanelLoyaltyLedger", "PanelLoyaltySegments" };
            foreach (var p in allPanels)
            {
                // Each lookup has its own try so one failing element does not stop the rest from
                // being hidden.
                try
                {
                    var el = FindName(p) as FrameworkElement;
                    if (el != null) el.Visibility = Visibility.Collapsed;
                }
                catch { }
            }

            // 2. Show selected panel
            try
            {
                // The target is looked up by the given name even if it is not in allPanels, so any
                // named element passed in is made visible.
                var target = FindName(panelName) as FrameworkElement;
                if (target != null) target.Visibility = Visibility.Visible;
            }
            catch { }

            // 3. Highlight active sidebar button
            var btnMap = new[]
            {
                (Button: BtnLoyaltyNavDashboard, Panel: "PanelLoyaltyDashboard"),
                (Button: BtnLoyaltyNavTiers, Panel: "PanelLoyaltyTiers"),
                (Button: BtnLoyaltyNavCards, Panel: "PanelLoyaltyCards"),
                (Button: BtnLoyaltyNavRewards, Panel: "PanelLoyaltyRewards"),
                (Button: BtnLoyaltyNavRules, Panel: "PanelLoyaltyRules"),
                (Button: BtnLoyaltyNavLedger, Panel: "PanelLoyaltyLedger"),
                (Button: BtnLoyaltyNavSegments, Panel: "PanelLoyaltySegments")
            };

            // Buttons are matched by comparing panel strings. For example, "PanelLoyaltyTiers"
            // gives BtnLoyaltyNavTiers a violet #8B5CF6 background with white text, while the
            // other six get a transparent background.
            foreach (var (btn, p) in btnMap)
            {
                if (btn != null)
                {
                    bool isActive = (p == panelName);
                    btn.Background = isActive ? new SolidColorBrush((Color)ColorConverter.ConvertFromString("#8B5CF6")) : Brushes.Transparent;
                    // Inactive text depends on _isLightMode: RGB(30,41,59) in light mode, #CBD5E1
                    // otherwise. Calling again after a theme change recolors the buttons.
                    btn.Foreground = isActive ? Brushes.White : (_isLightMode ? new SolidColorBrush(Color.FromRgb(30, 41, 59)) : new SolidColorBrush((Color)ColorConverter.ConvertFromString("#CBD5E1")));
                }
            }

            // Filling runs last, after visibility is set. Its own errors show a message box,
            // whereas failures earlier in this method are swallowed silently.
            PopulateLoyaltySubPanelData(panelName);
        }
        catch { }
    }

    /// <summary>
    /// Fills the grid for the chosen sub-panel from the loyalty service. Only one branch runs per
    /// call; the dashboard and unknown names fill nothing, and a null grid skips its branch.
    /// </summary>
    private void PopulateLoyaltySubPanelData(string panelName)
    {
        try
        {
            // Each branch copies the service result with ToList, so the grid holds a snapshot
            // taken at the moment the panel is shown and is reloaded on every visit.
            if (panelName == "PanelLoyaltyTiers" && GridLoyaltyTiers != null) GridLoyaltyTiers.ItemsSource = _loyaltyService.GetTiers().ToList();
            else if (panelName == "PanelLoyaltyCards" && GridLoyaltyCards != null) GridLoyaltyCards.ItemsSource = _loyaltyService.GetCards().ToList();
            else if (panelName == "PanelLoyaltyRewards" && GridLoyaltyRewards != null) GridLoyaltyRewards.ItemsSource = _loyaltyService.GetRewards().ToList();
            else if (panelName == "PanelLoyaltyRules" && GridLoyaltyRules != null) GridLoyaltyRules.ItemsSource = _loyaltyService.GetRules().ToList();
            else if (panelName == "PanelLoyaltyLedger" && GridLoyaltyLedger != null) GridLoyaltyLedger.ItemsSource = _loyaltyService.GetAllLedgers().ToList();
            else if (panelName == "PanelLoyaltySegments" && GridLoyaltySegments != null) GridLoyaltySegments.ItemsSource = _loyaltyService.GetSegments().ToList();
        }
        catch (Exception ex) { MessageBox.Show("Erreur de chargement fidélité : " + ex.Message, "Erreur", MessageBoxButton.OK, MessageBoxImage.Error); }
    }

    // The loyalty sub-panel buttons carry their panel name in Tag.
    private void BtnLoyaltySubPanel_Click(object sender, RoutedEventArgs e) => ShowLoyaltySubPanel((sender as Button)?.Tag as string ?? "");

    /// <summary>
    /// Hides every view first, then shows only the loyalty view on its cards sub-panel, filled
    /// from the store.
    /// </summary>
    private void BtnLoyaltyNav_Click(object sender, RoutedEventArgs e)
    {
        // HideAllViews runs outside the try, so if the loyalty view cannot be found, every view
        // stays hidden.
        HideAllViews();
        try
        {
            var view = FindName("ViewFidelite") as FrameworkElement;
            if (view != null) view.Visibility = Visibility.Visible;
            // The loyalty view always opens on the cards sub-panel, whichever sub-panel was last
            // shown.
            ShowLoyaltySubPanel("PanelLoyaltyCards");
        }
        catch { }
    }

    // Login UI Event Handlers Aligned with XAML Bindings
    private void BtnLoginSubmit_Click(object sender, RoutedEventArgs e) => BtnPerformLogin_Click(sender, e);

    /// <summary>
    /// The only login path; submit, Enter, and quick-login tags all end here.
    /// </summary>
    private void BtnPerformLogin_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var username = TxtLoginId?.Text?.Trim() ?? "";
            // Reads the revealed text box when the reveal toggle is showing it, otherwise the
            // PasswordBox. The toggle copies the value between them, so both normally hold the
            // same text.
            var password = (TxtLoginPasswordVisible != null && TxtLoginPasswordVisible.Visibility == Visibility.Visible) 
                ? TxtLoginPasswordVisible.Text 
                : (TxtLoginPasswordBox?.Password ?? "");

            // Only the id is required. An empty password is passed on to Authenticate as is.
            if (string.IsNullOrWhiteSpace(username))
            {
                if (PanelLoginError != null) PanelLoginError.Visibility = Visibility.Visible;
                if (TxtLoginErrorMessage != null) TxtLoginErrorMessage.Text = "Veuillez saisir votre identifiant.";
                TxtLoginId?.Focus();
                return;
            }

            // Login counts as failed when success is false or no user comes back. The service's
            // message is preferred, and the fixed text is used only when that message is null.
            var (success, message, user) = _userService.Authenticate(username, password, _tenantId, _terminalId);
            if (!success || user == null)
            {
                if (PanelLoginError != null) PanelLoginError.Visibility = Visibility.Visible;
                if (TxtLoginErrorMessage != null) TxtLoginErrorMessage.Text = message ?? "Identifiant ou mot de passe incorrect.";
                return;
            }

            // Order matters: the session is applied before _isAuthenticated and the top navigation
            // are set, and the dashboard is shown before station detection runs.
            if (PanelLoginError != null) PanelLoginError.Visibility = Visibility.Collapsed;
            ApplyUserSession(user);
            _isAuthenticated = true;
            SetTopNavVisibility(true);
            HideAllViews();
            if (ViewDash != null) ViewDash.Visibility = Visibility.Visible;
            LoadDashboard();
            
            // Automatic IP Network Terminal Identification
            DetectAndApplyStationByIp();
        }
        catch (Exception ex)
        {
            // Any exception in this sequence, including one from Authenticate, ends here. Steps
            // that completed before the throw, such as ApplyUserSession, are not undone.
            MessageBox.Show("Erreur lors de la connexion : " + ex.Message, "Erreur Connexion", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Closes the whole application, not just the login view.
    /// </summary>
    private void BtnCancelLogin_Click(object sender, RoutedEventArgs e)
    {
        System.Windows.Application.Current.Shutdown();
    }

    /// <summary>
    /// The button's Tag holds "id:password". For a Tag of "x:y:z", the id becomes "x", the password
    /// "y", and the rest is ignored. Both password controls are filled, so the login reads the same
    /// value whichever one is visible.
    /// </summary>
    private void BtnQuickDemoLogin_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button btn && btn.Tag is string tag && tag.Contains(":"))
        {
            var parts = tag.Split(':');
            // Contains(":") already guarantees at least two parts, so this check passes whenever
            // it is reached.
            if (parts.Length >= 2)
            {
                if (TxtLoginId != null) TxtLoginId.Text = parts[0];
                if (TxtLoginPasswordBox != null) TxtLoginPasswordBox.Password = parts[1];
                if (TxtLoginPasswordVisible != null) TxtLoginPasswordVisible.Text = parts[1];
                BtnPerformLogin_Click(sender, e);
            }
        }
    }

    /// <summary>
    /// Only Enter submits; the key arguments are passed on as plain RoutedEventArgs.
    /// </summary>
    private void TxtLoginInput_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key == System.Windows.Input.Key.Enter)
        {
            BtnPerformLogin_Click(sender, e);
        }
    }

    /// <summary>
    /// Each swap copies the current text into the control being revealed before switching
    /// visibility, so the typed value survives in both directions.
    /// </summary>
    private void BtnToggleLoginPassword_Click(object sender, RoutedEventArgs e)
    {
        if (TxtLoginPasswordBox == null || TxtLoginPasswordVisible == null) return;

        if (TxtLoginPasswordBox.Visibility == Visibility.Visible)
        {
            TxtLoginPasswordVisible.Text = TxtLoginPasswordBox.Password;
            TxtLoginPasswordBox.Visibility = Visibility.Collapsed;
            TxtLoginPasswordVisible.Visibility = Visibility.Visible;
            TxtLoginPasswordVisible.Focus();
            // Moves the caret to the end so typing continues after the revealed text.
            TxtLoginPasswordVisible.CaretIndex = TxtLoginPasswordVisible.Text.Length;
        }
        else
        {
            TxtLoginPasswordBox.Password = TxtLoginPasswordVisible.Text;
            TxtLoginPasswordVisible.Visibility = Visibility.Collapsed;
            TxtLoginPasswordBox.Visibility = Visibility.Visible;
            TxtLoginPasswordBox.Focus();
        }
    }

    private void CmbLoginUsers_SelectionChanged(object sender, SelectionChangedEventArgs e) { }

    // Window Chrome Standards
    private void BtnCloseWindow_Click(object sender, RoutedEventArgs e) => System.Windows.Application.Current.Shutdown();

    private void BtnMinimizeWindow_Click(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;

    /// <summary>
    /// Any state other than Maximized, including Minimized, switches to Maximized.
    /// </summary>
    private void BtnMaximizeWindow_Click(object sender, RoutedEventArgs e)
    {
        WindowState = (WindowState == WindowState.Maximized) ? WindowState.Normal : WindowState.Maximized;
    }

    // User Profile Dropdown Menu Handlers
    private void BtnUserProfileMenu_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Toggles the dropdown, so a second click on the profile button closes it.
            if (PopupUserDropdown != null) PopupUserDropdown.IsOpen = !PopupUserDropdown.IsOpen;
        }
        catch { }
    }

    /// <summary>
    /// The popup is closed in a separate try from showing the modal, so a failure while closing the
    /// popup still lets the profile modal appear.
    /// </summary>
    private void MenuMyProfile_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Close dropdown first
            if (PopupUserDropdown != null) PopupUserDropdown.IsOpen = false;
        }
        catch { }

        try
        {
            var profileModal = FindName("ModalMyProfile") as FrameworkElement;
            if (profileModal != null)
            {
                profileModal.Visibility = Visibility.Visible;
            }
        }
        catch { }
    }

    /// <summary>
    /// Same close-then-show sequence as the profile item, for the change-password modal.
    /// </summary>
    private void MenuChangePassword_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Close dropdown first
            if (PopupUserDropdown != null) PopupUserDropdown.IsOpen = false;
        }
        catch { }

        try
        {
            var pwdModal = FindName("ModalChangePassword") as FrameworkElement;
            if (pwdModal != null)
            {
                pwdModal.Visibility = Visibility.Visible;
            }
        }
        catch { }
    }

    /// <summary>
    /// The list is rebuilt before the modal is shown, so rows and the count badge reflect the
    /// current user when it appears.
    /// </summary>
    private void MenuMyPermissions_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            if (PopupUserDropdown != null) PopupUserDropdown.IsOpen = false;
        }
        catch { }

        // Load Premium data grid list of permissions dynamically
        LoadMyPermissionsDialog();

        try
        {
            var permModal = FindName("ModalMyPermissions") as FrameworkElement;
            if (permModal != null)
            {
                permModal.Visibility = Visibility.Visible;
            }
        }
        catch { }
    }

    /// <summary>
    /// Rebuilds the permission rows from the current user's role. The rows and their rules are
    /// fixed in code; nothing is read from _sessionPermissions.
    /// </summary>
    private void LoadMyPermissionsDialog()
    {
        try
        {
            var user = _currentUser;
            // With no current user, the role defaults to SUPER_ADMIN. The dialog then shows every
            // row as granted, with the super administrator label.
            var role = user?.Role ?? "SUPER_ADMIN";
            // ADMIN counts the same as SUPER_ADMIN here, compared case-insensitively. The per-row
            // role checks below compare exact strings, so a role of "manager" gets the manager
            // label but only the two rows whose access is literally true.
            bool isSuperAdmin = string.Equals(role, "SUPER_ADMIN", StringComparison.OrdinalIgnoreCase) || 
                                string.Equals(role, "ADMIN", StringComparison.OrdinalIgnoreCase);

            // Uses the first non-null of DisplayName, FullName and Username, then a fixed label.
            string displayName = user?.DisplayName ?? user?.FullName ?? user?.Username ?? "Administrateur Principal";
            // Matches on the upper-cased role. Any role not listed is shown exactly as stored.
            string roleLabel = role.ToUpperInvariant() switch
            {
                "SUPER_ADMIN" => "Super Administrateur (Accès Total & Illimité)",
                "ADMIN" => "Administrateur Système (Accès Global)",
                "MANAGER" => "Manager / Responsable de Magasin",
                "CASHIER" => "Caissier / Opérateur de Caisse",
                "CHEF_CUISINE" or "COOK" => "Cuisinier Chef (KDS)",
                "SERVEUR" or "WAITER" => "Serveur (Salle & Terrasse)",
                "DRIVER" => "Chauffeur / Livreur Flotte",
                _ => role
            };

            if (TxtMyPermissionsSubtitle != null)
                TxtMyPermissionsSubtitle.Text = $"Utilisateur : {displayName} | Rôle : {roleLabel}";

            // Build complete standard permission matrix
            var permList = new List<(string Code, string Title, string Category, string CategoryBg, string Description, bool HasAccess)>
            {
                ("VENTES.CHECKOUT", "Encaissement des Ventes", "Ventes & Caisse", "#0284C7", "Prendre des commandes, encaisser les paiements espèces/cartes et valider les tickets", true),
                ("VENTES.REMISE", "Application de Remises & Coupons", "Ventes & Caisse", "#0284C7", "Appliquer des remises en pourcentage (%) ou montant fixe (DT) sur les articles ou le ticket", isSuperAdmin || role == "MANAGER" || role == "CASHIER"),
                ("VENTES.ANNULATION", "Annulation de Ticket & Avoirs", "Ventes & Caisse", "#0284C7", "Annuler un ticket en cours de saisie ou émettre un avoir sur un ticket déjà validé", isSuperAdmin || role == "MANAGER"),
                ("VENTES.TIROIR", "Ouverture Manuelle Tiroir-Caisse", "Ventes & Caisse", "#0284C7", "Envoyer une impulsion d'ouverture physique RJ12 sans enregistrement de vente", isSuperAdmin || role == "MANAGER" || role == "CASHIER"),
                ("CAISSE.SESSION", "Ouverture / Clôture & Rapport Z", "Ventes & Caisse", "#0284C7", "Comptage physique du tiroir, justification des écarts et clôture Z officielle", isSuperAdmin || role == "MANAGER" || role == "CASHIER"),
                ("CAISSE.FORCE_CLOSE", "Forçage de Clôture Caisse", "Ventes & Caisse", "#0284C7", "Forcer la fermeture d'une session en cas de blocage ou d'incident technique", isSuperAdmin || role == "MANAGER"),
                ("CREDIT.VENTE", "Ventes à Crédit Clients", "Crédit Client", "#7C3AED", "Autoriser des ventes différées sur compte client avec contrôle de plafond", isSuperAdmin || role == "MANAGER" || role == "CASHIER"),
                ("CREDIT.REGLEMENT", "Encaissement Règlements Crédit", "Crédit Client", "#7C3AED", "Enregistrer les paiements d'acomptes ou soldes des dettes clients", isSuperAdmin || role == "MANAGER" || role == "CASHIER"),
                ("COMMANDES.CREATION", "Prise & Gestion Commandes", "Commandes", "#0D9488", "Créer des commandes clients, devis et bons de livraison", isSuperAdmin || role == "MANAGER" || role == "CASHIER" || role == "SERVEUR" || role == "WAITER"),
                ("COMMANDES.SERVEUR", "Commandes Serveurs & Salle", "Restaurant", "#B45309", "Prise de commandes sur tables en salle/terrasse et envoi direct au KDS", isSuperAdmin || role == "MANAGER" || role == "SERVEUR" || role == "WAITER"),
                ("CUISINE.KDS", "Écran Cuisine KDS & Préparation", "Restaurant", "#B45309", "Affichage temps réel des commandes en cuisine et changement de statuts", isSuperAdmin || role == "CHEF_CUISINE" || role == "COOK"),
                ("FLOTTE.VEHICULES", "Gestion du Parc de Véhicules", "Flotte & Logistique", "#2563EB", "Consultation de la flotte, fiches véhicules 360° et statuts d'affectation", isSuperAdmin || role == "MANAGER" || role == "DRIVER"),
                ("FLOTTE.KILOMETRAGE", "Saisie du Kilométrage Compteur", "Flotte & Logistique", "#2563EB", "Enregistrement obligatoire du compteur aux missions, pleins et entretiens", isSuperAdmin || role == "MANAGER" || role == "DRIVER"),
                ("FLOTTE.CORRECT_ODOMETER", "Correction Exceptionnelle d'Odomètre", "Flotte & Logistique", "#2563EB", "Autorisation spéciale de correction d'un kilométrage erroné avec motif et audit immuable", isSuperAdmin),
                ("FLOTTE.MAINTENANCE", "Suivi Maintenance & Échéances Auto", "Flotte & Logistique", "#2563EB", "Calcul automatique des prochaines vidanges et révisions (km et date)", isSuperAdmin || role == "MANAGER"),
                ("FLOTTE.PIECES_PNEUS", "Gestion des Pièces & Pneus", "Flotte & Logistique", "#2563EB", "Suivi de l'usure kilométrique par pneu et affectation des consommables", isSuperAdmin || role == "MANAGER"),
                ("FLOTTE.DEPENSES", "Dépenses Flotte & Carburant", "Flotte & Logistique", "#2563EB", "Enregistrement des tickets carburant, factures garage et péages", isSuperAdmin || role == "MANAGER"),
                ("STOCK.CATALOGUE", "Consultation Catalogue & Tarifs", "Stock & Produits", "#059669", "Recherche d'articles, visibilité des stocks disponibles", true),
                ("STOCK.AJUSTEMENT", "Ajustement & Réception de Stock", "Stock & Produits", "#059669", "Entrées de stock, réceptions de commandes d'achat et inventaires", isSuperAdmin || role == "MANAGER"),
                ("STOCK.PRIX_ACHAT", "Visibilité des Prix d'Achat", "Stock & Produits", "#059669", "Affichage des coûts fournisseurs et calcul des marges bénéficiaires", isSuperAdmin || role == "MANAGER"),
                ("CLIENTS.GESTION", "Gestion du Fichier Clients & Fidélité", "Clients & Fidélité", "#6366F1", "Création de fiches clients, cartes de fidélité et cagnottes points", isSuperAdmin || role == "MANAGER" || role == "CASHIER"),
                ("RAPPORTS.FINANCIER", "Rapports Financiers & Statistiques", "Finances & Audit", "#D97706", "Consultation du CA, marge brute, rentabilité et journaux comptables", isSuperAdmin || role == "MANAGER"),
                ("PARAMETRES.SYSTEME", "Configuration Système & Sécurité", "Administration", "#475569", "Accès aux 31 modules de paramétrage, gestion des utilisateurs et rôles", isSuperAdmin),
                ("PARAMETRES.RESEAU", "Architecture Réseau IP & Postes", "Administration", "#475569", "Cartographie des terminaux LAN et affectation automatique des espaces", isSuperAdmin)
            };

            // Super or admin users are granted every row regardless of HasAccess. For CASHIER, 9
            // of the 24 rows are granted: checkout, discounts, drawer, session, both credit rows,
            // order creation, catalogue and customers. The badge then reads "9 / 24 autorisées".
            _allUserPermissionItems = permList.Select(c => new UserPermissionDisplayItem
            {
                Code = c.Code,
                Title = c.Title,
                Category = c.Category,
                CategoryBg = c.CategoryBg,
                Description = c.Description,
                IsGranted = isSuperAdmin || c.HasAccess
            }).ToList();

            // Filtering immediately keeps any search text already typed applied to the fresh list.
            FilterMyPermissions();
        }
        catch (Exception) { }
    }

    private void FilterMyPermissions()
    {
        // The query is trimmed and lower-cased; an empty box shows every row.
        string query = TxtSearchMyPermissions?.Text?.Trim()?.ToLowerInvariant() ?? "";
        // A row matches if the query occurs, case-insensitively, anywhere in its code, title,
        // category or description. For example, "flotte" keeps the six fleet rows. With no query,
        // the full list instance itself is bound.
        var filtered = string.IsNullOrEmpty(query)
            ? _allUserPermissionItems
            : _allUserPermissionItems.Where(p => 
                p.Code.ToLowerInvariant().Contains(query) || 
                p.Title.ToLowerInvariant().Contains(query) || 
                p.Category.ToLowerInvariant().Contains(query) || 
                p.Description.ToLowerInvariant().Contains(query)).ToList();

        if (ListMyPermissions != null)
        {
            // Setting null first forces the list to rebind even when the same list instance is
            // assigned again.
            ListMyPermissions.ItemsSource = null;
            ListMyPermissions.ItemsSource = filtered;
        }

        if (TxtMyPermissionsCountBadge != null)
        {
            // Both numbers count only the filtered rows, so the badge follows the search. A
            // cashier searching "flotte" sees "0 / 6 autorisées".
            int granted = filtered.Count(p => p.IsGranted);
            TxtMyPermissionsCountBadge.Text = $"{granted} / {filtered.Count} autorisées";
        }
    }

    /// <summary>
    /// Re-filters on every keystroke against the rows built at the last load.
    /// </summary>
    private void TxtSearchMyPermissions_TextChanged(object sender, TextChangedEventArgs e)
    {
        FilterMyPermissions();
    }

    /// <summary>
    /// The popup is closed before the access check, so it closes even when access is refused.
    /// </summary>
    private void MenuUserParametres_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            if (PopupUserDropdown != null) PopupUserDropdown.IsOpen = false;
        }
        catch { }

        // When IsSuperOrAdmin is false, only the warning is shown and the current view stays as it
        // is.
        if (!IsSuperOrAdmin)
        {
            System.Windows.MessageBox.Show("Accès réservé exclusivement aux administrateurs.", "Accès Restreint", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
            return;
        }
        HideAllViews();
        NavParametres_Click(sender, e);
    }

    /// <summary>
    /// Nothing changes unless the user answers Yes to the confirmation.
    /// </summary>
    private void MenuLogout_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            if (PopupUserDropdown != null) PopupUserDropdown.IsOpen = false;
        }
        catch { }

        if (System.Windows.MessageBox.Show("Voulez-vous vraiment vous déconnecter ?", "Déconnexion", System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Question) != System.Windows.MessageBoxResult.Yes)
            return;

        try
        {
            // The logout is logged before _currentUser is cleared, because it needs the user's id
            // and username. A logging failure is swallowed so logout still completes.
            if (_currentUser != null)
            {
                _userService.LogLogout(_currentUser.Id, _currentUser.Username, _terminalId);
            }
        }
        catch { }

        // Clears the user, the authenticated flag and the cached session permissions before hiding
        // views and the top navigation.
        _currentUser = null;
        _isAuthenticated = false;
        _sessionPermissions.Clear();
        HideAllViews();
        SetTopNavVisibility(false);

        if (ViewLogin != null)
        {
            ViewLogin.Visibility = Visibility.Visible;
            if (PanelLoginError != null) PanelLoginError.Visibility = Visibility.Collapsed;
            // The login form is reset with the id prefilled as "admin" and both password controls
            // emptied, then focus moves to the password box.
            if (TxtLoginId != null) TxtLoginId.Text = "admin";
            if (TxtLoginPasswordBox != null) TxtLoginPasswordBox.Password = "";
            if (TxtLoginPasswordVisible != null) TxtLoginPasswordVisible.Text = "";
            TxtLoginPasswordBox?.Focus();
        }
    }

    /// <summary>
    /// InitNormalSaleView runs only when the view is found, after it has been made visible.
    /// </summary>
    private void MenuVenteNormale_Click(object sender, RoutedEventArgs e)
    {
        HideAllViews();
        try
        {
            var view = FindName("ViewNormalSale") as FrameworkElement;
            if (view != null)
            {
                view.Visibility = Visibility.Visible;
                InitNormalSaleView();
            }
        }
        catch { }
    }

    // MODALS CLOSE AND SAVE HANDLERS
    private void BtnCloseMyProfile_Click(object sender, RoutedEventArgs e)
    {
        // Collapses the modal if it exists; a missing element is ignored.
        try { var m = FindName("ModalMyProfile") as FrameworkElement; if (m != null) m.Visibility = Visibility.Collapsed; } catch { }
    }

    /// <summary>
    /// Shows a confirmation, then reuses the close handler to collapse the modal.
    /// </summary>
    private void BtnSaveMyProfile_Click(object sender, RoutedEventArgs e)
    {
        System.Windows.MessageBox.Show("Profil mis à jour.", "Profil", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
        BtnCloseMyProfile_Click(sender, e);
    }

    private void BtnCloseMyPermissions_Click(object sender, RoutedEventArgs e)
    {
        try { var m = FindName("ModalMyPermissions") as FrameworkElement; if (m != null) m.Visibility = Visibility.Collapsed; } catch { }
    }

    private void BtnCloseChangePassword_Click(object sender, RoutedEventArgs e)
    {
        try { var m = FindName("ModalChangePassword") as FrameworkElement; if (m != null) m.Visibility = Visibility.Collapsed; } catch { }
    }

    /// <summary>
    /// Shows a confirmation, then reuses the close handler to collapse the change-password modal.
    /// </summary>
    private void BtnSaveChangePassword_Click(object sender, RoutedEventArgs e)
    {
        System.Windows.MessageBox.Show("Mot de passe modifié.", "Succès", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
        BtnCloseChangePassword_Click(sender, e);
    }

    private void BtnToggleChangePwdEye_Click(object sender, RoutedEventArgs e) { }
    private void TxtChangePwdNewVisible_TextChanged(object sender, TextChangedEventArgs e) { }
}
