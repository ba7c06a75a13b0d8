/*
 * Defines two read models for vehicle screens: a full snapshot of one vehicle with lists and
 * spending totals, and a flat dashboard row per vehicle with mileage, maintenance, tire,
 * inspection and insurance columns. Each status column pairs a badge text with a hex color. Every
 * pair starts at the green 🟢 badge with color #10B981 until a caller fills it.
 */
using System;
using System.Collections.Generic;

namespace BravoLia.Core.Models
{
    public class FleetVehicle360Dto
    {
        public FleetVehicle Vehicle { get; set; } = new FleetVehicle();

        // Live Activity
        public List<FleetMission> RecentMissions { get; set; } = new List<FleetMission>();
        public List<FleetMaintenance> UpcomingMaintenances { get; set; } = new List<FleetMaintenance>();
        public List<FleetMaintenance> CompletedMaintenances { get; set; } = new List<FleetMaintenance>();
        public List<FleetTire> MountedTires { get; set; } = new List<FleetTire>();
        public List<FleetFuelTransaction> FuelTransactions { get; set; } = new List<FleetFuelTransaction>();
        public List<FleetDocument> Documents { get; set; } = new List<FleetDocument>();
        public List<FleetVehicleMileageHistory> MileageAudits { get; set; } = new List<FleetVehicleMileageHistory>();
        public List<string> CriticalAlerts { get; set; } = new List<string>();

        // Aggregations
        public decimal TotalSpentAllTime { get; set; }
        public decimal TotalFuelSpent { get; set; }
        public decimal TotalMaintenanceSpent { get; set; }
        public decimal TotalTiresSpent { get; set; }
        /// <summary>
        /// Stored rather than computed, unlike FleetVehicle360.CostPerKm, so it stays 0 unless the
        /// caller sets it.
        /// </summary>
        public decimal CostPerKm { get; set; }
        public int ActiveAlertsCount { get; set; }
    }

    /// <summary>
    /// One dashboard row per vehicle. Every figure is a plain settable value, so remaining km and
    /// days are whatever the caller computed, and nothing here stops them from being negative.
    /// </summary>
    public class FleetVehicleDashboardRow
    {
        public Guid VehicleId { get; set; }
        public string InternalCode { get; set; } = string.Empty;
        public string RegistrationNumber { get; set; } = string.Empty;
        public string BrandModel { get; set; } = string.Empty;
        /// <summary>
        /// Shows "Non assigné" until a driver name is set.
        /// </summary>
        public string DriverName { get; set; } = "Non assigné";
        public decimal CurrentMileage { get; set; }
        public decimal DailyAverageKm { get; set; }

        // Maintenance Matrix
        public decimal TargetMaintenanceMileage { get; set; }
        public decimal RemainingMaintenanceKm { get; set; }
        public DateTime? TargetMaintenanceDate { get; set; }
        public int RemainingMaintenanceDays { get; set; }
        public string MaintenanceStatusBadge { get; set; } = "🟢 À jour";
        public string MaintenanceStatusColor { get; set; } = "#10B981";

        // Tires
        public decimal TiresMaxUsageKm { get; set; }
        public string TiresStatusBadge { get; set; } = "🟢 Bon";
        public string TiresStatusColor { get; set; } = "#10B981";

        // Control Technique
        public DateTime? TechnicalInspectionDate { get; set; }
        public string TechnicalInspectionBadge { get; set; } = "🟢 À jour";
        public string TechnicalInspectionColor { get; set; } = "#10B981";

        // Insurance
        public DateTime? InsuranceDate { get; set; }
        public string InsuranceBadge { get; set; } = "🟢 À jour";
        public string InsuranceColor { get; set; } = "#10B981";

        // Global State Alert
        public string GlobalAlertBadge { get; set; } = "🟢 Normal";
        public string GlobalAlertColor { get; set; } = "#10B981";

        /// <summary>
        /// Example: code V-01, registration AB-123, mileage 125000 and the default badge give "V-01
        /// (AB-123) : 125,000 km | 🟢 À jour", with N0 grouping by the current culture.
        /// </summary>
        public string DisplaySummary => $"{InternalCode} ({RegistrationNumber}) : {CurrentMileage:N0} km | {MaintenanceStatusBadge}";
    }
}
