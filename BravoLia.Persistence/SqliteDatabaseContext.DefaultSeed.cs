/*
 * Fills a fresh SQLite database with startup rows through Dapper on a connection the caller passes
 * in. Terminal devices and meal-card operators are inserted on every call, each only when its own
 * table is empty. Everything after that depends on the tenants table being empty, so a database
 * that already has a tenant gets nothing more. With no tenant, it writes a payment device, the
 * tenant, store and main terminal, units, categories and loyalty tiers, then stops unless the
 * process looks like a test run. In a test run it goes on to demo users, products with a recipe,
 * customers, promotions, suppliers, couriers, orders and an open cash session, carrying generated
 * ids in locals so later rows can point at earlier ones.
 */
using System;
using Microsoft.Data.Sqlite;
using Dapper;

namespace BravoLia.Persistence
{
    public partial class SqliteDatabaseContext
    {
        /// <summary>
        /// The method has two early exits: one when a tenant already exists, and one after the
        /// reference data when the demo-data condition fails. Inserts that reuse another row's id
        /// must stay after the statement that creates that id.
        /// </summary>
        private void SeedDefaultData(SqliteConnection conn)
        {
            // 0. Seed high-level terminal enrollment devices
            try
            {
                // Counts every row in terminals, so the five devices are added only to an empty
                // table and a repeat call adds no duplicates.
                int termCount = conn.ExecuteScalar<int>("SELECT COUNT(*) FROM terminals;");
                if (termCount == 0)
                {
                    // SQLite gives each row a new id of 32 hex characters from 16 random bytes,
                    // not the hyphenated GUID text used elsewhere. All five rows use the fixed
                    // store id that sId holds below. Any exception from the count or the insert is
                    // caught and dropped, so the seeding goes on.
                    conn.Execute(@"
                        INSERT INTO terminals (id, store_id, code, name, device_identifier, terminal_type, is_active)
                        VALUES 
                        (hex(randomblob(16)), '22222222-2222-2222-2222-222222222222', 'POS-01', 'Caisse Principale 01', 'DEV-POS-01', 'POS', 1),
                        (hex(randomblob(16)), '22222222-2222-2222-2222-222222222222', 'POS-02', 'Caisse Secondaire 02', 'DEV-POS-02', 'POS', 1),
                        (hex(randomblob(16)), '22222222-2222-2222-2222-222222222222', 'KIOSK-01', 'Borne Client 01', 'DEV-KIOSK-01', 'KIOSK', 1),
                        (hex(randomblob(16)), '22222222-2222-2222-2222-222222222222', 'KIOSK-02', 'Borne Client 02', 'DEV-KIOSK-02', 'KIOSK', 1),
                        (hex(randomblob(16)), '22222222-2222-2222-2222-222222222222', 'KDS-01', 'Poste Cuisine 01', 'DEV-KDS-01', 'KDS', 1);
                    ");
                }
            }
            catch { }

            // 0.1 Seed basic restaurant card operators (Pluxee, ServiMax, Other)
            int operatorCount = conn.ExecuteScalar<int>("SELECT COUNT(*) FROM restaurant_card_operators;");
            // This block has no try, so an error from the count or the insert reaches the caller.
            // It runs whether or not a tenant exists yet.
            if (operatorCount == 0)
            {
                // A round-trip ISO 8601 UTC timestamp is bound once as @now, so created_at and
                // updated_at are equal on all three operator rows.
                string operatorsNow = DateTime.UtcNow.ToString("o");
                // Fixed ids and the fixed tenant and store ids keep these rows in line with the
                // tenant and store inserted further down, even though this block runs first.
                // Commission is stored as a percent: 2.5 for the first two operators and 2.0 for
                // the third. The first two use TPE integration; the last is MANUAL for both mode
                // and status.
                conn.Execute(@"
                    INSERT INTO restaurant_card_operators (
                        id, tenant_id, store_id, code, name, card_type, color_hex, is_active,
                        integration_mode, integration_status, merchant_id, terminal_id,
                        commission_rate_percent, customer_support_hotline, reconciliation_email,
                        documentation_notes, created_at, updated_at
                    ) VALUES 
                    (
                        '88888888-8888-8888-8888-888888888881',
                        '11111111-1111-1111-1111-111111111111',
                        '22222222-2222-2222-2222-222222222222',
                        'PLUXEE',
                        'Pluxee Tunisie (anciennement Sodexo)',
                        'Carte Repas',
                        '#0284C7',
                        1,
                        'TPE',
                        'READY_FOR_INTEGRATION',
                        'MERCH-PLX-TN',
                        'TPE-001',
                        2.5,
                        '+216 71 188 600',
                        'support@pluxee.tn',
                        'Intégration TPE bancaire SMT standard. Annulations même jour via menu TPE (code 5349).',
                        @now, @now
                    ),
                    (
                        '88888888-8888-8888-8888-888888888882',
                        '11111111-1111-1111-1111-111111111111',
                        '22222222-2222-2222-2222-222222222222',
                        'SERVIMAX',
                        'Up Tunisie / ServiMax',
                        'Carte Repas',
                        '#E11D48',
                        1,
                        'TPE',
                        'READY_FOR_INTEGRATION',
                        'MERCH-SVM-TN',
                        'TPE-002',
                        2.5,
                        '+216 71 848 888',
                        'remboursement@servimax.tn',
                        'Affiliation réseau SMT Tunisie (+6000 commerçants). Règle stricte : aucun rendu de monnaie.',
                        @now, @now
                    ),
                    (
                        '88888888-8888-8888-8888-888888888883',
                        '11111111-1111-1111-1111-111111111111',
                        '22222222-2222-2222-2222-222222222222',
                        'OTHER',
                        'Autre Émetteur / Carte Cadeau',
                        'Carte Repas',
                        '#8B5CF6',
                        1,
                        'MANUAL',
                        'MANUAL',
                        'MERCH-GEN-TN',
                        'TPE-003',
                        2.0,
                        '+216 71 000 000',
                        'contact@emetteur.tn',
                        'Opérateur configurable pour émetteurs indépendants et chèques repas dématérialisés.',
                        @now, @now
                    );", new { now = operatorsNow });
            }

            // 1. Seed Tenant & Store only if empty
            int tenantCount = conn.ExecuteScalar<int>("SELECT COUNT(*) FROM tenants;");
            // This gate covers everything below. A single existing tenant skips the device,
            // tenant, reference and demo inserts.
            if (tenantCount > 0) return;

            // One shared timestamp for the rest of the method, so every created_at, updated_at and
            // start_date written below in one call has the same value.
            string now = DateTime.UtcNow.ToString("o");
            // Use constant UUIDs for demo tenant, store and terminal
            string tId = "11111111-1111-1111-1111-111111111111";
            // This is the same store id that the terminals and operators above already point at.
            string sId = "22222222-2222-2222-2222-222222222222";
            // aId becomes the main terminal's id. It is bound as termId for the payment device's
            // assigned_terminal_id, for the terminal row in the next batch, and for the cash
            // session at the end.
            string aId = "33333333-3333-3333-3333-333333333333";

            int tpeCount = conn.ExecuteScalar<int>("SELECT COUNT(*) FROM tpe_devices;");
            // This only runs when there is no tenant, and it still skips the device if the
            // tpe_devices table already has a row.
            if (tpeCount == 0)
            {
                // One device row with a fresh GUID and status CONNECTED. Both connection_type and
                // protocol_type are set to SIMULATOR, and the network and serial settings are
                // filled with fixed values.
                conn.Execute(@"
                    INSERT INTO tpe_devices (
                        id, tenant_id, store_id, assigned_terminal_id, is_backup_device,
                        internal_code, name, serial_number, brand, model, device_type,
                        firmware_version, provider_name, acquirer_bank, terminal_id_tid,
                        merchant_id_mid, connection_type, ip_address, port, com_port,
                        baud_rate, timeout_seconds, protocol_type, status, is_active,
                        created_at, updated_at
                    ) VALUES (
                        @id, @tId, @sId, @termId, 0,
                        'TPE-001', 'TPE Caisse 01', 'SN-PAX-987654', 'PAX', 'A920', 'Bancaire',
                        'v2.4.1', 'Monétique Tunisie', 'BIAT', 'TID-88421',
                        'MID-9021', 'SIMULATOR', '192.168.1.100', 8080, 'COM3',
                        9600, 60, 'SIMULATOR', 'CONNECTED', 1,
                        @now, @now
                    );
                ", new { id = Guid.NewGuid().ToString(), tId, sId, termId = aId, now });
            }


            // Three statements in one Execute call share one parameter object. The tenant starts
            // with is_configured 0, currency DT, the Africa/Tunis timezone and a dd/MM/yyyy date
            // format. The store gets code MAG-01. The terminal reuses aId, records last_sync_at as
            // now and is marked ACTIVE.
            conn.Execute(@"
                INSERT INTO tenants (id, name, trade_name, tax_number, legal_id, address, city, postal_code, country, phone, email, website, currency, timezone, date_format, number_format, decimal_separator, is_configured, created_at, updated_at)
                VALUES (@tId, 'Mon Entreprise', 'CYLAFEN Store', '', '', '', '', '1000', 'Tunisie', '', '', 'https://www.demo.example', 'DT', 'Africa/Tunis', 'dd/MM/yyyy', 'N3', '.', 0, @now, @now);

                INSERT INTO stores (id, tenant_id, code, name, address, phone, is_active)
                VALUES (@sId, @tId, 'MAG-01', 'Point de Vente Principal', '', '', 1);

                INSERT INTO terminals (id, store_id, code, name, device_identifier, terminal_type, status, has_cash_drawer, has_barcode_scanner, is_active, last_sync_at)
                VALUES (@termId, @sId, 'POS-01', 'Caisse Principale N°1', 'HW-DEVICE-CYLAFEN-MAIN', 'POS', 'ACTIVE', 1, 1, 1, @now);
            ", new { tId, sId, termId = aId, now });

            // 2. Seed units
            string unitPcsId = Guid.NewGuid().ToString();
            // Unit ids are generated before the inserts so products can refer to them. Products
            // below use only the piece and gram units.
            string unitKgId = Guid.NewGuid().ToString();
            string unitGId = Guid.NewGuid().ToString();
            string unitLId = Guid.NewGuid().ToString();

            // Codes are short unit symbols. The piece unit's code 'u' is also copied as unit_code
            // into the order items further down.
            conn.Execute("INSERT INTO units (id, code, name) VALUES (@id, 'u', 'Pièce');", new { id = unitPcsId });
            conn.Execute("INSERT INTO units (id, code, name) VALUES (@id, 'kg', 'Kilogramme');", new { id = unitKgId });
            conn.Execute("INSERT INTO units (id, code, name) VALUES (@id, 'g', 'Gramme');", new { id = unitGId });
            conn.Execute("INSERT INTO units (id, code, name) VALUES (@id, 'l', 'Litre');", new { id = unitLId });

            // 3. Seed Categories
            string catBoissonsId = Guid.NewGuid().ToString();
            // Category ids are held for the product inserts. sort_order runs 1 to 5 in the order
            // written here.
            string catAlimId = Guid.NewGuid().ToString();
            string catSnacksId = Guid.NewGuid().ToString();
            string catRestoId = Guid.NewGuid().ToString();
            string catMatieresId = Guid.NewGuid().ToString();

            conn.Execute("INSERT INTO categories (id, name, color, icon, sort_order) VALUES (@id, 'Boissons & Jus', '#3B82F6', 'Coffee', 1);", new { id = catBoissonsId });
            conn.Execute("INSERT INTO categories (id, name, color, icon, sort_order) VALUES (@id, 'Alimentation & Épicerie', '#10B981', 'ShoppingBag', 2);", new { id = catAlimId });
            conn.Execute("INSERT INTO categories (id, name, color, icon, sort_order) VALUES (@id, 'Snacks & Confiserie', '#F59E0B', 'Cookie', 3);", new { id = catSnacksId });
            conn.Execute("INSERT INTO categories (id, name, color, icon, sort_order) VALUES (@id, 'Restauration & Plats', '#EF4444', 'Utensils', 4);", new { id = catRestoId });
            // Sort order 5 is the raw-materials category, and the four ingredient products in step
            // 5 are filed under it.
            conn.Execute("INSERT INTO categories (id, name, color, icon, sort_order) VALUES (@id, 'Matières Premières (BOM)', '#8B5CF6', 'Layers', 5);", new { id = catMatieresId });

            // 3.1 Seed Loyalty Tiers
            conn.Execute(@"
                INSERT INTO loyalty_tiers (id, name, min_points_required, discount_rate_percent, color, is_active)
                VALUES (@t1, 'BRONZE', 0, 0.0, '#CD7F32', 1);

                INSERT INTO loyalty_tiers (id, name, min_points_required, discount_rate_percent, color, is_active)
                VALUES (@t2, 'SILVER', 100, 3.0, '#C0C0C0', 1);

                INSERT INTO loyalty_tiers (id, name, min_points_required, discount_rate_percent, color, is_active)
                VALUES (@t3, 'GOLD', 300, 5.0, '#FFD700', 1);

                INSERT INTO loyalty_tiers (id, name, min_points_required, discount_rate_percent, color, is_active)
                VALUES (@t4, 'VIP', 500, 10.0, '#9333EA', 1);
            ", new { t1 = Guid.NewGuid().ToString(), t2 = Guid.NewGuid().ToString(), t3 = Guid.NewGuid().ToString(), t4 = Guid.NewGuid().ToString() });

            // Seed demo users, products, and transactions only inside a test runner, unless a clean factory seed is forced
            if (ForceCleanFactorySeed || !(System.AppDomain.CurrentDomain.FriendlyName.Contains("testhost", StringComparison.OrdinalIgnoreCase) || 
                (!string.IsNullOrEmpty(_dbFilePath) && (_dbFilePath.Contains("test", StringComparison.OrdinalIgnoreCase) || _dbFilePath.Contains("Temp", StringComparison.OrdinalIgnoreCase)))))
            {
                // Returning here leaves the tenant, store, terminal, device, units, categories and
                // four loyalty tiers, whose point thresholds are 0, 100, 300 and 500. Demo data
                // comes next only when ForceCleanFactorySeed is false and either the AppDomain
                // friendly name contains "testhost" or the database path contains "test" or "temp"
                // in any case. For example, with the flag false, a file under a Temp folder
                // carries on, but with the flag true the same file stops here.
                return;
            }

            // 4. Seed Users
            string adminUserId = "44444444-4444-4444-4444-444444444444";
            // Fixed user ids. adminUserId is reused as user_id on every order and status history
            // row below, and cashierUserId opens the cash session.
            string cashierUserId = "55555555-5555-5555-5555-555555555555";
            // Both users below are stored with this same password_hash value.
            string pwd = "10000.rA9zH3V4kL8pQ2wX.Y8jKlMnOpQrStUvWxYz0123456789abcdef";

            // Two users under the fixed tenant, with role ids ADMIN and CASHIER.
            conn.Execute(@"
                INSERT INTO users (id, tenant_id, username, full_name, password_hash, pin_code_hash, role_id, is_active, created_at)
                VALUES (@aId, @tId, 'admin', 'Administrateur Système', @pwd, '0000', 'ADMIN', 1, @now);

                INSERT INTO users (id, tenant_id, username, full_name, password_hash, pin_code_hash, role_id, is_active, created_at)
                VALUES (@cId, @tId, 'caissier1', 'Opérateur Caisse', @pwd, '1234', 'CASHIER', 1, @now);
            ", new { aId = adminUserId, cId = cashierUserId, tId, pwd, now });

            // 5. Seed Raw Materials (BOM)
            string ingFarineId = Guid.NewGuid().ToString();
            string ingSauceId = Guid.NewGuid().ToString();
            string ingMozzarellaId = Guid.NewGuid().ToString();
            // Each ingredient id is kept so the recipe items can point at it.
            string ingJambonId = Guid.NewGuid().ToString();

            // The four ingredients go under the raw-materials category with the gram unit, so
            // their prices and stock figures are per gram, for example 0.002 for this first one.
            InsertProduct(conn, ingFarineId, tId, sId, "ING-01", "ING001", "Farine Spéciale Pizza (g)", catMatieresId, unitGId, 0.002m, 0.002m, 0m, "RawMaterial", 50000m, 5000m, 0);
            InsertProduct(conn, ingSauceId, tId, sId, "ING-02", "ING002", "Sauce Tomate Cuisinée (g)", catMatieresId, unitGId, 0.005m, 0.005m, 0m, "RawMaterial", 20000m, 2000m, 0);
            InsertProduct(conn, ingMozzarellaId, tId, sId, "ING-03", "ING003", "Mozzarella Râpée Fraîche (g)", catMatieresId, unitGId, 0.020m, 0.020m, 0m, "RawMaterial", 15000m, 1000m, 0);
            InsertProduct(conn, ingJambonId, tId, sId, "ING-04", "ING004", "Jambon Supérieur Découpé (g)", catMatieresId, unitGId, 0.030m, 0.030m, 0m, "RawMaterial", 10000m, 800m, 0);

            // 6. Seed Composite Product: Pizza Royale Suprême
            string compositeProductId = Guid.NewGuid().ToString();
            // The sellable pizza uses the piece unit, the restaurant category and a 19 tax rate.
            // Its id links the recipe and both demo order items to this product.
            InsertProduct(conn, compositeProductId, tId, sId, "PIZ-01", "61912345001", "Pizza Royale Suprême", catRestoId, unitPcsId, 4.500m, 14.500m, 19m, "Composite", 0m, 0m, 1);

            // Insert BOM Recipe for Pizza Royale Suprême
            string recipeId = Guid.NewGuid().ToString();
            // The recipe row points at the composite product. Each item row below then points at
            // this recipe and at one ingredient.
            conn.Execute("INSERT INTO product_recipes (id, composite_product_id, created_at) VALUES (@rId, @pId, @now);", new { rId = recipeId, pId = compositeProductId, now });

            // Recipe items: Farine (250g), Sauce Tomate (100g), Mozzarella (150g), Jambon (60g)
            conn.Execute("INSERT INTO product_recipe_items (id, recipe_id, ingredient_product_id, quantity, unit_cost) VALUES (@id, @rId, @ingId, 250, 0.002);", new { id = Guid.NewGuid().ToString(), rId = recipeId, ingId = ingFarineId });
            // Quantity is in grams and unit_cost is per gram, matching the ingredient prices
            // above, so a line's cost is quantity × unit_cost: 100 × 0.005 = 0.500.
            conn.Execute("INSERT INTO product_recipe_items (id, recipe_id, ingredient_product_id, quantity, unit_cost) VALUES (@id, @rId, @ingId, 100, 0.005);", new { id = Guid.NewGuid().ToString(), rId = recipeId, ingId = ingSauceId });
            conn.Execute("INSERT INTO product_recipe_items (id, recipe_id, ingredient_product_id, quantity, unit_cost) VALUES (@id, @rId, @ingId, 150, 0.020);", new { id = Guid.NewGuid().ToString(), rId = recipeId, ingId = ingMozzarellaId });
            // The ham line comes to 60 × 0.030 = 1.800, and the mozzarella line above to 150 ×
            // 0.020 = 3.000.
            conn.Execute("INSERT INTO product_recipe_items (id, recipe_id, ingredient_product_id, quantity, unit_cost) VALUES (@id, @rId, @ingId, 60, 0.030);", new { id = Guid.NewGuid().ToString(), rId = recipeId, ingId = ingJambonId });

            // 7. Seed Standard Products
            InsertProduct(conn, Guid.NewGuid().ToString(), tId, sId, "BEV-01", "61912345002", "Coca Cola Canette 33cl", catBoissonsId, unitPcsId, 1.200m, 2.200m, 19m, "Simple", 142m, 20m, 1);
            // Plain sellable products with the piece unit. Tax rates are 19 or 7, and each gets a
            // fresh id that nothing later in this method uses.
            InsertProduct(conn, Guid.NewGuid().ToString(), tId, sId, "BEV-02", "61912345003", "Eau Minérale Safia 1.5L", catBoissonsId, unitPcsId, 0.550m, 0.900m, 7m, "Simple", 210m, 30m, 1);
            InsertProduct(conn, Guid.NewGuid().ToString(), tId, sId, "BEV-03", "61912345004", "Espresso Illy Intense", catBoissonsId, unitPcsId, 0.600m, 2.500m, 19m, "Simple", 500m, 50m, 1);
            InsertProduct(conn, Guid.NewGuid().ToString(), tId, sId, "SNK-01", "61912345005", "Chocolat Maestro Noisette", catSnacksId, unitPcsId, 1.800m, 3.200m, 19m, "Simple", 64m, 15m, 1);
            InsertProduct(conn, Guid.NewGuid().ToString(), tId, sId, "SNK-02", "61912345006", "Sandwich Club Thon Maïs", catSnacksId, unitPcsId, 2.800m, 5.500m, 19m, "Simple", 25m, 5m, 1);
            InsertProduct(conn, Guid.NewGuid().ToString(), tId, sId, "ALM-01", "61912345007", "Croissant Pur Beurre Artisan", catAlimId, unitPcsId, 0.450m, 1.200m, 7m, "Simple", 48m, 10m, 1);

            // 8. Seed Loyalty Rewards
            conn.Execute(@"
                INSERT INTO loyalty_rewards (id, name, points_cost, reward_value_dt, is_active)
                VALUES (@r1, 'Bon d''achat 10 DT', 100, 10.0, 1);

                INSERT INTO loyalty_rewards (id, name, points_cost, reward_value_dt, is_active)
                VALUES (@r2, 'Bon d''achat 25 DT', 200, 25.0, 1);
            ", new { r1 = Guid.NewGuid().ToString(), r2 = Guid.NewGuid().ToString() });

            // 9. Seed Customers (CRM)
            string custWalkInId = Guid.NewGuid().ToString();
            // Customer ids are kept for the orders: c1 for the counter and pickup orders, c2 for
            // the delivery order and c3 for the business order.
            string custVipId = Guid.NewGuid().ToString();
            string custProId = Guid.NewGuid().ToString();

            // Each starting tier name matches the thresholds: 145 points is SILVER (100 to 299)
            // and 320 is GOLD (300 to 499). Only the business customer starts with a debt, 450.0,
            // under a 2000.0 credit limit.
            conn.Execute(@"
                INSERT INTO customers (id, tenant_id, code, name, phone, email, address, tax_id, customer_type, debt_balance, loyalty_points, loyalty_tier_name, max_credit_limit, created_at)
                VALUES (@c1, @tId, 'CLT-001', 'Client Passager Standard', '+216 00 000 000', 'passager@demo.example', 'Comptoir', '', 'PARTICULIER', 0, 0, 'BRONZE', 0, @now);

                INSERT INTO customers (id, tenant_id, code, name, phone, email, address, tax_id, customer_type, debt_balance, loyalty_points, loyalty_tier_name, max_credit_limit, created_at)
                VALUES (@c2, @tId, 'CLT-002', 'Client Fidèle Démo (VIP)', '+216 00 000 001', 'client.fidele@demo.example', 'Quartier Démo 2', '0987654A', 'VIP', 0, 145, 'SILVER', 1000.0, @now);

                INSERT INTO customers (id, tenant_id, code, name, phone, email, address, tax_id, customer_type, debt_balance, loyalty_points, loyalty_tier_name, max_credit_limit, created_at)
                VALUES (@c3, @tId, 'CLT-003', 'Société Alpha Services', '+216 00 000 004', 'contact@alpha-services.example', 'Centre Urbain Nord', '1234567M', 'PROFESSIONNEL', 450.0, 320, 'GOLD', 2000.0, @now);
            ", new { c1 = custWalkInId, c2 = custVipId, c3 = custProId, tId, now });

            // 10. Seed Promotions
            conn.Execute(@"
                INSERT INTO promotions (id, tenant_id, name, description, promo_type, value, min_spend, priority, start_date, end_date, is_active, created_at, updated_at)
                VALUES (@p1, @tId, 'Remise Été 10%', 'Remise de 10% sur tout le panier dès 20 DT d''achat', 'PERCENT', 10.0, 20.0, 1, @now, @exp, 1, @now, @now);

                INSERT INTO promotions (id, tenant_id, name, description, promo_type, value, min_spend, priority, start_date, end_date, is_active, created_at, updated_at)
                VALUES (@p2, @tId, 'Happy Hour Boissons', '5 DT de remise immédiate de 17h à 19h', 'FIXED_AMOUNT', 5.0, 15.0, 2, @now, @exp, 1, @now, @now);
            ", new { p1 = Guid.NewGuid().ToString(), p2 = Guid.NewGuid().ToString(), tId, now, exp = DateTime.UtcNow.AddMonths(3).ToString("o") });

            // 11. Seed Suppliers (Procurement)
            string suppFarineId = Guid.NewGuid().ToString();
            // Supplier ids are bound only in the insert that follows.
            string suppEmballageId = Guid.NewGuid().ToString();

            // The second supplier starts with a balance due of 1250.0, and the first with 0.
            // Payment terms are free text.
            conn.Execute(@"
                INSERT INTO suppliers (id, tenant_id, code, name, contact_person, phone, email, address, payment_terms, balance_due, created_at)
                VALUES (@sup1, @tId, 'FOURN-001', 'Délice Danone Tunisie', 'M. Responsable Commercial', '+216 71 888 999', 'contact@delice.tn', 'Zone Industrielle Charguia 2', '30 jours', 0, @now);

                INSERT INTO suppliers (id, tenant_id, code, name, contact_person, phone, email, address, payment_terms, balance_due, created_at)
                VALUES (@sup2, @tId, 'FOURN-002', 'Minoterie Centrale Farines', 'Mme. Responsable Ventes', '+216 71 333 444', 'sales@minoterie.tn', 'Port de Radès', 'Comptant', 1250.0, @now);
            ", new { sup1 = suppFarineId, sup2 = suppEmballageId, tId, now });

            // 12. Seed Couriers + Deliveries
            string driverAliId = Guid.NewGuid().ToString();
            // Driver ids are generated before the batch so the first delivery can be assigned to
            // drv1.
            string driverMarcId = Guid.NewGuid().ToString();

            // The first delivery names driver drv1 and repeats the driver's name in driver_name.
            // The second supplies neither column, so both take the table's defaults, and it stays
            // in A_PREPARER. Each delivery's order_number text matches one of the first two orders
            // below, but the row holds no order id.
            conn.Execute(@"
                INSERT INTO delivery_drivers (id, tenant_id, name, phone, vehicle, is_available, total_deliveries, is_active, created_at)
                VALUES (@drv1, @tId, 'Livreur Démo A', '+216 00 000 011', 'Scooter Yamaha 125', 1, 48, 1, @now);

                INSERT INTO delivery_drivers (id, tenant_id, name, phone, vehicle, is_available, total_deliveries, is_active, created_at)
                VALUES (@drv2, @tId, 'Livreur Démo B', '+216 00 000 012', 'Partner Fourgon', 1, 112, 1, @now);

                INSERT INTO deliveries (id, tenant_id, delivery_number, order_number, customer_name, customer_phone, delivery_address, driver_id, driver_name, total_amount, status, created_at)
                VALUES (@del1, @tId, 'LIV-2026-000001', 'CMD-2026-000001', 'Client Retrait Démo', '+216 00 000 002', 'Résidence Démo, Apt 4B', @drv1, 'Livreur Démo A', 42.500, 'EN_LIVRAISON', @now);

                INSERT INTO deliveries (id, tenant_id, delivery_number, order_number, customer_name, customer_phone, delivery_address, total_amount, status, created_at)
                VALUES (@del2, @tId, 'LIV-2026-000002', 'CMD-2026-000002', 'Client Livraison Démo', '+216 00 000 003', 'Rue Démo 9', 28.900, 'A_PREPARER', @now);
            ", new { drv1 = driverAliId, drv2 = driverMarcId, del1 = Guid.NewGuid().ToString(), del2 = Guid.NewGuid().ToString(), tId, now });

            // 13. Seed Orders & History
            string order1Id = Guid.NewGuid().ToString();
            // Order ids are reused by the items and history batch. Only o1 and o2 get an item and
            // a status change. Each item's tax_amount is total_line × 19%, for example 2 × 14.500
            // = 29.000 and 29.000 × 0.19 = 5.510.
            string order2Id = Guid.NewGuid().ToString();
            string order3Id = Guid.NewGuid().ToString();
            string order4Id = Guid.NewGuid().ToString();

            // Each total is sub_total minus discount, plus 19% tax on that, plus the delivery fee.
            // Order 1 is 38.000 + 7.220 + 5.000 = 50.220. Order 3 is 120.000 − 10.0 = 110.000,
            // taxed at 20.900, giving 130.900. Paid orders have paid_amount equal to the total and
            // unpaid ones 0.0. Only the finished counter order sets completed_at, and only the
            // delivery order sets preparation_started_at and an address. The cash session after
            // this opens with 150.0 on terminal aId for the cashier.
            conn.Execute(@"
                INSERT INTO orders (id, tenant_id, store_id, order_number, order_type, customer_id, customer_name, customer_phone, customer_email, sub_total, discount_total, tax_amount, delivery_fee, total_amount, paid_amount, status, payment_status, payment_method, delivery_status, delivery_address, user_id, user_name, created_at, confirmed_at, preparation_started_at)
                VALUES (@o1, @tId, @sId, 'CMD-2026-000001', 'LIVRAISON', @c2, 'Client Fidèle Démo (VIP)', '+216 00 000 001', 'client.fidele@demo.example', 38.000, 0.0, 7.220, 5.000, 50.220, 0.0, 'EN_PREPARATION', 'NON_PAYE', 'LIVRAISON', 'A_PREPARER', 'Quartier Démo 2, Villa 12', @adminId, 'Administrateur', @now, @now, @now);

                INSERT INTO orders (id, tenant_id, store_id, order_number, order_type, customer_id, customer_name, customer_phone, customer_email, sub_total, discount_total, tax_amount, delivery_fee, total_amount, paid_amount, status, payment_status, payment_method, delivery_status, user_id, user_name, created_at, confirmed_at)
                VALUES (@o2, @tId, @sId, 'CMD-2026-000002', 'RETRAIT_MAGASIN', @c1, 'Client Retrait Démo', '+216 00 000 002', 'client.retrait@demo.example', 24.300, 0.0, 4.617, 0.0, 28.917, 28.917, 'PRETE', 'PAYE', 'CARTE', 'AUCUNE', @adminId, 'Administrateur', @now, @now);

                INSERT INTO orders (id, tenant_id, store_id, order_number, order_type, customer_id, customer_name, customer_phone, customer_email, sub_total, discount_total, tax_amount, delivery_fee, total_amount, paid_amount, status, payment_status, payment_method, delivery_status, user_id, user_name, created_at, confirmed_at)
                VALUES (@o3, @tId, @sId, 'CMD-2026-000003', 'COMMANDE_CLIENT', @c3, 'Société Alpha Services', '+216 00 000 004', 'contact@alpha-services.example', 120.000, 10.0, 20.900, 0.0, 130.900, 0.0, 'CONFIRMEE', 'NON_PAYE', 'VIREMENT', 'AUCUNE', @adminId, 'Administrateur', @now, @now);

                INSERT INTO orders (id, tenant_id, store_id, order_number, order_type, customer_id, customer_name, customer_phone, customer_email, sub_total, discount_total, tax_amount, delivery_fee, total_amount, paid_amount, status, payment_status, payment_method, delivery_status, user_id, user_name, created_at, confirmed_at, completed_at)
                VALUES (@o4, @tId, @sId, 'CMD-2026-000004', 'COMPTOIR', @c1, 'Client Comptoir', '+216 00 000 000', '', 15.000, 0.0, 2.850, 0.0, 17.850, 17.850, 'TERMINEE', 'PAYE', 'ESPECES', 'AUCUNE', @adminId, 'Administrateur', @now, @now, @now);
            ", new { o1 = order1Id, o2 = order2Id, o3 = order3Id, o4 = order4Id, tId, sId, c2 = custVipId, c1 = custWalkInId, c3 = custProId, adminId = adminUserId, now });

            // Seed Order Items & Status History
            conn.Execute(@"
                INSERT INTO order_items (id, order_id, product_id, sku, barcode, product_name, unit_code, quantity, unit_price, discount_amount, tax_rate, tax_amount, total_line)
                VALUES (@id1, @o1, @pPizza, 'PIZ-01', '61912345001', 'Pizza Royale Suprême', 'u', 2, 14.500, 0, 19, 5.510, 29.000);

                INSERT INTO order_items (id, order_id, product_id, sku, barcode, product_name, unit_code, quantity, unit_price, discount_amount, tax_rate, tax_amount, total_line)
                VALUES (@id2, @o2, @pPizza, 'PIZ-01', '61912345001', 'Pizza Royale Suprême', 'u', 1, 14.500, 0, 19, 2.755, 14.500);

                INSERT INTO order_status_history (id, order_id, old_status, new_status, user_id, user_name, notes, created_at)
                VALUES (@h1, @o1, 'CONFIRMEE', 'EN_PREPARATION', @adminId, 'Administrateur', 'Commande passée en cuisine', @now);

                INSERT INTO order_status_history (id, order_id, old_status, new_status, user_id, user_name, notes, created_at)
                VALUES (@h2, @o2, 'EN_PREPARATION', 'PRETE', @adminId, 'Administrateur', 'Commande prête pour retrait client', @now);
            ", new { id1 = Guid.NewGuid().ToString(), id2 = Guid.NewGuid().ToString(), h1 = Guid.NewGuid().ToString(), h2 = Guid.NewGuid().ToString(), o1 = order1Id, o2 = order2Id, pPizza = compositeProductId, adminId = adminUserId, now });

            // 14. Seed Cash Session
            conn.Execute(@"
                INSERT INTO cash_sessions (id, terminal_id, user_id, opening_amount, opening_at, status)
                VALUES (@id, @termId, @uId, 150.0, @now, 'OPEN');
            ", new { id = Guid.NewGuid().ToString(), termId = aId, uId = cashierUserId, now });
        }
    }
}
