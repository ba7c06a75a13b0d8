/*
 * Describes a product category that may sit under a parent category, and derives the labels and
 * colours the UI shows for it. Every computed member reads only ParentId or IsActive, so those two
 * values alone decide the type label, the indent and the status badge.
 */
using System;

namespace BravoLia.Core.Models
{
    public class Category
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public Guid? TenantId { get; set; }
        public string Code { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public string? Description { get; set; }
        /// <summary>
        /// A null ParentId marks a top-level category. The derived members below test only this
        /// value, never ParentName.
        /// </summary>
        public Guid? ParentId { get; set; }
        public string? ParentName { get; set; }
        public string Color { get; set; } = "#3B82F6";
        public string Icon { get; set; } = "Tag";
        public int SortOrder { get; set; }
        public bool IsActive { get; set; } = true;
        public int ProductCount { get; set; }
        public string? ImageUrl { get; set; }
        
        // Dynamic UI UX Properties
        public bool IsSubCategory => ParentId.HasValue;
        public bool IsParentCategory => !ParentId.HasValue;
        public string DisplayIndentName => ParentId.HasValue ? $"↳  {Name}" : Name;
        public string CategoryTypeLabel => ParentId.HasValue ? "Sous-Catégorie" : "Catégorie Principale";
        public string CategoryTypeBadgeColor => ParentId.HasValue ? "#0D9488" : "#2563EB";
        public string StatusBadge => IsActive ? "🟢 Actif" : "🔴 Inactif";
        public string StatusColor => IsActive ? "#10B981" : "#EF4444";
    }
}
