/*
 * Purchasing documents as in-memory shapes: purchase orders, goods receipts and supplier invoices.
 * Each is a header with tenant, store, supplier, user, amounts and a status, plus a list of lines.
 * Each line points back to its header by id and carries a product, quantity, unit price, tax rate
 * and line total. A receipt can reference a purchase order through its nullable PurchaseOrderId,
 * and its SupplierId may be null. None of the classes compute totals, so header sums and line
 * totals hold whatever the caller assigns.
 */
using System;
using System.Collections.Generic;

namespace BravoLia.Core.Models
{
    public class PurchaseOrder
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public Guid TenantId { get; set; }
        public Guid SupplierId { get; set; }
        public string SupplierName { get; set; } = string.Empty;
        public string DocumentNumber { get; set; } = string.Empty;
        public decimal TotalAmount { get; set; }
        /// <summary>
        /// Status is free text with an empty default. No allowed values are defined here.
        /// </summary>
        public string Status { get; set; } = string.Empty;
        public string? Notes { get; set; }
        /// <summary>
        /// CreatedAt has no default and stays DateTime.MinValue until assigned, whereas Id is
        /// generated at construction.
        /// </summary>
        public DateTime CreatedAt { get; set; }
        public Guid StoreId { get; set; }
        public decimal SubTotal { get; set; }
        public decimal TaxTotal { get; set; }
        public DateTime? ExpectedDelivery { get; set; }
        public Guid UserId { get; set; }
        /// <summary>
        /// Items starts as an empty list rather than null, so lines can be added or iterated
        /// without a null check. Adding a line does not set its PurchaseOrderId.
        /// </summary>
        public List<PurchaseOrderItem> Items { get; set; } = new();
    }

    public class PurchaseOrderItem
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public Guid PurchaseOrderId { get; set; }
        public Guid ProductId { get; set; }
        public string ProductName { get; set; } = string.Empty;
        public decimal Quantity { get; set; }
        public decimal UnitPrice { get; set; }
        public decimal TaxRate { get; set; }
        /// <summary>
        /// TotalLine is stored, not derived from Quantity, UnitPrice and TaxRate. This class does
        /// not say whether it includes tax.
        /// </summary>
        public decimal TotalLine { get; set; }
    }

    public class PurchaseReceipt
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public Guid TenantId { get; set; }
        public Guid StoreId { get; set; }
        public Guid? PurchaseOrderId { get; set; }
        public string DocumentNumber { get; set; } = string.Empty;
        /// <summary>
        /// Unlike on orders and invoices, the supplier id is nullable here, while SupplierName
        /// still defaults to empty text.
        /// </summary>
        public Guid? SupplierId { get; set; }
        public string SupplierName { get; set; } = string.Empty;
        public decimal SubTotal { get; set; }
        public decimal TaxTotal { get; set; }
        public decimal TotalAmount { get; set; }
        public string Status { get; set; } = string.Empty;
        public string? Notes { get; set; }
        public Guid UserId { get; set; }
        public DateTime CreatedAt { get; set; }
        /// <summary>
        /// The list starts empty, as on PurchaseOrder, and lines added to it get no
        /// PurchaseReceiptId automatically.
        /// </summary>
        public List<PurchaseReceiptItem> Items { get; set; } = new();
    }

    public class PurchaseReceiptItem
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public Guid PurchaseReceiptId { get; set; }
        public Guid ProductId { get; set; }
        public string ProductName { get; set; } = string.Empty;
        public decimal Quantity { get; set; }
        public decimal UnitPrice { get; set; }
        public decimal TaxRate { get; set; }
        public decimal TotalLine { get; set; }
    }

    public class PurchaseInvoice
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public Guid TenantId { get; set; }
        public Guid StoreId { get; set; }
        public string DocumentNumber { get; set; } = string.Empty;
        public Guid SupplierId { get; set; }
        public string SupplierName { get; set; } = string.Empty;
        public string? SupplierTaxNumber { get; set; }
        public decimal SubTotal { get; set; }
        public decimal DiscountTotal { get; set; }
        public decimal TaxTotal { get; set; }
        /// <summary>
        /// StampTax is held apart from TaxTotal and DiscountTotal. The class does not fold any of
        /// them into TotalAmount or compare PaidAmount with it.
        /// </summary>
        public decimal StampTax { get; set; }
        public decimal TotalAmount { get; set; }
        public decimal PaidAmount { get; set; }
        public string Status { get; set; } = string.Empty;
        /// <summary>
        /// DueDate is not nullable, so every invoice carries one, and it is DateTime.MinValue if
        /// never assigned.
        /// </summary>
        public DateTime DueDate { get; set; }
        public string? Notes { get; set; }
        public Guid UserId { get; set; }
        public DateTime CreatedAt { get; set; }
        public List<PurchaseInvoiceItem> Items { get; set; } = new();
    }

    public class PurchaseInvoiceItem
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public Guid PurchaseInvoiceId { get; set; }
        public Guid ProductId { get; set; }
        public string ProductName { get; set; } = string.Empty;
        public decimal Quantity { get; set; }
        public decimal UnitPrice { get; set; }
        public decimal TaxRate { get; set; }
        /// <summary>
        /// Unlike order and receipt lines, invoice lines store the TaxAmount as well as the
        /// TaxRate.
        /// </summary>
        public decimal TaxAmount { get; set; }
        public decimal TotalLine { get; set; }
    }
}
