/*
 * Exercises FleetService end to end over a test database: vehicles, drivers, missions, fuel,
 * maintenance, tyres, documents, expenses, incidents, checks, alerts, KPIs and per-vehicle
 * summaries. Every test builds the service with Fleet, which wires it to the fleet, cash movement
 * and delivery repositories of the same database. Costs recorded through missions, fuel and
 * maintenance become expense rows, and the KPIs and summaries then add them up. Because the KPIs
 * are compared against a snapshot taken first, the checks hold whatever fleet data the database
 * starts with.
 */
using BravoLia.Application.Fleet;
using BravoLia.Core.Models;
using BravoLia.Persistence;
using BravoLia.Persistence.Repositories;
using Xunit;

namespace BravoLia.Tests;

/// <summary>Fleet (the MainWindow.Fleet* files → FleetService over FleetRepository).</summary>
public class FleetJobTests
{
    static readonly Guid TenantId = Guid.Parse("11111111-1111-1111-1111-111111111111");

    // App.ConfigureServices: FleetService(FleetRepository, CashMovementRepository, DeliveryRepository).
    static FleetService Fleet(SqliteDatabaseContext db) => new(new FleetRepository(db), new CashMovementRepository(db), new DeliveryRepository(db));

    /// <summary>
    /// The internal code takes the plate's first four characters, so "9001 TUN 245" gives "V-9001";
    /// every vehicle starts at an odometer of 10 000 with an 80-litre tank.
    /// </summary>
    static FleetVehicle NewVehicle(string plate) => new()
    {
        TenantId = TenantId, InternalCode = "V-" + plate[..4], RegistrationNumber = plate, Brand = "Renault", Model = "Master",
        CurrentMileage = 10000m, TankCapacityLiters = 80m, InsuranceExpiryDate = DateTime.UtcNow.AddYears(1), TechnicalInspectionExpiryDate = DateTime.UtcNow.AddMonths(6)
    };

    static FleetDriver NewDriver() => new()
    {
        TenantId = TenantId, Matricule = "CH-900", FirstName = "Karim", LastName = "Jlassi", Phone = "+216 20 000 000",
        LicenseNumber = "TN-123456", LicenseExpiryDate = DateTime.UtcNow.AddYears(2)
    };

    [Fact]
    public void Vehicle_driver_mission_and_operations_add_up_in_the_KPIs_and_360_view()
    {
        using var t = new TestDatabase();
        var fleet = Fleet(t.Db);
        // KPIs are taken before anything is added, so the checks below look only at the
        // differences.
        var kpiBefore = fleet.GetFleetKpis(TenantId);

        var v = NewVehicle("9001 TUN 245");
        Assert.True(fleet.SaveVehicle(v).Success);
        var d = NewDriver();
        Assert.True(fleet.SaveDriver(d).Success);

        // MainWindow.FleetMissionsAndFuel BtnSaveMission: planned, then closed with its route expenses (MainWindow.xaml.Fleet).
        var mission = new FleetMission { TenantId = TenantId, Destination = "Sfax", ScheduledDeparture = DateTime.UtcNow.AddHours(1), ScheduledReturn = DateTime.UtcNow.AddHours(5),
            VehicleId = v.Id, DriverId = d.Id, StartMileage = 10000m, TransportRevenue = 300m, Status = "PLANIFIEE" };
        var planned = fleet.CreateOrUpdateMission(mission);
        Assert.True(planned.success, planned.message);
        // Saving a mission assigns it a number that contains at least one digit.
        Assert.Matches(@"\d", mission.MissionNumber);
        // The mission closes at 10 350 after starting at 10 000, which gives an actual distance of
        // 350 km, moves the vehicle's odometer to 10 350 and records the 12.5 toll as an expense.
        var closed = fleet.CompleteMissionWithExpenses(TenantId, mission.Id, 10350m, DateTime.UtcNow,
            new List<(string Category, decimal Amount, string Notes, string PaymentMethod, string SupplierName)> { ("Péage", 12.5m, "Autoroute", "Espèces", "Tunisie Autoroutes") });
        Assert.True(closed.success, closed.message);
        var done = fleet.GetMissionById(mission.Id);
        Assert.Equal("TERMINEE", done.Status);
        Assert.Equal(350m, done.ActualDistanceKm);
        Assert.Equal(10350m, fleet.GetVehicleById(v.Id).CurrentMileage);
        // A mission already closed cannot be closed again.
        Assert.False(fleet.CompleteMissionWithExpenses(TenantId, mission.Id, 10350m, DateTime.UtcNow,
            new List<(string Category, decimal Amount, string Notes, string PaymentMethod, string SupplierName)> { ("Péage", 12.5m, "Autoroute", "Espèces", "Tunisie Autoroutes") }).success);

        // Fuel (MainWindow.FleetMissionsAndFuel), maintenance and tyre (MainWindow.FleetMaintenanceAndTires), expense, incident and check (MainWindow.Fleet).
        var fuel = fleet.RecordFuelTransaction(new FleetFuelTransaction { TenantId = TenantId, VehicleId = v.Id, StationName = "Agil", QuantityLiters = 40m, PricePerLiter = 2.5m, MileageAtFill = 10750m });
        Assert.True(fuel.success, fuel.message);
        Assert.True(fleet.SaveMaintenance(new FleetMaintenance { TenantId = TenantId, VehicleId = v.Id, Description = "Vidange", Status = "TERMINEE", PartsCost = 80m, LaborCost = 40m, CompletedMileage = 10800m, CompletedDate = DateTime.UtcNow }).Success);
        var tire = new FleetTire { TenantId = TenantId, VehicleId = v.Id, Brand = "Michelin", Position = "Avant gauche", MountMileage = 10000m, Cost = 250m };
        Assert.True(fleet.SaveTire(tire).Success);
        Assert.Single(fleet.GetTires(TenantId, v.Id, "EN_SERVICE"));
        // Dismounting takes the tyre out of the EN_SERVICE list and stores the dismount mileage on
        // it.
        Assert.True(fleet.DismountTire(tire.Id, 10800m, DateTime.UtcNow, "RECHANGE", "Usure").Success);
        Assert.Empty(fleet.GetTires(TenantId, v.Id, "EN_SERVICE"));
        Assert.Equal(10800m, fleet.GetTireById(tire.Id).DismountMileage);
        fleet.SaveDocument(new FleetDocument { TenantId = TenantId, VehicleId = v.Id, VehicleRegistration = v.RegistrationNumber, DocumentType = "Assurance", DocumentNumber = "POL-77", ExpiryDate = DateTime.UtcNow.AddDays(300) });
        fleet.SaveExpense(new FleetExpense { TenantId = TenantId, VehicleId = v.Id, Category = "Lavage", Amount = 15m });
        fleet.SaveIncident(new FleetIncident { TenantId = TenantId, VehicleId = v.Id, VehicleRegistration = v.RegistrationNumber, IncidentType = "Panne", Description = "Batterie", EstimatedCost = 90m });
        fleet.SaveVehicleCheck(new FleetVehicleCheck { TenantId = TenantId, VehicleId = v.Id, VehicleRegistration = v.RegistrationNumber, DriverId = d.Id, DriverName = d.FullName, OdometerReading = 10800m, TiresOk = false, Passed = false });

        Assert.Equal("POL-77", Assert.Single(fleet.GetDocuments(TenantId, v.Id)).DocumentNumber);
        // MainWindow.xaml.Fleet BtnSaveScannedDoc_Click: analysed, stored under the session's tenant, then listed.
        var scanned = fleet.AnalyzeAndDetectDocument("assurance_star.pdf", "Attestation assurance", 420m);
        // The analyzer returns a document with no tenant, so the caller sets it before inserting
        // it straight through the repository.
        scanned.TenantId = TenantId;
        new FleetRepository(t.Db).InsertDocument(scanned);
        Assert.Contains(fleet.GetDocuments(TenantId), doc => doc.Id == scanned.Id && doc.DocumentType == "Assurance");
        // Detection works on the file name as well: a name containing "carte grise" gives the type
        // Carte grise.
        Assert.Equal("Carte grise", fleet.AnalyzeAndDetectDocument("carte grise.jpg").DocumentType);
        var expenses = fleet.GetExpenses(TenantId, v.Id);
        Assert.Equal(new[] { "Carburant", "Lavage", "Maintenance", "Péage" }, expenses.Select(e => e.Category).OrderBy(c => c));
        // The expense categories come from each operation: fuel (100), maintenance (120), the
        // washing entry (15) and the mission toll (12.5).
        Assert.Equal(100m, expenses.Single(e => e.Category == "Carburant").Amount);
        Assert.Equal("Batterie", Assert.Single(fleet.GetIncidents(TenantId, v.Id)).Description);
        Assert.False(Assert.Single(fleet.GetVehicleChecks(v.Id)).Passed);

        var kpi = fleet.GetFleetKpis(TenantId);
        Assert.Equal(kpiBefore.TotalVehicles + 1, kpi.TotalVehicles);
        Assert.Equal(kpiBefore.ActiveDrivers + 1, kpi.ActiveDrivers);
        Assert.Equal(kpiBefore.MonthFuelLiters + 40m, kpi.MonthFuelLiters);
        Assert.Equal(kpiBefore.MonthMileageKm + 350m, kpi.MonthMileageKm);
        // Monthly fleet cost grows by 100 + 120 + 15 + 12.5 = 247.5. The incident's estimated 90
        // is not part of it.
        Assert.Equal(kpiBefore.MonthTotalFleetCost + 100m + 120m + 15m + 12.5m, kpi.MonthTotalFleetCost);
        // The month's cost per delivery is spread over the month's deliveries, not today's.
        Assert.Equal(10m, new FleetKpis { MonthTotalFleetCost = 300m, MonthDeliveries = 30, TodayDeliveries = 2 }.AverageCostPerDelivery);
        // Dashboard analytics over a period count only that period's costs and distance.
        Assert.True(fleet.GetFleetGlobalAnalytics(TenantId).TotalFuelCost >= 100m);
        // A window two to three years ahead contains none of today's records, so all five totals
        // must be zero.
        var period = fleet.GetFleetGlobalAnalytics(TenantId, DateTime.UtcNow.AddYears(2), DateTime.UtcNow.AddYears(3));
        Assert.Equal((0m, 0m, 0m, 0m, 0m), (period.TotalFuelCost, period.TotalMaintenanceCost, period.TotalTireCost, period.TotalOtherExpenses, period.TotalRevenue));

        var v360 = fleet.GetVehicle360(v.Id);
        Assert.Equal(1, v360.MissionsCount);
        Assert.Equal(350m, v360.TotalDistanceKm);
        Assert.Equal(300m, v360.TotalRevenue);
        Assert.Equal(100m, v360.TotalFuelCost);
        Assert.Equal(120m, v360.TotalMaintenanceCost);
        // Other expenses are the washing 15 plus the toll 12.5 = 27.5. Only the POL-77 document
        // counts, since the scanned document has no vehicle.
        Assert.Equal(27.5m, v360.TotalOtherExpenses);
        Assert.Equal(1, v360.IncidentsCount);
        Assert.Single(v360.Documents);
        var detailed = fleet.GetVehicle360Detailed(v.Id);
        // 220 equals fuel 100 plus maintenance 120.
        Assert.Equal(220m, detailed.TotalSpentAllTime);
        Assert.Single(detailed.Documents);

        // MainWindow.FleetMaintenanceAndTires BtnSaveFleetMaintenance_Click: saved, then closed with the next one planned; one expense of its cost.
        var before = fleet.GetExpenses(TenantId, v.Id).Select(e => e.Id).ToList();
        var monthCostBefore = fleet.GetFleetKpis(TenantId).MonthTotalFleetCost;
        var brakes = new FleetMaintenance { Id = Guid.NewGuid(), TenantId = TenantId, VehicleId = v.Id, Description = "Freins", PartsCost = 130m, LaborCost = 50m, CompletedMileage = 10900m, CompletedDate = DateTime.UtcNow };
        Assert.True(fleet.SaveMaintenance(brakes).Success);
        // Closing the maintenance posts one expense of parts 130 plus labour 50 = 180, and the
        // monthly cost goes up by that amount.
        Assert.NotNull(fleet.CompleteMaintenanceAndScheduleNext(brakes.Id, 10900m, DateTime.UtcNow, 130m, 50m, "Clôturé via saisie de maintenance : Freins"));
        Assert.Equal("TERMINEE", fleet.GetMaintenances(TenantId).Single(m => m.Id == brakes.Id).Status);
        Assert.Equal(180m, Assert.Single(fleet.GetExpenses(TenantId, v.Id), e => !before.Contains(e.Id)).Amount);
        Assert.Equal(monthCostBefore + 180m, fleet.GetFleetKpis(TenantId).MonthTotalFleetCost);
        // A closed maintenance saved again (note edited) posts no second expense.
        var expenseCount = fleet.GetExpenses(TenantId, v.Id).Count();
        var oil = fleet.GetMaintenances(TenantId, v.Id).Single(m => m.Description == "Vidange");
        oil.Notes = "Filtre changé";
        // Saving an already closed maintenance again leaves the expense count unchanged, so the
        // close expense is posted only once.
        Assert.True(fleet.SaveMaintenance(oil).Success);
        Assert.Equal(expenseCount, fleet.GetExpenses(TenantId, v.Id).Count());

        // A mission without start mileage runs from the vehicle's odometer (10 000 km).
        var v2 = NewVehicle("9004 TUN 245");
        Assert.True(fleet.SaveVehicle(v2).Success);
        var trip = new FleetMission { TenantId = TenantId, Destination = "Bizerte", VehicleId = v2.Id, ScheduledDeparture = DateTime.UtcNow.AddHours(1), ScheduledReturn = DateTime.UtcNow.AddHours(3) };
        Assert.True(fleet.CreateOrUpdateMission(trip).success);
        // The trip has no start mileage, so its distance is measured from the new vehicle's
        // odometer of 10 000: 10 350 − 10 000 = 350.
        Assert.True(fleet.CompleteMissionWithExpenses(TenantId, trip.Id, 10350m, DateTime.UtcNow, new()).success);
        Assert.Equal(350m, fleet.GetMissionById(trip.Id).ActualDistanceKm);

        // GPS settings page: device mappings and webhook secret are kept apart.
        var gps = new FleetGpsApiConfig { TenantId = TenantId, ServerUrl = "https://gps.example.tn", DeviceMappings = "{\"IMEI-1\":\"9001 TUN 245\"}", WebhookSecret = "whsec-77" };
        Assert.True(fleet.SaveGpsApiConfig(gps).Success);
        // The device mappings are read back unchanged after the save, with the webhook secret
        // stored in its own field.
        Assert.Equal("{\"IMEI-1\":\"9001 TUN 245\"}", fleet.GetGpsApiConfig(TenantId).DeviceMappings);
    }

    [Fact]
    public void Scan_raises_alerts_for_documents_near_expiry_and_they_can_be_acknowledged()
    {
        using var t = new TestDatabase();
        var fleet = Fleet(t.Db);
        var v = NewVehicle("9002 TUN 245");
        // Insurance runs out in 10 days and the technical inspection ran out yesterday, so the
        // scan should give one warning and one critical alert for the vehicle.
        v.InsuranceExpiryDate = DateTime.UtcNow.AddDays(10);
        v.TechnicalInspectionExpiryDate = DateTime.UtcNow.AddDays(-1);
        fleet.SaveVehicle(v);
        var d = NewDriver();
        // A licence expiring in 20 days still gives a PERMIS warning.
        d.LicenseExpiryDate = DateTime.UtcNow.AddDays(20);
        fleet.SaveDriver(d);

        fleet.ScanAndGenerateAlerts(TenantId);

        var alerts = fleet.GetAlerts(TenantId);
        var insurance = Assert.Single(alerts, a => a.EntityId == v.Id && a.AlertType == "ASSURANCE");
        Assert.Equal("AVERTISSEMENT", insurance.Severity);
        Assert.Contains("10 jours", insurance.Message);
        Assert.Equal("CRITIQUE", Assert.Single(alerts, a => a.EntityId == v.Id && a.AlertType == "CONTROLE_TECHNIQUE").Severity);
        Assert.Equal("AVERTISSEMENT", Assert.Single(alerts, a => a.EntityId == d.Id && a.AlertType == "PERMIS").Severity);
        // The 360 view shows the vehicle's two alerts, not the driver's licence alert.
        Assert.Equal(2, fleet.GetVehicle360(v.Id).ActiveAlerts.Count);

        int before = fleet.GetFleetKpis(TenantId).ActiveAlertsCount;
        // An acknowledged alert leaves the active list and the KPI count drops by exactly one.
        fleet.AcknowledgeAlert(insurance.Id);
        Assert.DoesNotContain(fleet.GetAlerts(TenantId), a => a.Id == insurance.Id);
        Assert.Equal(before - 1, fleet.GetFleetKpis(TenantId).ActiveAlertsCount);
    }

    [Fact]
    public void Fleet_rules_refuse_bad_input_and_flag_fuel_anomalies()
    {
        using var t = new TestDatabase();
        var fleet = Fleet(t.Db);
        var v = NewVehicle("9003 TUN 245");
        fleet.SaveVehicle(v);
        // A second vehicle with an existing registration number is refused, and so is a driver
        // carrying only names and a phone number.
        Assert.False(fleet.SaveVehicle(new FleetVehicle { TenantId = TenantId, InternalCode = "X", RegistrationNumber = v.RegistrationNumber }).Success);
        Assert.False(fleet.SaveDriver(new FleetDriver { FirstName = "A", LastName = "B", Phone = "1" }).Success);

        var expired = NewDriver();
        expired.LicenseExpiryDate = DateTime.UtcNow.AddDays(-3);
        fleet.SaveDriver(expired);
        // A mission whose driver's licence expired three days ago is refused, and the message
        // contains "expiré".
        var (ok, msg) = fleet.CreateOrUpdateMission(new FleetMission { TenantId = TenantId, Destination = "Sousse", DriverId = expired.Id, VehicleId = v.Id });
        Assert.False(ok);
        Assert.Contains("expiré", msg);

        var first = fleet.CreateOrUpdateMission(new FleetMission { TenantId = TenantId, Destination = "Sousse", VehicleId = v.Id, ScheduledDeparture = DateTime.UtcNow.AddDays(1), ScheduledReturn = DateTime.UtcNow.AddDays(1).AddHours(4) });
        Assert.True(first.success, first.message);
        // The second mission runs from hour 1 to hour 2 of the first one's 4-hour slot on the same
        // vehicle, so it is refused as a conflict.
        var clash = fleet.CreateOrUpdateMission(new FleetMission { TenantId = TenantId, Destination = "Nabeul", VehicleId = v.Id, ScheduledDeparture = DateTime.UtcNow.AddDays(1).AddHours(1), ScheduledReturn = DateTime.UtcNow.AddDays(1).AddHours(2) });
        Assert.False(clash.success);
        Assert.Contains("Conflit", clash.message);

        // A fill of zero litres is refused.
        Assert.False(fleet.RecordFuelTransaction(new FleetFuelTransaction { TenantId = TenantId, VehicleId = v.Id, QuantityLiters = 0 }).success);
        // 120 litres is more than the 80-litre tank and 9 000 is below the 10 000 odometer; the
        // fill is still saved, with its total worked out as 120 × 2 = 240, but it is marked as an
        // anomaly and raises a CARBURANT alert.
        var anomaly = fleet.RecordFuelTransaction(new FleetFuelTransaction { TenantId = TenantId, VehicleId = v.Id, QuantityLiters = 120m, PricePerLiter = 2m, MileageAtFill = 9000m });
        Assert.True(anomaly.success);
        var tx = Assert.Single(fleet.GetFuelTransactions(TenantId, v.Id));
        Assert.True(tx.IsAnomaly);
        Assert.Equal(240m, tx.TotalAmount);
        Assert.Contains(fleet.GetAlerts(TenantId), a => a.EntityId == v.Id && a.AlertType == "CARBURANT");
    }
}
