/*
 * Seeds starter fleet data into SQLite tables for one fixed tenant id, one table group at a time,
 * and fills a group only when its table holds no rows. Vehicles, drivers, cost centers, a
 * maintenance record, tires and parts are seeded only when the environment check says the code is
 * running under tests. The maintenance schedules are seeded into any empty table, whatever the
 * environment. All date columns take ISO 8601 round-trip strings computed once at the start, and
 * any exception ends seeding quietly, keeping the rows already inserted.
 */
using System;
using Microsoft.Data.Sqlite;
using Dapper;
using BravoLia.Core;

namespace BravoLia.Persistence
{
    public partial class SqliteDatabaseContext
    {
        /// <summary>
        /// Needs an open connection on which the fleet tables already exist. It reads
        /// ForceCleanFactorySeed and _dbFilePath from the rest of this partial class. Calling it
        /// again inserts nothing into a table that already has rows, because each block checks its
        /// count first.
        /// </summary>
        private void SeedFleetDefaultData(SqliteConnection conn)
        {
            // The empty catch below swallows every failure, such as a missing table or a duplicate
            // id. The blocks after the failing statement are skipped and the caller gets no
            // signal.
            try
            {
                // Every seeded row carries this same tenant id, so all the sample data lands under
                // one tenant.
                string tenantId = "11111111-1111-1111-1111-111111111111";
                // The "o" format on a UTC DateTime gives a round-trip ISO 8601 string ending in Z.
                // DateTime.UtcNow is read separately for each value, so the four stamps can differ
                // by a tiny amount. AddMonths clamps to the end of the month, so 31 January plus
                // one month gives the last day of February.
                string now = DateTime.UtcNow.ToString("o");
                string inOneMonth = DateTime.UtcNow.AddMonths(1).ToString("o");
                string inSixMonths = DateTime.UtcNow.AddMonths(6).ToString("o");
                string inOneYear = DateTime.UtcNow.AddYears(1).ToString("o");

                // ForceCleanFactorySeed set to true forces false here. Otherwise this is true when
                // the host process name contains "testhost", or when the database path contains
                // "test" or "Temp". All matches ignore case and work on substrings, so a path
                // under "...\AppData\Local\Temp\" counts as a test environment.
                bool isTestEnv = !ForceCleanFactorySeed && (AppDomain.CurrentDomain.FriendlyName.Contains("testhost", StringComparison.OrdinalIgnoreCase) ||
                                 (!string.IsNullOrEmpty(_dbFilePath) && (_dbFilePath.Contains("test", StringComparison.OrdinalIgnoreCase) || _dbFilePath.Contains("Temp", StringComparison.OrdinalIgnoreCase))));

                // Only the vehicle count gates this whole block, which also covers drivers, cost
                // centers and the maintenance row. If vehicles exist but those tables are empty,
                // the other tables stay empty.
                int vehicleCount = conn.ExecuteScalar<int>("SELECT COUNT(*) FROM fleet_vehicles;");
                if (vehicleCount == 0 && isTestEnv)
                {
                    // The vehicle ids are written out in full because the maintenance and tire
                    // inserts below reuse them as vehicle_id. V-002 gets its technical inspection
                    // and next maintenance date one month out, and the NextMonth parameter is
                    // bound from inOneMonth. The other vehicles fall six or twelve months out.
                    conn.Execute(@"
                        INSERT INTO fleet_vehicles (
                            id, tenant_id, internal_code, registration_number, brand, model, version, year, vehicle_type,
                            category, color, vin, engine_number, status, max_payload_kg, useful_volume_m3, seats_count,
                            fuel_type, tank_capacity_liters, theoretical_consumption, current_mileage,
                            insurance_expiry_date, technical_inspection_expiry_date, next_scheduled_maintenance_date,
                            next_scheduled_maintenance_mileage, created_at, updated_at
                        ) VALUES 
                        (
                            'd1000001-0000-0000-0000-000000000001', @TenantId, 'V-001', '215 TU 9420', 'Renault', 'Master', 'dCi 135', 2024, 'Utilitaire',
                            'Moyen', 'Blanc', 'VF1MA000123456789', 'M9T704-1234', 'DISPONIBLE', 1500.0, 11.0, 3,
                            'Gasoil', 80.0, 8.8, 45200.0, @InOneYear, @InSixMonths, @InSixMonths, 50000.0, @Now, @Now
                        ),
                        (
                            'd1000001-0000-0000-0000-000000000002', @TenantId, 'V-002', '198 TU 3140', 'Peugeot', 'Partner', 'BlueHDi 100', 2022, 'Fourgonnette',
                            'Léger', 'Gris', 'VF37A998877665544', 'DV6FD-5678', 'DISPONIBLE', 800.0, 4.4, 2,
                            'Gasoil', 60.0, 5.6, 78600.0, @InSixMonths, @NextMonth, @NextMonth, 80000.0, @Now, @Now
                        ),
                        (
                            'd1000001-0000-0000-0000-000000000003', @TenantId, 'V-003', '220 TU 5510', 'Isuzu', 'D-Max', 'Double Cab 2.5D', 2023, 'Camionnette',
                            'Pick-up', 'Blanc', 'MPATFS85001122334', '4JK1-9012', 'DISPONIBLE', 1100.0, 3.5, 5,
                            'Gasoil', 76.0, 8.2, 32100.0, @InOneYear, @InOneYear, @InSixMonths, 40000.0, @Now, @Now
                        );", new { TenantId = tenantId, Now = now, NextMonth = inOneMonth, InSixMonths = inSixMonths, InOneYear = inOneYear });

                    // Both drivers are inserted with is_active 1, status ACTIF and a licence
                    // expiry one year from the seeding time. The license_categories column takes a
                    // comma-separated text list.
                    conn.Execute(@"
                        INSERT INTO fleet_drivers (
                            id, tenant_id, matricule, first_name, last_name, phone, email, status, license_number,
                            license_categories, license_expiry_date, is_active, created_at, updated_at
                        ) VALUES
                        (
                            'd2000001-0000-0000-0000-000000000001', @TenantId, 'CH-001', 'Sami', 'Haddad', '98 123 456', 's.haddad@fleet.example', 'ACTIF', 'P-128490',
                            'B, C', @InOneYear, 1, @Now, @Now
                        ),
                        (
                            'd2000001-0000-0000-0000-000000000002', @TenantId, 'CH-002', 'Nabil', 'Jebali', '55 987 654', 'n.jebali@fleet.example', 'ACTIF', 'P-298371',
                            'B', @InOneYear, 1, @Now, @Now
                        );", new { TenantId = tenantId, Now = now, InOneYear = inOneYear });

                    // Cost centers have no timestamp columns, so TenantId is the only parameter
                    // bound.
                    conn.Execute(@"
                        INSERT INTO fleet_cost_centers (id, tenant_id, code, name, region, description, is_active)
                        VALUES
                        ('d3000001-0000-0000-0000-000000000001', @TenantId, 'CC-TUNIS', 'Zone Grand Tunis', 'Nord', 'Livraisons et courses secteur Tunis & banlieues', 1),
                        ('d3000001-0000-0000-0000-000000000002', @TenantId, 'CC-DEPOT', 'Dépôt Central & Transferts', 'Central', 'Liaisons inter-sites et collectes', 1);", new { TenantId = tenantId });

                    // This planned preventive service points at V-002 by id and also stores its
                    // registration text. Its scheduled_mileage of 80000 matches that vehicle's
                    // next_scheduled_maintenance_mileage. With a current mileage of 78600, that
                    // leaves 1400 km before the service is due.
                    conn.Execute(@"
                        INSERT INTO fleet_maintenances (
                            id, tenant_id, vehicle_id, vehicle_registration, maintenance_type, category, trigger_type,
                            scheduled_mileage, description, parts_cost, labor_cost, status, created_at
                        ) VALUES (
                            'd4000001-0000-0000-0000-000000000001', @TenantId, 'd1000001-0000-0000-0000-000000000002', '198 TU 3140', 'PREVENTIVE', 'Vidange', 'Kilométrage',
                            80000.0, 'Vidange moteur 5W30 + remplacement filtre à huile et filtre à air', 180.0, 50.0, 'PLANIFIEE', @Now
                        );", new { TenantId = tenantId, Now = now });
                }

                // The tires have their own count gate, so they can be seeded even when the vehicle
                // block was skipped. Their vehicle ids are the ones written by the vehicle insert
                // above.
                int tireCount = conn.ExecuteScalar<int>("SELECT COUNT(*) FROM fleet_tires;");
                if (tireCount == 0 && isTestEnv)
                {
                    // V-001 gets four mounted tires plus a spare with status RECHANGE and a lower
                    // cost. V-002 gets two front tires with a mount_mileage of 40000. Inside the
                    // SQL literals, '' escapes a single quote.
                    conn.Execute(@"
                        INSERT INTO fleet_tires (
                            id, tenant_id, vehicle_id, vehicle_registration, reference, brand, dimension,
                            position, mount_date, mount_mileage, expected_lifespan_km, cost, supplier_name, status, notes, created_at
                        ) VALUES 
                        ('d5000001-0000-0000-0000-000000000001', @TenantId, 'd1000001-0000-0000-0000-000000000001', '215 TU 9420', 'REF-MICH-01', 'Michelin', '225/65 R16C', 'Avant gauche', @Now, 0.0, 60000.0, 240.0, 'Comptoir du Pneu Tunis', 'EN_SERVICE', 'Monte d''origine constructeur', @Now),
                        ('d5000001-0000-0000-0000-000000000002', @TenantId, 'd1000001-0000-0000-0000-000000000001', '215 TU 9420', 'REF-MICH-02', 'Michelin', '225/65 R16C', 'Avant droite', @Now, 0.0, 60000.0, 240.0, 'Comptoir du Pneu Tunis', 'EN_SERVICE', 'Monte d''origine constructeur', @Now),
                        ('d5000001-0000-0000-0000-000000000003', @TenantId, 'd1000001-0000-0000-0000-000000000001', '215 TU 9420', 'REF-MICH-03', 'Michelin', '225/65 R16C', 'Arrière gauche', @Now, 0.0, 60000.0, 240.0, 'Comptoir du Pneu Tunis', 'EN_SERVICE', 'Train arrière bon état', @Now),
                        ('d5000001-0000-0000-0000-000000000004', @TenantId, 'd1000001-0000-0000-0000-000000000001', '215 TU 9420', 'REF-MICH-04', 'Michelin', '225/65 R16C', 'Arrière droite', @Now, 0.0, 60000.0, 240.0, 'Comptoir du Pneu Tunis', 'EN_SERVICE', 'Train arrière bon état', @Now),
                        ('d5000001-0000-0000-0000-000000000005', @TenantId, 'd1000001-0000-0000-0000-000000000001', '215 TU 9420', 'REF-MICH-05', 'Michelin', '225/65 R16C', 'Roue secours', @Now, 0.0, 60000.0, 210.0, 'Comptoir du Pneu Tunis', 'RECHANGE', 'Roue de secours sous châssis', @Now),
                        ('d5000001-0000-0000-0000-000000000006', @TenantId, 'd1000001-0000-0000-0000-000000000002', '198 TU 3140', 'REF-CONT-01', 'Continental', '195/65 R15', 'Avant gauche', @Now, 40000.0, 50000.0, 180.0, 'Pneu Express Ariana', 'EN_SERVICE', 'Remplacé à 40 000 km', @Now),
                        ('d5000001-0000-0000-0000-000000000007', @TenantId, 'd1000001-0000-0000-0000-000000000002', '198 TU 3140', 'REF-CONT-02', 'Continental', '195/65 R15', 'Avant droite', @Now, 40000.0, 50000.0, 180.0, 'Pneu Express Ariana', 'EN_SERVICE', 'Remplacé à 40 000 km', @Now);", new { TenantId = tenantId, Now = now });
                }

                // Unlike the other blocks, this one skips the isTestEnv check. An empty schedule
                // table is filled in any environment, including when ForceCleanFactorySeed is set.
                int scheduleCount = conn.ExecuteScalar<int>("SELECT COUNT(*) FROM fleet_maintenance_schedules;");
                if (scheduleCount == 0)
                {
                    // Each rule pairs a km interval with a month interval, plus matching
                    // tolerances. The technical inspection row has 0 for both interval_km and
                    // tolerance_km, so only its 12 months and 15 days are nonzero.
                    conn.Execute(@"
                        INSERT INTO fleet_maintenance_schedules (id, tenant_id, title, category, interval_km, interval_months, tolerance_km, tolerance_days, estimated_cost, is_active, created_at)
                        VALUES
                        ('s1000001-0000-0000-0000-000000000001', @TenantId, 'Vidange Moteur Complète + Filtre Huile', 'Vidange', 10000.0, 6, 500.0, 15, 160.0, 1, @Now),
                        ('s1000001-0000-0000-0000-000000000002', @TenantId, 'Remplacement Filtre à Air & Filtre à Carburant', 'Filtres', 20000.0, 12, 1000.0, 30, 120.0, 1, @Now),
                        ('s1000001-0000-0000-0000-000000000003', @TenantId, 'Plaquettes de Frein Avant / Arrière', 'Freins', 30000.0, 18, 1000.0, 30, 220.0, 1, @Now),
                        ('s1000001-0000-0000-0000-000000000004', @TenantId, 'Kit Distribution + Pompe à Eau', 'Distribution', 100000.0, 60, 2500.0, 60, 950.0, 1, @Now),
                        ('s1000001-0000-0000-0000-000000000005', @TenantId, 'Contrôle Technique Périodique Obligatoire', 'Contrôle technique', 0.0, 12, 0.0, 15, 45.0, 1, @Now);", new { TenantId = tenantId, Now = now });
                }

                // Parts are gated on their own table count and on isTestEnv, so a non-test
                // database gets no parts.
                int partsCount = conn.ExecuteScalar<int>("SELECT COUNT(*) FROM fleet_parts;");
                if (partsCount == 0 && isTestEnv)
                {
                    // stock_quantity and min_stock_quantity are given as decimals. Each part
                    // starts above its minimum, for example 12 against 3 for the 5W40 oil.
                    conn.Execute(@"
                        INSERT INTO fleet_parts (id, tenant_id, reference, designation, category, unit, unit_price, stock_quantity, min_stock_quantity, vehicle_compatibility, is_active, created_at)
                        VALUES
                        ('p1000001-0000-0000-0000-000000000001', @TenantId, 'OIL-5W40-5L', 'Huile Moteur Synthétique 5W40 (Bidon 5L)', 'Lubrifiant', 'Bidon', 85.0, 12.0, 3.0, 'Tous diesels/essence', 1, @Now),
                        ('p1000001-0000-0000-0000-000000000002', @TenantId, 'OIL-5W30-5L', 'Huile Synthèse 5W30 C3 FAP (Bidon 5L)', 'Lubrifiant', 'Bidon', 95.0, 8.0, 2.0, 'Moteurs récents avec FAP', 1, @Now),
                        ('p1000001-0000-0000-0000-000000000003', @TenantId, 'FLT-OIL-UNI', 'Filtre à Huile Moteur Standard', 'Filtre', 'Pièce', 22.0, 25.0, 5.0, 'Master, Partner, D-Max', 1, @Now),
                        ('p1000001-0000-0000-0000-000000000004', @TenantId, 'FLT-AIR-01', 'Filtre à Air Moteur Haute Performance', 'Filtre', 'Pièce', 35.0, 14.0, 4.0, 'Renault Master / Partner', 1, @Now),
                        ('p1000001-0000-0000-0000-000000000005', @TenantId, 'FLT-GASOIL-01', 'Filtre à Carburant Gasoil Décanteur', 'Filtre', 'Pièce', 48.0, 10.0, 3.0, 'Moteurs dCi / BlueHDi', 1, @Now),
                        ('p1000001-0000-0000-0000-000000000006', @TenantId, 'BRK-PAD-AV', 'Jeu Plaquettes de Frein Avant', 'Freinage', 'Jeu', 85.0, 6.0, 2.0, 'Utilitaires légers', 1, @Now),
                        ('p1000001-0000-0000-0000-000000000007', @TenantId, 'COOL-G12-5L', 'Liquide de Refroidissement Organique G12 (-35°C)', 'Fluide', 'Bidon', 32.0, 10.0, 2.0, 'Tous véhicules', 1, @Now);", new { TenantId = tenantId, Now = now });
                }
            }
            catch (Exception)
            {
            }
        }
    }
}
