/*
 * Brings a SQLite database to a working baseline. It creates the QR-code, documentation, meal-card
 * and withholding-tax tables if they are absent, then fills reference data such as roles and
 * permissions, taxes, payment methods, numbering sequences, policies and settings categories. Most
 * seed steps first count the rows in their target table and insert only when the count is zero, so
 * calling this again on a populated database mostly leaves data alone. The roles step also seeds
 * expense categories, kitchen stations and restaurant rooms, and passes the new role ids to
 * SeedRbacMenuPermissions. Later steps sit in try blocks with empty catches, so one failing step
 * does not stop the ones after it, and a few steps rewrite existing rows on every call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Data.Sqlite;
using Dapper;

namespace BravoLia.Persistence
{
    public partial class SqliteDatabaseContext
    {
        /// <summary>
        /// Takes an open connection and runs every step directly on it with Dapper, with no
        /// transaction, so a step that succeeds stays applied even if a later one throws. A step
        /// outside a try block lets its exception reach the caller, and every step after it is then
        /// skipped. A step inside a try block swallows its failure and the method moves on to the
        /// next step.
        /// </summary>
        private void SeedSettingsAndRolesData(SqliteConnection conn)
        {
            // Tenant id written into the tenant_id column of the roles, taxes, payment methods,
            // expense categories, sequences, security policy, feature flags and backup rows below.
            // The accounting mapping writes the same value as a literal in its SQL, and the
            // withholding presets use 'default' instead.
            string tId = "11111111-1111-1111-1111-111111111111";
            // One UTC timestamp in round-trip ("o") format, shaped like
            // yyyy-MM-ddTHH:mm:ss.fffffffZ because UtcNow has Kind Utc. It is shared so that rows
            // seeded in one call carry identical created_at and updated_at values. The accounting
            // mapping and the withholding presets take their own fresh timestamps instead.
            string now = DateTime.UtcNow.ToString("o");

            // Runs all table and index definitions as one multi-statement command. Every statement
            // uses IF NOT EXISTS, so an existing table is left exactly as it is, and a column
            // later added to one of these definitions will not reach a database where the table
            // already exists. sale_qr_codes allows at most one QR row per sale, because sale_id is
            // UNIQUE and also has a unique index, and qr_token is unique so a scanned token
            // resolves to one row. qr_scan_logs repeats qr_token and sale_id without foreign keys
            // and is indexed on both. withholding_tax_declaration_items declares a cascade from
            // its declaration.
            conn.Execute(@"
                CREATE TABLE IF NOT EXISTS sale_qr_codes (
                    id TEXT PRIMARY KEY,
                    tenant_id TEXT NOT NULL,
                    sale_id TEXT NOT NULL UNIQUE,
                    ticket_number TEXT NOT NULL,
                    qr_token TEXT NOT NULL UNIQUE,
                    status TEXT NOT NULL DEFAULT 'ACTIVE',
                    verification_url TEXT NOT NULL,
                    cashback_amount REAL NOT NULL DEFAULT 0,
                    cashback_claimed INTEGER NOT NULL DEFAULT 0,
                    cashback_claimed_at TEXT,
                    loyalty_points INTEGER NOT NULL DEFAULT 0,
                    loyalty_claimed INTEGER NOT NULL DEFAULT 0,
                    loyalty_claimed_at TEXT,
                    scan_count INTEGER NOT NULL DEFAULT 0,
                    last_scanned_at TEXT,
                    created_at TEXT NOT NULL,
                    updated_at TEXT NOT NULL,
                    FOREIGN KEY (sale_id) REFERENCES sales(id)
                );

                CREATE UNIQUE INDEX IF NOT EXISTS idx_sale_qr_codes_sale_id ON sale_qr_codes(sale_id);
                CREATE UNIQUE INDEX IF NOT EXISTS idx_sale_qr_codes_token ON sale_qr_codes(qr_token);
                CREATE INDEX IF NOT EXISTS idx_sale_qr_codes_ticket ON sale_qr_codes(ticket_number);

                CREATE TABLE IF NOT EXISTS qr_scan_logs (
                    id TEXT PRIMARY KEY,
                    tenant_id TEXT NOT NULL,
                    qr_id TEXT NOT NULL,
                    sale_id TEXT NOT NULL,
                    qr_token TEXT NOT NULL,
                    scan_date TEXT NOT NULL,
                    source TEXT NOT NULL DEFAULT 'SMARTPHONE_SCAN',
                    action TEXT NOT NULL DEFAULT 'VERIFY',
                    result TEXT NOT NULL DEFAULT 'SUCCESS',
                    ip_address TEXT DEFAULT '127.0.0.1'
                );

                CREATE INDEX IF NOT EXISTS idx_qr_scan_logs_token ON qr_scan_logs(qr_token);
                CREATE INDEX IF NOT EXISTS idx_qr_scan_logs_sale_id ON qr_scan_logs(sale_id);

                -- 25. Documentation & Support Officiel CYLAFEN
                CREATE TABLE IF NOT EXISTS documentation_articles (
                    id TEXT PRIMARY KEY,
                    tenant_id TEXT NOT NULL DEFAULT '11111111-1111-1111-1111-111111111111',
                    module_key TEXT NOT NULL,
                    sub_module TEXT NOT NULL DEFAULT '',
                    title TEXT NOT NULL,
                    short_description TEXT NOT NULL,
                    content_markdown TEXT NOT NULL,
                    steps_json TEXT DEFAULT '[]',
                    tips_text TEXT DEFAULT '',
                    warnings_text TEXT DEFAULT '',
                    video_url TEXT DEFAULT '',
                    video_title TEXT DEFAULT '',
                    video_duration TEXT DEFAULT '',
                    images_json TEXT DEFAULT '[]',
                    keywords TEXT DEFAULT '',
                    display_order INTEGER NOT NULL DEFAULT 0,
                    is_published INTEGER NOT NULL DEFAULT 1,
                    is_featured INTEGER NOT NULL DEFAULT 0,
                    version TEXT NOT NULL DEFAULT '1.0',
                    updated_by TEXT NOT NULL DEFAULT 'Administrateur',
                    created_at TEXT NOT NULL,
                    updated_at TEXT NOT NULL
                );
                -- =========================================================================
                -- TABLES: CARTES RESTAURANT / CARTES REPAS (PLUXEE, SERVIMAX, ETC.)
                -- =========================================================================
                CREATE TABLE IF NOT EXISTS restaurant_card_operators (
                    id TEXT PRIMARY KEY,
                    tenant_id TEXT NOT NULL DEFAULT '11111111-1111-1111-1111-111111111111',
                    store_id TEXT NOT NULL DEFAULT '22222222-2222-2222-2222-222222222222',
                    code TEXT NOT NULL UNIQUE,
                    name TEXT NOT NULL,
                    card_type TEXT NOT NULL DEFAULT 'Carte Repas',
                    logo_url TEXT,
                    color_hex TEXT NOT NULL DEFAULT '#0284C7',
                    is_active INTEGER NOT NULL DEFAULT 1,
                    integration_mode TEXT NOT NULL DEFAULT 'TPE',
                    integration_status TEXT NOT NULL DEFAULT 'READY_FOR_INTEGRATION',
                    merchant_id TEXT DEFAULT '',
                    terminal_id TEXT DEFAULT '',
                    api_url TEXT DEFAULT '',
                    environment TEXT NOT NULL DEFAULT 'SANDBOX',
                    api_key_encrypted TEXT DEFAULT '',
                    api_secret_encrypted TEXT DEFAULT '',
                    webhook_url TEXT DEFAULT '',
                    timeout_seconds INTEGER NOT NULL DEFAULT 30,
                    auto_retry INTEGER NOT NULL DEFAULT 1,
                    auto_retry INTEGER NOT NULL DEFAULT 1,
                    webhook_url TEXT DEFAULT '',
                    commission_rate_percent REAL NOT NULL DEFAULT 2.5,
                    fixed_fee_per_transaction REAL NOT NULL DEFAULT 0.0,
                    allow_offline INTEGER NOT NULL DEFAULT 0,
                    official_website TEXT DEFAULT '',
                    technical_contact TEXT DEFAULT '',
                    documentation_notes TEXT DEFAULT '',
                    last_doc_verification_date TEXT NOT NULL,
                    created_at TEXT NOT NULL,
                    updated_at TEXT NOT NULL
                );

                CREATE TABLE IF NOT EXISTS restaurant_card_transactions (
                    id TEXT PRIMARY KEY,
                    tenant_id TEXT NOT NULL,
                    store_id TEXT NOT NULL,
                    terminal_id TEXT NOT NULL,
                    session_id TEXT NOT NULL,
                    sale_id TEXT,
                    document_number TEXT NOT NULL,
                    operator_id TEXT NOT NULL DEFAULT '',
                    operator_code TEXT NOT NULL,
                    operator_name TEXT NOT NULL,
                    card_type TEXT NOT NULL DEFAULT 'Carte Repas',
                    gross_amount REAL NOT NULL,
                    commission_rate REAL NOT NULL DEFAULT 0.0,
                    commission_amount REAL NOT NULL DEFAULT 0.0,
                    net_amount REAL NOT NULL,
                    transaction_number TEXT NOT NULL,
                    authorization_code TEXT NOT NULL,
                    pos_terminal_identifier TEXT NOT NULL DEFAULT 'TPE-001',
                    masked_card_number TEXT,
                    status TEXT NOT NULL DEFAULT 'COMPLETED',
                    error_reason TEXT,
                    user_id TEXT NOT NULL,
                    user_name TEXT NOT NULL,
                    created_at TEXT NOT NULL,
                    updated_at TEXT NOT NULL
                );

                CREATE TABLE IF NOT EXISTS restaurant_card_reconciliations (
                    id TEXT PRIMARY KEY,
                    tenant_id TEXT NOT NULL,
                    store_id TEXT NOT NULL,
                    operator_code TEXT NOT NULL,
                    period_start TEXT NOT NULL,
                    period_end TEXT NOT NULL,
                    total_pos_transactions INTEGER NOT NULL,
                    total_pos_amount REAL NOT NULL DEFAULT 0.0,
                    total_statement_transactions INTEGER NOT NULL,
                    total_statement_transactions INTEGER NOT NULL DEFAULT 0,
                    total_pos_transactions INTEGER NOT NULL DEFAULT 0,
                    total_statement_amount REAL NOT NULL DEFAULT 0.0,
                    total_commission_expected REAL NOT NULL DEFAULT 0.0,
                    total_net_expected REAL NOT NULL DEFAULT 0.0,
                    matched_count INTEGER NOT NULL,
                    discrepancy_count INTEGER NOT NULL,
                    missing_in_pos_count INTEGER NOT NULL,
                    total_commission_expected REAL NOT NULL,
                    total_net_expected REAL NOT NULL,
                    created_at TEXT NOT NULL
                );

                CREATE INDEX IF NOT EXISTS idx_doc_module ON documentation_articles(module_key);
                CREATE INDEX IF NOT EXISTS idx_doc_keywords ON documentation_articles(keywords);

                -- 16. Module Retenue a la Source (Tunisie)
                CREATE TABLE IF NOT EXISTS withholding_tax_rules (
                    id TEXT PRIMARY KEY,
                    tenant_id TEXT NOT NULL,
                    code TEXT NOT NULL UNIQUE,
                    name TEXT NOT NULL,
                    category TEXT NOT NULL,
                    description TEXT,
                    tax_type TEXT NOT NULL DEFAULT 'IRPP_IS',
                    rate REAL NOT NULL,
                    calculation_base TEXT NOT NULL DEFAULT 'HT',
                    minimum_amount REAL NOT NULL DEFAULT 0.0,
                    maximum_amount REAL,
                    resident_status TEXT,
                    taxpayer_type TEXT,
                    supplier_type TEXT,
                    public_market INTEGER NOT NULL DEFAULT 0,
                    priority INTEGER NOT NULL DEFAULT 100,
                    effective_from TEXT NOT NULL,
                    effective_to TEXT,
                    is_active INTEGER NOT NULL DEFAULT 1,
                    legal_reference TEXT,
                    notes TEXT,
                    is_demo_seed INTEGER NOT NULL DEFAULT 0,
                    created_at TEXT NOT NULL
                );

                CREATE TABLE IF NOT EXISTS withholding_tax_transactions (
                    id TEXT PRIMARY KEY,
                    tenant_id TEXT NOT NULL,
                    number TEXT NOT NULL UNIQUE,
                    date TEXT NOT NULL,
                    direction TEXT NOT NULL DEFAULT 'SUPPLIER',
                    category TEXT NOT NULL DEFAULT 'HONORAIRES',
                    supplier_id TEXT,
                    supplier_name TEXT NOT NULL,
                    supplier_tax_id TEXT,
                    resident_status TEXT DEFAULT 'RESIDENT',
                    taxpayer_type TEXT DEFAULT 'REEL',
                    document_type TEXT NOT NULL DEFAULT 'INVOICE',
                    document_number TEXT,
                    document_date TEXT,
                    document_id TEXT,
                    rule_id TEXT,
                    rule_code TEXT,
                    rule_name TEXT,
                    legal_reference TEXT,
                    calculation_base_type TEXT NOT NULL DEFAULT 'HT',
                    taxable_base REAL NOT NULL,
                    tax_rate REAL NOT NULL,
                    withholding_amount REAL NOT NULL,
                    amount_ht REAL NOT NULL,
                    tax_amount REAL NOT NULL,
                    amount_ttc REAL NOT NULL,
                    net_paid REAL NOT NULL,
                    currency TEXT DEFAULT 'TND',
                    status TEXT NOT NULL DEFAULT 'VALIDATED',
                    declaration_status TEXT DEFAULT 'UNPAID',
                    declaration_id TEXT,
                    certificate_id TEXT,
                    certificate_number TEXT,
                    fiscal_period_year INTEGER NOT NULL,
                    fiscal_period_month INTEGER NOT NULL,
                    fiscal_snapshot_json TEXT,
                    notes TEXT,
                    validated_at TEXT,
                    declared_at TEXT,
                    paid_at TEXT,
                    cancelled_at TEXT,
                    cancellation_reason TEXT,
                    created_at TEXT NOT NULL
                );

                CREATE TABLE IF NOT EXISTS withholding_tax_certificates (
                    id TEXT PRIMARY KEY,
                    tenant_id TEXT NOT NULL,
                    transaction_id TEXT NOT NULL,
                    certificate_number TEXT NOT NULL UNIQUE,
                    certificate_year INTEGER NOT NULL,
                    sequence_number INTEGER NOT NULL,
                    issue_date TEXT NOT NULL,
                    status TEXT NOT NULL DEFAULT 'ISSUED',
                    printed_count INTEGER NOT NULL DEFAULT 0,
                    last_printed_at TEXT,
                    created_at TEXT NOT NULL
                );

                CREATE TABLE IF NOT EXISTS withholding_tax_declarations (
                    id TEXT PRIMARY KEY,
                    tenant_id TEXT NOT NULL,
                    declaration_number TEXT NOT NULL UNIQUE,
                    year INTEGER NOT NULL,
                    month INTEGER,
                    quarter INTEGER,
                    total_transactions INTEGER NOT NULL,
                    total_taxable_base REAL NOT NULL,
                    total_amount REAL NOT NULL,
                    status TEXT NOT NULL DEFAULT 'DRAFT',
                    declaration_date TEXT,
                    declared_at TEXT,
                    paid_at TEXT,
                    paid_amount REAL,
                    reference TEXT,
                    notes TEXT,
                    created_at TEXT NOT NULL
                );

                CREATE TABLE IF NOT EXISTS withholding_tax_declaration_items (
                    id TEXT PRIMARY KEY,
                    tenant_id TEXT NOT NULL,
                    declaration_id TEXT NOT NULL,
                    transaction_id TEXT NOT NULL,
                    taxable_base REAL NOT NULL,
                    tax_rate REAL NOT NULL,
                    withholding_amount REAL NOT NULL,
                    FOREIGN KEY (declaration_id) REFERENCES withholding_tax_declarations(id) ON DELETE CASCADE,
                    FOREIGN KEY (transaction_id) REFERENCES withholding_tax_transactions(id)
                );

                CREATE TABLE IF NOT EXISTS withholding_tax_audit_logs (
                    id TEXT PRIMARY KEY,
                    tenant_id TEXT NOT NULL,
                    entity_type TEXT NOT NULL,
                    entity_id TEXT NOT NULL,
                    action TEXT NOT NULL,
                    old_value TEXT,
                    new_value TEXT,
                    reason TEXT,
                    user_id TEXT,
                    user_name TEXT,
                    created_at TEXT NOT NULL
                );

                CREATE INDEX IF NOT EXISTS idx_wh_tx_supplier ON withholding_tax_transactions(supplier_id);
                CREATE INDEX IF NOT EXISTS idx_wh_tx_doc ON withholding_tax_transactions(document_id);
                CREATE INDEX IF NOT EXISTS idx_wh_tx_status ON withholding_tax_transactions(status);
                CREATE INDEX IF NOT EXISTS idx_wh_cert_num ON withholding_tax_certificates(certificate_number);

            ");

            // Everything from here to the end of the restaurant tables runs only when roles is
            // empty. Expense categories, kitchen stations and rooms are therefore created only
            // together with the roles, even if their own tables are emptied later, and each of
            // them also has its own zero-count check inside this branch.
            if (conn.ExecuteScalar<int>("SELECT COUNT(*) FROM roles;") == 0)
            {
                // Role ids are new GUIDs on every first run, not fixed values, so they differ
                // between databases and can only be found later through the roles table, for
                // example by code. They exist only in these locals, which is why the permission
                // links and the SeedRbacMenuPermissions call must happen inside this same block.
                string rSuper = Guid.NewGuid().ToString();
                string rAdmin = Guid.NewGuid().ToString();
                string rManager = Guid.NewGuid().ToString();
                string rCashier = Guid.NewGuid().ToString();
                string rStock = Guid.NewGuid().ToString();
                string rCompta = Guid.NewGuid().ToString();
                string rSeller = Guid.NewGuid().ToString();
                string rServer = Guid.NewGuid().ToString();
                string rDelivery = Guid.NewGuid().ToString();
                string rFleet = Guid.NewGuid().ToString();

                // Inserts the ten system roles in one batch. Dapper binds each @name to the
                // property of the same name on the anonymous object, so renaming a local here
                // means the SQL parameter must change too. Every row has is_system = 1 and
                // is_active = 1. The code values are the stable handle for each role, since the
                // ids differ per database.
                conn.Execute(@"
                    INSERT INTO roles (id, tenant_id, code, name, description, is_system, is_active, created_at)
                    VALUES (@rSuper, @tId, 'SUPER_ADMIN', 'Super Administrateur', 'Accès total à toutes les configurations et données', 1, 1, @now);

                    INSERT INTO roles (id, tenant_id, code, name, description, is_system, is_active, created_at)
                    VALUES (@rAdmin, @tId, 'ADMIN', 'Administrateur', 'Gestion des magasins, utilisateurs, taxes et documents', 1, 1, @now);

                    INSERT INTO roles (id, tenant_id, code, name, description, is_system, is_active, created_at)
                    VALUES (@rManager, @tId, 'MANAGER', 'Gérant / Superviseur', 'Validation des remises, clôtures de caisse et stock', 1, 1, @now);

                    INSERT INTO roles (id, tenant_id, code, name, description, is_system, is_active, created_at)
                    VALUES (@rCashier, @tId, 'CASHIER', 'Caissier / Opérateur Vente', 'Encaissement POS, ouverture session et tickets', 1, 1, @now);

                    INSERT INTO roles (id, tenant_id, code, name, description, is_system, is_active, created_at)
                    VALUES (@rStock, @tId, 'STOCK', 'Gestionnaire de Stock', 'Inventaires, mouvements, réceptions et alertes', 1, 1, @now);

                    INSERT INTO roles (id, tenant_id, code, name, description, is_system, is_active, created_at)
                    VALUES (@rCompta, @tId, 'ACCOUNTANT', 'Comptable', 'Consultation des rapports financiers, taxes et factures', 1, 1, @now);

                    INSERT INTO roles (id, tenant_id, code, name, description, is_system, is_active, created_at)
                    VALUES (@rSeller, @tId, 'SELLER', 'Vendeur / Commercial', 'Ventes comptoir, gestion clients et commandes', 1, 1, @now);

                    INSERT INTO roles (id, tenant_id, code, name, description, is_system, is_active, created_at)
                    VALUES (@rServer, @tId, 'SERVER', 'Serveur Restaurant', 'Prise de commandes, gestion des tables et additions', 1, 1, @now);

                    INSERT INTO roles (id, tenant_id, code, name, description, is_system, is_active, created_at)
                    VALUES (@rDelivery, @tId, 'DELIVERY', 'Livreur / Chauffeur', 'Livraisons, suivi des missions et flotte', 1, 1, @now);

                    INSERT INTO roles (id, tenant_id, code, name, description, is_system, is_active, created_at)
                    VALUES (@rFleet, @tId, 'FLEET', 'Gestionnaire de Flotte', 'Véhicules, conducteurs, missions, carburant et maintenance', 1, 1, @now);
                ", new { rSuper, rAdmin, rManager, rCashier, rStock, rCompta, rSeller, rServer, rDelivery, rFleet, tId, now = now });

                // Each tuple gives the module, resource, action, stored permission code, a French
                // title and a sensitivity flag, where 1 marks a sensitive permission. Code strings
                // use two styles, dotted upper-case such as VENTES.POS.ACCESS and lower-case such
                // as pos.sell, and they are stored exactly as written, so any check must use the
                // same string. Module drives the role assignment in the loop below; resource
                // matters only for the INVOICES test.
                var permissionsList = new List<(string Module, string Resource, string Action, string Code, string Title, int IsSensitive)>
                {
                    ("VENTES", "POS", "ACCESS", "VENTES.POS.ACCESS", "Accéder au module Caisse POS", 0),
                    ("VENTES", "POS", "SELL", "pos.sell", "Valider des ventes POS", 0),
                    ("VENTES", "POS", "DISCOUNT", "pos.discount", "Appliquer des remises au POS", 1),
                    ("VENTES", "POS", "PRICE_CHANGE", "pos.change_price", "Modifier les prix de vente unitaire", 1),
                    ("VENTES", "POS", "DRAWER_OPEN", "pos.open_drawer", "Ouvrir manuellement le tiroir-caisse", 1),
                    ("VENTES", "POS", "REFUND", "pos.refund", "Rembourser une vente POS", 1),
                    ("VENTES", "POS", "CANCEL", "pos.cancel", "Annuler une vente POS", 1),
                    ("VENTES", "INVOICES", "CREATE", "VENTES.INVOICES.CREATE", "Créer des factures", 0),
                    ("VENTES", "DISCOUNT", "APPLY", "VENTES.DISCOUNT.APPLY", "Appliquer des remises exceptionnelles", 1),
                    ("VENTES", "PRICE", "OVERRIDE", "VENTES.PRICE.OVERRIDE", "Modifier le prix de vente unitaire", 1),
                    ("CAISSE", "SESSION", "VIEW", "cash.view", "Consulter les sessions de caisse", 0),
                    ("CAISSE", "SESSION", "OPEN", "cash.open", "Ouvrir une session de caisse", 0),
                    ("CAISSE", "SESSION", "CLOSE", "cash.close", "Clôturer une session de caisse", 0),
                    ("CAISSE", "SESSION", "FORCE_CLOSE", "cash.force_close", "Fermer de force une caisse", 1),
                    ("CAISSE", "SESSION", "COUNT", "cash.count", "Effectuer le comptage de caisse", 0),
                    ("CAISSE", "SESSION", "ADJUST", "cash.adjust", "Ajuster le solde de caisse", 1),
                    ("CAISSE", "EXPENSE", "CREATE", "cash.expense", "Enregistrer une dépense ou décaissement", 0),
                    ("CAISSE", "EXPENSE", "APPROVE", "cash.approve_expense", "Approuver une dépense sensible", 1),
                    ("CAISSE", "DEPOSIT", "CREATE", "cash.deposit", "Enregistrer un versement bancaire", 0),
                    ("CAISSE", "REPORT", "X", "cash.report_x", "Consulter/Imprimer le Rapport X", 0),
                    ("CAISSE", "REPORT", "Z", "cash.report_z", "Générer/Imprimer le Rapport Z", 0),
                    ("RESTAURANT", "FLOOR", "VIEW", "restaurant.view", "Accéder au plan de salle Restaurant", 0),
                    ("RESTAURANT", "ORDER", "CREATE", "restaurant.order", "Prendre une commande sur table", 0),
                    ("RESTAURANT", "TABLE", "TRANSFER", "restaurant.transfer", "Transférer une table", 0),
                    ("RESTAURANT", "TABLE", "MERGE", "restaurant.merge", "Fusionner des tables", 1),
                    ("RESTAURANT", "BILL", "SPLIT", "restaurant.split", "Diviser une addition", 0),
                    ("KDS", "KITCHEN", "VIEW", "kds.view", "Accéder à l'écran KDS Cuisine", 0),
                    ("KDS", "ORDER", "PREPARE", "kds.prepare", "Changer le statut en préparation", 0),
                    ("KDS", "ORDER", "READY", "kds.ready", "Marquer la commande comme prête", 0),
                    ("KDS", "ORDER", "CANCEL", "kds.cancel", "Annuler une commande cuisine", 1),
                    ("STOCK", "PRODUCTS", "MANAGE", "STOCK.PRODUCTS.MANAGE", "Créer et modifiéer des articles", 0),
                    ("STOCK", "ADJUSTMENT", "CREATE", "STOCK.ADJUSTMENT.CREATE", "Effectuer des ajustements de stock", 1),
                    ("PARAMETRES", "COMPANY", "MANAGE", "PARAMETRES.COMPANY.MANAGE", "Modifier les coordonnées de l'entreprise", 1),
                    ("PARAMETRES", "SECURITY", "MANAGE", "PARAMETRES.SECURITY.MANAGE", "Modifier les politiques de sécurité", 1),
                    ("PARAMETRES", "TAXES", "MANAGE", "PARAMETRES.TAXES.MANAGE", "Gérer les taux de taxes et fiscalité", 1),
                    ("PARAMETRES", "BACKUP", "MANAGE", "PARAMETRES.BACKUP.MANAGE", "Créer et restaurer des sauvegardes", 1)
                };

                // For each permission, the loop inserts it, gives it to SUPER_ADMIN and ADMIN,
                // then adds it to other roles by module. For example, cash.force_close (CAISSE)
                // goes to super, admin, cashier, manager and accountant. STOCK.ADJUSTMENT.CREATE
                // goes to super, admin, manager and stock. kds.cancel goes to super, admin and
                // manager. PARAMETRES.BACKUP.MANAGE goes to super and admin only. SELLER, SERVER,
                // DELIVERY and FLEET receive none of these links here.
                foreach (var p in permissionsList)
                {
                    // Creates a new id for each permission. The same value is reused for the role
                    // links below, so those links point at the row inserted just before them.
                    string pId = Guid.NewGuid().ToString();
                    // INSERT OR IGNORE skips the row instead of raising an error when it would
                    // break a uniqueness rule on the permissions table.
                    conn.Execute(@"
                        INSERT OR IGNORE INTO permissions (id, module, resource, action, code, title, is_sensitive)
                        VALUES (@pId, @mod, @res, @act, @code, @title, @sens);
                    ", new { pId, mod = p.Module, res = p.Resource, act = p.Action, code = p.Code, title = p.Title, sens = p.IsSensitive });

                    // Links the permission to both top roles in a single two-statement command. OR
                    // IGNORE means that, if the link table enforces uniqueness on the pair, a
                    // repeated (role, permission) pair is skipped rather than raising an error.
                    conn.Execute(@"
                        INSERT OR IGNORE INTO role_permissions (role_id, permission_id) VALUES (@rSuper, @pId);
                        INSERT OR IGNORE INTO role_permissions (role_id, permission_id) VALUES (@rAdmin, @pId);
                    ", new { rSuper, rAdmin, pId });

                    // The cashier gets every VENTES, CAISSE and RESTAURANT permission, including
                    // sensitive ones such as pos.refund, pos.cancel and cash.adjust, but nothing
                    // from KDS, STOCK or PARAMETRES.
                    if (p.Module == "VENTES" || p.Module == "CAISSE" || p.Module == "RESTAURANT")
                    {
                        conn.Execute(@"INSERT OR IGNORE INTO role_permissions (role_id, permission_id) VALUES (@rCashier, @pId);", new { rCashier, pId });
                    }
                    // The manager gets every permission except the PARAMETRES ones (company,
                    // security, taxes and backup), so it also receives the KDS and STOCK entries.
                    if (p.Module != "PARAMETRES")
                    {
                        conn.Execute(@"INSERT OR IGNORE INTO role_permissions (role_id, permission_id) VALUES (@rManager, @pId);", new { rManager, pId });
                    }
                    // The stock role gets only the two STOCK permissions, product management and
                    // stock adjustments.
                    if (p.Module == "STOCK")
                    {
                        conn.Execute(@"INSERT OR IGNORE INTO role_permissions (role_id, permission_id) VALUES (@rStock, @pId);", new { rStock, pId });
                    }
                    // The accountant gets every CAISSE permission, plus VENTES.INVOICES.CREATE
                    // through the INVOICES resource test, but none of the other VENTES entries.
                    if (p.Module == "CAISSE" || p.Resource == "INVOICES" || p.Module == "FINANCE")
                    {
                        conn.Execute(@"INSERT OR IGNORE INTO role_permissions (role_id, permission_id) VALUES (@rCompta, @pId);", new { rCompta, pId });
                    }
                }

                // Passes all ten role ids to SeedRbacMenuPermissions. It runs once, after the
                // roles and the permission links exist, and only within this first-run branch.
                SeedRbacMenuPermissions(conn, rSuper, rAdmin, rManager, rCashier, rStock, rCompta, rSeller, rServer, rDelivery, rFleet);

                // 9. Default Financial Expense Categories
                if (conn.ExecuteScalar<int>("SELECT COUNT(*) FROM expense_categories;") == 0)
                {
                    // Each category carries a decimal limit that is stored as
                    // max_allowed_without_approval. For example, TRANSPORT is 300.0, CARBURANT and
                    // PERSONNEL are 500.0, MAINTENANCE is 800.0, and FOURNITURES and DIVERS are
                    // 400.0.
                    var cats = new List<(string Code, string Name, string Desc, decimal Limit)> {
                        ("TRANSPORT", "Frais de transport & courses urgentes", "Frais de transport et déplacement", 300.0m),
                        ("CARBURANT", "Carburant livraison & logistique", "Carburant et logistique", 500.0m),
                        ("MAINTENANCE", "Petit outillage et maintenance", "Réparation et maintenance matériel", 800.0m),
                        ("PERSONNEL", "Avance personnel / repas", "Avances ou repas personnel", 500.0m),
                        ("FOURNITURES", "Fournitures de bureau & consommables", "Fournitures et consommables", 400.0m),
                        ("DIVERS", "Frais divers d'exploitation", "Frais divers imprévus", 400.0m)
                    };
                    foreach (var c in cats)
                    {
                        // Every category is inserted as active, with a new GUID, under the shared
                        // tenant and the shared timestamp.
                        conn.Execute(@"
                            INSERT INTO expense_categories (id, tenant_id, code, name, description, max_allowed_without_approval, is_active, created_at)
                            VALUES (@id, @tId, @code, @name, @desc, @limit, 1, @now);
                        ", new { id = Guid.NewGuid().ToString(), tId, code = c.Code, name = c.Name, desc = c.Desc, limit = c.Limit, now = now });
                    }
                }

                // 10. Restaurant Kitchen Stations
                if (conn.ExecuteScalar<int>("SELECT COUNT(*) FROM kitchen_station_configs;") == 0)
                {
                    // Lists five kitchen stations, each with a code, a display name and a hex
                    // colour.
                    var posts = new List<(string Code, string Name, string Color)> {
                        ("CUISINE", "Cuisine Centrale", "#EF4444"),
                        ("PIZZA", "Poste Pizza & Pâtes", "#F59E0B"),
                        ("GRILL", "Poste Grillades & Viandes", "#DC2626"),
                        ("BAR", "Bar & Boissons", "#3B82F6"),
                        ("DESSERT", "Poste Desserts & Glaces", "#8B5CF6")
                    };
                    foreach (var p in posts)
                    {
                        // Stations are tied to a fixed store id written into the SQL rather than
                        // passed as a parameter. The rooms below use the same literal, and the
                        // schema above uses it as the default store_id of
                        // restaurant_card_operators.
                        conn.Execute(@"
                            INSERT INTO kitchen_station_configs (id, store_id, code, name, color, is_active)
                            VALUES (@id, '22222222-2222-2222-2222-222222222222', @code, @name, @color, 1);
                        ", new { id = Guid.NewGuid().ToString(), code = p.Code, name = p.Name, color = p.Color });
                    }
                }

                // 11. Restaurant Rooms and Tables
                if (conn.ExecuteScalar<int>("SELECT COUNT(*) FROM restaurant_rooms;") == 0)
                {
                    // Room ids are generated first so that each table tuple below can reference
                    // the room it belongs to.
                    string roomSalle = Guid.NewGuid().ToString();
                    string roomTerrasse = Guid.NewGuid().ToString();
                    string roomVip = Guid.NewGuid().ToString();

                    // The three rooms take sort_order 1 to 3 in this order and all belong to the
                    // fixed store literal.
                    conn.Execute(@"INSERT INTO restaurant_rooms (id, store_id, name, sort_order) VALUES (@id, '22222222-2222-2222-2222-222222222222', 'Salle Principale', 1);", new { id = roomSalle });
                    conn.Execute(@"INSERT INTO restaurant_rooms (id, store_id, name, sort_order) VALUES (@id, '22222222-2222-2222-2222-222222222222', 'Terrasse Jardin', 2);", new { id = roomTerrasse });
                    conn.Execute(@"INSERT INTO restaurant_rooms (id, store_id, name, sort_order) VALUES (@id, '22222222-2222-2222-2222-222222222222', 'Salon VIP', 3);", new { id = roomVip });

                    // Tuple fields are the room id, table number, seats, status text, current bill
                    // total and x/y position. Positions step by 130 in each direction (50, 180,
                    // 310), so each room is laid out as a grid that starts again at 50,50. The
                    // status strings keep their accents (OCCUPÉE, RÉSERVÉE), so any comparison
                    // against them must match exactly.
                    var tables = new List<(string RId, string Num, int Cap, string Stat, decimal Total, int PX, int PY)>
                    {
                        (roomSalle, "T1", 4, "LIBRE", 0.0m, 50, 50),
                        (roomSalle, "T2", 2, "LIBRE", 0.0m, 180, 50),
                        (roomSalle, "T3", 6, "LIBRE", 0.0m, 310, 50),
                        (roomSalle, "T4", 4, "OCCUPÉE", 42.5m, 50, 180),
                        (roomSalle, "T5", 4, "LIBRE", 0.0m, 180, 180),
                        (roomSalle, "T6", 8, "LIBRE", 0.0m, 310, 180),
                        (roomTerrasse, "TER-01", 4, "LIBRE", 0.0m, 50, 50),
                        (roomTerrasse, "TER-02", 4, "LIBRE", 0.0m, 180, 50),
                        (roomTerrasse, "TER-03", 6, "LIBRE", 0.0m, 310, 50),
                        (roomVip, "VIP-01", 10, "RÉSERVÉE", 0.0m, 50, 50)
                    };
                    foreach (var t in tables)
                    {
                        // A waiter name is set only when the status is exactly OCCUPÉE. The single
                        // occupied table, T4 with a 42.5 total, gets a waiter, and every other row
                        // stores NULL. RÉSERVÉE VIP-01 has neither a waiter nor a total.
                        conn.Execute(@"
                            INSERT INTO restaurant_tables (id, room_id, table_number, capacity, status, current_waiter, current_total, position_x, position_y)
                            VALUES (@id, @rId, @num, @cap, @stat, @waiter, @tot, @px, @py);
                        ", new { id = Guid.NewGuid().ToString(), rId = t.RId, num = t.Num, cap = t.Cap, stat = t.Stat, waiter = t.Stat == "OCCUPÉE" ? "Sami Trabelsi" : null, tot = t.Total, px = t.PX, py = t.PY });
                    }
                }
            }

            // Taxes & Tax Codes Seed
            if (conn.ExecuteScalar<int>("SELECT COUNT(*) FROM taxes;") == 0)
            {
                // Runs whenever taxes is empty, independently of the roles branch. The four TVA
                // rows hold percentages (19, 13, 7 and 0), with TVA_19 as the only default. TIMBRE
                // sets is_fixed_amount = 1, so its 1.0 is flagged as a fixed amount rather than
                // treated like the percentage rows. sort_order follows the list order, 1 to 5.
                conn.Execute(@"
                    INSERT INTO taxes (id, tenant_id, code, name, rate, is_fixed_amount, is_default, is_active, sort_order)
                    VALUES (@t1, @tId, 'TVA_19', 'TVA Normale (19%)', 19.0, 0, 1, 1, 1);

                    INSERT INTO taxes (id, tenant_id, code, name, rate, is_fixed_amount, is_default, is_active, sort_order)
                    VALUES (@t2, @tId, 'TVA_13', 'TVA Réduite BTP/Services (13%)', 13.0, 0, 0, 1, 2);

                    INSERT INTO taxes (id, tenant_id, code, name, rate, is_fixed_amount, is_default, is_active, sort_order)
                    VALUES (@t3, @tId, 'TVA_7', 'TVA Produits Essentiels (7%)', 7.0, 0, 0, 1, 3);

                    INSERT INTO taxes (id, tenant_id, code, name, rate, is_fixed_amount, is_default, is_active, sort_order)
                    VALUES (@t4, @tId, 'TVA_0', 'Exonéré de TVA (0%)', 0.0, 0, 0, 1, 4);

                    INSERT INTO taxes (id, tenant_id, code, name, rate, is_fixed_amount, is_default, is_active, sort_order)
                    VALUES (@t5, @tId, 'TIMBRE', 'Timbre Fiscal Légal', 1.0, 1, 0, 1, 5);
                ", new { t1 = Guid.NewGuid().ToString(), t2 = Guid.NewGuid().ToString(), t3 = Guid.NewGuid().ToString(), t4 = Guid.NewGuid().ToString(), t5 = Guid.NewGuid().ToString(), tId });
            }

            // Payment Methods Seed
            if (conn.ExecuteScalar<int>("SELECT COUNT(*) FROM payment_methods;") == 0)
            {
                // Flags per method: CASH and VOUCHER open the cash drawer; CARD, CHECK, TRANSFER
                // and TRAITE require a reference; TRANSFER and TRAITE are not allowed in POS;
                // VOUCHER is the only method not allowed in commercial documents. The doubled
                // quote in Bon d''achat is SQL escaping for a single apostrophe.
                conn.Execute(@"
                    INSERT INTO payment_methods (id, tenant_id, code, name, opens_cash_drawer, requires_reference, is_allowed_in_pos, is_allowed_in_commercial, is_active, sort_order)
                    VALUES (@m1, @tId, 'CASH', 'Espèces (Comptoir)', 1, 0, 1, 1, 1, 1);

                    INSERT INTO payment_methods (id, tenant_id, code, name, opens_cash_drawer, requires_reference, is_allowed_in_pos, is_allowed_in_commercial, is_active, sort_order)
                    VALUES (@m2, @tId, 'CARD', 'Carte Bancaire / TPE', 0, 1, 1, 1, 1, 2);

                    INSERT INTO payment_methods (id, tenant_id, code, name, opens_cash_drawer, requires_reference, is_allowed_in_pos, is_allowed_in_commercial, is_active, sort_order)
                    VALUES (@m3, @tId, 'CHECK', 'Chèque Bancaire', 0, 1, 1, 1, 1, 3);

                    INSERT INTO payment_methods (id, tenant_id, code, name, opens_cash_drawer, requires_reference, is_allowed_in_pos, is_allowed_in_commercial, is_active, sort_order)
                    VALUES (@m4, @tId, 'TRANSFER', 'Virement Bancaire', 0, 1, 0, 1, 1, 4);

                    INSERT INTO payment_methods (id, tenant_id, code, name, opens_cash_drawer, requires_reference, is_allowed_in_pos, is_allowed_in_commercial, is_active, sort_order)
                    VALUES (@m5, @tId, 'TRAITE', 'Traite / Effet de Commerce', 0, 1, 0, 1, 1, 5);

                    INSERT INTO payment_methods (id, tenant_id, code, name, opens_cash_drawer, requires_reference, is_allowed_in_pos, is_allowed_in_commercial, is_active, sort_order)
                    VALUES (@m6, @tId, 'VOUCHER', 'Bon d''achat / Ticket Resto', 1, 0, 1, 0, 1, 6);
                ", new { m1 = Guid.NewGuid().ToString(), m2 = Guid.NewGuid().ToString(), m3 = Guid.NewGuid().ToString(), m4 = Guid.NewGuid().ToString(), m5 = Guid.NewGuid().ToString(), m6 = Guid.NewGuid().ToString(), tId });
            }

            // 12. Comptabilité Mapping Semaine 1 seed
            try
            {
                // Wrapped in a try with an empty catch, so if accounting_mappings does not exist
                // or the insert fails, seeding continues with the document sequences.
                if (conn.ExecuteScalar<int>("SELECT COUNT(*) FROM accounting_mappings;") == 0)
                {
                    // Stores account numbers as text for each posting role: sales, services, VAT
                    // collected, purchases, VAT deductible, cash, bank, customers, suppliers,
                    // withholding and stamp. The tenant id is a literal equal to tId, and
                    // updated_at takes a new timestamp instead of reusing now.
                    conn.Execute(@"INSERT INTO accounting_mappings 
                        (id, tenant_id, sales_account, sales_service_account, vat_collected_account, purchase_account, vat_deductible_account, cash_account, bank_account, customer_account, supplier_account, withholding_tax_account, stamp_tax_account, updated_at)
                        VALUES (@id, '11111111-1111-1111-1111-111111111111', '707', '706', '4366', '607', '4367', '531', '512', '411', '401', '432', '4368', @now);", new { id = Guid.NewGuid().ToString(), now = DateTime.UtcNow.ToString("o") });
                }
            }
            catch { }

            // 13. Document Sequences Seed (Strictly Increasing Industrial Standard)
            if (conn.ExecuteScalar<int>("SELECT COUNT(*) FROM document_sequences;") == 0)
            {
                // Each entry gives a document type, a prefix and a counter length; every entry
                // uses length 6.
                var seqs = new List<(string Type, string Pfx, int Len)> {
                    ("FACTURE", "FAC-", 6),
                    ("DEVIS", "DEV-", 6),
                    ("BON_LIVRAISON", "BL-", 6),
                    ("COMMANDE", "CMD-", 6),
                    ("AVOIR", "AV-", 6),
                    ("BON_SORTIE", "BS-", 6),
                    ("RETOUR", "RET-", 6),
                    ("TICKET_POS", "TCK-", 6),
                    ("SESSION", "SES-", 6),
                    ("EXPENSE", "DEP-", 6),
                    ("DEPOSIT", "VER-", 6),
                    ("MOVEMENT", "MV-", 6),
                    ("REPORT_X", "X-", 6),
                    ("REPORT_Z", "Z-", 6),
                    ("SUSPENDED_SALE", "SUSP-", 6)
                };
                foreach (var s in seqs)
                {
                    // Every sequence starts with current_counter 0, include_year and reset_yearly
                    // set to 1, and a fixed last_reset_year literal. These rows hold only the
                    // numbering parameters; nothing here formats or increments a number.
                    conn.Execute(@"
                        INSERT INTO document_sequences (id, tenant_id, document_type, prefix, include_year, current_counter, counter_length, reset_yearly, last_reset_year, updated_at)
                        VALUES (@id, @tId, @type, @pfx, 1, 0, @len, 1, 2026, @now);
                    ", new { id = Guid.NewGuid().ToString(), tId, type = s.Type, pfx = s.Pfx, len = s.Len, now = now });
                }
            }

            // 14. Security Policies Seed
            if (conn.ExecuteScalar<int>("SELECT COUNT(*) FROM security_policies;") == 0)
            {
                // Inserts a single policy row. Sessions time out after 60 minutes, and 5 failed
                // logins lock the account for 15 minutes. Passwords need at least 4 characters,
                // with complexity off and no expiry (0 days). The screen locks after 10 minutes,
                // and quick PIN login is allowed.
                conn.Execute(@"
                    INSERT INTO security_policies (id, tenant_id, session_timeout_minutes, max_login_attempts, lockout_duration_minutes, min_password_length, require_complex_password, password_expiry_days, auto_lock_screen_minutes, allow_quick_pin_login, updated_at)
                    VALUES (@id, @tId, 60, 5, 15, 4, 0, 0, 10, 1, @now);
                ", new { id = Guid.NewGuid().ToString(), tId, now = now });
            }

            // 15. Feature Flags Seed
            if (conn.ExecuteScalar<int>("SELECT COUNT(*) FROM feature_flags;") == 0)
            {
                // Inserts five feature flags keyed by feature_key, all enabled and sharing one
                // timestamp. The doubled quote in d''achat escapes an apostrophe.
                conn.Execute(@"
                    INSERT INTO feature_flags (id, tenant_id, feature_key, title, description, is_enabled, updated_at)
                    VALUES (@f1, @tId, 'FEATURE_LOYALTY', 'Programme de Fidélité', 'Points cadeaux, paliers VIP et bons d''achat', 1, @now);

                    INSERT INTO feature_flags (id, tenant_id, feature_key, title, description, is_enabled, updated_at)
                    VALUES (@f2, @tId, 'FEATURE_PROMOTIONS', 'Moteur de Promotions', 'Remises automatiques, happy hour et remises sur panier', 1, @now);

                    INSERT INTO feature_flags (id, tenant_id, feature_key, title, description, is_enabled, updated_at)
                    VALUES (@f3, @tId, 'FEATURE_DELIVERY', 'Module Livraisons', 'Affectation livreurs, suivi des courses et adresses', 1, @now);

                    INSERT INTO feature_flags (id, tenant_id, feature_key, title, description, is_enabled, updated_at)
                    VALUES (@f4, @tId, 'FEATURE_RESTAURANT', 'Restauration & KDS', 'Plan de tables, gestion des salles et commandes cuisine', 1, @now);

                    INSERT INTO feature_flags (id, tenant_id, feature_key, title, description, is_enabled, updated_at)
                    VALUES (@f5, @tId, 'FEATURE_ZAKAT', 'Calculateur de Zakat Commerciale', 'Évaluation du nisab et calcul de la zakat sur le stock', 1, @now);
                ", new { f1 = Guid.NewGuid().ToString(), f2 = Guid.NewGuid().ToString(), f3 = Guid.NewGuid().ToString(), f4 = Guid.NewGuid().ToString(), f5 = Guid.NewGuid().ToString(), tId, now = now });
            }

            // 16. Zakat Settings Seed
            if (conn.ExecuteScalar<int>("SELECT COUNT(*) FROM zakat_settings;") == 0)
            {
                // Uses the fixed id zakat-default rather than a GUID, so the single row has a
                // known id. hawl_start_date is 1 January of the current UTC year. Because new
                // DateTime(...) has Kind Unspecified, the "o" format gives
                // YYYY-01-01T00:00:00.0000000 with no Z or offset, unlike now. The nisab method
                // GoldGrams85 and the manual value 0.0 are stored as given.
                conn.Execute(@"
                    INSERT INTO zakat_settings (id, nisab_gold_grams, gold_gram_price_dt, zakat_rate_percent, updated_at, nisab_method, nisab_manual_value, hawl_start_date, calculation_method)
                    VALUES (@id, 85.0, 225.0, 2.5, @now, 'GoldGrams85', 0.0, @hawlStart, 'Hanafi');
                ", new { id = "zakat-default", now = now, hawlStart = new DateTime(DateTime.UtcNow.Year, 1, 1).ToString("o") });
            }

            // 17. Backup Settings Seed
            if (conn.ExecuteScalar<int>("SELECT COUNT(*) FROM backup_settings;") == 0)
            {
                // The default backup folder is a Backups subfolder under the user's
                // LocalApplicationData. Path.Combine only builds the path string; the folder is
                // not created here.
                string defDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BravoLia", "Backups");
                // Turns on automatic backup at Z close, daily frequency, 30-day retention and zip
                // compression. last_backup_at is set to the seeding time with status OK.
                conn.Execute(@"
                    INSERT INTO backup_settings (id, tenant_id, auto_backup_on_z_close, backup_frequency_days, backup_directory_path, retention_days, compress_zip, last_backup_at, last_backup_status, updated_at)
                    VALUES (@id, @tId, 1, 1, @dir, 30, 1, @now, 'OK', @now);
                ", new { id = Guid.NewGuid().ToString(), tId, dir = defDir, now = now });
            }

            // 19. Setting Categories Seed
            if (conn.ExecuteScalar<int>("SELECT COUNT(*) FROM setting_categories WHERE code = 'COMPANY';") == 0)
            {
                // The guard checks only for the COMPANY row, so if COMPANY exists nothing here
                // runs, even when other codes are absent. Level groups the categories from 1 to 4,
                // and sort_order runs from 1 to 29. The icon names in this list are replaced by
                // emoji in step 20, which runs on every call.
                var cats = new List<(string Code, string Title, string Desc, string Icon, int Level, int Sort)> {
                    ("COMPANY", "01. Entreprise & Coordonnées", "Raison sociale, identifiants fiscaux, devise et pied de page", "Building", 1, 1),
                    ("ORGANIZATION", "02. Organisation & Entrepôts", "Hiérarchie entreprise, magasins et dépôts", "Layers", 1, 2),
                    ("USERS", "03. Utilisateurs & Accès", "Gestion des comptes, statuts, PIN caisse et sessions", "Users", 1, 3),
                    ("ROLES", "04. Rôles & Permissions", "Matrice RBAC, droits modulaires et règles d'approbation", "Shield", 1, 4),
                    ("LICENSE", "05. Licences & Quotas", "Validation des terminaux, plans et période hors-ligne", "Key", 1, 5),
                    ("STORES", "06. Magasins & Boutiques", "Points de vente, horaires et responsables", "Store", 1, 6),
                    ("TERMINALS", "07. Caisses & Terminaux POS", "Postes d'encaissement, tiroirs et périphériques", "Monitor", 1, 7),
                    ("DOCUMENTS", "08. Documents & Modèles", "Mise en page factures, devis, BL et mentions", "FileText", 1, 8),
                    ("TAXES", "09. Taxes & Fiscalité", "Taux de TVA dynamiques et droit de timbre légal", "Percent", 1, 9),
                    ("PAYMENTS", "10. Modes de Paiement", "Espèces, Écartes, chèques, virements et traites", "CreditCard", 1, 10),
                    ("NUMBERING", "11. Numérotation des Pièces", "Séquences chronologiques, préfixes et reset annuel", "Hash", 1, 11),
                    ("STOCK", "12. Stock & Emplacements", "Stock négatif, seuils d'alerte et valorisation PMP", "Box", 2, 12),
                    ("SALES", "13. Ventes & Politiques POS", "Remises maximales, vente sans client et tiroir", "ShoppingCart", 2, 13),
                    ("PURCHASES", "14. Achats & Commandes", "Validation réceptions et contrôle des éÉcarts prix", "Truck", 2, 14),
                    ("CUSTOMERS", "15. Clients & Crédits", "Plafond de dette, client par défaut et fidélité", "UserCheck", 2, 15),
                    ("SUPPLIERS", "16. Fournisseurs & Délais", "Conditions de règlement et délais d'approvisionnement", "Briefcase", 2, 16),
                    ("PRINTERS", "17. Impression & Tickets", "Imprimantes 80mm, A4 bureau et gabarits", "Printer", 2, 17),
                    ("NOTIFICATIONS", "18. Notifications & Alertes", "Seuils créitiques, péremption et caisse", "Bell", 2, 18),
                    ("SYNC", "19. Offline & Synchronisation", "Intervalles, taille de batch et stratégie conflits", "RefreshCw", 3, 19),
                    ("SECURITY", "20. Sécurité & Authentification", "Complexité mot de passe, verrouillage et délais", "Lock", 3, 20),
                    ("AUDIT", "21. Audit & Journal d'Événements", "Traçabilité des opérations sensibles non modifiéable", "Activity", 3, 21),
                    ("BACKUP", "22. Sauvegarde & Restauration", "Archives automatiques à la clôture Z et rétention", "Save", 3, 22),
                    ("APPEARANCE", "23. Apparence & Thèmes", "Mode sombre, couleurs d'accentuation et densité", "Layout", 3, 23),
                    ("LOCALIZATION", "24. Langues & Régionalisation", "Français / Arabe / Anglais et formats date/monnaie", "Globe", 3, 24),
                    ("REPORTS", "25. Rapports & Exports", "Périodes par défaut et format des exports CSV/PDF", "BarChart2", 3, 25),
                    ("FEATURES", "26. Feature Flags & Modules", "Activation modulaire des fonctionnalités avancées", "Cpu", 4, 26),
                    ("API", "27. API & Intégrations Cloud", "Clés API, passerelles de paiement et webhooks", "Cloud", 4, 27),
                    ("MAINTENANCE", "28. Maintenance Base de Données", "Intégrité SQLite, optimisation VACUUM et cache", "Wrench", 4, 28),
                    ("ADVANCED", "29. Paramètres Avancés", "Paramètres système, diagnostic réseau et logs", "Sliders", 4, 29)
                };
                foreach (var c in cats)
                {
                    // Each category gets a new GUID and is inserted as active. INSERT OR IGNORE
                    // skips a row rather than failing when it would break a uniqueness rule, so
                    // one rejected row does not stop the loop.
                    conn.Execute(@"
                        INSERT OR IGNORE INTO setting_categories (id, code, title, description, icon, level, sort_order, is_active)
                        VALUES (@id, @code, @title, @desc, @icon, @level, @sort, 1);
                    ", new { id = Guid.NewGuid().ToString(), code = c.Code, title = c.Title, desc = c.Desc, icon = c.Icon, level = c.Level, sort = c.Sort });
                }
            }

            // Ensure DOCUMENTS category has ticket_title setting if it exists but is empty
            try
            {
                // Dapper's ExecuteScalar<string> returns null when the query yields no row, so the
                // string check below also covers a database without a DOCUMENTS category.
                string? docCatId = conn.ExecuteScalar<string>("SELECT id FROM setting_categories WHERE code = 'DOCUMENTS';");
                if (!string.IsNullOrEmpty(docCatId))
                {
                    // Checks the key across all categories, so an existing pos.ticket_title in any
                    // category prevents the insert.
                    if (conn.ExecuteScalar<int>("SELECT COUNT(*) FROM setting_definitions WHERE key = 'pos.ticket_title';") == 0)
                    {
                        // Adds a STRING setting with the default 'Ticket de Caisse', allowed at
                        // GLOBAL, COMPANY, STORE and TERMINAL scope, neither sensitive nor
                        // read-only, with sort_order 1.
                        conn.Execute(@"
                            INSERT INTO setting_definitions (id, category_id, key, title, description, data_type, default_value, allowed_scopes, is_sensitive, is_read_only, sort_order)
                            VALUES (@id, @catId, 'pos.ticket_title', 'Titre du Ticket de Caisse', 'Titre affiché en haut des tickets de caisse et reçus (ex: Ticket de Caisse, Reçu de Vente, Facture Simplifiée)', 'STRING', 'Ticket de Caisse', 'GLOBAL,COMPANY,STORE,TERMINAL', 0, 0, 1);
                        ", new { id = Guid.NewGuid().ToString(), catId = docCatId });
                    }
                }
            }
            catch { }

            // 20. Update / Refresh New Categories Seed (Sans doublon, contrainte UNIQUE)
            try
            {
                // Runs on every call, not only on first seeding. It rewrites the icon, title and
                // description of the 29 categories by code, replacing the icon names from step 19
                // with emoji, so edits made to these fields elsewhere are reverted on the next
                // call. The three later categories use INSERT OR IGNORE with fixed ids followed by
                // an UPDATE, which creates each once and refreshes it every time. BUSINESS_PROFILE
                // is forced to level 1 and sort 0, so it sorts before COMPANY. If one statement
                // fails, the rest of the batch does not run and the catch swallows the error.
                conn.Execute(@"
                    UPDATE setting_categories SET icon = '🏢', title = '01. Entreprise & Coordonnées', description = 'Raison sociale, identifiants fiscaux, devise et pied de page' WHERE code = 'COMPANY';
                    UPDATE setting_categories SET icon = '🗂️', title = '02. Organisation & Entrepôts', description = 'Hiérarchie entreprise, magasins et dépôts' WHERE code = 'ORGANIZATION';
                    UPDATE setting_categories SET icon = '👥', title = '03. Utilisateurs & Accès', description = 'Gestion des comptes, statuts, PIN caisse et sessions' WHERE code = 'USERS';
                    UPDATE setting_categories SET icon = '🛡️', title = '04. Rôles & Permissions', description = 'Matrice RBAC, droits modulaires et règles d''approbation' WHERE code = 'ROLES';
                    UPDATE setting_categories SET icon = '🔑', title = '05. Licences & Quotas', description = 'Validation des terminaux, plans et période hors-ligne' WHERE code = 'LICENSE';
                    UPDATE setting_categories SET icon = '🏪', title = '06. Magasins & Boutiques', description = 'Points de vente, horaires et responsables' WHERE code = 'STORES';
                    UPDATE setting_categories SET icon = '🖥️', title = '07. Caisses & Terminaux POS', description = 'Postes d''encaissement, tiroirs et périphériques' WHERE code = 'TERMINALS';
                    UPDATE setting_categories SET icon = '📄', title = '08. Documents & Modèles', description = 'Mise en page factures, devis, BL et mentions' WHERE code = 'DOCUMENTS';
                    UPDATE setting_categories SET icon = '🏷️', title = '09. Taxes & Fiscalité', description = 'Taux de TVA dynamiques et droit de timbre légal' WHERE code = 'TAXES';
                    UPDATE setting_categories SET icon = '💳', title = '10. Modes de Paiement', description = 'Espèces, cartes, chèques, virements et traites' WHERE code = 'PAYMENTS';
                    UPDATE setting_categories SET icon = '🔢', title = '11. Numérotation des Pièces', description = 'Séquences chronologiques, préfixes et reset annuel' WHERE code = 'NUMBERING';
                    UPDATE setting_categories SET icon = '📦', title = '12. Stock & Emplacements', description = 'Stock négatif, seuils d''alerte et valorisation PMP' WHERE code = 'STOCK';
                    UPDATE setting_categories SET icon = '🛒', title = '13. Ventes & Politiques POS', description = 'Remises maximales, vente sans client et tiroir' WHERE code = 'SALES';
                    UPDATE setting_categories SET icon = '🚚', title = '14. Achats & Commandes', description = 'Validation réceptions et contrôle des écarts prix' WHERE code = 'PURCHASES';
                    UPDATE setting_categories SET icon = '👤', title = '15. Clients & Crédits', description = 'Plafond de dette, client par défaut et fidélité' WHERE code = 'CUSTOMERS';
                    UPDATE setting_categories SET icon = '💼', title = '16. Fournisseurs & Délais', description = 'Conditions de règlement et délais d''approvisionnement' WHERE code = 'SUPPLIERS';
                    UPDATE setting_categories SET icon = '🖨️', title = '17. Impression & Tickets', description = 'Imprimantes 80mm, A4 bureau et gabarits' WHERE code = 'PRINTERS';
                    UPDATE setting_categories SET icon = '🔔', title = '18. Notifications & Alertes', description = 'Seuils critiques, péremption et caisse' WHERE code = 'NOTIFICATIONS';
                    UPDATE setting_categories SET icon = '🔄', title = '19. Offline & Synchronisation', description = 'Intervalles, taille de batch et stratégie conflits' WHERE code = 'SYNC';
                    UPDATE setting_categories SET icon = '🔒', title = '20. Sécurité & Authentification', description = 'Complexité mot de passe, verrouillage et délais' WHERE code = 'SECURITY';
                    UPDATE setting_categories SET icon = '📈', title = '21. Audit & Journal d''Événements', description = 'Traçabilité des opérations sensibles non modifiable' WHERE code = 'AUDIT';
                    UPDATE setting_categories SET icon = '💾', title = '22. Sauvegarde & Restauration', description = 'Archives automatiques à la clôture Z et rétention' WHERE code = 'BACKUP';
                    UPDATE setting_categories SET icon = '🎨', title = '23. Apparence & Thèmes', description = 'Mode sombre, couleurs d''accentuation et densité' WHERE code = 'APPEARANCE';
                    UPDATE setting_categories SET icon = '🌐', title = '24. Langues & Régionalisation', description = 'Français / Arabe / Anglais et formats date/monnaie' WHERE code = 'LOCALIZATION';
                    UPDATE setting_categories SET icon = '📊', title = '25. Rapports & Exports', description = 'Périodes par défaut et format des exports CSV/PDF' WHERE code = 'REPORTS';
                    UPDATE setting_categories SET icon = '⚡', title = '26. Feature Flags & Modules', description = 'Activation modulaire des fonctionnalités avancées' WHERE code = 'FEATURES';
                    UPDATE setting_categories SET icon = '☁️', title = '27. API & Intégrations Cloud', description = 'Clés API, passerelles de paiement et webhooks' WHERE code = 'API';
                    UPDATE setting_categories SET icon = '🔧', title = '28. Maintenance Base de Données', description = 'Intégrité SQLite, optimisation VACUUM et cache' WHERE code = 'MAINTENANCE';
                    UPDATE setting_categories SET icon = '⚙️', title = '29. Paramètres Avancés', description = 'Paramètres système, diagnostic réseau et logs' WHERE code = 'ADVANCED';
                    INSERT OR IGNORE INTO setting_categories (id, code, title, description, icon, level, sort_order, is_active) VALUES ('30303030-3030-3030-3030-303030303030', 'KIOSK', '30. Borne Kiosk & Libre-Service', 'Modes de commande, tickets de retrait, PIN et lancement borne autonome', '🖥️', 2, 30, 1);
                    UPDATE setting_categories SET icon = '🖥️', title = '30. Borne Kiosk & Libre-Service', description = 'Modes de commande, tickets de retrait, PIN et lancement borne autonome' WHERE code = 'KIOSK';
                    INSERT OR IGNORE INTO setting_categories (id, code, title, description, icon, level, sort_order, is_active) VALUES 
('32323232-3232-3232-3232-323232323232', 'CUSTOMER_DISPLAY', '32. Ecran Client & Statuts Commande', 'Affichage public, suivi en temps reel, carillon sonore et disparition automatique', '📺', 2, 32, 1);
                    UPDATE setting_categories SET icon = '📺', title = '32. Ecran Client & Statuts Commande', description = 'Affichage public, suivi en temps reel, carillon sonore et disparition automatique' WHERE code = 'CUSTOMER_DISPLAY';
                    INSERT OR IGNORE INTO setting_categories (id, code, title, description, icon, level, sort_order, is_active) VALUES 
('33333333-3333-3333-3333-333333333333', 'BUSINESS_PROFILE', '00. Moteur Métier Adaptatif (15 Secteurs)', 'Sélection du profil métier, modules opérationnels activés et personnalisation sectorielle', '🏢', 1, 0, 1);
                    UPDATE setting_categories SET level = 1, sort_order = 0, title = '00. Moteur Métier Adaptatif (15 Secteurs)', description = 'Sélection du profil métier, modules opérationnels activés et personnalisation sectorielle', icon = '🏢' WHERE code = 'BUSINESS_PROFILE';
                ");
            }
            catch { }

            // 21. Harmonisation Fusionnée des IDs par Défaut (0°)
            // Garantit que les nouvelles bases de données et les tests sont initialisés proprement 
            // avec les identifiants canoniques courts a0000001, a0000002, a0000003
            try
            {
                // Runs on every call. It moves three fixed text user ids to GUID-shaped ids, then
                // points terminals.assigned_user_id from each old id to its new one, and clears
                // assignments equal to 'default' or 'admin'. Once the rows are rewritten nothing
                // matches any more, so later calls change nothing.
                conn.Execute(@"
                    UPDATE users SET id = 'a0000001-0000-0000-0000-000000000001' WHERE id = 'user-walid-caisse';
                    UPDATE users SET id = 'a0000002-0000-0000-0000-000000000002' WHERE id = 'user-hedi-cuisine';
                    UPDATE users SET id = 'a0000003-0000-0000-0000-000000000003' WHERE id = 'user-omar-serveur';
                    UPDATE terminals SET assigned_user_id = 'a0000001-0000-0000-0000-000000000001' WHERE assigned_user_id = 'user-walid-caisse';
                    UPDATE terminals SET assigned_user_id = 'a0000002-0000-0000-0000-000000000002' WHERE assigned_user_id = 'user-hedi-cuisine';
                    UPDATE terminals SET assigned_user_id = 'a0000003-0000-0000-0000-000000000003' WHERE assigned_user_id = 'user-omar-serveur';
                    UPDATE terminals SET assigned_user_id = NULL WHERE assigned_user_id IN ('default', 'admin');
                ");
            }
            catch { }

            // 22. Kiosk & Self-Service Module Settings Seed
            try
            {
                // Looks up the KIOSK category. Step 20 inserts it with INSERT OR IGNORE just
                // before, so on a normal run it already exists when this step reads it.
                string? kioskCatId = conn.ExecuteScalar<string>("SELECT id FROM setting_categories WHERE code = 'KIOSK';");
                if (!string.IsNullOrEmpty(kioskCatId))
                {
                    // Seeds only when the category has no definitions at all. If even one kiosk
                    // definition exists, none of the ten are added, so a key appended to this list
                    // will not reach databases that already have kiosk settings.
                    if (conn.ExecuteScalar<int>("SELECT COUNT(*) FROM setting_definitions WHERE category_id = @catId;", new { catId = kioskCatId }) == 0)
                    {
                        // hex(randomblob(16)) lets SQLite build each id as 32 hex characters,
                        // unlike the dashed .NET GUID strings used elsewhere. data_type is given
                        // as BOOLEAN, STRING or INTEGER text, and defaults are also text, such as
                        // 'true' or '60'. kiosk.admin_pin is the only entry with is_sensitive set
                        // to 1. sort_order follows the list, 1 to 10.
                        conn.Execute(@"
                            INSERT INTO setting_definitions (id, category_id, key, title, description, data_type, default_value, allowed_scopes, is_sensitive, is_read_only, sort_order)
                            VALUES 
                            (hex(randomblob(16)), @catId, 'kiosk.enabled', 'Activer la Borne Kiosk Libre-Service', 'Active ou desactive le module borne tactile autonome', 'BOOLEAN', 'true', 'GLOBAL,COMPANY,STORE,TERMINAL', 0, 0, 1),
                            (hex(randomblob(16)), @catId, 'kiosk.service_mode', 'Modes de Commande Autorisés', 'Modes sélectionnables sur la borne (SUR_PLACE, A_EMPORTER, TOUS)', 'STRING', 'TOUS', 'GLOBAL,COMPANY,STORE,TERMINAL', 0, 0, 2),
                            (hex(randomblob(16)), @catId, 'kiosk.allow_cash', 'Paiement Espèces (au Comptoir)', 'Permet de régler la commande directement au comptoir caisse', 'BOOLEAN', 'true', 'GLOBAL,COMPANY,STORE,TERMINAL', 0, 0, 3),
                            (hex(randomblob(16)), @catId, 'kiosk.allow_tpe', 'Paiement Carte Bancaire / TPE', 'Permet le paiement direct par TPE sur la borne', 'BOOLEAN', 'true', 'GLOBAL,COMPANY,STORE,TERMINAL', 0, 0, 4),
                            (hex(randomblob(16)), @catId, 'kiosk.require_table_number', 'Demande Numéro de Table / Chevalet', 'Oblige le client a saisir son numero de chevalet/table', 'BOOLEAN', 'true', 'GLOBAL,COMPANY,STORE,TERMINAL', 0, 0, 5),
                            (hex(randomblob(16)), @catId, 'kiosk.ticket_auto_print', 'Impression Automatique Ticket & QR', 'Imprime le recu avec numero de commande dès validation', 'BOOLEAN', 'true', 'GLOBAL,COMPANY,STORE,TERMINAL', 0, 0, 6),
                            (hex(randomblob(16)), @catId, 'kiosk.timeout_seconds', 'Délai d''Inactivité (Secondes)', 'Temps avant réinitialisation du panier et retour accueil', 'INTEGER', '60', 'GLOBAL,COMPANY,STORE,TERMINAL', 0, 0, 7),
                            (hex(randomblob(16)), @catId, 'kiosk.admin_pin', 'Code PIN Quitter la Borne', 'Code secret pour déverrouiller et quitter l''interface plein écran', 'STRING', '1234', 'GLOBAL,COMPANY,STORE,TERMINAL', 1, 0, 8),
                            (hex(randomblob(16)), @catId, 'kiosk.welcome_message', 'Message de Bienvenue', 'Texte affiché sur le totem pour inviter le client a commander', 'STRING', 'Bienvenue chez CYLAFEN ! Touchez l''écran pour commander.', 'GLOBAL,COMPANY,STORE,TERMINAL', 0, 0, 9),
                            (hex(randomblob(16)), @catId, 'kiosk.accent_color', 'Couleur Principale Borne', 'Code couleur hexadécimal pour l''habillage des boutons', 'STRING', '#3B82F6', 'GLOBAL,COMPANY,STORE,TERMINAL', 0, 0, 10);
                        ", new { catId = kioskCatId });
                    }
                }
            }
            catch { }

            // 23. Network Multi-Station & Hybrid Orchestration Settings Seed
            try
            {
                // This method never inserts a NETWORK category, so this step does something only
                // when that row was created by other code; otherwise the lookup returns null and
                // nothing happens.
                string? netCatId = conn.ExecuteScalar<string>("SELECT id FROM setting_categories WHERE code = 'NETWORK';");
                if (!string.IsNullOrEmpty(netCatId))
                {
                    // Follows the same rule as the kiosk step: definitions are added only when the
                    // category has none.
                    if (conn.ExecuteScalar<int>("SELECT COUNT(*) FROM setting_definitions WHERE category_id = @catId;", new { catId = netCatId }) == 0)
                    {
                        // Inserts eleven network definitions with text defaults. The station_*_ips
                        // values are comma-separated address lists stored in a STRING setting, and
                        // network.server_port is an INTEGER whose default is stored as text. Ids
                        // come from hex(randomblob(16)).
                        conn.Execute(@"
                            INSERT INTO setting_definitions (id, category_id, key, title, description, data_type, default_value, allowed_scopes, is_sensitive, is_read_only, sort_order)
                            VALUES 
                            (hex(randomblob(16)), @catId, 'network.enabled', 'Mode Réseau Multi-Postes Actif', 'Active le partage de base de données centralisée entre plusieurs terminaux LAN', 'BOOLEAN', 'true', 'GLOBAL,COMPANY,STORE,TERMINAL', 0, 0, 1),
                            (hex(randomblob(16)), @catId, 'network.role', 'Rôle Attribué à ce Terminal', 'Rôle principal du poste local (SERVER, CAISSE, CUISINE, SERVEUR, KIOSK, FLEET, ADMIN)', 'STRING', 'SERVER', 'GLOBAL,COMPANY,STORE,TERMINAL', 0, 0, 2),
                            (hex(randomblob(16)), @catId, 'network.server_ip', 'Adresse IP du Serveur Central', 'IP locale du serveur hébergeant la base SQLite/PostgreSQL maître', 'STRING', '192.168.1.100', 'GLOBAL,COMPANY,STORE,TERMINAL', 0, 0, 3),
                            (hex(randomblob(16)), @catId, 'network.server_port', 'Port Réseau CYLAFEN', 'Port de communication TCP/IP pour les synchronisations en temps réel', 'INTEGER', '5432', 'GLOBAL,COMPANY,STORE,TERMINAL', 0, 0, 4),
                            (hex(randomblob(16)), @catId, 'network.db_name', 'Nom de la Base Centrale', 'Identifiant de la base commune partagée sur le réseau local', 'STRING', 'cylafen_db', 'GLOBAL,COMPANY,STORE,TERMINAL', 0, 0, 5),
                            (hex(randomblob(16)), @catId, 'network.auto_station_detect', 'Routage Automatique par IP Machine', 'Détecte l''IP locale et route l''utilisateur vers son espace dédié au démarrage', 'BOOLEAN', 'true', 'GLOBAL,COMPANY,STORE,TERMINAL', 0, 0, 6),
                            (hex(randomblob(16)), @catId, 'network.station_cafe_ips', 'Adresses IP Espace Café / Comptoir', 'Liste des adresses IP fixes réservées pour l''encaissement comptoir / café', 'STRING', '192.168.1.101', 'GLOBAL,COMPANY,STORE,TERMINAL', 0, 0, 7),
                            (hex(randomblob(16)), @catId, 'network.station_resto_ips', 'Adresses IP Espace Restaurant / Tables', 'Liste des adresses IP fixes pour les terminaux de salle restaurant', 'STRING', '192.168.1.103, 192.168.1.108', 'GLOBAL,COMPANY,STORE,TERMINAL', 0, 0, 8),
                            (hex(randomblob(16)), @catId, 'network.station_kds_ips', 'Adresses IP Écran Cuisine KDS', 'Adresses IP des tablettes ou écrans de préparation en cuisine', 'STRING', '192.168.1.102', 'GLOBAL,COMPANY,STORE,TERMINAL', 0, 0, 9),
                            (hex(randomblob(16)), @catId, 'network.station_kiosk_ips', 'Adresses IP Bornes Libre-Service', 'Adresses IP des totems clients en libre-service autonome', 'STRING', '192.168.1.104', 'GLOBAL,COMPANY,STORE,TERMINAL', 0, 0, 10),
                            (hex(randomblob(16)), @catId, 'network.station_fleet_ips', 'Adresses IP Espace Gestion Flotte', 'Adresses IP du bureau logistique et gestion de parc automobile', 'STRING', '192.168.1.107', 'GLOBAL,COMPANY,STORE,TERMINAL', 0, 0, 11);
                        ", new { catId = netCatId });
                    }
                }
            }
            catch { }

            // 24. Purge des profils fantômes
            try
            {
                // Deletes users whose full name or username contains the listed fragments, matched
                // case-insensitively through LOWER and LIKE. It runs once per database, as the
                // settings marker records, so a user created later with a matching name stays.
                if (conn.ExecuteScalar<int>("SELECT COUNT(*) FROM settings WHERE key = 'ghost_profiles_purged';") == 0)
                {
                    // LIKE with % on both sides matches a fragment anywhere in the value.
                    // full_name is checked against three fragments, two of them alternate
                    // spellings, and username against one.
                    conn.Execute(@"
                        DELETE FROM users 
                        WHERE LOWER(full_name) LIKE '%rafik%' 
                           OR LOWER(full_name) LIKE '%zarouki%' 
                           OR LOWER(full_name) LIKE '%zarrouki%' 
                           OR LOWER(username) LIKE '%rafik%';
                    ");
                    // The marker is written only after the delete succeeds. If the delete throws,
                    // the catch skips the marker and the purge runs again on the next call.
                    conn.Execute("INSERT INTO settings (id, key, value, updated_at) VALUES (@id, 'ghost_profiles_purged', '1', @now);", new { id = Guid.NewGuid().ToString(), now });
                }
            }
            catch { }

            // 26. Seed des Règles de Rétenue à la Source Tunisie (Default Presets)
            try
            {
                // Seeds the presets only when the rules table is empty. catch (Exception) swallows
                // failures just as the empty catches above do, and this is the last step of the
                // method.
                if (conn.ExecuteScalar<int>("SELECT COUNT(*) FROM withholding_tax_rules;") == 0)
                {
                    // Takes its own timestamp for created_at at this point rather than reusing
                    // now.
                    string nowSeed = DateTime.UtcNow.ToString("o");
                    // The eighth element of each tuple is itself a nested tuple, declared without
                    // a name, holding the taxpayer type, supplier type, public-market flag,
                    // priority, legal reference and demo flag, so its fields are read through
                    // p.Item8. Rates are percentages on an HT or TTC base. MARCHANDISES_1000_1 is
                    // the only preset with a minimum amount (1000). MARCHES_PUBLICS_15 is the only
                    // one with public_market set to 1, and NON_RESIDENTS_15 is the only one marked
                    // NON_RESIDENT.
                    var presets = new List<(string Code, string Name, string Category, double Rate, string Base, double MinAmt, string Resident, (string Taxpayer, string Supplier, int PubMarket, int Priority, string LegalRef, int IsDemo))>
                    {
                        ("HONORAIRES_REEL_3", "Honoraires / Personne Morale ou Physique au Réel (3%)", "HONORAIRES", 3.0, "HT", 0.0, "RESIDENT", ("REEL", "ALL", 0, 30, "Art. 52 Code IRPP et IS (Tunisie)", 1)),
                        ("HONORAIRES_FORFAIT_10", "Honoraires / Bénéficiaire au Forfait (10%)", "HONORAIRES", 10.0, "HT", 0.0, "RESIDENT", ("FORFAIT", "ALL", 0, 30, "Art. 52 Code IRPP et IS (Tunisie)", 1)),
                        ("LOYER_IMMEUBLE_10", "Loyers d'immeubles bâtis et non bâtis (10%)", "LOYERS", 10.0, "HT", 0.0, "RESIDENT", ("ALL", "ALL", 0, 30, "Art. 52 Code IRPP et IS (Tunisie)", 1)),
                        ("COMMISSIONS_10", "Commissions, Courtages et Vacations (10%)", "COMMISSIONS", 10.0, "HT", 0.0, "RESIDENT", ("ALL", "ALL", 0, 30, "Art. 52 Code IRPP et IS (Tunisie)", 1)),
                        ("MARCHANDISES_1000_1", "Achats Marchandises & Équipements >= 1 000 DT TTC (1%)", "MARCHANDISES", 1.0, "TTC", 1000.0, "RESIDENT", ("ALL", "ALL", 0, 100, "Loi de Finances Tunisie (Seuil 1000 DT TTC)", 1)),
                        ("MARCHES_PUBLICS_15", "Marchés Publics & Commandes Publiques (1.5%)", "MARCHES_PUBLICS", 1.5, "TTC", 0.0, "RESIDENT", ("ALL", "ALL", 1, 10, "Code de l'IRPP et de l'IS (Tunisie)", 1)),
                        ("NON_RESIDENTS_15", "Rémunérations versées aux Non-Résidents (15%)", "NON_RESIDENTS", 15.0, "HT", 0.0, "NON_RESIDENT", ("ALL", "ALL", 0, 20, "Conventions fiscales & Art. 52 IRPP", 1))
                    };

                    foreach (var p in presets)
                    {
                        // Each preset becomes an active rule with tax_type IRPP_IS, a fixed
                        // effective_from literal, a shared DEMO description, and is_demo_seed
                        // taken from the tuple (1 for every preset). tenant_id is the literal
                        // 'default', not tId. Property names on the anonymous object, such as Code
                        // from p.Code, match the @ parameters. Columns that are not listed, such
                        // as maximum_amount and effective_to, get no value from this insert.
                        conn.Execute(@"INSERT INTO withholding_tax_rules
                            (id, tenant_id, code, name, category, description, tax_type, rate, calculation_base, minimum_amount, resident_status, taxpayer_type, supplier_type, public_market, priority, effective_from, is_active, legal_reference, is_demo_seed, created_at)
                            VALUES (@Id, 'default', @Code, @Name, @Category, @Description, 'IRPP_IS', @Rate, @Base, @MinAmt, @Resident, @Taxpayer, @Supplier, @PublicMarket, @Priority, '2026-01-01', 1, @LegalRef, @IsDemo, @CreatedAt);",
                        new
                        {
                            Id = Guid.NewGuid().ToString(),
                            p.Code,
                            p.Name,
                            p.Category,
                            Description = "Règle préconfigurée Tunisie [DEMO - A valider par comptable/fiscaliste]",
                            Rate = p.Rate,
                            Base = p.Base,
                            MinAmt = p.MinAmt,
                            Resident = p.Resident,
                            Taxpayer = p.Item8.Taxpayer,
                            Supplier = p.Item8.Supplier,
                            PublicMarket = p.Item8.PubMarket,
                            Priority = p.Item8.Priority,
                            LegalRef = p.Item8.LegalRef,
                            IsDemo = p.Item8.IsDemo,
                            CreatedAt = nowSeed
                        });
                    }
                }
            }
            catch (Exception) { }
        }
    }
}
