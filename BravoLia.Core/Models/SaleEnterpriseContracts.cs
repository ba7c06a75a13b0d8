/*
 * Gives sale statuses and sources as strings. The status set differs from the SaleStatus enum: it
 * adds PAID, VALIDATED, CREDIT and PARTIALLY_PAID but has no SUSPENDED. "CREDIT" is both a status
 * and a source.
 */
namespace BravoLia.Core.Models;

public static class SaleStatuses
{
    public const string Completed = "COMPLETED";
    public const string Paid = "PAID";
    public const string Validated = "VALIDATED";
    public const string Credit = "CREDIT";
    public const string PartiallyPaid = "PARTIALLY_PAID";
    public const string Cancelled = "CANCELLED";
    public const string Refunded = "REFUNDED";
}

public static class SaleSources
{
    public const string Pos = "POS";
    public const string Invoice = "INVOICE";
    public const string Order = "ORDER";
    public const string Credit = "CREDIT";
    public const string Online = "ONLINE";
}
