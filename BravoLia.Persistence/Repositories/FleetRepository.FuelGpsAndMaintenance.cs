/*
 * Stores fleet operations data through Dapper. It covers proof of delivery on mission stops, which
 * is copied onto a linked delivery row, plus vehicle and driver scheduling conflict checks, fuel
 * card transactions and preventive maintenance records. A per-tenant GPS API configuration is kept
 * in an in-memory dictionary, not the database. Each database method opens and disposes its own
 * connection from CreateConnection, and multi-statement methods run their statements without a
 * shared transaction. Guids are written with ToString and DateTimes in round-trip "o" format, so
 * SQL compares them as text. Fuel inserts and updates then call UpdateVehicleMileage so a fill's
 * odometer reading reaches the vehicle.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Dapper;
using Microsoft.Data.Sqlite;
using BravoLia.Core.Models;

namespace BravoLia.Persistence.Repositories
{
    public partial class FleetRepository
    {
        /// <summary>
        /// Saves a stop's proof of delivery, derives the stop status from the two quantities, then
        /// mirrors that outcome onto the delivery row linked to the stop, if one exists.
        /// </summary>
        public void RecordProofOfDelivery(Guid stopId, string recipientName, string signature, string photo, decimal deliveredQty, decimal rejectedQty, string reason, string reserve)
        {
            using var conn = CreateConnection();
            // One timestamp is taken once and reused, so the stop's actual_time and the delivery's
            // delivered_at hold the same value.
            var nowStr = DateTime.UtcNow.ToString("o");
            // The status comes only from which quantities are positive. Delivered 8 and rejected 2
            // gives PARTIEL. Delivered 0 and rejected 5 gives REFUSE. Rejected 0 gives LIVRE even
            // when delivered is also 0, and so does a negative rejected quantity, because neither
            // is greater than zero.
            string newStatus = (rejectedQty > 0 && deliveredQty > 0) ? "PARTIEL" : (rejectedQty > 0 ? "REFUSE" : "LIVRE");

            string sqlUpdate = @"
                UPDATE fleet_mission_stops SET
                    recipient_name = @RecipientName,
                    signature_data = @Signature,
                    photo_path = @Photo,
                    delivered_quantity = @DeliveredQty,
                    rejected_quantity = @RejectedQty,
                    rejection_reason = @Reason,
                    customer_reserve = @Reserve,
                    status = @Status,
                    actual_time = @Now
                WHERE id = @Id;";
            // Overwrites every proof-of-delivery column, so a null argument clears the stored
            // value. An unknown stopId matches no row and raises no error.
            conn.Execute(sqlUpdate, new { 
                Id = stopId.ToString(), 
                RecipientName = recipientName, 
                Signature = signature, 
                Photo = photo, 
                DeliveredQty = deliveredQty, 
                RejectedQty = rejectedQty, 
                Reason = reason, 
                Reserve = reserve,
                Status = newStatus,
                Now = nowStr
            });

            // Fallback connectivity to delivery entity inside POS
            string? deliveryId = conn.ExecuteScalar<string>("SELECT delivery_id FROM fleet_mission_stops WHERE id = @Id;", new { Id = stopId.ToString() });
            // delivery_id is read after the update on the same stop id. A missing stop, a stop
            // with no link or a blank id skips the mirroring step.
            if (!string.IsNullOrWhiteSpace(deliveryId))
            {
                // LIVRE maps to LIVRÉE and REFUSE maps to ÉCHEC. PARTIEL falls through to
                // EN_LIVRAISON, so a partial drop leaves the delivery open.
                string deliveryStatus = newStatus == "LIVRE" ? "LIVRÉE" : (newStatus == "REFUSE" ? "ÉCHEC" : "EN_LIVRAISON");
                // delivered_at is stamped whatever the mapped status is, including ÉCHEC and
                // EN_LIVRAISON.
                conn.Execute("UPDATE deliveries SET status = @Status, delivered_at = @Now WHERE id = @Id;", new {
                    Id = deliveryId,
                    Status = deliveryStatus,
                    Now = nowStr
                });
            }
        }

        /// <summary>
        /// Returns true when any mission still in play for this vehicle overlaps the requested
        /// window. Missions that are TERMINEE, ANNULEE or ECHEC are ignored.
        /// </summary>
        public bool HasVehicleConflict(Guid vehicleId, DateTime departure, DateTime? returnTime, Guid? excludeMissionId = null)
        {
            using var conn = CreateConnection();
            // With no return time, the window is assumed to be four hours long. A departure at
            // 08:00 is checked against 08:00 to 12:00.
            DateTime effectiveReturn = returnTime ?? departure.AddHours(4);
            // A mission clashes when it starts at or before the window's end and either ends at or
            // after the window's start, or has no scheduled return. Boundaries are inclusive, so a
            // mission ending exactly at the new departure counts as a conflict. A mission with no
            // return that started any time before the window's end counts as still running.
            string sql = @"
                SELECT COUNT(*) FROM fleet_missions 
                WHERE vehicle_id = @VehicleId 
                AND status NOT IN ('TERMINEE', 'ANNULEE', 'ECHEC')
                AND (
                    (scheduled_departure <= @ReturnTime AND scheduled_return >= @Departure) OR
                    (scheduled_departure <= @ReturnTime AND scheduled_return IS NULL)
                )";
            // When a mission is being edited, its own id is excluded so it does not clash with
            // itself.
            if (excludeMissionId.HasValue)
            {
                sql += " AND id != @ExcludeId";
            }
            // ExcludeId is always bound, as null when unused. The clause that uses it is only
            // appended when a value is present.
            int count = conn.ExecuteScalar<int>(sql, new
            {
                VehicleId = vehicleId.ToString(),
                Departure = departure.ToString("o"),
                ReturnTime = effectiveReturn.ToString("o"),
                ExcludeId = excludeMissionId?.ToString()
            });
            return count > 0;
        }

        /// <summary>
        /// Same overlap test and default four-hour window as HasVehicleConflict, keyed on driver_id
        /// instead. Changes to the window or status rules should be made in both methods to keep
        /// them in step.
        /// </summary>
        public bool HasDriverConflict(Guid driverId, DateTime departure, DateTime? returnTime, Guid? excludeMissionId = null)
        {
            using var conn = CreateConnection();
            DateTime effectiveReturn = returnTime ?? departure.AddHours(4);
            string sql = @"
                SELECT COUNT(*) FROM fleet_missions 
                WHERE driver_id = @DriverId 
                AND status NOT IN ('TERMINEE', 'ANNULEE', 'ECHEC')
                AND (
                    (scheduled_departure <= @ReturnTime AND scheduled_return >= @Departure) OR
                    (scheduled_departure <= @ReturnTime AND scheduled_return IS NULL)
                )";
            if (excludeMissionId.HasValue)
            {
                sql += " AND id != @ExcludeId";
            }
            int count = conn.ExecuteScalar<int>(sql, new
            {
                DriverId = driverId.ToString(),
                Departure = departure.ToString("o"),
                ReturnTime = effectiveReturn.ToString("o"),
                ExcludeId = excludeMissionId?.ToString()
            });
            return count > 0;
        }

        // --- FUEL CARD TRANSACTIONS CRUD ---
        public List<FleetFuelTransaction> GetFuelTransactions(Guid tenantId, Guid? vehicleId = null, DateTime? fromDate = null, DateTime? toDate = null)
        {
            // Columns are aliased to model property names because Dapper maps by name and the
            // table uses snake_case.
            using var conn = CreateConnection();
            string sql = @"
                SELECT 
                    id as Id, tenant_id as TenantId, vehicle_id as VehicleId, vehicle_registration as VehicleRegistration,
                    driver_id as DriverId, driver_name as DriverName, mission_id as MissionId, mission_number as MissionNumber,
                    transaction_date as TransactionDate, station_name as StationName, fuel_type as FuelType,
                    quantity_liters as QuantityLiters, price_per_liter as PricePerLiter, total_amount as TotalAmount,
                    mileage_at_fill as MileageAtFill, previous_mileage as PreviousMileage,
                    consumption_liters_per_100km as ConsumptionLitersPer100Km, payment_method as PaymentMethod,
                    cash_movement_id as CashMovementId, supplier_invoice_number as SupplierInvoiceNumber,
                    attachment_path as AttachmentPath, is_anomaly as IsAnomaly, anomaly_reason as AnomalyReason,
                    notes as Notes, user_id as UserId, created_at as CreatedAt
                FROM fleet_fuel_transactions
                WHERE tenant_id = @TenantId";

            // Each optional filter adds its clause only when supplied. Unused parameters are still
            // bound as null and are ignored by the query.
            if (vehicleId.HasValue)
            {
                sql += " AND vehicle_id = @VehicleId";
            }

            if (fromDate.HasValue)
            {
                // Both date bounds are inclusive text comparisons on "o" strings. They follow time
                // order only while stored and passed values share the same format and kind. A
                // toDate at midnight excludes fills made later that same day.
                sql += " AND transaction_date >= @FromDate";
            }

            if (toDate.HasValue)
            {
                sql += " AND transaction_date <= @ToDate";
            }

            // Newest fills come first. An empty tenant returns an empty list, not null.
            sql += " ORDER BY transaction_date DESC;";

            return conn.Query<FleetFuelTransaction>(sql, new {
                TenantId = tenantId.ToString(),
                VehicleId = vehicleId?.ToString(),
                FromDate = fromDate?.ToString("o"),
                ToDate = toDate?.ToString("o")
            }).ToList();
        }

        /// <summary>
        /// Inserts a fuel fill exactly as given. Consumption and anomaly values are stored, not
        /// computed here. The fill's mileage is then pushed to the vehicle with the reason code
        /// PLEIN_CARBURANT.
        /// </summary>
        public void InsertFuelTransaction(FleetFuelTransaction f)
        {
            using var conn = CreateConnection();
            string sql = @"
                INSERT INTO fleet_fuel_transactions (
                    id, tenant_id, vehicle_id, vehicle_registration, driver_id, driver_name,
                    mission_id, mission_number, transaction_date, station_name, fuel_type,
                    quantity_liters, price_per_liter, total_amount, mileage_at_fill, previous_mileage,
                    consumption_liters_per_100km, payment_method, cash_movement_id, supplier_invoice_number,
                    attachment_path, is_anomaly, anomaly_reason, notes, user_id, created_at
                ) VALUES (
                    @Id, @TenantId, @VehicleId, @VehicleRegistration, @DriverId, @DriverName,
                    @MissionId, @MissionNumber, @TransactionDate, @StationName, @FuelType,
                    @QuantityLiters, @PricePerLiter, @TotalAmount, @MileageAtFill, @PreviousMileage,
                    @ConsumptionLitersPer100Km, @PaymentMethod, @CashMovementId, @SupplierInvoiceNumber,
                    @AttachmentPath, @IsAnomaly, @AnomalyReason, @Notes, @UserId, @CreatedAt
                );";

            // The insert runs and completes on this connection before the mileage call. IsAnomaly
            // is stored as 1 or 0, and optional Guids become null when absent.
            conn.Execute(sql, new
            {
                Id = f.Id.ToString(),
                TenantId = f.TenantId.ToString(),
                VehicleId = f.VehicleId.ToString(),
                f.VehicleRegistration,
                DriverId = f.DriverId?.ToString(),
                f.DriverName,
                MissionId = f.MissionId?.ToString(),
                f.MissionNumber,
                TransactionDate = f.TransactionDate.ToString("o"),
                f.StationName,
                f.FuelType,
                f.QuantityLiters,
                f.PricePerLiter,
                f.TotalAmount,
                f.MileageAtFill,
                f.PreviousMileage,
                f.ConsumptionLitersPer100Km,
                f.PaymentMethod,
                CashMovementId = f.CashMovementId?.ToString(),
                f.SupplierInvoiceNumber,
                f.AttachmentPath,
                IsAnomaly = f.IsAnomaly ? 1 : 0,
                f.AnomalyReason,
                f.Notes,
                UserId = f.UserId?.ToString(),
                CreatedAt = f.CreatedAt.ToString("o")
            });

            // Synchronise Vehicle Mileage
            UpdateVehicleMileage(f.VehicleId, f.MileageAtFill, "PLEIN_CARBURANT", f.UserId, null);
        }

        /// <summary>
        /// Looks up a fill by id alone, with no tenant condition, unlike the update and delete
        /// methods. Returns null when no row matches.
        /// </summary>
        public FleetFuelTransaction? GetFuelTransactionById(Guid id)
        {
            using var conn = CreateConnection();
            string sql = @"
                SELECT 
                    id as Id, tenant_id as TenantId, vehicle_id as VehicleId, vehicle_registration as VehicleRegistration,
                    driver_id as DriverId, driver_name as DriverName, mission_id as MissionId, mission_number as MissionNumber,
                    transaction_date as TransactionDate, station_name as StationName, fuel_type as FuelType,
                    quantity_liters as QuantityLiters, price_per_liter as PricePerLiter, total_amount as TotalAmount,
                    mileage_at_fill as MileageAtFill, previous_mileage as PreviousMileage,
                    consumption_liters_per_100km as ConsumptionLitersPer100Km, payment_method as PaymentMethod,
                    cash_movement_id as CashMovementId, supplier_invoice_number as SupplierInvoiceNumber,
                    attachment_path as AttachmentPath, is_anomaly as IsAnomaly, anomaly_reason as AnomalyReason,
                    notes as Notes, user_id as UserId, created_at as CreatedAt
                FROM fleet_fuel_transactions 
                WHERE id = @Id LIMIT 1;";

            return conn.QueryFirstOrDefault<FleetFuelTransaction>(sql, new { Id = id.ToString() });
        }

        /// <summary>
        /// Rewrites a fill's editable fields, then resends its mileage to the vehicle with the
        /// reason code MODIF_PLEIN_CARBURANT.
        /// </summary>
        public void UpdateFuelTransaction(FleetFuelTransaction f)
        {
            using var conn = CreateConnection();
            // tenant_id, cash_movement_id, user_id and created_at are not in the SET list, so they
            // keep their stored values. The tenant condition in WHERE makes a fill from another
            // tenant match nothing.
            string sql = @"
                UPDATE fleet_fuel_transactions SET
                    vehicle_id = @VehicleId,
                    vehicle_registration = @VehicleRegistration,
                    driver_id = @DriverId,
                    driver_name = @DriverName,
                    mission_id = @MissionId,
                    mission_number = @MissionNumber,
                    transaction_date = @TransactionDate,
                    station_name = @StationName,
                    fuel_type = @FuelType,
                    quantity_liters = @QuantityLiters,
                    price_per_liter = @PricePerLiter,
                    total_amount = @TotalAmount,
                    mileage_at_fill = @MileageAtFill,
                    previous_mileage = @PreviousMileage,
                    consumption_liters_per_100km = @ConsumptionLitersPer100Km,
                    payment_method = @PaymentMethod,
                    supplier_invoice_number = @SupplierInvoiceNumber,
                    attachment_path = @AttachmentPath,
                    is_anomaly = @IsAnomaly,
                    anomaly_reason = @AnomalyReason,
                    notes = @Notes
                WHERE id = @Id AND tenant_id = @TenantId;";

            conn.Execute(sql, new
            {
                Id = f.Id.ToString(),
                TenantId = f.TenantId.ToString(),
                VehicleId = f.VehicleId.ToString(),
                f.VehicleRegistration,
                DriverId = f.DriverId?.ToString(),
                f.DriverName,
                MissionId = f.MissionId?.ToString(),
                f.MissionNumber,
                TransactionDate = f.TransactionDate.ToString("o"),
                f.StationName,
                f.FuelType,
                f.QuantityLiters,
                f.PricePerLiter,
                f.TotalAmount,
                f.MileageAtFill,
                f.PreviousMileage,
                f.ConsumptionLitersPer100Km,
                f.PaymentMethod,
                f.SupplierInvoiceNumber,
                f.AttachmentPath,
                IsAnomaly = f.IsAnomaly ? 1 : 0,
                f.AnomalyReason,
                f.Notes
            });

            // Synchronise Vehicle Mileage
            UpdateVehicleMileage(f.VehicleId, f.MileageAtFill, "MODIF_PLEIN_CARBURANT", f.UserId, null);
        }

        /// <summary>
        /// Removes one fill for the given tenant and returns whether a row was deleted. No vehicle
        /// mileage is adjusted afterwards.
        /// </summary>
        public bool DeleteFuelTransaction(Guid id, Guid tenantId)
        {
            using var conn = CreateConnection();
            string sql = "DELETE FROM fleet_fuel_transactions WHERE id = @Id AND tenant_id = @TenantId;";
            int rows = conn.Execute(sql, new { Id = id.ToString(), TenantId = tenantId.ToString() });
            return rows > 0;
        }

        // GPS API Configuration Management
        public FleetGpsApiConfig? GetGpsApiConfig(Guid tenantId)
        {
            // A stored configuration for the tenant is returned as is, so repeated calls return
            // the same object.
            if (_memoryGpsConfigs.TryGetValue(tenantId, out var cfg))
                return cfg;
            
            // Auto-generate default active configuration if none exists
            var defaultConfig = new FleetGpsApiConfig
            {
                TenantId = tenantId,
                Provider = "TRACCAR",
                ServerUrl = "https://demo.traccar.org",
                Port = 8082,
                UseHttps = true,
                RefreshIntervalSeconds = 15,
                IsActive = true,
                ConnectionStatus = "CONNECTÉ (Télématique Active)",
                LastPingMs = 38,
                LastConnectionCheck = DateTime.UtcNow
            };
            // Caching the default means later calls and SaveGpsApiConfig act on this entry. The
            // dictionary lives in process memory only, so nothing survives a restart.
            _memoryGpsConfigs[tenantId] = defaultConfig;
            return defaultConfig;
        }

        /// <summary>
        /// Replaces the tenant's whole entry with the given object. Nothing is written to the
        /// database.
        /// </summary>
        public void SaveGpsApiConfig(FleetGpsApiConfig config)
        {
            _memoryGpsConfigs[config.TenantId] = config;
        }

        // --- MAINTENANCES PREVENTIVES CRUD ---
        public List<FleetMaintenance> GetMaintenances(Guid tenantId, Guid? vehicleId = null, string? status = null)
        {
            // The left join keeps maintenances whose vehicle row is missing. For those,
            // CurrentVehicleMileage comes back as 0 through COALESCE.
            using var conn = CreateConnection();
            // PiecesUsedJson is read as '[]' when the column is null, so callers parsing it always
            // receive a JSON array string.
            string sql = @"
                SELECT 
                    m.id as Id, m.tenant_id as TenantId, m.vehicle_id as VehicleId, m.vehicle_registration as VehicleRegistration,
                    m.maintenance_type as MaintenanceType, m.category as Category, m.trigger_type as TriggerType,
                    m.scheduled_date as ScheduledDate, m.completed_date as CompletedDate,
                    m.scheduled_mileage as ScheduledMileage, m.completed_mileage as CompletedMileage,
                    m.description as Description, m.failure_description as FailureDescription,
                    m.garage_supplier_id as GarageSupplierId, m.garage_name as GarageName,
                    m.repair_order_number as RepairOrderNumber, m.parts_cost as PartsCost, m.labor_cost as LaborCost,
                    m.downtime_days as DowntimeDays, m.status as Status, m.supplier_invoice_id as SupplierInvoiceId,
                    m.invoice_number as InvoiceNumber, m.notes as Notes, m.created_at as CreatedAt,
                    m.interval_km as IntervalKm, m.interval_months as IntervalMonths,
                    m.last_service_date as LastServiceDate, m.last_service_mileage as LastServiceMileage,
                    m.target_due_date as TargetDueDate, m.target_due_mileage as TargetDueMileage,
                    COALESCE(m.pieces_used_json, '[]') as PiecesUsedJson,
                    COALESCE(v.current_mileage, 0) as CurrentVehicleMileage
                FROM fleet_maintenances m
                LEFT JOIN fleet_vehicles v ON m.vehicle_id = v.id
                WHERE m.tenant_id = @TenantId";

            if (vehicleId.HasValue)
            {
                sql += " AND m.vehicle_id = @VehicleId";
            }

            // A blank status or the value ALL means no status filter is applied.
            if (!string.IsNullOrWhiteSpace(status) && status != "ALL")
            {
                sql += " AND m.status = @Status";
            }

            // Newest records by creation time come first.
            sql += " ORDER BY m.created_at DESC;";

            return conn.Query<FleetMaintenance>(sql, new
            {
                TenantId = tenantId.ToString(),
                VehicleId = vehicleId?.ToString(),
                Status = status
            }).ToList();
        }

        /// <summary>
        /// Reads by id alone with no tenant condition. Returns null when no row matches, and uses
        /// the same vehicle join and defaults as GetMaintenances.
        /// </summary>
        public FleetMaintenance? GetMaintenanceById(Guid id)
        {
            using var conn = CreateConnection();
            string sql = @"
                SELECT 
                    m.id as Id, m.tenant_id as TenantId, m.vehicle_id as VehicleId, m.vehicle_registration as VehicleRegistration,
                    m.maintenance_type as MaintenanceType, m.category as Category, m.trigger_type as TriggerType,
                    m.scheduled_date as ScheduledDate, m.completed_date as CompletedDate,
                    m.scheduled_mileage as ScheduledMileage, m.completed_mileage as CompletedMileage,
                    m.description as Description, m.failure_description as FailureDescription,
                    m.garage_supplier_id as GarageSupplierId, m.garage_name as GarageName,
                    m.repair_order_number as RepairOrderNumber, m.parts_cost as PartsCost, m.labor_cost as LaborCost,
                    m.downtime_days as DowntimeDays, m.status as Status, m.supplier_invoice_id as SupplierInvoiceId,
                    m.invoice_number as InvoiceNumber, m.notes as Notes, m.created_at as CreatedAt,
                    m.interval_km as IntervalKm, m.interval_months as IntervalMonths,
                    m.last_service_date as LastServiceDate, m.last_service_mileage as LastServiceMileage,
                    m.target_due_date as TargetDueDate, m.target_due_mileage as TargetDueMileage,
                    COALESCE(m.pieces_used_json, '[]') as PiecesUsedJson,
                    COALESCE(v.current_mileage, 0) as CurrentVehicleMileage
                FROM fleet_maintenances m
                LEFT JOIN fleet_vehicles v ON m.vehicle_id = v.id
                WHERE m.id = @Id;";

            return conn.QueryFirstOrDefault<FleetMaintenance>(sql, new { Id = id.ToString() });
        }

        /// <summary>
        /// Writes a new maintenance row. Nullable dates and Guids become null, and a null
        /// PiecesUsedJson is stored as "[]", matching the default used on read.
        /// CurrentVehicleMileage is only read from the join and is never written.
        /// </summary>
        public void InsertMaintenance(FleetMaintenance m)
        {
            using var conn = CreateConnection();
            string sql = @"
                INSERT INTO fleet_maintenances (
                    id, tenant_id, vehicle_id, vehicle_registration, maintenance_type, category, trigger_type,
                    scheduled_date, completed_date, scheduled_mileage, completed_mileage, description,
                    failure_description, garage_supplier_id, garage_name, repair_order_number, parts_cost,
                    labor_cost, downtime_days, status, supplier_invoice_id, invoice_number, notes, created_at,
                    interval_km, interval_months, last_service_date, last_service_mileage, target_due_date, target_due_mileage, pieces_used_json
                ) VALUES (
                    @Id, @TenantId, @VehicleId, @VehicleRegistration, @MaintenanceType, @Category, @TriggerType,
                    @ScheduledDate, @CompletedDate, @ScheduledMileage, @CompletedMileage, @Description,
                    @FailureDescription, @GarageSupplierId, @GarageName, @RepairOrderNumber, @PartsCost,
                    @LaborCost, @DowntimeDays, @Status, @SupplierInvoiceId, @InvoiceNumber, @Notes, @CreatedAt,
                    @IntervalKm, @IntervalMonths, @LastServiceDate, @LastServiceMileage, @TargetDueDate, @TargetDueMileage, @PiecesUsedJson
                );";

            conn.Execute(sql, new
            {
                Id = m.Id.ToString(),
                TenantId = m.TenantId.ToString(),
                VehicleId = m.VehicleId.ToString(),
                m.VehicleRegistration,
                m.MaintenanceType,
                m.Category,
                m.TriggerType,
                ScheduledDate = m.ScheduledDate?.ToString("o"),
                CompletedDate = m.CompletedDate?.ToString("o"),
                m.ScheduledMileage,
                m.CompletedMileage,
                m.Description,
                m.FailureDescription,
                GarageSupplierId = m.GarageSupplierId?.ToString(),
                m.GarageName,
                m.RepairOrderNumber,
                m.PartsCost,
                m.LaborCost,
                m.DowntimeDays,
                m.Status,
                SupplierInvoiceId = m.SupplierInvoiceId?.ToString(),
                m.InvoiceNumber,
                m.Notes,
                CreatedAt = m.CreatedAt.ToString("o"),
                m.IntervalKm,
                m.IntervalMonths,
                LastServiceDate = m.LastServiceDate?.ToString("o"),
                m.LastServiceMileage,
                TargetDueDate = m.TargetDueDate?.ToString("o"),
                m.TargetDueMileage,
                PiecesUsedJson = m.PiecesUsedJson ?? "[]"
            });
        }

        /// <summary>
        /// Rewrites the editable maintenance fields, matching on id only with no tenant condition.
        /// </summary>
        public void UpdateMaintenance(FleetMaintenance m)
        {
            using var conn = CreateConnection();
            // tenant_id, vehicle_id, vehicle_registration and created_at are not in the SET list,
            // so a maintenance record cannot be moved to another vehicle through this method.
            string sql = @"
                UPDATE fleet_maintenances SET
                    maintenance_type = @MaintenanceType,
                    category = @Category,
                    trigger_type = @TriggerType,
                    scheduled_date = @ScheduledDate,
                    completed_date = @CompletedDate,
                    scheduled_mileage = @ScheduledMileage,
                    completed_mileage = @CompletedMileage,
                    description = @Description,
                    failure_description = @FailureDescription,
                    garage_supplier_id = @GarageSupplierId,
                    garage_name = @GarageName,
                    repair_order_number = @RepairOrderNumber,
                    parts_cost = @PartsCost,
                    labor_cost = @LaborCost,
                    downtime_days = @DowntimeDays,
                    status = @Status,
                    supplier_invoice_id = @SupplierInvoiceId,
                    invoice_number = @InvoiceNumber,
                    notes = @Notes,
                    interval_km = @IntervalKm,
                    interval_months = @IntervalMonths,
                    last_service_date = @LastServiceDate,
                    last_service_mileage = @LastServiceMileage,
                    target_due_date = @TargetDueDate,
                    target_due_mileage = @TargetDueMileage,
                    pieces_used_json = @PiecesUsedJson
                WHERE id = @Id;";

            // Parameters are converted the same way as in InsertMaintenance, so both write paths
            // store dates, Guids and PiecesUsedJson in one format.
            conn.Execute(sql, new
            {
                Id = m.Id.ToString(),
                m.MaintenanceType,
                m.Category,
                m.TriggerType,
                ScheduledDate = m.ScheduledDate?.ToString("o"),
                CompletedDate = m.CompletedDate?.ToString("o"),
                m.ScheduledMileage,
                m.CompletedMileage,
                m.Description,
                m.FailureDescription,
                GarageSupplierId = m.GarageSupplierId?.ToString(),
                m.GarageName,
                m.RepairOrderNumber,
                m.PartsCost,
                m.LaborCost,
                m.DowntimeDays,
                m.Status,
                SupplierInvoiceId = m.SupplierInvoiceId?.ToString(),
                m.InvoiceNumber,
                m.Notes,
                m.IntervalKm,
                m.IntervalMonths,
                LastServiceDate = m.LastServiceDate?.ToString("o"),
                m.LastServiceMileage,
                TargetDueDate = m.TargetDueDate?.ToString("o"),
                m.TargetDueMileage,
                PiecesUsedJson = m.PiecesUsedJson ?? "[]"
            });
        }
    }
}
