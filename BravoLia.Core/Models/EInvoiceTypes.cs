/*
 * Collects string constants for electronic invoice statuses, TTN connection modes and
 * environments, and signature providers. The constant names are PascalCase, while each value is
 * upper snake case. For example, TeifGenerated holds "TEIF_GENERATED", so comparisons must use the
 * value text.
 */
namespace BravoLia.Core.Models;

/// <summary>
/// Statuses are plain strings, not an enum. Nothing in this class limits which text a status field
/// can hold or which status may follow another.
/// </summary>
public static class EInvoiceStatuses
{
    public const string Draft = "DRAFT";
    public const string Ready = "READY";
    public const string TeifGenerated = "TEIF_GENERATED";
    public const string TeifInvalid = "TEIF_INVALID";
    public const string Validated = "VALIDATED";
    public const string WaitingSignature = "WAITING_SIGNATURE";
    public const string Signing = "SIGNING";
    public const string Signed = "SIGNED";
    public const string Submitting = "SUBMITTING";
    public const string Submitted = "SUBMITTED";
    public const string Processing = "PROCESSING";
    public const string Accepted = "ACCEPTED";
    public const string Rejected = "REJECTED";
    public const string Error = "ERROR";
    public const string RetryPending = "RETRY_PENDING";
    public const string CancelRequested = "CANCEL_REQUESTED";
    public const string Cancelled = "CANCELLED";
}

public static class TtnConnectionModes
{
    public const string WebService = "WEBSERVICE";
    public const string Sftp = "SFTP";
}

public static class TtnEnvironments
{
    public const string Test = "TEST";
    public const string Production = "PRODUCTION";
}

public static class SignatureProviders
{
    public const string LocalCertificate = "LOCAL_CERTIFICATE";
    public const string DigiGo = "DIGIGO";
    public const string EnterpriseId = "ENTERPRISE_ID";
    public const string External = "EXTERNAL";
}
