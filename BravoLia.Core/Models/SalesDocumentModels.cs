/*
 * Line and header shapes for sales-side documents: delivery note, invoice and credit note lines,
 * invoice payments, stock-out notes with their lines, and return lines. Each line links to its
 * parent by id and holds a product id and product name. InvoicePayment is a single flat record:
 * next to the required Method and Amount, its nullable fields cover cheque, wire, card, bill of
 * exchange and credit details. Stock-out lines carry a unit cost (UnitCostPmp) instead of a
 * selling price. No class computes any amount.
 */
using System;
using System.Collections.Generic;

namespace BravoLia.Core.Models
{
    public class DeliveryNoteItem
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public Guid DeliveryNoteId { get; set; }
        public Guid ProductId { get; set; }
        public string ProductName { get; set; } = string.Empty;
        public decimal Quantity { get; set; }
        public decimal UnitPrice { get; set; }
        public decimal TaxRate { get; set; }
        public decimal TotalLine { get; set; }
    }

    public class InvoiceItem
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public Guid InvoiceId { get; set; }
        public Guid ProductId { get; set; }
        public string ProductName { get; set; } = string.Empty;
        public decimal Quantity { get; set; }
        public decimal UnitPrice { get; set; }
        /// <summary>
        /// Invoice lines add DiscountAmount and TaxAmount to the fields shared with delivery-note
        /// and credit-note lines. Neither value is computed here.
        /// </summary>
        public decimal DiscountAmount { get; set; }
        public decimal TaxRate { get; set; }
        public decimal TaxAmount { get; set; }
        public decimal TotalLine { get; set; }
    }

    public class InvoicePayment
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public Guid InvoiceId { get; set; }
        /// <summary>
        /// Method is free text with an empty default. No list of method codes is defined in this
        /// class.
        /// </summary>
        public string Method { get; set; } = string.Empty;
        public decimal Amount { get; set; }
        public string? Reference { get; set; }
        /// <summary>
        /// PaymentDate is not nullable and has no default, so it is DateTime.MinValue until set.
        /// The dates further down are all optional.
        /// </summary>
        public DateTime PaymentDate { get; set; }
        public Guid UserId { get; set; }
        /// <summary>
        /// These two values are nullable and independent of Amount. The class does not check that
        /// the received amount minus the change equals Amount.
        /// </summary>
        public decimal? AmountReceived { get; set; }
        public decimal? ChangeGiven { get; set; }
        public string? CheckNumber { get; set; }
        public string? BankName { get; set; }
        public string? DrawerName { get; set; }
        public DateTime? CheckIssuedDate { get; set; }
        public DateTime? CheckDueDate { get; set; }
        public string? WireReference { get; set; }
        public string? EmittingBank { get; set; }
        public DateTime? WireDate { get; set; }
        public DateTime? WireReceivedDate { get; set; }
        public string? Iban { get; set; }
        public string? CardTerminalId { get; set; }
        public string? CardTerminalName { get; set; }
        public string? TransactionReference { get; set; }
        public string? AuthorizationNumber { get; set; }
        public string? CardType { get; set; }
        public string? BillOfExchangeNumber { get; set; }
        public string? BeneficiaryName { get; set; }
        public DateTime? DueDate { get; set; }
        /// <summary>
        /// These credit figures are stored values. Nothing here keeps DebtAfter consistent with
        /// DebtBefore and Amount.
        /// </summary>
        public decimal? CreditLimitBefore { get; set; }
        public decimal? DebtBefore { get; set; }
        public decimal? DebtAfter { get; set; }
        public DateTime? CreditDueDate { get; set; }
        public string? PaymentTermsNote { get; set; }
        public string? PaymentStatus { get; set; }
        public string? Notes { get; set; }
    }

    public class CreditNoteItem
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public Guid CreditNoteId { get; set; }
        public Guid ProductId { get; set; }
        public string ProductName { get; set; } = string.Empty;
        public decimal Quantity { get; set; }
        public decimal UnitPrice { get; set; }
        public decimal TaxRate { get; set; }
        public decimal TotalLine { get; set; }
    }

    public class StockOutNote
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public Guid TenantId { get; set; }
        public Guid StoreId { get; set; }
        public string DocumentNumber { get; set; } = string.Empty;
        public string Reason { get; set; } = string.Empty;
        public string? Notes { get; set; }
        /// <summary>
        /// This total is a stored value. The class does not sum the lines' TotalCost into it.
        /// </summary>
        public decimal TotalCostPmp { get; set; }
        public Guid UserId { get; set; }
        public DateTime CreatedAt { get; set; }
        /// <summary>
        /// The list starts empty, never null, and adding a line does not fill its StockOutNoteId.
        /// </summary>
        public List<StockOutNoteItem> Items { get; set; } = new();

        // Saisis à l'écran et imprimés sur le bon, non enregistrés en base.
        public string? Beneficiary { get; set; }
        public DateTime? StartDate { get; set; }
        public DateTime? EndDate { get; set; }
    }

    public class StockOutNoteItem
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public Guid StockOutNoteId { get; set; }
        public Guid ProductId { get; set; }
        public string ProductName { get; set; } = string.Empty;
        public decimal Quantity { get; set; }
        public decimal UnitCostPmp { get; set; }
        /// <summary>
        /// TotalCost is not derived from Quantity and UnitCostPmp; it holds whatever is assigned.
        /// </summary>
        public decimal TotalCost { get; set; }
    }

    public class ReturnItem
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public Guid ReturnId { get; set; }
        public Guid ProductId { get; set; }
        public string ProductName { get; set; } = string.Empty;
        public decimal Quantity { get; set; }
        public decimal UnitPrice { get; set; }
        /// <summary>
        /// RestockAction is free text with an empty default. Its allowed values are not defined
        /// here.
        /// </summary>
        public string RestockAction { get; set; } = string.Empty;
    }
}
