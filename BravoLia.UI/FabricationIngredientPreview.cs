/*
 * Holds one ingredient's requirement for a fabrication preview, and derives its line cost and a
 * sufficiency status, with display text and colour, from the stored quantity, stock and unit cost.
 */
using System;

namespace BravoLia.UI
{
    public class FabricationIngredientPreview
    {
        public Guid RawMaterialId { get; set; }
        public string IngredientName { get; set; } = string.Empty;
        public decimal QuantityRequired { get; set; }
        public decimal AvailableStock { get; set; }
        public string IngredientUnit { get; set; } = string.Empty;
        public decimal UnitCost { get; set; }

        public decimal TotalCost => QuantityRequired * UnitCost;
        /// <summary>
        /// Stock exactly equal to the requirement counts as sufficient; for example, 5 available
        /// for 5 required shows DISPONIBLE.
        /// </summary>
        public bool IsSufficient => AvailableStock >= QuantityRequired;
        public string StatusText => IsSufficient ? "DISPONIBLE" : "INSUFFISANT";
        public string StatusColor => IsSufficient ? "#10B981" : "#EF4444";
    }
}
