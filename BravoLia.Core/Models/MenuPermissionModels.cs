/*
 * Models for per-menu access rights and how they are shown. UserMenuPermission stores one user's
 * override for a menu code; any right left null means the role's value applies.
 * EffectiveMenuPermission holds the resulting plain booleans for one menu row, plus an override
 * flag. Its derived summary, badge and colour texts are re-raised through PropertyChanged whenever
 * a source property is set. PermissionTreeNodeViewModel forms a tri-state checkbox tree: a direct
 * assignment is pushed down to descendants and then recomputed upward through ParentNode links.
 * MenuCatalog supplies the fixed hierarchy of menu codes, parents and sort orders, and the
 * remaining classes are simple display rows for permission badges and waiter orders.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;

namespace BravoLia.Core.Models;

// ═══════════════════════════════════════════════════════════════
//  USER-MENU PERMISSION  (surcharge individuelle par utilisateur)
//  Permet un contrôle GRANULAIRE indépendant du rôle.
// ═══════════════════════════════════════════════════════════════

/// <summary>
/// Surcharge utilisateur per-menu.
/// </summary>
public class UserMenuPermission
{
    /// <summary>
    /// Generated as a new GUID string for each instance, so a freshly built override already has a
    /// distinct key until a loaded value replaces it.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString();

    /// <summary>UUID de l'utilisateur concerné</summary>
    public string UserId { get; set; } = string.Empty;

    /// <summary>
    /// Code du menu/sous-menu cf MenuCatalog.
    /// </summary>
    public string MenuCode { get; set; } = string.Empty;

    /// <summary>Sous-menu ("*" = tous les sous-menus de ce menu)</summary>
    public string SubMenuCode { get; set; } = "*";

    // ── Permissions (null = hérité du rôle) ──────────────────────

    /// <summary>Visibilité du menu dans la navigation. null = hérité</summary>
    public bool? IsVisible { get; set; }

    /// <summary>Droit de lecture/navigation vers ce menu</summary>
    public bool? CanRead { get; set; }

    /// <summary>Droit de création dans ce menu</summary>
    public bool? CanCreate { get; set; }

    /// <summary>Droit de modification dans ce menu</summary>
    public bool? CanUpdate { get; set; }

    /// <summary>Droit de suppression dans ce menu</summary>
    public bool? CanDelete { get; set; }
}

// ═══════════════════════════════════════════════════════════════
//  EFFECTIVE MENU PERMISSION  (ViewModel pour l'UI)
//  Représente la permission effective calculée :
//  Rôle de base ⊕ Surcharge utilisateur = Droit réel
// ═══════════════════════════════════════════════════════════════

/// <summary>
/// ViewModel représentant les permissions effectives d'un menu/sous-menu pour un utilisateur.
/// Combine le droit du rôle + la surcharge utilisateur.
/// </summary>
public class EffectiveMenuPermission : INotifyPropertyChanged
{
    // ── Identité du menu ─────────────────────────────────────────

    /// <summary>Code du menu parent (null si c'est le menu principal)</summary>
    public string? ParentMenuCode { get; set; }

    /// <summary>Code du menu/sous-menu</summary>
    public string MenuCode { get; set; } = string.Empty;

    /// <summary>Libellé d'affichage</summary>
    public string MenuLabel { get; set; } = string.Empty;

    /// <summary>Code du sous-menu ("*" si c'est le menu principal)</summary>
    public string SubMenuCode { get; set; } = "*";

    /// <summary>Libellé du sous-menu d'affichage (ex: "Liste des ventes")</summary>
    public string SubMenuLabel { get; set; } = string.Empty;

    /// <summary>Ordre d'affichage dans la barre de navigation</summary>
    public int SortOrder { get; set; }

    // ── Permissions effectives (calculées) ───────────────────────

    /// <summary>Le menu est-il visible dans la navigation ?</summary>
    private bool _isVisible = true;
    /// <summary>
    /// Defaults to true, like CanRead, while the three write rights default to false, so a row
    /// built without values shows as visible and readable only.
    /// </summary>
    public bool IsVisible
    {
        get => _isVisible;
        // The setter has no equality check, so every assignment raises both notifications;
        // PermissionSummary is re-raised because it is computed from this flag on each read and
        // has no backing field of its own.
        set { _isVisible = value; OnPropertyChanged(nameof(IsVisible)); OnPropertyChanged(nameof(PermissionSummary)); }
    }

    /// <summary>Droit de navigation / lecture dans ce menu</summary>
    private bool _canRead = true;
    public bool CanRead
    {
        get => _canRead;
        // Example of the derived summary: visible, read and update granted, create and delete
        // refused gives "✅ 👁️✏️", that is the visibility mark, one space, then only the granted
        // symbols run together.
        set { _canRead = value; OnPropertyChanged(nameof(CanRead)); OnPropertyChanged(nameof(PermissionSummary)); }
    }

    /// <summary>Droit de création</summary>
    private bool _canCreate;
    public bool CanCreate
    {
        get => _canCreate;
        // Same pattern as the other rights: store the value, then raise this property and the
        // summary so bound views refresh both.
        set { _canCreate = value; OnPropertyChanged(nameof(CanCreate)); OnPropertyChanged(nameof(PermissionSummary)); }
    }

    /// <summary>Droit de modification</summary>
    private bool _canUpdate;
    public bool CanUpdate
    {
        get => _canUpdate;
        set { _canUpdate = value; OnPropertyChanged(nameof(CanUpdate)); OnPropertyChanged(nameof(PermissionSummary)); }
    }

    /// <summary>Droit de suppression</summary>
    private bool _canDelete;
    public bool CanDelete
    {
        get => _canDelete;
        set { _canDelete = value; OnPropertyChanged(nameof(CanDelete)); OnPropertyChanged(nameof(PermissionSummary)); }
    }

    // ── Méta-informations (UI) ────────────────────────────────────

    /// <summary>True si cette permission provient d'une surcharge individuelle (vs hérité du rôle)</summary>
    private bool _isOverridden;
    /// <summary>
    /// Marks the row as coming from a user override rather than the role; it changes only the
    /// indicator, badge text and badge colour, not any of the rights themselves.
    /// </summary>
    public bool IsOverridden
    {
        get => _isOverridden;
        set
        {
            _isOverridden = value;
            // OverrideIndicator, SourceBadge and SourceBadgeColor each read this flag, so all
            // three are re-raised; leaving one out would keep its bound text or colour stale.
            OnPropertyChanged(nameof(IsOverridden));
            OnPropertyChanged(nameof(OverrideIndicator));
            OnPropertyChanged(nameof(SourceBadge));
            OnPropertyChanged(nameof(SourceBadgeColor));
        }
    }

    // ── Helpers UI ────────────────────────────────────────────────

    /// <summary>Est-ce un sous-menu ?</summary>
    public bool IsSubMenu => !string.IsNullOrEmpty(ParentMenuCode);

    /// <summary>Libellé d'affichage avec indentation pour sous-menus</summary>
    public string DisplayLabel => IsSubMenu
        ? $"    ↳ {SubMenuLabel}"
        : MenuLabel ?? "";

    /// <summary>Résumé textuel des permissions (ex: "✅ 👁 ➕ ✏ 🗑")</summary>
    public string PermissionSummary =>
        $"{(IsVisible ? "✅" : "❌")} {(CanRead ? "👁️" : "")}" +
        $"{(CanCreate ? "➕" : "")}" +
        $"{(CanUpdate ? "✏️" : "")}" +
        $"{(CanDelete ? "🗑️" : "")}";

    /// <summary>Indicateur de surcharge (🔶 si surchargé)</summary>
    public string OverrideIndicator => IsOverridden ? "🔶" : "";

    /// <summary>Badge source : surcharge utilisateur ou hérité du rôle</summary>
    public string SourceBadge => IsOverridden ? "👤 Surcharge Utilisateur" : "🛡️ Hérité du Rôle";

    /// <summary>Couleur badge source</summary>
    public string SourceBadgeColor => IsOverridden ? "#F59E0B" : "#38BDF8";

    // ── INotifyPropertyChanged ────────────────────────────────────

    public event PropertyChangedEventHandler? PropertyChanged;
    /// <summary>
    /// Null-conditional invoke: with no subscriber nothing happens. The name passed must match the
    /// property name the binding listens for.
    /// </summary>
    protected void OnPropertyChanged(string name)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}

// ═══════════════════════════════════════════════════════════════
//  USER PERMISSION DISPLAY ITEM  (affichage léger sous forme de badges)
// ═══════════════════════════════════════════════════════════════

/// <summary>
/// ViewModel léger pour l'affichage des permissions effectives sous forme de badges/tags.
/// </summary>
public class UserPermissionDisplayItem
{
    /// <summary>Code de la permission (ex: "VENTES.NOUVELLE", "STOCK.ARTICLES")</summary>
    public string Code { get; set; } = string.Empty;

    /// <summary>Titre d'affichage lisible</summary>
    public string Title { get; set; } = string.Empty;

    /// <summary>Catégorie groupée</summary>
    public string Category { get; set; } = "Général";

    /// <summary>Couleur Hex de fond du badge de catégorie</summary>
    public string CategoryBg { get; set; } = "#0284C7";

    /// <summary>Description technique</summary>
    public string Description { get; set; } = string.Empty;

    /// <summary>True si le droit est accordé, False si refusé</summary>
    public bool IsGranted { get; set; } = true;

    // UI Helpers
    public string StatusText => IsGranted ? "Autorisé" : "Non accordé";
    /// <summary>
    /// StatusBg and StatusFg switch together with StatusText on IsGranted, giving one colour pair
    /// for granted and one for refused; this class raises no change notifications, so a changed
    /// IsGranted is not pushed to bound views.
    /// </summary>
    public string StatusBg => IsGranted ? "#064E3B" : "#3F1515";
    public string StatusFg => IsGranted ? "#34D399" : "#F87171";
}

// ═══════════════════════════════════════════════════════════════
//  WAITER ORDER & ORDER ITEM DISPLAY  (ViewModels légers)
// ═══════════════════════════════════════════════════════════════

/// <summary>
/// ViewModel léger pour l'affichage synthétique d'une commande serveur/table.
/// </summary>
public class WaiterOrderDisplayItem
{
    /// <summary>
    /// Each instance starts with a fresh Guid and a UTC creation time taken when the object is
    /// built.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();
    public string OrderNumber { get; set; } = string.Empty;
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    /// <summary>
    /// These defaults apply when the creator leaves waiter, table and status unset.
    /// </summary>
    public string WaiterName { get; set; } = "Serveur 1";
    public string TableLabel { get; set; } = "Table 1";
    /// <summary>
    /// TotalAmount and ItemCount are plain settable values, not computed from Lines; they keep
    /// whatever was set (0 and 1 by default) regardless of what Lines holds.
    /// </summary>
    public decimal TotalAmount { get; set; }
    public int ItemCount { get; set; } = 1;
    /// <summary>
    /// Status is a free string defaulting to EN_ATTENTE; no set of allowed values is enforced here.
    /// </summary>
    public string Status { get; set; } = "EN_ATTENTE";
    /// <summary>
    /// Starts as an empty list, never null by default, so callers can add lines without a null
    /// check.
    /// </summary>
    public List<OrderItemDisplayLine> Lines { get; set; } = new();
}

/// <summary>
/// Ligne d'article au sein d'une commande de serveur.
/// </summary>
public class OrderItemDisplayLine
{
    public string Name { get; set; } = string.Empty;
    /// <summary>
    /// Decimal quantity defaults to 1 and may be fractional, for instance for goods sold by weight.
    /// </summary>
    public decimal Quantity { get; set; } = 1m;
    public decimal UnitPrice { get; set; }
    /// <summary>
    /// Computed on each read: a quantity of 2.5 at 4.00 gives 10.00; with no unit price set the
    /// line total is 0.
    /// </summary>
    public decimal TotalLine => Quantity * UnitPrice;
}

// ═══════════════════════════════════════════════════════════════
//  PERMISSION TREE NODE VIEW MODEL  (TreeView avec Checkboxes en cascade)
// ═══════════════════════════════════════════════════════════════

/// <summary>
/// Noeud de l'Arbre de Permissions, supportant la coche tri-état ("null" = coloration partielle)
/// avec propagation en cascade vers les enfants et mises à jour ascendantes vers les parents.
/// </summary>
public class PermissionTreeNodeViewModel : INotifyPropertyChanged
{
    /// <summary>
    /// Fresh GUID string per node, separate from Code, which holds the menu or action code.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString();
    public string Code { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public string Icon { get; set; } = "📁";
    /// <summary>
    /// Expected values are MODULE, MENU or ACTION; NodeBadge and NodeBadgeColor treat any other
    /// value as ACTION.
    /// </summary>
    public string NodeType { get; set; } = "MENU"; // MODULE, MENU, ACTION
    public string? ParentCode { get; set; }
    public string ActionKey { get; set; } = string.Empty; // Pour les actions fines
    public bool IsSensitive { get; set; } // Badge d'alerte sécurité

    /// <summary>
    /// Tri-state value: true checked, false unchecked, null partial. A new node starts unchecked.
    /// </summary>
    private bool? _isChecked = false;
    public bool? IsChecked
    {
        get => _isChecked;
        set
        {
            // Nullable comparison treats null as distinct from both true and false, so true to
            // null counts as a change; an unchanged assignment raises nothing and stops any
            // cascade or upward pass at this node.
            if (_isChecked != value)
            {
                // Stored before notifying so handlers reading IsChecked or the badges already see
                // the new value.
                _isChecked = value;
                // StatusBadge and its colour are derived from this value, so they are re-raised
                // alongside it.
                OnPropertyChanged(nameof(IsChecked));
                OnPropertyChanged(nameof(StatusBadge));
                OnPropertyChanged(nameof(StatusBadgeColor));
                
                // When this node is not running its own cascade or recomputation, the change is
                // pushed down and then up. value == true maps null to false, so setting a node to
                // partial unchecks its whole subtree; the parent is then recomputed from its
                // children.
                if (!_updatingCascade)
                {
                    // Descend vers les enfants MENU/ACTIONS
                    CascadeToChildren(value == true);
                    
                    // Remonte vers le parent pour recalculer l'état
                    ParentNode?.UpdateFromChildren();
                }
            }
        }
    }

    /// <summary>
    /// Nodes start expanded; IsExpanded and IsEnabled are plain UI flags with notifications and
    /// take no part in the cascade.
    /// </summary>
    private bool _isExpanded = true;
    public bool IsExpanded
    {
        get => _isExpanded;
        set { _isExpanded = value; OnPropertyChanged(nameof(IsExpanded)); }
    }

    private bool _isEnabled = true;
    public bool IsEnabled
    {
        get => _isEnabled;
        set { _isEnabled = value; OnPropertyChanged(nameof(IsEnabled)); }
    }

    /// <summary>
    /// Filled or replaced by the caller; adding a child here neither sets its ParentNode nor
    /// recomputes this node's state.
    /// </summary>
    public ObservableCollection<PermissionTreeNodeViewModel> Children { get; set; } = new();

    /// <summary>
    /// Upward recomputation follows this reference, not ParentCode; a child whose ParentNode is
    /// null never updates any parent.
    /// </summary>
    public PermissionTreeNodeViewModel? ParentNode { get; set; }

    // ── Badges & Styles UI ────────────────────────────────────────
    public string StatusBadge => IsChecked == true ? "Accès accordé" : (IsChecked == false ? "Accès refusé" : "Accès partiel");
    /// <summary>
    /// null falls through both tests to the third colour, matching the partial text of StatusBadge.
    /// </summary>
    public string StatusBadgeColor => IsChecked == true ? "#10B981" : (IsChecked == false ? "#64748B" : "#F59E0B");
    /// <summary>
    /// Mapping: MODULE gives ESPACE, MENU gives MENU, and any other value, including an empty
    /// string, gives ACTION.
    /// </summary>
    public string NodeBadge => NodeType == "MODULE" ? "ESPACE" : (NodeType == "MENU" ? "MENU" : "ACTION");
    public string NodeBadgeColor => NodeType == "MODULE" ? "#0284C7" : (NodeType == "MENU" ? "#6366F1" : "#059669");

    /// <summary>
    /// Per-node guard read only by this node's IsChecked setter; while true, assignments to this
    /// node store and notify but neither cascade down nor call the parent.
    /// </summary>
    private bool _updatingCascade = false;

    /// <summary>
    /// Applique l'état coché/décoché à tous les sous-enfants de façon récursive.
    /// </summary>
    public void CascadeToChildren(bool check)
    {
        // Raised on this node for the duration of the loop; the finally block clears it even if a
        // child's setter or a PropertyChanged handler throws.
        _updatingCascade = true;
        try
        {
            foreach (var child in Children)
            {
                // Assigned through the property rather than the field, so each child raises its
                // own notifications and badge updates.
                child.IsChecked = check;
                // The explicit recursion carries the same value down to grandchildren and deeper;
                // for a leaf child the loop body never runs.
                child.CascadeToChildren(check);
            }
        }
        finally
        {
            _updatingCascade = false;
        }
    }

    /// <summary>
    /// Met à jour l'état du parent en fonction de l'état de ses enfants (vrai, faux, ou indéterminé).
    /// </summary>
    public void UpdateFromChildren()
    {
        // A node with no children keeps its own state. Without this guard both All checks would be
        // true on an empty collection and a leaf would be forced to checked.
        if (Children.Count == 0) return;

        // Example: children [true, true] give true; [false, false] give false; [true, false], or
        // any child at null, satisfy neither check and give null.
        bool allChecked = Children.All(c => c.IsChecked == true);
        bool allUnchecked = Children.All(c => c.IsChecked == false);

        // Setting the guard first makes the assignment below only store and notify. Otherwise a
        // null result would be cascaded as false and overwrite the mixed children it was computed
        // from, and the parent would be visited twice.
        _updatingCascade = true;
        try
        {
            if (allChecked)
                IsChecked = true;
            else if (allUnchecked)
                IsChecked = false;
            else
                IsChecked = null;
        }
        finally
        {
            // Cleared before climbing; the parent is then recomputed even when this node's value
            // did not change, so each call walks up to the root.
            _updatingCascade = false;
        }

        // Continue la remontée récursive vers le sommet de l'arbre
        ParentNode?.UpdateFromChildren();
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    protected void OnPropertyChanged(string name)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}

// Catalogue statique des menus et sous-menus
public static class MenuCatalog
{
    /// <summary>
    /// Builds a new list on every call, so callers may sort, filter or change the result without
    /// affecting other callers. Hierarchy is carried by ParentMenuCode; sub-menu codes take the
    /// form PARENT.CHILD and their SortOrder restarts at 1 inside each parent.
    /// </summary>
    public static List<MenuDefinition> GetAllMenus()
    {
        // Top-level entries carry Icon, NavButtonName and a SortOrder from 1 to 18; DASHBOARD,
        // BORNE and KDS have no sub-menus. List order groups each parent with its children, while
        // display order comes from SortOrder.
        return new List<MenuDefinition>
        {
            new() { MenuCode = "DASHBOARD", MenuLabel = "Accueil & Tableau de bord", Icon = "🏠", NavButtonName = "BtnNavAccueil", SortOrder = 1 },
            
            new() { MenuCode = "VENTES", MenuLabel = "Ventes & Factures", Icon = "🛍️", NavButtonName = "BtnNavVentes", SortOrder = 2 },
            new() { MenuCode = "VENTES.LISTE", MenuLabel = "Liste des ventes", ParentMenuCode = "VENTES", SortOrder = 1 },
            new() { MenuCode = "VENTES.NOUVELLE", MenuLabel = "Nouvelle vente caisse", ParentMenuCode = "VENTES", SortOrder = 2 },
            new() { MenuCode = "VENTES.NORMALE", MenuLabel = "Vente normale (Commerce classique)", ParentMenuCode = "VENTES", SortOrder = 3 },
            new() { MenuCode = "VENTES.FACTURES", MenuLabel = "Factures de vente", ParentMenuCode = "VENTES", SortOrder = 4 },
            new() { MenuCode = "VENTES.DEVIS", MenuLabel = "Devis clients", ParentMenuCode = "VENTES", SortOrder = 5 },
            new() { MenuCode = "VENTES.AVOIRS", MenuLabel = "Factures d'avoir", ParentMenuCode = "VENTES", SortOrder = 6 },
            new() { MenuCode = "VENTES.BL", MenuLabel = "Bons de livraison", ParentMenuCode = "VENTES", SortOrder = 7 },
            new() { MenuCode = "VENTES.BONSSORTIE", MenuLabel = "Bons de sortie", ParentMenuCode = "VENTES", SortOrder = 8 },
            new() { MenuCode = "VENTES.RETOURS", MenuLabel = "Retours clients", ParentMenuCode = "VENTES", SortOrder = 9 },
            new() { MenuCode = "VENTES.HISTORIQUE", MenuLabel = "Historique des ventes", ParentMenuCode = "VENTES", SortOrder = 10 },
            new() { MenuCode = "VENTES.ZAKAT", MenuLabel = "Zakat des ventes", ParentMenuCode = "VENTES", SortOrder = 11 },

            new() { MenuCode = "CREDIT", MenuLabel = "Crédit Client", Icon = "💳", NavButtonName = "BtnNavCreditDirect", SortOrder = 3 },
            new() { MenuCode = "CREDIT.DOSSIERS", MenuLabel = "Dossiers crédit", ParentMenuCode = "CREDIT", SortOrder = 1 },
            new() { MenuCode = "CREDIT.REGLEMENTS", MenuLabel = "Règlements", ParentMenuCode = "CREDIT", SortOrder = 2 },
            new() { MenuCode = "CREDIT.HISTORIQUE", MenuLabel = "Historique", ParentMenuCode = "CREDIT", SortOrder = 3 },

            new() { MenuCode = "CAISSE", MenuLabel = "Caisse POS", Icon = "🛒", NavButtonName = "BtnNavCaisse", SortOrder = 4 },
            new() { MenuCode = "CAISSE.POS", MenuLabel = "Point de vente (POS)", ParentMenuCode = "CAISSE", SortOrder = 1 },
            new() { MenuCode = "CAISSE.RESTAURANT", MenuLabel = "POS Restaurant", ParentMenuCode = "CAISSE", SortOrder = 2 },
            new() { MenuCode = "CAISSE.DEPENSES", MenuLabel = "Dépenses & Décaissements", ParentMenuCode = "CAISSE", SortOrder = 3 },
            new() { MenuCode = "CAISSE.VERSEMENTS", MenuLabel = "Versements bancaires", ParentMenuCode = "CAISSE", SortOrder = 4 },
            new() { MenuCode = "CAISSE.SESSION", MenuLabel = "Ouverture / Fermeture", ParentMenuCode = "CAISSE", SortOrder = 5 },
            new() { MenuCode = "CAISSE.RAPPORT_X", MenuLabel = "Rapport X", ParentMenuCode = "CAISSE", SortOrder = 6 },
            new() { MenuCode = "CAISSE.RAPPORT_Z", MenuLabel = "Rapport Z", ParentMenuCode = "CAISSE", SortOrder = 7 },

            new() { MenuCode = "COMMANDES", MenuLabel = "Commandes", Icon = "📦", NavButtonName = "BtnNavCommandes", SortOrder = 5 },
            new() { MenuCode = "COMMANDES.LISTE", MenuLabel = "Liste des commandes", ParentMenuCode = "COMMANDES", SortOrder = 1 },
            new() { MenuCode = "COMMANDES.NOUVELLE", MenuLabel = "Nouvelle commande", ParentMenuCode = "COMMANDES", SortOrder = 2 },
            new() { MenuCode = "COMMANDES.SUIVI", MenuLabel = "Suivi commandes", ParentMenuCode = "COMMANDES", SortOrder = 3 },

            new() { MenuCode = "LIVRAISONS", MenuLabel = "Livraisons", Icon = "🚚", NavButtonName = "BtnNavLivraisons", SortOrder = 6 },
            new() { MenuCode = "LIVRAISONS.LISTE", MenuLabel = "Liste des livraisons", ParentMenuCode = "LIVRAISONS", SortOrder = 1 },
            new() { MenuCode = "LIVRAISONS.PLANIFICATION", MenuLabel = "Planification", ParentMenuCode = "LIVRAISONS", SortOrder = 2 },
            new() { MenuCode = "LIVRAISONS.SUIVI", MenuLabel = "Suivi", ParentMenuCode = "LIVRAISONS", SortOrder = 3 },

            new() { MenuCode = "FLOTTE", MenuLabel = "Flotte Logistique", Icon = "🚛", NavButtonName = "BtnNavFlotte", SortOrder = 7 },
            new() { MenuCode = "FLOTTE.VEHICULES", MenuLabel = "Véhicules & Vue 360°", ParentMenuCode = "FLOTTE", SortOrder = 1 },
            new() { MenuCode = "FLOTTE.CONDUCTEURS", MenuLabel = "Conducteurs & Chauffeurs", ParentMenuCode = "FLOTTE", SortOrder = 2 },
            new() { MenuCode = "FLOTTE.MISSIONS", MenuLabel = "Missions & Tournées", ParentMenuCode = "FLOTTE", SortOrder = 3 },
            new() { MenuCode = "FLOTTE.CHECKS", MenuLabel = "Fiches de contrôle avant départ", ParentMenuCode = "FLOTTE", SortOrder = 4 },
            new() { MenuCode = "FLOTTE.CARBURANT", MenuLabel = "Carburant", ParentMenuCode = "FLOTTE", SortOrder = 5 },
            new() { MenuCode = "FLOTTE.ENTRETIEN", MenuLabel = "Entretien & Maintenance", ParentMenuCode = "FLOTTE", SortOrder = 6 },
            new() { MenuCode = "FLOTTE.DEPENSES", MenuLabel = "Dépenses de route", ParentMenuCode = "FLOTTE", SortOrder = 7 },
            new() { MenuCode = "FLOTTE.DOCUMENTS", MenuLabel = "Documents & Assurances", ParentMenuCode = "FLOTTE", SortOrder = 8 },
            new() { MenuCode = "FLOTTE.PNEUS", MenuLabel = "Pneumatiques", ParentMenuCode = "FLOTTE", SortOrder = 9 },
            new() { MenuCode = "FLOTTE.RAPPORTS", MenuLabel = "Rapports flotte", ParentMenuCode = "FLOTTE", SortOrder = 10 },

            new() { MenuCode = "STOCK", MenuLabel = "Stock & Articles", Icon = "📦", NavButtonName = "BtnNavStock", SortOrder = 8 },
            new() { MenuCode = "STOCK.ARTICLES", MenuLabel = "Articles", ParentMenuCode = "STOCK", SortOrder = 1 },
            new() { MenuCode = "STOCK.CATEGORIES", MenuLabel = "Catégories", ParentMenuCode = "STOCK", SortOrder = 2 },
            new() { MenuCode = "STOCK.MOUVEMENTS", MenuLabel = "Mouvements de stock", ParentMenuCode = "STOCK", SortOrder = 3 },
            new() { MenuCode = "STOCK.INVENTAIRE", MenuLabel = "Inventaire", ParentMenuCode = "STOCK", SortOrder = 4 },
            new() { MenuCode = "STOCK.TRANSFERTS", MenuLabel = "Transferts", ParentMenuCode = "STOCK", SortOrder = 5 },
            new() { MenuCode = "STOCK.AJUSTEMENTS", MenuLabel = "Ajustements", ParentMenuCode = "STOCK", SortOrder = 6 },

            new() { MenuCode = "CLIENTS", MenuLabel = "Clients & CRM", Icon = "👥", NavButtonName = "BtnNavClients", SortOrder = 9 },
            new() { MenuCode = "CLIENTS.LISTE", MenuLabel = "Liste des clients", ParentMenuCode = "CLIENTS", SortOrder = 1 },
            new() { MenuCode = "CLIENTS.NOUVEAU", MenuLabel = "Nouveau client", ParentMenuCode = "CLIENTS", SortOrder = 2 },
            new() { MenuCode = "CLIENTS.DOSSIER", MenuLabel = "Dossier client 360°", ParentMenuCode = "CLIENTS", SortOrder = 3 },
            new() { MenuCode = "CLIENTS.DETTES", MenuLabel = "Dettes & Créances", ParentMenuCode = "CLIENTS", SortOrder = 4 },

            new() { MenuCode = "PROMOTIONS", MenuLabel = "Promotions", Icon = "🏷️", NavButtonName = "BtnNavPromo", SortOrder = 10 },
            new() { MenuCode = "PROMOTIONS.LISTE", MenuLabel = "Liste des promotions", ParentMenuCode = "PROMOTIONS", SortOrder = 1 },
            new() { MenuCode = "PROMOTIONS.NOUVELLE", MenuLabel = "Nouvelle promotion", ParentMenuCode = "PROMOTIONS", SortOrder = 2 },

            new() { MenuCode = "FIDELITE", MenuLabel = "Fidélité", Icon = "💳", NavButtonName = "BtnNavFidelite", SortOrder = 11 },
            new() { MenuCode = "FIDELITE.PROGRAMMES", MenuLabel = "Programmes", ParentMenuCode = "FIDELITE", SortOrder = 1 },
            new() { MenuCode = "FIDELITE.CARTES", MenuLabel = "Cartes", ParentMenuCode = "FIDELITE", SortOrder = 2 },
            new() { MenuCode = "FIDELITE.RECOMPENSES", MenuLabel = "Récompenses", ParentMenuCode = "FIDELITE", SortOrder = 3 },

            new() { MenuCode = "ACHATS", MenuLabel = "Achats & Fournisseurs", Icon = "🛒", NavButtonName = "BtnNavAchats", SortOrder = 12 },
            new() { MenuCode = "ACHATS.DASHBOARD", MenuLabel = "Tableau de bord Achats", ParentMenuCode = "ACHATS", SortOrder = 1 },
            new() { MenuCode = "ACHATS.NOUVEL_ACHAT", MenuLabel = "Nouvel achat", ParentMenuCode = "ACHATS", SortOrder = 2 },
            new() { MenuCode = "ACHATS.COMMANDES", MenuLabel = "Bons d'achat", ParentMenuCode = "ACHATS", SortOrder = 3 },
            new() { MenuCode = "ACHATS.RECEPTIONS", MenuLabel = "Réceptions", ParentMenuCode = "ACHATS", SortOrder = 4 },
            new() { MenuCode = "ACHATS.FACTURES", MenuLabel = "Factures fournisseurs", ParentMenuCode = "ACHATS", SortOrder = 5 },
            new() { MenuCode = "ACHATS.RETOURS", MenuLabel = "Retours fournisseurs", ParentMenuCode = "ACHATS", SortOrder = 6 },
            new() { MenuCode = "ACHATS.FOURNISSEURS", MenuLabel = "Répertoire fournisseurs", ParentMenuCode = "ACHATS", SortOrder = 7 },
            new() { MenuCode = "ACHATS.PRODUITS", MenuLabel = "Produits achetés & PMP", ParentMenuCode = "ACHATS", SortOrder = 8 },
            new() { MenuCode = "ACHATS.PAIEMENTS", MenuLabel = "Règlements", ParentMenuCode = "ACHATS", SortOrder = 9 },
            new() { MenuCode = "ACHATS.RAPPORTS", MenuLabel = "Rapports achats", ParentMenuCode = "ACHATS", SortOrder = 10 },

            new() { MenuCode = "RAPPORTS", MenuLabel = "Rapports & Statistiques", Icon = "📊", NavButtonName = "BtnNavRapports", SortOrder = 13 },
            new() { MenuCode = "RAPPORTS.VENTES", MenuLabel = "Rapports ventes", ParentMenuCode = "RAPPORTS", SortOrder = 1 },
            new() { MenuCode = "RAPPORTS.STOCK", MenuLabel = "Rapports stock", ParentMenuCode = "RAPPORTS", SortOrder = 2 },
            new() { MenuCode = "RAPPORTS.FINANCIER", MenuLabel = "Rapports financiers", ParentMenuCode = "RAPPORTS", SortOrder = 3 },
            new() { MenuCode = "RAPPORTS.PERFORMANCE", MenuLabel = "Performance & KPI", ParentMenuCode = "RAPPORTS", SortOrder = 4 },

            new() { MenuCode = "COMPTABILITE", MenuLabel = "Comptabilité", Icon = "🏛️", NavButtonName = "BtnNavRetenueSource", SortOrder = 14 },
            new() { MenuCode = "COMPTABILITE.RETENUE", MenuLabel = "Retenue à la source", ParentMenuCode = "COMPTABILITE", SortOrder = 1 },
            new() { MenuCode = "COMPTABILITE.DOCUMENTS", MenuLabel = "Documents", ParentMenuCode = "COMPTABILITE", SortOrder = 2 },

            new() { MenuCode = "BACKUP", MenuLabel = "Sauvegarde", Icon = "💾", NavButtonName = "BtnNavBackup", SortOrder = 15 },
            new() { MenuCode = "BACKUP.CREER", MenuLabel = "Créer sauvegarde", ParentMenuCode = "BACKUP", SortOrder = 1 },
            new() { MenuCode = "BACKUP.RESTAURER", MenuLabel = "Restaurer", ParentMenuCode = "BACKUP", SortOrder = 2 },
            new() { MenuCode = "BACKUP.HISTORIQUE", MenuLabel = "Historique", ParentMenuCode = "BACKUP", SortOrder = 3 },

            new() { MenuCode = "PARAMETRES", MenuLabel = "Paramètres", Icon = "⚙️", NavButtonName = "BtnNavParametres", SortOrder = 16 },
            new() { MenuCode = "PARAMETRES.ENTREPRISE", MenuLabel = "Entreprise", ParentMenuCode = "PARAMETRES", SortOrder = 1 },
            new() { MenuCode = "PARAMETRES.UTILISATEURS", MenuLabel = "Utilisateurs", ParentMenuCode = "PARAMETRES", SortOrder = 2 },
            new() { MenuCode = "PARAMETRES.ROLES", MenuLabel = "Rôles & Permissions", ParentMenuCode = "PARAMETRES", SortOrder = 3 },
            new() { MenuCode = "PARAMETRES.SECURITE", MenuLabel = "Sécurité", ParentMenuCode = "PARAMETRES", SortOrder = 4 },
            new() { MenuCode = "PARAMETRES.TAXES", MenuLabel = "Taxes & Fiscalité", ParentMenuCode = "PARAMETRES", SortOrder = 5 },
            new() { MenuCode = "PARAMETRES.IMPRESSION", MenuLabel = "Impression", ParentMenuCode = "PARAMETRES", SortOrder = 6 },
            new() { MenuCode = "PARAMETRES.APPARENCE", MenuLabel = "Apparence & Thèmes", ParentMenuCode = "PARAMETRES", SortOrder = 7 },

            new() { MenuCode = "BORNE", MenuLabel = "Borne Kiosk", Icon = "🖥️", NavButtonName = "BtnNavBorneKiosk", SortOrder = 17 },
            new() { MenuCode = "KDS", MenuLabel = "KDS Cuisine", Icon = "🍳", NavButtonName = "BtnNavKDS", SortOrder = 18 }
        };
    }

    /// <summary>
    /// Keeps entries whose ParentMenuCode is null, which are the 18 top-level entries, ordered by
    /// SortOrder with DASHBOARD first and KDS last.
    /// </summary>
    public static List<MenuDefinition> GetMainMenus()
    {
        // Each call rebuilds the full catalogue before filtering.
        return GetAllMenus()
            .Where(m => m.ParentMenuCode == null)
            .OrderBy(m => m.SortOrder)
            .ToList();
    }

    /// <summary>
    /// Matches ParentMenuCode by exact, case-sensitive equality: "CREDIT" returns DOSSIERS,
    /// REGLEMENTS and HISTORIQUE in that order, "credit" or an unknown code returns an empty list,
    /// and null matches the top-level entries, giving the same result as GetMainMenus.
    /// </summary>
    public static List<MenuDefinition> GetSubMenus(string parentMenuCode)
    {
        return GetAllMenus()
            .Where(m => m.ParentMenuCode == parentMenuCode)
            .OrderBy(m => m.SortOrder)
            .ToList();
    }
}
