/*
 * Reads and writes fleet vehicles, their odometer history and drivers in a SQLite database through
 * Dapper, mapping snake_case columns to model properties with SQL aliases. Every public method
 * opens its own connection from the shared context, runs one or more parameterised statements and
 * disposes the connection when it returns, so no state is kept between calls beyond the context.
 * Guids and dates are written as text (Guid.ToString() and round-trip "o" strings), and lookups
 * pass ids the same way so they match the stored text. Deleting a vehicle is a soft delete that
 * the list queries then hide. Odometer updates go through RecordVehicleMileage, which refuses a
 * lower reading unless it is flagged as a correction and logs every accepted reading in a history
 * table.
 */
using System;
using System.Collections.Generic;
using Dapper;
using BravoLia.Core.Models;

namespace BravoLia.Persistence.Repositories
{
    public partial class FleetRepository
    {
        /// <summary>
        /// Connection source used by every method; the repository keeps no connection of its own,
        /// only this context.
        /// </summary>
        private readonly SqliteDatabaseContext _context;

        /// <summary>
        /// Only stores the context that later supplies connections; nothing is opened here, so
        /// construction does no database work.
        /// </summary>
        public FleetRepository(SqliteDatabaseContext context)
        {
            _context = context;
        }

        /// <summary>
        /// Single point through which all methods obtain a connection; each caller holds the result
        /// in a using declaration, so it is disposed when that method returns.
        /// </summary>
        private Microsoft.Data.Sqlite.SqliteConnection CreateConnection()
        {
            return _context.CreateConnection();
        }

        // --- VEHICLE CRUD ---

        public List<FleetVehicle> GetAllVehicles(Guid tenantId, string statusFilter = null, string search = null)
        {
            // Lists a tenant's vehicles, optionally narrowed by status and a text search, sorted
            // by internal code; the SQL is built by appending fixed clauses while every value
            // stays a parameter.
            using var conn = CreateConnection();
            // The base WHERE keeps active rows plus archived ones, so a vehicle soft-deleted by
            // DeleteVehicle (is_active 0, status HORS_SERVICE) is hidden, while one with status
            // ARCHIVE stays listed even if is_active is 0. The tenant id is compared as Guid text,
            // matching how InsertVehicle stores it.
            var sql = @"
                SELECT 
                    id as Id, tenant_id as TenantId, internal_code as InternalCode, registration_number as RegistrationNumber,
                    brand as Brand, model as Model, version as Version, year as Year, vehicle_type as VehicleType,
                    category as Category, color as Color, vin as Vin, engine_number as EngineNumber,
                    first_registration_date as FirstRegistrationDate, acquisition_date as AcquisitionDate,
                    acquisition_mode as AcquisitionMode, owner as Owner, store_id as StoreId, warehouse_id as WarehouseId,
                    status as Status, max_payload_kg as MaxPayloadKg, useful_volume_m3 as UsefulVolumeM3,
                    seats_count as SeatsCount, fuel_type as FuelType, tank_capacity_liters as TankCapacityLiters,
                    theoretical_consumption as TheoreticalConsumption, current_mileage as CurrentMileage,
                    engine_hours as EngineHours, min_temperature as MinTemperature, max_temperature as MaxTemperature,
                    insurance_expiry_date as InsuranceExpiryDate, technical_inspection_expiry_date as TechnicalInspectionExpiryDate,
                    next_scheduled_maintenance_date as NextScheduledMaintenanceDate, next_scheduled_maintenance_mileage as NextScheduledMaintenanceMileage,
                    purchase_price as PurchasePrice, current_estimated_value as CurrentEstimatedValue,
                    assigned_driver_id as AssignedDriverId, assigned_driver_name as AssignedDriverName,
                    department as Department, photo_path as PhotoPath, photos_json as PhotosJson,
                    general_condition as GeneralCondition, mechanical_condition as MechanicalCondition,
                    bodywork_condition as BodyworkCondition, tires_condition as TiresCondition,
                    health_score as HealthScore, score_category as ScoreCategory,
                    archived_at as ArchivedAt, archive_reason as ArchiveReason,
                    notes as Notes, is_active as IsActive, created_at as CreatedAt, updated_at as UpdatedAt
                FROM fleet_vehicles
                WHERE tenant_id = @TenantId AND (is_active = 1 OR status = 'ARCHIVE')";

            // A null, blank or "ALL" filter adds no status clause; any other value must equal the
            // stored status exactly, e.g. "ARCHIVE" returns only archived vehicles.
            if (!string.IsNullOrWhiteSpace(statusFilter) && statusFilter != "ALL")
            {
                sql += " AND status = @StatusFilter";
            }

            // The search term is matched as a substring against five columns joined with OR, so a
            // vehicle appears if any one of them contains it.
            if (!string.IsNullOrWhiteSpace(search))
            {
                sql += @" AND (
                    internal_code LIKE @Search OR 
                    registration_number LIKE @Search OR 
                    brand LIKE @Search OR 
                    model LIKE @Search OR 
                    vehicle_type LIKE @Search
                )";
            }

            // Appended last so the ORDER BY follows every optional AND clause.
            sql += " ORDER BY internal_code ASC;";

            // The search is wrapped in % on both sides here, e.g. "ren" becomes "%ren%"; when
            // search is blank the wrapped value is still passed but no clause refers to it.
            return conn.Query<FleetVehicle>(sql, new { TenantId = tenantId.ToString(), StatusFilter = statusFilter, Search = $"%{search}%" }).AsList();
        }

        public FleetVehicle GetVehicleById(Guid id)
        {
            // Fetches one vehicle by id regardless of tenant, active flag or status, so
            // soft-deleted and archived vehicles are returned too.
            using var conn = CreateConnection();
            var sql = @"
                SELECT 
                    id as Id, tenant_id as TenantId, internal_code as InternalCode, registration_number as RegistrationNumber,
                    brand as Brand, model as Model, version as Version, year as Year, vehicle_type as VehicleType,
                    category as Category, color as Color, vin as Vin, engine_number as EngineNumber,
                    first_registration_date as FirstRegistrationDate, acquisition_date as AcquisitionDate,
                    acquisition_mode as AcquisitionMode, owner as Owner, store_id as StoreId, warehouse_id as WarehouseId,
                    status as Status, max_payload_kg as MaxPayloadKg, useful_volume_m3 as UsefulVolumeM3,
                    seats_count as SeatsCount, fuel_type as FuelType, tank_capacity_liters as TankCapacityLiters,
                    theoretical_consumption as TheoreticalConsumption, current_mileage as CurrentMileage,
                    engine_hours as EngineHours, min_temperature as MinTemperature, max_temperature as MaxTemperature,
                    insurance_expiry_date as InsuranceExpiryDate, technical_inspection_expiry_date as TechnicalInspectionExpiryDate,
                    next_scheduled_maintenance_date as NextScheduledMaintenanceDate, next_scheduled_maintenance_mileage as NextScheduledMaintenanceMileage,
                    purchase_price as PurchasePrice, current_estimated_value as CurrentEstimatedValue,
                    assigned_driver_id as AssignedDriverId, assigned_driver_name as AssignedDriverName,
                    department as Department, photo_path as PhotoPath, photos_json as PhotosJson,
                    general_condition as GeneralCondition, mechanical_condition as MechanicalCondition,
                    bodywork_condition as BodyworkCondition, tires_condition as TiresCondition,
                    health_score as HealthScore, score_category as ScoreCategory,
                    archived_at as ArchivedAt, archive_reason as ArchiveReason,
                    notes as Notes, is_active as IsActive, created_at as CreatedAt, updated_at as UpdatedAt
                FROM fleet_vehicles
                WHERE id = @Id;";
            // Returns null when no row has this id; the Guid is passed as text because ids are
            // stored as text.
            return conn.QueryFirstOrDefault<FleetVehicle>(sql, new { Id = id.ToString() });
        }

        public FleetVehicle GetVehicleByPlate(string registrationNumber)
        {
            // Looks a vehicle up by a single code that may be either its registration number or
            // its internal code, across all tenants and without an active filter.
            using var conn = CreateConnection();
            // Both columns are tested against the same parameter; if more than one row matches,
            // the query has no ORDER BY, so SQLite decides which row comes first.
            var sql = @"
                SELECT 
                    id as Id, tenant_id as TenantId, internal_code as InternalCode, registration_number as RegistrationNumber,
                    brand as Brand, model as Model, version as Version, year as Year, vehicle_type as VehicleType,
                    category as Category, color as Color, vin as Vin, engine_number as EngineNumber,
                    first_registration_date as FirstRegistrationDate, acquisition_date as AcquisitionDate,
                    acquisition_mode as AcquisitionMode, owner as Owner, store_id as StoreId, warehouse_id as WarehouseId,
                    status as Status, max_payload_kg as MaxPayloadKg, useful_volume_m3 as UsefulVolumeM3,
                    seats_count as SeatsCount, fuel_type as FuelType, tank_capacity_liters as TankCapacityLiters,
                    theoretical_consumption as TheoreticalConsumption, current_mileage as CurrentMileage,
                    engine_hours as EngineHours, min_temperature as MinTemperature, max_temperature as MaxTemperature,
                    insurance_expiry_date as InsuranceExpiryDate, technical_inspection_expiry_date as TechnicalInspectionExpiryDate,
                    next_scheduled_maintenance_date as NextScheduledMaintenanceDate, next_scheduled_maintenance_mileage as NextScheduledMaintenanceMileage,
                    purchase_price as PurchasePrice, current_estimated_value as CurrentEstimatedValue,
                    assigned_driver_id as AssignedDriverId, assigned_driver_name as AssignedDriverName,
                    department as Department, photo_path as PhotoPath, photos_json as PhotosJson,
                    general_condition as GeneralCondition, mechanical_condition as MechanicalCondition,
                    bodywork_condition as BodyworkCondition, tires_condition as TiresCondition,
                    health_score as HealthScore, score_category as ScoreCategory,
                    archived_at as ArchivedAt, archive_reason as ArchiveReason,
                    notes as Notes, is_active as IsActive, created_at as CreatedAt, updated_at as UpdatedAt
                FROM fleet_vehicles
                WHERE registration_number = @Reg OR internal_code = @Reg;";
            // Returns null when neither column matches; the comparison uses =, so the code must
            // match exactly rather than as a substring as in GetAllVehicles.
            return conn.QueryFirstOrDefault<FleetVehicle>(sql, new { Reg = registrationNumber });
        }

        public void InsertVehicle(FleetVehicle v)
        {
            // Inserts a new row from the model, column for column; Id, CreatedAt and UpdatedAt are
            // written as given, so the caller must set them before the call.
            using var conn = CreateConnection();
            // The column list and the VALUES list are in the same order, and Dapper binds each
            // @name to the property of that name on the anonymous object below, so a new column
            // has to be added in all three places.
            var sql = @"
                INSERT INTO fleet_vehicles (
                    id, tenant_id, internal_code, registration_number, brand, model, version, year, vehicle_type,
                    category, color, vin, engine_number, first_registration_date, acquisition_date, acquisition_mode,
                    owner, store_id, warehouse_id, status, max_payload_kg, useful_volume_m3, seats_count, fuel_type,
                    tank_capacity_liters, theoretical_consumption, current_mileage, engine_hours, min_temperature,
                    max_temperature, insurance_expiry_date, technical_inspection_expiry_date, next_scheduled_maintenance_date,
                    next_scheduled_maintenance_mileage, purchase_price, current_estimated_value, assigned_driver_id, assigned_driver_name,
                    department, photo_path, photos_json, general_condition, mechanical_condition, bodywork_condition, tires_condition,
                    health_score, score_category, archived_at, archive_reason, notes, is_active, created_at, updated_at
                ) VALUES (
                    @Id, @TenantId, @InternalCode, @RegistrationNumber, @Brand, @Model, @Version, @Year, @VehicleType,
                    @Category, @Color, @Vin, @EngineNumber, @FirstRegistrationDate, @AcquisitionDate, @AcquisitionMode,
                    @Owner, @StoreId, @WarehouseId, @Status, @MaxPayloadKg, @UsefulVolumeM3, @SeatsCount, @FuelType,
                    @TankCapacityLiters, @TheoreticalConsumption, @CurrentMileage, @EngineHours, @MinTemperature,
                    @MaxTemperature, @InsuranceExpiryDate, @TechnicalInspectionExpiryDate, @NextScheduledMaintenanceDate,
                    @NextScheduledMaintenanceMileage, @PurchasePrice, @CurrentEstimatedValue, @AssignedDriverId, @AssignedDriverName,
                    @Department, @PhotoPath, @PhotosJson, @GeneralCondition, @MechanicalCondition, @BodyworkCondition, @TiresCondition,
                    @HealthScore, @ScoreCategory, @ArchivedAt, @ArchiveReason, @Notes, @IsActive, @CreatedAt, @UpdatedAt
                );";
            
            // Guids go in as text via ToString(), dates as round-trip "o" strings, absent nullable
            // values as null and IsActive as 1 or 0. Missing text fields get defaults: empty
            // department and photo path, "[]" for photos, "Bon" for each condition and "BON" for
            // the score category. A health score of zero or less is replaced by 85, e.g. 0 becomes
            // 85 while 72 stays 72, so a score of 0 is never stored.
            conn.Execute(sql, new { 
                Id = v.Id.ToString(), 
                TenantId = v.TenantId.ToString(), 
                v.InternalCode, 
                v.RegistrationNumber,
                v.Brand,
                v.Model,
                v.Version,
                v.Year,
                v.VehicleType,
                v.Category,
                v.Color,
                v.Vin,
                v.EngineNumber,
                FirstRegistrationDate = v.FirstRegistrationDate?.ToString("o"),
                AcquisitionDate = v.AcquisitionDate?.ToString("o"),
                v.AcquisitionMode,
                v.Owner,
                StoreId = v.StoreId?.ToString(),
                WarehouseId = v.WarehouseId?.ToString(),
                v.Status,
                v.MaxPayloadKg,
                v.UsefulVolumeM3,
                v.SeatsCount,
                v.FuelType,
                v.TankCapacityLiters,
                v.TheoreticalConsumption,
                v.CurrentMileage,
                v.EngineHours,
                v.MinTemperature,
                v.MaxTemperature,
                InsuranceExpiryDate = v.InsuranceExpiryDate?.ToString("o"),
                TechnicalInspectionExpiryDate = v.TechnicalInspectionExpiryDate?.ToString("o"),
                NextScheduledMaintenanceDate = v.NextScheduledMaintenanceDate?.ToString("o"),
                v.NextScheduledMaintenanceMileage,
                v.PurchasePrice,
                v.CurrentEstimatedValue,
                AssignedDriverId = v.AssignedDriverId?.ToString(),
                v.AssignedDriverName,
                Department = v.Department ?? "",
                PhotoPath = v.PhotoPath ?? "",
                PhotosJson = v.PhotosJson ?? "[]",
                GeneralCondition = v.GeneralCondition ?? "Bon",
                MechanicalCondition = v.MechanicalCondition ?? "Bon",
                BodyworkCondition = v.BodyworkCondition ?? "Bon",
                TiresCondition = v.TiresCondition ?? "Bon",
                HealthScore = v.HealthScore > 0 ? v.HealthScore : 85,
                ScoreCategory = v.ScoreCategory ?? "BON",
                ArchivedAt = v.ArchivedAt?.ToString("o"),
                v.ArchiveReason,
                Notes = v.Notes,
                IsActive = v.IsActive ? 1 : 0,
                CreatedAt = v.CreatedAt.ToString("o"),
                UpdatedAt = v.UpdatedAt.ToString("o")
            });
        }

        public void UpdateVehicle(FleetVehicle v)
        {
            // Rewrites every editable column of the row whose id matches; tenant_id and created_at
            // are not in the SET list, so they keep their inserted values.
            using var conn = CreateConnection();
            // The new timestamp is assigned to the caller's object before writing, so after the
            // call the model and the row carry the same UpdatedAt.
            v.UpdatedAt = DateTime.UtcNow;
            // If no row has the id, the UPDATE changes nothing and the method still returns
            // normally, since the affected count from Execute is not checked.
            var sql = @"
                UPDATE fleet_vehicles SET
                    internal_code = @InternalCode,
                    registration_number = @RegistrationNumber,
                    brand = @Brand,
                    model = @Model,
                    version = @Version,
                    year = @Year,
                    vehicle_type = @VehicleType,
                    category = @Category,
                    color = @Color,
                    vin = @Vin,
                    engine_number = @EngineNumber,
                    first_registration_date = @FirstRegistrationDate,
                    acquisition_date = @AcquisitionDate,
                    acquisition_mode = @AcquisitionMode,
                    owner = @Owner,
                    store_id = @StoreId,
                    warehouse_id = @WarehouseId,
                    status = @Status,
                    max_payload_kg = @MaxPayloadKg,
                    useful_volume_m3 = @UsefulVolumeM3,
                    seats_count = @SeatsCount,
                    fuel_type = @FuelType,
                    tank_capacity_liters = @TankCapacityLiters,
                    theoretical_consumption = @TheoreticalConsumption,
                    current_mileage = @CurrentMileage,
                    engine_hours = @EngineHours,
                    min_temperature = @MinTemperature,
                    max_temperature = @MaxTemperature,
                    insurance_expiry_date = @InsuranceExpiryDate,
                    technical_inspection_expiry_date = @TechnicalInspectionExpiryDate,
                    next_scheduled_maintenance_date = @NextScheduledMaintenanceDate,
                    next_scheduled_maintenance_mileage = @NextScheduledMaintenanceMileage,
                    purchase_price = @PurchasePrice,
                    current_estimated_value = @CurrentEstimatedValue,
                    assigned_driver_id = @AssignedDriverId,
                    assigned_driver_name = @AssignedDriverName,
                    department = @Department,
                    photo_path = @PhotoPath,
                    photos_json = @PhotosJson,
                    general_condition = @GeneralCondition,
                    mechanical_condition = @MechanicalCondition,
                    bodywork_condition = @BodyworkCondition,
                    tires_condition = @TiresCondition,
                    health_score = @HealthScore,
                    score_category = @ScoreCategory,
                    archived_at = @ArchivedAt,
                    archive_reason = @ArchiveReason,
                    notes = @Notes,
                    is_active = @IsActive,
                    updated_at = @UpdatedAt
                WHERE id = @Id;";

            // Uses the same conversions and defaults as InsertVehicle, so a null condition or a
            // zero health score on the model overwrites the stored value with "Bon" or 85 rather
            // than keeping it.
            conn.Execute(sql, new { 
                Id = v.Id.ToString(), 
                v.InternalCode, 
                v.RegistrationNumber,
                v.Brand,
                v.Model,
                v.Version,
                v.Year,
                v.VehicleType,
                v.Category,
                v.Color,
                v.Vin,
                v.EngineNumber,
                FirstRegistrationDate = v.FirstRegistrationDate?.ToString("o"),
                AcquisitionDate = v.AcquisitionDate?.ToString("o"),
                v.AcquisitionMode,
                v.Owner,
                StoreId = v.StoreId?.ToString(),
                WarehouseId = v.WarehouseId?.ToString(),
                v.Status,
                v.MaxPayloadKg,
                v.UsefulVolumeM3,
                v.SeatsCount,
                v.FuelType,
                v.TankCapacityLiters,
                v.TheoreticalConsumption,
                v.CurrentMileage,
                v.EngineHours,
                v.MinTemperature,
                v.MaxTemperature,
                InsuranceExpiryDate = v.InsuranceExpiryDate?.ToString("o"),
                TechnicalInspectionExpiryDate = v.TechnicalInspectionExpiryDate?.ToString("o"),
                NextScheduledMaintenanceDate = v.NextScheduledMaintenanceDate?.ToString("o"),
                v.NextScheduledMaintenanceMileage,
                v.PurchasePrice,
                v.CurrentEstimatedValue,
                AssignedDriverId = v.AssignedDriverId?.ToString(),
                v.AssignedDriverName,
                Department = v.Department ?? "",
                PhotoPath = v.PhotoPath ?? "",
                PhotosJson = v.PhotosJson ?? "[]",
                GeneralCondition = v.GeneralCondition ?? "Bon",
                MechanicalCondition = v.MechanicalCondition ?? "Bon",
                BodyworkCondition = v.BodyworkCondition ?? "Bon",
                TiresCondition = v.TiresCondition ?? "Bon",
                HealthScore = v.HealthScore > 0 ? v.HealthScore : 85,
                ScoreCategory = v.ScoreCategory ?? "BON",
                ArchivedAt = v.ArchivedAt?.ToString("o"),
                v.ArchiveReason,
                Notes = v.Notes,
                IsActive = v.IsActive ? 1 : 0,
                UpdatedAt = v.UpdatedAt.ToString("o")
            });
        }

        public void DeleteVehicle(Guid id)
        {
            // Soft delete: the row stays, is_active becomes 0 and status becomes HORS_SERVICE,
            // which removes it from GetAllVehicles but not from GetVehicleById or
            // GetVehicleByPlate.
            using var conn = CreateConnection();
            // The status is overwritten in every case, so deleting an archived vehicle also moves
            // its status away from ARCHIVE and hides it from the lists.
            var sql = "UPDATE fleet_vehicles SET is_active = 0, status = 'HORS_SERVICE', updated_at = @Now WHERE id = @Id;";
            conn.Execute(sql, new { Id = id.ToString(), Now = DateTime.UtcNow.ToString("o") });
        }

        // --- MILEAGE HISTORY ---

        public (bool Success, string Message, decimal CurrentVehicleMileage) RecordVehicleMileage(Guid vehicleId, decimal newMileage, string source = "MANUEL", Guid? userId = null, string userName = null, bool isCorrection = false, string correctionReason = null, string authorizedBy = null)
        {
            // Records an odometer reading. It reads the stored mileage, refuses a lower value
            // unless the reading is flagged as a correction, then updates the vehicle and appends
            // a history row. The returned mileage is always the value read before any change, not
            // the new one.
            using var conn = CreateConnection();
            
            // Get current mileage on vehicle
            var currentMileage = conn.ExecuteScalar<decimal>(
                "SELECT current_mileage FROM fleet_vehicles WHERE id = @Id;", 
                new { Id = vehicleId.ToString() });

            // Condition bloquante d'immuabilité du KM
            if (newMileage < currentMileage && !isCorrection)
            {
                // Rejection path, e.g. stored 120,000 and new 119,500 without isCorrection:
                // nothing is written and the caller gets false, this message and 120,000. An equal
                // reading is not rejected and is saved as a +0 entry. Within this method
                // isCorrection alone lifts the block; the reason and the authorizer are only
                // stored in the history row. The numbers in the message use N0, so their
                // separators follow the current culture.
                return (
                    false, 
                    $"Impossible d'enregistrer un kilométrage ({newMileage:N0} km) inférieur au kilométrage actuel du véhicule ({currentMileage:N0} km). Une correction administrative avec motif obligatoire et droit FLEET.CORRECT_ODOMETER est requise.", 
                    currentMileage
                );
            }

            // The vehicle row is updated before the history insert, and both steps use the
            // currentMileage read at the start as the previous reading.
            var sqlUpdate = "UPDATE fleet_vehicles SET current_mileage = @Mileage, updated_at = @Now WHERE id = @Id;";
            // DateTime.UtcNow is read here and again for recorded_at, so updated_at and
            // recorded_at can differ slightly.
            conn.Execute(sqlUpdate, new { 
                Id = vehicleId.ToString(), 
                Mileage = newMileage, 
                Now = DateTime.UtcNow.ToString("o") 
            });

            // Record history record
            var sqlHistory = @"
                INSERT INTO fleet_vehicle_mileage_history (
                    id, vehicle_id, previous_mileage, new_mileage, recorded_at, source, user_id, user_name, notes,
                    is_correction, correction_reason, authorized_by
                ) VALUES (
                    @Id, @VehicleId, @PreviousMileage, @NewMileage, @RecordedAt, @Source, @UserId, @UserName, @Notes,
                    @IsCorrection, @CorrectionReason, @AuthorizedBy
                );";
            
            // The history row gets a fresh Guid id. Notes hold either "CORRECTION: " plus the
            // reason, or the source and the difference, e.g. stored 120,000 and new 120,350 with
            // source MANUEL gives "Relevé MANUEL (+350 km)". A missing userName is stored as
            // "Utilisateur", and isCorrection is stored as 1 or 0.
            conn.Execute(sqlHistory, new {
                Id = Guid.NewGuid().ToString(),
                VehicleId = vehicleId.ToString(),
                PreviousMileage = currentMileage,
                NewMileage = newMileage,
                RecordedAt = DateTime.UtcNow.ToString("o"),
                Source = source,
                UserId = userId?.ToString(),
                UserName = userName ?? "Utilisateur",
                Notes = isCorrection ? $"CORRECTION: {correctionReason}" : $"Relevé {source} (+{newMileage - currentMileage} km)",
                IsCorrection = isCorrection ? 1 : 0,
                CorrectionReason = correctionReason,
                AuthorizedBy = authorizedBy
            });

            // Success also returns the pre-update mileage; the caller already holds the new value
            // as newMileage.
            return (true, "Kilométrage enregistré avec succès.", currentMileage);
        }

        /// <summary>
        /// Shorter entry point that always records a normal, non-correction reading. Its result is
        /// discarded, so a reading lower than the stored mileage is not saved and no error reaches
        /// the caller.
        /// </summary>
        public void UpdateVehicleMileage(Guid vehicleId, decimal newMileage, string source = "MANUEL", Guid? userId = null, string userName = null)
        {
            // Rétrocompatibilité avec les appels existants sans bloquer les appels internes du système
            RecordVehicleMileage(vehicleId, newMileage, source, userId, userName, false, null, null);
        }

        public List<FleetVehicleMileageHistory> GetVehicleMileageHistory(Guid vehicleId)
        {
            // Returns a vehicle's reading log, newest first; a vehicle with no readings gives an
            // empty list.
            using var conn = CreateConnection();
            // Ordering on recorded_at follows time order because RecordVehicleMileage writes every
            // value in the same UTC "o" format, whose text order matches chronological order. The
            // correction columns (is_correction, correction_reason, authorized_by) are not
            // selected here.
            var sql = @"
                SELECT 
                    id as Id, vehicle_id as VehicleId, previous_mileage as PreviousMileage,
                    new_mileage as NewMileage, recorded_at as RecordedAt, source as Source,
                    user_id as UserId, user_name as UserName, notes as Notes
                FROM fleet_vehicle_mileage_history
                WHERE vehicle_id = @VehicleId
                ORDER BY recorded_at DESC;";
            return conn.Query<FleetVehicleMileageHistory>(sql, new { VehicleId = vehicleId.ToString() }).AsList();
        }

        // --- DRIVER CRUD ---

        public List<FleetDriver> GetAllDrivers(Guid tenantId, string statusFilter = null, string search = null)
        {
            // Lists a tenant's drivers with the same filter rules as GetAllVehicles: only active
            // or ARCHIVE rows, an optional exact status, an optional substring search, ordered by
            // matricule.
            using var conn = CreateConnection();
            var sql = @"
                SELECT 
                    id as Id, tenant_id as TenantId, matricule as Matricule, first_name as FirstName,
                    last_name as LastName, phone as Phone, email as Email, address as Address,
                    hire_date as HireDate, status as Status, license_number as LicenseNumber,
                    license_categories as LicenseCategories, license_issue_date as LicenseIssueDate,
                    license_expiry_date as LicenseExpiryDate, restrictions as Restrictions,
                    authorized_vehicle_types as AuthorizedVehicleTypes, store_id as StoreId,
                    linked_user_id as LinkedUserId, linked_user_name as LinkedUserName,
                    manager_name as ManagerName, is_active as IsActive, notes as Notes,
                    created_at as CreatedAt, updated_at as UpdatedAt
                FROM fleet_drivers
                WHERE tenant_id = @TenantId AND (is_active = 1 OR status = 'ARCHIVE')";

            // A blank value or "ALL" means no status clause; any other value must match the stored
            // status exactly.
            if (!string.IsNullOrWhiteSpace(statusFilter) && statusFilter != "ALL")
            {
                sql += " AND status = @StatusFilter";
            }

            // The search covers matricule, both name parts, phone and license number, each matched
            // on its own. A full name typed with a space, such as "Jean Martin", therefore matches
            // only if a single column contains that whole text.
            if (!string.IsNullOrWhiteSpace(search))
            {
                sql += @" AND (
                    matricule LIKE @Search OR 
                    first_name LIKE @Search OR 
                    last_name LIKE @Search OR 
                    phone LIKE @Search OR 
                    license_number LIKE @Search
                )";
            }

            // ORDER BY goes last, after any optional clauses.
            sql += " ORDER BY matricule ASC;";

            // The search is wrapped in % here, e.g. "06" becomes "%06%", so any matricule, phone
            // or license number containing it matches.
            return conn.Query<FleetDriver>(sql, new { TenantId = tenantId.ToString(), StatusFilter = statusFilter, Search = $"%{search}%" }).AsList();
        }

        public FleetDriver GetDriverById(Guid id)
        {
            // Fetches one driver by id with no tenant, active or status filter.
            using var conn = CreateConnection();
            var sql = @"
                SELECT 
                    id as Id, tenant_id as TenantId, matricule as Matricule, first_name as FirstName,
                    last_name as LastName, phone as Phone, email as Email, address as Address,
                    hire_date as HireDate, status as Status, license_number as LicenseNumber,
                    license_categories as LicenseCategories, license_issue_date as LicenseIssueDate,
                    license_expiry_date as LicenseExpiryDate, restrictions as Restrictions,
                    authorized_vehicle_types as AuthorizedVehicleTypes, store_id as StoreId,
                    linked_user_id as LinkedUserId, linked_user_name as LinkedUserName,
                    manager_name as ManagerName, is_active as IsActive, notes as Notes,
                    created_at as CreatedAt, updated_at as UpdatedAt
                FROM fleet_drivers
                WHERE id = @Id;";
            // Returns null when no driver has this id; the Guid is passed as text to match the
            // stored form.
            return conn.QueryFirstOrDefault<FleetDriver>(sql, new { Id = id.ToString() });
        }
    }
}
