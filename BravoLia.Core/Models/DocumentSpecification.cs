/*
 * Defines the data shapes used to describe a commercial document: the issuer's settings, the
 * numbering prefixes, the document with its parties and totals, and its line items.
 * UnifiedDocument embeds a CompanyDocumentSettings, optional customer and supplier DocumentParty
 * values and a list of DocumentLineItem rows, so a single object carries everything a sales,
 * purchase or stock document needs. Callers set most amounts directly. The period text, the
 * taxable base, each line's stock difference and, unless it is overridden, the remaining amount
 * are computed here from other fields.
 */
using System;
using System.Collections.Generic;

namespace BravoLia.Core.Models
{
    public class CompanyDocumentSettings
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public string CompanyName { get; set; } = "Mon Entreprise";
        public string TradeName { get; set; } = "";
        public string Address { get; set; } = "";
        public string Phone { get; set; } = "";
        public string Email { get; set; } = "";
        public string Website { get; set; } = "";
        public string TaxNumber { get; set; } = "";
        public string TradeRegister { get; set; } = "";
        public string BankName { get; set; } = "";
        public string BankRib { get; set; } = "";
        public string BankIban { get; set; } = "";
        public string Currency { get; set; } = "DT";
        public string PrimaryColor { get; set; } = "#1E293B";
        public string AccentColor { get; set; } = "#047857";
        public string DefaultPaymentTerms { get; set; } = "Paiement à échéance par Chèque ou Virement Bancaire";
        public int DefaultQuoteValidityDays { get; set; } = 30;
        public string LegalNotice { get; set; } = "En cas de retard de paiement, une pénalité au taux légal sera appliquée. Aucun escompte pour paiement anticipé.";
        public string FooterText { get; set; } = "POSVEEP 2.0 — Solution Omnicanale de Caisse & Gestion Commerciale";
        /// <summary>
        /// These two are the only nullable fields in this class. The logo and stamp are held as
        /// Base64 text, and null means none is set, while every other string starts as a non-null
        /// default.
        /// </summary>
        public string? LogoBase64 { get; set; }
        public string? StampBase64 { get; set; }
    }

    /// <summary>
    /// Holds only prefixes for the sales, purchase and stock flows; no counter or sequence logic
    /// lives here. Each default ends with a hyphen, so a number appended directly reads as
    /// FAC-0001.
    /// </summary>
    public class DocumentNumberingConfig
    {
        // Vente
        public string QuotePrefix { get; set; } = "DEV-";
        public string SalesOrderPrefix { get; set; } = "BC-";
        public string DeliveryNotePrefix { get; set; } = "BL-";
        public string InvoicePrefix { get; set; } = "FAC-";
        public string CreditNotePrefix { get; set; } = "AV-";
        public string ReceiptPrefix { get; set; } = "REC-";

        // Achat
        public string PurchaseQuotePrefix { get; set; } = "DP-";
        public string PurchaseOrderPrefix { get; set; } = "CF-";
        public string GoodsReceiptPrefix { get; set; } = "BR-";
        public string SupplierInvoicePrefix { get; set; } = "FF-";
        public string SupplierCreditNotePrefix { get; set; } = "AF-";

        // Stock
        public string StockInPrefix { get; set; } = "BE-";
        public string StockOutPrefix { get; set; } = "BS-";
        public string StockTransferPrefix { get; set; } = "BT-";
        public string InventoryPrefix { get; set; } = "INV-";
        public string StockAdjustmentPrefix { get; set; } = "AJ-";
        public string CustomerReturnPrefix { get; set; } = "RET-";
        public string SupplierReturnPrefix { get; set; } = "RF-";
    }

    /// <summary>
    /// Serves every document kind with a single shape. Type and title default to a sales invoice,
    /// and the fields that only some kinds use (delivery, warehouses, period, validity) are
    /// nullable, so the unused ones stay null.
    /// </summary>
    public class UnifiedDocument
    {
        public string DocumentType { get; set; } = "FACTURE";
        public string DocumentTitle { get; set; } = "FACTURE DE VENTE";
        public string DocumentNumber { get; set; } = string.Empty;
        public DateTime DocumentDate { get; set; } = DateTime.UtcNow;
        public DateTime? DueDate { get; set; }
        public DateTime? ValidityDate { get; set; }
        public string Status { get; set; } = "VALIDÉ";
        public string? CommercialName { get; set; }
        public string? AcquisitionSource { get; set; }

        public CompanyDocumentSettings Company { get; set; } = new();
        public DocumentParty? Customer { get; set; }
        public DocumentParty? Supplier { get; set; }

        public string? DeliveryAddress { get; set; }
        public string? DriverName { get; set; }
        public string? SourceWarehouse { get; set; }
        public string? DestinationWarehouse { get; set; }
        public string? Reason { get; set; }
        public DateTime? PeriodStartDate { get; set; }
        public DateTime? PeriodEndDate { get; set; }
        /// <summary>
        /// With both dates set, gives "Du &lt;start&gt; jusqu'au &lt;end&gt;". With only the start
        /// set, gives "Du &lt;start&gt;". With no start, returns null even when an end date exists.
        /// In the custom format dd/MM/yyyy the slash stands for the current culture's date
        /// separator, so the output depends on the thread culture.
        /// </summary>
        public string? PeriodFormatted => PeriodStartDate.HasValue && PeriodEndDate.HasValue
            ? $"Du {PeriodStartDate.Value:dd/MM/yyyy} jusqu'au {PeriodEndDate.Value:dd/MM/yyyy}"
            : PeriodStartDate.HasValue ? $"Du {PeriodStartDate.Value:dd/MM/yyyy}" : null;

        public List<DocumentLineItem> Lines { get; set; } = new();

        public decimal SubTotalHT { get; set; }
        public decimal DiscountTotal { get; set; }
        /// <summary>
        /// Recomputed on every read and clamped at zero: a subtotal of 100 with a discount of 15
        /// gives 85, and a discount of 120 gives 0 instead of -20. TaxTotal and TotalTTC are not
        /// tied to this value; callers set them separately.
        /// </summary>
        public decimal TaxableBase => Math.Max(0, SubTotalHT - DiscountTotal);
        public decimal TaxTotal { get; set; }
        public List<DocumentTaxSummary> TaxSummaries { get; set; } = new();
        public decimal StampTax { get; set; }
        public decimal TotalTTC { get; set; }

        public decimal PaidAmount { get; set; }
        private decimal? _remainingAmount;
        /// <summary>
        /// Until something assigns it, returns TotalTTC minus PaidAmount, floored at zero: a total
        /// of 119 with 50 paid reads as 69, and 130 paid reads as 0. Once assigned, the stored
        /// value is returned even if the totals or payments change later. The setter takes a
        /// non-nullable decimal, so it cannot switch the property back to the computed value.
        /// </summary>
        public decimal RemainingAmount { get => _remainingAmount ?? Math.Max(0, TotalTTC - PaidAmount); set => _remainingAmount = value; }
        public DocumentPaymentInfo? PaymentInfo { get; set; }

        public List<LinkedDocumentItem> LinkedDocuments { get; set; } = new();
        public string? PaymentTerms { get; set; }
        public string? Notes { get; set; }
        public string? LegalMentions { get; set; }
        public DocumentSignatureBlock Signatures { get; set; } = new();
    }

    public class DocumentParty
    {
        public Guid? Id { get; set; }
        public string Code { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public string? ContactPerson { get; set; }
        public string? TaxId { get; set; }
        public string? Phone { get; set; }
        public string? Email { get; set; }
        public string? Address { get; set; }
        public string? CustomerType { get; set; }
        public decimal CurrentDebtBalance { get; set; }
    }

    public class DocumentLineItem
    {
        public int LineIndex { get; set; } = 1;
        public Guid ProductId { get; set; }
        public string Reference { get; set; } = string.Empty;
        public string Barcode { get; set; } = string.Empty;
        public string Designation { get; set; } = string.Empty;
        public decimal Quantity { get; set; } = 1;
        public string Unit { get; set; } = "Pièce";
        public decimal OrderedQuantity { get; set; }
        public decimal DeliveredQuantity { get; set; }
        public decimal ReceivedQuantity { get; set; }
        public decimal TheoreticalStock { get; set; }
        public decimal ActualStock { get; set; }
        /// <summary>
        /// Actual count minus expected stock: a count of 8 against a theoretical 10 gives -2, which
        /// is a shortage, and a surplus comes out positive.
        /// </summary>
        public decimal StockDifference => ActualStock - TheoreticalStock;
        public bool Restocked { get; set; } = true;

        public decimal UnitPriceHT { get; set; }
        /// <summary>
        /// A percentage, where 19 means 19%. This line does not compute TaxAmount, TotalHT or
        /// TotalTTC from it; those are stored fields.
        /// </summary>
        public decimal TaxRate { get; set; } = 19.0m;
        public decimal DiscountPercent { get; set; }
        public decimal DiscountAmount { get; set; }
        public decimal TaxAmount { get; set; }
        public decimal TotalHT { get; set; }
        public decimal TotalTTC { get; set; }
        public string? Notes { get; set; }
        public string? ProductCondition { get; set; }
    }
}
