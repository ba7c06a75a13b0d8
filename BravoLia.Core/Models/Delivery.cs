/*
 * A delivery record that keeps its own copy of the customer contact, address, driver and amount,
 * with optional links to an order or a sale; Status is a plain string starting at À_PRÉPARER.
 */
using System;

namespace BravoLia.Core.Models
{
    public class Delivery
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public Guid TenantId { get; set; }
        public Guid? OrderId { get; set; }
        public Guid? SaleId { get; set; }

        public string DeliveryNumber { get; set; } = string.Empty;
        public string OrderNumber { get; set; } = string.Empty;

        public string CustomerName { get; set; } = string.Empty;
        public string CustomerPhone { get; set; } = string.Empty;
        public string DeliveryAddress { get; set; } = string.Empty;

        public Guid? DriverId { get; set; }
        public string? DriverName { get; set; }

        public decimal TotalAmount { get; set; }
        public string Status { get; set; } = "À_PRÉPARER"; // À_PRÉPARER, EN_COURS, LIVRÉE, ANNULÉE
        public string? Notes { get; set; }

        /// <summary>
        /// CreatedAt is set to UTC now when the object is built, while ScheduledAt and DeliveredAt
        /// stay null until assigned.
        /// </summary>
        public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
        public DateTime? ScheduledAt { get; set; }
        public DateTime? DeliveredAt { get; set; }
    }
}
