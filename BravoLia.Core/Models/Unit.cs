/*
 * Describes a unit of measure that may be expressed relative to a base unit through BaseUnitId and
 * ConversionRate. A new instance defaults to a piece with rate 1.0 and no decimals.
 */
using System;

namespace BravoLia.Core.Models
{
    public class Unit
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public Guid? TenantId { get; set; }
        public string Code { get; set; } = "u";
        public string Name { get; set; } = "Pièce";
        public string Symbol { get; set; } = "pcs";
        public bool AllowDecimals { get; set; }
        public Guid? BaseUnitId { get; set; }
        public decimal ConversionRate { get; set; } = 1.0m;
        public bool IsActive { get; set; } = true;
        public int ProductCount { get; set; }
    }
}
