/*
 * Gathers everything shown about one vehicle into a single view model: recent missions,
 * maintenances, tires, documents, evaluations, expenses, audit logs, mileage audits and alerts,
 * plus running totals. Whoever fills the object sets the counts and totals. The consumption, cost,
 * margin and cost-per-km figures are derived from those totals on every read. Every list starts as
 * an empty list.
 */
using System;
using System.Collections.Generic;

namespace BravoLia.Core.Models
{
    public class FleetVehicle360
    {
        public FleetVehicle Vehicle { get; set; } = new FleetVehicle();

        // Logistics Activity
        public List<FleetMission> RecentMissions { get; set; } = new List<FleetMission>();
        /// <summary>
        /// Set independently of RecentMissions; nothing keeps this count equal to the list's
        /// length.
        /// </summary>
        public int MissionsCount { get; set; }
        public int DeliveriesCount { get; set; }

        // Maintenance Activity
        public List<FleetMaintenance> PendingMaintenances { get; set; } = new List<FleetMaintenance>();
        public List<FleetMaintenance> CompletedMaintenances { get; set; } = new List<FleetMaintenance>();
        public int MaintenancesCount { get; set; }

        // Fuel Activity
        public int FuelOperationsCount { get; set; }
        public decimal TotalFuelLiters { get; set; }
        public decimal TotalFuelCost { get; set; }

        // Tires
        public List<FleetTire> MountedTires { get; set; } = new List<FleetTire>();

        // Documents Tracking
        public List<FleetDocument> Documents { get; set; } = new List<FleetDocument>();

        // Audit & Score
        public int HealthScore { get; set; } = 85;
        public string ScoreCategory { get; set; } = "BON"; // EXCELLENT | BON | MOYEN | CRITIQUE
        public string ComparativeNotice { get; set; } = string.Empty;
        public List<FleetVehicleEvaluation> RecentEvaluations { get; set; } = new List<FleetVehicleEvaluation>();
        public List<FleetExpense> RecentExpenses { get; set; } = new List<FleetExpense>();
        public List<FleetAuditLog> RecentAuditLogs { get; set; } = new List<FleetAuditLog>();

        // Mileage Audits
        public List<FleetVehicleMileageHistory> MileageAudits { get; set; } = new List<FleetVehicleMileageHistory>();

        // Alerts
        public List<FleetAlert> ActiveAlerts { get; set; } = new List<FleetAlert>();

        // Key Performance Indicators
        public decimal TotalDistanceKm { get; set; }
        /// <summary>
        /// Liters per 100 km: 300 L over 1000 km gives 30.00, rounded to two decimals. A distance
        /// of zero or less gives 0 instead of dividing.
        /// </summary>
        public decimal AverageConsumptionL100Km
        {
            get
            {
                if (TotalDistanceKm <= 0) return 0m;
                return Math.Round((TotalFuelLiters / TotalDistanceKm) * 100m, 2);
            }
        }
        public decimal TotalMaintenanceCost { get; set; }
        public decimal TotalOtherExpenses { get; set; }
        public int ExpensesCount { get; set; }
        public int IncidentsCount { get; set; }
        /// <summary>
        /// Sums fuel, maintenance and other expenses; NetMargin and CostPerKm below both build on
        /// this value.
        /// </summary>
        public decimal TotalCost => TotalFuelCost + TotalMaintenanceCost + TotalOtherExpenses;
        public decimal TotalRevenue { get; set; }
        public decimal NetMargin => TotalRevenue - TotalCost;
        /// <summary>
        /// Rounded to three decimals, and 0 when the distance is not positive; for example, cost
        /// 1500 over 4000 km gives 0.375.
        /// </summary>
        public decimal CostPerKm => TotalDistanceKm > 0 ? Math.Round(TotalCost / TotalDistanceKm, 3) : 0m;

        // Critical alerts
        public List<string> CriticalAlerts { get; set; } = new List<string>();
    }
}
