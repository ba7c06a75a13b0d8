/*
 * Describes one order card on the customer display, keeping raw order fields as strings and
 * deriving display text from them. The ticket number, takeout flag, progress step and label,
 * priority badge and client message are computed on each read. They come from SequenceNumber,
 * OrderType, Status, Priority and TableNumber, so setting those fields is enough to change what
 * the card shows.
 */
using System;

namespace BravoLia.Application
{
    public class CustomerOrderCardViewModel
    {
        public string OrderId { get; set; } = "";
        public string OrderNumber { get; set; } = "";
        public int SequenceNumber { get; set; } = 1;
        /// <summary>
        /// Pads to at least two digits: 7 gives "#07" and 123 gives "#123".
        /// </summary>
        public string FormattedTicketNumber => $"#{SequenceNumber:D2}";
        
        public string OrderSource { get; set; } = "POS";
        public string OrderType { get; set; } = "SUR_PLACE";
        /// <summary>
        /// True whenever OrderType contains "EMPORTER" anywhere, ignoring case; the default
        /// "SUR_PLACE" is false.
        /// </summary>
        public bool IsTakeout => OrderType != null && OrderType.IndexOf("EMPORTER", StringComparison.OrdinalIgnoreCase) >= 0;
        
        public string CustomerName { get; set; } = "";
        public string TableNumber { get; set; } = "";
        public string WaiterName { get; set; } = "";
        
        public string Status { get; set; } = "IN_PREPARATION"; // RECEIVED, CONFIRMED, IN_PREPARATION, READY
        public string PaymentStatus { get; set; } = "PENDING"; // PAID, PENDING
        public string Priority { get; set; } = "NORMAL";
        
        public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
        public DateTime? ReadyAt { get; set; }
        
        public int SecondsRemaining { get; set; } = 10;
        
        /// <summary>
        /// Both flags use exact, case-sensitive comparisons, so "ready" or "paid" do not count.
        /// </summary>
        public bool IsReady => Status == "READY";
        public bool IsPaid => PaymentStatus == "PAID";

        // Computed progress step: 1=RECEIVED, 2=CONFIRMED, 3=IN_PREPARATION, 4=READY
        public int ProgressStep
        {
            get
            {
                // Any status outside the four known values maps to step 3, the same as in
                // preparation.
                return Status switch
                {
                    "RECEIVED"       => 1,
                    "CONFIRMED"      => 2,
                    "IN_PREPARATION" => 3,
                    "READY"          => 4,
                    _                => 3
                };
            }
        }

        public string ProgressLabel
        {
            get
            {
                // "RECEIVED" has no label of its own and shows the generic text, like any unknown
                // status.
                return Status switch
                {
                    "CONFIRMED" => "Confirmée",
                    "IN_PREPARATION" => "En préparation",
                    "READY" => "PRÊTE !",
                    _ => "En cours"
                };
            }
        }

        /// <summary>
        /// Any value other than exactly "NORMAL", including an empty string, shows the badge.
        /// </summary>
        public string PriorityBadge => Priority == "NORMAL" ? "" : "⚡ Prioritaire";

        public string ClientMessage
        {
            get
            {
                // Checks run in order: not ready gives the preparation message, then dine-in
                // without a table sends the customer to the counter, dine-in with a table names
                // it, and takeout points to the pickup counter.
                if (!IsReady)
                    return "Notre équipe prépare votre commande avec soin.";
                
                if (!IsTakeout)
                {
                    if (string.IsNullOrWhiteSpace(TableNumber))
                        return "Votre commande est prête. Merci de vous présenter au comptoir.";
                    return $"Votre commande est prête et va être servie à la Table {TableNumber}.";
                }
                return "Votre commande est prête. Merci de vous présenter au comptoir de retrait.";
            }
        }
    }
}
