/*
 * Builds the local SQLite schema at startup and then runs the follow-up schema and seeding steps
 * in a fixed order. One large SQL batch creates every core table and index with IF NOT EXISTS.
 * InitializeDatabase then hands the same connection to ApplyDynamicMigrations,
 * InitializeFleetSchema, SeedDefaultData and SeedSettingsAndRolesData. Because each CREATE
 * statement is skipped when its object already exists, the batch can run on every start. It leaves
 * an existing database's tables exactly as they are, so a column added to a definition here only
 * appears in newly created databases. Dapper supplies the Execute extension on the connection, and
 * Microsoft.Data.Sqlite supplies the connection type.
 */
using Dapper;
using Microsoft.Data.Sqlite;

namespace BravoLia.Persistence
{
    public partial class SqliteDatabaseContext
    {
        /// <summary>
        /// Ensures schemas and auto-migrations are applied at application startup.
        /// </summary>
        public void InitializeDatabase()
        {
            // One connection is shared by the batch and by every later step, and "using var"
            // disposes it only when the method returns. If CreateConnection hands it back closed,
            // Dapper's Execute opens it for the call and closes it again. Keep the steps below
            // inside this method so they run on this same connection.
            using var conn = CreateConnection();

            var sql = @"
                -- 1. Core Structure
                CREATE TABLE IF NOT EXISTS tenants (
                    id TEXT PRIMARY KEY,
                    name TEXT NOT NULL,
                    tax_number TEXT NOT NULL,
                    address TEXT NOT NULL,
                    phone TEXT NOT NULL,
                    email TEXT NOT NULL,
                    currency TEXT NOT NULL DEFAULT 'DT',
                    created_at TEXT NOT NULL,
                    updated_at TEXT NOT NULL
                );

                CREATE TABLE IF NOT EXISTS stores (
                    id TEXT PRIMARY KEY,
                    tenant_id TEXT NOT NULL,
                    name TEXT NOT NULL,
                    address TEXT NOT NULL,
                    phone TEXT NOT NULL,
                    is_active INTEGER NOT NULL DEFAULT 1,
                    FOREIGN KEY (tenant_id) REFERENCES tenants(id)
                );

                CREATE TABLE IF NOT EXISTS terminals (
                    id TEXT PRIMARY KEY,
                    store_id TEXT NOT NULL,
                    code TEXT NOT NULL UNIQUE,
                    name TEXT NOT NULL,
                    device_identifier TEXT NOT NULL,
                    is_active INTEGER NOT NULL DEFAULT 1,
                    last_sync_at TEXT,
                    FOREIGN KEY (store_id) REFERENCES stores(id)
                );

                CREATE TABLE IF NOT EXISTS users (
                    id TEXT PRIMARY KEY,
                    tenant_id TEXT NOT NULL,
                    username TEXT NOT NULL UNIQUE,
                    full_name TEXT NOT NULL,
                    password_hash TEXT NOT NULL,
                    pin_code_hash TEXT NOT NULL,
                    role_id TEXT NOT NULL,
                    is_active INTEGER NOT NULL DEFAULT 1,
                    created_at TEXT NOT NULL,
                    FOREIGN KEY (tenant_id) REFERENCES tenants(id)
                );

                CREATE TABLE IF NOT EXISTS licenses (
                    id TEXT PRIMARY KEY,
                    tenant_id TEXT NOT NULL,
                    store_id TEXT NOT NULL,
                    terminal_id TEXT NOT NULL,
                    license_key TEXT NOT NULL,
                    token_payload_encrypted TEXT NOT NULL,
                    device_id_hash TEXT NOT NULL,
                    issued_at TEXT NOT NULL,
                    expires_at TEXT NOT NULL,
                    offline_grace_days INTEGER NOT NULL DEFAULT 30,
                    last_server_contact_utc TEXT NOT NULL,
                    status TEXT NOT NULL DEFAULT 'ACTIVE',
                    FOREIGN KEY (tenant_id) REFERENCES tenants(id),
                    FOREIGN KEY (store_id) REFERENCES stores(id),
                    FOREIGN KEY (terminal_id) REFERENCES terminals(id)
                );

                -- 2. Catalog & BOM Recipes
                CREATE TABLE IF NOT EXISTS categories (
                    id TEXT PRIMARY KEY,
                    name TEXT NOT NULL,
                    color TEXT NOT NULL,
                    icon TEXT NOT NULL,
                    sort_order INTEGER NOT NULL DEFAULT 0,
                    is_active INTEGER NOT NULL DEFAULT 1,
                    code TEXT,
                    description TEXT,
                    parent_id TEXT,
                    image_url TEXT
                );

                CREATE TABLE IF NOT EXISTS menu_role_visibility (
                    id TEXT PRIMARY KEY,
                    tenant_id TEXT NOT NULL,
                    role_code TEXT NOT NULL,
                    menu_key TEXT NOT NULL,
                    is_visible INTEGER NOT NULL DEFAULT 1,
                    updated_at TEXT,
                    UNIQUE(tenant_id, role_code, menu_key)
                );

                CREATE TABLE IF NOT EXISTS units (
                    id TEXT PRIMARY KEY,
                    code TEXT NOT NULL UNIQUE,
                    name TEXT NOT NULL
                );

                CREATE TABLE IF NOT EXISTS products (
                    id TEXT PRIMARY KEY,
                    tenant_id TEXT NOT NULL,
                    sku TEXT NOT NULL,
                    barcode TEXT NOT NULL,
                    name TEXT NOT NULL,
                    description TEXT,
                    category_id TEXT NOT NULL,
                    brand_id TEXT,
                    unit_id TEXT NOT NULL,
                    purchase_price REAL NOT NULL DEFAULT 0.0,
                    selling_price REAL NOT NULL DEFAULT 0.0,
                    tax_rate REAL NOT NULL DEFAULT 19.0,
                    product_type TEXT NOT NULL DEFAULT 'Simple',
                    track_stock INTEGER NOT NULL DEFAULT 1,
                    allow_negative_stock INTEGER NOT NULL DEFAULT 0,
                    is_active INTEGER NOT NULL DEFAULT 1,
                    image_url TEXT,
                    is_favorite INTEGER NOT NULL DEFAULT 0,
                    created_at TEXT NOT NULL,
                    updated_at TEXT NOT NULL,
                    FOREIGN KEY (tenant_id) REFERENCES tenants(id),
                    FOREIGN KEY (category_id) REFERENCES categories(id),
                    FOREIGN KEY (unit_id) REFERENCES units(id)
                );

                CREATE INDEX IF NOT EXISTS idx_products_barcode ON products(barcode);
                CREATE INDEX IF NOT EXISTS idx_products_sku ON products(sku);

                CREATE TABLE IF NOT EXISTS brands (
                    id TEXT PRIMARY KEY,
                    tenant_id TEXT NOT NULL DEFAULT '11111111-1111-1111-1111-111111111111',
                    code TEXT NOT NULL,
                    name TEXT NOT NULL,
                    logo_url TEXT,
                    description TEXT,
                    website TEXT,
                    country TEXT NOT NULL DEFAULT 'Tunisie',
                    is_active INTEGER NOT NULL DEFAULT 1,
                    created_at TEXT NOT NULL
                );

                CREATE TABLE IF NOT EXISTS product_recipes (
                    id TEXT PRIMARY KEY,
                    composite_product_id TEXT NOT NULL UNIQUE,
                    version INTEGER NOT NULL DEFAULT 1,
                    yield_quantity REAL NOT NULL DEFAULT 1.0,
                    preparation_time_minutes REAL NOT NULL DEFAULT 15.0,
                    loss_percent REAL NOT NULL DEFAULT 0.0,
                    estimated_unit_cost REAL NOT NULL DEFAULT 0.0,
                    notes TEXT,
                    created_at TEXT NOT NULL,
                    FOREIGN KEY (composite_product_id) REFERENCES products(id)
                );

                CREATE TABLE IF NOT EXISTS product_recipe_items (
                    id TEXT PRIMARY KEY,
                    recipe_id TEXT NOT NULL,
                    ingredient_product_id TEXT NOT NULL,
                    quantity REAL NOT NULL,
                    unit_cost REAL NOT NULL DEFAULT 0.0,
                    loss_percent REAL NOT NULL DEFAULT 0.0,
                    notes TEXT,
                    FOREIGN KEY (recipe_id) REFERENCES product_recipes(id) ON DELETE CASCADE,
                    FOREIGN KEY (ingredient_product_id) REFERENCES products(id)
                );

                CREATE TABLE IF NOT EXISTS pack_items (
                    id TEXT PRIMARY KEY,
                    pack_product_id TEXT NOT NULL,
                    component_product_id TEXT NOT NULL,
                    quantity REAL NOT NULL DEFAULT 1.0,
                    unit_selling_price REAL NOT NULL DEFAULT 0.0,
                    FOREIGN KEY (pack_product_id) REFERENCES products(id) ON DELETE CASCADE,
                    FOREIGN KEY (component_product_id) REFERENCES products(id)
                );

                CREATE TABLE IF NOT EXISTS fabrication_orders (
                    id TEXT PRIMARY KEY,
                    order_number TEXT NOT NULL UNIQUE,
                    tenant_id TEXT NOT NULL,
                    store_id TEXT NOT NULL,
                    composite_product_id TEXT NOT NULL,
                    target_quantity REAL NOT NULL,
                    produced_quantity REAL NOT NULL,
                    total_cost REAL NOT NULL DEFAULT 0.0,
                    status TEXT NOT NULL DEFAULT 'COMPLETED',
                    notes TEXT,
                    user_id TEXT,
                    created_at TEXT NOT NULL,
                    FOREIGN KEY (tenant_id) REFERENCES tenants(id),
                    FOREIGN KEY (store_id) REFERENCES stores(id),
                    FOREIGN KEY (composite_product_id) REFERENCES products(id)
                );

                CREATE TABLE IF NOT EXISTS fabrication_order_items (
                    id TEXT PRIMARY KEY,
                    fabrication_order_id TEXT NOT NULL,
                    ingredient_product_id TEXT NOT NULL,
                    quantity_required REAL NOT NULL,
                    quantity_consumed REAL NOT NULL,
                    unit_cost REAL NOT NULL DEFAULT 0.0,
                    total_cost REAL NOT NULL DEFAULT 0.0,
                    FOREIGN KEY (fabrication_order_id) REFERENCES fabrication_orders(id) ON DELETE CASCADE,
                    FOREIGN KEY (ingredient_product_id) REFERENCES products(id)
                );

                -- 3. Stocks & Movements (10 Types)
                CREATE TABLE IF NOT EXISTS stocks (
                    id TEXT PRIMARY KEY,
                    store_id TEXT NOT NULL,
                    product_id TEXT NOT NULL,
                    current_quantity REAL NOT NULL DEFAULT 0.0,
                    min_quantity REAL NOT NULL DEFAULT 5.0,
                    max_quantity REAL NOT NULL DEFAULT 1000.0,
                    pmp_cost REAL NOT NULL DEFAULT 0.0,
                    updated_at TEXT NOT NULL,
                    UNIQUE(store_id, product_id),
                    FOREIGN KEY (store_id) REFERENCES stores(id),
                    FOREIGN KEY (product_id) REFERENCES products(id)
                );

                CREATE TABLE IF NOT EXISTS stock_movements (
                    id TEXT PRIMARY KEY,
                    product_id TEXT NOT NULL,
                    store_id TEXT NOT NULL,
                    warehouse_id TEXT,
                    type TEXT NOT NULL,
                    quantity REAL NOT NULL,
                    unit_cost REAL NOT NULL DEFAULT 0.0,
                    reference_type TEXT NOT NULL,
                    reference_id TEXT NOT NULL,
                    notes TEXT,
                    user_id TEXT DEFAULT '00000000-0000-0000-0000-000000000000',
                    created_at TEXT NOT NULL,
                    FOREIGN KEY (product_id) REFERENCES products(id),
                    FOREIGN KEY (store_id) REFERENCES stores(id),
                    FOREIGN KEY (user_id) REFERENCES users(id)
                );

                CREATE INDEX IF NOT EXISTS idx_stock_movements_prod ON stock_movements(product_id);

                -- 4. Sessions, Cash Movements, Expenses & Bank Deposits
                CREATE TABLE IF NOT EXISTS cash_sessions (
                    id TEXT PRIMARY KEY,
                    session_number TEXT NOT NULL DEFAULT '',
                    tenant_id TEXT NOT NULL DEFAULT '11111111-1111-1111-1111-111111111111',
                    store_id TEXT NOT NULL DEFAULT '22222222-2222-2222-2222-222222222222',
                    terminal_id TEXT NOT NULL,
                    cash_register_id TEXT,
                    user_id TEXT NOT NULL,
                    opening_amount REAL NOT NULL,
                    opening_at TEXT NOT NULL,
                    closing_amount REAL,
                    expected_amount REAL,
                    difference REAL,
                    variance_reason TEXT,
                    closed_at TEXT,
                    status TEXT NOT NULL DEFAULT 'OPEN',
                    currency TEXT NOT NULL DEFAULT 'DT',
                    last_movement_at TEXT,
                    report_x_data_json TEXT,
                    report_z_data_json TEXT,
                    closed_by_user_id TEXT,
                    forced_closed_reason TEXT,
                    manager_approval_id TEXT,
                    FOREIGN KEY (terminal_id) REFERENCES terminals(id),
                    FOREIGN KEY (user_id) REFERENCES users(id)
                );

                CREATE INDEX IF NOT EXISTS idx_cash_sessions_term ON cash_sessions(terminal_id, status);

                CREATE TABLE IF NOT EXISTS cash_movements (
                    id TEXT PRIMARY KEY,
                    movement_number TEXT NOT NULL DEFAULT '',
                    tenant_id TEXT NOT NULL DEFAULT '11111111-1111-1111-1111-111111111111',
                    store_id TEXT NOT NULL DEFAULT '22222222-2222-2222-2222-222222222222',
                    terminal_id TEXT NOT NULL DEFAULT '33333333-3333-3333-3333-333333333333',
                    session_id TEXT NOT NULL,
                    type TEXT NOT NULL,
                    direction TEXT NOT NULL DEFAULT 'OUT',
                    amount REAL NOT NULL,
                    currency TEXT NOT NULL DEFAULT 'DT',
                    payment_method TEXT NOT NULL DEFAULT 'CASH',
                    reference_type TEXT NOT NULL DEFAULT 'MANUAL',
                    reference_id TEXT,
                    document_number TEXT,
                    reason TEXT NOT NULL,
                    beneficiary TEXT,
                    receipt_number TEXT,
                    status TEXT NOT NULL DEFAULT 'ACTIVE',
                    user_id TEXT DEFAULT '00000000-0000-0000-0000-000000000000',
                    created_at TEXT NOT NULL,
                    FOREIGN KEY (session_id) REFERENCES cash_sessions(id),
                    FOREIGN KEY (user_id) REFERENCES users(id)
                );

                CREATE INDEX IF NOT EXISTS idx_cash_movements_sess ON cash_movements(session_id);

                CREATE TABLE IF NOT EXISTS expense_categories (
                    id TEXT PRIMARY KEY,
                    tenant_id TEXT NOT NULL DEFAULT '11111111-1111-1111-1111-111111111111',
                    code TEXT NOT NULL UNIQUE,
                    name TEXT NOT NULL,
                    description TEXT,
                    max_allowed_without_approval REAL NOT NULL DEFAULT 50.0,
                    is_active INTEGER NOT NULL DEFAULT 1,
                    created_at TEXT NOT NULL
                );

                CREATE TABLE IF NOT EXISTS expenses (
                    id TEXT PRIMARY KEY,
                    expense_number TEXT NOT NULL UNIQUE,
                    tenant_id TEXT NOT NULL DEFAULT '11111111-1111-1111-1111-111111111111',
                    store_id TEXT NOT NULL DEFAULT '22222222-2222-2222-2222-222222222222',
                    terminal_id TEXT NOT NULL DEFAULT '33333333-3333-3333-3333-333333333333',
                    session_id TEXT NOT NULL,
                    category_id TEXT NOT NULL,
                    category_name TEXT NOT NULL,
                    amount REAL NOT NULL,
                    currency TEXT NOT NULL DEFAULT 'DT',
                    beneficiary TEXT NOT NULL,
                    description TEXT NOT NULL,
                    receipt_number TEXT,
                    receipt_path TEXT,
                    status TEXT NOT NULL DEFAULT 'PAID',
                    approved_by_user_id TEXT,
                    approved_at TEXT,
                    user_id TEXT DEFAULT '00000000-0000-0000-0000-000000000000',
                    created_at TEXT NOT NULL,
                    FOREIGN KEY (session_id) REFERENCES cash_sessions(id),
                    FOREIGN KEY (category_id) REFERENCES expense_categories(id),
                    FOREIGN KEY (user_id) REFERENCES users(id)
                );

                CREATE TABLE IF NOT EXISTS bank_deposits (
                    id TEXT PRIMARY KEY,
                    deposit_number TEXT NOT NULL DEFAULT '',
                    tenant_id TEXT NOT NULL DEFAULT '11111111-1111-1111-1111-111111111111',
                    store_id TEXT NOT NULL DEFAULT '22222222-2222-2222-2222-222222222222',
                    terminal_id TEXT NOT NULL,
                    session_id TEXT NOT NULL DEFAULT '',
                    bank_name TEXT NOT NULL,
                    account_number TEXT NOT NULL DEFAULT '',
                    reference_slip TEXT NOT NULL,
                    amount REAL NOT NULL,
                    currency TEXT NOT NULL DEFAULT 'DT',
                    payment_nature TEXT NOT NULL DEFAULT 'ESPECES',
                    notes TEXT,
                    status TEXT NOT NULL DEFAULT 'VALIDATED',
                    user_id TEXT NOT NULL,
                    created_at TEXT NOT NULL
                );

                CREATE TABLE IF NOT EXISTS suspended_sales (
                    id TEXT PRIMARY KEY,
                    reference_number TEXT NOT NULL UNIQUE,
                    tenant_id TEXT NOT NULL DEFAULT '11111111-1111-1111-1111-111111111111',
                    store_id TEXT NOT NULL DEFAULT '22222222-2222-2222-2222-222222222222',
                    terminal_id TEXT NOT NULL,
                    session_id TEXT NOT NULL,
                    customer_id TEXT,
                    customer_name TEXT NOT NULL DEFAULT 'Client Comptoir',
                    total_amount REAL NOT NULL,
                    items_payload_json TEXT NOT NULL,
                    notes TEXT,
                    user_id TEXT NOT NULL,
                    created_at TEXT NOT NULL
                );

                CREATE TABLE IF NOT EXISTS approval_requests (
                    id TEXT PRIMARY KEY,
                    tenant_id TEXT NOT NULL DEFAULT '11111111-1111-1111-1111-111111111111',
                    store_id TEXT NOT NULL DEFAULT '22222222-2222-2222-2222-222222222222',
                    terminal_id TEXT NOT NULL,
                    session_id TEXT NOT NULL,
                    action_type TEXT NOT NULL,
                    description TEXT NOT NULL,
                    old_value TEXT,
                    new_value TEXT,
                    amount REAL,
                    requested_by_user_id TEXT NOT NULL,
                    approved_by_user_id TEXT,
                    status TEXT NOT NULL DEFAULT 'PENDING',
                    manager_comment TEXT,
                    created_at TEXT NOT NULL,
                    responded_at TEXT
                );

                CREATE TABLE IF NOT EXISTS table_transfer_logs (
                    id TEXT PRIMARY KEY,
                    store_id TEXT NOT NULL,
                    old_table_id TEXT NOT NULL,
                    old_table_number TEXT NOT NULL,
                    new_table_id TEXT NOT NULL,
                    new_table_number TEXT NOT NULL,
                    order_id TEXT,
                    waiter_id TEXT NOT NULL,
                    waiter_name TEXT NOT NULL,
                    reason TEXT,
                    transferred_at TEXT NOT NULL
                );

                CREATE TABLE IF NOT EXISTS table_merge_logs (
                    id TEXT PRIMARY KEY,
                    store_id TEXT NOT NULL,
                    primary_table_id TEXT NOT NULL,
                    primary_table_number TEXT NOT NULL,
                    merged_table_id TEXT NOT NULL,
                    merged_table_number TEXT NOT NULL,
                    primary_order_id TEXT NOT NULL,
                    merged_order_id TEXT NOT NULL,
                    waiter_name TEXT NOT NULL,
                    merged_at TEXT NOT NULL
                );

                CREATE TABLE IF NOT EXISTS kitchen_station_configs (
                    id TEXT PRIMARY KEY,
                    store_id TEXT NOT NULL,
                    code TEXT NOT NULL UNIQUE,
                    name TEXT NOT NULL,
                    color TEXT NOT NULL DEFAULT '#EF4444',
                    assigned_printer_id TEXT,
                    is_active INTEGER NOT NULL DEFAULT 1
                );


                -- 5. Sales & Payments
                CREATE TABLE IF NOT EXISTS sales (
                    id TEXT PRIMARY KEY,
                    tenant_id TEXT NOT NULL,
                    store_id TEXT NOT NULL,
                    terminal_id TEXT NOT NULL,
                    session_id TEXT NOT NULL,
                    document_number TEXT NOT NULL UNIQUE,
                    customer_id TEXT,
                    user_id TEXT NOT NULL,
                    sub_total REAL NOT NULL,
                    discount_total REAL NOT NULL DEFAULT 0.0,
                    tax_total REAL NOT NULL DEFAULT 0.0,
                    total_amount REAL NOT NULL,
                    paid_amount REAL NOT NULL,
                    change_amount REAL NOT NULL DEFAULT 0.0,
                    status TEXT NOT NULL DEFAULT 'COMPLETED',
                    created_at TEXT NOT NULL,
                    FOREIGN KEY (tenant_id) REFERENCES tenants(id),
                    FOREIGN KEY (store_id) REFERENCES stores(id),
                    FOREIGN KEY (terminal_id) REFERENCES terminals(id),
                    FOREIGN KEY (session_id) REFERENCES cash_sessions(id),
                    FOREIGN KEY (user_id) REFERENCES users(id)
                );

                CREATE INDEX IF NOT EXISTS idx_sales_created ON sales(created_at);

                CREATE TABLE IF NOT EXISTS sale_items (
                    id TEXT PRIMARY KEY,
                    sale_id TEXT NOT NULL,
                    product_id TEXT NOT NULL,
                    product_name TEXT NOT NULL,
                    product_barcode TEXT NOT NULL,
                    quantity REAL NOT NULL,
                    unit_price REAL NOT NULL,
                    discount_amount REAL NOT NULL DEFAULT 0.0,
                    tax_rate REAL NOT NULL,
                    tax_amount REAL NOT NULL,
                    total_line REAL NOT NULL,
                    unit_cost_pmp REAL NOT NULL DEFAULT 0.0,
                    FOREIGN KEY (sale_id) REFERENCES sales(id) ON DELETE CASCADE,
                    FOREIGN KEY (product_id) REFERENCES products(id)
                );

                CREATE TABLE IF NOT EXISTS sale_payments (
                    id TEXT PRIMARY KEY,
                    sale_id TEXT NOT NULL,
                    method TEXT NOT NULL,
                    amount REAL NOT NULL,
                    reference_number TEXT,
                    created_at TEXT NOT NULL,
                    FOREIGN KEY (sale_id) REFERENCES sales(id) ON DELETE CASCADE
                );

                -- 6. Orders (Commandes)
                CREATE TABLE IF NOT EXISTS orders (
                    id TEXT PRIMARY KEY,
                    tenant_id TEXT NOT NULL,
                    store_id TEXT NOT NULL,
                    order_number TEXT NOT NULL UNIQUE,
                    customer_id TEXT,
                    customer_name TEXT NOT NULL,
                    customer_phone TEXT DEFAULT '',
                    sub_total REAL NOT NULL,
                    discount_total REAL NOT NULL DEFAULT 0.0,
                    total_amount REAL NOT NULL,
                    status TEXT NOT NULL DEFAULT 'CONFIRMÉE',
                    notes TEXT,
                    user_id TEXT DEFAULT '00000000-0000-0000-0000-000000000000',
                    created_at TEXT NOT NULL,
                    ready_at TEXT,
                    FOREIGN KEY (tenant_id) REFERENCES tenants(id),
                    FOREIGN KEY (store_id) REFERENCES stores(id)
                );

                CREATE TABLE IF NOT EXISTS order_items (
                    id TEXT PRIMARY KEY,
                    order_id TEXT NOT NULL,
                    product_id TEXT NOT NULL,
                    product_name TEXT NOT NULL,
                    quantity REAL NOT NULL,
                    unit_price REAL NOT NULL,
                    discount_amount REAL NOT NULL DEFAULT 0.0,
                    total_line REAL NOT NULL,
                    notes TEXT,
                    FOREIGN KEY (order_id) REFERENCES orders(id) ON DELETE CASCADE,
                    FOREIGN KEY (product_id) REFERENCES products(id)
                );

                -- 7. Deliveries (Livraisons) & Drivers
                CREATE TABLE IF NOT EXISTS delivery_drivers (
                    id TEXT PRIMARY KEY,
                    tenant_id TEXT NOT NULL,
                    name TEXT NOT NULL,
                    phone TEXT NOT NULL,
                    vehicle TEXT NOT NULL,
                    is_available INTEGER NOT NULL DEFAULT 1,
                    total_deliveries INTEGER NOT NULL DEFAULT 0,
                    is_active INTEGER NOT NULL DEFAULT 1,
                    created_at TEXT NOT NULL
                );

                CREATE TABLE IF NOT EXISTS deliveries (
                    id TEXT PRIMARY KEY,
                    tenant_id TEXT NOT NULL,
                    order_id TEXT,
                    sale_id TEXT,
                    delivery_number TEXT NOT NULL UNIQUE,
                    order_number TEXT NOT NULL,
                    customer_name TEXT NOT NULL,
                    customer_phone TEXT DEFAULT '',
                    delivery_address TEXT NOT NULL,
                    driver_id TEXT,
                    driver_name TEXT,
                    total_amount REAL NOT NULL,
                    status TEXT NOT NULL DEFAULT 'À_PRÉPARER',
                    notes TEXT,
                    created_at TEXT NOT NULL,
                    scheduled_at TEXT,
                    delivered_at TEXT,
                    FOREIGN KEY (driver_id) REFERENCES delivery_drivers(id)
                );

                -- 8. Customers & Loyalty
                CREATE TABLE IF NOT EXISTS customers (
                    id TEXT PRIMARY KEY,
                    tenant_id TEXT NOT NULL,
                    code TEXT NOT NULL UNIQUE,
                    name TEXT NOT NULL,
                    phone TEXT NOT NULL,
                    email TEXT,
                    address TEXT,
                    tax_id TEXT,
                    customer_type TEXT NOT NULL DEFAULT 'PARTICULIER',
                    debt_balance REAL NOT NULL DEFAULT 0.0,
                    loyalty_points INTEGER NOT NULL DEFAULT 0,
                    loyalty_tier_name TEXT NOT NULL DEFAULT 'BRONZE',
                    max_credit_limit REAL NOT NULL DEFAULT 500.0,
                    notes TEXT,
                    is_active INTEGER NOT NULL DEFAULT 1,
                    created_at TEXT NOT NULL,
                    FOREIGN KEY (tenant_id) REFERENCES tenants(id)
                );

                CREATE TABLE IF NOT EXISTS loyalty_tiers (
                    id TEXT PRIMARY KEY,
                    name TEXT NOT NULL UNIQUE,
                    min_points_required INTEGER NOT NULL,
                    discount_rate_percent REAL NOT NULL DEFAULT 0.0,
                    color TEXT NOT NULL DEFAULT '#CD7F32',
                    is_active INTEGER NOT NULL DEFAULT 1
                );

                CREATE TABLE IF NOT EXISTS loyalty_rewards (
                    id TEXT PRIMARY KEY,
                    name TEXT NOT NULL,
                    points_cost INTEGER NOT NULL,
                    reward_value_dt REAL NOT NULL,
                    is_active INTEGER NOT NULL DEFAULT 1
                );

                CREATE TABLE IF NOT EXISTS loyalty_ledgers (
                    id TEXT PRIMARY KEY,
                    customer_id TEXT NOT NULL,
                    sale_id TEXT,
                    points_earned INTEGER NOT NULL DEFAULT 0,
                    points_spent INTEGER NOT NULL DEFAULT 0,
                    reason TEXT NOT NULL,
                    created_at TEXT NOT NULL,
                    FOREIGN KEY (customer_id) REFERENCES customers(id)
                );

                -- 9. Promotions & Commercial Rules
                CREATE TABLE IF NOT EXISTS promotions (
                    id TEXT PRIMARY KEY,
                    tenant_id TEXT NOT NULL,
                    code TEXT NOT NULL DEFAULT '',
                    name TEXT NOT NULL,
                    description TEXT,
                    promo_type TEXT NOT NULL DEFAULT 'PERCENT',
                    value REAL NOT NULL DEFAULT 10.0,
                    min_spend REAL NOT NULL DEFAULT 0.0,
                    min_quantity REAL NOT NULL DEFAULT 1.0,
                    get_quantity_y REAL NOT NULL DEFAULT 0.0,
                    max_discount_amount REAL NOT NULL DEFAULT 0.0,
                    priority INTEGER NOT NULL DEFAULT 1,
                    start_date TEXT NOT NULL,
                    end_date TEXT NOT NULL,
                    start_time TEXT,
                    end_time TEXT,
                    allowed_days_json TEXT,
                    target_type TEXT NOT NULL DEFAULT 'ALL',
                    applicable_categories_json TEXT,
                    applicable_products_json TEXT,
                    applicable_customers_json TEXT,
                    target_customer_group TEXT NOT NULL DEFAULT 'ALL',
                    store_id TEXT,
                    terminal_id TEXT,
                    is_active INTEGER NOT NULL DEFAULT 1,
                    is_automatic INTEGER NOT NULL DEFAULT 1,
                    is_stackable INTEGER NOT NULL DEFAULT 0,
                    requires_code INTEGER NOT NULL DEFAULT 0,
                    usage_limit INTEGER NOT NULL DEFAULT 0,
                    usage_limit_per_customer INTEGER NOT NULL DEFAULT 0,
                      check_stock_available INTEGER NOT NULL DEFAULT 0,
                    times_used INTEGER NOT NULL DEFAULT 0,
                    total_discount_given REAL NOT NULL DEFAULT 0.0,
                    total_revenue_generated REAL NOT NULL DEFAULT 0.0,
                    is_deleted INTEGER NOT NULL DEFAULT 0,
                    deleted_at TEXT,
                    created_at TEXT NOT NULL DEFAULT CURRENT_TIMESTAMP,
                    updated_at TEXT NOT NULL DEFAULT CURRENT_TIMESTAMP
                );

                CREATE TABLE IF NOT EXISTS promotion_usages (
                    id TEXT PRIMARY KEY,
                    tenant_id TEXT NOT NULL,
                    promotion_id TEXT NOT NULL,
                    promotion_name TEXT NOT NULL,
                    promotion_code TEXT,
                    sale_id TEXT,
                    order_id TEXT,
                    customer_id TEXT,
                    customer_name TEXT,
                    user_id TEXT NOT NULL,
                    session_id TEXT,
                    terminal_id TEXT,
                    gross_amount REAL NOT NULL,
                    discount_amount REAL NOT NULL,
                    net_amount REAL NOT NULL,
                    used_at TEXT NOT NULL,
                    FOREIGN KEY (promotion_id) REFERENCES promotions(id)
                );

                CREATE INDEX IF NOT EXISTS idx_promo_usages_promo ON promotion_usages(promotion_id);
                CREATE INDEX IF NOT EXISTS idx_promo_usages_sale ON promotion_usages(sale_id);
                CREATE INDEX IF NOT EXISTS idx_promo_usages_cust ON promotion_usages(customer_id);
                CREATE INDEX IF NOT EXISTS idx_promo_usages_sess ON promotion_usages(session_id);

                -- 10. Suppliers & Purchases
                CREATE TABLE IF NOT EXISTS suppliers (
                    id TEXT PRIMARY KEY,
                    tenant_id TEXT NOT NULL,
                    code TEXT NOT NULL UNIQUE,
                    name TEXT NOT NULL,
                    contact_person TEXT,
                    phone TEXT NOT NULL,
                    email TEXT,
                    address TEXT,
                    tax_number TEXT,
                    payment_terms TEXT DEFAULT '30 jours fin de mois',
                    balance_due REAL NOT NULL DEFAULT 0.0,
                    notes TEXT,
                    is_active INTEGER NOT NULL DEFAULT 1,
                    created_at TEXT NOT NULL
                );

                CREATE TABLE IF NOT EXISTS purchase_orders (
                    id TEXT PRIMARY KEY,
                    tenant_id TEXT NOT NULL,
                    supplier_id TEXT NOT NULL,
                    supplier_name TEXT NOT NULL,
                    document_number TEXT NOT NULL UNIQUE,
                    total_amount REAL NOT NULL,
                    status TEXT NOT NULL DEFAULT 'REÇU',
                    notes TEXT,
                    created_at TEXT NOT NULL,
                    FOREIGN KEY (supplier_id) REFERENCES suppliers(id)
                );

                -- 11. Commercial Cycle (Quotes, BL, Invoices, Credit Notes, Stock Out, Returns, Customer Account)
                CREATE TABLE IF NOT EXISTS quotes (
                    id TEXT PRIMARY KEY,
                    tenant_id TEXT NOT NULL,
                    store_id TEXT NOT NULL,
                    document_number TEXT NOT NULL UNIQUE,
                    customer_id TEXT,
                    customer_name TEXT NOT NULL,
                    sub_total REAL NOT NULL DEFAULT 0.0,
                    discount_total REAL NOT NULL DEFAULT 0.0,
                    tax_total REAL NOT NULL DEFAULT 0.0,
                    total_amount REAL NOT NULL,
                    status TEXT NOT NULL DEFAULT 'BROUILLON',
                    valid_until TEXT NOT NULL,
                    notes TEXT,
                    user_id TEXT NOT NULL,
                    created_at TEXT NOT NULL
                );

                CREATE TABLE IF NOT EXISTS quote_items (
                    id TEXT PRIMARY KEY,
                    quote_id TEXT NOT NULL,
                    product_id TEXT NOT NULL,
                    product_name TEXT NOT NULL,
                    quantity REAL NOT NULL,
                    unit_price REAL NOT NULL,
                    discount_amount REAL NOT NULL DEFAULT 0.0,
                    tax_rate REAL NOT NULL DEFAULT 19.0,
                    total_line REAL NOT NULL,
                    FOREIGN KEY (quote_id) REFERENCES quotes(id) ON DELETE CASCADE
                );

                CREATE TABLE IF NOT EXISTS delivery_notes (
                    id TEXT PRIMARY KEY,
                    tenant_id TEXT NOT NULL,
                    store_id TEXT NOT NULL,
                    quote_id TEXT,
                    document_number TEXT NOT NULL UNIQUE,
                    customer_id TEXT,
                    customer_name TEXT NOT NULL,
                    delivery_address TEXT,
                    driver_name TEXT,
                    sub_total REAL NOT NULL DEFAULT 0.0,
                    tax_total REAL NOT NULL DEFAULT 0.0,
                    total_amount REAL NOT NULL,
                    status TEXT NOT NULL DEFAULT 'EN_PRÉPARATION',
                    shipped_at TEXT,
                    delivered_at TEXT,
                    notes TEXT,
                    user_id TEXT NOT NULL,
                    created_at TEXT NOT NULL
                );

                CREATE TABLE IF NOT EXISTS delivery_note_items (
                    id TEXT PRIMARY KEY,
                    delivery_note_id TEXT NOT NULL,
                    product_id TEXT NOT NULL,
                    product_name TEXT NOT NULL,
                    quantity REAL NOT NULL,
                    unit_price REAL NOT NULL,
                    tax_rate REAL NOT NULL DEFAULT 19.0,
                    total_line REAL NOT NULL,
                    FOREIGN KEY (delivery_note_id) REFERENCES delivery_notes(id) ON DELETE CASCADE
                );

                CREATE TABLE IF NOT EXISTS invoices (
                    id TEXT PRIMARY KEY,
                    tenant_id TEXT NOT NULL,
                    store_id TEXT NOT NULL,
                    quote_id TEXT,
                    delivery_note_id TEXT,
                    document_number TEXT NOT NULL UNIQUE,
                    customer_id TEXT,
                    customer_name TEXT NOT NULL,
                    customer_tax_number TEXT,
                    sub_total REAL NOT NULL DEFAULT 0.0,
                    discount_total REAL NOT NULL DEFAULT 0.0,
                    tax_total REAL NOT NULL DEFAULT 0.0,
                    stamp_tax REAL NOT NULL DEFAULT 1.0,
                    total_amount REAL NOT NULL,
                    paid_amount REAL NOT NULL DEFAULT 0.0,
                    status TEXT NOT NULL DEFAULT 'NON_PAYÉE',
                    due_date TEXT NOT NULL,
                    notes TEXT,
                    user_id TEXT NOT NULL,
                    created_at TEXT NOT NULL
                );

                CREATE TABLE IF NOT EXISTS invoice_items (
                    id TEXT PRIMARY KEY,
                    invoice_id TEXT NOT NULL,
                    product_id TEXT NOT NULL,
                    product_name TEXT NOT NULL,
                    quantity REAL NOT NULL,
                    unit_price REAL NOT NULL,
                    discount_amount REAL NOT NULL DEFAULT 0.0,
                    tax_rate REAL NOT NULL DEFAULT 19.0,
                    tax_amount REAL NOT NULL DEFAULT 0.0,
                    total_line REAL NOT NULL,
                    FOREIGN KEY (invoice_id) REFERENCES invoices(id) ON DELETE CASCADE
                );

                CREATE TABLE IF NOT EXISTS invoice_payments (
                    id TEXT PRIMARY KEY,
                    invoice_id TEXT NOT NULL,
                    method TEXT NOT NULL DEFAULT 'CASH',
                    amount REAL NOT NULL,
                    reference TEXT,
                    payment_date TEXT NOT NULL,
                    user_id TEXT NOT NULL,
                    FOREIGN KEY (invoice_id) REFERENCES invoices(id) ON DELETE CASCADE
                );

                CREATE TABLE IF NOT EXISTS credit_notes (
                    id TEXT PRIMARY KEY,
                    tenant_id TEXT NOT NULL,
                    store_id TEXT NOT NULL,
                    original_invoice_id TEXT,
                    document_number TEXT NOT NULL UNIQUE,
                    customer_id TEXT,
                    customer_name TEXT NOT NULL,
                    sub_total REAL NOT NULL DEFAULT 0.0,
                    tax_total REAL NOT NULL DEFAULT 0.0,
                    total_amount REAL NOT NULL,
                    restock_articles INTEGER NOT NULL DEFAULT 1,
                    status TEXT NOT NULL DEFAULT 'ACTIF',
                    reason TEXT,
                    user_id TEXT NOT NULL,
                    created_at TEXT NOT NULL
                );

                CREATE TABLE IF NOT EXISTS credit_note_items (
                    id TEXT PRIMARY KEY,
                    credit_note_id TEXT NOT NULL,
                    product_id TEXT NOT NULL,
                    product_name TEXT NOT NULL,
                    quantity REAL NOT NULL,
                    unit_price REAL NOT NULL,
                    tax_rate REAL NOT NULL DEFAULT 19.0,
                    total_line REAL NOT NULL,
                    FOREIGN KEY (credit_note_id) REFERENCES credit_notes(id) ON DELETE CASCADE
                );

                CREATE TABLE IF NOT EXISTS sales_orders (
                    id TEXT PRIMARY KEY,
                    tenant_id TEXT NOT NULL,
                    store_id TEXT NOT NULL,
                    quote_id TEXT,
                    document_number TEXT NOT NULL UNIQUE,
                    customer_id TEXT,
                    customer_name TEXT NOT NULL DEFAULT 'Client Passager',
                    customer_tax_number TEXT,
                    sub_total REAL NOT NULL DEFAULT 0.0,
                    discount_total REAL NOT NULL DEFAULT 0.0,
                    tax_total REAL NOT NULL DEFAULT 0.0,
                    total_amount REAL NOT NULL DEFAULT 0.0,
                    status TEXT NOT NULL DEFAULT 'EN_ATTENTE',
                    expected_delivery_date TEXT,
                    delivery_address TEXT,
                    notes TEXT,
                    user_id TEXT NOT NULL,
                    created_at TEXT NOT NULL,
                    updated_at TEXT
                );

                CREATE TABLE IF NOT EXISTS sales_order_items (
                    id TEXT PRIMARY KEY,
                    sales_order_id TEXT NOT NULL,
                    product_id TEXT NOT NULL,
                    product_name TEXT NOT NULL,
                    quantity REAL NOT NULL DEFAULT 1.0,
                    unit_price REAL NOT NULL DEFAULT 0.0,
                    discount_amount REAL NOT NULL DEFAULT 0.0,
                    tax_rate REAL NOT NULL DEFAULT 19.0,
                    total_line REAL NOT NULL DEFAULT 0.0,
                    FOREIGN KEY (sales_order_id) REFERENCES sales_orders(id) ON DELETE CASCADE
                );

                CREATE TABLE IF NOT EXISTS accounting_mappings (
                    id TEXT PRIMARY KEY,
                    tenant_id TEXT NOT NULL UNIQUE,
                    sales_account TEXT NOT NULL DEFAULT '707',
                    sales_service_account TEXT NOT NULL DEFAULT '706',
                    vat_collected_account TEXT NOT NULL DEFAULT '4366',
                    purchase_account TEXT NOT NULL DEFAULT '607',
                    vat_deductible_account TEXT NOT NULL DEFAULT '4367',
                    cash_account TEXT NOT NULL DEFAULT '531',
                    bank_account TEXT NOT NULL DEFAULT '512',
                    customer_account TEXT NOT NULL DEFAULT '411',
                    supplier_account TEXT NOT NULL DEFAULT '401',
                    withholding_tax_account TEXT NOT NULL DEFAULT '432',
                    stamp_tax_account TEXT NOT NULL DEFAULT '4368',
                    updated_at TEXT NOT NULL
                );

                CREATE TABLE IF NOT EXISTS accounting_journal_entries (
                    id TEXT PRIMARY KEY,
                    tenant_id TEXT NOT NULL,
                    store_id TEXT NOT NULL,
                    journal_code TEXT NOT NULL,
                    entry_date TEXT NOT NULL,
                    document_type TEXT NOT NULL,
                    document_number TEXT NOT NULL,
                    account_number TEXT NOT NULL,
                    account_name TEXT NOT NULL,
                    label TEXT NOT NULL,
                    debit REAL NOT NULL DEFAULT 0.0,
                    credit REAL NOT NULL DEFAULT 0.0,
                    reference TEXT,
                    is_validated INTEGER NOT NULL DEFAULT 1,
                    created_at TEXT NOT NULL
                );
                CREATE INDEX IF NOT EXISTS idx_journal_code ON accounting_journal_entries(journal_code);
                CREATE INDEX IF NOT EXISTS idx_journal_doc ON accounting_journal_entries(document_number);
                CREATE INDEX IF NOT EXISTS idx_journal_date ON accounting_journal_entries(entry_date);

                CREATE TABLE IF NOT EXISTS stock_out_notes (
                    id TEXT PRIMARY KEY,
                    tenant_id TEXT NOT NULL,
                    store_id TEXT NOT NULL,
                    document_number TEXT NOT NULL UNIQUE,
                    reason TEXT NOT NULL DEFAULT 'USAGE_INTERNE',
                    notes TEXT,
                    total_cost_pmp REAL NOT NULL DEFAULT 0.0,
                    user_id TEXT NOT NULL,
                    created_at TEXT NOT NULL
                );

                CREATE TABLE IF NOT EXISTS stock_out_note_items (
                    id TEXT PRIMARY KEY,
                    stock_out_note_id TEXT NOT NULL,
                    product_id TEXT NOT NULL,
                    product_name TEXT NOT NULL,
                    quantity REAL NOT NULL,
                    unit_cost_pmp REAL NOT NULL,
                    total_cost REAL NOT NULL,
                    FOREIGN KEY (stock_out_note_id) REFERENCES stock_out_notes(id) ON DELETE CASCADE
                );

                CREATE TABLE IF NOT EXISTS customer_account_entries (
                    id TEXT PRIMARY KEY,
                    customer_id TEXT NOT NULL,
                    document_type TEXT NOT NULL,
                    document_number TEXT NOT NULL,
                    reference_id TEXT,
                    debit_amount REAL NOT NULL DEFAULT 0.0,
                    credit_amount REAL NOT NULL DEFAULT 0.0,
                    balance_after REAL NOT NULL DEFAULT 0.0,
                    notes TEXT,
                    created_at TEXT NOT NULL,
                    FOREIGN KEY (customer_id) REFERENCES customers(id)
                );

                CREATE TABLE IF NOT EXISTS returns (
                    id TEXT PRIMARY KEY,
                    tenant_id TEXT NOT NULL,
                    store_id TEXT NOT NULL,
                    original_sale_id TEXT,
                    original_invoice_id TEXT,
                    document_number TEXT NOT NULL UNIQUE,
                    customer_id TEXT,
                    customer_name TEXT NOT NULL,
                    user_id TEXT NOT NULL,
                    reason TEXT NOT NULL,
                    total_refunded REAL NOT NULL,
                    action_taken TEXT NOT NULL DEFAULT 'AVOIR',
                    created_at TEXT NOT NULL
                );

                CREATE TABLE IF NOT EXISTS return_items (
                    id TEXT PRIMARY KEY,
                    return_id TEXT NOT NULL,
                    product_id TEXT NOT NULL,
                    product_name TEXT NOT NULL,
                    quantity REAL NOT NULL,
                    unit_price REAL NOT NULL,
                    restock_action TEXT NOT NULL DEFAULT 'RESTOCK',
                    FOREIGN KEY (return_id) REFERENCES returns(id) ON DELETE CASCADE
                );

                -- 11.B. Purchases & Supplier Cycle
                CREATE TABLE IF NOT EXISTS purchase_invoices (
                    id TEXT PRIMARY KEY,
                    tenant_id TEXT NOT NULL,
                    store_id TEXT NOT NULL,
                    document_number TEXT NOT NULL UNIQUE,
                    supplier_id TEXT,
                    supplier_name TEXT NOT NULL,
                    supplier_tax_number TEXT,
                    sub_total REAL NOT NULL DEFAULT 0.0,
                    discount_total REAL NOT NULL DEFAULT 0.0,
                    tax_total REAL NOT NULL DEFAULT 0.0,
                    stamp_tax REAL NOT NULL DEFAULT 1.0,
                    total_amount REAL NOT NULL DEFAULT 0.0,
                    paid_amount REAL NOT NULL DEFAULT 0.0,
                    status TEXT NOT NULL DEFAULT 'NON_PAYÉE',
                    due_date TEXT,
                    notes TEXT,
                    user_id TEXT NOT NULL,
                    created_at TEXT NOT NULL
                );

                CREATE TABLE IF NOT EXISTS purchase_invoice_items (
                    id TEXT PRIMARY KEY,
                    purchase_invoice_id TEXT NOT NULL,
                    product_id TEXT NOT NULL,
                    product_name TEXT NOT NULL,
                    quantity REAL NOT NULL,
                    unit_price REAL NOT NULL,
                    tax_rate REAL NOT NULL DEFAULT 19.0,
                    tax_amount REAL NOT NULL DEFAULT 0.0,
                    total_line REAL NOT NULL,
                    FOREIGN KEY (purchase_invoice_id) REFERENCES purchase_invoices(id) ON DELETE CASCADE
                );

                CREATE TABLE IF NOT EXISTS purchase_orders (
                    id TEXT PRIMARY KEY,
                    tenant_id TEXT NOT NULL,
                    store_id TEXT NOT NULL,
                    document_number TEXT NOT NULL UNIQUE,
                    supplier_id TEXT,
                    supplier_name TEXT NOT NULL,
                    sub_total REAL NOT NULL DEFAULT 0.0,
                    tax_total REAL NOT NULL DEFAULT 0.0,
                    total_amount REAL NOT NULL DEFAULT 0.0,
                    status TEXT NOT NULL DEFAULT 'BROUILLON',
                    expected_delivery TEXT,
                    notes TEXT,
                    user_id TEXT NOT NULL,
                    created_at TEXT NOT NULL
                );

                CREATE TABLE IF NOT EXISTS purchase_order_items (
                    id TEXT PRIMARY KEY,
                    purchase_order_id TEXT NOT NULL,
                    product_id TEXT NOT NULL,
                    product_name TEXT NOT NULL,
                    quantity REAL NOT NULL,
                    unit_price REAL NOT NULL,
                    tax_rate REAL NOT NULL DEFAULT 19.0,
                    total_line REAL NOT NULL,
                    FOREIGN KEY (purchase_order_id) REFERENCES purchase_orders(id) ON DELETE CASCADE
                );

                CREATE TABLE IF NOT EXISTS purchase_receipts (
                    id TEXT PRIMARY KEY,
                    tenant_id TEXT NOT NULL,
                    store_id TEXT NOT NULL,
                    purchase_order_id TEXT,
                    document_number TEXT NOT NULL UNIQUE,
                    supplier_id TEXT,
                    supplier_name TEXT NOT NULL,
                    sub_total REAL NOT NULL DEFAULT 0.0,
                    tax_total REAL NOT NULL DEFAULT 0.0,
                    total_amount REAL NOT NULL DEFAULT 0.0,
                    status TEXT NOT NULL DEFAULT 'REÇU',
                    notes TEXT,
                    user_id TEXT NOT NULL,
                    created_at TEXT NOT NULL
                );

                CREATE TABLE IF NOT EXISTS purchase_receipt_items (
                    id TEXT PRIMARY KEY,
                    purchase_receipt_id TEXT NOT NULL,
                    product_id TEXT NOT NULL,
                    product_name TEXT NOT NULL,
                    quantity REAL NOT NULL,
                    unit_price REAL NOT NULL,
                    tax_rate REAL NOT NULL DEFAULT 19.0,
                    total_line REAL NOT NULL,
                    FOREIGN KEY (purchase_receipt_id) REFERENCES purchase_receipts(id) ON DELETE CASCADE
                );

                CREATE TABLE IF NOT EXISTS supplier_returns (
                    id TEXT PRIMARY KEY,
                    tenant_id TEXT NOT NULL,
                    store_id TEXT NOT NULL,
                    purchase_invoice_id TEXT,
                    document_number TEXT NOT NULL UNIQUE,
                    supplier_id TEXT,
                    supplier_name TEXT NOT NULL,
                    user_id TEXT NOT NULL,
                    reason TEXT NOT NULL,
                    total_refunded REAL NOT NULL DEFAULT 0.0,
                    action_taken TEXT NOT NULL DEFAULT 'AVOIR_FOURNISSEUR',
                    created_at TEXT NOT NULL
                );

                CREATE TABLE IF NOT EXISTS supplier_return_items (
                    id TEXT PRIMARY KEY,
                    supplier_return_id TEXT NOT NULL,
                    product_id TEXT NOT NULL,
                    product_name TEXT NOT NULL,
                    quantity REAL NOT NULL,
                    unit_price REAL NOT NULL,
                    total_line REAL NOT NULL,
                    FOREIGN KEY (supplier_return_id) REFERENCES supplier_returns(id) ON DELETE CASCADE
                );

                CREATE TABLE IF NOT EXISTS supplier_payments (
                    id TEXT PRIMARY KEY,
                    tenant_id TEXT NOT NULL,
                    store_id TEXT NOT NULL,
                    supplier_id TEXT NOT NULL,
                    purchase_invoice_id TEXT,
                    method TEXT NOT NULL DEFAULT 'CASH',
                    amount REAL NOT NULL,
                    reference TEXT,
                    payment_date TEXT NOT NULL,
                    user_id TEXT NOT NULL,
                    created_at TEXT NOT NULL
                );

                CREATE TABLE IF NOT EXISTS supplier_account_entries (
                    id TEXT PRIMARY KEY,
                    tenant_id TEXT NOT NULL,
                    supplier_id TEXT NOT NULL,
                    document_type TEXT NOT NULL,
                    document_number TEXT NOT NULL,
                    reference_id TEXT,
                    debit_amount REAL NOT NULL DEFAULT 0.0,
                    credit_amount REAL NOT NULL DEFAULT 0.0,
                    balance_after REAL NOT NULL DEFAULT 0.0,
                    notes TEXT,
                    created_at TEXT NOT NULL,
                    FOREIGN KEY (supplier_id) REFERENCES suppliers(id)
                );

                -- 12. Restaurant & KDS
                CREATE TABLE IF NOT EXISTS restaurant_rooms (
                    id TEXT PRIMARY KEY,
                    store_id TEXT NOT NULL,
                    name TEXT NOT NULL,
                    sort_order INTEGER NOT NULL DEFAULT 1
                );

                CREATE TABLE IF NOT EXISTS restaurant_tables (
                    id TEXT PRIMARY KEY,
                    room_id TEXT NOT NULL,
                    table_number TEXT NOT NULL,
                    capacity INTEGER NOT NULL DEFAULT 4,
                    status TEXT NOT NULL DEFAULT 'LIBRE',
                    current_waiter TEXT,
                    current_total REAL NOT NULL DEFAULT 0.0,
                    active_order_id TEXT,
                    occupied_since TEXT,
                    FOREIGN KEY (room_id) REFERENCES restaurant_rooms(id)
                );

                CREATE TABLE IF NOT EXISTS restaurant_orders (
                    id TEXT PRIMARY KEY,
                    table_id TEXT NOT NULL,
                    table_number TEXT NOT NULL,
                    waiter_name TEXT NOT NULL,
                    total_amount REAL NOT NULL DEFAULT 0.0,
                    status TEXT NOT NULL DEFAULT 'EN_COURS',
                    created_at TEXT NOT NULL,
                    FOREIGN KEY (table_id) REFERENCES restaurant_tables(id)
                );

                CREATE TABLE IF NOT EXISTS restaurant_order_items (
                    id TEXT PRIMARY KEY,
                    order_id TEXT NOT NULL,
                    product_id TEXT NOT NULL,
                    product_name TEXT NOT NULL,
                    quantity REAL NOT NULL,
                    unit_price REAL NOT NULL,
                    notes TEXT,
                    kitchen_status TEXT NOT NULL DEFAULT 'EN_ATTENTE',
                    created_at TEXT NOT NULL,
                    FOREIGN KEY (order_id) REFERENCES restaurant_orders(id) ON DELETE CASCADE
                );

                -- 13. Zakat des Ventes
                CREATE TABLE IF NOT EXISTS zakat_settings (
                    id TEXT PRIMARY KEY,
                    nisab_gold_grams REAL NOT NULL DEFAULT 85.0,
                    gold_gram_price_dt REAL NOT NULL DEFAULT 225.0,
                    zakat_rate_percent REAL NOT NULL DEFAULT 2.5,
                    updated_at TEXT NOT NULL
                );

                CREATE TABLE IF NOT EXISTS zakat_declarations (
                    id TEXT PRIMARY KEY,
                    year INTEGER NOT NULL,
                    annual_turnover REAL NOT NULL,
                    net_liquid_assets REAL NOT NULL,
                    stock_valuation REAL NOT NULL,
                    nisab_threshold REAL NOT NULL,
                    is_subject_to_zakat INTEGER NOT NULL,
                    zakat_due_amount REAL NOT NULL,
                    zakat_paid_amount REAL NOT NULL DEFAULT 0.0,
                    created_at TEXT NOT NULL
                );

                -- 14. SyncQueue & Audit
                CREATE TABLE IF NOT EXISTS sync_queue (
                    id TEXT PRIMARY KEY,
                    entity_type TEXT NOT NULL,
                    entity_id TEXT NOT NULL,
                    operation TEXT NOT NULL,
                    payload TEXT NOT NULL,
                    priority INTEGER NOT NULL DEFAULT 3,
                    created_at TEXT NOT NULL,
                    attempt_count INTEGER NOT NULL DEFAULT 0,
                    last_attempt_at TEXT,
                    status TEXT NOT NULL DEFAULT 'PENDING',
                    error_message TEXT,
                    synced_at TEXT,
                    payload_type TEXT
                );

                CREATE INDEX IF NOT EXISTS idx_sync_queue_status ON sync_queue(status);
                -- idx_sync_queue_priority created after EnsureColumnExists in EnsureMigrations

                CREATE TABLE IF NOT EXISTS audit_logs (
                    id TEXT PRIMARY KEY,
                    user_id TEXT NOT NULL,
                    terminal_id TEXT NOT NULL,
                    action TEXT NOT NULL,
                    entity_type TEXT NOT NULL,
                    entity_id TEXT,
                    old_value TEXT,
                    new_value TEXT,
                    device_id TEXT NOT NULL,
                    created_at TEXT NOT NULL
                );

                -- 15. Settings & Administration Core Schema
                CREATE TABLE IF NOT EXISTS setting_categories (
                    id TEXT PRIMARY KEY,
                    code TEXT NOT NULL UNIQUE,
                    title TEXT NOT NULL,
                    description TEXT,
                    icon TEXT NOT NULL DEFAULT 'Gear',
                    level INTEGER NOT NULL DEFAULT 1,
                    sort_order INTEGER NOT NULL DEFAULT 0,
                    is_active INTEGER NOT NULL DEFAULT 1
                );

                CREATE TABLE IF NOT EXISTS setting_definitions (
                    id TEXT PRIMARY KEY,
                    category_id TEXT NOT NULL,
                    key TEXT NOT NULL UNIQUE,
                    title TEXT NOT NULL,
                    description TEXT,
                    data_type TEXT NOT NULL DEFAULT 'STRING',
                    default_value TEXT NOT NULL,
                    allowed_values_json TEXT,
                    allowed_scopes TEXT NOT NULL DEFAULT 'GLOBAL,COMPANY,STORE,TERMINAL',
                    is_sensitive INTEGER NOT NULL DEFAULT 0,
                    is_read_only INTEGER NOT NULL DEFAULT 0,
                    sort_order INTEGER NOT NULL DEFAULT 0,
                    FOREIGN KEY (category_id) REFERENCES setting_categories(id)
                );

                CREATE TABLE IF NOT EXISTS setting_values (
                    id TEXT PRIMARY KEY,
                    setting_id TEXT NOT NULL,
                    scope TEXT NOT NULL,
                    scope_id TEXT,
                    value TEXT NOT NULL,
                    updated_by TEXT NOT NULL,
                    updated_at TEXT NOT NULL,
                    FOREIGN KEY (setting_id) REFERENCES setting_definitions(id)
                );

                CREATE TABLE IF NOT EXISTS settings (
                    id TEXT PRIMARY KEY,
                    key TEXT UNIQUE NOT NULL,
                    value TEXT,
                    updated_at TEXT
                );

                CREATE TABLE IF NOT EXISTS setting_history (
                    id TEXT PRIMARY KEY,
                    setting_key TEXT NOT NULL,
                    scope TEXT NOT NULL,
                    scope_id TEXT,
                    old_value TEXT,
                    new_value TEXT NOT NULL,
                    user_id TEXT NOT NULL,
                    user_name TEXT NOT NULL,
                    terminal_id TEXT NOT NULL,
                    reason TEXT,
                    created_at TEXT NOT NULL
                );

                CREATE TABLE IF NOT EXISTS roles (
                    id TEXT PRIMARY KEY,
                    tenant_id TEXT NOT NULL,
                    code TEXT NOT NULL,
                    name TEXT NOT NULL,
                    description TEXT,
                    is_system INTEGER NOT NULL DEFAULT 0,
                    is_active INTEGER NOT NULL DEFAULT 1,
                    created_at TEXT NOT NULL,
                    FOREIGN KEY (tenant_id) REFERENCES tenants(id)
                );

                CREATE TABLE IF NOT EXISTS permissions (
                    id TEXT PRIMARY KEY,
                    module TEXT NOT NULL,
                    resource TEXT NOT NULL,
                    action TEXT NOT NULL,
                    code TEXT NOT NULL UNIQUE,
                    title TEXT NOT NULL,
                    is_sensitive INTEGER NOT NULL DEFAULT 0
                );

                CREATE TABLE IF NOT EXISTS role_permissions (
                    role_id TEXT NOT NULL,
                    permission_id TEXT NOT NULL,
                    PRIMARY KEY (role_id, permission_id),
                    FOREIGN KEY (role_id) REFERENCES roles(id) ON DELETE CASCADE,
                    FOREIGN KEY (permission_id) REFERENCES permissions(id) ON DELETE CASCADE
                );

                CREATE TABLE IF NOT EXISTS role_menu_permissions (
                    id TEXT PRIMARY KEY,
                    role_id TEXT NOT NULL,
                    menu_code TEXT NOT NULL,
                    submenu_code TEXT NOT NULL DEFAULT '*',
                    is_visible INTEGER NOT NULL DEFAULT 1,
                    can_read INTEGER NOT NULL DEFAULT 1,
                    can_create INTEGER NOT NULL DEFAULT 0,
                    can_update INTEGER NOT NULL DEFAULT 0,
                    can_delete INTEGER NOT NULL DEFAULT 0,
                    FOREIGN KEY (role_id) REFERENCES roles(id) ON DELETE CASCADE,
                    UNIQUE(role_id, menu_code, submenu_code)
                );

                CREATE TABLE IF NOT EXISTS user_menu_permissions (
                    id TEXT PRIMARY KEY,
                    user_id TEXT NOT NULL,
                    menu_code TEXT NOT NULL,
                    submenu_code TEXT NOT NULL DEFAULT '*',
                    is_visible INTEGER,
                    can_read INTEGER,
                    can_create INTEGER,
                    can_update INTEGER,
                    can_delete INTEGER,
                    FOREIGN KEY (user_id) REFERENCES users(id) ON DELETE CASCADE,
                    UNIQUE(user_id, menu_code, submenu_code)
                );

                CREATE TABLE IF NOT EXISTS approval_rules (
                    id TEXT PRIMARY KEY,
                    tenant_id TEXT NOT NULL,
                    action_code TEXT NOT NULL,
                    threshold_value REAL,
                    required_role_code TEXT NOT NULL DEFAULT 'MANAGER',
                    is_active INTEGER NOT NULL DEFAULT 1,
                    created_at TEXT NOT NULL,
                    FOREIGN KEY (tenant_id) REFERENCES tenants(id)
                );

                CREATE TABLE IF NOT EXISTS security_policies (
                    id TEXT PRIMARY KEY,
                    tenant_id TEXT NOT NULL UNIQUE,
                    session_timeout_minutes INTEGER NOT NULL DEFAULT 60,
                    max_login_attempts INTEGER NOT NULL DEFAULT 5,
                    lockout_duration_minutes INTEGER NOT NULL DEFAULT 15,
                    min_password_length INTEGER NOT NULL DEFAULT 6,
                    require_complex_password INTEGER NOT NULL DEFAULT 0,
                    password_expiry_days INTEGER NOT NULL DEFAULT 0,
                    auto_lock_screen_minutes INTEGER NOT NULL DEFAULT 10,
                    allow_quick_pin_login INTEGER NOT NULL DEFAULT 1,
                    updated_at TEXT NOT NULL,
                    FOREIGN KEY (tenant_id) REFERENCES tenants(id)
                );

                CREATE TABLE IF NOT EXISTS warehouses (
                    id TEXT PRIMARY KEY,
                    tenant_id TEXT NOT NULL,
                    store_id TEXT,
                    code TEXT NOT NULL,
                    name TEXT NOT NULL,
                    address TEXT,
                    is_active INTEGER NOT NULL DEFAULT 1,
                    FOREIGN KEY (tenant_id) REFERENCES tenants(id),
                    FOREIGN KEY (store_id) REFERENCES stores(id)
                );

                CREATE TABLE IF NOT EXISTS taxes (
                    id TEXT PRIMARY KEY,
                    tenant_id TEXT NOT NULL,
                    code TEXT NOT NULL,
                    name TEXT NOT NULL,
                    rate REAL NOT NULL,
                    is_fixed_amount INTEGER NOT NULL DEFAULT 0,
                    is_default INTEGER NOT NULL DEFAULT 0,
                    is_active INTEGER NOT NULL DEFAULT 1,
                    sort_order INTEGER NOT NULL DEFAULT 0,
                    FOREIGN KEY (tenant_id) REFERENCES tenants(id)
                );

                CREATE TABLE IF NOT EXISTS payment_methods (
                    id TEXT PRIMARY KEY,
                    tenant_id TEXT NOT NULL,
                    code TEXT NOT NULL,
                    name TEXT NOT NULL,
                    opens_cash_drawer INTEGER NOT NULL DEFAULT 1,
                    requires_reference INTEGER NOT NULL DEFAULT 0,
                    is_allowed_in_pos INTEGER NOT NULL DEFAULT 1,
                    is_allowed_in_commercial INTEGER NOT NULL DEFAULT 1,
                    is_active INTEGER NOT NULL DEFAULT 1,
                    sort_order INTEGER NOT NULL DEFAULT 0,
                    FOREIGN KEY (tenant_id) REFERENCES tenants(id)
                );

                CREATE TABLE IF NOT EXISTS document_sequences (
                    id TEXT PRIMARY KEY,
                    tenant_id TEXT NOT NULL,
                    store_id TEXT,
                    terminal_id TEXT,
                    document_type TEXT NOT NULL,
                    prefix TEXT NOT NULL,
                    suffix TEXT,
                    include_year INTEGER NOT NULL DEFAULT 1,
                    current_counter INTEGER NOT NULL DEFAULT 0,
                    counter_length INTEGER NOT NULL DEFAULT 6,
                    reset_yearly INTEGER NOT NULL DEFAULT 1,
                    last_reset_year INTEGER NOT NULL DEFAULT 2026,
                    updated_at TEXT NOT NULL,
                    FOREIGN KEY (tenant_id) REFERENCES tenants(id)
                );

                CREATE TABLE IF NOT EXISTS printers (
                    id TEXT PRIMARY KEY,
                    tenant_id TEXT NOT NULL,
                    store_id TEXT NOT NULL,
                    terminal_id TEXT,
                    name TEXT NOT NULL,
                    printer_type TEXT NOT NULL DEFAULT 'THERMAL_80',
                    interface_type TEXT NOT NULL DEFAULT 'USB',
                    ip_address TEXT,
                    port INTEGER DEFAULT 9100,
                    windows_driver_name TEXT,
                    is_default_pos INTEGER NOT NULL DEFAULT 1,
                    is_default_commercial INTEGER NOT NULL DEFAULT 0,
                    is_active INTEGER NOT NULL DEFAULT 1,
                    FOREIGN KEY (tenant_id) REFERENCES tenants(id),
                    FOREIGN KEY (store_id) REFERENCES stores(id)
                );

                CREATE TABLE IF NOT EXISTS feature_flags (
                    id TEXT PRIMARY KEY,
                    tenant_id TEXT NOT NULL,
                    feature_key TEXT NOT NULL,
                    title TEXT NOT NULL,
                    description TEXT,
                    is_enabled INTEGER NOT NULL DEFAULT 1,
                    requires_license_plan TEXT,
                    updated_at TEXT NOT NULL,
                    FOREIGN KEY (tenant_id) REFERENCES tenants(id)
                );

                CREATE TABLE IF NOT EXISTS backup_settings (
                    id TEXT PRIMARY KEY,
                    tenant_id TEXT NOT NULL UNIQUE,
                    auto_backup_on_z_close INTEGER NOT NULL DEFAULT 1,
                    backup_frequency_days INTEGER NOT NULL DEFAULT 1,
                    backup_directory_path TEXT NOT NULL,
                    retention_days INTEGER NOT NULL DEFAULT 30,
                    compress_zip INTEGER NOT NULL DEFAULT 1,
                    last_backup_at TEXT,
                    last_backup_status TEXT DEFAULT 'OK',
                    updated_at TEXT NOT NULL,
                    FOREIGN KEY (tenant_id) REFERENCES tenants(id)
                );

                -- 16. Orders Management Schema
                CREATE TABLE IF NOT EXISTS orders (
                    id TEXT PRIMARY KEY,
                    tenant_id TEXT NOT NULL,
                    store_id TEXT NOT NULL,
                    terminal_id TEXT,
                    order_number TEXT NOT NULL UNIQUE,
                    order_type TEXT NOT NULL DEFAULT 'COMMANDE_CLIENT',
                    customer_id TEXT,
                    customer_name TEXT NOT NULL DEFAULT 'Client Passager',
                    customer_phone TEXT,
                    customer_email TEXT,
                    customer_address TEXT,
                    customer_tax_number TEXT,
                    sub_total REAL NOT NULL DEFAULT 0.0,
                    discount_total REAL NOT NULL DEFAULT 0.0,
                    tax_amount REAL NOT NULL DEFAULT 0.0,
                    delivery_fee REAL NOT NULL DEFAULT 0.0,
                    total_amount REAL NOT NULL DEFAULT 0.0,
                    paid_amount REAL NOT NULL DEFAULT 0.0,
                    status TEXT NOT NULL DEFAULT 'CONFIRMÉE',
                    payment_status TEXT NOT NULL DEFAULT 'NON_PAYÉ',
                    payment_method TEXT NOT NULL DEFAULT 'ESPECES',
                    payment_reference TEXT,
                    delivery_status TEXT NOT NULL DEFAULT 'AUCUNE',
                    delivery_address TEXT,
                    delivery_governorate TEXT,
                    delivery_driver_id TEXT,
                    delivery_driver_name TEXT,
                    delivery_scheduled_at TEXT,
                    delivery_instructions TEXT,
                    notes TEXT,
                    user_id TEXT NOT NULL,
                    user_name TEXT,
                    store_name TEXT,
                    linked_quote_id TEXT,
                    linked_quote_number TEXT,
                    linked_delivery_note_id TEXT,
                    linked_delivery_note_number TEXT,
                    linked_invoice_id TEXT,
                    linked_invoice_number TEXT,
                    cancellation_reason TEXT,
                    cancelled_at TEXT,
                    cancelled_by TEXT,
                    created_at TEXT NOT NULL,
                    confirmed_at TEXT,
                    preparation_started_at TEXT,
                    ready_at TEXT,
                    delivered_at TEXT,
                    completed_at TEXT,
                    FOREIGN KEY (tenant_id) REFERENCES tenants(id),
                    FOREIGN KEY (store_id) REFERENCES stores(id)
                );

                CREATE TABLE IF NOT EXISTS order_items (
                    id TEXT PRIMARY KEY,
                    order_id TEXT NOT NULL,
                    product_id TEXT NOT NULL,
                    sku TEXT,
                    barcode TEXT,
                    product_name TEXT NOT NULL,
                    unit_code TEXT NOT NULL DEFAULT 'u',
                    quantity REAL NOT NULL DEFAULT 1.0,
                    delivered_quantity REAL NOT NULL DEFAULT 0.0,
                    returned_quantity REAL NOT NULL DEFAULT 0.0,
                    unit_price REAL NOT NULL,
                    discount_amount REAL NOT NULL DEFAULT 0.0,
                    tax_rate REAL NOT NULL DEFAULT 19.0,
                    tax_amount REAL NOT NULL DEFAULT 0.0,
                    total_line REAL NOT NULL,
                    notes TEXT,
                    FOREIGN KEY (order_id) REFERENCES orders(id) ON DELETE CASCADE,
                    FOREIGN KEY (product_id) REFERENCES products(id)
                );

                CREATE TABLE IF NOT EXISTS order_status_history (
                    id TEXT PRIMARY KEY,
                    order_id TEXT NOT NULL,
                    old_status TEXT,
                    new_status TEXT NOT NULL,
                    user_id TEXT NOT NULL,
                    user_name TEXT NOT NULL,
                    notes TEXT,
                    created_at TEXT NOT NULL,
                    FOREIGN KEY (order_id) REFERENCES orders(id) ON DELETE CASCADE
                );

                CREATE TABLE IF NOT EXISTS order_stock_reservations (
                    id TEXT PRIMARY KEY,
                    order_id TEXT NOT NULL,
                    product_id TEXT NOT NULL,
                    store_id TEXT NOT NULL,
                    quantity_reserved REAL NOT NULL DEFAULT 0.0,
                    status TEXT NOT NULL DEFAULT 'ACTIVE',
                    created_at TEXT NOT NULL,
                    released_at TEXT,
                    FOREIGN KEY (order_id) REFERENCES orders(id) ON DELETE CASCADE,
                    FOREIGN KEY (product_id) REFERENCES products(id),
                    FOREIGN KEY (store_id) REFERENCES stores(id)
                );
            
                -- =========================================================================
                -- RESTAURANT / MEAL CARD MODULE TABLES (TUNISIAN MARKET & MULTI-OPERATOR)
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
                    commission_rate_percent REAL NOT NULL DEFAULT 2.5,
                    fixed_fee_per_transaction REAL NOT NULL DEFAULT 0.0,
                    timeout_seconds INTEGER NOT NULL DEFAULT 30,
                    auto_retry INTEGER NOT NULL DEFAULT 1,
                    allow_offline INTEGER NOT NULL DEFAULT 0,
                    official_website TEXT DEFAULT '',
                    technical_contact TEXT DEFAULT '',
                    last_doc_verification_date TEXT,
                    customer_support_hotline TEXT DEFAULT '',
                    reconciliation_email TEXT DEFAULT '',
                    documentation_notes TEXT DEFAULT '',
                    created_at TEXT NOT NULL,
                    updated_at TEXT NOT NULL
                );

                CREATE TABLE IF NOT EXISTS restaurant_card_transactions (
                    id TEXT PRIMARY KEY,
                    tenant_id TEXT NOT NULL DEFAULT '11111111-1111-1111-1111-111111111111',
                    store_id TEXT NOT NULL DEFAULT '22222222-2222-2222-2222-222222222222',
                    terminal_id TEXT NOT NULL DEFAULT '33333333-3333-3333-3333-333333333333',
                    session_id TEXT NOT NULL,
                    sale_id TEXT,
                    document_number TEXT NOT NULL,
                    operator_id TEXT NOT NULL DEFAULT '',
                    operator_code TEXT NOT NULL,
                    operator_name TEXT NOT NULL,
                    card_type TEXT NOT NULL DEFAULT 'Carte Repas',
                    gross_amount REAL NOT NULL,
                    commission_rate REAL NOT NULL DEFAULT 2.5,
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
                    raw_response_json TEXT,
                    created_at TEXT NOT NULL,
                    settled_at TEXT,
                    reconciliation_id TEXT,
                    reconciliation_status TEXT NOT NULL DEFAULT 'UNRECONCILED',
                    updated_at TEXT NOT NULL DEFAULT ''
                );

                CREATE TABLE IF NOT EXISTS restaurant_card_reconciliations (
                    id TEXT PRIMARY KEY,
                    tenant_id TEXT NOT NULL DEFAULT '11111111-1111-1111-1111-111111111111',
                    store_id TEXT NOT NULL DEFAULT '22222222-2222-2222-2222-222222222222',
                    operator_id TEXT NOT NULL DEFAULT '',
                    operator_code TEXT NOT NULL,
                    statement_date TEXT NOT NULL DEFAULT '',
                    period_start TEXT,
                    period_end TEXT,
                    statement_reference TEXT NOT NULL DEFAULT '',
                    total_statement_transactions INTEGER NOT NULL DEFAULT 0,
                    total_pos_transactions INTEGER NOT NULL DEFAULT 0,
                    total_statement_amount REAL NOT NULL DEFAULT 0.0,
                    total_commission_expected REAL NOT NULL DEFAULT 0.0,
                    total_net_expected REAL NOT NULL DEFAULT 0.0,
                    total_pos_amount REAL NOT NULL DEFAULT 0.0,
                    matched_amount REAL NOT NULL DEFAULT 0.0,
                    discrepancy_amount REAL NOT NULL DEFAULT 0.0,
                    matched_count INTEGER NOT NULL DEFAULT 0,
                    discrepancy_count INTEGER NOT NULL DEFAULT 0,
                    missing_in_pos_count INTEGER NOT NULL DEFAULT 0,
                    total_commission_amount REAL NOT NULL DEFAULT 0.0,
                    total_net_amount REAL NOT NULL DEFAULT 0.0,
                    status TEXT NOT NULL DEFAULT 'BALANCED',
                    notes TEXT,
                    created_by_user_id TEXT NOT NULL DEFAULT '',
                    created_at TEXT NOT NULL
                );
";

            // Dapper sends the whole text as one command with no parameters, and
            // Microsoft.Data.Sqlite runs the statements one after another. The affected-row count
            // returned by Execute is discarded. No explicit transaction wraps the batch, so each
            // statement commits on its own. If one statement throws, the tables created before it
            // stay in place, the rest of the batch is not run, and none of the later steps in this
            // method run either. A retry simply resumes the work, because every statement that
            // already succeeded is skipped the next time through.
            conn.Execute(sql);
            
            // This runs only after the batch has succeeded, so every table created above already
            // exists when it starts. It receives the open connection rather than making its own.
            // Moving it ahead of the Execute call would leave it running against a database that
            // may have no tables yet.
            ApplyDynamicMigrations(conn);
            
            // This is placed after the base schema and the migrations but before both seeding
            // calls. Any table it creates therefore already exists by the time seeding runs.
            InitializeFleetSchema(conn);
            // Seeding comes last so that every table created by the batch, the migrations and the
            // fleet step is in place first. Nothing in this method checks whether the database is
            // new, so this call runs on every startup.
            SeedDefaultData(conn);
            // This runs after SeedDefaultData on the same connection, and like it, it runs on
            // every call to InitializeDatabase. Its rows go into tables with foreign keys to
            // tenants, which only hold once the referenced rows exist and enforcement is on. Keep
            // it after the default seed so that this order does not change.
            SeedSettingsAndRolesData(conn);
        }
    }
}
