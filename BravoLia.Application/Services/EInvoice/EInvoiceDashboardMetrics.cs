/*
 * Plain data holder for e-invoice dashboard figures: status counts, TTN enablement, optional
 * certificate expiry and last submission times, and environment and certificate status strings
 * that default to TEST and VALIDE.
 */
using System;

namespace BravoLia.Application.Services.EInvoice
{
    public class EInvoiceDashboardMetrics
    {
        public int TotalToday { get; set; }
        public int AcceptedCount { get; set; }
        public int PendingCount { get; set; }
        public int RejectedCount { get; set; }
        public int ErrorCount { get; set; }
        public bool IsTtnEnabled { get; set; }
        public DateTime? CertificateExpiration { get; set; }
        public DateTime? LastSubmissionAt { get; set; }
        public string TtnEnvironment { get; set; } = "TEST";
        public string CertificateStatus { get; set; } = "VALIDE";
    }
}
