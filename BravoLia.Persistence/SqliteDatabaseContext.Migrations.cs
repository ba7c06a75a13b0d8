/*
 * Brings an older SQLite database up to date by running one long, fixed sequence of schema steps
 * on a connection passed in by the caller. Most steps are EnsureColumnExists calls that give a
 * table, a column and the SQLite column definition text. The rest are Dapper Execute calls with
 * CREATE TABLE IF NOT EXISTS, CREATE INDEX IF NOT EXISTS, INSERT OR IGNORE, UPDATE and DELETE
 * statements, each written so that running it again on an upgraded database adds nothing new.
 * Order carries meaning: tables and columns are requested before the indexes, seed rows and
 * updates that name them. Three later groups sit in try blocks that discard any exception, while
 * an exception from an unguarded step ends the method and leaves every later step unrun.
 */
using System;
using System.Data.Common;
using Microsoft.Data.Sqlite;
using Dapper;
using BravoLia.Core.Models;
using BravoLia.Core.Services;

namespace BravoLia.Persistence;

public partial class SqliteDatabaseContext
{
    /// <summary>
    /// Uses the caller's connection as it is given. It opens no transaction of its own and never
    /// closes or disposes the connection, so unless the caller holds a transaction, SQLite's
    /// autocommit keeps each statement that succeeds even when a later one throws. Nothing is
    /// returned; the only failure signal is an exception from an unguarded step, because the three
    /// try blocks further down swallow theirs. The whole sequence runs again on every call, so each
    /// step added here has to tolerate a database it already upgraded, through IF NOT EXISTS, OR
    /// IGNORE or a WHERE that stops matching after one run.
    /// </summary>
    private void ApplyDynamicMigrations(SqliteConnection conn)
    {
        // ✨ PATCH 1 : Colonne updated_at manquante dans restaurant_card_transactions en v2.4.6
        EnsureColumnExists(conn, "restaurant_card_transactions", "updated_at", "TEXT NOT NULL DEFAULT ''");

        // Migrations dynamiques pour les colonnes manquantes des anciennes bases
        EnsureColumnExists(conn, "terminals", "location", "TEXT DEFAULT 'Salle d''attente'");
        // Each call passes the table name, the column name and the rest of a SQLite column
        // definition: the type, an optional NOT NULL and an optional DEFAULT. A quoted DEFAULT is
        // a SQL string literal, so an apostrophe inside it is written doubled, as in the location
        // default just above, whose stored text holds a single apostrophe.
        EnsureColumnExists(conn, "terminals", "ip_address", "TEXT DEFAULT '127.0.0.1'");
        EnsureColumnExists(conn, "terminals", "status", "TEXT DEFAULT 'ONLINE'");
        // A definition with no DEFAULT, like last_seen_at here, leaves NULL in the new column for
        // every row already in the table. Code that reads this column, or the plain TEXT order
        // columns that follow, must therefore accept NULL on older rows.
        EnsureColumnExists(conn, "terminals", "last_seen_at", "TEXT");
        EnsureColumnExists(conn, "terminals", "assigned_user_id", "TEXT");
        // table_number, waiter_name and terminal_id on orders are nullable TEXT with no foreign
        // key. A terminal_id stored on an order is not checked against the terminals table and may
        // name a terminal that no longer exists.
        EnsureColumnExists(conn, "orders", "table_number", "TEXT");
        EnsureColumnExists(conn, "orders", "waiter_name", "TEXT");
        EnsureColumnExists(conn, "orders", "terminal_id", "TEXT");

        // Futures Commandes v2.2.0 : Livraison Locale & Internationale
        EnsureColumnExists(conn, "orders", "order_type", "TEXT NOT NULL DEFAULT 'COMMANDE_CLIENT'");
        EnsureColumnExists(conn, "orders", "customer_email", "TEXT");
        EnsureColumnExists(conn, "orders", "customer_address", "TEXT");
        EnsureColumnExists(conn, "orders", "customer_tax_number", "TEXT");
        // Amounts and fees are REAL, which is SQLite's 8-byte binary floating point, so decimal
        // values are stored approximately: 0.1 plus 0.2 reads back as 0.30000000000000004.
        // Comparing paid_amount with a total using = can therefore miss by a tiny fraction, so
        // round both sides before comparing. The same holds for every REAL amount column requested
        // in this method.
        EnsureColumnExists(conn, "orders", "tax_amount", "REAL NOT NULL DEFAULT 0.0");
        EnsureColumnExists(conn, "orders", "delivery_fee", "REAL NOT NULL DEFAULT 0.0");
        EnsureColumnExists(conn, "orders", "paid_amount", "REAL NOT NULL DEFAULT 0.0");
        // The default contains an accented É and is stored as UTF-8 text. Under SQLite's default
        // BINARY collation, text compares byte by byte, so a filter must spell the accent exactly
        // the same way, and NON_PAYE without it matches none of these rows. Orders default to
        // NON_PAYÉ, while invoices and purchase invoices further down default to NON_PAYÉE, and
        // these are two different strings.
        EnsureColumnExists(conn, "orders", "payment_status", "TEXT NOT NULL DEFAULT 'NON_PAYÉ'");
        // Orders default payment_method to 'ESPECES'. Sales, cash movements, invoice payments and
        // supplier payments further down default their method columns to 'CASH', so code that
        // compares methods across these tables meets both spellings on rows that took the
        // defaults.
        EnsureColumnExists(conn, "orders", "payment_method", "TEXT NOT NULL DEFAULT 'ESPECES'");
        EnsureColumnExists(conn, "orders", "payment_reference", "TEXT");
        EnsureColumnExists(conn, "orders", "delivery_status", "TEXT NOT NULL DEFAULT 'AUCUNE'");
        EnsureColumnExists(conn, "orders", "delivery_address", "TEXT");
        EnsureColumnExists(conn, "orders", "delivery_governorate", "TEXT");
        EnsureColumnExists(conn, "orders", "delivery_driver_id", "TEXT");
        EnsureColumnExists(conn, "orders", "delivery_driver_name", "TEXT");
        // delivery_scheduled_at and the stage timestamps below are TEXT, because SQLite has no
        // date type. ORDER BY or < on them compares strings, which follows time order only when
        // every writer uses one fixed-width format, such as ISO 8601, and handles offsets the same
        // way.
        EnsureColumnExists(conn, "orders", "delivery_scheduled_at", "TEXT");
        EnsureColumnExists(conn, "orders", "delivery_instructions", "TEXT");
        EnsureColumnExists(conn, "orders", "user_name", "TEXT");
        EnsureColumnExists(conn, "orders", "store_name", "TEXT");
        // Each linked document is kept twice, once by id and once by number, in the quote,
        // delivery note and invoice pairs. No constraint ties the two together or checks them
        // against the document tables, so code that sets one half of a pair has to keep the other
        // half matching.
        EnsureColumnExists(conn, "orders", "linked_quote_id", "TEXT");
        EnsureColumnExists(conn, "orders", "linked_quote_number", "TEXT");
        EnsureColumnExists(conn, "orders", "linked_delivery_note_id", "TEXT");
        EnsureColumnExists(conn, "orders", "linked_delivery_note_number", "TEXT");
        EnsureColumnExists(conn, "orders", "linked_invoice_id", "TEXT");
        EnsureColumnExists(conn, "orders", "linked_invoice_number", "TEXT");
        EnsureColumnExists(conn, "orders", "cancellation_reason", "TEXT");
        EnsureColumnExists(conn, "orders", "cancelled_at", "TEXT");
        EnsureColumnExists(conn, "orders", "cancelled_by", "TEXT");
        // confirmed_at through completed_at hold one nullable timestamp per stage. Nothing in the
        // schema forces them to be filled in sequence, so an order can carry ready_at while
        // preparation_started_at is still NULL, and readers should not infer one stage from
        // another.
        EnsureColumnExists(conn, "orders", "confirmed_at", "TEXT");
        EnsureColumnExists(conn, "orders", "preparation_started_at", "TEXT");
        EnsureColumnExists(conn, "orders", "ready_at", "TEXT");
        EnsureColumnExists(conn, "orders", "delivered_at", "TEXT");
        EnsureColumnExists(conn, "orders", "completed_at", "TEXT");

        // Articles de commande v2.2.0
        EnsureColumnExists(conn, "order_items", "sku", "TEXT");
        EnsureColumnExists(conn, "order_items", "barcode", "TEXT");
        // Items that predate unit_code read 'u'. This is free text with no foreign key to the
        // units table, whose own symbol default later in this method is a different string, so
        // matching items to units by this code needs care on older rows.
        EnsureColumnExists(conn, "order_items", "unit_code", "TEXT NOT NULL DEFAULT 'u'");
        // Quantities are REAL, so fractional values such as 0.75 are stored as given. Because
        // delivered_quantity and returned_quantity both start at 0.0, an item on an existing order
        // reads as nothing delivered and nothing returned until code writes real values.
        EnsureColumnExists(conn, "order_items", "delivered_quantity", "REAL NOT NULL DEFAULT 0.0");
        EnsureColumnExists(conn, "order_items", "returned_quantity", "REAL NOT NULL DEFAULT 0.0");
        // tax_rate defaults to 19.0 here and also on quote, delivery note, invoice, credit note,
        // sale, purchase invoice, purchase order and purchase receipt items further down. Rows
        // that existed before the column therefore read 19.0 rather than zero.
        EnsureColumnExists(conn, "order_items", "tax_rate", "REAL NOT NULL DEFAULT 19.0");
        // tax_amount starts at 0.0 on older items, while tax_rate starts at 19.0. Nothing in this
        // method computes one from the other, so on those rows the stored amount and the rate stay
        // independent until code rewrites them.
        EnsureColumnExists(conn, "order_items", "tax_amount", "REAL NOT NULL DEFAULT 0.0");

        // Tenants v2.3.0
        EnsureColumnExists(conn, "tenants", "trade_name", "TEXT");
        EnsureColumnExists(conn, "tenants", "legal_id", "TEXT");
        EnsureColumnExists(conn, "tenants", "trade_name", "TEXT");
        EnsureColumnExists(conn, "tenants", "city", "TEXT DEFAULT 'Tunis'");
        EnsureColumnExists(conn, "tenants", "postal_code", "TEXT DEFAULT '1000'");
        EnsureColumnExists(conn, "tenants", "country", "TEXT DEFAULT 'Tunisie'");
        EnsureColumnExists(conn, "tenants", "website", "TEXT");
        // timezone holds a zone name such as Africa/Tunis, and preferred_language holds a culture
        // tag. Both are only text to SQLite, so an invalid value is stored without complaint and
        // fails only at the point where code converts it.
        EnsureColumnExists(conn, "tenants", "timezone", "TEXT DEFAULT 'Africa/Tunis'");
        EnsureColumnExists(conn, "tenants", "preferred_language", "TEXT DEFAULT 'fr-FR'");
        // SQLite has no boolean type. Flags such as is_configured are INTEGER columns, and in this
        // method their defaults are always 0 or 1; the same convention covers the is_*, has_*,
        // allow_* and requires_* columns. Microsoft.Data.Sqlite writes a C# bool as 0 or 1.
        EnsureColumnExists(conn, "tenants", "is_configured", "INTEGER NOT NULL DEFAULT 0");
        EnsureColumnExists(conn, "tenants", "city", "TEXT NOT NULL DEFAULT 'Tunis'");
        EnsureColumnExists(conn, "tenants", "postal_code", "TEXT NOT NULL DEFAULT '1000'");
        EnsureColumnExists(conn, "tenants", "country", "TEXT NOT NULL DEFAULT 'Tunisie'");
        EnsureColumnExists(conn, "tenants", "website", "TEXT");
        EnsureColumnExists(conn, "tenants", "timezone", "TEXT NOT NULL DEFAULT 'Africa/Tunis'");
        EnsureColumnExists(conn, "tenants", "date_format", "TEXT NOT NULL DEFAULT 'dd/MM/yyyy'");
        EnsureColumnExists(conn, "tenants", "number_format", "TEXT NOT NULL DEFAULT 'N3'");
        EnsureColumnExists(conn, "tenants", "decimal_separator", "TEXT NOT NULL DEFAULT '.'");
        EnsureColumnExists(conn, "tenants", "bank_details", "TEXT");
        EnsureColumnExists(conn, "tenants", "general_terms", "TEXT");
        EnsureColumnExists(conn, "tenants", "document_footer", "TEXT");
        EnsureColumnExists(conn, "tenants", "logo_url", "TEXT");

        // 3. Magasins & Entrepôts Multi-Dépôts v2.3.0
        EnsureColumnExists(conn, "stores", "code", "TEXT NOT NULL DEFAULT 'MAG-01'");
        // The stores.code column requested just above gives every store that predates it the value
        // 'MAG-01'. This method creates no unique index on stores.code, so several older stores
        // can share that code until they are edited. manager_name stays NULL on those rows.
        EnsureColumnExists(conn, "stores", "manager_name", "TEXT");
        // opening_hours is free text. Nothing in the schema parses or checks the hours, so the
        // default's 'HH:MM - HH:MM' shape is only a convention that readers must be ready to see
        // broken.
        EnsureColumnExists(conn, "stores", "opening_hours", "TEXT NOT NULL DEFAULT '08:00 - 20:00'");
        // default_warehouse_id is nullable TEXT with no foreign key to warehouses. A store can
        // point at no warehouse, or at an id that does not exist.
        EnsureColumnExists(conn, "stores", "default_warehouse_id", "TEXT");

        // 4. Terminaux v2.3.0
        EnsureColumnExists(conn, "terminals", "status", "TEXT NOT NULL DEFAULT 'ACTIVE'");
        EnsureColumnExists(conn, "terminals", "assigned_printer_id", "TEXT");
        // Terminals that existed before these columns read as having a cash drawer and a barcode
        // scanner (default 1) and no customer display (default 0) until someone changes them.
        EnsureColumnExists(conn, "terminals", "has_cash_drawer", "INTEGER NOT NULL DEFAULT 1");
        EnsureColumnExists(conn, "terminals", "has_barcode_scanner", "INTEGER NOT NULL DEFAULT 1");
        EnsureColumnExists(conn, "terminals", "has_customer_display", "INTEGER NOT NULL DEFAULT 0");

        // 5. Table 'users' moderne avancée v2.3.0
        EnsureColumnExists(conn, "users", "first_name", "TEXT");
        EnsureColumnExists(conn, "users", "last_name", "TEXT");
        EnsureColumnExists(conn, "users", "email", "TEXT");
        EnsureColumnExists(conn, "users", "phone", "TEXT");
        EnsureColumnExists(conn, "users", "status", "TEXT NOT NULL DEFAULT 'ACTIF'");
        // Existing users read must_change_password 0 and allow_login 1. Adding these columns
        // therefore neither forces a password change nor blocks anyone's login on an upgraded
        // database.
        EnsureColumnExists(conn, "users", "must_change_password", "INTEGER NOT NULL DEFAULT 0");
        EnsureColumnExists(conn, "users", "allow_login", "INTEGER NOT NULL DEFAULT 1");
        EnsureColumnExists(conn, "users", "primary_store_id", "TEXT");
        EnsureColumnExists(conn, "users", "allowed_terminals_json", "TEXT");
        EnsureColumnExists(conn, "users", "language", "TEXT NOT NULL DEFAULT 'FR'");
        EnsureColumnExists(conn, "users", "avatar_url", "TEXT");
        // Existing users start with zero failed attempts and a NULL locked_until. Because
        // locked_until is TEXT, a lock check compares strings, and that works as a time comparison
        // only if the stored value and the current time are written in the same format.
        EnsureColumnExists(conn, "users", "failed_login_attempts", "INTEGER NOT NULL DEFAULT 0");
        EnsureColumnExists(conn, "users", "locked_until", "TEXT");
        EnsureColumnExists(conn, "users", "last_login_at", "TEXT");
        // is_deleted defaults to 0, so every existing user stays visible to queries that filter on
        // it. deleted_at and updated_at start as NULL on those rows.
        EnsureColumnExists(conn, "users", "is_deleted", "INTEGER NOT NULL DEFAULT 0");
        EnsureColumnExists(conn, "users", "deleted_at", "TEXT");
        EnsureColumnExists(conn, "users", "updated_at", "TEXT");

        // 6. Indexes avancés users v2.3.0
        conn.Execute("CREATE UNIQUE INDEX IF NOT EXISTS idx_users_username ON users(username);");
        // The unique index created just before this line cannot be built if two existing users
        // share a username. That Execute is outside any try, so such data ends the whole method
        // there. The plain indexes that follow only speed up lookups and never reject rows. IF NOT
        // EXISTS checks the index name alone, so an existing index with the same name is kept even
        // if it covers other columns.
        conn.Execute("CREATE INDEX IF NOT EXISTS idx_users_role_id ON users(role_id);");
        conn.Execute("CREATE INDEX IF NOT EXISTS idx_users_tenant_id ON users(tenant_id);");
        // idx_users_status needs users.status, which is requested earlier in this method. Moving
        // this index above that request would make it fail on a database that still lacks the
        // column.
        conn.Execute("CREATE INDEX IF NOT EXISTS idx_users_status ON users(status);");

        // 7. Devis v2.4.0
        EnsureColumnExists(conn, "quotes", "tenant_id", "TEXT NOT NULL DEFAULT '11111111-1111-1111-1111-111111111111'");
        // tenant_id, store_id and user_id on the v2.4.0 documents (quotes, delivery notes,
        // invoices, credit notes, stock-out notes and returns) take the same fixed identifier
        // literals as defaults. Rows that predate these columns are therefore all attributed to
        // one tenant, one store and one user. The store literal is also the store_id given to the
        // terminals seeded further down.
        EnsureColumnExists(conn, "quotes", "store_id", "TEXT NOT NULL DEFAULT '22222222-2222-2222-2222-222222222222'");
        EnsureColumnExists(conn, "quotes", "status", "TEXT NOT NULL DEFAULT 'BROUILLON'");
        EnsureColumnExists(conn, "quotes", "sub_total", "REAL NOT NULL DEFAULT 0.0");
        EnsureColumnExists(conn, "quotes", "discount_total", "REAL NOT NULL DEFAULT 0.0");
        EnsureColumnExists(conn, "quotes", "tax_total", "REAL NOT NULL DEFAULT 0.0");
        EnsureColumnExists(conn, "quotes", "total_amount", "REAL NOT NULL DEFAULT 0.0");
        // Existing quotes receive a valid_until timestamp far in the future. A check that compares
        // it with the current time as ISO 8601 text therefore treats them as still valid.
        EnsureColumnExists(conn, "quotes", "valid_until", "TEXT NOT NULL DEFAULT '2099-12-31T23:59:59Z'");
        EnsureColumnExists(conn, "quotes", "notes", "TEXT");
        EnsureColumnExists(conn, "quotes", "user_id", "TEXT NOT NULL DEFAULT '55555555-5555-5555-5555-555555555555'");
        // Existing quotes get the upgrade time; EnsureColumnExists adds the column with a constant default.
        EnsureColumnExists(conn, "quotes", "created_at", "TEXT NOT NULL DEFAULT CURRENT_TIMESTAMP");

        // 8. Bons de Livraison v2.4.0
        EnsureColumnExists(conn, "delivery_notes", "tenant_id", "TEXT NOT NULL DEFAULT '11111111-1111-1111-1111-111111111111'");
        EnsureColumnExists(conn, "delivery_notes", "store_id", "TEXT NOT NULL DEFAULT '22222222-2222-2222-2222-222222222222'");
        // A delivery note may exist without a quote. quote_id is nullable and carries no foreign
        // key, so the link is only as reliable as the id written into it.
        EnsureColumnExists(conn, "delivery_notes", "quote_id", "TEXT");
        EnsureColumnExists(conn, "delivery_notes", "delivery_address", "TEXT");
        EnsureColumnExists(conn, "delivery_notes", "driver_name", "TEXT");
        EnsureColumnExists(conn, "delivery_notes", "status", "TEXT NOT NULL DEFAULT 'EN_PRÉPARATION'");

        // 9. Factures v2.4.0
        EnsureColumnExists(conn, "invoices", "tenant_id", "TEXT NOT NULL DEFAULT '11111111-1111-1111-1111-111111111111'");
        EnsureColumnExists(conn, "invoices", "store_id", "TEXT NOT NULL DEFAULT '22222222-2222-2222-2222-222222222222'");
        EnsureColumnExists(conn, "invoices", "quote_id", "TEXT");
        EnsureColumnExists(conn, "invoices", "delivery_note_id", "TEXT");
        EnsureColumnExists(conn, "invoices", "customer_tax_number", "TEXT");
        EnsureColumnExists(conn, "invoices", "sub_total", "REAL NOT NULL DEFAULT 0.0");
        EnsureColumnExists(conn, "invoices", "discount_total", "REAL NOT NULL DEFAULT 0.0");
        EnsureColumnExists(conn, "invoices", "tax_total", "REAL NOT NULL DEFAULT 0.0");
        // stamp_tax defaults to 1.0, not 0.0, so an invoice that existed before the column reads a
        // stamp amount of 1.0. Nothing in this method recomputes total_amount, so older rows keep
        // whatever total they already had.
        EnsureColumnExists(conn, "invoices", "stamp_tax", "REAL NOT NULL DEFAULT 1.0");
        EnsureColumnExists(conn, "invoices", "total_amount", "REAL NOT NULL DEFAULT 0.0");
        EnsureColumnExists(conn, "invoices", "paid_amount", "REAL NOT NULL DEFAULT 0.0");
        EnsureColumnExists(conn, "invoices", "status", "TEXT NOT NULL DEFAULT 'NON_PAYÉE'");
        EnsureColumnExists(conn, "invoices", "due_date", "TEXT");
        EnsureColumnExists(conn, "invoices", "notes", "TEXT");
        EnsureColumnExists(conn, "invoices", "user_id", "TEXT NOT NULL DEFAULT '55555555-5555-5555-5555-555555555555'");
        EnsureColumnExists(conn, "invoices", "created_at", "TEXT NOT NULL DEFAULT CURRENT_TIMESTAMP");

        // 10. Avoirs v2.4.0
        EnsureColumnExists(conn, "credit_notes", "tenant_id", "TEXT NOT NULL DEFAULT '11111111-1111-1111-1111-111111111111'");
        EnsureColumnExists(conn, "credit_notes", "store_id", "TEXT NOT NULL DEFAULT '22222222-2222-2222-2222-222222222222'");
        EnsureColumnExists(conn, "credit_notes", "sub_total", "REAL NOT NULL DEFAULT 0.0");
        EnsureColumnExists(conn, "credit_notes", "tax_total", "REAL NOT NULL DEFAULT 0.0");
        EnsureColumnExists(conn, "credit_notes", "total_amount", "REAL NOT NULL DEFAULT 0.0");
        // restock_articles defaults to 1, so every credit note that predates the column reads as
        // flagged for restocking.
        EnsureColumnExists(conn, "credit_notes", "restock_articles", "INTEGER NOT NULL DEFAULT 1");
        EnsureColumnExists(conn, "credit_notes", "status", "TEXT NOT NULL DEFAULT 'ACTIF'");
        EnsureColumnExists(conn, "credit_notes", "reason", "TEXT");
        EnsureColumnExists(conn, "credit_notes", "user_id", "TEXT NOT NULL DEFAULT '55555555-5555-5555-5555-555555555555'");
        EnsureColumnExists(conn, "credit_notes", "created_at", "TEXT NOT NULL DEFAULT CURRENT_TIMESTAMP");

        // 11. Bons de Sortie v2.4.0
        EnsureColumnExists(conn, "stock_out_notes", "tenant_id", "TEXT NOT NULL DEFAULT '11111111-1111-1111-1111-111111111111'");
        EnsureColumnExists(conn, "stock_out_notes", "store_id", "TEXT NOT NULL DEFAULT '22222222-2222-2222-2222-222222222222'");
        // Stock-out notes that predate document_number all read 'BS-AUTO', just as older returns,
        // customers and suppliers read 'RET-AUTO', 'CLT-AUTO' and 'FRN-AUTO'. No unique index is
        // created on these columns here, so a lookup by number can return several rows.
        EnsureColumnExists(conn, "stock_out_notes", "document_number", "TEXT NOT NULL DEFAULT 'BS-AUTO'");
        EnsureColumnExists(conn, "stock_out_notes", "reason", "TEXT NOT NULL DEFAULT 'USAGE_INTERNE'");
        EnsureColumnExists(conn, "stock_out_notes", "notes", "TEXT");
        EnsureColumnExists(conn, "stock_out_notes", "total_cost_pmp", "REAL NOT NULL DEFAULT 0.0");
        EnsureColumnExists(conn, "stock_out_notes", "user_id", "TEXT NOT NULL DEFAULT '55555555-5555-5555-5555-555555555555'");
        EnsureColumnExists(conn, "stock_out_notes", "created_at", "TEXT NOT NULL DEFAULT CURRENT_TIMESTAMP");

        // 12. Retours v2.4.0
        EnsureColumnExists(conn, "returns", "tenant_id", "TEXT NOT NULL DEFAULT '11111111-1111-1111-1111-111111111111'");
        EnsureColumnExists(conn, "returns", "store_id", "TEXT NOT NULL DEFAULT '22222222-2222-2222-2222-222222222222'");
        // original_sale_id and original_invoice_id are both nullable with no CHECK between them. A
        // return can therefore reference a sale, an invoice, both or neither.
        EnsureColumnExists(conn, "returns", "original_sale_id", "TEXT");
        EnsureColumnExists(conn, "returns", "original_invoice_id", "TEXT");
        EnsureColumnExists(conn, "returns", "document_number", "TEXT NOT NULL DEFAULT 'RET-AUTO'");
        EnsureColumnExists(conn, "returns", "customer_id", "TEXT");
        // customer_name is NOT NULL with a fixed text default, while customer_id is nullable. A
        // return always has a name to print, even when it is linked to no customer record.
        EnsureColumnExists(conn, "returns", "customer_name", "TEXT NOT NULL DEFAULT 'Client Magasin'");
        EnsureColumnExists(conn, "returns", "user_id", "TEXT NOT NULL DEFAULT '55555555-5555-5555-5555-555555555555'");
        EnsureColumnExists(conn, "returns", "reason", "TEXT NOT NULL DEFAULT 'Retour'");
        EnsureColumnExists(conn, "returns", "total_refunded", "REAL NOT NULL DEFAULT 0.0");
        EnsureColumnExists(conn, "returns", "action_taken", "TEXT NOT NULL DEFAULT 'AVOIR'");
        EnsureColumnExists(conn, "returns", "created_at", "TEXT NOT NULL DEFAULT CURRENT_TIMESTAMP");

        // 13. Clients v2.4.0
        EnsureColumnExists(conn, "customers", "code", "TEXT NOT NULL DEFAULT 'CLT-AUTO'");
        EnsureColumnExists(conn, "customers", "customer_type", "TEXT NOT NULL DEFAULT 'PARTICULIER'");
        EnsureColumnExists(conn, "customers", "tax_id", "TEXT");
        // Existing customers start with debt_balance 0.0 and max_credit_limit 500.0. Both are
        // plain stored numbers; the schema does not keep debt_balance in step with
        // customer_account_entries or stop it from exceeding the limit.
        EnsureColumnExists(conn, "customers", "debt_balance", "REAL NOT NULL DEFAULT 0.0");
        EnsureColumnExists(conn, "customers", "loyalty_points", "INTEGER NOT NULL DEFAULT 0");
        // loyalty_tier_name defaults to 'BRONZE', the same text as the tier default of the
        // loyalty_cards table created further down, so a customer and a card that both took their
        // defaults agree.
        EnsureColumnExists(conn, "customers", "loyalty_tier_name", "TEXT NOT NULL DEFAULT 'BRONZE'");
        EnsureColumnExists(conn, "customers", "max_credit_limit", "REAL NOT NULL DEFAULT 500.0");

        // 14. Produits Magasins v2.4.0
        EnsureColumnExists(conn, "products", "brand_name", "TEXT");
        EnsureColumnExists(conn, "products", "supplier_id", "TEXT");
        // supplier_name is stored beside supplier_id as a copy. No trigger or foreign key here
        // links it to the suppliers table, so renaming a supplier leaves existing products showing
        // the old name.
        EnsureColumnExists(conn, "products", "supplier_name", "TEXT");
        EnsureColumnExists(conn, "products", "supplier_sku", "TEXT");
        EnsureColumnExists(conn, "products", "location", "TEXT");
        EnsureColumnExists(conn, "products", "purchase_unit", "TEXT");
        EnsureColumnExists(conn, "products", "conversion_factor", "REAL NOT NULL DEFAULT 1.0");
        EnsureColumnExists(conn, "products", "wholesale_price", "REAL NOT NULL DEFAULT 0.0");
        EnsureColumnExists(conn, "products", "lead_time_days", "INTEGER NOT NULL DEFAULT 2");
        EnsureColumnExists(conn, "products", "manage_expiry", "INTEGER NOT NULL DEFAULT 0");
        EnsureColumnExists(conn, "products", "expiry_alert_days", "INTEGER NOT NULL DEFAULT 30");
        EnsureColumnExists(conn, "products", "available_for_sale", "INTEGER NOT NULL DEFAULT 1");
        EnsureColumnExists(conn, "products", "available_in_pos", "INTEGER NOT NULL DEFAULT 1");

        // 15. Fournisseurs v2.4.0
        EnsureColumnExists(conn, "suppliers", "code", "TEXT NOT NULL DEFAULT 'FRN-AUTO'");
        // suppliers.name is NOT NULL with the default 'Fournisseur'. Any supplier row that
        // predates the column gets that text as its name instead of NULL.
        EnsureColumnExists(conn, "suppliers", "name", "TEXT NOT NULL DEFAULT 'Fournisseur'");
        EnsureColumnExists(conn, "suppliers", "contact_person", "TEXT");
        EnsureColumnExists(conn, "suppliers", "phone", "TEXT");
        EnsureColumnExists(conn, "suppliers", "email", "TEXT");
        EnsureColumnExists(conn, "suppliers", "address", "TEXT");
        EnsureColumnExists(conn, "suppliers", "tax_number", "TEXT");
        EnsureColumnExists(conn, "suppliers", "payment_terms", "TEXT NOT NULL DEFAULT '30 jours'");
        EnsureColumnExists(conn, "suppliers", "balance_due", "REAL NOT NULL DEFAULT 0.0");
        EnsureColumnExists(conn, "suppliers", "notes", "TEXT");
        EnsureColumnExists(conn, "suppliers", "is_active", "INTEGER NOT NULL DEFAULT 1");

        // 16. Sessions de Caisse & Caisses v2.5.0
        EnsureColumnExists(conn, "cash_sessions", "session_number", "TEXT NOT NULL DEFAULT ''");
        EnsureColumnExists(conn, "cash_sessions", "tenant_id", "TEXT NOT NULL DEFAULT '11111111-1111-1111-1111-111111111111'");
        EnsureColumnExists(conn, "cash_sessions", "store_id", "TEXT NOT NULL DEFAULT '22222222-2222-2222-2222-222222222222'");
        EnsureColumnExists(conn, "cash_sessions", "cash_register_id", "TEXT");
        EnsureColumnExists(conn, "cash_sessions", "variance_reason", "TEXT");
        // Cash sessions, cash movements, bank deposits and the tpe_transactions table all default
        // currency to 'DT'. Rows that took the defaults therefore share one spelling.
        EnsureColumnExists(conn, "cash_sessions", "currency", "TEXT NOT NULL DEFAULT 'DT'");
        EnsureColumnExists(conn, "cash_sessions", "last_movement_at", "TEXT");
        EnsureColumnExists(conn, "cash_sessions", "closed_by_user_id", "TEXT");
        EnsureColumnExists(conn, "cash_sessions", "forced_closed_reason", "TEXT");
        EnsureColumnExists(conn, "cash_sessions", "manager_approval_id", "TEXT");

        // 17. Caisses Multiples v2.5.0
        EnsureColumnExists(conn, "cash_movements", "movement_number", "TEXT NOT NULL DEFAULT ''");
        EnsureColumnExists(conn, "cash_movements", "tenant_id", "TEXT NOT NULL DEFAULT '11111111-1111-1111-1111-111111111111'");
        EnsureColumnExists(conn, "cash_movements", "store_id", "TEXT NOT NULL DEFAULT '22222222-2222-2222-2222-222222222222'");
        EnsureColumnExists(conn, "cash_movements", "terminal_id", "TEXT NOT NULL DEFAULT '33333333-3333-3333-3333-333333333333'");
        // direction defaults to 'OUT', so every cash movement that predates the column reads as
        // outgoing until it is corrected.
        EnsureColumnExists(conn, "cash_movements", "direction", "TEXT NOT NULL DEFAULT 'OUT'");
        EnsureColumnExists(conn, "cash_movements", "currency", "TEXT NOT NULL DEFAULT 'DT'");
        EnsureColumnExists(conn, "cash_movements", "payment_method", "TEXT NOT NULL DEFAULT 'CASH'");
        EnsureColumnExists(conn, "cash_movements", "reference_type", "TEXT NOT NULL DEFAULT 'MANUAL'");
        EnsureColumnExists(conn, "cash_movements", "reference_id", "TEXT");
        EnsureColumnExists(conn, "cash_movements", "document_number", "TEXT");
        EnsureColumnExists(conn, "cash_movements", "beneficiary", "TEXT");
        EnsureColumnExists(conn, "cash_movements", "receipt_number", "TEXT");
        EnsureColumnExists(conn, "cash_movements", "status", "TEXT NOT NULL DEFAULT 'ACTIVE'");

        // 18. Dépôts Bancaires v2.5.0
        EnsureColumnExists(conn, "bank_deposits", "deposit_number", "TEXT NOT NULL DEFAULT ''");
        EnsureColumnExists(conn, "bank_deposits", "tenant_id", "TEXT NOT NULL DEFAULT '11111111-1111-1111-1111-111111111111'");
        EnsureColumnExists(conn, "bank_deposits", "store_id", "TEXT NOT NULL DEFAULT '22222222-2222-2222-2222-222222222222'");
        EnsureColumnExists(conn, "bank_deposits", "session_id", "TEXT NOT NULL DEFAULT ''");
        EnsureColumnExists(conn, "bank_deposits", "account_number", "TEXT NOT NULL DEFAULT ''");
        EnsureColumnExists(conn, "bank_deposits", "currency", "TEXT NOT NULL DEFAULT 'DT'");
        EnsureColumnExists(conn, "bank_deposits", "payment_nature", "TEXT NOT NULL DEFAULT 'ESPECES'");
        EnsureColumnExists(conn, "bank_deposits", "notes", "TEXT");
        // status defaults to 'VALIDATED', so deposits recorded before the column existed read as
        // already validated.
        EnsureColumnExists(conn, "bank_deposits", "status", "TEXT NOT NULL DEFAULT 'VALIDATED'");

        // 19. Plan de Salle & Cuisine KDS v2.5.0
        EnsureColumnExists(conn, "restaurant_tables", "position_x", "INTEGER NOT NULL DEFAULT 0");
        // Restaurant tables that predate position_x and position_y all read 0,0 and sit on the
        // same coordinates until they are moved.
        EnsureColumnExists(conn, "restaurant_tables", "position_y", "INTEGER NOT NULL DEFAULT 0");

        // station defaults to 'CUISINE', the same text as the kitchen_station_code defaults on
        // products and order_items further down, so rows that took the defaults match each other.
        EnsureColumnExists(conn, "restaurant_order_items", "station", "TEXT NOT NULL DEFAULT 'CUISINE'");
        EnsureColumnExists(conn, "restaurant_order_items", "preparation_started_at", "TEXT");
        EnsureColumnExists(conn, "restaurant_order_items", "ready_at", "TEXT");
        EnsureColumnExists(conn, "restaurant_order_items", "served_at", "TEXT");

        // 20. Moteur Marketing, Packs, Fabrication & TPE v2.6.0
        EnsureColumnExists(conn, "promotions", "code", "TEXT NOT NULL DEFAULT ''");
        EnsureColumnExists(conn, "promotions", "min_quantity", "REAL NOT NULL DEFAULT 1.0");
        EnsureColumnExists(conn, "promotions", "get_quantity_y", "REAL NOT NULL DEFAULT 0.0");
        EnsureColumnExists(conn, "promotions", "max_discount_amount", "REAL NOT NULL DEFAULT 0.0");
        EnsureColumnExists(conn, "promotions", "start_time", "TEXT");
        EnsureColumnExists(conn, "promotions", "end_time", "TEXT");
        // Columns ending in _json hold JSON as plain TEXT, and nothing in this schema validates
        // their contents. Readers must handle NULL on older rows as well as text that does not
        // parse.
        EnsureColumnExists(conn, "promotions", "allowed_days_json", "TEXT");
        EnsureColumnExists(conn, "promotions", "target_type", "TEXT NOT NULL DEFAULT 'ALL'");
        EnsureColumnExists(conn, "promotions", "applicable_customers_json", "TEXT");
        EnsureColumnExists(conn, "promotions", "target_customer_group", "TEXT NOT NULL DEFAULT 'ALL'");
        EnsureColumnExists(conn, "promotions", "store_id", "TEXT");
        EnsureColumnExists(conn, "promotions", "terminal_id", "TEXT");
        // Older promotions read as automatic (is_automatic 1), not stackable (is_stackable 0) and
        // needing no code (requires_code 0) until they are edited.
        EnsureColumnExists(conn, "promotions", "is_automatic", "INTEGER NOT NULL DEFAULT 1");
        EnsureColumnExists(conn, "promotions", "is_stackable", "INTEGER NOT NULL DEFAULT 0");
        EnsureColumnExists(conn, "promotions", "requires_code", "INTEGER NOT NULL DEFAULT 0");
        EnsureColumnExists(conn, "promotions", "usage_limit", "INTEGER NOT NULL DEFAULT 0");
        EnsureColumnExists(conn, "promotions", "usage_limit_per_customer", "INTEGER NOT NULL DEFAULT 0");
        EnsureColumnExists(conn, "promotions", "check_stock_available", "INTEGER NOT NULL DEFAULT 1");
        // times_used, total_discount_given and total_revenue_generated are running totals stored
        // on the promotion and starting at zero. Nothing in the schema keeps them equal to the
        // rows in promotion_usages, so any writer that records a usage has to update both.
        EnsureColumnExists(conn, "promotions", "times_used", "INTEGER NOT NULL DEFAULT 0");
        EnsureColumnExists(conn, "promotions", "total_discount_given", "REAL NOT NULL DEFAULT 0.0");
        EnsureColumnExists(conn, "promotions", "total_revenue_generated", "REAL NOT NULL DEFAULT 0.0");
        EnsureColumnExists(conn, "promotions", "is_deleted", "INTEGER NOT NULL DEFAULT 0");
        EnsureColumnExists(conn, "promotions", "deleted_at", "TEXT");
        EnsureColumnExists(conn, "promotions", "updated_at", "TEXT");

        conn.Execute(@"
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

                CREATE TABLE IF NOT EXISTS brands (
                    id TEXT PRIMARY KEY,
                    tenant_id TEXT NOT NULL,
                    code TEXT NOT NULL,
                    name TEXT NOT NULL,
                    logo_url TEXT,
                    description TEXT,
                    website TEXT,
                    country TEXT DEFAULT 'Tunisie',
                    is_active INTEGER NOT NULL DEFAULT 1,
                    created_at TEXT NOT NULL DEFAULT CURRENT_TIMESTAMP
                );

                CREATE TABLE IF NOT EXISTS pack_items (
                    id TEXT PRIMARY KEY,
                    pack_product_id TEXT NOT NULL,
                    component_product_id TEXT NOT NULL,
                    quantity REAL NOT NULL DEFAULT 1.0,
                    unit_selling_price REAL NOT NULL DEFAULT 0.0,
                    FOREIGN KEY (pack_product_id) REFERENCES products(id),
                    FOREIGN KEY (component_product_id) REFERENCES products(id)
                );

                CREATE TABLE IF NOT EXISTS fabrication_orders (
                    id TEXT PRIMARY KEY,
                    order_number TEXT NOT NULL,
                    tenant_id TEXT NOT NULL,
                    store_id TEXT NOT NULL,
                    composite_product_id TEXT NOT NULL,
                    target_quantity REAL NOT NULL DEFAULT 1.0,
                    produced_quantity REAL NOT NULL DEFAULT 1.0,
                    total_cost REAL NOT NULL DEFAULT 0.0,
                    status TEXT NOT NULL DEFAULT 'COMPLETED',
                    notes TEXT,
                    user_id TEXT NOT NULL,
                    created_at TEXT NOT NULL DEFAULT CURRENT_TIMESTAMP,
                    FOREIGN KEY (composite_product_id) REFERENCES products(id)
                );

                CREATE TABLE IF NOT EXISTS fabrication_order_items (
                    id TEXT PRIMARY KEY,
                    fabrication_order_id TEXT NOT NULL,
                    ingredient_product_id TEXT NOT NULL,
                    quantity_required REAL NOT NULL DEFAULT 1.0,
                    quantity_consumed REAL NOT NULL DEFAULT 1.0,
                    unit_cost REAL NOT NULL DEFAULT 0.0,
                    total_cost REAL NOT NULL DEFAULT 0.0,
                    FOREIGN KEY (fabrication_order_id) REFERENCES fabrication_orders(id),
                    FOREIGN KEY (ingredient_product_id) REFERENCES products(id)
                );

                CREATE TABLE IF NOT EXISTS loyalty_tiers (
                    id TEXT PRIMARY KEY,
                    name TEXT NOT NULL,
                    min_points_required INTEGER NOT NULL DEFAULT 0,
                    discount_rate_percent REAL NOT NULL DEFAULT 0.0,
                    color TEXT DEFAULT '#CD7F32',
                    is_active INTEGER NOT NULL DEFAULT 1
                );

                CREATE TABLE IF NOT EXISTS loyalty_rewards (
                    id TEXT PRIMARY KEY,
                    name TEXT NOT NULL,
                    points_cost INTEGER NOT NULL DEFAULT 100,
                    reward_value_dt REAL NOT NULL DEFAULT 10.0,
                    description TEXT,
                    is_active INTEGER NOT NULL DEFAULT 1
                );

                CREATE TABLE IF NOT EXISTS loyalty_ledgers (
                    id TEXT PRIMARY KEY,
                    customer_id TEXT NOT NULL,
                    sale_id TEXT,
                    points_earned INTEGER NOT NULL DEFAULT 0,
                    points_spent INTEGER NOT NULL DEFAULT 0,
                    reason TEXT,
                    created_at TEXT NOT NULL DEFAULT CURRENT_TIMESTAMP,
                    FOREIGN KEY (customer_id) REFERENCES customers(id)
                );

                CREATE TABLE IF NOT EXISTS loyalty_programs (
                    id TEXT PRIMARY KEY,
                    tenant_id TEXT NOT NULL,
                    name TEXT NOT NULL,
                    description TEXT,
                    program_type TEXT NOT NULL DEFAULT 'POINTS',
                    points_per_dinar_spent REAL NOT NULL DEFAULT 1.0,
                    dinars_per_point_redeemed REAL NOT NULL DEFAULT 0.05,
                    expiration_months INTEGER NOT NULL DEFAULT 12,
                    is_active INTEGER NOT NULL DEFAULT 1,
                    created_at TEXT NOT NULL DEFAULT CURRENT_TIMESTAMP
                );

                CREATE TABLE IF NOT EXISTS loyalty_cards (
                    id TEXT PRIMARY KEY,
                    tenant_id TEXT NOT NULL,
                    card_number TEXT NOT NULL UNIQUE,
                    barcode TEXT,
                    customer_id TEXT NOT NULL,
                    customer_name TEXT,
                    customer_phone TEXT,
                    program_id TEXT,
                    program_name TEXT,
                    tier TEXT NOT NULL DEFAULT 'BRONZE',
                    current_points INTEGER NOT NULL DEFAULT 0,
                    lifetime_points INTEGER NOT NULL DEFAULT 0,
                    status TEXT NOT NULL DEFAULT 'ACTIVE',
                    created_at TEXT NOT NULL DEFAULT CURRENT_TIMESTAMP,
                    expires_at TEXT,
                    FOREIGN KEY (customer_id) REFERENCES customers(id)
                );

                CREATE TABLE IF NOT EXISTS loyalty_rules (
                    id TEXT PRIMARY KEY,
                    tenant_id TEXT NOT NULL,
                    name TEXT NOT NULL,
                    rule_type TEXT NOT NULL DEFAULT 'MULTIPLIER',
                    multiplier REAL NOT NULL DEFAULT 2.0,
                    bonus_points INTEGER NOT NULL DEFAULT 0,
                    target_category TEXT,
                    target_product_id TEXT,
                    day_of_week TEXT,
                    min_spend REAL NOT NULL DEFAULT 0.0,
                    is_active INTEGER NOT NULL DEFAULT 1,
                    created_at TEXT NOT NULL DEFAULT CURRENT_TIMESTAMP
                );

                CREATE TABLE IF NOT EXISTS customer_segments (
                    id TEXT PRIMARY KEY,
                    code TEXT NOT NULL UNIQUE,
                    name TEXT NOT NULL,
                    description TEXT,
                    criteria_type TEXT NOT NULL DEFAULT 'MIN_SPEND',
                    threshold_value REAL NOT NULL DEFAULT 2000.0,
                    member_count INTEGER NOT NULL DEFAULT 0,
                    badge_color TEXT DEFAULT '#8B5CF6',
                    is_active INTEGER NOT NULL DEFAULT 1
                );

                CREATE TABLE IF NOT EXISTS backup_history (
                    id TEXT PRIMARY KEY,
                    file_name TEXT NOT NULL,
                    file_path TEXT NOT NULL,
                    backup_type TEXT NOT NULL DEFAULT 'Manuel',
                    destination TEXT NOT NULL DEFAULT 'D:',
                    size_bytes INTEGER NOT NULL DEFAULT 0,
                    status TEXT NOT NULL DEFAULT 'SUCCESS',
                    user_name TEXT NOT NULL DEFAULT 'Admin',
                    created_at TEXT NOT NULL DEFAULT CURRENT_TIMESTAMP
                );

                                CREATE TABLE IF NOT EXISTS tpe_devices (
                    id TEXT PRIMARY KEY,
                    tenant_id TEXT NOT NULL,
                    store_id TEXT NOT NULL,
                    assigned_terminal_id TEXT,
                    is_backup_device INTEGER NOT NULL DEFAULT 0,
                    internal_code TEXT NOT NULL,
                    name TEXT NOT NULL,
                    serial_number TEXT,
                    brand TEXT NOT NULL,
                    model TEXT NOT NULL,
                    device_type TEXT NOT NULL,
                    firmware_version TEXT,
                    provider_name TEXT,
                    acquirer_bank TEXT,
                    terminal_id_tid TEXT,
                    merchant_id_mid TEXT,
                    connection_type TEXT NOT NULL,
                    ip_address TEXT,
                    port INTEGER NOT NULL DEFAULT 8080,
                    com_port TEXT,
                    baud_rate INTEGER NOT NULL DEFAULT 9600,
                    timeout_seconds INTEGER NOT NULL DEFAULT 60,
                    protocol_type TEXT NOT NULL,
                    config_json TEXT,
                    status TEXT NOT NULL DEFAULT 'CONNECTED',
                    is_active INTEGER NOT NULL DEFAULT 1,
                    last_heartbeat_at TEXT,
                    created_at TEXT NOT NULL,
                    updated_at TEXT NOT NULL
                );

                CREATE TABLE IF NOT EXISTS tpe_transactions (
                    id TEXT PRIMARY KEY,
                    tenant_id TEXT NOT NULL,
                    store_id TEXT NOT NULL,
                    terminal_id TEXT NOT NULL,
                    tpe_device_id TEXT NOT NULL,
                    sale_id TEXT,
                    session_id TEXT NOT NULL,
                    user_id TEXT NOT NULL,
                    transaction_number TEXT NOT NULL,
                    provider_transaction_id TEXT,
                    authorization_code TEXT,
                    card_scheme TEXT NOT NULL DEFAULT 'CB',
                    card_masked_pan TEXT,
                    amount REAL NOT NULL,
                    currency TEXT NOT NULL DEFAULT 'DT',
                    status TEXT NOT NULL DEFAULT 'PENDING',
                    response_code TEXT,
                    response_message TEXT,
                    raw_response TEXT,
                    created_at TEXT NOT NULL,
                    completed_at TEXT
                );

                CREATE TABLE IF NOT EXISTS custom_reports (
                    id TEXT PRIMARY KEY,
                    name TEXT NOT NULL,
                    category TEXT NOT NULL DEFAULT 'SALES',
                    description TEXT,
                    filters_json TEXT,
                    columns_json TEXT,
                    created_at TEXT NOT NULL DEFAULT CURRENT_TIMESTAMP
                );
            ");

        // parent_id is nullable TEXT with no foreign key. Nothing at the schema level stops a
        // category from naming a missing id, or its own id, as its parent, so code that walks the
        // category tree has to guard against cycles.
        EnsureColumnExists(conn, "categories", "code", "TEXT NOT NULL DEFAULT ''");
        EnsureColumnExists(conn, "categories", "parent_id", "TEXT");
        EnsureColumnExists(conn, "categories", "description", "TEXT");
        // Every category that predates sort_order reads 0. When several rows tie on it, ORDER BY
        // sort_order alone leaves their relative order unspecified in SQLite, so add a second sort
        // key.
        EnsureColumnExists(conn, "categories", "sort_order", "INTEGER NOT NULL DEFAULT 0");
        EnsureColumnExists(conn, "categories", "is_active", "INTEGER NOT NULL DEFAULT 1");

        // 👑 PATCH 2: Migration de la table 'units' manquante en v2.4.6
        EnsureColumnExists(conn, "units", "symbol", "TEXT NOT NULL DEFAULT 'pcs'");
        EnsureColumnExists(conn, "units", "allow_decimals", "INTEGER NOT NULL DEFAULT 0");
        // base_unit_id has no foreign key and conversion_rate defaults to 1.0. An older unit
        // therefore points at no base unit, and its rate is 1.0, which leaves any quantity
        // multiplied by it unchanged.
        EnsureColumnExists(conn, "units", "base_unit_id", "TEXT");
        EnsureColumnExists(conn, "units", "conversion_rate", "REAL NOT NULL DEFAULT 1.0");
        EnsureColumnExists(conn, "units", "is_active", "INTEGER NOT NULL DEFAULT 1");

        // 👑 PATCH 3: Colonnes produits, recettes des componsés et articles v2.4.0
        EnsureColumnExists(conn, "products", "product_type", "TEXT NOT NULL DEFAULT 'Simple'");
        // bom_deduction_mode and product_type are free text with the defaults 'AT_FABRICATION' and
        // 'Simple'. Code comparing them must use exactly these spellings, including the capital S
        // in Simple.
        EnsureColumnExists(conn, "products", "bom_deduction_mode", "TEXT NOT NULL DEFAULT 'AT_FABRICATION'");
        EnsureColumnExists(conn, "products", "parent_product_id", "TEXT");
        EnsureColumnExists(conn, "products", "attributes_json", "TEXT");
        EnsureColumnExists(conn, "products", "brand_id", "TEXT");
        EnsureColumnExists(conn, "products", "image_url", "TEXT");
        // Older products read track_inventory 1, allow_fractional 0 and min_stock_alert 5.0.
        // min_stock_alert is REAL, so fractional thresholds are stored as given.
        EnsureColumnExists(conn, "products", "track_inventory", "INTEGER NOT NULL DEFAULT 1");
        EnsureColumnExists(conn, "products", "allow_fractional", "INTEGER NOT NULL DEFAULT 0");
        EnsureColumnExists(conn, "products", "min_stock_alert", "REAL NOT NULL DEFAULT 5.0");

        // product_recipes.version is INTEGER, so versions compare numerically (10 > 2), unlike the
        // TEXT version column on documentation_articles further down.
        EnsureColumnExists(conn, "product_recipes", "version", "INTEGER NOT NULL DEFAULT 1");
        EnsureColumnExists(conn, "product_recipes", "yield_quantity", "REAL NOT NULL DEFAULT 1.0");
        EnsureColumnExists(conn, "product_recipes", "preparation_time_minutes", "REAL NOT NULL DEFAULT 15.0");
        EnsureColumnExists(conn, "product_recipes", "loss_percent", "REAL NOT NULL DEFAULT 0.0");
        EnsureColumnExists(conn, "product_recipes", "estimated_unit_cost", "REAL NOT NULL DEFAULT 0.0");
        EnsureColumnExists(conn, "product_recipes", "notes", "TEXT");

        EnsureColumnExists(conn, "product_recipe_items", "loss_percent", "REAL NOT NULL DEFAULT 0.0");
        EnsureColumnExists(conn, "product_recipe_items", "notes", "TEXT");

        // Garantir les colonnes v2.5.1 sur toutes les tables cibles
        EnsureColumnExists(conn, "quotes", "tenant_id", "TEXT NOT NULL DEFAULT ''");
        EnsureColumnExists(conn, "quotes", "store_id", "TEXT NOT NULL DEFAULT ''");
        // document_number is NOT NULL with an empty default, and no unique index is created on it
        // here. Every quote that predates the column shares the same empty number.
        EnsureColumnExists(conn, "quotes", "document_number", "TEXT NOT NULL DEFAULT ''");
        // customer_id is nullable while customer_name is NOT NULL. A quote can carry a name
        // without being linked to a customer record, and the same pattern repeats on the other
        // documents in this block.
        EnsureColumnExists(conn, "quotes", "customer_id", "TEXT");
        EnsureColumnExists(conn, "quotes", "customer_name", "TEXT NOT NULL DEFAULT ''");
        EnsureColumnExists(conn, "quotes", "sub_total", "REAL NOT NULL DEFAULT 0.0");
        EnsureColumnExists(conn, "quotes", "discount_total", "REAL NOT NULL DEFAULT 0.0");
        EnsureColumnExists(conn, "quotes", "tax_total", "REAL NOT NULL DEFAULT 0.0");
        EnsureColumnExists(conn, "quotes", "total_amount", "REAL NOT NULL DEFAULT 0.0");
        EnsureColumnExists(conn, "quotes", "status", "TEXT NOT NULL DEFAULT 'BROUILLON'");
        EnsureColumnExists(conn, "quotes", "valid_until", "TEXT NOT NULL DEFAULT ''");
        EnsureColumnExists(conn, "quotes", "notes", "TEXT");
        EnsureColumnExists(conn, "quotes", "user_id", "TEXT NOT NULL DEFAULT ''");
        EnsureColumnExists(conn, "quotes", "created_at", "TEXT NOT NULL DEFAULT CURRENT_TIMESTAMP");

        // Child rows link to their parent through plain TEXT ids, here quote_id, with no foreign
        // key. Deleting a quote does not remove its items, and an item can name a quote that does
        // not exist.
        EnsureColumnExists(conn, "quote_items", "quote_id", "TEXT NOT NULL DEFAULT ''");
        EnsureColumnExists(conn, "quote_items", "product_id", "TEXT NOT NULL DEFAULT ''");
        EnsureColumnExists(conn, "quote_items", "product_name", "TEXT NOT NULL DEFAULT ''");
        EnsureColumnExists(conn, "quote_items", "quantity", "REAL NOT NULL DEFAULT 0.0");
        EnsureColumnExists(conn, "quote_items", "unit_price", "REAL NOT NULL DEFAULT 0.0");
        EnsureColumnExists(conn, "quote_items", "discount_amount", "REAL NOT NULL DEFAULT 0.0");
        EnsureColumnExists(conn, "quote_items", "tax_rate", "REAL NOT NULL DEFAULT 19.0");
        EnsureColumnExists(conn, "quote_items", "total_line", "REAL NOT NULL DEFAULT 0.0");

        EnsureColumnExists(conn, "delivery_notes", "tenant_id", "TEXT NOT NULL DEFAULT ''");
        EnsureColumnExists(conn, "delivery_notes", "store_id", "TEXT NOT NULL DEFAULT ''");
        EnsureColumnExists(conn, "delivery_notes", "quote_id", "TEXT");
        EnsureColumnExists(conn, "delivery_notes", "document_number", "TEXT NOT NULL DEFAULT ''");
        EnsureColumnExists(conn, "delivery_notes", "customer_id", "TEXT");
        EnsureColumnExists(conn, "delivery_notes", "customer_name", "TEXT NOT NULL DEFAULT ''");
        EnsureColumnExists(conn, "delivery_notes", "delivery_address", "TEXT");
        EnsureColumnExists(conn, "delivery_notes", "driver_name", "TEXT");
        EnsureColumnExists(conn, "delivery_notes", "sub_total", "REAL NOT NULL DEFAULT 0.0");
        EnsureColumnExists(conn, "delivery_notes", "tax_total", "REAL NOT NULL DEFAULT 0.0");
        EnsureColumnExists(conn, "delivery_notes", "total_amount", "REAL NOT NULL DEFAULT 0.0");
        EnsureColumnExists(conn, "delivery_notes", "status", "TEXT NOT NULL DEFAULT 'EN_PRÉPARATION'");
        // shipped_at and delivered_at are independent nullable timestamps. The schema does not
        // require shipped_at to be set before delivered_at.
        EnsureColumnExists(conn, "delivery_notes", "shipped_at", "TEXT");
        EnsureColumnExists(conn, "delivery_notes", "delivered_at", "TEXT");
        EnsureColumnExists(conn, "delivery_notes", "notes", "TEXT");
        EnsureColumnExists(conn, "delivery_notes", "user_id", "TEXT NOT NULL DEFAULT ''");
        EnsureColumnExists(conn, "delivery_notes", "created_at", "TEXT NOT NULL DEFAULT CURRENT_TIMESTAMP");

        EnsureColumnExists(conn, "delivery_note_items", "delivery_note_id", "TEXT NOT NULL DEFAULT ''");
        EnsureColumnExists(conn, "delivery_note_items", "product_id", "TEXT NOT NULL DEFAULT ''");
        EnsureColumnExists(conn, "delivery_note_items", "product_name", "TEXT NOT NULL DEFAULT ''");
        EnsureColumnExists(conn, "delivery_note_items", "quantity", "REAL NOT NULL DEFAULT 0.0");
        EnsureColumnExists(conn, "delivery_note_items", "unit_price", "REAL NOT NULL DEFAULT 0.0");
        EnsureColumnExists(conn, "delivery_note_items", "tax_rate", "REAL NOT NULL DEFAULT 19.0");
        EnsureColumnExists(conn, "delivery_note_items", "total_line", "REAL NOT NULL DEFAULT 0.0");

        EnsureColumnExists(conn, "invoices", "tenant_id", "TEXT NOT NULL DEFAULT ''");
        EnsureColumnExists(conn, "invoices", "store_id", "TEXT NOT NULL DEFAULT ''");
        EnsureColumnExists(conn, "invoices", "quote_id", "TEXT");
        EnsureColumnExists(conn, "invoices", "delivery_note_id", "TEXT");
        EnsureColumnExists(conn, "invoices", "document_number", "TEXT NOT NULL DEFAULT ''");
        EnsureColumnExists(conn, "invoices", "customer_id", "TEXT");
        EnsureColumnExists(conn, "invoices", "customer_name", "TEXT NOT NULL DEFAULT ''");
        EnsureColumnExists(conn, "invoices", "customer_tax_number", "TEXT");
        EnsureColumnExists(conn, "invoices", "sub_total", "REAL NOT NULL DEFAULT 0.0");
        EnsureColumnExists(conn, "invoices", "discount_total", "REAL NOT NULL DEFAULT 0.0");
        EnsureColumnExists(conn, "invoices", "tax_total", "REAL NOT NULL DEFAULT 0.0");
        EnsureColumnExists(conn, "invoices", "stamp_tax", "REAL NOT NULL DEFAULT 1.0");
        EnsureColumnExists(conn, "invoices", "total_amount", "REAL NOT NULL DEFAULT 0.0");
        EnsureColumnExists(conn, "invoices", "paid_amount", "REAL NOT NULL DEFAULT 0.0");
        EnsureColumnExists(conn, "invoices", "status", "TEXT NOT NULL DEFAULT 'NON_PAYÉE'");
        EnsureColumnExists(conn, "invoices", "due_date", "TEXT NOT NULL DEFAULT ''");
        EnsureColumnExists(conn, "invoices", "notes", "TEXT");
        EnsureColumnExists(conn, "invoices", "user_id", "TEXT NOT NULL DEFAULT ''");
        EnsureColumnExists(conn, "invoices", "created_at", "TEXT NOT NULL DEFAULT CURRENT_TIMESTAMP");

        EnsureColumnExists(conn, "invoice_items", "invoice_id", "TEXT NOT NULL DEFAULT ''");
        EnsureColumnExists(conn, "invoice_items", "product_id", "TEXT NOT NULL DEFAULT ''");
        EnsureColumnExists(conn, "invoice_items", "product_name", "TEXT NOT NULL DEFAULT ''");
        EnsureColumnExists(conn, "invoice_items", "quantity", "REAL NOT NULL DEFAULT 0.0");
        EnsureColumnExists(conn, "invoice_items", "unit_price", "REAL NOT NULL DEFAULT 0.0");
        EnsureColumnExists(conn, "invoice_items", "discount_amount", "REAL NOT NULL DEFAULT 0.0");
        EnsureColumnExists(conn, "invoice_items", "tax_rate", "REAL NOT NULL DEFAULT 19.0");
        EnsureColumnExists(conn, "invoice_items", "tax_amount", "REAL NOT NULL DEFAULT 0.0");
        EnsureColumnExists(conn, "invoice_items", "total_line", "REAL NOT NULL DEFAULT 0.0");

        EnsureColumnExists(conn, "invoice_payments", "invoice_id", "TEXT NOT NULL DEFAULT ''");
        // Older invoice payments read method 'CASH' and an amount of 0.0. Payment rows carry no
        // NOT NULL link check beyond invoice_id being non-NULL text.
        EnsureColumnExists(conn, "invoice_payments", "method", "TEXT NOT NULL DEFAULT 'CASH'");
        EnsureColumnExists(conn, "invoice_payments", "amount", "REAL NOT NULL DEFAULT 0.0");
        EnsureColumnExists(conn, "invoice_payments", "reference", "TEXT");
        EnsureColumnExists(conn, "invoice_payments", "payment_date", "TEXT NOT NULL DEFAULT CURRENT_TIMESTAMP");
        EnsureColumnExists(conn, "invoice_payments", "user_id", "TEXT NOT NULL DEFAULT ''");

        EnsureColumnExists(conn, "credit_notes", "tenant_id", "TEXT NOT NULL DEFAULT ''");
        EnsureColumnExists(conn, "credit_notes", "store_id", "TEXT NOT NULL DEFAULT ''");
        // original_invoice_id is nullable, so a credit note can exist without pointing at the
        // invoice it relates to.
        EnsureColumnExists(conn, "credit_notes", "original_invoice_id", "TEXT");
        EnsureColumnExists(conn, "credit_notes", "document_number", "TEXT NOT NULL DEFAULT ''");
        EnsureColumnExists(conn, "credit_notes", "customer_id", "TEXT");
        EnsureColumnExists(conn, "credit_notes", "customer_name", "TEXT NOT NULL DEFAULT ''");
        EnsureColumnExists(conn, "credit_notes", "sub_total", "REAL NOT NULL DEFAULT 0.0");
        EnsureColumnExists(conn, "credit_notes", "tax_total", "REAL NOT NULL DEFAULT 0.0");
        EnsureColumnExists(conn, "credit_notes", "total_amount", "REAL NOT NULL DEFAULT 0.0");
        EnsureColumnExists(conn, "credit_notes", "restock_articles", "INTEGER NOT NULL DEFAULT 1");
        EnsureColumnExists(conn, "credit_notes", "status", "TEXT NOT NULL DEFAULT 'ACTIF'");
        EnsureColumnExists(conn, "credit_notes", "reason", "TEXT");
        EnsureColumnExists(conn, "credit_notes", "user_id", "TEXT NOT NULL DEFAULT ''");
        EnsureColumnExists(conn, "credit_notes", "created_at", "TEXT NOT NULL DEFAULT CURRENT_TIMESTAMP");

        EnsureColumnExists(conn, "credit_note_items", "credit_note_id", "TEXT NOT NULL DEFAULT ''");
        EnsureColumnExists(conn, "credit_note_items", "product_id", "TEXT NOT NULL DEFAULT ''");
        EnsureColumnExists(conn, "credit_note_items", "product_name", "TEXT NOT NULL DEFAULT ''");
        EnsureColumnExists(conn, "credit_note_items", "quantity", "REAL NOT NULL DEFAULT 0.0");
        EnsureColumnExists(conn, "credit_note_items", "unit_price", "REAL NOT NULL DEFAULT 0.0");
        EnsureColumnExists(conn, "credit_note_items", "tax_rate", "REAL NOT NULL DEFAULT 19.0");
        EnsureColumnExists(conn, "credit_note_items", "total_line", "REAL NOT NULL DEFAULT 0.0");

        EnsureColumnExists(conn, "stock_out_notes", "tenant_id", "TEXT NOT NULL DEFAULT ''");
        EnsureColumnExists(conn, "stock_out_notes", "store_id", "TEXT NOT NULL DEFAULT ''");
        EnsureColumnExists(conn, "stock_out_notes", "document_number", "TEXT NOT NULL DEFAULT ''");
        EnsureColumnExists(conn, "stock_out_notes", "reason", "TEXT NOT NULL DEFAULT 'USAGE_INTERNE'");
        EnsureColumnExists(conn, "stock_out_notes", "notes", "TEXT");
        EnsureColumnExists(conn, "stock_out_notes", "total_cost_pmp", "REAL NOT NULL DEFAULT 0.0");
        EnsureColumnExists(conn, "stock_out_notes", "user_id", "TEXT NOT NULL DEFAULT ''");
        EnsureColumnExists(conn, "stock_out_notes", "created_at", "TEXT NOT NULL DEFAULT CURRENT_TIMESTAMP");

        EnsureColumnExists(conn, "stock_out_note_items", "stock_out_note_id", "TEXT NOT NULL DEFAULT ''");
        EnsureColumnExists(conn, "stock_out_note_items", "product_id", "TEXT NOT NULL DEFAULT ''");
        EnsureColumnExists(conn, "stock_out_note_items", "product_name", "TEXT NOT NULL DEFAULT ''");
        EnsureColumnExists(conn, "stock_out_note_items", "quantity", "REAL NOT NULL DEFAULT 0.0");
        // unit_cost_pmp and total_cost are separate stored REAL values. Nothing here derives one
        // from the other or from quantity.
        EnsureColumnExists(conn, "stock_out_note_items", "unit_cost_pmp", "REAL NOT NULL DEFAULT 0.0");
        EnsureColumnExists(conn, "stock_out_note_items", "total_cost", "REAL NOT NULL DEFAULT 0.0");

        // customer_account_entries stores debit_amount, credit_amount and balance_after as
        // independent REAL columns. The schema does not derive balance_after from the other two,
        // so each writer must compute it consistently.
        EnsureColumnExists(conn, "customer_account_entries", "customer_id", "TEXT NOT NULL DEFAULT ''");
        EnsureColumnExists(conn, "customer_account_entries", "document_type", "TEXT NOT NULL DEFAULT ''");
        EnsureColumnExists(conn, "customer_account_entries", "document_number", "TEXT NOT NULL DEFAULT ''");
        EnsureColumnExists(conn, "customer_account_entries", "reference_id", "TEXT");
        EnsureColumnExists(conn, "customer_account_entries", "debit_amount", "REAL NOT NULL DEFAULT 0.0");
        EnsureColumnExists(conn, "customer_account_entries", "credit_amount", "REAL NOT NULL DEFAULT 0.0");
        EnsureColumnExists(conn, "customer_account_entries", "balance_after", "REAL NOT NULL DEFAULT 0.0");
        EnsureColumnExists(conn, "customer_account_entries", "notes", "TEXT");
        EnsureColumnExists(conn, "customer_account_entries", "created_at", "TEXT NOT NULL DEFAULT CURRENT_TIMESTAMP");

        EnsureColumnExists(conn, "returns", "tenant_id", "TEXT NOT NULL DEFAULT ''");
        EnsureColumnExists(conn, "returns", "store_id", "TEXT NOT NULL DEFAULT ''");
        EnsureColumnExists(conn, "returns", "original_sale_id", "TEXT");
        EnsureColumnExists(conn, "returns", "original_invoice_id", "TEXT");
        EnsureColumnExists(conn, "returns", "document_number", "TEXT NOT NULL DEFAULT ''");
        EnsureColumnExists(conn, "returns", "customer_id", "TEXT");
        EnsureColumnExists(conn, "returns", "customer_name", "TEXT NOT NULL DEFAULT ''");
        EnsureColumnExists(conn, "returns", "user_id", "TEXT NOT NULL DEFAULT ''");
        EnsureColumnExists(conn, "returns", "reason", "TEXT NOT NULL DEFAULT ''");
        EnsureColumnExists(conn, "returns", "total_refunded", "REAL NOT NULL DEFAULT 0.0");
        EnsureColumnExists(conn, "returns", "action_taken", "TEXT NOT NULL DEFAULT 'AVOIR'");
        EnsureColumnExists(conn, "returns", "created_at", "TEXT NOT NULL DEFAULT CURRENT_TIMESTAMP");

        EnsureColumnExists(conn, "return_items", "return_id", "TEXT NOT NULL DEFAULT ''");
        EnsureColumnExists(conn, "return_items", "product_id", "TEXT NOT NULL DEFAULT ''");
        EnsureColumnExists(conn, "return_items", "product_name", "TEXT NOT NULL DEFAULT ''");
        EnsureColumnExists(conn, "return_items", "quantity", "REAL NOT NULL DEFAULT 0.0");
        EnsureColumnExists(conn, "return_items", "unit_price", "REAL NOT NULL DEFAULT 0.0");
        // restock_action defaults to 'RESTOCK', so return items that predate the column read as
        // put back into stock.
        EnsureColumnExists(conn, "return_items", "restock_action", "TEXT NOT NULL DEFAULT 'RESTOCK'");

        // Clients v2.5.1 alignment
        EnsureColumnExists(conn, "customers", "tax_id", "TEXT");
        EnsureColumnExists(conn, "customers", "customer_type", "TEXT NOT NULL DEFAULT 'PARTICULIER'");
        EnsureColumnExists(conn, "customers", "debt_balance", "REAL NOT NULL DEFAULT 0.0");
        EnsureColumnExists(conn, "customers", "loyalty_points", "INTEGER NOT NULL DEFAULT 0");
        EnsureColumnExists(conn, "customers", "loyalty_tier_name", "TEXT NOT NULL DEFAULT 'BRONZE'");
        EnsureColumnExists(conn, "customers", "max_credit_limit", "REAL NOT NULL DEFAULT 500.0");
        EnsureColumnExists(conn, "customers", "notes", "TEXT");
        EnsureColumnExists(conn, "customers", "is_active", "INTEGER NOT NULL DEFAULT 1");

        // Fournisseurs v2.5.1 alignment
        EnsureColumnExists(conn, "suppliers", "contact_person", "TEXT");
        EnsureColumnExists(conn, "suppliers", "payment_terms", "TEXT DEFAULT '30 jours fin de mois'");
        EnsureColumnExists(conn, "suppliers", "balance_due", "REAL NOT NULL DEFAULT 0.0");
        EnsureColumnExists(conn, "suppliers", "tax_number", "TEXT");
        EnsureColumnExists(conn, "suppliers", "is_active", "INTEGER NOT NULL DEFAULT 1");

        // POS V2.5.1 alignment
        EnsureColumnExists(conn, "sales", "discount_total", "REAL NOT NULL DEFAULT 0.0");
        EnsureColumnExists(conn, "sales", "tax_total", "REAL NOT NULL DEFAULT 0.0");
        EnsureColumnExists(conn, "sales", "paid_amount", "REAL NOT NULL DEFAULT 0.0");
        // change_amount and paid_amount are stored values. Nothing here computes change from paid
        // minus total, so older sales read 0.0 for both.
        EnsureColumnExists(conn, "sales", "change_amount", "REAL NOT NULL DEFAULT 0.0");
        EnsureColumnExists(conn, "sales", "status", "TEXT NOT NULL DEFAULT 'COMPLETED'");

        // product_barcode is NOT NULL with an empty default. Older sale items therefore hold empty
        // text rather than NULL, and a null check alone does not tell whether a barcode was
        // recorded.
        EnsureColumnExists(conn, "sale_items", "product_barcode", "TEXT NOT NULL DEFAULT ''");
        EnsureColumnExists(conn, "sale_items", "discount_amount", "REAL NOT NULL DEFAULT 0.0");
        EnsureColumnExists(conn, "sale_items", "tax_rate", "REAL NOT NULL DEFAULT 19.0");
        EnsureColumnExists(conn, "sale_items", "tax_amount", "REAL NOT NULL DEFAULT 0.0");
        EnsureColumnExists(conn, "sale_items", "unit_cost_pmp", "REAL NOT NULL DEFAULT 0.0");

        // GMAO / Delivery v2.5.1 alignment
        EnsureColumnExists(conn, "orders", "ready_at", "TEXT");
        EnsureColumnExists(conn, "orders", "notes", "TEXT");
        // deliveries gets three nullable columns. Rows that predate them read NULL for the
        // schedule, the delivery time and the notes.
        EnsureColumnExists(conn, "deliveries", "scheduled_at", "TEXT");
        EnsureColumnExists(conn, "deliveries", "delivered_at", "TEXT");
        EnsureColumnExists(conn, "deliveries", "notes", "TEXT");

        // Achats & Fournisseurs v2.6.6 tables
        EnsureColumnExists(conn, "purchase_invoices", "tenant_id", "TEXT NOT NULL DEFAULT ''");
        EnsureColumnExists(conn, "purchase_invoices", "store_id", "TEXT NOT NULL DEFAULT ''");
        EnsureColumnExists(conn, "purchase_invoices", "document_number", "TEXT NOT NULL DEFAULT ''");
        EnsureColumnExists(conn, "purchase_invoices", "supplier_id", "TEXT");
        EnsureColumnExists(conn, "purchase_invoices", "supplier_name", "TEXT NOT NULL DEFAULT ''");
        EnsureColumnExists(conn, "purchase_invoices", "supplier_tax_number", "TEXT");
        EnsureColumnExists(conn, "purchase_invoices", "sub_total", "REAL NOT NULL DEFAULT 0.0");
        EnsureColumnExists(conn, "purchase_invoices", "discount_total", "REAL NOT NULL DEFAULT 0.0");
        EnsureColumnExists(conn, "purchase_invoices", "tax_total", "REAL NOT NULL DEFAULT 0.0");
        // Purchase invoices also default stamp_tax to 1.0, so older purchase invoices read a stamp
        // amount of 1.0 while their stored totals are left as they were.
        EnsureColumnExists(conn, "purchase_invoices", "stamp_tax", "REAL NOT NULL DEFAULT 1.0");
        EnsureColumnExists(conn, "purchase_invoices", "total_amount", "REAL NOT NULL DEFAULT 0.0");
        EnsureColumnExists(conn, "purchase_invoices", "paid_amount", "REAL NOT NULL DEFAULT 0.0");
        EnsureColumnExists(conn, "purchase_invoices", "status", "TEXT NOT NULL DEFAULT 'NON_PAYÉE'");
        EnsureColumnExists(conn, "purchase_invoices", "due_date", "TEXT");
        EnsureColumnExists(conn, "purchase_invoices", "notes", "TEXT");
        EnsureColumnExists(conn, "purchase_invoices", "user_id", "TEXT NOT NULL DEFAULT ''");
        EnsureColumnExists(conn, "purchase_invoices", "created_at", "TEXT NOT NULL DEFAULT CURRENT_TIMESTAMP");

        EnsureColumnExists(conn, "purchase_invoice_items", "purchase_invoice_id", "TEXT NOT NULL DEFAULT ''");
        EnsureColumnExists(conn, "purchase_invoice_items", "product_id", "TEXT NOT NULL DEFAULT ''");
        EnsureColumnExists(conn, "purchase_invoice_items", "product_name", "TEXT NOT NULL DEFAULT ''");
        EnsureColumnExists(conn, "purchase_invoice_items", "quantity", "REAL NOT NULL DEFAULT 0.0");
        EnsureColumnExists(conn, "purchase_invoice_items", "unit_price", "REAL NOT NULL DEFAULT 0.0");
        EnsureColumnExists(conn, "purchase_invoice_items", "tax_rate", "REAL NOT NULL DEFAULT 19.0");
        EnsureColumnExists(conn, "purchase_invoice_items", "tax_amount", "REAL NOT NULL DEFAULT 0.0");
        EnsureColumnExists(conn, "purchase_invoice_items", "total_line", "REAL NOT NULL DEFAULT 0.0");

        EnsureColumnExists(conn, "purchase_orders", "tenant_id", "TEXT NOT NULL DEFAULT ''");
        EnsureColumnExists(conn, "purchase_orders", "store_id", "TEXT NOT NULL DEFAULT ''");
        EnsureColumnExists(conn, "purchase_orders", "document_number", "TEXT NOT NULL DEFAULT ''");
        EnsureColumnExists(conn, "purchase_orders", "supplier_id", "TEXT");
        EnsureColumnExists(conn, "purchase_orders", "supplier_name", "TEXT NOT NULL DEFAULT ''");
        EnsureColumnExists(conn, "purchase_orders", "sub_total", "REAL NOT NULL DEFAULT 0.0");
        EnsureColumnExists(conn, "purchase_orders", "tax_total", "REAL NOT NULL DEFAULT 0.0");
        EnsureColumnExists(conn, "purchase_orders", "total_amount", "REAL NOT NULL DEFAULT 0.0");
        EnsureColumnExists(conn, "purchase_orders", "status", "TEXT NOT NULL DEFAULT 'BROUILLON'");
        EnsureColumnExists(conn, "purchase_orders", "expected_delivery", "TEXT");
        EnsureColumnExists(conn, "purchase_orders", "notes", "TEXT");
        EnsureColumnExists(conn, "purchase_orders", "user_id", "TEXT NOT NULL DEFAULT ''");
        EnsureColumnExists(conn, "purchase_orders", "created_at", "TEXT NOT NULL DEFAULT CURRENT_TIMESTAMP");

        EnsureColumnExists(conn, "purchase_order_items", "purchase_order_id", "TEXT NOT NULL DEFAULT ''");
        EnsureColumnExists(conn, "purchase_order_items", "product_id", "TEXT NOT NULL DEFAULT ''");
        EnsureColumnExists(conn, "purchase_order_items", "product_name", "TEXT NOT NULL DEFAULT ''");
        EnsureColumnExists(conn, "purchase_order_items", "quantity", "REAL NOT NULL DEFAULT 0.0");
        EnsureColumnExists(conn, "purchase_order_items", "unit_price", "REAL NOT NULL DEFAULT 0.0");
        EnsureColumnExists(conn, "purchase_order_items", "tax_rate", "REAL NOT NULL DEFAULT 19.0");
        EnsureColumnExists(conn, "purchase_order_items", "total_line", "REAL NOT NULL DEFAULT 0.0");

        EnsureColumnExists(conn, "purchase_receipts", "tenant_id", "TEXT NOT NULL DEFAULT ''");
        EnsureColumnExists(conn, "purchase_receipts", "store_id", "TEXT NOT NULL DEFAULT ''");
        // purchase_order_id is nullable, so a receipt can be recorded with no purchase order
        // behind it.
        EnsureColumnExists(conn, "purchase_receipts", "purchase_order_id", "TEXT");
        EnsureColumnExists(conn, "purchase_receipts", "document_number", "TEXT NOT NULL DEFAULT ''");
        EnsureColumnExists(conn, "purchase_receipts", "supplier_id", "TEXT");
        EnsureColumnExists(conn, "purchase_receipts", "supplier_name", "TEXT NOT NULL DEFAULT ''");
        EnsureColumnExists(conn, "purchase_receipts", "sub_total", "REAL NOT NULL DEFAULT 0.0");
        EnsureColumnExists(conn, "purchase_receipts", "tax_total", "REAL NOT NULL DEFAULT 0.0");
        EnsureColumnExists(conn, "purchase_receipts", "total_amount", "REAL NOT NULL DEFAULT 0.0");
        // Receipts default status to 'REÇU', with a cedilla, while the payment_status columns
        // further down default to 'RECU' without one. Under byte-wise comparison these are
        // different strings.
        EnsureColumnExists(conn, "purchase_receipts", "status", "TEXT NOT NULL DEFAULT 'REÇU'");
        EnsureColumnExists(conn, "purchase_receipts", "notes", "TEXT");
        EnsureColumnExists(conn, "purchase_receipts", "user_id", "TEXT NOT NULL DEFAULT ''");
        EnsureColumnExists(conn, "purchase_receipts", "created_at", "TEXT NOT NULL DEFAULT CURRENT_TIMESTAMP");

        EnsureColumnExists(conn, "purchase_receipt_items", "purchase_receipt_id", "TEXT NOT NULL DEFAULT ''");
        EnsureColumnExists(conn, "purchase_receipt_items", "product_id", "TEXT NOT NULL DEFAULT ''");
        EnsureColumnExists(conn, "purchase_receipt_items", "product_name", "TEXT NOT NULL DEFAULT ''");
        EnsureColumnExists(conn, "purchase_receipt_items", "quantity", "REAL NOT NULL DEFAULT 0.0");
        EnsureColumnExists(conn, "purchase_receipt_items", "unit_price", "REAL NOT NULL DEFAULT 0.0");
        EnsureColumnExists(conn, "purchase_receipt_items", "tax_rate", "REAL NOT NULL DEFAULT 19.0");
        EnsureColumnExists(conn, "purchase_receipt_items", "total_line", "REAL NOT NULL DEFAULT 0.0");

        EnsureColumnExists(conn, "supplier_returns", "tenant_id", "TEXT NOT NULL DEFAULT ''");
        EnsureColumnExists(conn, "supplier_returns", "store_id", "TEXT NOT NULL DEFAULT ''");
        EnsureColumnExists(conn, "supplier_returns", "purchase_invoice_id", "TEXT");
        EnsureColumnExists(conn, "supplier_returns", "document_number", "TEXT NOT NULL DEFAULT ''");
        EnsureColumnExists(conn, "supplier_returns", "supplier_id", "TEXT");
        EnsureColumnExists(conn, "supplier_returns", "supplier_name", "TEXT NOT NULL DEFAULT ''");
        EnsureColumnExists(conn, "supplier_returns", "user_id", "TEXT NOT NULL DEFAULT ''");
        EnsureColumnExists(conn, "supplier_returns", "reason", "TEXT NOT NULL DEFAULT ''");
        EnsureColumnExists(conn, "supplier_returns", "total_refunded", "REAL NOT NULL DEFAULT 0.0");
        // Supplier returns default action_taken to 'AVOIR_FOURNISSEUR', while customer returns
        // default to 'AVOIR'. Code that handles both kinds has to expect the two values.
        EnsureColumnExists(conn, "supplier_returns", "action_taken", "TEXT NOT NULL DEFAULT 'AVOIR_FOURNISSEUR'");
        EnsureColumnExists(conn, "supplier_returns", "created_at", "TEXT NOT NULL DEFAULT CURRENT_TIMESTAMP");

        EnsureColumnExists(conn, "supplier_return_items", "supplier_return_id", "TEXT NOT NULL DEFAULT ''");
        EnsureColumnExists(conn, "supplier_return_items", "product_id", "TEXT NOT NULL DEFAULT ''");
        EnsureColumnExists(conn, "supplier_return_items", "product_name", "TEXT NOT NULL DEFAULT ''");
        EnsureColumnExists(conn, "supplier_return_items", "quantity", "REAL NOT NULL DEFAULT 0.0");
        EnsureColumnExists(conn, "supplier_return_items", "unit_price", "REAL NOT NULL DEFAULT 0.0");
        EnsureColumnExists(conn, "supplier_return_items", "total_line", "REAL NOT NULL DEFAULT 0.0");

        EnsureColumnExists(conn, "supplier_payments", "tenant_id", "TEXT NOT NULL DEFAULT ''");
        EnsureColumnExists(conn, "supplier_payments", "store_id", "TEXT NOT NULL DEFAULT ''");
        // supplier_id is NOT NULL on supplier_payments but nullable on purchase invoices, receipts
        // and supplier returns. A payment always names a supplier, even if that name is only empty
        // text on older rows.
        EnsureColumnExists(conn, "supplier_payments", "supplier_id", "TEXT NOT NULL DEFAULT ''");
        EnsureColumnExists(conn, "supplier_payments", "purchase_invoice_id", "TEXT");
        EnsureColumnExists(conn, "supplier_payments", "method", "TEXT NOT NULL DEFAULT 'CASH'");
        EnsureColumnExists(conn, "supplier_payments", "amount", "REAL NOT NULL DEFAULT 0.0");
        EnsureColumnExists(conn, "supplier_payments", "reference", "TEXT");
        EnsureColumnExists(conn, "supplier_payments", "payment_date", "TEXT NOT NULL DEFAULT CURRENT_TIMESTAMP");
        EnsureColumnExists(conn, "supplier_payments", "user_id", "TEXT NOT NULL DEFAULT ''");
        EnsureColumnExists(conn, "supplier_payments", "created_at", "TEXT NOT NULL DEFAULT CURRENT_TIMESTAMP");

        EnsureColumnExists(conn, "supplier_account_entries", "tenant_id", "TEXT NOT NULL DEFAULT ''");
        EnsureColumnExists(conn, "supplier_account_entries", "supplier_id", "TEXT NOT NULL DEFAULT ''");
        EnsureColumnExists(conn, "supplier_account_entries", "document_type", "TEXT NOT NULL DEFAULT ''");
        EnsureColumnExists(conn, "supplier_account_entries", "document_number", "TEXT NOT NULL DEFAULT ''");
        EnsureColumnExists(conn, "supplier_account_entries", "reference_id", "TEXT");
        EnsureColumnExists(conn, "supplier_account_entries", "debit_amount", "REAL NOT NULL DEFAULT 0.0");
        EnsureColumnExists(conn, "supplier_account_entries", "credit_amount", "REAL NOT NULL DEFAULT 0.0");
        // supplier_account_entries mirrors customer_account_entries, with debit, credit and
        // balance_after as independent REAL columns that writers must keep consistent.
        EnsureColumnExists(conn, "supplier_account_entries", "balance_after", "REAL NOT NULL DEFAULT 0.0");
        EnsureColumnExists(conn, "supplier_account_entries", "notes", "TEXT");
        EnsureColumnExists(conn, "supplier_account_entries", "created_at", "TEXT NOT NULL DEFAULT CURRENT_TIMESTAMP");
        // acquisition_source has a DEFAULT but no NOT NULL. Inserts that omit it get 'DIRECT', yet
        // an explicit NULL is still accepted. On invoices and quotes below it has no default at
        // all and starts as NULL.
        EnsureColumnExists(conn, "orders", "acquisition_source", "TEXT DEFAULT 'DIRECT'");
        EnsureColumnExists(conn, "orders", "commercial_name", "TEXT");
        EnsureColumnExists(conn, "orders", "commercial_id", "TEXT");

        EnsureColumnExists(conn, "invoices", "acquisition_source", "TEXT");
        EnsureColumnExists(conn, "invoices", "commercial_name", "TEXT");

        EnsureColumnExists(conn, "quotes", "acquisition_source", "TEXT");
        EnsureColumnExists(conn, "quotes", "commercial_name", "TEXT");


        // Dynamic structural migration for 100% Stores and Warehouses parity (v3.2.1+)
        EnsureColumnExists(conn, "stores", "type", "TEXT NOT NULL DEFAULT 'BOUTIQUE'");
        EnsureColumnExists(conn, "stores", "city", "TEXT");
        EnsureColumnExists(conn, "stores", "postal_code", "TEXT");
        EnsureColumnExists(conn, "stores", "email", "TEXT");
        EnsureColumnExists(conn, "stores", "manager_phone", "TEXT");
        EnsureColumnExists(conn, "stores", "description", "TEXT");
        // is_default starts at 0 on every existing store and warehouse, so no row is marked as the
        // default until code sets one. The schema does not limit how many rows can be marked.
        EnsureColumnExists(conn, "stores", "is_default", "INTEGER NOT NULL DEFAULT 0");
        EnsureColumnExists(conn, "stores", "created_at", "TEXT");
        EnsureColumnExists(conn, "stores", "updated_at", "TEXT");

        EnsureColumnExists(conn, "warehouses", "city", "TEXT");
        EnsureColumnExists(conn, "warehouses", "phone", "TEXT");
        EnsureColumnExists(conn, "warehouses", "manager_name", "TEXT");
        EnsureColumnExists(conn, "warehouses", "description", "TEXT");
        // surface_m2 is nullable REAL with no default, so warehouses that predate it read NULL
        // rather than 0.
        EnsureColumnExists(conn, "warehouses", "surface_m2", "REAL");
        EnsureColumnExists(conn, "warehouses", "is_default", "INTEGER NOT NULL DEFAULT 0");
        EnsureColumnExists(conn, "warehouses", "created_at", "TEXT");
        EnsureColumnExists(conn, "warehouses", "updated_at", "TEXT");

        // v3.2.6 Payment Audit Trail Tables (VENTES)
        EnsureColumnExists(conn, "sale_payments", "amount_received", "REAL");
        // sale_payments gains one wide set of nullable columns for cheque, wire, card,
        // bill-of-exchange and credit details. On older rows every one of them reads NULL except
        // payment_status, which takes its default.
        EnsureColumnExists(conn, "sale_payments", "change_given", "REAL");
        EnsureColumnExists(conn, "sale_payments", "check_number", "TEXT");
        EnsureColumnExists(conn, "sale_payments", "bank_name", "TEXT");
        EnsureColumnExists(conn, "sale_payments", "drawer_name", "TEXT");
        EnsureColumnExists(conn, "sale_payments", "check_issued_date", "TEXT");
        EnsureColumnExists(conn, "sale_payments", "check_due_date", "TEXT");
        EnsureColumnExists(conn, "sale_payments", "wire_reference", "TEXT");
        EnsureColumnExists(conn, "sale_payments", "emitting_bank", "TEXT");
        EnsureColumnExists(conn, "sale_payments", "wire_date", "TEXT");
        EnsureColumnExists(conn, "sale_payments", "wire_received_date", "TEXT");
        EnsureColumnExists(conn, "sale_payments", "iban", "TEXT");
        EnsureColumnExists(conn, "sale_payments", "card_terminal_id", "TEXT");
        EnsureColumnExists(conn, "sale_payments", "card_terminal_name", "TEXT");
        EnsureColumnExists(conn, "sale_payments", "transaction_reference", "TEXT");
        EnsureColumnExists(conn, "sale_payments", "authorization_number", "TEXT");
        EnsureColumnExists(conn, "sale_payments", "card_type", "TEXT");
        EnsureColumnExists(conn, "sale_payments", "bill_of_exchange_number", "TEXT");
        EnsureColumnExists(conn, "sale_payments", "beneficiary_name", "TEXT");
        EnsureColumnExists(conn, "sale_payments", "due_date", "TEXT");
        // credit_limit_before, debt_before and debt_after are stored snapshots. Nothing in the
        // schema checks them against customers.debt_balance or against each other.
        EnsureColumnExists(conn, "sale_payments", "credit_limit_before", "REAL");
        EnsureColumnExists(conn, "sale_payments", "debt_before", "REAL");
        EnsureColumnExists(conn, "sale_payments", "debt_after", "REAL");
        EnsureColumnExists(conn, "sale_payments", "credit_due_date", "TEXT");
        EnsureColumnExists(conn, "sale_payments", "payment_terms_note", "TEXT");
        // payment_status has a default but no NOT NULL, so inserts that omit it get 'RECU' while
        // an explicit NULL is still stored.
        EnsureColumnExists(conn, "sale_payments", "payment_status", "TEXT DEFAULT 'RECU'");
        EnsureColumnExists(conn, "sale_payments", "notes", "TEXT");

        EnsureColumnExists(conn, "invoice_payments", "amount_received", "REAL");
        EnsureColumnExists(conn, "invoice_payments", "change_given", "REAL");
        EnsureColumnExists(conn, "invoice_payments", "check_number", "TEXT");
        EnsureColumnExists(conn, "invoice_payments", "bank_name", "TEXT");
        EnsureColumnExists(conn, "invoice_payments", "drawer_name", "TEXT");
        EnsureColumnExists(conn, "invoice_payments", "check_issued_date", "TEXT");
        EnsureColumnExists(conn, "invoice_payments", "check_due_date", "TEXT");
        EnsureColumnExists(conn, "invoice_payments", "wire_reference", "TEXT");
        EnsureColumnExists(conn, "invoice_payments", "emitting_bank", "TEXT");
        EnsureColumnExists(conn, "invoice_payments", "wire_date", "TEXT");
        EnsureColumnExists(conn, "invoice_payments", "wire_received_date", "TEXT");
        EnsureColumnExists(conn, "invoice_payments", "iban", "TEXT");
        EnsureColumnExists(conn, "invoice_payments", "card_terminal_id", "TEXT");
        EnsureColumnExists(conn, "invoice_payments", "card_terminal_name", "TEXT");
        EnsureColumnExists(conn, "invoice_payments", "transaction_reference", "TEXT");
        EnsureColumnExists(conn, "invoice_payments", "authorization_number", "TEXT");
        EnsureColumnExists(conn, "invoice_payments", "card_type", "TEXT");
        EnsureColumnExists(conn, "invoice_payments", "bill_of_exchange_number", "TEXT");
        EnsureColumnExists(conn, "invoice_payments", "beneficiary_name", "TEXT");
        EnsureColumnExists(conn, "invoice_payments", "due_date", "TEXT");
        EnsureColumnExists(conn, "invoice_payments", "credit_limit_before", "REAL");
        EnsureColumnExists(conn, "invoice_payments", "debt_before", "REAL");
        EnsureColumnExists(conn, "invoice_payments", "debt_after", "REAL");
        EnsureColumnExists(conn, "invoice_payments", "credit_due_date", "TEXT");
        EnsureColumnExists(conn, "invoice_payments", "payment_terms_note", "TEXT");
        EnsureColumnExists(conn, "invoice_payments", "payment_status", "TEXT DEFAULT 'RECU'");
        EnsureColumnExists(conn, "invoice_payments", "notes", "TEXT");

        // supplier_payments receives only a subset of the detail columns given to sale and invoice
        // payments; for example, it has no card terminal or IBAN fields. Shared code must not
        // assume every payment table has the full set.
        EnsureColumnExists(conn, "supplier_payments", "check_number", "TEXT");
        EnsureColumnExists(conn, "supplier_payments", "bank_name", "TEXT");
        EnsureColumnExists(conn, "supplier_payments", "drawer_name", "TEXT");
        EnsureColumnExists(conn, "supplier_payments", "check_due_date", "TEXT");
        EnsureColumnExists(conn, "supplier_payments", "wire_reference", "TEXT");
        EnsureColumnExists(conn, "supplier_payments", "bill_of_exchange_number", "TEXT");
        EnsureColumnExists(conn, "supplier_payments", "due_date", "TEXT");
        EnsureColumnExists(conn, "supplier_payments", "transaction_reference", "TEXT");
        EnsureColumnExists(conn, "supplier_payments", "payment_status", "TEXT DEFAULT 'RECU'");
        EnsureColumnExists(conn, "supplier_payments", "notes", "TEXT");

        EnsureColumnExists(conn, "categories", "code", "TEXT");
        EnsureColumnExists(conn, "categories", "description", "TEXT");
        EnsureColumnExists(conn, "categories", "parent_id", "TEXT");
        // image_url is nullable with no default, so categories that predate it read NULL.
        EnsureColumnExists(conn, "categories", "image_url", "TEXT");

        // 📊 Patch v2.9.3 : Colonnes manquantes dans zakat_settings et zakat_declarations en base
        EnsureColumnExists(conn, "zakat_settings", "nisab_method", "TEXT NOT NULL DEFAULT 'GoldGrams85'");
        // nisab_method and calculation_method are plain text with fixed defaults. Code reading
        // them has to recognise exactly these spellings, and any other text is stored without
        // complaint.
        EnsureColumnExists(conn, "zakat_settings", "nisab_manual_value", "REAL NOT NULL DEFAULT 0");
        EnsureColumnExists(conn, "zakat_settings", "hawl_start_date", "TEXT");
        EnsureColumnExists(conn, "zakat_settings", "calculation_method", "TEXT NOT NULL DEFAULT 'Hanafi'");

        EnsureColumnExists(conn, "zakat_declarations", "manual_receivables", "REAL NOT NULL DEFAULT 0");
        EnsureColumnExists(conn, "zakat_declarations", "deductible_debts", "REAL NOT NULL DEFAULT 0");
        EnsureColumnExists(conn, "zakat_declarations", "commercial_stock_valuation", "REAL NOT NULL DEFAULT 0");
        EnsureColumnExists(conn, "zakat_declarations", "calculation_method_used", "TEXT NOT NULL DEFAULT 'Hanafi'");
        EnsureColumnExists(conn, "zakat_declarations", "notes", "TEXT");

        // 📖 Patch v2.9.3 : Colonnes étendues Documentation / Aide
        EnsureColumnExists(conn, "documentation_articles", "steps_json", "TEXT DEFAULT '[]'");
        // The '[]' and empty-text defaults mean an article that predates these columns reads a
        // valid empty JSON array for steps and images. None of these definitions says NOT NULL, so
        // rows inserted with an explicit NULL still need a null check.
        EnsureColumnExists(conn, "documentation_articles", "tips_text", "TEXT DEFAULT ''");
        EnsureColumnExists(conn, "documentation_articles", "warnings_text", "TEXT DEFAULT ''");
        EnsureColumnExists(conn, "documentation_articles", "video_url", "TEXT DEFAULT ''");
        EnsureColumnExists(conn, "documentation_articles", "video_title", "TEXT DEFAULT ''");
        EnsureColumnExists(conn, "documentation_articles", "video_duration", "TEXT DEFAULT ''");
        EnsureColumnExists(conn, "documentation_articles", "images_json", "TEXT DEFAULT '[]'");
        EnsureColumnExists(conn, "documentation_articles", "keywords", "TEXT DEFAULT ''");
        // version is TEXT here, so sorting and comparison follow string order: '10.0' sorts before
        // '2.0' because '1' comes before '2'. Compare parsed numbers once versions pass a single
        // digit.
        EnsureColumnExists(conn, "documentation_articles", "version", "TEXT DEFAULT '1.0'");
        EnsureColumnExists(conn, "documentation_articles", "updated_by", "TEXT DEFAULT 'Administrateur'");

        // 🔄 Patch v3.2.3 : Colonnes manquantes sync_queue et sales pour audit monétaire
        EnsureColumnExists(conn, "sync_queue", "priority", "INTEGER NOT NULL DEFAULT 3");
        // priority, requested just above, has to exist before the index batch further down creates
        // idx_sync_queue_priority on (priority, created_at). Older queue rows read priority 3.
        EnsureColumnExists(conn, "sync_queue", "synced_at", "TEXT");
        EnsureColumnExists(conn, "sync_queue", "payload_type", "TEXT");

        // Lacune 4 : Colonnes source de vente, mode paiement d'urgence et références d'annulation
        EnsureColumnExists(conn, "sales", "sale_source", "TEXT NOT NULL DEFAULT 'POS'");
        // sale_source, requested just above with the default 'POS', must exist before the
        // reclassifying updates below, because every older sale then reads 'POS', the value those
        // updates look for. payment_method likewise gives 'CASH' to every older sale, whatever it
        // was actually paid with.
        EnsureColumnExists(conn, "sales", "payment_method", "TEXT NOT NULL DEFAULT 'CASH'");
        // original_sale_id and the void columns are nullable TEXT with no foreign key.
        // original_sale_id can name any text, including the sale's own id.
        EnsureColumnExists(conn, "sales", "original_sale_id", "TEXT");
        EnsureColumnExists(conn, "sales", "void_reason", "TEXT");
        EnsureColumnExists(conn, "sales", "voided_at", "TEXT");
        EnsureColumnExists(conn, "sales", "voided_by", "TEXT");
        EnsureColumnExists(conn, "sales", "notes", "TEXT");

        // S'assurer que les anciennes ventes gardant le préfixe FACT sont correctement classées dans le journal POS NORMAL
        try
        {
            // Reclassifies older sales by document-number prefix, touching only rows whose
            // sale_source is NULL or still 'POS'. For example, 'FACT-0012' becomes NORMAL, 'CRD-7'
            // becomes CREDIT, 'CMD-3' becomes ORDER, and 'TCK-1' keeps 'POS'. SQLite's LIKE
            // ignores ASCII case by default, so 'fact-9' is reclassified too.
            conn.Execute("UPDATE sales SET sale_source = 'NORMAL' WHERE (document_number LIKE 'VNT%' OR document_number LIKE 'FACT%') AND (sale_source IS NULL OR sale_source = 'POS');");
            // The prefixes differ, so each row matches at most one of the three updates. A row
            // already moved away from 'POS' no longer matches any of them, so a second run of the
            // method finds nothing to change.
            conn.Execute("UPDATE sales SET sale_source = 'CREDIT' WHERE document_number LIKE 'CRD%' AND (sale_source IS NULL OR sale_source = 'POS');");
            // If one of these updates throws, for instance because sales lacks document_number,
            // the empty catch below swallows the error. The updates after it in this try are
            // skipped, and the method continues.
            conn.Execute("UPDATE sales SET sale_source = 'ORDER' WHERE document_number LIKE 'CMD%' AND (sale_source IS NULL OR sale_source = 'POS');");
        }
        catch { }

        // 📺 Patch v3.1.0 : Migration code cuisine et étape de service KDS
        EnsureColumnExists(conn, "products", "requires_preparation", "INTEGER NOT NULL DEFAULT 0");
        // kitchen_station_code defaults to 'CUISINE' here, on order_items below and in
        // restaurant_order_items.station above. Code comparing these columns sees one spelling on
        // every row that took the defaults.
        EnsureColumnExists(conn, "products", "kitchen_station_code", "TEXT NOT NULL DEFAULT 'CUISINE'");

        // Lacune 5 : Migration colonnes restaurant orders & items pour intégrité fonctionnelle KDS POS + Korder
        EnsureColumnExists(conn, "orders", "order_source", "TEXT NOT NULL DEFAULT 'POS'");
        // Older orders read order_source 'POS', terminal_code 'POS-01' and kiosk_mode
        // 'DIRECT_PAY'. These are plain text values with no foreign key to terminals.
        EnsureColumnExists(conn, "orders", "terminal_code", "TEXT NOT NULL DEFAULT 'POS-01'");
        EnsureColumnExists(conn, "orders", "kiosk_mode", "TEXT NOT NULL DEFAULT 'DIRECT_PAY'");
        // sequence_number defaults to 1, so every older order shares the value 1. Nothing here
        // makes it unique or increments it.
        EnsureColumnExists(conn, "orders", "sequence_number", "INTEGER NOT NULL DEFAULT 1");
        EnsureColumnExists(conn, "order_items", "requires_preparation", "INTEGER NOT NULL DEFAULT 0");
        EnsureColumnExists(conn, "order_items", "kitchen_station_code", "TEXT NOT NULL DEFAULT 'CUISINE'");
        // item_status defaults to 'PENDING', so every item on an older order reads as still
        // pending.
        EnsureColumnExists(conn, "order_items", "item_status", "TEXT NOT NULL DEFAULT 'PENDING'");
        // terminal_type here, and workspace_type and location below, must exist before the next
        // try block, because its INSERT into terminals names them. On a database still lacking one
        // of them, that INSERT throws and its batch stops at that point.
        EnsureColumnExists(conn, "terminals", "terminal_type", "TEXT NOT NULL DEFAULT 'POS'");
        EnsureColumnExists(conn, "terminals", "assigned_user_id", "TEXT");
        EnsureColumnExists(conn, "terminals", "config_json", "TEXT");
        EnsureColumnExists(conn, "orders", "table_number", "TEXT");
        EnsureColumnExists(conn, "orders", "server_id", "TEXT");
        EnsureColumnExists(conn, "orders", "server_name", "TEXT");
        EnsureColumnExists(conn, "orders", "cashier_id", "TEXT");
        EnsureColumnExists(conn, "orders", "cashier_name", "TEXT");
        EnsureColumnExists(conn, "orders", "cook_id", "TEXT");
        EnsureColumnExists(conn, "orders", "cook_name", "TEXT");
        // device_id and device_name are NOT NULL with fixed defaults, so every older order reads
        // the same device even if it came from another terminal.
        EnsureColumnExists(conn, "orders", "device_id", "TEXT NOT NULL DEFAULT 'POS-01'");
        EnsureColumnExists(conn, "orders", "device_name", "TEXT NOT NULL DEFAULT 'Caisse Principale'");
        EnsureColumnExists(conn, "orders", "delivered_at", "TEXT");
        EnsureColumnExists(conn, "orders", "paid_at", "TEXT");
        EnsureColumnExists(conn, "terminals", "ip_address", "TEXT DEFAULT '127.0.0.1'");
        EnsureColumnExists(conn, "terminals", "status", "TEXT DEFAULT 'ONLINE'");
        EnsureColumnExists(conn, "terminals", "last_seen_at", "TEXT");
        // workspace_type defaults to 'RESTAURANT' for terminals that predate it. The terminals
        // seeded in the next block set it explicitly for each row, and the updates there overwrite
        // it for matching codes.
        EnsureColumnExists(conn, "terminals", "workspace_type", "TEXT DEFAULT 'RESTAURANT'");
        EnsureColumnExists(conn, "terminals", "location", "TEXT DEFAULT 'Comptoir'");

        // Lacune 6 (Hardening réseau) : Tables order_events + roles & terminaux de démonstration intégrées dynamiquement
        try
        {
            // These statements run in sequence, and the empty catch below discards any error, so a
            // failure keeps whatever ran before it and skips the rest. For example, if roles lacks
            // a column named in its INSERT, order_events exists but the category, user cleanup and
            // terminal rows do not follow on that run. INSERT OR IGNORE leaves a row with an
            // existing key untouched, so the UPDATE after the category insert is what rewrites an
            // existing NETWORK row. The POS-KIOSK-01 update has no user condition and resets that
            // terminal on every run.
            conn.Execute(@"
                CREATE TABLE IF NOT EXISTS order_events (
                    id TEXT PRIMARY KEY,
                    order_id TEXT NOT NULL,
                    user_id TEXT,
                    user_name TEXT,
                    role TEXT,
                    device_id TEXT,
                    action TEXT NOT NULL,
                    old_status TEXT,
                    new_status TEXT,
                    notes TEXT,
                    created_at TEXT NOT NULL
                );
                CREATE INDEX IF NOT EXISTS idx_order_events_order ON order_events(order_id);
                CREATE INDEX IF NOT EXISTS idx_order_events_created ON order_events(created_at);

                -- Roles specifiques restaurant & postes
                INSERT OR IGNORE INTO roles (id, code, name, description, is_system, is_active, created_at)
                VALUES 
                ('c0000001-0000-0000-0000-000000000001', 'COOK', 'Cuisinier Chef (KDS)', 'Gestion et preparation des commandes en cuisine', 1, 1, datetime('now')),
                ('c0000002-0000-0000-0000-000000000002', 'WAITER', 'Serveur (Salle & Tables)', 'Prise de commandes sur tables et service en salle', 1, 1, datetime('now')),
                ('c0000003-0000-0000-0000-000000000003', 'KIOSK', 'Borne Libre-Service', 'Terminal client autonome pour commande et encaissement', 1, 1, datetime('now'));

                -- Insertion / Mise à jour Catégorie Réseau Simplifiée
                INSERT OR IGNORE INTO setting_categories (id, code, title, description, icon, level, sort_order, is_active)
                VALUES ('31313131-3131-3131-3131-313131313131', 'NETWORK', '31. Système Réseau & Postes', 'Base unique, rôles Caisse/Cuisine/Serveur/Kiosk, diagnostic LAN', '🌐', 3, 31, 1);
                UPDATE setting_categories SET title = '31. Système Réseau & Postes', description = 'Base unique, rôles Caisse/Cuisine/Serveur/Kiosk, diagnostic LAN', icon = '🌐' WHERE code = 'NETWORK';

                -- Nettoyage automatique des comptes démo restaurant si précédemment injectés
                DELETE FROM users WHERE id IN ('a0000001-0000-0000-0000-000000000001', 'a0000002-0000-0000-0000-000000000002', 'a0000003-0000-0000-0000-000000000003');

                -- Postes / Terminaux par rôle et par Espace (Café, Restaurant, KDS, Borne, Flotte, Admin)
                INSERT OR IGNORE INTO terminals (id, store_id, code, name, device_identifier, terminal_type, assigned_user_id, ip_address, workspace_type, location, status, is_active)
                VALUES 
                ('term-pos-01', '22222222-2222-2222-2222-222222222222', 'POS-CAISSE-01', 'Caisse Comptoir / Espace Café', 'DEV-CAISSE-01', 'CAISSE', NULL, '192.168.1.101', 'CAFE', 'Comptoir Principal', 'ONLINE', 1),
                ('term-resto-01', '22222222-2222-2222-2222-222222222222', 'POS-RESTO-01', 'Caisse & Tables Espace Restaurant', 'DEV-RESTO-01', 'RESTAURANT', NULL, '192.168.1.108', 'RESTAURANT', 'Salle Restaurant', 'ONLINE', 1),
                ('term-kds-01', '22222222-2222-2222-2222-222222222222', 'POS-CUISINE-01', 'Écran Cuisine KDS Tactile', 'DEV-CUISINE-01', 'CUISINE', NULL, '192.168.1.102', 'CUISINE', 'Cuisine & Four', 'ONLINE', 1),
                ('term-waiter-01', '22222222-2222-2222-2222-222222222222', 'POS-SERVEUR-01', 'Terminal Serveur Salle', 'DEV-SERVEUR-01', 'SERVEUR', NULL, '192.168.1.103', 'RESTAURANT', 'Salle Tables', 'ONLINE', 1),
                ('term-kiosk-01', '22222222-2222-2222-2222-222222222222', 'POS-KIOSK-01', 'Borne Libre-Service Totem', 'DEV-KIOSK-01', 'KIOSK', NULL, '192.168.1.104', 'KIOSK', 'Hall d''entrée', 'ONLINE', 1),
                ('term-fleet-01', '22222222-2222-2222-2222-222222222222', 'POS-FLEET-01', 'Poste Gestion Flotte & Logistique', 'DEV-FLEET-01', 'FLEET', NULL, '192.168.1.107', 'FLEET', 'Bureau Flotte & Parc', 'ONLINE', 1),
                ('term-admin-01', '22222222-2222-2222-2222-222222222222', 'POS-ADMIN-01', 'Poste Back-Office Admin', 'DEV-ADMIN-01', 'ADMIN', NULL, '192.168.1.105', 'ADMIN', 'Direction & Compta', 'ONLINE', 1);

                UPDATE terminals SET workspace_type = 'CAFE', location = 'Comptoir Principal', assigned_user_id = NULL WHERE code = 'POS-CAISSE-01' AND (assigned_user_id IN ('a0000001-0000-0000-0000-000000000001', 'admin'));
                UPDATE terminals SET workspace_type = 'CUISINE', location = 'Cuisine & Four', assigned_user_id = NULL WHERE code = 'POS-CUISINE-01' AND (assigned_user_id IN ('a0000002-0000-0000-0000-000000000002', 'admin'));
                UPDATE terminals SET workspace_type = 'RESTAURANT', location = 'Salle Tables', assigned_user_id = NULL WHERE code = 'POS-SERVEUR-01' AND (assigned_user_id IN ('a0000003-0000-0000-0000-000000000003', 'admin'));
                UPDATE terminals SET workspace_type = 'KIOSK', location = 'Hall d''entrée', assigned_user_id = NULL WHERE code = 'POS-KIOSK-01';
                UPDATE terminals SET workspace_type = 'FLEET', location = 'Bureau Flotte & Parc', assigned_user_id = NULL WHERE code = 'POS-FLEET-01' AND assigned_user_id = 'admin';
                UPDATE terminals SET workspace_type = 'ADMIN', location = 'Direction & Compta', assigned_user_id = NULL WHERE code = 'POS-ADMIN-01' AND assigned_user_id = 'admin';
            ");
        }
        catch { }

        // Lacune 10 de Migration : intégration agressive des index secondaires v2.6.0 pour le moteur Marketing et la synchro
        try
        {
            // As in the previous batch, an error here is discarded by the catch and skips every
            // later statement plus the four invoice columns requested after it. The indexes on
            // promotion_usages, pack_items and fabrication_orders rely on the unguarded batch
            // further up. In einvoice_documents, idempotency_key is UNIQUE, yet SQLite lets many
            // rows hold NULL there, while tenant_einvoice_configs admits one row per tenant_id.
            // created_at and updated_at in these tables are NOT NULL with no default, so every
            // INSERT must supply them.
            conn.Execute(@"
                    CREATE INDEX IF NOT EXISTS idx_promo_usages_promo ON promotion_usages(promotion_id);
                    CREATE INDEX IF NOT EXISTS idx_promo_usages_sale ON promotion_usages(sale_id);
                    CREATE INDEX IF NOT EXISTS idx_promo_usages_cust ON promotion_usages(customer_id);
                    CREATE INDEX IF NOT EXISTS idx_promo_usages_sess ON promotion_usages(session_id);
                    CREATE INDEX IF NOT EXISTS idx_promotions_code ON promotions(code);
                    CREATE INDEX IF NOT EXISTS idx_promotions_active ON promotions(is_active, is_deleted);
                    CREATE INDEX IF NOT EXISTS idx_pack_items_pack ON pack_items(pack_product_id);
                    CREATE INDEX IF NOT EXISTS idx_fab_orders_store ON fabrication_orders(store_id);
                    CREATE INDEX IF NOT EXISTS idx_sync_queue_status ON sync_queue(status);
                    CREATE INDEX IF NOT EXISTS idx_sync_queue_priority ON sync_queue(priority, created_at);

                    -- --- Facturation Électronique Tunisienne (TTN / El Fatoora / TEIF) ---
                    CREATE TABLE IF NOT EXISTS tenant_einvoice_configs (
                        id TEXT PRIMARY KEY,
                        tenant_id TEXT NOT NULL UNIQUE,
                        tax_id TEXT NOT NULL,
                        company_name TEXT NOT NULL,
                        trade_name TEXT,
                        address TEXT,
                        city TEXT DEFAULT 'Tunis',
                        postal_code TEXT DEFAULT '1000',
                        rne_number TEXT,
                        ttn_enabled INTEGER NOT NULL DEFAULT 0,
                        ttn_environment TEXT NOT NULL DEFAULT 'TEST',
                        ttn_customer_id TEXT,
                        ttn_technical_key_encrypted TEXT,
                        ttn_connection_mode TEXT NOT NULL DEFAULT 'WEBSERVICE',
                        ttn_test_ws_url TEXT,
                        ttn_prod_ws_url TEXT,
                        ttn_sftp_host TEXT,
                        ttn_sftp_port INTEGER DEFAULT 22,
                        ttn_sftp_user TEXT,
                        ttn_sftp_key_encrypted TEXT,
                        signature_provider TEXT NOT NULL DEFAULT 'LOCAL_CERTIFICATE',
                        certificate_type TEXT DEFAULT 'ANCE_USB',
                        certificate_serial TEXT,
                        certificate_thumbprint TEXT,
                        certificate_expiration TEXT,
                        authorized_signers_json TEXT,
                        teif_version TEXT DEFAULT '2.0',
                        auto_submit INTEGER DEFAULT 0,
                        created_at TEXT NOT NULL,
                        updated_at TEXT NOT NULL
                    );

                    CREATE TABLE IF NOT EXISTS einvoice_documents (
                        id TEXT PRIMARY KEY,
                        tenant_id TEXT NOT NULL,
                        invoice_id TEXT NOT NULL,
                        document_number TEXT NOT NULL,
                        document_type TEXT NOT NULL DEFAULT 'FACTURE',
                        status TEXT NOT NULL DEFAULT 'DRAFT',
                        environment TEXT NOT NULL DEFAULT 'TEST',
                        teif_xml_original TEXT,
                        teif_xml_signed TEXT,
                        teif_hash TEXT,
                        idempotency_key TEXT UNIQUE,
                        ttn_unique_reference TEXT,
                        ttn_acknowledgment_id TEXT,
                        ttn_qr_code_data TEXT,
                        ttn_submitted_at TEXT,
                        ttn_processed_at TEXT,
                        error_code TEXT,
                        error_message TEXT,
                        technical_details TEXT,
                        retry_count INTEGER DEFAULT 0,
                        next_retry_at TEXT,
                        is_retryable INTEGER DEFAULT 1,
                        created_at TEXT NOT NULL,
                        updated_at TEXT NOT NULL
                    );
                    CREATE INDEX IF NOT EXISTS idx_einvoice_tenant_inv ON einvoice_documents(tenant_id, invoice_id);
                    CREATE INDEX IF NOT EXISTS idx_einvoice_status ON einvoice_documents(status);

                    CREATE TABLE IF NOT EXISTS einvoice_audit_logs (
                        id TEXT PRIMARY KEY,
                        tenant_id TEXT NOT NULL,
                        invoice_id TEXT NOT NULL,
                        action TEXT NOT NULL,
                        old_status TEXT,
                        new_status TEXT,
                        user_id TEXT,
                        user_name TEXT,
                        timestamp_utc TEXT NOT NULL,
                        ip_address TEXT,
                        request_id TEXT,
                        technical_message TEXT,
                        business_message TEXT,
                        ttn_reference TEXT,
                        hash TEXT
                    );
                    CREATE INDEX IF NOT EXISTS idx_einvoice_audit_inv ON einvoice_audit_logs(invoice_id, timestamp_utc);

                    CREATE TABLE IF NOT EXISTS einvoice_archives (
                        id TEXT PRIMARY KEY,
                        tenant_id TEXT NOT NULL,
                        invoice_id TEXT NOT NULL,
                        document_number TEXT NOT NULL,
                        signed_xml_hash TEXT NOT NULL,
                        certificate_thumbprint TEXT,
                        ttn_reference TEXT,
                        archival_timestamp TEXT NOT NULL,
                        archive_storage_path TEXT,
                        integrity_verification_signature TEXT
                    );

                    -- --- Déclarations Retenue à la Source (Plateforme TEJ / DGI Tunisie) ---
                    CREATE TABLE IF NOT EXISTS tax_withholding_employees (
                        id TEXT PRIMARY KEY,
                        tenant_id TEXT NOT NULL,
                        fiscal_year INTEGER NOT NULL,
                        order_number INTEGER NOT NULL,
                        id_type TEXT NOT NULL DEFAULT '2',
                        national_id TEXT NOT NULL,
                        full_name TEXT NOT NULL,
                        job_title TEXT,
                        city TEXT DEFAULT 'TUNIS',
                        address TEXT,
                        family_situation_code TEXT DEFAULT '01',
                        dependent_children INTEGER DEFAULT 0,
                        period_start TEXT NOT NULL,
                        period_end TEXT NOT NULL,
                        days_worked INTEGER DEFAULT 312,
                        gross_salary NUMERIC DEFAULT 0,
                        benefits_in_kind NUMERIC DEFAULT 0,
                        gross_taxable_income NUMERIC DEFAULT 0,
                        head_of_household_deduction NUMERIC DEFAULT 0,
                        children_deduction NUMERIC DEFAULT 0,
                        social_security_contributions NUMERIC DEFAULT 0,
                        other_deductions NUMERIC DEFAULT 0,
                        tax_withheld NUMERIC DEFAULT 0,
                        net_salary_paid NUMERIC DEFAULT 0,
                        created_at TEXT NOT NULL,
                        updated_at TEXT NOT NULL
                    );
                    CREATE INDEX IF NOT EXISTS idx_tax_withholding_tenant_yr ON tax_withholding_employees(tenant_id, fiscal_year);
                ");

            // These invoice columns are reached only when the batch above succeeds, since both sit
            // in the same try. einvoice_status defaults to 'DRAFT', the same text as the status
            // default on einvoice_documents, so invoices and their e-invoice records start from
            // one spelling.
            EnsureColumnExists(conn, "invoices", "einvoice_status", "TEXT DEFAULT 'DRAFT'");
            EnsureColumnExists(conn, "invoices", "einvoice_ttn_ref", "TEXT");
            EnsureColumnExists(conn, "invoices", "einvoice_signed_at", "TEXT");
            // The catch after this line discards every exception from the block, including any
            // thrown by these EnsureColumnExists calls, and the method then returns normally.
            // Callers cannot tell whether the e-invoice tables and columns were applied.
            EnsureColumnExists(conn, "invoices", "einvoice_qr_data", "TEXT");
        }
        catch (Exception) { }
    }
}
