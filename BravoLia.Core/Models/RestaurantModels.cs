/*
 * Plain data shapes for the restaurant floor plan, table orders and their kitchen lines,
 * preparation stations, delivery drivers and meal-card payments, each tied to the table named in
 * its summary. Every Id starts as a fresh Guid and most timestamps as the UTC time of
 * construction, so an object made in code already carries them. The only computed member is the
 * kitchen card colour, which matches KitchenStatus exactly: EN_ATTENTE gives amber, EN_PRÉPARATION
 * blue, and any other value, including PRÊT, SERVI or an unaccented spelling, gives green.
 */
using System;
using System.Collections.Generic;

namespace BravoLia.Core.Models
{
    /// <summary>Salle / zone du plan de salle (table restaurant_rooms).</summary>
    public class RestaurantZone
    {
        /// <summary>
        /// Set at construction, so two zones built in code never share an Id.
        /// </summary>
        public Guid Id { get; set; } = Guid.NewGuid();
        public Guid StoreId { get; set; }
        public string Name { get; set; } = string.Empty;
        /// <summary>
        /// New zones sort at position 1 unless set otherwise.
        /// </summary>
        public int SortOrder { get; set; } = 1;

        /// <summary>Pictogramme affiché devant le nom sur les boutons de zone (pas de colonne).</summary>
        public string Icon { get; set; } = "🍽";
    }

    /// <summary>Table du plan de salle (table restaurant_tables).</summary>
    public class RestaurantTable
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        /// <summary>
        /// Holds a RestaurantZone Id, and the zone's name is only carried in ZoneName from the
        /// join.
        /// </summary>
        public Guid RoomId { get; set; }
        public string TableNumber { get; set; } = string.Empty;
        /// <summary>
        /// New tables default to four seats and the LIBRE status.
        /// </summary>
        public int Capacity { get; set; } = 4;

        /// <summary>LIBRE, OCCUPÉE, ...</summary>
        public string Status { get; set; } = "LIBRE";
        /// <summary>
        /// The occupancy fields default to null or zero, which describes a free table with no
        /// order.
        /// </summary>
        public string? CurrentWaiter { get; set; }
        public decimal CurrentTotal { get; set; }
        public Guid? ActiveOrderId { get; set; }
        public DateTime? OccupiedSince { get; set; }
        public int PositionX { get; set; }
        public int PositionY { get; set; }

        /// <summary>Nom de la salle (jointure restaurant_rooms).</summary>
        public string? ZoneName { get; set; }
    }

    /// <summary>Commande de table (table restaurant_orders) et ses lignes.</summary>
    public class RestaurantOrder
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public Guid TableId { get; set; }
        public string TableNumber { get; set; } = string.Empty;
        public string WaiterName { get; set; } = string.Empty;
        /// <summary>
        /// SubTotal and TotalAmount are stored values, and nothing here sums Items, so code that
        /// changes lines must update both.
        /// </summary>
        public decimal SubTotal { get; set; }
        public decimal TotalAmount { get; set; }
        /// <summary>
        /// New orders start as EN_COURS.
        /// </summary>
        public string Status { get; set; } = "EN_COURS";
        public DateTime CreatedAt { get; set; } = DateTime.UtcNow;

        /// <summary>Nombre de couverts (non stocké).</summary>
        public int GuestCount { get; set; }

        /// <summary>Note générale de la commande, imprimée sur le bon cuisine (non stockée).</summary>
        public string? CustomerNotes { get; set; }

        /// <summary>
        /// Starts empty rather than null, so callers can add or loop over lines without a null
        /// check.
        /// </summary>
        public List<RestaurantOrderItem> Items { get; set; } = new List<RestaurantOrderItem>();
    }

    /// <summary>Ligne de commande envoyée en cuisine (table restaurant_order_items).</summary>
    public class RestaurantOrderItem
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public Guid OrderId { get; set; }
        public Guid ProductId { get; set; }
        public string ProductName { get; set; } = string.Empty;
        /// <summary>
        /// Decimal, so fractional quantities such as 0.5 fit.
        /// </summary>
        public decimal Quantity { get; set; }
        public decimal UnitPrice { get; set; }
        public string? Notes { get; set; }

        /// <summary>Poste de préparation (CUISINE, GRILL, PIZZA, BAR...).</summary>
        public string Station { get; set; } = "CUISINE";

        /// <summary>EN_ATTENTE, EN_PRÉPARATION, PRÊT, SERVI.</summary>
        public string KitchenStatus { get; set; } = "EN_ATTENTE";
        public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
        /// <summary>
        /// Nullable and unset on a new line, unlike CreatedAt, which is filled at construction.
        /// </summary>
        public DateTime? PreparationStartedAt { get; set; }
        public DateTime? ReadyAt { get; set; }
        public DateTime? ServedAt { get; set; }

        /// <summary>Couleur de bordure de la carte KDS, mêmes teintes que le bouton d'étape.</summary>
        public string KitchenStatusBadgeColor => KitchenStatus switch
        {
            "EN_ATTENTE" => "#D97706",
            "EN_PRÉPARATION" => "#3B82F6",
            _ => "#059669"
        };
    }

    /// <summary>Poste de préparation cuisine (table kitchen_station_configs).</summary>
    public class KitchenStationConfig
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public Guid StoreId { get; set; }
        public string Code { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public string Color { get; set; } = "#EF4444";
        /// <summary>
        /// Null when no printer is assigned to the station.
        /// </summary>
        public Guid? AssignedPrinterId { get; set; }
        public bool IsActive { get; set; } = true;
    }

    /// <summary>Livreur (table delivery_drivers).</summary>
    public class DeliveryDriver
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public Guid TenantId { get; set; }
        public string Name { get; set; } = string.Empty;
        public string Phone { get; set; } = string.Empty;
        public string Vehicle { get; set; } = string.Empty;
        /// <summary>
        /// Availability and IsActive are separate flags, both true for a new driver, and
        /// TotalDeliveries starts at zero.
        /// </summary>
        public bool IsAvailable { get; set; } = true;
        public int TotalDeliveries { get; set; }
        public bool IsActive { get; set; } = true;
        public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    }

    /// <summary>Encaissement par carte repas / ticket restaurant (table restaurant_card_transactions).</summary>
    public class RestaurantCardTransaction
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public Guid TenantId { get; set; }
        public Guid StoreId { get; set; }
        public Guid TerminalId { get; set; }
        public Guid SessionId { get; set; }
        public Guid? SaleId { get; set; }
        public string DocumentNumber { get; set; } = string.Empty;
        public Guid OperatorId { get; set; }
        public string OperatorCode { get; set; } = string.Empty;
        public string OperatorName { get; set; } = string.Empty;
        public string CardType { get; set; } = "Carte Repas";
        /// <summary>
        /// Gross amount, rate, commission and net are independent stored values, and this class
        /// derives none of them from the others.
        /// </summary>
        public decimal GrossAmount { get; set; }
        public decimal CommissionRate { get; set; }
        public decimal CommissionAmount { get; set; }
        public decimal NetAmount { get; set; }
        public string TransactionNumber { get; set; } = string.Empty;
        public string AuthorizationCode { get; set; } = string.Empty;
        public string PosTerminalIdentifier { get; set; } = "TPE-001";
        public string? MaskedCardNumber { get; set; }
        /// <summary>
        /// A new transaction starts as COMPLETED and UNRECONCILED, with SettledAt and
        /// ReconciliationId unset.
        /// </summary>
        public string Status { get; set; } = "COMPLETED";
        public string? ErrorReason { get; set; }
        public Guid UserId { get; set; }
        public string UserName { get; set; } = string.Empty;
        public string? RawResponseJson { get; set; }
        public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
        public DateTime? SettledAt { get; set; }
        public Guid? ReconciliationId { get; set; }
        public string ReconciliationStatus { get; set; } = "UNRECONCILED";
        /// <summary>
        /// Set once at construction, and nothing in this class refreshes it when other properties
        /// change.
        /// </summary>
        public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;

        /// <summary>Auteur de l'encaissement (non stocké, user_id en tient lieu).</summary>
        public Guid CreatedByUserId { get; set; }
    }
}
