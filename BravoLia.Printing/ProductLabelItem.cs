namespace BravoLia.Printing
{
    /// <summary>
    /// One product to print as a price label (ProductLabelGenerator).
    /// </summary>
    public class ProductLabelItem
    {
        public string Name { get; set; }
        public string Reference { get; set; }
        public string Sku { get; set; }
        public string Barcode { get; set; }
        public decimal Price { get; set; }
        public int PrintQuantity { get; set; } = 1;
    }
}
