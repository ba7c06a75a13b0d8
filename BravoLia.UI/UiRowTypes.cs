using System;
using System.Collections.Generic;
using BravoLia.Core.Models;

namespace BravoLia.UI
{
    /// <summary>
    /// Ligne d'une commande serveur saisie à la main (écran Commande Serveur).
    /// </summary>
    public class WaiterOrderLine
    {
        public string ProductName { get; set; } = string.Empty;
        public int Quantity { get; set; } = 1;
        public decimal Price { get; set; }
        public string Notes { get; set; } = string.Empty;
        public decimal TotalLine => Price * Quantity;
    }

    /// <summary>
    /// Commande serveur gardée en mémoire jusqu'à son envoi en caisse.
    /// </summary>
    public class WaiterOrder
    {
        public Guid Id { get; set; }
        public string TableNumber { get; set; } = string.Empty;
        public string WaiterName { get; set; } = string.Empty;
        public decimal TotalAmount { get; set; }
        public string Status { get; set; } = "PENDING";
        public DateTime CreatedAt { get; set; }
        public List<WaiterOrderLine> Lines { get; set; } = new();
    }

    /// <summary>
    /// Dossier de crédit client (Espace Crédit), enregistré en JSON. Le reste dû et le statut
    /// sont calculés depuis le total et le montant déjà payé.
    /// </summary>
    public class CreditSaleEntry
    {
        public Guid Id { get; set; }
        public Guid? SaleId { get; set; }
        public string DocumentNumber { get; set; } = string.Empty;
        public string CustomerName { get; set; } = string.Empty;
        public string CustomerPhone { get; set; } = string.Empty;
        public string CreditType { get; set; } = "Client";
        public decimal TotalAmount { get; set; }
        public decimal AmountPaid { get; set; }
        public DateTime DueDate { get; set; }
        public DateTime CreatedAt { get; set; } = DateTime.Now;
        public string Details { get; set; } = string.Empty;

        public decimal RemainingAmount => TotalAmount - AmountPaid;
        public string ProductSummary => Details;
        public string Status => RemainingAmount <= 0 ? "Réglé" : "Non réglé";
    }

    /// <summary>
    /// Ligne du panier de la fenêtre caisse (CashRegisterWindow).
    /// </summary>
    public class PosCartRow
    {
        public Product Product { get; set; } = null!;
        public int Quantity { get; set; } = 1;
        public string Name => Product?.Name ?? string.Empty;
        public decimal TotalPrice => (Product?.SellingPrice ?? 0m) * Quantity;
    }

    /// <summary>
    /// Ligne de la liste "Nouveau crédit manuel".
    /// </summary>
    public class ManuelCreditProduitItem
    {
        public string Sku { get; set; } = string.Empty;
        public string Designation { get; set; } = string.Empty;
        public int Quantity { get; set; } = 1;
        public decimal PrixUnitaire { get; set; }
        public decimal MontantTotal => Quantity * PrixUnitaire;
    }

    /// <summary>
    /// Client proposé dans la liste de la vente à crédit.
    /// </summary>
    public class CustomerComboItem
    {
        public Guid Id { get; set; }
        public string DisplayName { get; set; } = string.Empty;
    }

    /// <summary>
    /// Catégorie affichée sur la borne; Id null = tous les articles.
    /// </summary>
    public class KioskCategoryItem
    {
        public Guid? Id { get; set; }
        public string Name { get; set; } = string.Empty;
        public string Color { get; set; } = "#3B82F6";
    }

    /// <summary>
    /// Ligne de la grille des paramètres génériques d'une catégorie.
    /// </summary>
    public class GenericSettingViewModel
    {
        public Guid SettingId { get; set; }
        public string Key { get; set; } = string.Empty;
        public string Title { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
        public string ValueType { get; set; } = "STRING";
        public string CurrentValue { get; set; } = string.Empty;
        public string DefaultValue { get; set; } = string.Empty;
        public string Scope { get; set; } = string.Empty;
    }

    /// <summary>
    /// Ligne de la vente normale. UnitPrice est TTC, UnitPriceHT hors taxe; la remise en
    /// pourcentage porte sur le HT et chaque montant est arrondi à 3 décimales.
    /// </summary>
    public class NormalSaleItemViewModel
    {
        public Guid ProductId { get; set; }
        public string ProductSku { get; set; } = string.Empty;
        public string Barcode { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public decimal Quantity { get; set; } = 1m;
        public decimal UnitPrice { get; set; }
        public decimal UnitPriceHT { get; set; }
        public decimal TaxRate { get; set; }
        public decimal DiscountPercent { get; set; }

        public decimal DiscountAmount => Math.Round(Quantity * UnitPriceHT * DiscountPercent / 100m, 3);
        public decimal TotalHT => Math.Round(Quantity * UnitPriceHT, 3) - DiscountAmount;
        public decimal TotalTTC => Math.Round(TotalHT * (1m + TaxRate / 100m), 3);
    }

    /// <summary>
    /// Ligne du formulaire de commande; TotalPrice (TTC) est fixé à l'ajout de la ligne.
    /// </summary>
    public class OrderItemViewModel
    {
        public Guid Id { get; set; }
        public Guid ProductId { get; set; }
        public string Name { get; set; } = string.Empty;
        public string Sku { get; set; } = string.Empty;
        public decimal Quantity { get; set; }
        public decimal UnitPrice { get; set; }
        public decimal DiscountAmount { get; set; }
        public decimal TaxRate { get; set; }
        public decimal TotalPrice { get; set; }
    }

    /// <summary>
    /// Choix d'utilisateur de l'écran RBAC; Guid.Empty = profil du rôle.
    /// </summary>
    public class RbacUserOption
    {
        public Guid Id { get; set; }
        public string DisplayName { get; set; } = string.Empty;
    }
}
