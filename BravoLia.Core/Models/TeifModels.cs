/*
 * Holds the data for one invoice laid out for the TEIF format: seller and buyer details, numbered
 * lines, totals, per-rate tax breakdowns and payment terms. The totals and breakdowns are plain
 * stored values, so whoever fills the model must keep them consistent with Lines.
 */
using System;
using System.Collections.Generic;

namespace BravoLia.Core.Models
{
    public class TeifInvoiceModel
    {
        public string InvoiceNumber { get; set; } = string.Empty;
        /// <summary>
        /// IssueDate and DueDate are taken when the object is built, so an unset DueDate falls 30
        /// days after construction, in UTC.
        /// </summary>
        public DateTime IssueDate { get; set; } = DateTime.UtcNow;
        public string Currency { get; set; } = "TND";
        public string SellerName { get; set; } = string.Empty;
        public string SellerTaxId { get; set; } = string.Empty;
        public string SellerAddress { get; set; } = string.Empty;
        public string SellerCity { get; set; } = "Tunis";
        public string SellerPostalCode { get; set; } = "1000";
        public string SellerRne { get; set; } = string.Empty;
        
        public string BuyerName { get; set; } = string.Empty;
        public string? BuyerTaxId { get; set; }
        public string? BuyerAddress { get; set; }
        public string? BuyerCity { get; set; }
        
        public List<TeifInvoiceLine> Lines { get; set; } = new();
        
        public decimal TotalHt { get; set; }
        public decimal TotalDiscount { get; set; }
        public decimal TotalTva { get; set; }
        public decimal FodecAmount { get; set; }
        public decimal WithholdingTaxAmount { get; set; }
        public decimal TotalTtc { get; set; }
        /// <summary>
        /// Defaults to 1.000 on every new model, so an invoice that should carry none needs this
        /// set to zero.
        /// </summary>
        public decimal StampTaxAmount { get; set; } = 1.000m;
        
        public List<TeifTaxBreakdown> TaxBreakdowns { get; set; } = new();
        
        public string PaymentMethod { get; set; } = "CASH";
        public DateTime DueDate { get; set; } = DateTime.UtcNow.AddDays(30);
    }

    public class TeifInvoiceLine
    {
        public string Sku { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
        /// <summary>
        /// Starts at 0; the code that builds the list must number the lines.
        /// </summary>
        public int LineNumber { get; set; }
        public decimal Quantity { get; set; } = 1;
        public string UnitCode { get; set; } = "U";
        public decimal UnitPriceHt { get; set; }
        public decimal DiscountAmount { get; set; }
        public decimal TotalLineHt { get; set; }
        public decimal TaxRate { get; set; } = 19m;
        public decimal TaxAmount { get; set; }
        public decimal TotalLineTtc { get; set; }
    }

    public class TeifTaxBreakdown
    {
        public decimal TaxRate { get; set; }
        public decimal BaseAmountHt { get; set; }
        public decimal TaxAmount { get; set; }
    }
}
