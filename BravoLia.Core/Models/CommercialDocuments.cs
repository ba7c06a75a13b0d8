/*
 * Plain data classes for customers and the commercial documents made for them: quotes, delivery
 * notes, invoices, credit notes, returns and customer account entries. Each document keeps its
 * lines in an Items list that starts empty, and optional Guid fields link it back to its source
 * documents. Every class gives a new instance a fresh Id. Invoice's RemainingAmount is the only
 * value derived here.
 */
using System;
using System.Collections.Generic;

namespace BravoLia.Core.Models
{
    public class Customer
    {
        /// <summary>
        /// A fresh Guid is assigned per new instance, so an object built in code has an id before
        /// it is saved.
        /// </summary>
        public Guid Id { get; set; } = Guid.NewGuid();
        public Guid TenantId { get; set; }
        public string Code { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public string Phone { get; set; } = string.Empty;
        public string? Email { get; set; }
        public string? Address { get; set; }
        public string? TaxId { get; set; }
        /// <summary>
        /// The string fields default to empty rather than null, so display code can read them
        /// without a null check until something assigns null.
        /// </summary>
        public string CustomerType { get; set; } = string.Empty;
        /// <summary>
        /// The debt balance, credit limit and loyalty points are stored values; nothing here
        /// updates or checks them against each other.
        /// </summary>
        public decimal DebtBalance { get; set; }
        public int LoyaltyPoints { get; set; }
        public string LoyaltyTierName { get; set; } = string.Empty;
        public decimal MaxCreditLimit { get; set; }
        public string? Notes { get; set; }
        public bool IsActive { get; set; } = true;
        /// <summary>
        /// Left unset, CreatedAt is DateTime.MinValue; the same holds for every non-nullable
        /// DateTime in this file.
        /// </summary>
        public DateTime CreatedAt { get; set; }
    }

    public class Quote
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public Guid TenantId { get; set; }
        public Guid StoreId { get; set; }
        public string DocumentNumber { get; set; } = string.Empty;
        public Guid? CustomerId { get; set; }
        public string CustomerName { get; set; } = string.Empty;
        public decimal SubTotal { get; set; }
        public decimal DiscountTotal { get; set; }
        public decimal TaxTotal { get; set; }
        public decimal TotalAmount { get; set; }
        public string Status { get; set; } = string.Empty;
        /// <summary>
        /// ValidUntil is a required DateTime with no default other than MinValue.
        /// </summary>
        public DateTime ValidUntil { get; set; }
        public string? Notes { get; set; }
        public Guid UserId { get; set; }
        public DateTime CreatedAt { get; set; }
        public string? AcquisitionSource { get; set; }
        public string? CommercialName { get; set; }
        /// <summary>
        /// Lines are held in the quote itself. QuoteItem.QuoteId is a separate value that nothing
        /// here sets from the parent.
        /// </summary>
        public List<QuoteItem> Items { get; set; } = new();
    }

    public class QuoteItem
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public Guid QuoteId { get; set; }
        public Guid ProductId { get; set; }
        public string ProductName { get; set; } = string.Empty;
        public decimal Quantity { get; set; }
        public decimal UnitPrice { get; set; }
        public decimal DiscountAmount { get; set; }
        public decimal TaxRate { get; set; }
        public decimal TotalLine { get; set; }
    }

    public class DeliveryNote
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public Guid TenantId { get; set; }
        public Guid StoreId { get; set; }
        /// <summary>
        /// Null when the delivery note was not made from a quote.
        /// </summary>
        public Guid? QuoteId { get; set; }
        public string DocumentNumber { get; set; } = string.Empty;
        public Guid? CustomerId { get; set; }
        public string CustomerName { get; set; } = string.Empty;
        public string? DeliveryAddress { get; set; }
        public string? DriverName { get; set; }
        public decimal SubTotal { get; set; }
        public decimal TaxTotal { get; set; }
        public decimal TotalAmount { get; set; }
        public string Status { get; set; } = string.Empty;
        /// <summary>
        /// Both stay null until set, and no rule here orders shipping before delivery.
        /// </summary>
        public DateTime? ShippedAt { get; set; }
        public DateTime? DeliveredAt { get; set; }
        public string? Notes { get; set; }
        public Guid UserId { get; set; }
        public DateTime CreatedAt { get; set; }
        public List<DeliveryNoteItem> Items { get; set; } = new();
    }

    public class Invoice
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public Guid TenantId { get; set; }
        public Guid StoreId { get; set; }
        /// <summary>
        /// Either link may be null, so an invoice can stand alone, come from a quote, a delivery
        /// note or both.
        /// </summary>
        public Guid? QuoteId { get; set; }
        public Guid? DeliveryNoteId { get; set; }
        public string DocumentNumber { get; set; } = string.Empty;
        public Guid? CustomerId { get; set; }
        public string CustomerName { get; set; } = string.Empty;
        public string? CustomerTaxNumber { get; set; }
        public decimal SubTotal { get; set; }
        public decimal DiscountTotal { get; set; }
        public decimal TaxTotal { get; set; }
        /// <summary>
        /// StampTax is kept apart from TaxTotal; this class does not add it into TotalAmount.
        /// </summary>
        public decimal StampTax { get; set; }
        public decimal TotalAmount { get; set; }
        public decimal PaidAmount { get; set; }
        public string Status { get; set; } = string.Empty;
        public DateTime DueDate { get; set; }
        public string? Notes { get; set; }
        public Guid UserId { get; set; }
        public DateTime CreatedAt { get; set; }
        public string? AcquisitionSource { get; set; }
        public string? CommercialName { get; set; }
        /// <summary>
        /// The e-invoice fields are all optional and stay null for an invoice that was never sent.
        /// </summary>
        public string? EInvoiceStatus { get; set; }
        public string? EInvoiceTtnRef { get; set; }
        public DateTime? EInvoiceSignedAt { get; set; }
        public string? EInvoiceQrData { get; set; }
        public List<InvoiceItem> Items { get; set; } = new();
        /// <summary>
        /// Computed on every read from the two stored fields and never stored. For example, a total
        /// of 1190.000 with 500.000 paid gives 690.000; an overpayment gives a negative value.
        /// </summary>
        public decimal RemainingAmount => TotalAmount - PaidAmount;
        public List<InvoicePayment> Payments { get; set; } = new();
    }

    public class CreditNote
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public Guid TenantId { get; set; }
        public Guid StoreId { get; set; }
        /// <summary>
        /// Null for a credit note not tied to an invoice.
        /// </summary>
        public Guid? OriginalInvoiceId { get; set; }
        public string DocumentNumber { get; set; } = string.Empty;
        public Guid? CustomerId { get; set; }
        public string CustomerName { get; set; } = string.Empty;
        public decimal SubTotal { get; set; }
        public decimal TaxTotal { get; set; }
        public decimal TotalAmount { get; set; }
        /// <summary>
        /// This is only a flag; nothing in this class moves any stock.
        /// </summary>
        public bool RestockArticles { get; set; }
        public string Status { get; set; } = string.Empty;
        public string? Reason { get; set; }
        public Guid UserId { get; set; }
        public DateTime CreatedAt { get; set; }
        public List<CreditNoteItem> Items { get; set; } = new();
    }

    public class ReturnRecord
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public Guid TenantId { get; set; }
        public Guid StoreId { get; set; }
        /// <summary>
        /// A return may point to a sale, an invoice, both or neither.
        /// </summary>
        public Guid? OriginalSaleId { get; set; }
        public Guid? OriginalInvoiceId { get; set; }
        public string DocumentNumber { get; set; } = string.Empty;
        public Guid? CustomerId { get; set; }
        public string CustomerName { get; set; } = string.Empty;
        public Guid UserId { get; set; }
        public string Reason { get; set; } = string.Empty;
        public decimal TotalRefunded { get; set; }
        public string ActionTaken { get; set; } = string.Empty;
        public DateTime CreatedAt { get; set; }
        public List<ReturnItem> Items { get; set; } = new();
    }

    public class CustomerAccountEntry
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public Guid CustomerId { get; set; }
        public string DocumentType { get; set; } = string.Empty;
        public string DocumentNumber { get; set; } = string.Empty;
        public Guid? ReferenceId { get; set; }
        /// <summary>
        /// A ledger entry can hold a debit and a credit at once. BalanceAfter is stored as given,
        /// not computed from them here.
        /// </summary>
        public decimal DebitAmount { get; set; }
        public decimal CreditAmount { get; set; }
        public decimal BalanceAfter { get; set; }
        public string? Notes { get; set; }
        public DateTime CreatedAt { get; set; }
    }
}
