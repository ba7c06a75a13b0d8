/*
 * Stores one condition assessment of a vehicle: four sub-scores, a global score and category, the
 * mileage at that time and an estimated market value.
 */
using System;

namespace BravoLia.Core.Models
{
    public class FleetVehicleEvaluation
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public Guid TenantId { get; set; }

        public Guid VehicleId { get; set; }
        public string VehicleRegistration { get; set; } = string.Empty;
        public DateTime EvaluationDate { get; set; } = DateTime.UtcNow;

        public int GeneralStateScore { get; set; } = 80;
        public int MechanicalScore { get; set; } = 80;
        public int BodyworkScore { get; set; } = 80;
        public int TiresScore { get; set; } = 80;
        /// <summary>
        /// Stored separately from the four sub-scores; this class does not average them or compute
        /// it in any other way.
        /// </summary>
        public int GlobalScore { get; set; } = 80;
        public string ScoreCategory { get; set; } = "BON";

        public decimal MileageAtEvaluation { get; set; } = 0m;
        public decimal EstimatedMarketValue { get; set; } = 0m;

        public string EvaluatorName { get; set; } = "Responsable Flotte";
        public string? Notes { get; set; }
        public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    }
}
