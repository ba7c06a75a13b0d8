/*
 * Describes one incident on a vehicle, such as an accident, breakdown or theft. It holds the
 * severity, place, costs, insurance claim state and resolution status, all stored as free-form
 * strings.
 */
using System;

namespace BravoLia.Core.Models
{
    public class FleetIncident
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public Guid TenantId { get; set; }

        /// <summary>
        /// The vehicle link is required because it is a non-nullable Guid; the driver and mission
        /// links are optional and stay null when unknown.
        /// </summary>
        public Guid VehicleId { get; set; }
        public string VehicleRegistration { get; set; } = string.Empty;

        public Guid? DriverId { get; set; }
        public string? DriverName { get; set; }

        public Guid? MissionId { get; set; }
        public string? MissionNumber { get; set; }

        public string IncidentType { get; set; } = "Accident"; // Accident, Panne, Pneu_crevé, Infraction, Vol, Problème_carte_carburant, Retard_client, Non_conformité, Autre
        public string Severity { get; set; } = "Moyenne"; // Faible, Moyenne, Grave, Critique
        public DateTime IncidentDate { get; set; } = DateTime.UtcNow;
        public string Location { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;

        public decimal EstimatedCost { get; set; } = 0m;
        /// <summary>
        /// Estimated and actual cost are independent: nothing here copies one into the other, and
        /// both start at 0.
        /// </summary>
        public decimal ActualCost { get; set; } = 0m;

        public string InsuranceStatus { get; set; } = "EN_COURS"; // EN_COURS, OUVERTE, CLOTURÉE
        public string? InsuranceClaimNumber { get; set; }

        public string? PhotoPath { get; set; }
        public string? Notes { get; set; }
        public string Status { get; set; } = "DECLARE"; // DECLARE, EN_RESOLUTION, RESOLU, ANNULE

        public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    }
}
