/*
 * An order model that stores customer, totals, payment, delivery and linked-document data, and
 * derives display text and badge colours for the views from it. Label and colour properties come
 * in sets that repeat the same precedence tests over TableNumber, OrderSource, ServerName, Notes
 * and OrderType, so a rule changed in one member of a set has to be repeated in its siblings or
 * labels and colours drift apart. Status strings are compared exactly, accents included. Small
 * companion classes hold the status change log, per-product stock reservations and daily counters.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BravoLia.Core.Models
{
    public class Order
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public Guid TenantId { get; set; }
        public Guid StoreId { get; set; }
        public Guid? TerminalId { get; set; }

        public string OrderNumber { get; set; } = string.Empty;
        public string OrderType { get; set; } = "COMMANDE_CLIENT";
        public string AcquisitionSource { get; set; } = "DIRECT";

        public string? CommercialName { get; set; }
        public Guid? CommercialId { get; set; }

        public Guid? CustomerId { get; set; }
        /// <summary>
        /// The default "Client Passager" is compared literally in DisplayOriginLabel to leave the
        /// name out of online labels.
        /// </summary>
        public string CustomerName { get; set; } = "Client Passager";
        public string CustomerPhone { get; set; } = string.Empty;
        public string CustomerEmail { get; set; } = string.Empty;
        public string CustomerAddress { get; set; } = string.Empty;
        public string CustomerTaxNumber { get; set; } = string.Empty;

        public decimal SubTotal { get; set; }
        public decimal DiscountTotal { get; set; }
        public decimal TaxAmount { get; set; }
        public decimal DeliveryFee { get; set; }
        public decimal TotalAmount { get; set; }
        public decimal PaidAmount { get; set; }
        /// <summary>
        /// Clamped at zero, so an overpaid order shows nothing remaining: total 50, paid 60 gives 0
        /// rather than -10.
        /// </summary>
        public decimal RemainingAmount => Math.Max(0, TotalAmount - PaidAmount);

        public string Status { get; set; } = "CONFIRMÉE";
        public string PaymentStatus { get; set; } = "NON_PAYE";
        public string PaymentMethod { get; set; } = "ESPECES";
        public string? PaymentReference { get; set; }

        public string? DeliveryAddress { get; set; }
        public string? DeliveryGovernorate { get; set; }
        public Guid? DeliveryDriverId { get; set; }
        public string? DeliveryDriverName { get; set; }
        public DateTime? DeliveryScheduledAt { get; set; }
        public string? DeliveryInstructions { get; set; }
        public string DeliveryStatus { get; set; } = "AUCUNE";

        public string? Notes { get; set; }
        public Guid UserId { get; set; }
        public string? UserName { get; set; }
        public string? StoreName { get; set; }

        public Guid? LinkedQuoteId { get; set; }
        public string? LinkedQuoteNumber { get; set; }
        public Guid? LinkedDeliveryNoteId { get; set; }
        public string? LinkedDeliveryNoteNumber { get; set; }
        public Guid? LinkedInvoiceId { get; set; }
        public string? LinkedInvoiceNumber { get; set; }

        public string? CancellationReason { get; set; }
        public DateTime? CancelledAt { get; set; }
        public string? CancelledBy { get; set; }

        /// <summary>
        /// Each quantity is cast to int before summing, so fractional quantities are truncated one
        /// by one: 1.5 and 2.5 count as 1 + 2 = 3. A null Items list gives 0.
        /// </summary>
        public int ItemsCount => Items?.Sum(i => (int)i.Quantity) ?? 0;
        /// <summary>
        /// N3 prints three decimals, so 12.5 becomes "12.500 DT"; group and decimal separators
        /// follow the current culture.
        /// </summary>
        public string FormattedTotal => $"{TotalAmount:N3} DT";
        /// <summary>
        /// CreatedAt defaults to UTC, so it is converted to local time before formatting.
        /// </summary>
        public string FormattedDate => CreatedAt.ToLocalTime().ToString("dd/MM/yyyy HH:mm");
        /// <summary>
        /// Matching is exact, accents and case included; any status not listed, such as a misspelt
        /// one, falls to the slate default.
        /// </summary>
        public string StatusBadgeColor => Status switch
        {
            "BROUILLON" => "#64748B", // Slate
            "CONFIRMÉE" => "#2563EB", // Blue
            "EN_PRÉPARATION" => "#D97706", // Amber warm orange
            "PRÊTE" => "#059669", // Emerald green
            "À_LIVRÉER" or "EN_LIVRAISON" => "#7C3AED", // Violet purple
            "LIVRÉE" or "RETIRÉE" => "#0D9488", // Teal
            "TERMINÉE" or "PAYÉE" => "#10B981", // Vibrant Emerald
            "ANNULÉE" or "REFUSÉE" => "#EF4444", // Crimson red
            _ => "#475569"
        };
        /// <summary>
        /// Both the accented and unaccented spellings count as paid or partly paid; anything else,
        /// including the default NON_PAYE, shows red.
        /// </summary>
        public string PaymentBadgeColor => PaymentStatus switch
        {
            "PAYE" or "PAYÉE" => "#10B981", // Emerald
            "PARTIELLEMENT_PAYE" or "PARTIELLEMENT_PAYÉE" => "#F59E0B", // Amber
            _ => "#EF4444" // Red
        };
        /// <summary>
        /// Returns the same colour as PaymentBadgeColor.
        /// </summary>
        public string? PaymentBadgeBg => PaymentBadgeColor; // Mapped as background for compatibility
        public string FormattedTime => CreatedAt.ToLocalTime().ToString("HH:mm");
        public string FormattedDateOnly => CreatedAt.ToLocalTime().ToString("dd/MM/yyyy");

        // Smart Context Resolution Layer (Business Resolution)
        public string DisplayTableBadge
        {
            // Precedence is a non-blank TableNumber, then a KIOSK source, then a takeaway type,
            // then counter, so a kiosk order carrying table "5" shows "Table 5". TableBadgeBg and
            // TableBadgeBorder test the same cases in the same order.
            get
            {
                if (!string.IsNullOrWhiteSpace(TableNumber))
                    return $"🍽️ Table {TableNumber}";
                if (OrderSource == "KIOSK")
                    return "🖥️ BORNE KIOSK";
                if (OrderType == "A_EMPORTER" || OrderType == "TAKEAWAY")
                    return "🛍️ À EMPORTER";
                return "🏪 COMPTOIR";
            }
        }

        public string TableBadgeBg
        {
            get
            {
                if (!string.IsNullOrWhiteSpace(TableNumber)) return "#0284C7"; // Sky Blue
                if (OrderSource == "KIOSK") return "#7C3AED"; // Kiosk Violet
                if (OrderType == "A_EMPORTER" || OrderType == "TAKEAWAY") return "#EA580C"; // Takeaway Orange
                return "#334155"; // Slate Counter
            }
        }

        public string TableBadgeBorder
        {
            get
            {
                if (!string.IsNullOrWhiteSpace(TableNumber)) return "#38BDF8";
                if (OrderSource == "KIOSK") return "#A855F7";
                if (OrderType == "A_EMPORTER" || OrderType == "TAKEAWAY") return "#FB923C";
                return "#475569";
            }
        }

        // --- Merged Origin & Actor Tracker ---
        public string? CashierId { get; set; }
        public string? CashierName { get; set; }
        public string? ServerId { get; set; }
        public string? ServerName { get; set; }
        public string? CookId { get; set; }
        public string? CookName { get; set; }

        public string DisplayOriginLabel
        {
            get
            {
                // Kiosk detection ignores case on OrderSource and also fires when Notes contains
                // "Borne" anywhere, whatever the source.
                if (OrderSource.Equals("KIOSK", StringComparison.OrdinalIgnoreCase) || 
                    OrderSource.Equals("BORNE", StringComparison.OrdinalIgnoreCase) ||
                    (Notes?.Contains("Borne", StringComparison.OrdinalIgnoreCase) ?? false))
                {
                    // The terminal code is left out when blank or equal to the default "POS-01":
                    // code "K-03" gives "🖥️ Borne Kiosk (K-03)".
                    return string.IsNullOrWhiteSpace(TerminalCode) || TerminalCode == "POS-01" ? "🖥️ Borne Kiosk" : $"🖥️ Borne Kiosk ({TerminalCode})";
                }

                // Any non-blank ServerName makes this a waiter order even when the source is POS.
                // With source WAITER, no server name and table "4", the label is "🍽️ Serveur :
                // Serveur - Table 4".
                if (OrderSource.Equals("WAITER", StringComparison.OrdinalIgnoreCase) || 
                    OrderSource.Equals("SERVEUR", StringComparison.OrdinalIgnoreCase) ||
                    !string.IsNullOrWhiteSpace(ServerName))
                {
                    string svrStr = !string.IsNullOrWhiteSpace(ServerName) ? ServerName : "Serveur";
                    string tableStr = !string.IsNullOrWhiteSpace(TableNumber) ? $" - Table {TableNumber}" : "";
                    return $"🍽️ Serveur : {svrStr}{tableStr}";
                }

                if (OrderSource.Equals("WEB", StringComparison.OrdinalIgnoreCase) || 
                    OrderSource.Equals("CLIENT", StringComparison.OrdinalIgnoreCase) ||
                    OrderSource.Equals("DISTANCE", StringComparison.OrdinalIgnoreCase))
                {
                    // The customer name is appended only when it is neither blank nor the walk-in
                    // default.
                    string webCustomer = !string.IsNullOrWhiteSpace(CustomerName) && CustomerName != "Client Passager" ? $" ({CustomerName})" : "";
                    return $"🌐 Client En Ligne{webCustomer}";
                }

                // Unlike DisplayTableBadge, the table is checked only after kiosk, waiter and
                // online sources, so a kiosk order with a table is labelled as kiosk here.
                if (!string.IsNullOrWhiteSpace(TableNumber))
                    return $"🍽️ Table {TableNumber}";
                
                if (OrderType == "A_EMPORTER" || OrderType == "TAKEAWAY")
                    return "🛍️ À Emporter";

                // Only a null UserName is replaced by "Comptoir"; an empty one yields empty
                // parentheses.
                return $"🏪 Caisse Directe ({(UserName ?? "Comptoir")})";
            }
        }

        public string DisplayActorSummary
        {
            get
            {
                // The ?? operators replace only nulls, so a blank name or table prints as empty
                // text.
                return $"Serveur: {ServerName ?? "Non assigné"} | Caissier: {CashierName ?? "Caisse"} | Table: {TableNumber ?? "-"}";
            }
        }

        public string DisplayOriginBg
        {
            get
            {
                if (OrderSource.Equals("KIOSK", StringComparison.OrdinalIgnoreCase) || OrderSource.Equals("BORNE", StringComparison.OrdinalIgnoreCase) ||
                    (Notes?.Contains("Borne", StringComparison.OrdinalIgnoreCase) ?? false)) return "#064E3B";
                if (OrderSource.Equals("WAITER", StringComparison.OrdinalIgnoreCase) || OrderSource.Equals("SERVEUR", StringComparison.OrdinalIgnoreCase) || !string.IsNullOrWhiteSpace(ServerName)) return "#78350F";
                // DISTANCE is not matched here, unlike in DisplayOriginLabel, so those orders get
                // the default colour; table and takeaway orders also share the default.
                if (OrderSource.Equals("WEB", StringComparison.OrdinalIgnoreCase) || OrderSource.Equals("CLIENT", StringComparison.OrdinalIgnoreCase)) return "#1E3A8A";
                return "#1E293B";
            }
        }

        public string DisplayOriginBorder
        {
            get
            {
                if (OrderSource.Equals("KIOSK", StringComparison.OrdinalIgnoreCase) || OrderSource.Equals("BORNE", StringComparison.OrdinalIgnoreCase) ||
                    (Notes?.Contains("Borne", StringComparison.OrdinalIgnoreCase) ?? false)) return "#10B981";
                if (OrderSource.Equals("WAITER", StringComparison.OrdinalIgnoreCase) || OrderSource.Equals("SERVEUR", StringComparison.OrdinalIgnoreCase) || !string.IsNullOrWhiteSpace(ServerName)) return "#F59E0B";
                // Same tests as DisplayOriginBg, so DISTANCE orders again fall to the default
                // border.
                if (OrderSource.Equals("WEB", StringComparison.OrdinalIgnoreCase) || OrderSource.Equals("CLIENT", StringComparison.OrdinalIgnoreCase)) return "#3B82F6";
                return "#475569";
            }
        }

        // --- In-Store F&B & Kiosk Options ---
        public string? TableNumber { get; set; }
        /// <summary>
        /// Builds text like "2 × Pizza, 1 × Soda" with each quantity truncated to int; a null or
        /// empty list gives "Aucun article".
        /// </summary>
        public string? ItemsSummary => Items != null && Items.Any() 
            ? string.Join(", ", Items.Select(i => $"{(int)i.Quantity} × {i.ProductName}")) 
            : "Aucun article";
        /// <summary>
        /// The default POS matches none of the origin tests, so an untouched order falls through to
        /// the table, takeaway or counter branches.
        /// </summary>
        public string OrderSource { get; set; } = "POS";
        /// <summary>
        /// The default equals the code DisplayOriginLabel treats as no terminal, so default kiosk
        /// orders show no code.
        /// </summary>
        public string TerminalCode { get; set; } = "POS-01";
        public string KioskMode { get; set; } = "DIRECT_PAY";
        public int SequenceNumber { get; set; } = 1;
        public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
        public DateTime? ConfirmedAt { get; set; }
        public DateTime? PreparationStartedAt { get; set; }
        public DateTime? ReadyAt { get; set; }
        public DateTime? DeliveredAt { get; set; }
        public DateTime? CompletedAt { get; set; }
        public DateTime? PaidAt { get; set; }

        // --- Device ---
        public string DeviceId { get; set; } = "POS-01";
        public string DeviceName { get; set; } = "Caisse Principale";

        // --- Child Collections ---
        public List<OrderEvent> Events { get; set; } = new();
        public List<OrderItem> Items { get; set; } = new();
        public List<OrderStatusHistory> StatusHistory { get; set; } = new();
        public List<OrderStockReservation> Reservations { get; set; } = new();
        /// <summary>
        /// Alias over Reservations: both names read the same list, and assigning either replaces it
        /// for both.
        /// </summary>
        public List<OrderStockReservation> StockReservations { get => Reservations; set => Reservations = value; }
    }

    /// <summary>
    /// One row per status change; OldStatus is nullable so an entry can have no previous status.
    /// </summary>
    public class OrderStatusHistory
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public Guid OrderId { get; set; }
        public string? OldStatus { get; set; }
        public string NewStatus { get; set; } = string.Empty;
        public Guid UserId { get; set; }
        public string UserName { get; set; } = string.Empty;
        public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
        public string? Notes { get; set; }

        public string FormattedTimestamp => CreatedAt.ToLocalTime().ToString("dd/MM/yyyy HH:mm");
    }

    /// <summary>
    /// Quantity of one product held in one store for an order; a new row starts ACTIVE with
    /// ReleasedAt null.
    /// </summary>
    public class OrderStockReservation
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public Guid OrderId { get; set; }
        public Guid ProductId { get; set; }
        public Guid StoreId { get; set; }
        public decimal QuantityReserved { get; set; }
        public string Status { get; set; } = "ACTIVE";
        public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
        public DateTime? ReleasedAt { get; set; }
    }

    /// <summary>
    /// Plain counters with no logic; whoever builds the object fills every value.
    /// </summary>
    public class OrderStats
    {
        public int TotalToday { get; set; }
        public int InPreparation { get; set; }
        public int Ready { get; set; }
        public int ToDeliver { get; set; }
        public int Completed { get; set; }
        public int Cancelled { get; set; }
        public decimal TotalRevenueToday { get; set; }
    }
}
