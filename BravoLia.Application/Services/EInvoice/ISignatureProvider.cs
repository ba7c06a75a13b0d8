using BravoLia.Core.Models;

namespace BravoLia.Application.Services.EInvoice
{
    /// <summary>
    /// Pluggable signature strategy for TEIF XML.
    /// </summary>
    public interface ISignatureProvider
    {
        /// <summary>
        /// SignTeifXml returns a tuple whose errorMessage carries the reason when success is false.
        /// </summary>
        string ProviderName { get; }
        /// <summary>
        /// A provider that cannot sign reports it through CanSign.
        /// </summary>
        bool CanSign { get; }

        (bool success, string signedXml, string certThumbprint, string errorMessage) SignTeifXml(
            string originalXml,
            TenantEInvoiceConfiguration config);
    }
}
