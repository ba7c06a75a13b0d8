/*
 * Records one audit entry: what action was done on which entity of a tenant, by whom and when,
 * with a readable description and optional details.
 */
using System;

namespace BravoLia.Core.Models
{
    public class FleetAuditLog
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public Guid TenantId { get; set; }

        public string EntityType { get; set; } = "VEHICLE"; // VEHICLE, MISSION, MAINTENANCE, FUEL, etc
        public Guid EntityId { get; set; }
        public string EntityReference { get; set; } = string.Empty;

        public string Action { get; set; } = "MODIFICATION"; // CREATION, MODIFICATION, SUPPRESSION, STATUT_CHANGE, APPROBATION
        public string Description { get; set; } = string.Empty;
        /// <summary>
        /// Null when an entry has no structured details; the class stores the text as is and does
        /// not parse it.
        /// </summary>
        public string? DetailsJson { get; set; }

        public string PerformedBy { get; set; } = "ADMIN";
        public DateTime Timestamp { get; set; } = DateTime.UtcNow;
    }
}
