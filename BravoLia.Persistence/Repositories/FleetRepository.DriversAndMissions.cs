/*
 * Stores fleet drivers, missions and their delivery stops with Dapper SQL over the fleet_drivers,
 * fleet_missions, fleet_mission_stops and fleet_vehicles tables. Each method opens its own
 * connection from CreateConnection and disposes it when the method ends. Values are bound in one
 * fixed way: Guids as strings, timestamps as round-trip "o" text, mission dates as yyyy-MM-dd
 * text, and booleans as 1 or 0. Read queries alias each snake_case column to a property name so
 * Dapper can fill the models. A mission owns an ordered list of stops: InsertMission writes the
 * mission row and then each stop, and GetMissionById reads the row and then attaches its stops.
 * UpdateMissionStatus is the one method that changes two tables, because it also moves the linked
 * vehicle's status.
 */
namespace BravoLia.Persistence.Repositories;

using BravoLia.Core.Models;
using Dapper;

public partial class FleetRepository
{
    // =========================================================================
    // DRIVERS (CONDUCTEURS)
    // =========================================================================

    public void InsertDriver(FleetDriver d)
    {
        // The connection is declared with using var, so it stays open until the method returns and
        // is disposed even if Execute throws.
        using var conn = CreateConnection();
        var sql = @"
                INSERT INTO fleet_drivers (
                    id, tenant_id, matricule, first_name, last_name, phone, email, address, hire_date,
                    status, license_number, license_categories, license_issue_date, license_expiry_date,
                    restrictions, authorized_vehicle_types, store_id, linked_user_id, linked_user_name,
                    manager_name, is_active, notes, created_at, updated_at
                ) VALUES (
                    @Id, @TenantId, @Matricule, @FirstName, @LastName, @Phone, @Email, @Address, @HireDate,
                    @Status, @LicenseNumber, @LicenseCategories, @LicenseIssueDate, @LicenseExpiryDate,
                    @Restrictions, @AuthorizedVehicleTypes, @StoreId, @LinkedUserId, @LinkedUserName,
                    @ManagerName, @IsActive, @Notes, @CreatedAt, @UpdatedAt
                );";
        // Nullable dates and ids become null parameters rather than empty strings, so the matching
        // columns stay NULL. IsActive is sent as 1 or 0 to match the integer flag that
        // DeleteDriver and the filters compare against.
        conn.Execute(sql, new
        {
            Id = d.Id.ToString(),
            TenantId = d.TenantId.ToString(),
            Matricule = d.Matricule,
            FirstName = d.FirstName,
            LastName = d.LastName,
            Phone = d.Phone,
            Email = d.Email,
            Address = d.Address,
            HireDate = d.HireDate?.ToString("o"),
            Status = d.Status,
            LicenseNumber = d.LicenseNumber,
            LicenseCategories = d.LicenseCategories,
            LicenseIssueDate = d.LicenseIssueDate?.ToString("o"),
            LicenseExpiryDate = d.LicenseExpiryDate?.ToString("o"),
            Restrictions = d.Restrictions,
            AuthorizedVehicleTypes = d.AuthorizedVehicleTypes,
            StoreId = d.StoreId?.ToString(),
            LinkedUserId = d.LinkedUserId?.ToString(),
            LinkedUserName = d.LinkedUserName,
            ManagerName = d.ManagerName,
            IsActive = d.IsActive ? 1 : 0,
            Notes = d.Notes,
            CreatedAt = d.CreatedAt.ToString("o"),
            UpdatedAt = d.UpdatedAt.ToString("o")
        });
    }

    /// <summary>
    /// Overwrites every editable column from the passed object. tenant_id and created_at are left
    /// out of the SET list, so a driver cannot move tenants and keeps its creation time.
    /// </summary>
    public void UpdateDriver(FleetDriver d)
    {
        using var conn = CreateConnection();
        // The new timestamp is written back onto the caller's object before the SQL runs, so after
        // the call the in-memory driver matches the stored updated_at.
        d.UpdatedAt = DateTime.UtcNow;
        var sql = @"
                UPDATE fleet_drivers SET
                    matricule = @Matricule,
                    first_name = @FirstName,
                    last_name = @LastName,
                    phone = @Phone,
                    email = @Email,
                    address = @Address,
                    hire_date = @HireDate,
                    status = @Status,
                    license_number = @LicenseNumber,
                    license_categories = @LicenseCategories,
                    license_issue_date = @LicenseIssueDate,
                    license_expiry_date = @LicenseExpiryDate,
                    restrictions = @Restrictions,
                    authorized_vehicle_types = @AuthorizedVehicleTypes,
                    store_id = @StoreId,
                    linked_user_id = @LinkedUserId,
                    linked_user_name = @LinkedUserName,
                    manager_name = @ManagerName,
                    is_active = @IsActive,
                    notes = @Notes,
                    updated_at = @UpdatedAt
                WHERE id = @Id;";
        // If no row has this Id, the UPDATE affects zero rows and nothing reports it, because the
        // affected-row count returned by Execute is discarded.
        conn.Execute(sql, new
        {
            Id = d.Id.ToString(),
            Matricule = d.Matricule,
            FirstName = d.FirstName,
            LastName = d.LastName,
            Phone = d.Phone,
            Email = d.Email,
            Address = d.Address,
            HireDate = d.HireDate?.ToString("o"),
            Status = d.Status,
            LicenseNumber = d.LicenseNumber,
            LicenseCategories = d.LicenseCategories,
            LicenseIssueDate = d.LicenseIssueDate?.ToString("o"),
            LicenseExpiryDate = d.LicenseExpiryDate?.ToString("o"),
            Restrictions = d.Restrictions,
            AuthorizedVehicleTypes = d.AuthorizedVehicleTypes,
            StoreId = d.StoreId?.ToString(),
            LinkedUserId = d.LinkedUserId?.ToString(),
            LinkedUserName = d.LinkedUserName,
            ManagerName = d.ManagerName,
            IsActive = d.IsActive ? 1 : 0,
            Notes = d.Notes,
            UpdatedAt = d.UpdatedAt.ToString("o")
        });
    }

    /// <summary>
    /// This is a soft delete: the row stays in fleet_drivers, and anything that still references
    /// the driver id keeps working.
    /// </summary>
    public void DeleteDriver(Guid id)
    {
        using var conn = CreateConnection();
        // The driver is marked inactive in two ways at once, with is_active = 0 and status
        // 'INACTIF', so filters on either column hide it.
        conn.Execute("UPDATE fleet_drivers SET is_active = 0, status = 'INACTIF', updated_at = @Now WHERE id = @Id;",
            new { Id = id.ToString(), Now = DateTime.UtcNow.ToString("o") });
    }

    // =========================================================================
    // MISSIONS
    // =========================================================================

    public List<FleetMission> GetAllMissions(Guid tenantId, DateTime? fromDate = null, DateTime? toDate = null, string? statusFilter = null, Guid? vehicleId = null, Guid? driverId = null)
    {
        // tenant_id is always part of the WHERE clause, so every other filter can only narrow the
        // results within one tenant.
        using var conn = CreateConnection();
        var sql = @"
                SELECT 
                    id as Id, tenant_id as TenantId, mission_number as MissionNumber, mission_date as MissionDate,
                    scheduled_departure as ScheduledDeparture, scheduled_return as ScheduledReturn,
                    actual_departure as ActualDeparture, actual_return as ActualReturn,
                    departure_store_id as DepartureStoreId, departure_location as DepartureLocation,
                    destination as Destination, mission_type as MissionType,
                    vehicle_id as VehicleId, vehicle_registration as VehicleRegistration,
                    driver_id as DriverId, driver_name as DriverName,
                    second_driver_id as SecondDriverId, second_driver_name as SecondDriverName,
                    estimated_distance_km as EstimatedDistanceKm, actual_distance_km as ActualDistanceKm,
                    start_mileage as StartMileage, end_mileage as EndMileage,
                    status as Status, priority as Priority,
                    transport_revenue as TransportRevenue, estimated_cost as EstimatedCost, actual_cost as ActualCost,
                    stops_count as StopsCount, completed_stops_count as CompletedStopsCount,
                    counterpart_type as CounterpartType, counterpart_id as CounterpartId, counterpart_name as CounterpartName,
                    mission_purpose as MissionPurpose, auto_expenses_generated as AutoExpensesGenerated,
                    notes as Notes, user_id as UserId, created_at as CreatedAt, updated_at as UpdatedAt
                FROM fleet_missions
                WHERE tenant_id = @TenantId";

        // mission_date is stored as yyyy-MM-dd text, and FromDate/ToDate are formatted the same
        // way below, so plain string comparison gives date order. Any time of day in fromDate or
        // toDate is dropped, which makes both bounds inclusive of the whole day.
        if (fromDate.HasValue) sql += " AND mission_date >= @FromDate";
        if (toDate.HasValue) sql += " AND mission_date <= @ToDate";
        // A blank value or the literal "ALL" turns the status filter off. Any other value must
        // match the stored status exactly.
        if (!string.IsNullOrWhiteSpace(statusFilter) && statusFilter != "ALL") sql += " AND status = @StatusFilter";
        if (vehicleId.HasValue) sql += " AND vehicle_id = @VehicleId";
        if (driverId.HasValue) sql += " AND driver_id = @DriverId";

        // Results come back with the latest scheduled departure first. Because the value is stored
        // as "o" text, this ordering is a string ordering.
        sql += " ORDER BY scheduled_departure DESC;";

        // Every parameter is always supplied, even when its clause was not appended. Dapper simply
        // ignores the unused ones, so null filters are harmless. Stops are not loaded here, so
        // each mission's Stops keeps whatever the model gives it by default.
        return conn.Query<FleetMission>(sql, new
        {
            TenantId = tenantId.ToString(),
            FromDate = fromDate?.ToString("yyyy-MM-dd"),
            ToDate = toDate?.ToString("yyyy-MM-dd"),
            StatusFilter = statusFilter,
            VehicleId = vehicleId?.ToString(),
            DriverId = driverId?.ToString()
        }).ToList();
    }

    /// <summary>
    /// Returns null when no mission has this id. Otherwise it returns the mission with its stops
    /// already in stop_order order.
    /// </summary>
    public FleetMission? GetMissionById(Guid id)
    {
        using var conn = CreateConnection();
        var sqlM = @"
                SELECT 
                    id as Id, tenant_id as TenantId, mission_number as MissionNumber, mission_date as MissionDate,
                    scheduled_departure as ScheduledDeparture, scheduled_return as ScheduledReturn,
                    actual_departure as ActualDeparture, actual_return as ActualReturn,
                    departure_store_id as DepartureStoreId, departure_location as DepartureLocation,
                    destination as Destination, mission_type as MissionType,
                    vehicle_id as VehicleId, vehicle_registration as VehicleRegistration,
                    driver_id as DriverId, driver_name as DriverName,
                    second_driver_id as SecondDriverId, second_driver_name as SecondDriverName,
                    estimated_distance_km as EstimatedDistanceKm, actual_distance_km as ActualDistanceKm,
                    start_mileage as StartMileage, end_mileage as EndMileage,
                    status as Status, priority as Priority,
                    transport_revenue as TransportRevenue, estimated_cost as EstimatedCost, actual_cost as ActualCost,
                    stops_count as StopsCount, completed_stops_count as CompletedStopsCount,
                    counterpart_type as CounterpartType, counterpart_id as CounterpartId, counterpart_name as CounterpartName,
                    mission_purpose as MissionPurpose, auto_expenses_generated as AutoExpensesGenerated,
                    notes as Notes, user_id as UserId, created_at as CreatedAt, updated_at as UpdatedAt
                FROM fleet_missions
                WHERE id = @Id;";

        // The SELECT list repeats the one in GetAllMissions column for column. If a column is
        // added to fleet_missions, both queries need it.
        var mission = conn.QueryFirstOrDefault<FleetMission>(sqlM, new { Id = id.ToString() });
        if (mission != null)
        {
            // Stops are fetched in a second query through GetMissionStops, which opens its own
            // connection while this one is still in scope.
            mission.Stops = GetMissionStops(mission.Id);
        }
        return mission;
    }

    /// <summary>
    /// Builds the next mission number by counting this tenant's missions whose created_at year
    /// equals the current UTC year. For example, if 41 missions already exist this year, the result
    /// is MIS-&lt;year&gt;-0042.
    /// </summary>
    public string GenerateMissionNumber(Guid tenantId)
    {
        using var conn = CreateConnection();
        var year = DateTime.UtcNow.Year;
        // strftime('%Y', created_at) pulls the year out of the stored "o" text. A row whose
        // created_at cannot be parsed gives NULL here and is not counted.
        var count = conn.ExecuteScalar<int>("SELECT COUNT(*) FROM fleet_missions WHERE tenant_id = @TenantId AND strftime('%Y', created_at) = @Year;",
            new { TenantId = tenantId.ToString(), Year = year.ToString() });
        // D4 pads the number to at least four digits. Once the count reaches 9999, the next number
        // has five digits, such as 10000, so the numbers no longer share one fixed width.
        return $"MIS-{year}-{(count + 1):D4}";
    }

    /// <summary>
    /// Writes the mission row first and then one row per stop. The stops are linked to the mission
    /// through mission_id.
    /// </summary>
    public void InsertMission(FleetMission m)
    {
        using var conn = CreateConnection();
        // stops_count is taken from the Stops list being inserted, not from whatever the caller
        // put in StopsCount, so the stored count matches the stop rows written below.
        m.StopsCount = m.Stops.Count;

        var sql = @"
                INSERT INTO fleet_missions (
                    id, tenant_id, mission_number, mission_date, scheduled_departure, scheduled_return,
                    actual_departure, actual_return, departure_store_id, departure_location, destination,
                    mission_type, vehicle_id, vehicle_registration, driver_id, driver_name, second_driver_id,
                    second_driver_name, estimated_distance_km, actual_distance_km, start_mileage, end_mileage,
                    status, priority, transport_revenue, estimated_cost, actual_cost, stops_count,
                    completed_stops_count, counterpart_type, counterpart_id, counterpart_name, mission_purpose,
                    auto_expenses_generated, notes, user_id, created_at, updated_at
                ) VALUES (
                    @Id, @TenantId, @MissionNumber, @MissionDate, @ScheduledDeparture, @ScheduledReturn,
                    @ActualDeparture, @ActualReturn, @DepartureStoreId, @DepartureLocation, @Destination,
                    @MissionType, @VehicleId, @VehicleRegistration, @DriverId, @DriverName, @SecondDriverId,
                    @SecondDriverName, @EstimatedDistanceKm, @ActualDistanceKm, @StartMileage, @EndMileage,
                    @Status, @Priority, @TransportRevenue, @EstimatedCost, @ActualCost, @StopsCount,
                    @CompletedStopsCount, @CounterpartType, @CounterpartId, @CounterpartName, @MissionPurpose,
                    @AutoExpensesGenerated, @Notes, @UserId, @CreatedAt, @UpdatedAt
                );";
        // When CounterpartType is null it is stored as "Client". Null CounterpartName and
        // MissionPurpose are stored as empty strings, so these three columns never hold NULL from
        // this method.
        conn.Execute(sql, new
        {
            Id = m.Id.ToString(),
            TenantId = m.TenantId.ToString(),
            MissionNumber = m.MissionNumber,
            MissionDate = m.MissionDate.ToString("yyyy-MM-dd"),
            ScheduledDeparture = m.ScheduledDeparture.ToString("o"),
            ScheduledReturn = m.ScheduledReturn?.ToString("o"),
            ActualDeparture = m.ActualDeparture?.ToString("o"),
            ActualReturn = m.ActualReturn?.ToString("o"),
            DepartureStoreId = m.DepartureStoreId?.ToString(),
            DepartureLocation = m.DepartureLocation,
            Destination = m.Destination,
            MissionType = m.MissionType,
            VehicleId = m.VehicleId?.ToString(),
            VehicleRegistration = m.VehicleRegistration,
            DriverId = m.DriverId?.ToString(),
            DriverName = m.DriverName,
            SecondDriverId = m.SecondDriverId?.ToString(),
            SecondDriverName = m.SecondDriverName,
            EstimatedDistanceKm = m.EstimatedDistanceKm,
            ActualDistanceKm = m.ActualDistanceKm,
            StartMileage = m.StartMileage,
            EndMileage = m.EndMileage,
            Status = m.Status,
            Priority = m.Priority,
            TransportRevenue = m.TransportRevenue,
            EstimatedCost = m.EstimatedCost,
            ActualCost = m.ActualCost,
            StopsCount = m.StopsCount,
            CompletedStopsCount = m.CompletedStopsCount,
            CounterpartType = m.CounterpartType ?? "Client",
            CounterpartId = m.CounterpartId?.ToString(),
            CounterpartName = m.CounterpartName ?? "",
            MissionPurpose = m.MissionPurpose ?? "",
            AutoExpensesGenerated = m.AutoExpensesGenerated ? 1 : 0,
            Notes = m.Notes,
            UserId = m.UserId?.ToString(),
            CreatedAt = m.CreatedAt.ToString("o"),
            UpdatedAt = m.UpdatedAt.ToString("o")
        });

        // Insert Stops
        foreach (var s in m.Stops)
        {
            // Each stop's MissionId is overwritten with the parent mission's id before insertion,
            // so stops built without a mission id still attach correctly.
            s.MissionId = m.Id;
            // Each stop goes through InsertMissionStop, which opens its own connection. These
            // inserts are separate statements from the mission insert above.
            InsertMissionStop(s);
        }
    }

    /// <summary>
    /// Rewrites the mission's editable columns. tenant_id, mission_number, departure_store_id,
    /// user_id and created_at are not in the SET list and keep their original values.
    /// </summary>
    public void UpdateMission(FleetMission m)
    {
        using var conn = CreateConnection();
        // As in UpdateDriver, the caller's object receives the same updated_at that is written to
        // the row.
        m.UpdatedAt = DateTime.UtcNow;

        var sql = @"
                UPDATE fleet_missions SET
                    mission_date = @MissionDate,
                    scheduled_departure = @ScheduledDeparture,
                    scheduled_return = @ScheduledReturn,
                    actual_departure = @ActualDeparture,
                    actual_return = @ActualReturn,
                    departure_location = @DepartureLocation,
                    destination = @Destination,
                    mission_type = @MissionType,
                    vehicle_id = @VehicleId,
                    vehicle_registration = @VehicleRegistration,
                    driver_id = @DriverId,
                    driver_name = @DriverName,
                    second_driver_id = @SecondDriverId,
                    second_driver_name = @SecondDriverName,
                    estimated_distance_km = @EstimatedDistanceKm,
                    actual_distance_km = @ActualDistanceKm,
                    start_mileage = @StartMileage,
                    end_mileage = @EndMileage,
                    status = @Status,
                    priority = @Priority,
                    transport_revenue = @TransportRevenue,
                    estimated_cost = @EstimatedCost,
                    actual_cost = @ActualCost,
                    stops_count = @StopsCount,
                    completed_stops_count = @CompletedStopsCount,
                    counterpart_type = @CounterpartType,
                    counterpart_id = @CounterpartId,
                    counterpart_name = @CounterpartName,
                    mission_purpose = @MissionPurpose,
                    auto_expenses_generated = @AutoExpensesGenerated,
                    notes = @Notes,
                    updated_at = @UpdatedAt
                WHERE id = @Id;";
        // Stop rows are not touched here. stops_count is written from m.StopsCount as given,
        // unlike InsertMission, which recomputes it from Stops.
        conn.Execute(sql, new
        {
            Id = m.Id.ToString(),
            MissionDate = m.MissionDate.ToString("yyyy-MM-dd"),
            ScheduledDeparture = m.ScheduledDeparture.ToString("o"),
            ScheduledReturn = m.ScheduledReturn?.ToString("o"),
            ActualDeparture = m.ActualDeparture?.ToString("o"),
            ActualReturn = m.ActualReturn?.ToString("o"),
            DepartureLocation = m.DepartureLocation,
            Destination = m.Destination,
            MissionType = m.MissionType,
            VehicleId = m.VehicleId?.ToString(),
            VehicleRegistration = m.VehicleRegistration,
            DriverId = m.DriverId?.ToString(),
            DriverName = m.DriverName,
            SecondDriverId = m.SecondDriverId?.ToString(),
            SecondDriverName = m.SecondDriverName,
            EstimatedDistanceKm = m.EstimatedDistanceKm,
            ActualDistanceKm = m.ActualDistanceKm,
            StartMileage = m.StartMileage,
            EndMileage = m.EndMileage,
            Status = m.Status,
            Priority = m.Priority,
            TransportRevenue = m.TransportRevenue,
            EstimatedCost = m.EstimatedCost,
            ActualCost = m.ActualCost,
            StopsCount = m.StopsCount,
            CompletedStopsCount = m.CompletedStopsCount,
            CounterpartType = m.CounterpartType ?? "Client",
            CounterpartId = m.CounterpartId?.ToString(),
            CounterpartName = m.CounterpartName ?? "",
            MissionPurpose = m.MissionPurpose ?? "",
            AutoExpensesGenerated = m.AutoExpensesGenerated ? 1 : 0,
            Notes = m.Notes,
            UpdatedAt = m.UpdatedAt.ToString("o")
        });
    }

    /// <summary>
    /// Changes a mission's status, stamps its departure or return time when the status calls for
    /// it, and then adjusts the assigned vehicle's status. actualTime lets the caller record when
    /// the event happened instead of the current time.
    /// </summary>
    public void UpdateMissionStatus(Guid missionId, string newStatus, DateTime? actualTime = null)
    {
        using var conn = CreateConnection();
        // The same timestamp is used for updated_at, for the departure/return column and for the
        // vehicle's updated_at. If actualTime is given, updated_at records that time rather than
        // the moment of the call.
        var nowStr = (actualTime ?? DateTime.UtcNow).ToString("o");

        // timeCol stays empty for statuses that carry no timestamp. Only the fixed fragments below
        // are ever concatenated into the SQL, and all values still go through parameters.
        var timeCol = "";
        if (newStatus == "DEPART" || newStatus == "EN_ROUTE")
        {
            // COALESCE keeps the first recorded departure. For example, a move to DEPART followed
            // later by EN_ROUTE leaves actual_departure at the DEPART time.
            timeCol = ", actual_departure = COALESCE(actual_departure, @Now)";
        }
        else if (newStatus == "TERMINEE" || newStatus == "RETOUR_DEPOT")
        {
            // The same first-write rule applies to returns. If RETOUR_DEPOT set actual_return, a
            // later TERMINEE keeps that earlier time.
            timeCol = ", actual_return = COALESCE(actual_return, @Now)";
        }

        var sql = "UPDATE fleet_missions SET status = @Status, updated_at = @Now " + timeCol + " WHERE id = @Id;";
        conn.Execute(sql, new { Id = missionId.ToString(), Status = newStatus, Now = nowStr });

        // Auto-update associated vehicle status
        var vehicleId = conn.ExecuteScalar<string>("SELECT vehicle_id FROM fleet_missions WHERE id = @Id;", new { Id = missionId.ToString() });
        // The vehicle id is read back from the mission row after the status update. A mission with
        // no vehicle, or an unknown mission id, yields null or blank and skips the vehicle step.
        if (!string.IsNullOrWhiteSpace(vehicleId))
        {
            // Mission statuses map onto vehicle statuses. EN_ROUTE, DEPART and LIVRAISON_EN_COURS
            // mark the vehicle EN_MISSION, while TERMINEE, ANNULEE and ECHEC make it DISPONIBLE
            // again. Any other value, for instance RETOUR_DEPOT, gives null.
            string? vehStatus = newStatus switch
            {
                "EN_ROUTE" or "DEPART" or "LIVRAISON_EN_COURS" => "EN_MISSION",
                "TERMINEE" or "ANNULEE" or "ECHEC" => "DISPONIBLE",
                _ => null
            };

            // When the mapping gives null, the vehicle's status is left unchanged. So RETOUR_DEPOT
            // stamps actual_return but keeps the vehicle EN_MISSION until a TERMINEE arrives.
            if (vehStatus != null)
            {
                // The vehicle id is passed on exactly as read from fleet_missions, so it matches
                // fleet_vehicles.id in the same string form.
                conn.Execute("UPDATE fleet_vehicles SET status = @VehStatus, updated_at = @Now WHERE id = @VehId;",
                    new { VehId = vehicleId, VehStatus = vehStatus, Now = nowStr });
            }
        }
    }

    // =========================================================================
    // MISSION STOPS (LIVRAISONS)
    // =========================================================================

    public List<FleetMissionStop> GetMissionStops(Guid missionId)
    {
        // Stops come back in ascending stop_order, the order GetMissionById exposes on the
        // mission. A mission with no stops yields an empty list, not null.
        using var conn = CreateConnection();
        var sql = @"
                SELECT 
                    id as Id, mission_id as MissionId, stop_order as StopOrder,
                    customer_id as CustomerId, customer_name as CustomerName, address as Address, phone as Phone,
                    order_id as OrderId, order_number as OrderNumber,
                    delivery_id as DeliveryId, delivery_number as DeliveryNumber,
                    invoice_id as InvoiceId, invoice_number as InvoiceNumber,
                    packages_count as PackagesCount, stop_amount as StopAmount, status as Status,
                    scheduled_time as ScheduledTime, actual_time as ActualTime,
                    recipient_name as RecipientName, signature_data as SignatureData,
                    photo_path as PhotoPath, qr_code as QrCode,
                    delivered_quantity as DeliveredQuantity, rejected_quantity as RejectedQuantity,
                    rejection_reason as RejectionReason, customer_reserve as CustomerReserve, notes as Notes
                FROM fleet_mission_stops
                WHERE mission_id = @MissionId
                ORDER BY stop_order ASC;";
        // The mission id is bound as a string to match how InsertMissionStop stores mission_id.
        return conn.Query<FleetMissionStop>(sql, new { MissionId = missionId.ToString() }).ToList();
    }

    /// <summary>
    /// The caller must set stop.MissionId to an existing mission's id. InsertMission does this for
    /// each stop before calling here.
    /// </summary>
    public void InsertMissionStop(FleetMissionStop stop)
    {
        using var conn = CreateConnection();
        var sql = @"
                INSERT INTO fleet_mission_stops (
                    id, mission_id, stop_order, customer_id, customer_name, address, phone,
                    order_id, order_number, delivery_id, delivery_number, invoice_id, invoice_number,
                    packages_count, stop_amount, status, scheduled_time, actual_time, recipient_name,
                    signature_data, photo_path, qr_code, delivered_quantity, rejected_quantity,
                    rejection_reason, customer_reserve, notes
                ) VALUES (
                    @Id, @MissionId, @StopOrder, @CustomerId, @CustomerName, @Address, @Phone,
                    @OrderId, @OrderNumber, @DeliveryId, @DeliveryNumber, @InvoiceId, @InvoiceNumber,
                    @PackagesCount, @StopAmount, @Status, @ScheduledTime, @ActualTime, @RecipientName,
                    @SignatureData, @PhotoPath, @QrCode, @DeliveredQuantity, @RejectedQuantity,
                    @RejectionReason, @CustomerReserve, @Notes
                );";
        // Optional ids and times become NULL when absent. Quantities, amounts and text fields are
        // passed through unchanged.
        conn.Execute(sql, new
        {
            Id = stop.Id.ToString(),
            MissionId = stop.MissionId.ToString(),
            StopOrder = stop.StopOrder,
            CustomerId = stop.CustomerId?.ToString(),
            CustomerName = stop.CustomerName,
            Address = stop.Address,
            Phone = stop.Phone,
            OrderId = stop.OrderId?.ToString(),
            OrderNumber = stop.OrderNumber,
            DeliveryId = stop.DeliveryId?.ToString(),
            DeliveryNumber = stop.DeliveryNumber,
            InvoiceId = stop.InvoiceId?.ToString(),
            InvoiceNumber = stop.InvoiceNumber,
            PackagesCount = stop.PackagesCount,
            StopAmount = stop.StopAmount,
            Status = stop.Status,
            ScheduledTime = stop.ScheduledTime?.ToString("o"),
            ActualTime = stop.ActualTime?.ToString("o"),
            RecipientName = stop.RecipientName,
            SignatureData = stop.SignatureData,
            PhotoPath = stop.PhotoPath,
            QrCode = stop.QrCode,
            DeliveredQuantity = stop.DeliveredQuantity,
            RejectedQuantity = stop.RejectedQuantity,
            RejectionReason = stop.RejectionReason,
            CustomerReserve = stop.CustomerReserve,
            Notes = stop.Notes
        });
    }
}
