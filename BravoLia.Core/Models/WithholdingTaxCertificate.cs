/*
 * A numbered withholding-tax certificate tied to a transaction, with year, sequence, status and
 * print tracking.
 */
using System;

namespace BravoLia.Core.Models;

public class WithholdingTaxCertificate
{
    public string Id { get; set; } = Guid.NewGuid().ToString();
    public string TenantId { get; set; } = "default";
    public string? TransactionId { get; set; }
    public string? CertificateNumber { get; set; }
    public int CertificateYear { get; set; }
    public int SequenceNumber { get; set; }
    public DateTime IssueDate { get; set; } = DateTime.UtcNow;
    public string Status { get; set; } = "ISSUED";
    /// <summary>
    /// Starts at zero; nothing here updates it or LastPrintedAt when a certificate is printed.
    /// </summary>
    public int PrintedCount { get; set; }
    public DateTime? LastPrintedAt { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
}
