/*
 * One record per QR token check, linking the token to a tenant, QR entry and sale, with source,
 * action and result stored as strings.
 */
namespace BravoLia.Core.Models;

public class QrScanLog
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid TenantId { get; set; }
    public Guid QrId { get; set; }
    public Guid SaleId { get; set; }
    public string QrToken { get; set; } = string.Empty;
    public DateTime ScanDate { get; set; } = DateTime.UtcNow;
    public string Source { get; set; } = "SMARTPHONE_SCAN";
    public string Action { get; set; } = "VERIFY";
    public string Result { get; set; } = "SUCCESS";
    public string IpAddress { get; set; } = "127.0.0.1";
}
