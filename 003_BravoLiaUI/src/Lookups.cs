using System;
using BravoLia.Core.Models;

namespace BravoLia.UI
{
    /// <summary>
    /// The display fields are set separately and are not derived from the wrapped model.
    /// </summary>
    public class CustomerLookupItem
    {
        public Guid Id { get; set; }
        /// <summary>
        /// null! only silences the compiler; the wrapped model stays null until assigned.
        /// </summary>
        public Customer Customer { get; set; } = null!;
        public string DisplayName { get; set; } = string.Empty;
    }

    public class ProductLookupItem
    {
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
