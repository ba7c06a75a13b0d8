using BravoLia.Core.Models;
using System;
using System.Collections.Generic;

namespace BravoLia.UI
{
    /// <summary>
    /// Article dans le panier du kiosque — supporte les produits composés
    /// </summary>
    public class KioskCartItem
    {
        public Product? Product
        {
            get => _product;
            // Clearing the product to null keeps the previous ProductId, name, preparation flag
            // and station.
            set
            {
                _product = value;
                if (value != null)
                {
                    ProductId = value.Id;
                    // Setting the product overwrites any name assigned earlier; a later Name
                    // assignment overrides it.
                    _name = value.Name;
                    RequiresPreparation = value.RequiresPreparation;
                    // A product with no station code is routed to "CUISINE", the same as the
                    // default below.
                    KitchenStationCode = string.IsNullOrEmpty(value.KitchenStationCode) ? "CUISINE" : value.KitchenStationCode;
                }
            }
        }
        private Product? _product;

        public Guid ProductId { get; set; }
        public int Quantity { get; set; } = 1;
        /// <summary>Prix de base du produit (hors suppléments)</summary>
        public decimal BasePrice { get; set; } = 0m;
        /// <summary>Total des suppléments (peuvent être négatifs = retrait)</summary>
        public decimal SupplementsTotal { get; set; } = 0m;
        /// <summary>Prix unitaire final = BasePrice + SupplementsTotal</summary>
        private decimal _unitPrice = 0m;
        /// <summary>
        /// Any positive value set here wins over BasePrice + SupplementsTotal; zero or a negative
        /// value falls back to the sum, so a free item always shows the computed price.
        /// </summary>
        public decimal UnitPrice
        {
            // Example: BasePrice 8.50 and SupplementsTotal -0.50 with no override give 8.00.
            get => _unitPrice > 0 ? _unitPrice : (BasePrice + SupplementsTotal);
            set => _unitPrice = value;
        }
        /// <summary>
        /// Example: UnitPrice 8.00 with Quantity 3 gives 24.00; the line total is recomputed on
        /// every read.
        /// </summary>
        public decimal TotalPrice => UnitPrice * Quantity;
        /// <summary>Alias de TotalPrice — utilisé par les wizards composés</summary>
        public decimal TotalLine => TotalPrice;
        /// <summary>Nom du produit — fallback sur Product.Name si non défini</summary>
        private string _name = "";
        public string Name
        {
            // An empty name falls back to the product's current name, or to "" when there is no
            // product.
            get => string.IsNullOrEmpty(_name) ? (_product?.Name ?? "") : _name;
            set => _name = value;
        }
        public bool RequiresPreparation { get; set; }
        /// <summary>Résumé de la personnalisation pour l'affichage panier</summary>
        public string CustomizationSummary
        {
            get
            {
                var parts = new List<string>();
                if (!string.IsNullOrEmpty(DrinkSize))  parts.Add($"Boisson: {DrinkSize}");
                if (!string.IsNullOrEmpty(SideDish))   parts.Add($"Accomp.: {SideDish}");
                if (Supplements.Count > 0)             parts.Add($"Extra: {string.Join(", ", Supplements)}");
                if (Preferences.Count > 0)             parts.Add(string.Join(", ", Preferences));
                // Empty parts are skipped, so a plain item yields "" rather than stray separators.
                return parts.Count > 0 ? string.Join(" • ", parts) : "";
            }
        }

        // ─── Personnalisation ─────────────────────────────────────────────
        /// <summary>Taille de boisson choisie dans le menu</summary>
        public string DrinkSize { get; set; } = "";
        /// <summary>Accompagnement choisi (Frites/Salade/Sans accompagnement)</summary>
        public string SideDish  { get; set; } = "";
        /// <summary>Suppléments ajoutés (ex: ["Cheese Bacon", "Sauce Fromage"])</summary>
        public List<string> Supplements { get; set; } = new();
        /// <summary>Préférences (ex: ["Menu", "Sans cornichons"])</summary>
        public List<string> Preferences { get; set; } = new();
        public string KitchenStationCode { get; set; } = "CUISINE";

        // ─── Image pour affichage UI ────
        public string ImageUrl { get; set; } = "";
    }
}
