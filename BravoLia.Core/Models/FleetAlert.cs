/*
 * Holds one alert for a tenant about a vehicle, driver or GPS unit, with a type, a severity, an
 * optional due date and an acknowledgement flag; the kinds are plain strings, not enums.
 */
using System;

namespace BravoLia.Core.Models
{
    public class FleetAlert
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public Guid TenantId { get; set; }

        public string AlertType { get; set; } = "GENERAL"; // GENERAL, MAINTENANCE, INSURANCE, RETARD
        public string Severity { get; set; } = "AVERTISSEMENT"; // INFO, AVERTISSEMENT, CRITIQUE
        public string EntityType { get; set; } = "VEHICULE"; // VEHICULE, CHAUFFEUR, GPS

        /// <summary>
        /// Read together with EntityType: the same Guid points at a vehicle, a driver or a GPS
        /// record depending on that string.
        /// </summary>
        public Guid EntityId { get; set; }
        public string Title { get; set; } = string.Empty;
        public string Message { get; set; } = string.Empty;
        public DateTime? DueDate { get; set; }
        public bool IsAcknowledged { get; set; } = false;
        public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    }
}
