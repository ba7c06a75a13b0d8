/*
 * Wraps customers, products and invoices as list items that pair each entity with the identifier
 * and text shown in pickers. Only the product item can build its own text, from the product's
 * name, reference, selling price and stock; the other items are filled in by whoever creates them.
 */
using System;
using BravoLia.Core.Models;

namespace BravoLia.UI
{
    public class CustomerLookupItem
    {
        public Guid Id { get; set; }
        public Customer Customer { get; set; } = null!;
        public string DisplayName { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public string Code { get; set; } = string.Empty;
        public string Phone { get; set; } = string.Empty;
        public decimal CurrentDebt { get; set; }
    }

    public class ProductLookupItem
    {
        /// <summary>
        /// Leaves Id, Product and DisplayName at their defaults, so callers using this form must
        /// assign them.
        /// </summary>
        public ProductLookupItem() { }

        /// <summary>
        /// Same display as the document form list, e.g. "Café [Réf: CAF-01] - 2.500 DT (Stock: 12)".
        /// </summary>
        public ProductLookupItem(Product p)
        {
            Id = p.Id;
            Product = p;
            // Stock shows at most two decimals and drops trailing zeros, so 3.456 shows as 3.46
            // and 12.0 as 12; the decimal separator follows the current culture.
            DisplayName = $"{p.Name} [Réf: {p.Sku}] - {p.SellingPrice:0.000} DT (Stock: {p.CurrentStock:0.##})";
        }

        public Guid Id { get; set; }
        public Product Product { get; set; } = null!;
        public string DisplayName { get; set; } = string.Empty;
    }

    public class InvoiceLookupItem
    {
        public Guid Id { get; set; }
        public Invoice Invoice { get; set; } = null!;
        public string DisplayInfo { get; set; } = string.Empty;
    }
}
