/*
 * Asynchronous contract for a TTN connection: submitting signed XML with an idempotency key, then
 * querying status or cancelling by TTN reference. Every call takes the tenant's e-invoice
 * configuration.
 */
using System.Threading.Tasks;
using BravoLia.Core.Models;

namespace BravoLia.Application.Services.EInvoice
{
    public interface ITtnProvider
    {
        string ConnectionMode { get; }

        Task<TtnSubmissionResult> SubmitInvoiceAsync(
            string signedXml,
            string idempotencyKey,
            TenantEInvoiceConfiguration config);

        Task<TtnSubmissionResult> GetInvoiceStatusAsync(
            string ttnReference,
            TenantEInvoiceConfiguration config);

        Task<TtnSubmissionResult> CancelInvoiceAsync(
            string ttnReference,
            string reason,
            TenantEInvoiceConfiguration config);
    }
}
