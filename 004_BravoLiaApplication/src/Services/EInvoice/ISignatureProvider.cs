using BravoLia.Core.Models;

namespace BravoLia.Application.Services.EInvoice
{
    /// <summary>
    /// Pluggable signature strategy for TEIF XML.
    /// </summary>
    public interface ISignatureProvider
    {
        /// <summary>
        /// Returns a tuple whose Error field carries the reason when IsSuccess is false.
        /// </summary>
        string ProviderName { get; }
        /// <summary>
        /// A provider that cannot sign reports it through CanSign.
        /// </summary>
        bool CanSign { get; }

        (bool IsSuccess, string Error, string SignedXml, string SignatureHash) SignTeifXml(
            string originalXml,
            TenantEInvoiceConfiguration config);
    }
}
