/*
 * Reads and writes the fleet's maintenance journal, spare-parts stock, preventive schedules, tires
 * and a consolidated per-vehicle view, using Dapper over SQLite. Each method opens its own
 * connection through CreateConnection. Guids are stored as strings and timestamps as round-trip
 * "o" text. Completing a maintenance drives a chain of writes: it closes the record, pushes the
 * vehicle's mileage, posts a matching expense, then inserts the next planned maintenance. The 360
 * view combines queries on several tables with other repository methods, then derives cost totals
 * and alert messages from the loaded data.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text.Json;
using Dapper;
using Microsoft.Data.Sqlite;
using BravoLia.Core.Models;

namespace BravoLia.Persistence.Repositories
{
    public partial class FleetRepository
    {
        // =====================================================================
        // V2.5 : MÉTHODES BUILT-IN POUR LE JOURNAL DE BORD (MAINTENANCES & STOCK PIÈCES)
        // =====================================================================

        public FleetMaintenance CompleteMaintenanceAndScheduleNext(Guid maintenanceId, decimal completedMileage, DateTime completedDate, decimal partsCost, decimal laborCost, string? notes = null)
        {
            // This connection serves the completion UPDATE and the expense INSERT. The lookup,
            // mileage update and next-maintenance insert go through separate repository methods.
            using var conn = CreateConnection();
            var m = GetMaintenanceById(maintenanceId);
            // When no maintenance has this id, the method returns null despite its non-nullable
            // signature, so callers must check the result. Nothing is written in that case.
            if (m == null) return null!;

            // The loaded object is changed first so that both the SQL parameters and the
            // next-maintenance step below read the completed values from m. Blank notes keep the
            // existing text, which the UPDATE then writes back unchanged.
            m.Status = "TERMINEE";
            m.CompletedMileage = completedMileage;
            m.CompletedDate = completedDate;
            m.PartsCost = partsCost;
            m.LaborCost = laborCost;
            if (!string.IsNullOrWhiteSpace(notes)) m.Notes = notes;

            // The status is set as a literal in SQL, not taken from m.Status. Only the completion
            // columns change; the planning fields of the row stay as they were.
            string sql = @"
                UPDATE fleet_maintenances SET
                    status = 'TERMINEE',
                    completed_mileage = @CompletedMileage,
                    completed_date = @CompletedDate,
                    parts_cost = @PartsCost,
                    labor_cost = @LaborCost,
                    notes = @Notes
                WHERE id = @Id;";

            // CompletedDate was just assigned, so the "o" format always yields ISO 8601 text here
            // rather than null.
            conn.Execute(sql, new
            {
                Id = m.Id.ToString(),
                CompletedMileage = m.CompletedMileage,
                CompletedDate = m.CompletedDate?.ToString("o"),
                m.PartsCost,
                m.LaborCost,
                m.Notes
            });

            // 1. Mettre à jour le kilométrage du véhicule dans l'historique et la fiche globale
            UpdateVehicleMileage(m.VehicleId, completedMileage, "ENTRETIEN", null, "Service Maintenance");

            // 2. AUTO-POSTER DANS fleet_expenses (Sync dépenses)
            try
            {
                // Parts and labor are posted as one expense line. For example, 120 of parts plus
                // 80 of labor gives a single 200 entry. A total of zero or less skips the insert.
                decimal total = partsCost + laborCost;
                if (total > 0)
                {
                    // Every auto-posted expense is recorded as already paid ('PAYE') under the
                    // "Maintenance" category.
                    string expSql = @"
                        INSERT INTO fleet_expenses (
                            id, tenant_id, vehicle_id, category, amount,
                            expense_date, supplier_name, invoice_number, payment_status,
                            notes, created_at
                        ) VALUES (
                            @Id, @TenantId, @VehicleId, @Category, @Amount,
                            @ExpenseDate, @SupplierName, @InvoiceNumber, 'PAYE',
                            @Notes, @Now
                        );";
                    // The expense date keeps only the day (yyyy-MM-dd), while created_at stores
                    // the full UTC timestamp. The supplier falls back to a fixed label, and the
                    // invoice number falls back to the repair order number. Any exception from
                    // this insert is caught, so the completion and mileage update still stand and
                    // the next maintenance is still planned.
                    conn.Execute(expSql, new
                    {
                        Id = Guid.NewGuid().ToString(),
                        TenantId = m.TenantId.ToString(),
                        VehicleId = m.VehicleId.ToString(),
                        Category = "Maintenance",
                        Amount = total,
                        ExpenseDate = completedDate.ToString("yyyy-MM-dd"),
                        SupplierName = m.GarageName ?? "Garage Partenaire",
                        InvoiceNumber = m.InvoiceNumber ?? m.RepairOrderNumber,
                        Notes = "Dépense auto suite entretien: " + m.Description,
                        Now = DateTime.UtcNow.ToString("o")
                    });
                }
            }
            catch (Exception)
            {
                // Silent fail for expense integration
            }

            // 3. Planifier le prochain entretien (Cycle de périodicité bi-critères intelligent)
            decimal nextIntervalKm = m.IntervalKm ?? (m.Category switch
            {
                "Vidange" => 10000m,
                "Filtres" => 15000m,
                "Freins" => 30000m,
                "Courroie" => 60000m,
                "Contrôle technique" => 20000m,
                _ => 10000m
            });

            // The month interval follows the same rule as the km interval above: the record's own
            // value wins, and otherwise a per-category default applies. Unknown categories get
            // 10000 km and 12 months.
            int nextIntervalMonths = m.IntervalMonths ?? (m.Category switch
            {
                "Vidange" => 6,
                "Filtres" => 12,
                "Freins" => 24,
                "Courroie" => 48,
                "Contrôle technique" => 12,
                _ => 12
            });

            // Both due points count from the completion, not from the old target. For example, an
            // oil change ("Vidange") with no stored intervals, completed at 48,500 km, is next due
            // at 58,500 km and six months after the completion date.
            decimal newDueMileage = completedMileage + nextIntervalKm;
            // AddMonths clamps to the end of the month, so a completion on day 31 lands on the
            // last day of a shorter target month.
            DateTime newDueDate = completedDate.AddMonths(nextIntervalMonths);

            // The intervals actually used are stored on the new record. The next completion of
            // this record then reuses them instead of the category defaults, which keeps a custom
            // cycle going. Target and scheduled values start out identical.
            var nextMaint = new FleetMaintenance
            {
                Id = Guid.NewGuid(),
                TenantId = m.TenantId,
                VehicleId = m.VehicleId,
                VehicleRegistration = m.VehicleRegistration,
                MaintenanceType = "PREVENTIVE",
                Category = m.Category,
                TriggerType = "Bi-critères (Km / Date)",
                Description = $"Prochain(e) {m.Category} périodique",
                
                LastServiceDate = completedDate,
                LastServiceMileage = completedMileage,
                IntervalKm = nextIntervalKm,
                IntervalMonths = nextIntervalMonths,
                
                TargetDueMileage = newDueMileage,
                TargetDueDate = newDueDate,
                ScheduledMileage = newDueMileage,
                ScheduledDate = newDueDate,
                
                GarageSupplierId = m.GarageSupplierId,
                GarageName = m.GarageName,
                Status = "PLANIFIEE",
                Notes = $"Échéance générée automatiquement par POSVEEP suite à la réalisation du {completedDate:dd/MM/yyyy} à {completedMileage:N0} km."
            };

            // The steps in this method are separate statements with no shared transaction. The
            // completion, mileage update and expense are already written when this insert runs.
            InsertMaintenance(nextMaint);
            // The caller receives the newly planned maintenance, not the completed one.
            return nextMaint;
        }

        /// <summary>
        /// Returns only active parts of one tenant, sorted by reference. An optional search term
        /// narrows the result.
        /// </summary>
        public List<FleetPart> GetAllParts(Guid tenantId, string? search = null)
        {
            using var conn = CreateConnection();
            string sql = @"
                SELECT 
                    id as Id, tenant_id as TenantId, reference as Reference, designation as Designation,
                    category as Category, unit as Unit, unit_price as UnitPrice, stock_quantity as StockQuantity,
                    min_stock_quantity as MinStockQuantity, vehicle_compatibility as VehicleCompatibility,
                    is_active as IsActive, created_at as CreatedAt
                FROM fleet_parts
                WHERE tenant_id = @TenantId AND is_active = 1";
            // A null or whitespace term adds no filter. Otherwise the same pattern is matched
            // against reference, designation and category, and a part is kept when any of them
            // matches.
            if (!string.IsNullOrWhiteSpace(search))
            {
                sql += " AND (reference LIKE @Search OR designation LIKE @Search OR category LIKE @Search)";
            }
            sql += " ORDER BY reference ASC;";
            // The Search parameter is always bound, but the query uses it only when the clause
            // above was appended. A term of "filt" becomes "%filt%", a contains-match. SQLite's
            // LIKE ignores case for ASCII letters by default.
            return conn.Query<FleetPart>(sql, new { TenantId = tenantId.ToString(), Search = "%" + search + "%" }).ToList();
        }

        /// <summary>
        /// IsActive is stored as 1 or 0, which matches the is_active = 1 filters used by the read
        /// queries in this file.
        /// </summary>
        public void InsertPart(FleetPart p)
        {
            using var conn = CreateConnection();
            string sql = @"
                INSERT INTO fleet_parts (
                    id, tenant_id, reference, designation, category, unit, unit_price,
                    stock_quantity, min_stock_quantity, vehicle_compatibility, is_active, created_at
                ) VALUES (
                    @Id, @TenantId, @Reference, @Designation, @Category, @Unit, @UnitPrice,
                    @StockQuantity, @MinStockQuantity, @VehicleCompatibility, @IsActive, @CreatedAt
                );";
            conn.Execute(sql, new
            {
                Id = p.Id.ToString(),
                TenantId = p.TenantId.ToString(),
                p.Reference,
                p.Designation,
                p.Category,
                p.Unit,
                p.UnitPrice,
                p.StockQuantity,
                p.MinStockQuantity,
                p.VehicleCompatibility,
                IsActive = p.IsActive ? 1 : 0,
                CreatedAt = p.CreatedAt.ToString("o")
            });
        }

        /// <summary>
        /// Lowers a part's stock by qty in a single UPDATE. An unknown id changes no row and raises
        /// no error.
        /// </summary>
        public void DeductPartStock(Guid partId, decimal qty)
        {
            using var conn = CreateConnection();
            // MAX(0, …) clamps the result at zero. With 3 in stock and qty 5, the stock becomes 0,
            // not -2. min_stock_quantity is not consulted here.
            string sql = "UPDATE fleet_parts SET stock_quantity = MAX(0, stock_quantity - @Qty) WHERE id = @Id;";
            conn.Execute(sql, new { Id = partId.ToString(), Qty = qty });
        }

        // =====================================================================
        // V2.5 : MÉTHODES BUILT-IN POUR LE PLAN D'ENTRETIEN PRÉVENTIF
        // =====================================================================

        public List<FleetMaintenanceSchedule> GetAllMaintenanceSchedules(Guid tenantId)
        {
            // Returns the tenant's active preventive schedules, sorted from the shortest km
            // interval to the longest.
            using var conn = CreateConnection();
            string sql = @"
                SELECT 
                    id as Id, tenant_id as TenantId, title as Title, category as Category,
                    interval_km as IntervalKm, interval_months as IntervalMonths,
                    tolerance_km as ToleranceKm, tolerance_days as ToleranceDays,
                    estimated_cost as EstimatedCost, is_active as IsActive, created_at as CreatedAt
                FROM fleet_maintenance_schedules
                WHERE tenant_id = @TenantId AND is_active = 1
                ORDER BY interval_km ASC;";
            return conn.Query<FleetMaintenanceSchedule>(sql, new { TenantId = tenantId.ToString() }).ToList();
        }

        /// <summary>
        /// Booleans are written as 1 or 0 and dates as round-trip text, the same convention as
        /// InsertPart.
        /// </summary>
        public void InsertMaintenanceSchedule(FleetMaintenanceSchedule s)
        {
            using var conn = CreateConnection();
            string sql = @"
                INSERT INTO fleet_maintenance_schedules (
                    id, tenant_id, title, category, interval_km, interval_months,
                    tolerance_km, tolerance_days, estimated_cost, is_active, created_at
                ) VALUES (
                    @Id, @TenantId, @Title, @Category, @IntervalKm, @IntervalMonths,
                    @ToleranceKm, @ToleranceDays, @EstimatedCost, @IsActive, @CreatedAt
                );";
            conn.Execute(sql, new
            {
                Id = s.Id.ToString(),
                TenantId = s.TenantId.ToString(),
                s.Title,
                s.Category,
                s.IntervalKm,
                s.IntervalMonths,
                s.ToleranceKm,
                s.ToleranceDays,
                s.EstimatedCost,
                IsActive = s.IsActive ? 1 : 0,
                CreatedAt = s.CreatedAt.ToString("o")
            });
        }

        // =====================================================================
        // V2.5 : MÉTHODES BUILT-IN POUR LE SUIVI CARBURANT & ANOMALIES
        // =====================================================================

        public FleetVehicle360Dto GetVehicle360Detailed(Guid vehicleId)
        {
            // When the vehicle does not exist, an empty DTO is returned instead of null, and no
            // further queries run.
            var dto = new FleetVehicle360Dto();
            var vehicle = GetVehicleById(vehicleId);
            if (vehicle == null) return dto;

            dto.Vehicle = vehicle;

            // The connection is opened only after the vehicle is found. The calls to
            // GetMaintenances, GetTires and GetVehicleMileageHistory load their data outside the
            // queries made on it here.
            using var conn = CreateConnection();

            // 1. Dernières missions de transport
            dto.RecentMissions = conn.Query<FleetMission>(@"
                SELECT id as Id, mission_number as MissionNumber, mission_date as MissionDate,
                       departure_location as DepartureLocation, destination as Destination,
                       driver_name as DriverName, status as Status, actual_distance_km as ActualDistanceKm,
                       actual_cost as ActualCost, transport_revenue as TransportRevenue
                FROM fleet_missions 
                WHERE vehicle_id = @Id 
                ORDER BY mission_date DESC LIMIT 5;", new { Id = vehicleId.ToString() }).ToList();

            // 2. Etat de santé & Maintenance prédictive (Programmées et Terminées)
            var allMaintenances = GetMaintenances(vehicle.TenantId, vehicleId, null);
            // Every status other than TERMINEE and ANNULEE counts as upcoming, so planned,
            // in-progress and any other status all appear here.
            dto.UpcomingMaintenances = allMaintenances
                .Where(m => m.Status != "TERMINEE" && m.Status != "ANNULEE")
                .ToList();
            // This keeps the first ten completed records in the order GetMaintenances returns
            // them. The cost total below sums all completed records, not just these ten.
            dto.CompletedMaintenances = allMaintenances
                .Where(m => m.Status == "TERMINEE")
                .Take(10)
                .ToList();

            // 3. Pneumatiques montés
            dto.MountedTires = GetTires(vehicle.TenantId, vehicleId: vehicleId, status: "EN_SERVICE");

            // 4. Derniers pleins carburant
            dto.FuelTransactions = conn.Query<FleetFuelTransaction>(@"
                SELECT id as Id, transaction_date as TransactionDate, quantity_liters as QuantityLiters,
                       total_amount as TotalAmount, mileage_at_fill as MileageAtFill,
                       consumption_liters_per_100km as ConsumptionLitersPer100Km, is_anomaly as IsAnomaly
                FROM fleet_fuel_transactions 
                WHERE vehicle_id = @Id 
                ORDER BY transaction_date DESC LIMIT 5;", new { Id = vehicleId.ToString() }).ToList();

            // 5. Documents administratifs actifs et audits d'odomètre
            dto.Documents = conn.Query<FleetDocument>(@"
                SELECT id as Id, document_type as DocumentType, document_number as DocumentNumber,
                       expiry_date as ExpiryDate, reminder_days_before as ReminderDaysBefore, is_archived as IsArchived
                FROM fleet_documents 
                WHERE vehicle_id = @Id AND COALESCE(is_archived, 0) = 0
                ORDER BY expiry_date ASC;", new { Id = vehicleId.ToString() }).ToList();

            // This keeps the first ten entries in the order GetVehicleMileageHistory returns them.
            dto.MileageAudits = GetVehicleMileageHistory(vehicleId).Take(10).ToList();

            // 6. Calcul des coûts consolidés
            dto.TotalFuelSpent = conn.ExecuteScalar<decimal>(
                "SELECT COALESCE(SUM(total_amount), 0) FROM fleet_fuel_transactions WHERE vehicle_id = @Id;", 
                new { Id = vehicleId.ToString() });

            // This total uses TotalCost from every completed maintenance of the vehicle,
            // independent of the ten kept for display.
            dto.TotalMaintenanceSpent = allMaintenances
                .Where(m => m.Status == "TERMINEE")
                .Sum(m => m.TotalCost);

            // Only tires currently in service (EN_SERVICE) count toward tire spending; dismounted
            // tires are left out.
            dto.TotalTiresSpent = dto.MountedTires.Sum(t => t.Cost);

            // The fuel total covers every fuel transaction for the vehicle, not only the five
            // shown. COALESCE turns an empty set into 0.
            dto.TotalSpentAllTime = dto.TotalFuelSpent + dto.TotalMaintenanceSpent + dto.TotalTiresSpent;

            // The guard prevents a division by zero. When mileage is zero, CostPerKm keeps its
            // default value.
            if (vehicle.CurrentMileage > 0)
            {
                // The result is rounded to three decimals. For example, 12,000 spent over 80,000
                // km gives 0.150 per km.
                dto.CostPerKm = Math.Round(dto.TotalSpentAllTime / vehicle.CurrentMileage, 3);
            }

            // Générer les alertes critiques built-in
            foreach (var m in dto.UpcomingMaintenances)
            {
                // UrgencyLevel, RemainingKm and RemainingDays come from FleetMaintenance itself.
                // CRITIQUE yields an overdue alert and URGENT an imminent one. Any other level
                // adds nothing.
                if (m.UrgencyLevel == "CRITIQUE")
                    dto.CriticalAlerts.Add($"🔴 Entretien Dépassé : {m.Category} ({m.RemainingKm:N0} km / {m.RemainingDays}j)");
                else if (m.UrgencyLevel == "URGENT")
                    dto.CriticalAlerts.Add($"🟠 Entretien Imminent : {m.Category} (Reste: {m.RemainingKm:N0} km)");
            }

            // Each tire at or above 85% wear gets its own alert, so 85 alerts and 84.9 does not.
            foreach (var t in dto.MountedTires)
            {
                // The percentage is shown with no decimals and the remaining km with thousands
                // separators.
                if (t.WearPercentage >= 85m)
                    dto.CriticalAlerts.Add($"⚠️ Pneu {t.Position} : Usure critique {t.WearPercentage:F0}% (Reste: {t.RemainingKmToReplace:N0} km)");
            }

            // Without an inspection expiry date, no inspection alert is produced.
            if (vehicle.TechnicalInspectionExpiryDate.HasValue)
            {
                // The stored expiry is compared with UtcNow. A date in the past gives the expired
                // alert. A date up to 15 days ahead gives a warning, and anything later gives
                // nothing.
                if (vehicle.TechnicalInspectionExpiryDate.Value < DateTime.UtcNow)
                    dto.CriticalAlerts.Add($"🔴 Visite technique expirée le {vehicle.TechnicalInspectionExpiryDate.Value:dd/MM/yyyy}");
                else if ((vehicle.TechnicalInspectionExpiryDate.Value - DateTime.UtcNow).TotalDays <= 15)
                    dto.CriticalAlerts.Add($"🟠 Visite technique arrive à échéance le {vehicle.TechnicalInspectionExpiryDate.Value:dd/MM/yyyy}");
            }

            // Insurance only produces an alert once it has expired; there is no advance warning
            // window like the inspection's 15 days.
            if (vehicle.InsuranceExpiryDate.HasValue)
            {
                if (vehicle.InsuranceExpiryDate.Value < DateTime.UtcNow)
                    dto.CriticalAlerts.Add($"🔴 Assurance expirée le {vehicle.InsuranceExpiryDate.Value:dd/MM/yyyy}");
            }

            // The count is taken after all alert sources have been added, so it always equals the
            // number of messages.
            dto.ActiveAlertsCount = dto.CriticalAlerts.Count;

            return dto;
        }

        // =====================================================================
        // V2.5 : MÉTHODES BUILT-IN POUR LE SUIVI DES PNEUMATIQUES DNA
        // =====================================================================

        public List<FleetTire> GetTires(Guid tenantId, Guid? vehicleId = null, string? status = null, string? position = null)
        {
            // The LEFT JOIN keeps tires whose vehicle row is missing. In that case CurrentOdometer
            // falls back to the mount mileage, then to 0. Null tread depths are read as 8.0 mm new
            // and 1.6 mm minimum.
            using var conn = CreateConnection();
            string sql = @"
                SELECT 
                    t.id as Id, t.tenant_id as TenantId, t.vehicle_id as VehicleId, t.vehicle_registration as VehicleRegistration,
                    t.reference as Reference, t.brand as Brand, t.dimension as Dimension, t.position as Position,
                    t.mount_date as MountDate, t.mount_mileage as MountMileage,
                    t.dismount_date as DismountDate, t.dismount_mileage as DismountMileage,
                    t.expected_lifespan_km as ExpectedLifespanKm, t.cost as Cost,
                    t.supplier_id as SupplierId, t.supplier_name as SupplierName,
                    t.status as Status, t.notes as Notes, t.created_at as CreatedAt,
                    COALESCE(t.tread_depth_mm, 8.0) as TreadDepthMm,
                    COALESCE(t.min_tread_depth_mm, 1.6) as MinTreadDepthMm,
                    COALESCE(v.current_mileage, t.mount_mileage, 0) as CurrentOdometer
                FROM fleet_tires t
                LEFT JOIN fleet_vehicles v ON t.vehicle_id = v.id
                WHERE t.tenant_id = @TenantId";

            // Both null and Guid.Empty mean "all vehicles".
            if (vehicleId != null && vehicleId != Guid.Empty)
                sql += " AND t.vehicle_id = @VehicleId";
            // "TOUS" acts as the all-statuses choice and, like a blank value, adds no filter.
            if (!string.IsNullOrWhiteSpace(status) && status != "TOUS")
                sql += " AND t.status = @Status";
            // "TOUTES" plays the same role for positions.
            if (!string.IsNullOrWhiteSpace(position) && position != "TOUTES")
                sql += " AND t.position = @Position";

            // Newest tires come first, and tires created at the same instant are ordered by
            // position.
            sql += " ORDER BY t.created_at DESC, t.position ASC;";

            // All parameters are bound every time; the SQL references only those whose filters
            // were appended.
            return conn.Query<FleetTire>(sql, new { TenantId = tenantId.ToString(), VehicleId = vehicleId?.ToString(), Status = status, Position = position }).ToList();
        }

        /// <summary>
        /// Uses the same projection and defaults as GetTires. Returns null when no tire has this
        /// id.
        /// </summary>
        public FleetTire? GetTireById(Guid id)
        {
            using var conn = CreateConnection();
            string sql = @"
                SELECT 
                    t.id as Id, t.tenant_id as TenantId, t.vehicle_id as VehicleId, t.vehicle_registration as VehicleRegistration,
                    t.reference as Reference, t.brand as Brand, t.dimension as Dimension, t.position as Position,
                    t.mount_date as MountDate, t.mount_mileage as MountMileage,
                    t.dismount_date as DismountDate, t.dismount_mileage as DismountMileage,
                    t.expected_lifespan_km as ExpectedLifespanKm, t.cost as Cost,
                    t.supplier_id as SupplierId, t.supplier_name as SupplierName,
                    t.status as Status, t.notes as Notes, t.created_at as CreatedAt,
                    COALESCE(t.tread_depth_mm, 8.0) as TreadDepthMm,
                    COALESCE(t.min_tread_depth_mm, 1.6) as MinTreadDepthMm,
                    COALESCE(v.current_mileage, t.mount_mileage, 0) as CurrentOdometer
                FROM fleet_tires t
                LEFT JOIN fleet_vehicles v ON t.vehicle_id = v.id
                WHERE t.id = @Id;";
            return conn.QueryFirstOrDefault<FleetTire>(sql, new { Id = id.ToString() });
        }

        /// <summary>
        /// A nullable mount date, dismount date or supplier is written as SQL NULL. A null tread
        /// depth stays NULL in the table and reads back through the defaults in GetTires.
        /// </summary>
        public void InsertTire(FleetTire t)
        {
            using var conn = CreateConnection();
            string sql = @"
                INSERT INTO fleet_tires (
                    id, tenant_id, vehicle_id, vehicle_registration, reference, brand, dimension,
                    position, mount_date, mount_mileage, dismount_date, dismount_mileage,
                    expected_lifespan_km, cost, supplier_id, supplier_name, status, notes, created_at,
                    tread_depth_mm, min_tread_depth_mm
                ) VALUES (
                    @Id, @TenantId, @VehicleId, @VehicleRegistration, @Reference, @Brand, @Dimension,
                    @Position, @MountDate, @MountMileage, @DismountDate, @DismountMileage,
                    @ExpectedLifespanKm, @Cost, @SupplierId, @SupplierName, @Status, @Notes, @CreatedAt,
                    @TreadDepthMm, @MinTreadDepthMm
                );";
            conn.Execute(sql, new
            {
                Id = t.Id.ToString(),
                TenantId = t.TenantId.ToString(),
                VehicleId = t.VehicleId.ToString(),
                t.VehicleRegistration,
                t.Reference,
                t.Brand,
                t.Dimension,
                t.Position,
                MountDate = t.MountDate?.ToString("o"),
                t.MountMileage,
                DismountDate = t.DismountDate?.ToString("o"),
                t.DismountMileage,
                t.ExpectedLifespanKm,
                t.Cost,
                SupplierId = t.SupplierId?.ToString(),
                t.SupplierName,
                t.Status,
                t.Notes,
                CreatedAt = t.CreatedAt.ToString("o"),
                t.TreadDepthMm,
                t.MinTreadDepthMm
            });

            // The audit entry is written on the same connection after the insert, always
            // attributed to "Admin" with action CREATION.
            LogAudit(conn, t.TenantId, "PNEUMATIQUE", t.Id, "CREATION", null, null, $"Ajout pneu {t.Brand} {t.Dimension} sur {t.VehicleRegistration} ({t.Position})", null, "Admin");
        }

        /// <summary>
        /// Overwrites every column except tenant_id and created_at, so the caller must pass a fully
        /// loaded tire; a field left unset replaces the stored value. An unknown id updates nothing
        /// but is still audited.
        /// </summary>
        public void UpdateTire(FleetTire t)
        {
            using var conn = CreateConnection();
            string sql = @"
                UPDATE fleet_tires SET
                    vehicle_id = @VehicleId,
                    vehicle_registration = @VehicleRegistration,
                    reference = @Reference,
                    brand = @Brand,
                    dimension = @Dimension,
                    position = @Position,
                    mount_date = @MountDate,
                    mount_mileage = @MountMileage,
                    dismount_date = @DismountDate,
                    dismount_mileage = @DismountMileage,
                    expected_lifespan_km = @ExpectedLifespanKm,
                    cost = @Cost,
                    supplier_id = @SupplierId,
                    supplier_name = @SupplierName,
                    status = @Status,
                    notes = @Notes,
                    tread_depth_mm = @TreadDepthMm,
                    min_tread_depth_mm = @MinTreadDepthMm
                WHERE id = @Id;";
            conn.Execute(sql, new
            {
                Id = t.Id.ToString(),
                VehicleId = t.VehicleId.ToString(),
                t.VehicleRegistration,
                t.Reference,
                t.Brand,
                t.Dimension,
                t.Position,
                MountDate = t.MountDate?.ToString("o"),
                t.MountMileage,
                DismountDate = t.DismountDate?.ToString("o"),
                t.DismountMileage,
                t.ExpectedLifespanKm,
                t.Cost,
                SupplierId = t.SupplierId?.ToString(),
                t.SupplierName,
                t.Status,
                t.Notes,
                t.TreadDepthMm,
                t.MinTreadDepthMm
            });

            // The modification audit records the tire's tenant as carried by the passed object,
            // not as read from the table.
            LogAudit(conn, t.TenantId, "PNEUMATIQUE", t.Id, "MODIFICATION", null, null, $"Mise à jour pneu {t.Brand} {t.Dimension} ({t.Position})", null, "Admin");
        }
    }
}
