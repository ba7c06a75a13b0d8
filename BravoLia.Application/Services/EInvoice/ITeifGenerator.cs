/*
 * Contract for rendering a TEIF model to XML, version 2.0 by default, and hashing XML content.
 */
using BravoLia.Core.Models;

namespace BravoLia.Application.Services.EInvoice
{
    public interface ITeifGenerator
    {
        string GenerateTeifXml(TeifInvoiceModel model, string version = "2.0");
        string ComputeTeifHash(string xmlContent);
    }
}
