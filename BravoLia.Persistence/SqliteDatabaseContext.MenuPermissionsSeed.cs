using System;
using System.Data;
using System.Linq;
using System.Security.Cryptography;
using BravoLia.Core.Models;
using Microsoft.Data.Sqlite;
using Dapper;

namespace BravoLia.Persistence
{
    public partial class SqliteDatabaseContext
    {
        /// <summary>
        /// Seeds default menu rights for each role, but only on an empty role_menu_permissions
        /// table. If any row already exists, nothing is written for any role, so a role added later
        /// gets no defaults from here.
        /// </summary>
        private void SeedRbacMenuPermissions(SqliteConnection conn, string rSuper, string rAdmin, string rManager, string rCashier, string rStock, string rCompta, string rSeller, string rServer, string rDelivery, string rFleet)
        {
            // Parameter order maps to is_visible, can_read, can_create, can_update, can_delete.
            // INSERT OR IGNORE means a row the unique constraints reject is silently skipped, so
            // the first insert for a key wins.
            void Ins(string roleId, string menu, string sub, bool vis, bool canRead, bool canCreate, bool canUpdate, bool canDelete)
            {
                conn.Execute(@"INSERT OR IGNORE INTO role_menu_permissions (id, role_id, menu_code, submenu_code, is_visible, can_read, can_create, can_update, can_delete)
                    VALUES (@id, @roleId, @menu, @sub, @vis, @r, @c, @u, @d);", new
                {
                    id = Guid.NewGuid().ToString(),
                    roleId,
                    menu,
                    sub,
                    vis = vis ? 1 : 0,
                    r = canRead ? 1 : 0,
                    c = canCreate ? 1 : 0,
                    u = canUpdate ? 1 : 0,
                    d = canDelete ? 1 : 0
                });
            }

            // Check if menu permissions are already set
            var permsCount = conn.ExecuteScalar<int>("SELECT COUNT(*) FROM role_menu_permissions;");
            // This is an all-or-nothing guard: one existing row, even for a single role, skips the
            // whole seed.
            if (permsCount > 0)
                return;

            // Catalogue complet des menus principaux (racines) et sous-menus de l'application
            var allMenus = Core.Models.MenuCatalog.GetAllMenus();
            // Root menus are those with no parent. The per-role loops below write one "*" row per
            // root, which stands for the whole menu.
            var allRoots = allMenus.Where(m => m.ParentMenuCode == null).Select(m => m.MenuCode).ToList();

            // Mappage des sous-menus spécifiques pour chaque rôle métier
            foreach (var m in allMenus)
            {
                // A child menu uses its own code as submenu_code under its parent's root. A root
                // uses "*", so each catalog entry becomes exactly one (root, sub) pair.
                string sub = m.ParentMenuCode != null ? m.MenuCode : "*";
                string root = m.ParentMenuCode ?? m.MenuCode;

                // 1. SuperDev (Système) : Accès total à tous les menus, y compris la sécurité et les journaux
                Ins(rSuper, root, sub, true, true, true, true, true);

                // 2. Admin Global : Accès total à tous les menus et configurations de l'application
                Ins(rAdmin, root, sub, true, true, true, true, true);
            }

            // Restricitons spécifiques selon les rôles métier
            foreach (var m in allMenus)
            {
                string sub = m.ParentMenuCode != null ? m.MenuCode : "*";
                string root = m.ParentMenuCode ?? m.MenuCode;

                // Both conditions are needed. Only the SECURITE and APPARENCE children of
                // PARAMETRES are locked, while the PARAMETRES root row and its other children stay
                // fully open.
                bool isBizSettings = root == "PARAMETRES";
                bool isSecOrAppear = sub == "PARAMETRES.SECURITE" || sub == "PARAMETRES.APPARENCE";

                // 3. Manager : Accès total aux opérations du magasin, mais Verrouillage total de la sécurité et de l'apparence
                if (isBizSettings && isSecOrAppear)
                {
                    // The row is written with everything false rather than left out, so the denial
                    // is explicit.
                    Ins(rManager, root, sub, false, false, false, false, false); // Refuse l'accès entier
                }
                else
                {
                    Ins(rManager, root, sub, true, true, true, true, true); // Accès total
                }
            }

            // 4. Caissier (Cashier) : Accès aux interfaces de caisse, tableau de bord, ventes et encaissements (strictement pas de RAZ/Clôture de caisse)
            foreach (var root in allRoots)
            {
                // Visibility also grants read. Create goes only to CAISSE and VENTES, and update
                // and delete stay off at root level.
                bool isVisible = root == "DASHBOARD" || root == "CAISSE" || root == "VENTES" || root == "CREDIT";
                bool canEdit = root == "CAISSE" || root == "VENTES";
                Ins(rCashier, root, "*", isVisible, isVisible, canEdit, false, false);
            }
            // The submenu rows below give finer rights than the root "*" row. For example, POS
            // gets update, while the root CAISSE row does not.
            Ins(rCashier, "CAISSE", "CAISSE.POS", true, true, true, true, false);
            // Update stays false so a cashier can open a session but not close it.
            Ins(rCashier, "CAISSE", "CAISSE.SESSION", true, true, true, false, false); // Ouvrir uniquement, pas de clôture
            Ins(rCashier, "CAISSE", "CAISSE.RAPPORT_X", true, true, false, false, false);
            Ins(rCashier, "VENTES", "VENTES.LISTE", true, true, false, false, false);
            Ins(rCashier, "VENTES", "VENTES.NOUVELLE", true, true, true, false, false);

            // 5. Responsable Stock : Accès à tableau de bord, gestion du stock, achats, réceptions et inventaire des magasins
            foreach (var root in allRoots)
            {
                bool isVisible = root == "DASHBOARD" || root == "STOCK" || root == "ACHATS";
                // Only STOCK gets create, update and delete. DASHBOARD and ACHATS are read-only at
                // root level.
                Ins(rStock, root, "*", isVisible, isVisible, root == "STOCK", root == "STOCK", root == "STOCK");
            }
            // Receptions allow create and update even though the ACHATS root is read-only for this
            // role.
            Ins(rStock, "ACHATS", "ACHATS.RECEPTIONS", true, true, true, true, false);
            Ins(rStock, "ACHATS", "ACHATS.FOURNISSEURS", true, true, false, false, false);

            // 6. Comptabilité : Lecture seule sur les rapports, les ventes et les achats, création autorisée sur la retenue à la source
            foreach (var root in allRoots)
            {
                // The isReadOnly flag actually feeds the can_create column. RETENUE_SOURCE is
                // therefore the only root where this role can create.
                bool isVisible = root == "DASHBOARD" || root == "RAPPORTS" || root == "VENTES" || root == "ACHATS" || root == "RETENUE_SOURCE";
                bool isReadOnly = root == "RETENUE_SOURCE";
                Ins(rCompta, root, "*", isVisible, isVisible, isReadOnly, false, false);
            }

            // 7. Vendeur (Seller) : CRM, bons de commandes, facturation, acompte, suivi, sans accès aux paramètres caisse
            foreach (var root in allRoots)
            {
                // CLIENTS and CREDIT get create but not update. VENTES and COMMANDES get both. No
                // root gets delete.
                bool isVisible = root == "DASHBOARD" || root == "VENTES" || root == "CLIENTS" || root == "COMMANDES" || root == "CREDIT";
                bool canCreate = root == "VENTES" || root == "CLIENTS" || root == "COMMANDES" || root == "CREDIT";
                bool canOp = root == "VENTES" || root == "COMMANDES";
                Ins(rSeller, root, "*", isVisible, isVisible, canCreate, canOp, false);
            }

            // 8. Serveur de Restaurant : Salle, Tables, KDS (Kitchen Display System) et Caisse
            foreach (var root in allRoots)
            {
                bool isVisible = root == "DASHBOARD" || root == "CAISSE" || root == "KDS";
                // Visible roots also get create. Update is given only on CAISSE.
                Ins(rServer, root, "*", isVisible, isVisible, isVisible, root == "CAISSE", false);
            }
            Ins(rServer, "CAISSE", "CAISSE.POS", true, true, true, true, false);
            Ins(rServer, "CAISSE", "CAISSE.RESTAURANT", true, true, true, true, false);

            // 9. Livreur / Livraison
            foreach (var root in allRoots)
            {
                // FLOTTE is visible and readable here but has no write rights. Only LIVRAISONS
                // gets update, and nothing gets create.
                bool isVisible = root == "DASHBOARD" || root == "LIVRAISONS" || root == "FLOTTE";
                bool canOp = root == "LIVRAISONS";
                Ins(rDelivery, root, "*", isVisible, isVisible, false, canOp, false);
            }

            // 10. Gestionnaire de Flotte de Livraison
            foreach (var root in allRoots)
            {
                bool isVisible = root == "DASHBOARD" || root == "FLOTTE" || root == "LIVRAISONS";
                bool isEdit = root == "FLOTTE";
                // The same flag grants create, update and delete, so FLOTTE is fully editable and
                // LIVRAISONS is read-only.
                Ins(rFleet, root, "*", isVisible, isVisible, isEdit, isEdit, isEdit);
            }
        }
    }
}
