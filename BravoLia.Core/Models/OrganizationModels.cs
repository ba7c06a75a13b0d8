/*
 * Data shapes for a company's organization: the tenant with its legal identity and display and
 * format settings, and the tenant's stores, warehouses and brands. Store, Warehouse and Brand each
 * carry a TenantId. A warehouse can point to a store through StoreId, and a store can point to a
 * default warehouse through DefaultWarehouseId. A few properties are filled from a join or
 * subquery rather than held as the entity's own data (DefaultWarehouseName, StoreName,
 * ProductCount), and Tenant.CompanyName just returns Name. No class holds logic beyond its
 * property defaults.
 */
using System;

namespace BravoLia.Core.Models
{
    /// <summary>
    /// Société (ligne de la table tenants) : identité légale et réglages d'affichage.
    /// </summary>
    public class Tenant
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public string Name { get; set; } = string.Empty;
        public string? TradeName { get; set; }
        public string? TaxNumber { get; set; }
        public string? LegalId { get; set; }
        public string? Address { get; set; }
        /// <summary>
        /// City, PostalCode, Country, Currency, Timezone and PreferredLanguage default to Tunisian
        /// values. These defaults only affect a Tenant built in code before the properties are
        /// assigned.
        /// </summary>
        public string City { get; set; } = "Tunis";
        public string PostalCode { get; set; } = "1000";
        public string Country { get; set; } = "Tunisie";
        public string? Phone { get; set; }
        public string? Email { get; set; }
        public string? Website { get; set; }
        public string Currency { get; set; } = "DT";
        public string Timezone { get; set; } = "Africa/Tunis";
        public string DateFormat { get; set; } = "dd/MM/yyyy";
        /// <summary>
        /// N3 is a .NET standard numeric format string: group separators and three decimal places.
        /// For example, 1234.5 formats as 1,234.500 in the invariant culture. DecimalSeparator is
        /// held as its own setting next to it.
        /// </summary>
        public string NumberFormat { get; set; } = "N3";
        public string DecimalSeparator { get; set; } = ".";
        public string PreferredLanguage { get; set; } = "fr-FR";
        /// <summary>
        /// This defaults to false, so a newly constructed tenant reads as not configured until the
        /// flag is set.
        /// </summary>
        public bool IsConfigured { get; set; }
        public string? BankDetails { get; set; }
        public string? GeneralTerms { get; set; }
        public string? DocumentFooter { get; set; }
        public string? LogoUrl { get; set; }
        public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
        /// <summary>
        /// Both timestamps are taken from the UTC clock at construction. Nothing in this class
        /// refreshes UpdatedAt when other properties change.
        /// </summary>
        public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;

        /// <summary>Raison sociale (Name), comme CompanyDocumentSettings.CompanyName.</summary>
        public string CompanyName => Name;
    }

    /// <summary>Magasin / point de vente (table stores).</summary>
    public class Store
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public Guid TenantId { get; set; }
        /// <summary>
        /// Every new Store starts with code MAG-01 and type BOUTIQUE. Two stores created without
        /// setting Code therefore share the same code.
        /// </summary>
        public string Code { get; set; } = "MAG-01";
        public string Name { get; set; } = string.Empty;
        public string Type { get; set; } = "BOUTIQUE";
        public string? Address { get; set; }
        public string? City { get; set; }
        public string? PostalCode { get; set; }
        public string? Phone { get; set; }
        public string? Email { get; set; }
        public string? ManagerName { get; set; }
        public string? ManagerPhone { get; set; }
        public string OpeningHours { get; set; } = "08:00 - 20:00";
        public string? Description { get; set; }
        public bool IsDefault { get; set; }
        public Guid? DefaultWarehouseId { get; set; }
        public bool IsActive { get; set; } = true;
        /// <summary>
        /// Unlike Tenant, store timestamps are nullable and have no default, so they stay null
        /// until assigned.
        /// </summary>
        public DateTime? CreatedAt { get; set; }
        public DateTime? UpdatedAt { get; set; }

        /// <summary>Nom de l'entrepôt par défaut (jointure, 'Aucun' sinon).</summary>
        public string? DefaultWarehouseName { get; set; }
    }

    /// <summary>Entrepôt / dépôt de stock (table warehouses).</summary>
    public class Warehouse
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public Guid TenantId { get; set; }
        /// <summary>
        /// This link is optional. When it is null the warehouse is attached to no store, and the
        /// joined StoreName falls back to its placeholder.
        /// </summary>
        public Guid? StoreId { get; set; }
        public string Code { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public string? Address { get; set; }
        public string? City { get; set; }
        public string? Phone { get; set; }
        public string? ManagerName { get; set; }
        public string? Description { get; set; }
        /// <summary>
        /// The surface is nullable, so a warehouse can be saved without one.
        /// </summary>
        public decimal? SurfaceM2 { get; set; }
        public bool IsDefault { get; set; }
        public bool IsActive { get; set; } = true;
        public DateTime? CreatedAt { get; set; }
        public DateTime? UpdatedAt { get; set; }

        /// <summary>Nom du magasin rattaché (jointure, 'Non Assigné' sinon).</summary>
        public string? StoreName { get; set; }
    }

    /// <summary>Marque d'articles (table brands).</summary>
    public class Brand
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public Guid TenantId { get; set; }
        public string Code { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public string? LogoUrl { get; set; }
        public string? Description { get; set; }
        public string? Website { get; set; }
        public string? Country { get; set; }
        public bool IsActive { get; set; } = true;
        /// <summary>
        /// Brand stamps CreatedAt with the UTC clock at construction, while Store and Warehouse
        /// leave it null.
        /// </summary>
        public DateTime CreatedAt { get; set; } = DateTime.UtcNow;

        /// <summary>Nombre d'articles de la marque (sous-requête de GetBrands).</summary>
        public int ProductCount { get; set; }
    }
}
