using System;

namespace BravoLia.Core.Models
{
    /// <summary>
    /// One entry of the menu catalogue (MenuCatalog.GetAllMenus). Top-level entries have no
    /// ParentMenuCode and name the navigation button that opens them.
    /// </summary>
    public class MenuDefinition
    {
        public string MenuCode { get; set; } = string.Empty;
        public string MenuLabel { get; set; } = string.Empty;
        public string? ParentMenuCode { get; set; }
        public string? Icon { get; set; }
        public string? NavButtonName { get; set; }
        public int SortOrder { get; set; }
    }

    /// <summary>A document linked to the one being printed (its source quote, delivery note, …).</summary>
    public class LinkedDocumentItem
    {
        public string DocumentType { get; set; } = string.Empty;
        public string DocumentNumber { get; set; } = string.Empty;
        public Guid DocumentId { get; set; }
        public string? Status { get; set; }
        public DateTime? Date { get; set; }
    }

    /// <summary>A sale line as shown when a sale's QR code is verified.</summary>
    public class SaleItemVerificationDto
    {
        public string ProductName { get; set; } = string.Empty;
        public decimal Quantity { get; set; }
        public decimal UnitPrice { get; set; }
        public decimal TotalPrice { get; set; }
        public int WarrantyMonths { get; set; }
        public DateTime? WarrantyExpiresAt { get; set; }
    }

    /// <summary>One numbered step of a help article (stored in steps_json).</summary>
    public class DocumentationStep
    {
        public int StepNumber { get; set; }
        public string Title { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
    }

    /// <summary>One image of a help article (stored in images_json).</summary>
    public class DocumentationImage
    {
        public string Url { get; set; } = string.Empty;
        public string? Caption { get; set; }
    }
}
