/*
 * Stores one tenant's cost center with a short code, a name, an optional region and description,
 * and an active flag that starts true.
 */
using System;

namespace BravoLia.Core.Models
{
    public class FleetCostCenter
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public Guid TenantId { get; set; }

        public string Code { get; set; } = string.Empty; // ex: TNR-01
        public string Name { get; set; } = string.Empty; // ex: Centre Tunis
        public string? Region { get; set; }
        public string? Description { get; set; }
        public bool IsActive { get; set; } = true;
    }
}
