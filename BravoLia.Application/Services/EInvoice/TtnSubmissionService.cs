/*
 * Sends a signed XML invoice through either the SFTP provider or the web-service provider, chosen
 * from the tenant's configuration. Status refresh always goes through a web-service provider. Each
 * service creates its provider instances once and reuses them for every call.
 */
using System.Net.Http;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using BravoLia.Core.Models;

namespace BravoLia.Application.Services.EInvoice
{
    public class TtnSubmissionService
    {
        private readonly DirectTtnWebServiceProvider _wsProvider = new DirectTtnWebServiceProvider();
        private readonly DirectTtnSftpProvider _sftpProvider = new DirectTtnSftpProvider();

        public ITtnProvider GetProvider(string connectionMode)
        {
            // Only the exact string SFTP selects SFTP. Null, empty or any other value, including
            // lower-case sftp, falls back to the web service.
            if (connectionMode == "SFTP")
            {
                return _sftpProvider;
            }
            return _wsProvider;
        }

        public Task<TtnSubmissionResult> SubmitAsync(string signedXml, string idempotencyKey, TenantEInvoiceConfiguration config)
        {
            // A null config means web-service mode, and that null config is still passed on to the
            // provider.
            var mode = config?.TtnConnectionMode ?? "WEBSERVICE";
            var provider = GetProvider(mode);
            return provider.SubmitInvoiceAsync(signedXml, idempotencyKey, config);
        }
    }

    public class TtnStatusService
    {
        /// <summary>
        /// Status is always fetched over the web service, using this service's own provider
        /// instance, whichever mode was used to submit.
        /// </summary>
        private readonly DirectTtnWebServiceProvider _wsProvider = new DirectTtnWebServiceProvider();

        public Task<TtnSubmissionResult> RefreshStatusAsync(string ttnReference, TenantEInvoiceConfiguration config)
        {
            return _wsProvider.GetInvoiceStatusAsync(ttnReference, config);
        }
    }
}
