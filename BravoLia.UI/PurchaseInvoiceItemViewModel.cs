using System;

namespace BravoLia.UI
{
    public class PurchaseInvoiceItemViewModel
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public Guid ProductId { get; set; }
        public string ProductSku { get; set; } = string.Empty;
        public string ProductName { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public decimal Quantity { get; set; } = 1;
        public decimal UnitPrice { get; set; }
        public decimal UnitCost { get; set; }
        public decimal TaxRate { get; set; } = 19;
        /// <summary>
        /// Tax and net are each rounded to three decimals before summing. Example: 3 × 1.333 at 19%
        /// gives 3.999 net and 0.760 tax. A value set explicitly is kept instead.
        /// </summary>
        public decimal TaxAmount
        {
            get => _taxAmount ?? Math.Round(Quantity * UnitPrice * (TaxRate / 100), 3);
            set => _taxAmount = value;
        }
        private decimal? _taxAmount;
        public decimal TotalHT => Math.Round(Quantity * UnitPrice, 3);
        public decimal TotalLine => TotalHT + TaxAmount;
    }
}
