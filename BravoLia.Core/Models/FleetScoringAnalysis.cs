using System;
using System.Collections.Generic;

namespace BravoLia.Core.Models
{
    /// <summary>
    /// Cost and score analysis of one vehicle compared with the fleet. Every value is filled by the
    /// caller.
    /// </summary>
    public class FleetScoringAnalysis
    {
        public Guid VehicleId { get; set; }
        public string VehicleRegistration { get; set; } = string.Empty;

        // Total Cost of Ownership (TCO) Dashboard
        public decimal TotalCostOfOwnership { get; set; } = 0m;
        public decimal VehicleCostPerKm { get; set; } = 0m;
        public decimal FleetAverageCostPerKm { get; set; } = 0m;
        /// <summary>
        /// This is a percentage gap between the vehicle cost per km and the fleet average, as
        /// computed by the caller.
        /// </summary>
        public decimal PercentageVsAverage { get; set; } = 0m;

        // Maintenance Escalating Spend Trend
        public string MaintenanceCostTrend { get; set; } = "STABLE"; // ASCENDANTE | DESCENDANTE | STABLE

        // Risk & Residual Value Scores
        public int GlobalScore { get; set; } = 80;
        public string ScoreCategory { get; set; } = "BON";

        public List<string> KeyFindings { get; set; } = new List<string>();
    }
}
