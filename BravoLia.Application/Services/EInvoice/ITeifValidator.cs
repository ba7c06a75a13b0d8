using BravoLia.Core.Models;

namespace BravoLia.Application.Services.EInvoice
{
    /// <summary>
    /// Validates the TEIF invoice model together with its XML content.
    /// </summary>
    public interface ITeifValidator
    {
        /// <summary>
        /// Takes both the model and its XML so the two can be checked together.
        /// </summary>
        TeifValidationResult ValidateTeif(TeifInvoiceModel model, string xmlContent);
    }
}
