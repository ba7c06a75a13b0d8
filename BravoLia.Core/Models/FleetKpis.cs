/*
 * Holds a tenant-wide snapshot for the fleet dashboard: vehicle counts by state, missions and
 * deliveries, mileage, fuel and cost totals. The margin and the unit costs are derived from these
 * values each time they are read.
 */
using System;

namespace BravoLia.Core.Models
{
    public class FleetKpis
    {
        public int TotalVehicles { get; set; }
        public int AvailableVehicles { get; set; }
        public int InMissionVehicles { get; set; }
        public int MaintenanceVehicles { get; set; }
        public int GroundedVehicles { get; set; }
        public int OutOfServiceVehicles { get; set; }
        public int ActiveDrivers { get; set; }

        public int TodayMissions { get; set; }
        public int TodayDeliveries { get; set; }
        public int MonthDeliveries { get; set; }
        public int LateDeliveries { get; set; }

        public decimal TodayMileageKm { get; set; }
        public decimal MonthMileageKm { get; set; }

        public decimal MonthFuelLiters { get; set; }
        public decimal MonthFuelExpense { get; set; }
        public decimal MonthMaintenanceExpense { get; set; }
        public decimal MonthTotalFleetCost { get; set; }

        public decimal MonthDeliveryRevenue { get; set; }
        /// <summary>
        /// Goes negative when the month's fleet cost is higher than its delivery revenue.
        /// </summary>
        public decimal MonthTransportMargin => MonthDeliveryRevenue - MonthTotalFleetCost;

        /// <summary>
        /// A month with no mileage gives 0 instead of dividing by zero; for example, cost 1000 over
        /// 3000 km gives 0.333, rounded to three decimals.
        /// </summary>
        public decimal AverageCostPerKm => MonthMileageKm > 0 ? Math.Round(MonthTotalFleetCost / MonthMileageKm, 3) : 0m;
        /// <summary>
        /// Uses the same zero guard and three-decimal rounding, per delivery instead of per km.
        /// </summary>
        public decimal AverageCostPerDelivery => MonthDeliveries > 0 ? Math.Round(MonthTotalFleetCost / MonthDeliveries, 3) : 0m;

        public int ActiveAlertsCount { get; set; }
    }
}
