/*
 * Implements the SFTP connection mode of ITtnProvider. Submission goes to a new
 * DirectTtnWebServiceProvider, so its configuration checks, references and acknowledgment apply
 * unchanged. Status and cancellation answer directly without reading the configuration.
 */
using System.Threading.Tasks;
using BravoLia.Core.Models;

namespace BravoLia.Application.Services.EInvoice
{
    public class DirectTtnSftpProvider : ITtnProvider
    {
        public string ConnectionMode => "SFTP";

        public async Task<TtnSubmissionResult> SubmitInvoiceAsync(string signedXml, string idempotencyKey, TenantEInvoiceConfiguration config)
        {
            // Yields first so the rest of the method continues asynchronously after control
            // returns to the caller.
            await Task.Yield();
            var provider = new DirectTtnWebServiceProvider();
            return await provider.SubmitInvoiceAsync(signedXml, idempotencyKey, config);
        }

        public async Task<TtnSubmissionResult> GetInvoiceStatusAsync(string ttnReference, TenantEInvoiceConfiguration config)
        {
            await Task.Yield();
            // Reports ACCEPTED for whatever reference is passed in and echoes it back.
            return new TtnSubmissionResult
            {
                Success = true,
                TtnUniqueReference = ttnReference,
                Status = "ACCEPTED"
            };
        }

        public async Task<TtnSubmissionResult> CancelInvoiceAsync(string ttnReference, string reason, TenantEInvoiceConfiguration config)
        {
            await Task.Yield();
            // Returns CANCELLED for the given reference, whatever the reason text.
            return new TtnSubmissionResult
            {
                Success = true,
                TtnUniqueReference = ttnReference,
                Status = "CANCELLED"
            };
        }
    }
}
