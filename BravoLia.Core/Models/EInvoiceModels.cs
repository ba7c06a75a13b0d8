/*
 * Holds the records for electronic invoicing: per-tenant submission and signing settings, the
 * submitted document with its XML, hash and retry state, an audit trail of status changes, an
 * archive record, and small printable blocks for tax totals, payment and signatures. TenantId and,
 * where present, InvoiceId are the values that tie these records together, but nothing here
 * enforces that link. Each class only stores state, with defaults filled at construction.
 */
using System;

namespace BravoLia.Core.Models
{
    /// <summary>
    /// One row of a per-rate tax summary: BaseHT is the taxed base at TaxRate and TaxAmount is the
    /// tax on it. Nothing here computes one value from the others.
    /// </summary>
    public class DocumentTaxSummary
    {
        public decimal TaxRate { get; set; }
        public decimal BaseHT { get; set; }
        public decimal TaxAmount { get; set; }
    }

    public class DocumentPaymentInfo
    {
        public decimal AmountPaid { get; set; }
        public decimal ChangeDue { get; set; }
        public string Method { get; set; } = "CASH";
        /// <summary>
        /// Set when the object is built, so a payment given no explicit date carries its
        /// construction time in UTC.
        /// </summary>
        public DateTime PaymentDate { get; set; } = DateTime.UtcNow;
        public string? TransactionReference { get; set; }
        public decimal BalanceRemaining { get; set; }
    }

    public class DocumentSignatureBlock
    {
        public string PreparedByTitle { get; set; } = "Établi par :";
        public string PreparedByName { get; set; } = "Service Commercial";
        public string? ShippedByTitle { get; set; }
        public string? ShippedByName { get; set; }
        public string? ReceivedByTitle { get; set; }
        public string? ReceivedByName { get; set; }
        public string ClientSignatureTitle { get; set; } = "Bon pour accord / Cachet & Signature Client :";
        public string CompanyStampTitle { get; set; } = "Cachet de l'entreprise :";
    }

    /// <summary>
    /// Per-tenant settings for submission, signing, archiving and validation. The Ttn-prefixed
    /// fields hold the stored values; the block at the end only gives them other names.
    /// </summary>
    public class TenantEInvoiceConfiguration
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public Guid TenantId { get; set; }
        
        // المعرفات الضريبية والتعريفية (MF & RNE)
        public string TaxId { get; set; } = string.Empty;
        public string CompanyName { get; set; } = string.Empty;
        public string TradeName { get; set; } = string.Empty;
        public string Address { get; set; } = string.Empty;
        public string City { get; set; } = "Tunis";
        public string PostalCode { get; set; } = "1000";
        public string RneNumber { get; set; } = string.Empty;
        
        // بيئة التشغيل والربط مع TTN
        public string TtnEnvironment { get; set; } = "TEST"; // TEST or PRODUCTION
        public string TtnCustomerId { get; set; } = string.Empty;
        public string TtnTechnicalKeyEncrypted { get; set; } = string.Empty;
        
        // إعدادات نقاط النهاية (Web Service & SFTP)
        public string TtnConnectionMode { get; set; } = "WEBSERVICE";
        public string TtnTestWebServiceUrl { get; set; } = "https://efacture-test.tradenet.com.tn/ws";
        public string TtnProdWebServiceUrl { get; set; } = "https://efacture.tradenet.com.tn/ws";
        public string TtnSftpHost { get; set; } = string.Empty;
        public int TtnSftpPort { get; set; } = 22;
        public string TtnSftpUser { get; set; } = string.Empty;
        public string TtnSftpKeyEncrypted { get; set; } = string.Empty;
        
        // الختم الإلكتروني والشهادة الرقمية (ANCE USB Token support)
        public string SignatureProvider { get; set; } = "LOCAL_CERTIFICATE";
        public string CertificateType { get; set; } = "ANCE_USB";
        public string CertificateSerial { get; set; } = string.Empty;
        public string CertificateThumbprint { get; set; } = string.Empty;
        /// <summary>
        /// Defaults to the text of an empty JSON array rather than null, so parsing it yields no
        /// signers instead of a missing value.
        /// </summary>
        public string AuthorizedSignersJson { get; set; } = "[]";
        public DateTime? CertificateExpirationUtc { get; set; }
        
        // إعدادات الإصدار والقواعد
        public string TeifVersion { get; set; } = "2.0";
        public bool AutoSubmitOnValidation { get; set; }
        public string CertificatePath { get; set; } = string.Empty;
        public string CertificatePassword { get; set; } = string.Empty;
        public bool TtnEnabled { get; set; }
        public string DigiGoClientId { get; set; } = string.Empty;
        public string DigiGoApiSecret { get; set; } = string.Empty;
        public string IssuerCustomsCode { get; set; } = string.Empty;
        public bool StrictValidationEnabled { get; set; } = true;
        public bool AutoArchiveEnabled { get; set; } = true;
        public int RetentionYears { get; set; } = 10;
        public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
        public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;

        // Backward-compatibility properties
        public bool IsEnabled { get => TtnEnabled; set => TtnEnabled = value; }
        public string Environment { get => TtnEnvironment; set => TtnEnvironment = value; }
        public string IssuerVatNumber { get => TaxId; set => TaxId = value; }
        public string TtnPartnerId { get => TtnCustomerId; set => TtnCustomerId = value; }
        public string ConnectionMode { get => TtnConnectionMode; set => TtnConnectionMode = value; }
        /// <summary>
        /// Reads and writes whichever URL matches the current environment. With TtnEnvironment set
        /// to "PRODUCTION", an assignment replaces TtnProdWebServiceUrl; with "TEST", the same
        /// assignment replaces TtnTestWebServiceUrl. Set the environment first when assigning both
        /// URLs this way.
        /// </summary>
        public string TtnWebServiceUrl { 
            get => TtnEnvironment == "PRODUCTION" ? TtnProdWebServiceUrl : TtnTestWebServiceUrl;
            set { if (TtnEnvironment == "PRODUCTION") TtnProdWebServiceUrl = value; else TtnTestWebServiceUrl = value; }
        }
        public string TtnApiKey { get => TtnTechnicalKeyEncrypted; set => TtnTechnicalKeyEncrypted = value; }
        public string SftpHost { get => TtnSftpHost; set => TtnSftpHost = value; }
        public int SftpPort { get => TtnSftpPort; set => TtnSftpPort = value; }
        public string SftpUsername { get => TtnSftpUser; set => TtnSftpUser = value; }
        public string SftpPassword { get => TtnSftpKeyEncrypted; set => TtnSftpKeyEncrypted = value; }
    }

    /// <summary>
    /// One electronic submission of an invoice: the XML before and after signing, its hash, the
    /// references returned after submission, and the error and retry state.
    /// </summary>
    public class EInvoiceDocument
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public Guid TenantId { get; set; }
        public Guid InvoiceId { get; set; }
        public string DocumentNumber { get; set; } = string.Empty;
        public string DocumentType { get; set; } = "FACTURE";
        public string Status { get; set; } = "DRAFT";
        public string Environment { get; set; } = "TEST";
        public string TeifXmlOriginal { get; set; } = string.Empty;
        public string TeifXmlSigned { get; set; } = string.Empty;
        public string TeifHash { get; set; } = string.Empty;
        public string? TtnUniqueReference { get; set; }
        public string? TtnAcknowledgmentId { get; set; }
        public string? TtnQrCodeData { get; set; }
        public DateTime? TtnSubmittedAtUtc { get; set; }
        public DateTime? TtnProcessedAtUtc { get; set; }
        public string? ErrorCode { get; set; }
        public string? ErrorMessage { get; set; }
        public string? TechnicalDetails { get; set; }
        /// <summary>
        /// RetryCount, NextRetryUtc and IsRetryable describe the retry state. This class only
        /// stores them; it never increments a count or schedules a retry.
        /// </summary>
        public int RetryCount { get; set; }
        public DateTime? NextRetryUtc { get; set; }
        /// <summary>
        /// Stays empty unless assigned, so two new documents carry the same key until one is set.
        /// </summary>
        public string IdempotencyKey { get; set; } = string.Empty;
        public bool IsRetryable { get; set; } = true;
        public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
        public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;

        // Compatibility properties
        public string RawXmlContent { get => TeifXmlOriginal; set => TeifXmlOriginal = value; }
        public string SignedXmlContent { get => TeifXmlSigned; set => TeifXmlSigned = value; }
        public string CanonicalHashSha256 { get => TeifHash; set => TeifHash = value; }
        public string? TtnReferenceNumber { get => TtnUniqueReference; set => TtnUniqueReference = value; }
    }

    /// <summary>
    /// One entry per action on an invoice, recording the status before and after, who acted, and
    /// request details.
    /// </summary>
    public class EInvoiceAuditLog
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public Guid TenantId { get; set; }
        public Guid InvoiceId { get; set; }
        public string Action { get; set; } = string.Empty;
        public string OldStatus { get; set; } = string.Empty;
        public string NewStatus { get; set; } = string.Empty;
        public Guid? UserId { get; set; }
        public string UserName { get; set; } = string.Empty;
        public DateTime TimestampUtc { get; set; } = DateTime.UtcNow;
        public string IpAddress { get; set; } = "127.0.0.1";
        /// <summary>
        /// A fresh identifier for each entry, formatted with "N" as 32 hexadecimal digits without
        /// hyphens.
        /// </summary>
        public string RequestId { get; set; } = Guid.NewGuid().ToString("N");
        public string? TtnReference { get; set; }
        public string TechnicalMessage { get; set; } = string.Empty;
        public string BusinessMessage { get; set; } = string.Empty;
        public string? Hash { get; set; }
    }

    /// <summary>
    /// Records where an archived signed document is stored, together with the hash, certificate
    /// thumbprint and reference needed to check it later. The hash and signature are stored as
    /// given, not computed here.
    /// </summary>
    public class EInvoiceArchiveRecord
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public Guid TenantId { get; set; }
        public Guid InvoiceId { get; set; }
        public string DocumentNumber { get; set; } = string.Empty;
        public string SignedXmlHash { get; set; } = string.Empty;
        public string CertificateThumbprint { get; set; } = string.Empty;
        public string TtnReference { get; set; } = string.Empty;
        public DateTime ArchivalTimestampUtc { get; set; } = DateTime.UtcNow;
        public string ArchiveStoragePath { get; set; } = string.Empty; // physical path
        public string IntegrityVerificationSignature { get; set; } = string.Empty;
    }
}
