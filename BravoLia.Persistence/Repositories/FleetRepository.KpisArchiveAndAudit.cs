/*
 * Builds the read models and write paths for one part of the fleet repository: a per-vehicle 360
 * view, tenant-wide monthly KPIs, a quick search across four tables, vehicle archiving and
 * restoring, health evaluations, and the audit log. Each method opens its own connection through
 * CreateConnection and runs Dapper queries, passing Guids as strings and dates as text in "o" or
 * "yyyy-MM-dd" form. The aggregate methods issue one scalar query per figure and assemble the
 * results in memory. The write methods update their rows first and then call InsertAuditLog, which
 * records the action on a separate connection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Data.Sqlite;
using Dapper;
using BravoLia.Core.Models;

namespace BravoLia.Persistence.Repositories;

public partial class FleetRepository
{
    // Synthèse & Vue 360
    public FleetVehicle360 GetVehicle360(Guid vehicleId)
    {
        // When the vehicle is not found, the caller gets this fresh object back with Vehicle unset
        // and every figure left at whatever FleetVehicle360 initialises it to. No query runs in
        // that case.
        var vm = new FleetVehicle360();
        var vehicle = GetVehicleById(vehicleId);
        if (vehicle == null) return vm;
        vm.Vehicle = vehicle;

        using var conn = CreateConnection();
        // Ids are stored as text, so the Guid is converted once here and reused as @V in every
        // query below.
        var vid = vehicleId.ToString();

        // KPIs
        vm.MissionsCount = conn.ExecuteScalar<int>("SELECT COUNT(*) FROM fleet_missions WHERE vehicle_id = @V;", new { V = vid });
        // Stops carry mission_id but no vehicle_id, so the join through fleet_missions is needed
        // to count this vehicle's stops. Only stops whose status is 'LIVRE' count.
        vm.DeliveriesCount = conn.ExecuteScalar<int>(@"
                SELECT COUNT(*) FROM fleet_mission_stops s 
                INNER JOIN fleet_missions m ON s.mission_id = m.id 
                WHERE m.vehicle_id = @V AND s.status = 'LIVRE';", new { V = vid });
        vm.MaintenancesCount = conn.ExecuteScalar<int>("SELECT COUNT(*) FROM fleet_maintenances WHERE vehicle_id = @V;", new { V = vid });
        vm.FuelOperationsCount = conn.ExecuteScalar<int>("SELECT COUNT(*) FROM fleet_fuel_transactions WHERE vehicle_id = @V;", new { V = vid });
        vm.ExpensesCount = conn.ExecuteScalar<int>("SELECT COUNT(*) FROM fleet_expenses WHERE vehicle_id = @V;", new { V = vid });
        vm.IncidentsCount = conn.ExecuteScalar<int>("SELECT COUNT(*) FROM fleet_incidents WHERE vehicle_id = @V;", new { V = vid });

        // Rentability
        vm.TotalDistanceKm = conn.ExecuteScalar<decimal>("SELECT COALESCE(SUM(actual_distance_km), 0) FROM fleet_missions WHERE vehicle_id = @V;", new { V = vid });
        vm.TotalRevenue = conn.ExecuteScalar<decimal>("SELECT COALESCE(SUM(transport_revenue), 0) FROM fleet_missions WHERE vehicle_id = @V;", new { V = vid });
        vm.TotalFuelLiters = conn.ExecuteScalar<decimal>("SELECT COALESCE(SUM(quantity_liters), 0) FROM fleet_fuel_transactions WHERE vehicle_id = @V;", new { V = vid });
        vm.TotalFuelCost = conn.ExecuteScalar<decimal>("SELECT COALESCE(SUM(total_amount), 0) FROM fleet_fuel_transactions WHERE vehicle_id = @V;", new { V = vid });
        // The cost is summed per row as parts plus labor. If either column is NULL in a row, that
        // row's sum is NULL and SUM skips it.
        vm.TotalMaintenanceCost = conn.ExecuteScalar<decimal>("SELECT COALESCE(SUM(parts_cost + labor_cost), 0) FROM fleet_maintenances WHERE vehicle_id = @V;", new { V = vid });
        // Expenses in the 'Carburant' and 'Maintenance' categories are left out. Fuel and
        // maintenance costs are summed from their own tables on the two lines above.
        vm.TotalOtherExpenses = conn.ExecuteScalar<decimal>("SELECT COALESCE(SUM(amount), 0) FROM fleet_expenses WHERE vehicle_id = @V AND category NOT IN ('Carburant', 'Maintenance');", new { V = vid });

        // Recent Activities
        vm.RecentMissions = conn.Query<FleetMission>(@"
                SELECT id as Id, mission_number as MissionNumber, mission_date as MissionDate,
                       destination as Destination, status as Status, actual_distance_km as ActualDistanceKm,
                       transport_revenue as TransportRevenue
                FROM fleet_missions WHERE vehicle_id = @V ORDER BY scheduled_departure DESC LIMIT 5;", new { V = vid }).ToList();

        // This query has no ORDER BY, so which five open maintenances come back is up to SQLite.
        // Only the selected columns are mapped; other properties keep their defaults.
        vm.PendingMaintenances = conn.Query<FleetMaintenance>(@"
                SELECT id as Id, category as Category, description as Description, scheduled_mileage as ScheduledMileage,
                       scheduled_date as ScheduledDate, status as Status
                FROM fleet_maintenances WHERE vehicle_id = @V AND status NOT IN ('TERMINEE', 'ANNULEE') LIMIT 5;", new { V = vid }).ToList();

        // Uses the tenant of the loaded vehicle. Take(10) trims the list in memory after
        // GetMaintenances has returned it in full.
        vm.CompletedMaintenances = GetMaintenances(vehicle.TenantId, vehicleId, "TERMINEE").Take(10).ToList();
        vm.MountedTires = GetTires(vehicle.TenantId, vehicleId, "EN_SERVICE", null);
        // Keeps the first ten entries in whatever order GetVehicleMileageHistory returns them.
        vm.MileageAudits = GetVehicleMileageHistory(vehicleId).Take(10).ToList();
        vm.Documents = GetDocuments(vehicle.TenantId, vehicleId, null);
        // Alerts are matched on entity_id alone, with no tenant or entity-type filter, and only
        // unacknowledged ones are kept.
        vm.ActiveAlerts = conn.Query<FleetAlert>(@"
                SELECT id as Id, alert_type as AlertType, severity as Severity, title as Title, message as Message, due_date as DueDate
                FROM fleet_alerts WHERE entity_id = @V AND is_acknowledged = 0;", new { V = vid }).ToList();

        // Only the five pending maintenances loaded above are checked. An UrgencyLevel of
        // "CRITIQUE" or "URGENT" adds a line; any other level adds nothing.
        foreach (var m in vm.PendingMaintenances)
        {
            if (m.UrgencyLevel == "CRITIQUE") vm.CriticalAlerts.Add($"🔴 Échéance Dépassée : {m.Category}");
            else if (m.UrgencyLevel == "URGENT") vm.CriticalAlerts.Add($"🟠 Échéance Imminente : {m.Category}");
        }

        foreach (var t in vm.MountedTires)
        {
            // A tyre at 85% wear or more adds a line. F0 rounds to whole numbers, so a wear of
            // 87.6 shows as 88%.
            if (t.WearPercentage >= 85) vm.CriticalAlerts.Add($"⚠️ Pneu {t.Position} : Usure {t.WearPercentage:F0}%");
        }

        return vm;
    }

    /// <summary>
    /// Every figure is scoped to the tenant and read with its own scalar query. Month figures run
    /// from the first day of the current UTC month.
    /// </summary>
    public FleetKpis GetFleetKpis(Guid tenantId)
    {
        var kpis = new FleetKpis();
        using var conn = CreateConnection();
        var t = tenantId.ToString();
        // Both dates are compared as text against the date columns. This orders correctly only
        // while those columns hold the same zero-padded year-month-day form.
        var today = DateTime.UtcNow.Date.ToString("yyyy-MM-dd");
        var monthStart = new DateTime(DateTime.UtcNow.Year, DateTime.UtcNow.Month, 1).ToString("yyyy-MM-dd");

        // Vehicles Stats
        kpis.TotalVehicles = conn.ExecuteScalar<int>("SELECT COUNT(*) FROM fleet_vehicles WHERE tenant_id = @T AND is_active = 1;", new { T = t });
        kpis.AvailableVehicles = conn.ExecuteScalar<int>("SELECT COUNT(*) FROM fleet_vehicles WHERE tenant_id = @T AND status = 'DISPONIBLE' AND is_active = 1;", new { T = t });
        kpis.InMissionVehicles = conn.ExecuteScalar<int>("SELECT COUNT(*) FROM fleet_vehicles WHERE tenant_id = @T AND status = 'EN_MISSION' AND is_active = 1;", new { T = t });
        kpis.MaintenanceVehicles = conn.ExecuteScalar<int>("SELECT COUNT(*) FROM fleet_vehicles WHERE tenant_id = @T AND status = 'MAINTENANCE' AND is_active = 1;", new { T = t });
        kpis.GroundedVehicles = conn.ExecuteScalar<int>("SELECT COUNT(*) FROM fleet_vehicles WHERE tenant_id = @T AND status = 'IMMOBILISE' AND is_active = 1;", new { T = t });
        // This count has no is_active filter, so inactive out-of-service vehicles are included
        // too.
        kpis.OutOfServiceVehicles = conn.ExecuteScalar<int>("SELECT COUNT(*) FROM fleet_vehicles WHERE tenant_id = @T AND status = 'HORS_SERVICE';", new { T = t });

        // Drivers Stats
        kpis.ActiveDrivers = conn.ExecuteScalar<int>("SELECT COUNT(*) FROM fleet_drivers WHERE tenant_id = @T AND status = 'ACTIF' AND is_active = 1;", new { T = t });

        // Daily Ops Stats
        kpis.TodayMissions = conn.ExecuteScalar<int>("SELECT COUNT(*) FROM fleet_missions WHERE tenant_id = @T AND mission_date = @Today;", new { T = t, Today = today });
        // A delivery is counted for today when its mission_date is today, whatever time the stop
        // itself was recorded.
        kpis.TodayDeliveries = conn.ExecuteScalar<int>(@"
                SELECT COUNT(*) FROM fleet_mission_stops s 
                INNER JOIN fleet_missions m ON s.mission_id = m.id 
                WHERE m.tenant_id = @T AND m.mission_date = @Today AND s.status = 'LIVRE';", new { T = t, Today = today });
        // Month filters use only a lower bound of >= monthStart. Rows dated later in the future
        // are therefore included too.
        kpis.MonthDeliveries = conn.ExecuteScalar<int>(@"
                SELECT COUNT(*) FROM fleet_mission_stops s 
                INNER JOIN fleet_missions m ON s.mission_id = m.id 
                WHERE m.tenant_id = @T AND m.mission_date >= @MonthStart AND s.status = 'LIVRE';", new { T = t, MonthStart = monthStart });
        // This counts missions, not stops. A mission counts when it is neither finished nor
        // cancelled and its scheduled_departure text sorts before the current UTC time in "o"
        // form.
        kpis.LateDeliveries = conn.ExecuteScalar<int>(@"
                SELECT COUNT(*) FROM fleet_missions 
                WHERE tenant_id = @T AND status NOT IN ('TERMINEE', 'ANNULEE') AND scheduled_departure < @Now;", new { T = t, Now = DateTime.UtcNow.ToString("o") });

        // Mileage & Consumption
        kpis.TodayMileageKm = conn.ExecuteScalar<decimal>("SELECT COALESCE(SUM(actual_distance_km), 0) FROM fleet_missions WHERE tenant_id = @T AND mission_date = @Today;", new { T = t, Today = today });
        // This is distance from missions dated this month, read from actual_distance_km.
        kpis.MonthMileageKm = conn.ExecuteScalar<decimal>("SELECT COALESCE(SUM(actual_distance_km), 0) FROM fleet_missions WHERE tenant_id = @T AND mission_date >= @MonthStart;", new { T = t, MonthStart = monthStart });
        kpis.MonthFuelLiters = conn.ExecuteScalar<decimal>("SELECT COALESCE(SUM(quantity_liters), 0) FROM fleet_fuel_transactions WHERE tenant_id = @T AND transaction_date >= @MonthStart;", new { T = t, MonthStart = monthStart });

        // Finances
        kpis.MonthFuelExpense = conn.ExecuteScalar<decimal>("SELECT COALESCE(SUM(total_amount), 0) FROM fleet_fuel_transactions WHERE tenant_id = @T AND transaction_date >= @MonthStart;", new { T = t, MonthStart = monthStart });
        // Maintenance cost is attributed to the month the record was created (created_at), not to
        // when the work was scheduled or done.
        kpis.MonthMaintenanceExpense = conn.ExecuteScalar<decimal>("SELECT COALESCE(SUM(parts_cost + labor_cost), 0) FROM fleet_maintenances WHERE tenant_id = @T AND created_at >= @MonthStart;", new { T = t, MonthStart = monthStart });
        var monthOtherExpense = conn.ExecuteScalar<decimal>("SELECT COALESCE(SUM(amount), 0) FROM fleet_expenses WHERE tenant_id = @T AND expense_date >= @MonthStart AND category NOT IN ('Carburant', 'Maintenance');", new { T = t, MonthStart = monthStart });
        // The total is fuel plus maintenance plus other expenses. For example, 1200 + 800 + 300 =
        // 2300. The other-expense figure is not stored separately on the KPI object.
        kpis.MonthTotalFleetCost = kpis.MonthFuelExpense + kpis.MonthMaintenanceExpense + monthOtherExpense;

        // Revenue sums transport_revenue over missions dated from the first of the month.
        kpis.MonthDeliveryRevenue = conn.ExecuteScalar<decimal>("SELECT COALESCE(SUM(transport_revenue), 0) FROM fleet_missions WHERE tenant_id = @T AND mission_date >= @MonthStart;", new { T = t, MonthStart = monthStart });

        // Alert Stats
        kpis.ActiveAlertsCount = conn.ExecuteScalar<int>("SELECT COUNT(*) FROM fleet_alerts WHERE tenant_id = @T AND is_acknowledged = 0;", new { T = t });

        return kpis;
    }

    /// <summary>
    /// Returns ready-to-display strings, not entities, with one line per hit across vehicles,
    /// drivers, missions and deliveries.
    /// </summary>
    public List<string> UniversalSearch(Guid tenantId, string query)
    {
        var results = new List<string>();
        // A null, empty or whitespace query returns the empty list before any connection is
        // opened.
        if (string.IsNullOrWhiteSpace(query)) return results;

        using var conn = CreateConnection();
        // The trimmed query is wrapped in % so LIKE matches anywhere in a column. For example, "
        // AB12 " becomes "%AB12%". A % or _ typed by the user also acts as a wildcard, and
        // SQLite's LIKE ignores case for ASCII letters.
        var p = $"%{query.Trim()}%";
        var t = tenantId.ToString();

        // Search Vehicles
        var vehicles = conn.Query<FleetVehicle>(@"
                SELECT internal_code as InternalCode, registration_number as RegistrationNumber, brand as Brand, model as Model 
                FROM fleet_vehicles WHERE tenant_id = @T AND (internal_code LIKE @Q OR registration_number LIKE @Q OR brand LIKE @Q OR model LIKE @Q) LIMIT 3;", new { T = t, Q = p });
        // Each category is capped at three rows. The result therefore holds at most twelve lines,
        // always in the order vehicles, drivers, missions, deliveries.
        foreach (var v in vehicles) results.Add($"🚗 Véhicule: {v.InternalCode} - {v.RegistrationNumber} ({v.Brand} {v.Model})");

        // Search Drivers
        var drivers = conn.Query<FleetDriver>(@"
                SELECT matricule as Matricule, first_name as FirstName, last_name as LastName, phone as Phone 
                FROM fleet_drivers WHERE tenant_id = @T AND (matricule LIKE @Q OR first_name LIKE @Q OR last_name LIKE @Q OR phone LIKE @Q) LIMIT 3;", new { T = t, Q = p });
        // FullName is not a selected column; it is read from the model, which receives only
        // FirstName and LastName here.
        foreach (var d in drivers) results.Add($"👤 Chauffeur: {d.Matricule} - {d.FullName} ({d.Phone})");

        // Search Missions
        var missions = conn.Query<FleetMission>(@"
                SELECT mission_number as MissionNumber, destination as Destination, status as Status 
                FROM fleet_missions WHERE tenant_id = @T AND (mission_number LIKE @Q OR destination LIKE @Q) LIMIT 3;", new { T = t, Q = p });
        foreach (var m in missions) results.Add($"📋 Mission: {m.MissionNumber} -> {m.Destination} [{m.Status}]");

        // Search Deliveries
        var deliveries = conn.Query<FleetMissionStop>(@"
                SELECT s.customer_name as CustomerName, s.order_number as OrderNumber, s.delivery_number as DeliveryNumber, s.status as Status 
                FROM fleet_mission_stops s 
                INNER JOIN fleet_missions m ON s.mission_id = m.id 
                WHERE m.tenant_id = @T AND (s.customer_name LIKE @Q OR s.order_number LIKE @Q OR s.delivery_number LIKE @Q) LIMIT 3;", new { T = t, Q = p });
        // Stops have no tenant column in this query, so tenant scoping comes from the joined
        // parent mission.
        foreach (var dStop in deliveries) results.Add($"📦 Livraison: {dStop.DeliveryNumber} - Client: {dStop.CustomerName} (CMD: {dStop.OrderNumber}) [{dStop.Status}]");

        return results;
    }

    // ============================================================
    // ARCHIVE & RESTORATION
    // ============================================================
    public void ArchiveVehicle(Guid id, string reason, string user = "ADMIN")
    {
        // An unknown id updates zero rows with no error, and the audit entry below is still
        // written.
        using var conn = CreateConnection();
        var sql = @"UPDATE fleet_vehicles 
                       SET status = 'ARCHIVE', archived_at = @ArchivedAt, archive_reason = @Reason, updated_at = @UpdatedAt 
                       WHERE id = @Id;";
        conn.Execute(sql, new
        {
            Id = id.ToString(),
            ArchivedAt = DateTime.UtcNow.ToString("o"),
            Reason = reason,
            UpdatedAt = DateTime.UtcNow.ToString("o")
        });

        // The method receives no tenant, so the audit entry records Guid.Empty as its tenant id.
        InsertAuditLog(new FleetAuditLog
        {
            TenantId = Guid.Empty,
            EntityType = "VEHICLE",
            EntityId = id,
            Action = "ARCHIVAGE",
            Description = $"Véhicule archivé. Motif: {reason}",
            PerformedBy = user
        });
    }

    public void UnarchiveVehicle(Guid id, string user = "ADMIN")
    {
        // Restoring always sets status to 'DISPONIBLE', whatever the status was before archiving,
        // and clears both archive fields.
        using var conn = CreateConnection();
        var sql = @"UPDATE fleet_vehicles 
                       SET status = 'DISPONIBLE', archived_at = NULL, archive_reason = NULL, updated_at = @UpdatedAt 
                       WHERE id = @Id;";
        conn.Execute(sql, new { Id = id.ToString(), UpdatedAt = DateTime.UtcNow.ToString("o") });

        // Like archiving, this audit entry carries Guid.Empty as tenant. It is written even when
        // no row matched the id.
        InsertAuditLog(new FleetAuditLog
        {
            TenantId = Guid.Empty,
            EntityType = "VEHICLE",
            EntityId = id,
            Action = "RESTAURATION",
            Description = $"Véhicule réactivé depuis les archives",
            PerformedBy = user
        });
    }

    // ============================================================
    // VEHICLE EVALUATION & HEALTH
    // ============================================================
    public void InsertVehicleEvaluation(FleetVehicleEvaluation eval)
    {
        // Runs three steps in order: insert the evaluation row, copy its results onto the vehicle,
        // then log the action.
        using var conn = CreateConnection();
        var sql = @"
                INSERT INTO fleet_vehicle_evaluations (
                    id, tenant_id, vehicle_id, vehicle_registration, evaluation_date, mileage_at_evaluation,
                    general_state_score, mechanical_score, bodywork_score, tires_score, estimated_market_value,
                    global_score, score_category, evaluator_name, notes, created_at
                ) VALUES (
                    @Id, @TenantId, @VehicleId, @VehicleRegistration, @EvaluationDate, @MileageAtEvaluation,
                    @GeneralStateScore, @MechanicalScore, @BodyworkScore, @TiresScore, @EstimatedMarketValue,
                    @GlobalScore, @ScoreCategory, @EvaluatorName, @Notes, @CreatedAt
                );";
        // Guids and dates are sent as strings in the stored text form. Scores and the market value
        // are passed unchanged.
        conn.Execute(sql, new
        {
            Id = eval.Id.ToString(),
            TenantId = eval.TenantId.ToString(),
            VehicleId = eval.VehicleId.ToString(),
            VehicleRegistration = eval.VehicleRegistration,
            EvaluationDate = eval.EvaluationDate.ToString("o"),
            MileageAtEvaluation = eval.MileageAtEvaluation,
            GeneralStateScore = eval.GeneralStateScore,
            MechanicalScore = eval.MechanicalScore,
            BodyworkScore = eval.BodyworkScore,
            TiresScore = eval.TiresScore,
            EstimatedMarketValue = eval.EstimatedMarketValue,
            GlobalScore = eval.GlobalScore,
            ScoreCategory = eval.ScoreCategory,
            EvaluatorName = eval.EvaluatorName,
            Notes = eval.Notes,
            CreatedAt = eval.CreatedAt.ToString("o")
        });

        // Mettre à jour l'état du véhicule principal
        var vehicleUpdate = @"
                UPDATE fleet_vehicles 
                SET health_score = @Score, score_category = @Category, current_estimated_value = @Val, updated_at = @Now
                WHERE id = @Vid;";
        // The vehicle row takes the values of the evaluation just inserted. A back-dated
        // evaluation therefore still overwrites a newer one's score, category and value.
        conn.Execute(vehicleUpdate, new
        {
            Score = eval.GlobalScore,
            Category = eval.ScoreCategory,
            Val = eval.EstimatedMarketValue,
            Now = DateTime.UtcNow.ToString("o"),
            Vid = eval.VehicleId.ToString()
        });

        // The value is formatted with N2 under the current culture, giving two decimals and group
        // separators. The evaluator is recorded as the person who performed the action.
        InsertAuditLog(new FleetAuditLog
        {
            TenantId = eval.TenantId,
            EntityType = "VEHICLE",
            EntityId = eval.VehicleId,
            EntityReference = eval.VehicleRegistration,
            Action = "EVALUATION",
            Description = $"Évaluation enregistrée : Score {eval.GlobalScore}/100 ({eval.ScoreCategory}), Valeur: {eval.EstimatedMarketValue:N2} DT",
            PerformedBy = eval.EvaluatorName
        });
    }

    public List<FleetVehicleEvaluation> GetVehicleEvaluations(Guid vehicleId)
    {
        // Returns every evaluation of the vehicle, newest evaluation_date first, with no tenant
        // filter.
        using var conn = CreateConnection();
        var sql = @"
                SELECT 
                    id as Id, tenant_id as TenantId, vehicle_id as VehicleId, vehicle_registration as VehicleRegistration,
                    evaluation_date as EvaluationDate, mileage_at_evaluation as MileageAtEvaluation,
                    general_state_score as GeneralStateScore, mechanical_score as MechanicalScore,
                    bodywork_score as BodyworkScore, tires_score as TiresScore,
                    estimated_market_value as EstimatedMarketValue, global_score as GlobalScore,
                    score_category as ScoreCategory, evaluator_name as EvaluatorName,
                    notes as Notes, created_at as CreatedAt
                FROM fleet_vehicle_evaluations
                WHERE vehicle_id = @V
                ORDER BY evaluation_date DESC;";
        // The "o" strings sort by time as text only while they share the same offset form.
        return conn.Query<FleetVehicleEvaluation>(sql, new { V = vehicleId.ToString() }).ToList();
    }

    // ============================================================
    // AUDIT & FORENSICS LOGS
    // ============================================================
    public void InsertAuditLog(FleetAuditLog log)
    {
        // Id and Timestamp are taken from the log object as given. This method does not generate
        // them.
        using var conn = CreateConnection();
        var sql = @"
                INSERT INTO fleet_audit_logs (
                    id, tenant_id, entity_type, entity_id, entity_reference, action, description, performed_by, timestamp, details_json
                ) VALUES (
                    @Id, @TenantId, @EntityType, @EntityId, @EntityReference, @Action, @Description, @PerformedBy, @Timestamp, @DetailsJson
                );";
        // Null EntityReference or DetailsJson values are sent by Dapper as database NULL.
        conn.Execute(sql, new
        {
            Id = log.Id.ToString(),
            TenantId = log.TenantId.ToString(),
            EntityType = log.EntityType,
            EntityId = log.EntityId.ToString(),
            EntityReference = log.EntityReference,
            Action = log.Action,
            Description = log.Description,
            PerformedBy = log.PerformedBy,
            Timestamp = log.Timestamp.ToString("o"),
            DetailsJson = log.DetailsJson
        });
    }

    /// <summary>
    /// Both filters are optional, and there is no tenant filter, so with no arguments this returns
    /// the latest entries across all tenants.
    /// </summary>
    public List<FleetAuditLog> GetAuditLogs(Guid? entityId = null, string? entityType = null, int limit = 50)
    {
        using var conn = CreateConnection();
        // WHERE 1=1 lets each optional condition below be appended with a plain AND.
        var sql = @"
                SELECT 
                    id as Id, tenant_id as TenantId, entity_type as EntityType, entity_id as EntityId,
                    entity_reference as EntityReference, action as Action, description as Description,
                    performed_by as PerformedBy, timestamp as Timestamp, details_json as DetailsJson
                FROM fleet_audit_logs
                WHERE 1=1";
        if (entityId.HasValue) sql += " AND entity_id = @Eid";
        if (!string.IsNullOrWhiteSpace(entityType)) sql += " AND entity_type = @Etype";
        // limit is an int, so it is rendered as a number; the default gives "LIMIT 50". In SQLite,
        // a negative LIMIT returns all rows.
        sql += $" ORDER BY timestamp DESC LIMIT {limit};";

        // Both parameters are always supplied. When a filter was not appended, its parameter is
        // simply not referenced by the SQL.
        return conn.Query<FleetAuditLog>(sql, new
        {
            Eid = entityId?.ToString(),
            Etype = entityType
        }).ToList();
    }
}
