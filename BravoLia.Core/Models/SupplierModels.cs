using System;
using System.Collections.Generic;

namespace BravoLia.Core.Models
{
    /// <summary>
    /// Phone is never null. BalanceDue is the current amount owed, and the SUPPLIERS report shows
    /// it as is, not limited to the period.
    /// </summary>
    public class Supplier
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public Guid TenantId { get; set; }
        public string Code { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public string? ContactPerson { get; set; }
        public string Phone { get; set; } = string.Empty;
        public string? Email { get; set; }
        public string? Address { get; set; }
        public string? TaxNumber { get; set; }
        public string? PaymentTerms { get; set; }
        public decimal BalanceDue { get; set; }
        public string? Notes { get; set; }
        public bool IsActive { get; set; } = true;
        public DateTime CreatedAt { get; set; }
    }

    /// <summary>
    /// PurchaseInvoiceId is optional, so a payment can be recorded against the supplier without
    /// naming an invoice.
    /// </summary>
    public class SupplierPayment
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public Guid TenantId { get; set; }
        public Guid StoreId { get; set; }
        public Guid SupplierId { get; set; }
        public Guid? PurchaseInvoiceId { get; set; }
        public string Method { get; set; } = string.Empty;
        public decimal Amount { get; set; }
        public string? Reference { get; set; }
        /// <summary>
        /// PaymentDate defaults to the moment of creation, in UTC. CreatedAt has no default.
        /// </summary>
        public DateTime PaymentDate { get; set; } = DateTime.UtcNow;
        public Guid UserId { get; set; }
        public DateTime CreatedAt { get; set; }
        public string? CheckNumber { get; set; }
        public string? BankName { get; set; }
        public string? DrawerName { get; set; }
        public DateTime? CheckDueDate { get; set; }
        public string? WireReference { get; set; }
        public string? BillOfExchangeNumber { get; set; }
        public DateTime? DueDate { get; set; }
        public string? TransactionReference { get; set; }
        public string? PaymentStatus { get; set; }
        public string? Notes { get; set; }
    }

    public class SupplierAccountEntry
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public Guid TenantId { get; set; }
        public Guid SupplierId { get; set; }
        public string DocumentType { get; set; } = string.Empty;
        public string DocumentNumber { get; set; } = string.Empty;
        public Guid? ReferenceId { get; set; }
        public decimal DebitAmount { get; set; }
        public decimal CreditAmount { get; set; }
        /// <summary>
        /// The running balance is stored on each entry. Nothing here recomputes it from the debit
        /// and credit amounts.
        /// </summary>
        public decimal BalanceAfter { get; set; }
        public string? Notes { get; set; }
        public DateTime CreatedAt { get; set; }
    }

    /// <summary>
    /// The invoice and supplier ids are both optional. SupplierName is a stored copy.
    /// </summary>
    public class SupplierReturn
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public Guid TenantId { get; set; }
        public Guid StoreId { get; set; }
        public Guid? PurchaseInvoiceId { get; set; }
        public string DocumentNumber { get; set; } = string.Empty;
        public Guid? SupplierId { get; set; }
        public string SupplierName { get; set; } = string.Empty;
        public Guid UserId { get; set; }
        public string Reason { get; set; } = string.Empty;
        public decimal TotalRefunded { get; set; }
        public string ActionTaken { get; set; } = string.Empty;
        public DateTime CreatedAt { get; set; }
        public List<SupplierReturnItem> Items { get; set; } = new();
    }

    public class SupplierReturnItem
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public Guid SupplierReturnId { get; set; }
        public Guid ProductId { get; set; }
        public string ProductName { get; set; } = string.Empty;
        public decimal Quantity { get; set; }
        public decimal UnitPrice { get; set; }
        public decimal TotalLine { get; set; }
    }
}
