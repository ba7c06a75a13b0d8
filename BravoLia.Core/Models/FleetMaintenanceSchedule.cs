/*
 * Defines a recurring maintenance rule by distance and by months, each with its own tolerance,
 * plus an estimated cost and a readable summary.
 */
using System;

namespace BravoLia.Core.Models
{
    public class FleetMaintenanceSchedule
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public Guid TenantId { get; set; }

        public string Title { get; set; } = string.Empty; // e.g., "Vidange Moteur & Filtre"
        public string Category { get; set; } = "Vidange"; // Vidange, Pneumatiques, Contrôle Technique, Filtration, Autre

        public decimal IntervalKm { get; set; } = 10000m;
        public int IntervalMonths { get; set; } = 6;

        public decimal ToleranceKm { get; set; } = 500m;
        public int ToleranceDays { get; set; } = 15;

        public decimal EstimatedCost { get; set; } = 150m;
        public bool IsActive { get; set; } = true;
        public DateTime CreatedAt { get; set; } = DateTime.UtcNow;

        /// <summary>
        /// N0 drops decimals and groups thousands by the current culture; the defaults give "Chaque
        /// 10,000 km OU 6 mois (Tolérance ±500 km / 15j)" with that culture's separator.
        /// </summary>
        public string PeriodicRuleSummary => $"Chaque {IntervalKm:N0} km OU {IntervalMonths} mois (Tolérance ±{ToleranceKm:N0} km / {ToleranceDays}j)";
    }
}
