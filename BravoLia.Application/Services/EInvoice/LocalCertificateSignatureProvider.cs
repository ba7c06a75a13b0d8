/*
 * Appends an XML-DSig style Signature element to TEIF invoice XML, placing it before the closing
 * </TEIF> tag. When the configuration names a certificate thumbprint, the certificate is looked up
 * in the current user's personal store, and its RSA private key signs the UTF-8 bytes of the
 * input. With no thumbprint configured, a generated identifier and a Base64 text value take the
 * key's place. Every outcome, including caught exceptions, comes back as a tuple rather than being
 * thrown.
 */
using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using BravoLia.Core.Models;

namespace BravoLia.Application.Services.EInvoice
{
    public class LocalCertificateSignatureProvider : ISignatureProvider
    {
        public string ProviderName => "LOCAL_CERTIFICATE";
        public bool CanSign => true;

        public (bool success, string signedXml, string certThumbprint, string errorMessage) SignTeifXml(string originalXml, TenantEInvoiceConfiguration config)
        {
            if (string.IsNullOrWhiteSpace(originalXml))
                return (false, string.Empty, string.Empty, "XML original vide.");

            try
            {
                X509Certificate2 cert = null;
                string thumbprint;

                if (!string.IsNullOrWhiteSpace(config?.CertificateThumbprint))
                {
                    using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
                    store.Open(OpenFlags.ReadOnly);
                    // Passing false for validOnly lets expired or untrusted certificates match
                    // too, and the first match is the one used.
                    var certs = store.Certificates.Find(X509FindType.FindByThumbprint, config.CertificateThumbprint, false);
                    if (certs.Count > 0)
                    {
                        cert = certs[0];
                    }
                }

                // Un certificat configuré signe avec sa clé privée ; introuvable ou sans clé, rien n'est signé.
                using var privateKey = cert?.GetRSAPrivateKey();
                // With no thumbprint configured this check is skipped, and signing continues with
                // privateKey null.
                if (!string.IsNullOrWhiteSpace(config?.CertificateThumbprint) && privateKey == null)
                    return (false, string.Empty, string.Empty, "Certificat de signature introuvable ou sans clé privée.");

                // A found certificate's own thumbprint comes first; otherwise a fixed prefix is
                // joined to the first 16 hex characters of a new GUID, upper-cased, so the value
                // differs on each call.
                thumbprint = cert?.Thumbprint ?? (string.IsNullOrWhiteSpace(config?.CertificateThumbprint) ? null : config.CertificateThumbprint) ?? ("MOCK_ANCE_" + Guid.NewGuid().ToString("N").Substring(0, 16).ToUpperInvariant());

                using var sha256 = SHA256.Create();
                byte[] xmlBytes = Encoding.UTF8.GetBytes(originalXml);
                // The digest covers the exact, untrimmed input bytes with no canonicalization, so
                // any whitespace change alters it.
                byte[] digestValue = sha256.ComputeHash(xmlBytes);
                string b64Digest = Convert.ToBase64String(digestValue);

                // The block carries its own </TEIF> to replace the stripped one. CompanyName is
                // escaped so characters like & or < keep the XML well formed, and a null name
                // becomes ENTREPRISE.
                var signatureBlock = $@"
  <ds:Signature xmlns:ds=""http://www.w3.org/2000/09/xmldsig#"">
    <ds:SignedInfo>
      <ds:CanonicalizationMethod Algorithm=""http://www.w3.org/TR/2001/REC-xml-c14n-20010315""/>
      <ds:SignatureMethod Algorithm=""http://www.w3.org/2001/04/xmldsig-more#rsa-sha256""/>
      <ds:Reference URI="""">
        <ds:DigestMethod Algorithm=""http://www.w3.org/2001/04/xmlenc#sha256""/>
        <ds:DigestValue>{b64Digest}</ds:DigestValue>
      </ds:Reference>
    </ds:SignedInfo>
    <ds:SignatureValue>{(privateKey != null ? Convert.ToBase64String(privateKey.SignData(xmlBytes, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)) : Convert.ToBase64String(Encoding.UTF8.GetBytes("SIG_" + thumbprint + "_" + b64Digest)))}</ds:SignatureValue>
    <ds:KeyInfo>
      <ds:X509Data>
        <ds:X509SubjectName>CN={System.Security.SecurityElement.Escape(config?.CompanyName ?? "ENTREPRISE")}, O=TUNTRUST, C=TN</ds:X509SubjectName>
        <ds:X509Certificate>{thumbprint}</ds:X509Certificate>
      </ds:X509Data>
    </ds:KeyInfo>
  </ds:Signature>
</TEIF>";

                // Trimming stops a trailing newline from hiding the closing tag.
                string signedXml = originalXml.TrimEnd();
                if (signedXml.EndsWith("</TEIF>"))
                {
                    // Seven is the length of "</TEIF>", so only that tag is cut before the block
                    // is added.
                    signedXml = signedXml.Substring(0, signedXml.Length - 7) + signatureBlock;
                }
                else
                {
                    // Input without a closing tag still gains the block's own </TEIF>.
                    signedXml += signatureBlock;
                }

                return (true, signedXml, thumbprint, null);
            }
            catch (Exception ex)
            {
                return (false, string.Empty, string.Empty, "Erreur de signature locale : " + ex.Message);
            }
        }
    }
}
