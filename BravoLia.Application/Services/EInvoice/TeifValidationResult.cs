/*
 * Holds a validity flag that starts true, with separate lists for business and technical error
 * messages.
 */
using System.Collections.Generic;

namespace BravoLia.Application.Services.EInvoice
{
    public class TeifValidationResult
    {
        public bool IsValid { get; set; } = true;
        public List<string> BusinessErrors { get; set; } = new();
        public List<string> TechnicalErrors { get; set; } = new();
    }
}
