/*
 * Creates and upgrades the SQLite tables that hold fleet records: vehicles, drivers, missions and
 * their stops, fuel, maintenance, tires, documents, expenses, incidents, checks, alerts, cost
 * centers, evaluations and audit logs. InitializeFleetSchema runs one script of CREATE TABLE IF
 * NOT EXISTS and CREATE INDEX IF NOT EXISTS statements on the caller's connection. It then calls
 * MigrateFleetColumns and SeedFleetDefaultData, in that order, inside a single try block, so a
 * failure in one step silently skips the steps after it. MigrateFleetColumns adds newer columns by
 * attempting an ALTER TABLE for each one and ignoring errors, then creates the parts and
 * maintenance schedule tables. EnsureColumnExists is a checked way to add one column: it inspects
 * the table first and handles timestamp defaults. The methods read no fields of the class and work
 * only through the connection passed in.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Data.Sqlite;
using Dapper;

namespace BravoLia.Persistence
{
    public partial class SqliteDatabaseContext
    {
        private void EnsureColumnExists(SqliteConnection conn, string tableName, string columnName, string columnDefinition)
        {
            // Every exception inside is swallowed, so the caller cannot tell "already present"
            // from "failed". If the ALTER succeeds but the following UPDATE throws, the new column
            // stays and holds the empty-string default.
            try
            {
                // COUNT(*) returns 0 or 1 here. When the table is missing, the method returns
                // quietly instead of letting ALTER TABLE throw.
                int tableExists = conn.ExecuteScalar<int>("SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name=@tableName;", new { tableName });
                if (tableExists == 0) return;

                var infoQuery = conn.Query("SELECT * FROM pragma_table_info(@tableName);", new { tableName });
                var columns = infoQuery.Select(row => (string)((IDictionary<string, object>)row)["name"]).ToList();
                // The comparison ignores case, matching how SQLite resolves column names. For
                // example, a request for "Notes" on a table that already has "notes" adds nothing,
                // where an exact comparison would attempt a duplicate ALTER.
                if (!columns.Any(c => c.Equals(columnName, StringComparison.OrdinalIgnoreCase)))
                {
                    // SQLite cannot bind identifiers as parameters, so the table and column names
                    // are quoted by doubling any embedded double quote. For example, a"b becomes
                    // "a""b". The column definition is pasted in unchanged, so it must be valid
                    // SQL from the caller. An added column needs a constant default, so a
                    // CURRENT_TIMESTAMP default is added as '' and existing rows get the upgrade time.
                    bool stamped = columnDefinition.EndsWith("DEFAULT CURRENT_TIMESTAMP", StringComparison.OrdinalIgnoreCase);
                    // Trace for "TEXT DEFAULT CURRENT_TIMESTAMP": the slice drops the last 17
                    // characters, the length of "CURRENT_TIMESTAMP", leaving "TEXT DEFAULT ".
                    // Appending '' gives "TEXT DEFAULT ''". Cutting by length is correct whatever
                    // the letter case, because EndsWith has already matched the suffix. A
                    // definition with anything after the keyword, even a trailing space, is not
                    // matched and passes through unchanged. SQLite refuses a non-constant default
                    // in ADD COLUMN, so that call fails and the failure is swallowed.
                    if (stamped) columnDefinition = columnDefinition[..^"CURRENT_TIMESTAMP".Length] + "''";
                    // Existing rows receive the column's default value, or NULL when the
                    // definition has no DEFAULT clause.
                    conn.Execute($"ALTER TABLE \"{tableName.Replace("\"", "\"\"")}\" ADD COLUMN \"{columnName.Replace("\"", "\"\"")}\" {columnDefinition};");
                    // The UPDATE has no WHERE clause, so every existing row gets the same single
                    // UtcNow value, in the round-trip "o" format that ends in Z for a UTC time.
                    // Rows inserted later without this column get the empty-string default, not a
                    // timestamp.
                    if (stamped) conn.Execute($"UPDATE \"{tableName.Replace("\"", "\"\"")}\" SET \"{columnName.Replace("\"", "\"\"")}\" = @now;", new { now = DateTime.UtcNow.ToString("o") });
                }
            }
            catch (Exception)
            {
                // ignore
            }
        }

        /// <summary>
        /// Brings the fleet schema up to date on the given connection. Each statement in the script
        /// is guarded by IF NOT EXISTS, so running it against a database that already has these
        /// tables and indexes changes none of them. The method still calls the column migration and
        /// the seeding step every time.
        /// </summary>
        private void InitializeFleetSchema(SqliteConnection conn)
        {
            // One try covers the script, the migration and the seeding. An exception in the script
            // therefore skips both later calls, and nothing is rethrown or logged.
            try
            {
                // Conventions shared by these tables: ids and dates are TEXT, flags are INTEGER
                // 0/1, and amounts and distances are REAL. Links such as vehicle_id or mission_id
                // are plain TEXT columns with no FOREIGN KEY clause, so the database does not
                // check that the referenced row exists. Many rows also keep a copy of a display
                // value next to the id, such as vehicle_registration or driver_name. The indexes
                // at the end are all non-unique, so duplicate registration numbers, matricules or
                // part references are not rejected by the schema.
                string fleetSql = @"
                    CREATE TABLE IF NOT EXISTS fleet_vehicles (
                        id TEXT PRIMARY KEY,
                        tenant_id TEXT NOT NULL,
                        internal_code TEXT NOT NULL,
                        registration_number TEXT NOT NULL,
                        brand TEXT NOT NULL,
                        model TEXT NOT NULL,
                        version TEXT DEFAULT '',
                        year INTEGER DEFAULT 2026,
                        vehicle_type TEXT NOT NULL,
                        category TEXT DEFAULT 'Léger',
                        color TEXT DEFAULT 'Blanc',
                        vin TEXT DEFAULT '',
                        engine_number TEXT DEFAULT '',
                        first_registration_date TEXT,
                        acquisition_date TEXT,
                        acquisition_mode TEXT DEFAULT 'Achat',
                        owner TEXT DEFAULT 'Entreprise',
                        store_id TEXT,
                        warehouse_id TEXT,
                        status TEXT NOT NULL DEFAULT 'DISPONIBLE',
                        max_payload_kg REAL DEFAULT 1000.0,
                        useful_volume_m3 REAL DEFAULT 6.0,
                        seats_count INTEGER DEFAULT 2,
                        fuel_type TEXT DEFAULT 'Gasoil',
                        tank_capacity_liters REAL DEFAULT 70.0,
                        theoretical_consumption REAL DEFAULT 8.5,
                        current_mileage REAL DEFAULT 0.0,
                        engine_hours REAL DEFAULT 0.0,
                        min_temperature REAL,
                        max_temperature REAL,
                        insurance_expiry_date TEXT,
                        technical_inspection_expiry_date TEXT,
                        next_scheduled_maintenance_date TEXT,
                        next_scheduled_maintenance_mileage REAL,
                        notes TEXT,
                        is_active INTEGER DEFAULT 1,
                        created_at TEXT NOT NULL,
                        updated_at TEXT NOT NULL
                    );

                    CREATE TABLE IF NOT EXISTS fleet_vehicle_mileage_history (
                        id TEXT PRIMARY KEY,
                        vehicle_id TEXT NOT NULL,
                        previous_mileage REAL NOT NULL,
                        new_mileage REAL NOT NULL,
                        recorded_at TEXT NOT NULL,
                        source TEXT DEFAULT 'MANUEL',
                        user_id TEXT,
                        user_name TEXT,
                        notes TEXT
                    );

                    CREATE TABLE IF NOT EXISTS fleet_drivers (
                        id TEXT PRIMARY KEY,
                        tenant_id TEXT NOT NULL,
                        matricule TEXT NOT NULL,
                        first_name TEXT NOT NULL,
                        last_name TEXT NOT NULL,
                        phone TEXT NOT NULL,
                        email TEXT,
                        address TEXT,
                        hire_date TEXT,
                        status TEXT DEFAULT 'ACTIF',
                        license_number TEXT NOT NULL,
                        license_categories TEXT DEFAULT 'B',
                        license_issue_date TEXT,
                        license_expiry_date TEXT,
                        restrictions TEXT,
                        authorized_vehicle_types TEXT,
                        store_id TEXT,
                        linked_user_id TEXT,
                        linked_user_name TEXT,
                        manager_name TEXT,
                        is_active INTEGER DEFAULT 1,
                        notes TEXT,
                        created_at TEXT NOT NULL,
                        updated_at TEXT NOT NULL
                    );

                    CREATE TABLE IF NOT EXISTS fleet_missions (
                        id TEXT PRIMARY KEY,
                        tenant_id TEXT NOT NULL,
                        mission_number TEXT NOT NULL,
                        mission_date TEXT NOT NULL,
                        scheduled_departure TEXT NOT NULL,
                        scheduled_return TEXT,
                        actual_departure TEXT,
                        actual_return TEXT,
                        departure_store_id TEXT,
                        departure_location TEXT DEFAULT 'Dépôt Central',
                        destination TEXT DEFAULT '',
                        mission_type TEXT DEFAULT 'Livraison client',
                        vehicle_id TEXT,
                        vehicle_registration TEXT,
                        driver_id TEXT,
                        driver_name TEXT,
                        second_driver_id TEXT,
                        second_driver_name TEXT,
                        estimated_distance_km REAL DEFAULT 0.0,
                        actual_distance_km REAL DEFAULT 0.0,
                        start_mileage REAL DEFAULT 0.0,
                        end_mileage REAL DEFAULT 0.0,
                        status TEXT DEFAULT 'PLANIFIEE',
                        priority TEXT DEFAULT 'Normale',
                        transport_revenue REAL DEFAULT 0.0,
                        estimated_cost REAL DEFAULT 0.0,
                        actual_cost REAL DEFAULT 0.0,
                        stops_count INTEGER DEFAULT 0,
                        completed_stops_count INTEGER DEFAULT 0,
                        notes TEXT,
                        user_id TEXT,
                        created_at TEXT NOT NULL,
                        updated_at TEXT NOT NULL
                    );

                    CREATE TABLE IF NOT EXISTS fleet_mission_stops (
                        id TEXT PRIMARY KEY,
                        mission_id TEXT NOT NULL,
                        stop_order INTEGER DEFAULT 1,
                        customer_id TEXT,
                        customer_name TEXT DEFAULT '',
                        address TEXT DEFAULT '',
                        phone TEXT DEFAULT '',
                        order_id TEXT,
                        order_number TEXT,
                        delivery_id TEXT,
                        delivery_number TEXT,
                        invoice_id TEXT,
                        invoice_number TEXT,
                        packages_count INTEGER DEFAULT 1,
                        stop_amount REAL DEFAULT 0.0,
                        status TEXT DEFAULT 'EN_ATTENTE',
                        scheduled_time TEXT,
                        actual_time TEXT,
                        recipient_name TEXT,
                        signature_data TEXT,
                        photo_path TEXT,
                        qr_code TEXT,
                        delivered_quantity REAL DEFAULT 0.0,
                        rejected_quantity REAL DEFAULT 0.0,
                        rejection_reason TEXT,
                        customer_reserve TEXT,
                        notes TEXT
                    );

                    CREATE TABLE IF NOT EXISTS fleet_fuel_transactions (
                        id TEXT PRIMARY KEY,
                        tenant_id TEXT NOT NULL,
                        vehicle_id TEXT NOT NULL,
                        vehicle_registration TEXT NOT NULL,
                        driver_id TEXT,
                        driver_name TEXT,
                        mission_id TEXT,
                        mission_number TEXT,
                        transaction_date TEXT NOT NULL,
                        station_name TEXT NOT NULL,
                        fuel_type TEXT DEFAULT 'Gasoil',
                        quantity_liters REAL NOT NULL,
                        price_per_liter REAL NOT NULL,
                        total_amount REAL NOT NULL,
                        mileage_at_fill REAL NOT NULL,
                        previous_mileage REAL DEFAULT 0.0,
                        consumption_liters_per_100km REAL DEFAULT 0.0,
                        payment_method TEXT DEFAULT 'Espèces',
                        cash_movement_id TEXT,
                        supplier_invoice_number TEXT,
                        attachment_path TEXT,
                        is_anomaly INTEGER DEFAULT 0,
                        anomaly_reason TEXT,
                        notes TEXT,
                        user_id TEXT,
                        created_at TEXT NOT NULL
                    );

                    CREATE TABLE IF NOT EXISTS fleet_maintenances (
                        id TEXT PRIMARY KEY,
                        tenant_id TEXT NOT NULL,
                        vehicle_id TEXT NOT NULL,
                        vehicle_registration TEXT NOT NULL,
                        maintenance_type TEXT DEFAULT 'PREVENTIVE',
                        category TEXT DEFAULT 'Vidange',
                        trigger_type TEXT DEFAULT 'Kilométrage',
                        scheduled_date TEXT,
                        completed_date TEXT,
                        scheduled_mileage REAL,
                        completed_mileage REAL,
                        description TEXT NOT NULL,
                        failure_description TEXT,
                        garage_supplier_id TEXT,
                        garage_name TEXT,
                        repair_order_number TEXT,
                        parts_cost REAL DEFAULT 0.0,
                        labor_cost REAL DEFAULT 0.0,
                        total_cost REAL DEFAULT 0.0,
                        downtime_days INTEGER DEFAULT 0,
                        status TEXT DEFAULT 'PLANIFIEE',
                        supplier_invoice_id TEXT,
                        invoice_number TEXT,
                        notes TEXT,
                        created_at TEXT NOT NULL
                    );

                    CREATE TABLE IF NOT EXISTS fleet_tires (
                        id TEXT PRIMARY KEY,
                        tenant_id TEXT NOT NULL,
                        vehicle_id TEXT NOT NULL,
                        vehicle_registration TEXT NOT NULL,
                        reference TEXT NOT NULL,
                        brand TEXT NOT NULL,
                        dimension TEXT DEFAULT '205/65 R16',
                        position TEXT DEFAULT 'Avant gauche',
                        mount_date TEXT,
                        mount_mileage REAL DEFAULT 0.0,
                        dismount_date TEXT,
                        dismount_mileage REAL,
                        expected_lifespan_km REAL DEFAULT 50000.0,
                        cost REAL DEFAULT 0.0,
                        supplier_id TEXT,
                        supplier_name TEXT,
                        status TEXT DEFAULT 'EN_SERVICE',
                        notes TEXT,
                        created_at TEXT NOT NULL
                    );

                    CREATE TABLE IF NOT EXISTS fleet_documents (
                        id TEXT PRIMARY KEY,
                        tenant_id TEXT NOT NULL,
                        vehicle_id TEXT,
                        vehicle_registration TEXT,
                        driver_id TEXT,
                        driver_name TEXT,
                        document_type TEXT NOT NULL,
                        document_number TEXT NOT NULL,
                        issue_date TEXT,
                        expiry_date TEXT,
                        attachment_path TEXT,
                        status TEXT DEFAULT 'VALIDE',
                        reminder_days_before INTEGER DEFAULT 30,
                        notes TEXT,
                        created_at TEXT NOT NULL
                    );

                    CREATE TABLE IF NOT EXISTS fleet_expenses (
                        id TEXT PRIMARY KEY,
                        tenant_id TEXT NOT NULL,
                        vehicle_id TEXT,
                        vehicle_registration TEXT,
                        driver_id TEXT,
                        driver_name TEXT,
                        mission_id TEXT,
                        mission_number TEXT,
                        category TEXT DEFAULT 'Carburant',
                        amount REAL NOT NULL,
                        tax_amount REAL DEFAULT 0.0,
                        expense_date TEXT NOT NULL,
                        payment_method TEXT DEFAULT 'Espèces',
                        cash_movement_id TEXT,
                        supplier_id TEXT,
                        supplier_name TEXT,
                        invoice_number TEXT,
                        cost_center TEXT,
                        accounting_account TEXT,
                        reference TEXT,
                        notes TEXT,
                        user_id TEXT,
                        created_at TEXT NOT NULL
                    );

                    CREATE TABLE IF NOT EXISTS fleet_incidents (
                        id TEXT PRIMARY KEY,
                        tenant_id TEXT NOT NULL,
                        vehicle_id TEXT NOT NULL,
                        vehicle_registration TEXT NOT NULL,
                        driver_id TEXT,
                        driver_name TEXT,
                        mission_id TEXT,
                        mission_number TEXT,
                        incident_type TEXT DEFAULT 'Accident',
                        severity TEXT DEFAULT 'Moyenne',
                        incident_date TEXT NOT NULL,
                        location TEXT DEFAULT '',
                        description TEXT NOT NULL,
                        estimated_cost REAL DEFAULT 0.0,
                        actual_cost REAL DEFAULT 0.0,
                        insurance_claim_number TEXT,
                        insurance_status TEXT DEFAULT 'EN_COURS',
                        status TEXT DEFAULT 'DECLARE',
                        photo_path TEXT,
                        notes TEXT,
                        created_at TEXT NOT NULL
                    );

                    CREATE TABLE IF NOT EXISTS fleet_vehicle_checks (
                        id TEXT PRIMARY KEY,
                        tenant_id TEXT NOT NULL,
                        vehicle_id TEXT NOT NULL,
                        vehicle_registration TEXT NOT NULL,
                        driver_id TEXT NOT NULL,
                        driver_name TEXT NOT NULL,
                        mission_id TEXT,
                        check_date TEXT NOT NULL,
                        check_type TEXT DEFAULT 'Départ',
                        odometer_reading REAL DEFAULT 0.0,
                        fuel_level_percent INTEGER DEFAULT 100,
                        oil_level_ok INTEGER DEFAULT 1,
                        coolant_level_ok INTEGER DEFAULT 1,
                        tires_ok INTEGER DEFAULT 1,
                        brakes_ok INTEGER DEFAULT 1,
                        lights_ok INTEGER DEFAULT 1,
                        cleanliness_ok INTEGER DEFAULT 1,
                        documents_present INTEGER DEFAULT 1,
                        passed INTEGER DEFAULT 1,
                        notes TEXT,
                        created_at TEXT NOT NULL
                    );

                    CREATE TABLE IF NOT EXISTS fleet_alerts (
                        id TEXT PRIMARY KEY,
                        tenant_id TEXT NOT NULL,
                        alert_type TEXT NOT NULL,
                        severity TEXT NOT NULL,
                        entity_type TEXT NOT NULL,
                        entity_id TEXT NOT NULL,
                        title TEXT NOT NULL,
                        message TEXT NOT NULL,
                        due_date TEXT,
                        is_acknowledged INTEGER DEFAULT 0,
                        created_at TEXT NOT NULL
                    );

                    CREATE TABLE IF NOT EXISTS fleet_cost_centers (
                        id TEXT PRIMARY KEY,
                        tenant_id TEXT NOT NULL,
                        code TEXT NOT NULL,
                        name TEXT NOT NULL,
                        region TEXT,
                        description TEXT,
                        is_active INTEGER DEFAULT 1
                    );

                    CREATE TABLE IF NOT EXISTS fleet_vehicle_evaluations (
                        id TEXT PRIMARY KEY,
                        tenant_id TEXT NOT NULL,
                        vehicle_id TEXT NOT NULL,
                        vehicle_registration TEXT NOT NULL,
                        evaluation_date TEXT NOT NULL,
                        mileage_at_evaluation REAL DEFAULT 0.0,
                        general_state_score INTEGER DEFAULT 80,
                        mechanical_score INTEGER DEFAULT 80,
                        bodywork_score INTEGER DEFAULT 80,
                        tires_score INTEGER DEFAULT 80,
                        estimated_market_value REAL DEFAULT 0.0,
                        global_score INTEGER DEFAULT 80,
                        score_category TEXT DEFAULT 'BON',
                        evaluator_name TEXT DEFAULT 'Responsable Flotte',
                        notes TEXT,
                        created_at TEXT NOT NULL
                    );

                    CREATE TABLE IF NOT EXISTS fleet_audit_logs (
                        id TEXT PRIMARY KEY,
                        tenant_id TEXT NOT NULL,
                        entity_type TEXT NOT NULL,
                        entity_id TEXT NOT NULL,
                        entity_reference TEXT NOT NULL,
                        action TEXT NOT NULL,
                        description TEXT NOT NULL,
                        performed_by TEXT DEFAULT 'ADMIN',
                        timestamp TEXT NOT NULL,
                        details_json TEXT
                    );

                    CREATE INDEX IF NOT EXISTS idx_fleet_v_plate ON fleet_vehicles(registration_number);
                    CREATE INDEX IF NOT EXISTS idx_fleet_v_status ON fleet_vehicles(status);
                    CREATE INDEX IF NOT EXISTS idx_fleet_d_mat ON fleet_drivers(matricule);
                    CREATE INDEX IF NOT EXISTS idx_fleet_m_date ON fleet_missions(mission_date);
                    CREATE INDEX IF NOT EXISTS idx_fleet_m_status ON fleet_missions(status);
                    CREATE INDEX IF NOT EXISTS idx_fleet_m_veh ON fleet_missions(vehicle_id);
                    CREATE INDEX IF NOT EXISTS idx_fleet_m_drv ON fleet_missions(driver_id);
                    CREATE INDEX IF NOT EXISTS idx_fleet_stop_m ON fleet_mission_stops(mission_id);
                    CREATE INDEX IF NOT EXISTS idx_fleet_fuel_v ON fleet_fuel_transactions(vehicle_id);
                    CREATE INDEX IF NOT EXISTS idx_fleet_maint_v ON fleet_maintenances(vehicle_id);
                    CREATE INDEX IF NOT EXISTS idx_fleet_exp_v ON fleet_expenses(vehicle_id);
                    CREATE INDEX IF NOT EXISTS idx_fleet_inc_v ON fleet_incidents(vehicle_id);
                    CREATE INDEX IF NOT EXISTS idx_fleet_alerts_ack ON fleet_alerts(is_acknowledged);
                    CREATE INDEX IF NOT EXISTS idx_fleet_eval_veh ON fleet_vehicle_evaluations(vehicle_id);
                    CREATE INDEX IF NOT EXISTS idx_fleet_audit_ent ON fleet_audit_logs(entity_id);
                ";
                // Microsoft.Data.Sqlite runs the statements of this multi-statement text one after
                // another. If one throws, the statements after it are not run. Those before it
                // stay applied, because no transaction wraps them here.
                conn.Execute(fleetSql);
                // The columns listed in MigrateFleetColumns do not appear in the CREATE statements
                // above. Both a fresh database and an existing one receive them only through this
                // call. It must run after the script, because its ALTER TABLE statements need the
                // tables to exist.
                MigrateFleetColumns(conn);
                // Called last, once the tables and the added columns are in place.
                SeedFleetDefaultData(conn);
            }
            catch (Exception)
            {
                // ignore
            }
        }

        /// <summary>
        /// Adds each listed column with a plain ALTER TABLE and treats any error as "nothing to
        /// do", so repeated runs leave the schema unchanged. It then creates two more tables with
        /// their indexes. Unlike EnsureColumnExists, it does not look at the current columns first
        /// and does not rewrite CURRENT_TIMESTAMP defaults.
        /// </summary>
        private void MigrateFleetColumns(SqliteConnection conn)
        {
            // Every definition has either no default or a constant one, and none is NOT NULL,
            // which SQLite requires for ADD COLUMN. Rows that exist when a column is added take
            // its default. For example, old vehicles get health_score 85, photos_json '[]' and
            // score_category 'BON'. Columns without a default, such as archived_at, read as NULL
            // on those rows.
            var columns = new List<(string Table, string Col, string Def)>
            {
                ("fleet_vehicles", "purchase_price", "REAL DEFAULT 0.0"),
                ("fleet_vehicles", "current_estimated_value", "REAL DEFAULT 0.0"),
                ("fleet_vehicles", "assigned_driver_id", "TEXT"),
                ("fleet_vehicles", "assigned_driver_name", "TEXT"),
                ("fleet_vehicles", "department", "TEXT DEFAULT ''"),
                ("fleet_vehicles", "photo_path", "TEXT DEFAULT ''"),
                ("fleet_vehicles", "photos_json", "TEXT DEFAULT '[]'"),
                ("fleet_vehicles", "general_condition", "TEXT DEFAULT 'Bon'"),
                ("fleet_vehicles", "mechanical_condition", "TEXT DEFAULT 'Bon'"),
                ("fleet_vehicles", "bodywork_condition", "TEXT DEFAULT 'Bon'"),
                ("fleet_vehicles", "tires_condition", "TEXT DEFAULT 'Bon'"),
                ("fleet_vehicles", "health_score", "INTEGER DEFAULT 85"),
                ("fleet_vehicles", "score_category", "TEXT DEFAULT 'BON'"),
                ("fleet_vehicles", "archived_at", "TEXT"),
                ("fleet_vehicles", "archive_reason", "TEXT"),
                ("fleet_missions", "counterpart_type", "TEXT DEFAULT 'Client'"),
                ("fleet_missions", "counterpart_id", "TEXT"),
                ("fleet_missions", "counterpart_name", "TEXT DEFAULT ''"),
                ("fleet_missions", "mission_purpose", "TEXT DEFAULT ''"),
                ("fleet_missions", "auto_expenses_generated", "INTEGER DEFAULT 0"),
                ("fleet_fuel_transactions", "supplier_id", "TEXT"),
                ("fleet_fuel_transactions", "supplier_name", "TEXT DEFAULT ''"),
                ("fleet_fuel_transactions", "receipt_invoice_number", "TEXT DEFAULT ''"),
                ("fleet_expenses", "document_id", "TEXT"),
                ("fleet_expenses", "invoice_id", "TEXT"),
                ("fleet_expenses", "payment_status", "TEXT DEFAULT 'PAID'"),
                ("fleet_documents", "supplier_id", "TEXT"),
                ("fleet_documents", "supplier_name", "TEXT DEFAULT ''"),
                ("fleet_documents", "expense_id", "TEXT"),
                ("fleet_documents", "invoice_id", "TEXT"),
                ("fleet_documents", "is_archived", "INTEGER DEFAULT 0"),
                ("fleet_documents", "detected_type", "TEXT DEFAULT ''"),
                ("fleet_documents", "detected_supplier", "TEXT DEFAULT ''"),
                ("fleet_documents", "detected_plate", "TEXT DEFAULT ''"),
                ("fleet_documents", "detected_amount", "REAL"),
                ("fleet_documents", "detected_date", "TEXT"),
                ("fleet_documents", "detected_due_date", "TEXT"),
                ("fleet_documents", "detected_doc_number", "TEXT DEFAULT ''"),
                ("fleet_documents", "confidence_score", "INTEGER DEFAULT 0"),
                ("fleet_maintenances", "interval_km", "REAL"),
                ("fleet_maintenances", "interval_months", "INTEGER"),
                ("fleet_maintenances", "last_service_date", "TEXT"),
                ("fleet_maintenances", "last_service_mileage", "REAL"),
                ("fleet_maintenances", "target_due_date", "TEXT"),
                ("fleet_maintenances", "target_due_mileage", "REAL"),
                ("fleet_maintenances", "pieces_used_json", "TEXT DEFAULT '[]'"),
                ("fleet_tires", "tread_depth_mm", "REAL DEFAULT 8.0"),
                ("fleet_tires", "min_tread_depth_mm", "REAL DEFAULT 1.6"),
                ("fleet_vehicle_mileage_history", "is_correction", "INTEGER DEFAULT 0"),
                ("fleet_vehicle_mileage_history", "correction_reason", "TEXT"),
                ("fleet_vehicle_mileage_history", "authorized_by", "TEXT")
            };

            // Each entry is applied on its own, so the order of the list only affects the order in
            // which columns are appended to their tables.
            foreach (var col in columns)
            {
                // The try is per entry. On a second run SQLite raises a duplicate-column error for
                // each column already present, and swallowing it here still lets the remaining
                // entries be attempted. An entry whose table is missing, or whose ALTER fails for
                // any other reason, is skipped the same way.
                try
                {
                    // Names are spliced in without quoting, unlike EnsureColumnExists. Every table
                    // and column name in the list is a lowercase identifier made only of letters
                    // and underscores, which SQLite accepts as written.
                    conn.Execute($"ALTER TABLE {col.Table} ADD COLUMN {col.Col} {col.Def};");
                }
                catch { }
            }

            // This block has its own try. A failure here leaves the column additions above in
            // place, and a failure above never prevents these tables from being created.
            try
            {
                // Because fleet_maintenance_schedules declares interval_km and interval_months as
                // NOT NULL with defaults, an insert that omits them stores 10000.0 km and 6 months
                // rather than failing. In fleet_parts, reference is not unique, so two parts may
                // share a reference.
                string smSql = @"
                    CREATE TABLE IF NOT EXISTS fleet_parts (
                        id TEXT PRIMARY KEY,
                        tenant_id TEXT NOT NULL,
                        reference TEXT NOT NULL,
                        designation TEXT NOT NULL,
                        category TEXT DEFAULT 'Filtre',
                        unit TEXT DEFAULT 'U',
                        unit_price REAL DEFAULT 0.0,
                        stock_quantity REAL DEFAULT 0.0,
                        min_stock_quantity REAL DEFAULT 1.0,
                        vehicle_compatibility TEXT DEFAULT 'Tous',
                        is_active INTEGER DEFAULT 1,
                        created_at TEXT NOT NULL
                    );

                    CREATE TABLE IF NOT EXISTS fleet_maintenance_schedules (
                        id TEXT PRIMARY KEY,
                        tenant_id TEXT NOT NULL,
                        title TEXT NOT NULL,
                        category TEXT DEFAULT 'Vidange',
                        interval_km REAL NOT NULL DEFAULT 10000.0,
                        interval_months INTEGER NOT NULL DEFAULT 6,
                        tolerance_km REAL DEFAULT 500.0,
                        tolerance_days INTEGER DEFAULT 15,
                        default_parts_json TEXT DEFAULT '[]',
                        estimated_cost REAL DEFAULT 0.0,
                        is_active INTEGER DEFAULT 1,
                        created_at TEXT NOT NULL
                    );

                    CREATE INDEX IF NOT EXISTS idx_fleet_parts_ref ON fleet_parts(reference);
                    CREATE INDEX IF NOT EXISTS idx_fleet_schedules_cat ON fleet_maintenance_schedules(category);
                ";
                // Runs as one multi-statement command, like the main script. A failing statement
                // stops the ones after it, and earlier statements stay applied.
                conn.Execute(smSql);
            }
            catch { }
        }
    }
}
