/*
 * Holds a sales order and its lines as plain data. The order owns an Items list, and each
 * SalesOrderItem points back through SalesOrderId; QuoteId can optionally link the quote the order
 * came from. Every amount, including each line's TotalLine and the order totals, is stored as
 * given, and nothing here computes or checks them.
 */
using System;
using System.Collections.Generic;

namespace BravoLia.Core.Models
{
    public class SalesOrder
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public Guid TenantId { get; set; }
        public Guid StoreId { get; set; }
        public Guid? QuoteId { get; set; }
        
        public string DocumentNumber { get; set; } = string.Empty;
        public Guid? CustomerId { get; set; }
        /// <summary>
        /// Defaults to a walk-in customer label, which goes with a null CustomerId when no customer
        /// record is linked.
        /// </summary>
        public string CustomerName { get; set; } = "Client Passager";
        public string? CustomerTaxNumber { get; set; }
        
        public decimal SubTotal { get; set; }
        public decimal DiscountTotal { get; set; }
        public decimal TaxTotal { get; set; }
        public decimal TotalAmount { get; set; }
        
        public DateTime? ExpectedDeliveryDate { get; set; }
        public string? DeliveryAddress { get; set; }
        public string Status { get; set; } = "EN_ATTENTE"; // EN_ATTENTE, VALIDEE, LIVREE, FACTUREE, ANNULEE
        
        public string? Notes { get; set; }
        public Guid UserId { get; set; }
        public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
        public DateTime? UpdatedAt { get; set; }
        
        public List<SalesOrderItem> Items { get; set; } = new();
    }

    public class SalesOrderItem
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public Guid SalesOrderId { get; set; }
        public Guid ProductId { get; set; }
        public string ProductName { get; set; } = string.Empty;
        public decimal Quantity { get; set; } = 1m;
        public decimal UnitPrice { get; set; }
        public decimal DiscountAmount { get; set; }
        public decimal TaxRate { get; set; } = 19m;
        public decimal TotalLine { get; set; }
    }
}
