/*
 * Line classes for sales and orders, plus the event record kept for an order's history. SaleItem
 * exposes extra property names that read and write its own UnitPrice and TotalLine. OrderItem
 * starts with defaults for unit, tax rate, kitchen station and status that a new line keeps unless
 * they are overwritten.
 */
using System;

namespace BravoLia.Core.Models
{
    public class SaleItem
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public Guid SaleId { get; set; }
        public Guid ProductId { get; set; }
        public string ProductName { get; set; } = string.Empty;
        public string ProductBarcode { get; set; } = string.Empty;
        public decimal Quantity { get; set; }
        public decimal UnitPrice { get; set; }
        public decimal DiscountAmount { get; set; }
        public decimal TaxRate { get; set; }
        public decimal TaxAmount { get; set; }
        public decimal TotalLine { get; set; }
        public decimal UnitCostPmp { get; set; }
        public string? Barcode { get; set; }
        /// <summary>
        /// TotalPrice is a stored field of its own, not tied to TotalLine or TotalTTC.
        /// </summary>
        public decimal TotalPrice { get; set; }

        // Noms de l'écran de vente normale : UnitPriceHT et TotalHT sont UnitPrice et TotalLine.
        public decimal UnitPriceHT { get => UnitPrice; set => UnitPrice = value; }
        public decimal TotalHT { get => TotalLine; set => TotalLine = value; }
        /// <summary>
        /// DiscountPercent and TotalTTC are stored as given and not derived from the other fields.
        /// </summary>
        public decimal DiscountPercent { get; set; }
        public decimal TotalTTC { get; set; }
    }

    public class OrderItem
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public Guid OrderId { get; set; }
        public Guid ProductId { get; set; }
        public string ProductName { get; set; } = string.Empty;
        public decimal Quantity { get; set; }
        public decimal UnitPrice { get; set; }
        public decimal DiscountAmount { get; set; }
        public decimal TotalLine { get; set; }
        public string? Notes { get; set; }
        public string? Sku { get; set; }
        public string? Barcode { get; set; }
        /// <summary>
        /// A new order line starts with unit "u", a 19.0 tax rate, station "CUISINE" and status
        /// "PENDING".
        /// </summary>
        public string UnitCode { get; set; } = "u";
        /// <summary>
        /// Delivered and returned quantities start at 0, and nothing here caps them at Quantity.
        /// </summary>
        public decimal DeliveredQuantity { get; set; }
        public decimal ReturnedQuantity { get; set; }
        public decimal TaxRate { get; set; } = 19.0m;
        public decimal TaxAmount { get; set; }
        public bool RequiresPreparation { get; set; }
        public string KitchenStationCode { get; set; } = "CUISINE";
        public string ItemStatus { get; set; } = "PENDING";
        public decimal AvailableStock { get; set; }
    }

    public class OrderEvent
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public Guid OrderId { get; set; }
        /// <summary>
        /// The user and device ids here are strings, unlike the Guid ids in the line classes.
        /// </summary>
        public string? UserId { get; set; }
        public string? UserName { get; set; }
        public string? Role { get; set; }
        public string? DeviceId { get; set; }
        public string Action { get; set; } = string.Empty;
        public string? OldStatus { get; set; }
        public string? NewStatus { get; set; }
        public string? Notes { get; set; }
        /// <summary>
        /// Stamped with the UTC time at construction unless the caller sets it.
        /// </summary>
        public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    }
}
