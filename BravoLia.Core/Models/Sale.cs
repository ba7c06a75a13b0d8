/*
 * A point-of-sale sale with totals, payments and lines, plus display fields and properties that
 * classify the sale from SaleSource, Status and DocumentNumber. SaleTypeDisplay is the one
 * classifier; SaleTypeBadgeColor and SaleTypeIcon switch on the exact labels it returns, so
 * renaming a label means updating both switches or the sale falls to the caisse defaults.
 * SalePayment holds one payment, with optional field groups for cash, check, wire and card.
 */
using System;
using System.Collections.Generic;

namespace BravoLia.Core.Models
{
    public class Sale
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public Guid TenantId { get; set; }
        public Guid StoreId { get; set; }
        public Guid TerminalId { get; set; }
        public Guid SessionId { get; set; }
        public Guid? CustomerId { get; set; }
        public Guid UserId { get; set; }
        public string DocumentNumber { get; set; } = string.Empty; // Numéro unique de ticket ou de facture
        public string Status { get; set; } = "COMPLETED"; // COMPLETED, VOIDED, REFUNDED
        public decimal SubTotal { get; set; }
        public decimal DiscountTotal { get; set; }
        public decimal TaxTotal { get; set; }
        public decimal TotalAmount { get; set; }
        public decimal PaidAmount { get; set; }
        public decimal ChangeAmount { get; set; }
        public string? PaymentMethod { get; set; }
        public string SaleSource { get; set; } = "POS";
        public Guid? OriginalSaleId { get; set; } // Pour les remboursements/avoirs lié à une vente d'origine
        public string? VoidReason { get; set; }
        public DateTime? VoidedAt { get; set; }
        public Guid? VoidedBy { get; set; }
        public string? Notes { get; set; }
        public DateTime CreatedAt { get; set; } = DateTime.UtcNow;

        // Champs d'affichage enrichis (Client, Caissier)
        public string? CustomerName { get; set; }
        public string? UserName { get; set; }
        public string? PrimaryPaymentMethod { get; set; }
        /// <summary>
        /// Only UTC-kind values are converted; Local or Unspecified values come back unchanged, so
        /// a time loaded with Unspecified kind is not shifted.
        /// </summary>
        public DateTime LocalCreatedAt => CreatedAt.Kind == DateTimeKind.Utc ? CreatedAt.ToLocalTime() : CreatedAt;

        // Alias de compatibilité statique pour les vues POS.xaml existantes
        public string InvoiceNumber => DocumentNumber;
        public string ReceiptNumber => DocumentNumber;

        // Type de vente calculé pour l'affichage
        public string SaleTypeDisplay
        {
            get
            {
                // Trimming and upper-casing let " web " match WEB; a null source or number becomes
                // empty and matches no rule.
                var src = (SaleSource ?? "").Trim().ToUpperInvariant();
                var doc = (DocumentNumber ?? "").Trim().ToUpperInvariant();
                
                // Rules are tried in order and the first match wins: source CREDIT with a number
                // starting "VNT" is "Vente Normale". Status is compared raw, so only an exact
                // "CREDIT" counts.
                if (src == "NORMAL" || src == "NORMALE" || src == "COMMERCIAL" || src == "INVOICE" || src == "FACTURE" || doc.StartsWith("VNT"))
                    return "Vente Normale";
                if (src == "CREDIT" || Status == "CREDIT" || doc.StartsWith("CRD"))
                    return "Vente Crédit";
                if (src == "ORDER" || src == "COMMANDE" || doc.StartsWith("CMD"))
                    return "Commande";
                if (src == "ONLINE" || src == "WEB")
                    return "Vente En Ligne";
                
                // Everything else, including the default source POS, is a till sale.
                return "Vente Caisse";
            }
        }

        public string SaleTypeBadgeColor
        {
            get
            {
                // Keys must equal the SaleTypeDisplay strings exactly; the default arm covers
                // "Vente Caisse".
                return SaleTypeDisplay switch
                {
                    "Vente Normale" => "#4F46E5", // Indigo Normal
                    "Vente Crédit" => "#9333EA",  // Violet Crédit
                    "Commande" => "#D97706",      // Amber Commande
                    "Vente En Ligne" => "#2563EB", // Blue Web
                    _ => "#059669"                // Emerald Caisse
                };
            }
        }

        public string SaleTypeIcon
        {
            get
            {
                return SaleTypeDisplay switch
                {
                    "Vente Normale" => "🏪",
                    "Vente Crédit" => "💳",
                    "Commande" => "📦",
                    "Vente En Ligne" => "🌐",
                    _ => "🛒"
                };
            }
        }

        public List<SaleItem> Items { get; set; } = new();
        public List<SalePayment> Payments { get; set; } = new();
    }

    public class SalePayment
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public Guid SaleId { get; set; }
        public string Method { get; set; } = "CASH"; // CASH, CARD, CHECK, BANK_TRANSFER, LOYALTY_POINTS
        public decimal Amount { get; set; }
        
        // Espèces
        public decimal? AmountReceived { get; set; }
        public decimal? ChangeGiven { get; set; }

        // Chèque
        public string? CheckNumber { get; set; }
        public string? BankName { get; set; }
        public string? DrawerName { get; set; }
        public DateTime? CheckIssuedDate { get; set; }
        public DateTime? CheckDueDate { get; set; }

        // Virement
        public string? WireReference { get; set; }
        public string? EmittingBank { get; set; }
        public string? Iban { get; set; }
        public DateTime? WireDate { get; set; }

        // Carte Bancaire
        public string? CardTerminalId { get; set; }
        public string? CardTerminalName { get; set; }
        public string? TransactionReference { get; set; }
        public string? AuthorizationNumber { get; set; }
        public string? CardType { get; set; } // VISA, MASTERCARD

        public string PaymentStatus { get; set; } = "RECU"; // RECU, IMPAYE, ENCAISSE
        public string? Notes { get; set; }
        public DateTime CreatedAt { get; set; } = DateTime.UtcNow;

        // Alias dynamique pour compatibilité
        public string? ReferenceNumber { get => TransactionReference ?? CheckNumber ?? WireReference; set => TransactionReference = value; }
    }
}
