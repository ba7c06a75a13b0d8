using BravoLia.Core.Models;

namespace BravoLia.UI
{
    /// <summary>
    /// Turns the lines of the document form (DocumentLineItem) into the items of the document
    /// being saved. TotalLine is the line total before tax, as CommercialService expects.
    /// </summary>
    public static class DocumentLineItemExtensions
    {
        /// <summary>
        /// Only the invoice item receives TaxAmount. The other document items get the rate at most.
        /// </summary>
        public static InvoiceItem ToInvoiceItem(this DocumentLineItem l) => new InvoiceItem
        {
            ProductId = l.ProductId,
            ProductName = l.Designation,
            Quantity = l.Quantity,
            UnitPrice = l.UnitPriceHT,
            DiscountAmount = l.DiscountAmount,
            TaxRate = l.TaxRate,
            TaxAmount = l.TaxAmount,
            TotalLine = l.TotalHT
        };

        /// <summary>
        /// A quote keeps the discount and the tax rate but not TaxAmount.
        /// </summary>
        public static QuoteItem ToQuoteItem(this DocumentLineItem l) => new QuoteItem
        {
            ProductId = l.ProductId,
            ProductName = l.Designation,
            Quantity = l.Quantity,
            UnitPrice = l.UnitPriceHT,
            DiscountAmount = l.DiscountAmount,
            TaxRate = l.TaxRate,
            TotalLine = l.TotalHT
        };

        /// <summary>
        /// DiscountAmount is not copied here. TotalLine is still the form's TotalHT as computed
        /// there.
        /// </summary>
        public static DeliveryNoteItem ToDeliveryNoteItem(this DocumentLineItem l) => new DeliveryNoteItem
        {
            ProductId = l.ProductId,
            ProductName = l.Designation,
            Quantity = l.Quantity,
            UnitPrice = l.UnitPriceHT,
            TaxRate = l.TaxRate,
            TotalLine = l.TotalHT
        };

        public static CreditNoteItem ToCreditNoteItem(this DocumentLineItem l) => new CreditNoteItem
        {
            ProductId = l.ProductId,
            ProductName = l.Designation,
            Quantity = l.Quantity,
            UnitPrice = l.UnitPriceHT,
            TaxRate = l.TaxRate,
            TotalLine = l.TotalHT
        };

        /// <summary>
        /// The line's unit price before tax becomes the unit cost, so the stock-out is valued at
        /// whatever price was entered on the form.
        /// </summary>
        public static StockOutNoteItem ToStockOutNoteItem(this DocumentLineItem l) => new StockOutNoteItem
        {
            ProductId = l.ProductId,
            ProductName = l.Designation,
            Quantity = l.Quantity,
            UnitCostPmp = l.UnitPriceHT,
            TotalCost = l.TotalHT
        };

        /// <summary>
        /// Only "RESTOCK" puts the goods back in stock (CommercialRepository.SaveCustomerReturn).
        /// </summary>
        public static ReturnItem ToReturnItem(this DocumentLineItem l) => new ReturnItem
        {
            ProductId = l.ProductId,
            ProductName = l.Designation,
            Quantity = l.Quantity,
            UnitPrice = l.UnitPriceHT,
            RestockAction = l.Restocked ? "RESTOCK" : "NONE"
        };
    }
}
