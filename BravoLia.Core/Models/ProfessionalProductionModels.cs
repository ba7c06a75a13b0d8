/*
 * Models production: recipes listing the ingredients of a composite product, pack components,
 * fabrication orders with the ingredients they use, and store stock levels and movements. Costs
 * are stored as given except where a property derives them: a recipe line falls back to a computed
 * cost, and an order divides its total cost by the quantity produced. Several properties are
 * aliases over others for UI bindings, reading and writing the same backing value.
 */
using System;
using System.Collections.Generic;

namespace BravoLia.Core.Models
{
    /// <summary>
    /// A versioned recipe for a composite product; Items holds the ingredient lines, and
    /// EstimatedUnitCost is stored rather than summed from them.
    /// </summary>
    public class ProductRecipe
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public Guid TenantId { get; set; }
        public Guid CompositeProductId { get; set; }
        public string? CompositeProductName { get; set; }
        public string Name { get; set; } = string.Empty;
        public int Version { get; set; } = 1;
        public decimal YieldQuantity { get; set; } = 1.0m;
        public decimal LossPercent { get; set; }
        public decimal EstimatedUnitCost { get; set; }
        public decimal PreparationTimeMinutes { get; set; } = 15m;
        public string KitchenStationCode { get; set; } = "CUISINE";
        public string? Notes { get; set; }
        public string ItemStatus { get; set; } = "PENDING";
        public bool RequiresPreparation { get; set; }
        public List<ProductRecipeItem> Items { get; set; } = new();
        public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    }

    public class ProductRecipeItem
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public Guid RecipeId { get; set; }
        public Guid IngredientProductId { get; set; }
        public string? IngredientName { get; set; }
        public string? IngredientUnit { get; set; }
        public decimal Quantity { get; set; } = 1.0m;
        public decimal UnitCost { get; set; }
        public decimal LossPercent { get; set; }
        private decimal _totalCost;
        public decimal TotalCost 
        { 
            // A stored cost above zero wins. Otherwise the cost is Quantity × UnitCost × (1 +
            // LossPercent/100), rounded to three decimals with the default to-even rule, so 2 ×
            // 1.500 with 10 percent loss gives 3.300. Setting 0 brings back the computed value.
            get => _totalCost > 0 ? _totalCost : Math.Round(Quantity * UnitCost * (1 + (LossPercent / 100m)), 3);
            set => _totalCost = value;
        }
        public string? Notes { get; set; }

        // Bindings de compatibilité pour l'UI (Professional Manager/Terminal)
        public Guid RawMaterialId { get => IngredientProductId; set => IngredientProductId = value; }
        /// <summary>
        /// The alias getters default null values: a missing ingredient name reads as empty and a
        /// missing unit as u. Their setters write through to IngredientName and IngredientUnit.
        /// </summary>
        public string RawMaterialName { get => IngredientName ?? ""; set => IngredientName = value; }
        public string UnitCode { get => IngredientUnit ?? "u"; set => IngredientUnit = value; }
    }

    /// <summary>
    /// One component of a pack; TotalPrice is stored on its own and not derived from Quantity and
    /// UnitSellingPrice.
    /// </summary>
    public class PackItem
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public Guid PackProductId { get; set; }
        public Guid ComponentProductId { get; set; }
        public decimal Quantity { get; set; } = 1.0m;
        public string? ComponentName { get; set; }
        public string? ComponentSku { get; set; }
        public string? ComponentBarcode { get; set; }
        public decimal UnitSellingPrice { get; set; }
        public decimal TotalPrice { get; set; }
        public decimal ComponentStock { get; set; }
    }

    public class FabricationOrder
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public Guid TenantId { get; set; }
        public Guid StoreId { get; set; }
        public Guid CompositeProductId { get; set; }
        public string OrderNumber { get; set; } = string.Empty;
        public string CompositeProductName { get; set; } = string.Empty;
        /// <summary>
        /// A new order defaults to a quantity of 1 both targeted and produced, with status
        /// COMPLETED.
        /// </summary>
        public decimal TargetQuantity { get; set; } = 1.0m;
        public decimal ProducedQuantity { get; set; } = 1.0m;
        public decimal TotalCost { get; set; }
        /// <summary>
        /// Cost per produced unit rounded to three decimals, so 10 over 3 gives 3.333; a produced
        /// quantity of zero or less yields 0 instead of dividing by zero.
        /// </summary>
        public decimal UnitCost => ProducedQuantity > 0 ? Math.Round(TotalCost / ProducedQuantity, 3) : 0m;
        public string Status { get; set; } = "COMPLETED"; // DRAFT | IN_PRODUCTION | COMPLETED | CANCELLED
        public string? Notes { get; set; }
        public Guid UserId { get; set; }
        public string? UserName { get; set; }
        public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
        public List<FabricationOrderItem> Items { get; set; } = new();

        // Helpers d'UI
        public string FormattedDate => CreatedAt.ToLocalTime().ToString("dd/MM/yyyy HH:mm");
        /// <summary>
        /// Exact, case-sensitive match; unknown statuses get the fallback color.
        /// </summary>
        public string StatusBadgeColor => Status switch 
        { 
            "COMPLETED" => "#10B981", 
            "IN_PRODUCTION" => "#F59E0B", 
            "DRAFT" => "#3B82F6", 
            "CANCELLED" => "#EF4444", 
            _ => "#64748B" 
        };
    }

    /// <summary>
    /// An ingredient line of an order, keeping the required and consumed quantities apart;
    /// TotalCost is stored, not computed.
    /// </summary>
    public class FabricationOrderItem
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public Guid FabricationOrderId { get; set; }
        public Guid IngredientProductId { get; set; }
        public string IngredientName { get; set; } = string.Empty;
        public string IngredientUnit { get; set; } = "u";
        public decimal QuantityRequired { get; set; }
        public decimal QuantityConsumed { get; set; }
        public decimal UnitCost { get; set; }
        public decimal TotalCost { get; set; }
    }

    /// <summary>
    /// Stock level of one product in one store, with default bounds of 5 and 1000 and a PmpCost
    /// value.
    /// </summary>
    public class Stock
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public Guid StoreId { get; set; }
        public Guid ProductId { get; set; }
        public decimal CurrentQuantity { get; set; }
        public decimal MinQuantity { get; set; } = 5m;
        public decimal MaxQuantity { get; set; } = 1000m;
        public decimal PmpCost { get; set; }
        public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
    }

    /// <summary>
    /// A stock change record that defaults to a sale (VENTE with reference type SALE). ReferenceId
    /// is a non-nullable Guid, so an unset reference is Guid.Empty.
    /// </summary>
    public class StockMovement
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public Guid ProductId { get; set; }
        public Guid StoreId { get; set; }
        public Guid? WarehouseId { get; set; }
        public string Type { get; set; } = "VENTE";
        public decimal Quantity { get; set; }
        public decimal UnitCost { get; set; }
        public string? ReferenceType { get; set; } = "SALE";
        public Guid ReferenceId { get; set; }
        public string? Notes { get; set; }
        public Guid UserId { get; set; }
        public DateTime CreatedAt { get; set; } = DateTime.UtcNow;

        public string? ProductName { get; set; }
        public string? ProductBarcode { get; set; }
        public string? UserName { get; set; }
    }
}
