/*
 * Picks and runs a signer for TEIF invoice XML. SignatureService maps the provider name in the
 * tenant configuration to one of two provider instances it holds. The DIGIGO provider passes the
 * work to a fresh local-certificate signer, so both paths end in
 * LocalCertificateSignatureProvider.SignTeifXml.
 */
using System.Security.Cryptography;
using BravoLia.Core.Models;

namespace BravoLia.Application.Services.EInvoice
{
    public class DigiGoSignatureProvider : ISignatureProvider
    {
        public string ProviderName => "DIGIGO";
        public bool CanSign => true;

        public (bool success, string signedXml, string certThumbprint, string errorMessage) SignTeifXml(string originalXml, TenantEInvoiceConfiguration config)
        {
            var localProvider = new LocalCertificateSignatureProvider();
            
            // Délégation à la signature locale
            return localProvider.SignTeifXml(originalXml, config);
        }
    }

    public class SignatureService
    {
        private readonly LocalCertificateSignatureProvider _localProvider = new LocalCertificateSignatureProvider();
        private readonly DigiGoSignatureProvider _digiGoProvider = new DigiGoSignatureProvider();

        public ISignatureProvider GetProvider(string providerName)
        {
            // The match is exact and case-sensitive, so null, any other name or a different casing
            // selects the local provider.
            return providerName == "DIGIGO" ? _digiGoProvider : _localProvider;
        }

        public (bool IsSuccess, string SignedXml, string Hash, string ErrorMessage) Sign(string xml, TenantEInvoiceConfiguration config)
        {
            // A null config falls back to LOCAL_CERTIFICATE. Tuple elements convert by position,
            // so Hash receives the provider's certThumbprint.
            var provider = GetProvider(config?.SignatureProvider ?? "LOCAL_CERTIFICATE");
            return provider.SignTeifXml(xml, config);
        }
    }
}
