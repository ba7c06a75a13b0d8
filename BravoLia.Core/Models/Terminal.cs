/*
 * Describes one point-of-sale device tied to a store, with its hardware options, assigned printer
 * and user, and status. A new instance defaults to an active POS terminal with a cash drawer and a
 * scanner.
 */
using System;

namespace BravoLia.Core.Models
{
    public class Terminal
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public Guid StoreId { get; set; }
        public string Code { get; set; } = "POS-01";
        public string Name { get; set; } = "Caisse Principale";
        public string DeviceIdentifier { get; set; } = string.Empty;
        public string Status { get; set; } = "ACTIVE";
        public bool HasCashDrawer { get; set; } = true;
        public bool HasBarcodeScanner { get; set; } = true;
        public Guid? AssignedPrinterId { get; set; }
        public bool HasCustomerDisplay { get; set; }
        public DateTime? LastSyncAt { get; set; }
        public Guid? AssignedUserId { get; set; }
        public bool IsActive { get; set; } = true;
        public string TerminalType { get; set; } = "POS";
        /// <summary>
        /// Starts as an empty string rather than JSON text, so code that parses it must handle the
        /// empty case first.
        /// </summary>
        public string ConfigJson { get; set; } = string.Empty;
    }
}
