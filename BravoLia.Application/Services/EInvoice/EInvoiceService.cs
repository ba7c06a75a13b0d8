/*
 * Runs an invoice's electronic-invoice life cycle and stores its state in SQLite.
 * PrepareAndGenerateTeif maps the invoice detail to a TEIF model, builds and hashes the XML,
 * validates it, and stores the result in einvoice_documents. SignTeif signs that XML, and
 * SubmitToTtnAsync sends the signed XML, then archives and audits the outcome. The calls must run
 * in that order, because each step reloads the document by invoice id and checks what the previous
 * step wrote. Every save through SaveEInvoiceDocument also copies status, reference and QR data
 * onto the invoices row. GetConfiguration creates a default per-tenant configuration row the first
 * time it is read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Dapper;
using BravoLia.Core.Models;
using BravoLia.Persistence;

namespace BravoLia.Application.Services.EInvoice
{
    /// <summary>
    /// Service central & orchestrateur de l'e-Facturation Tunisienne pour BravoLia.
    /// Assure la préparation, la signature, la transmission TTN El Fatoora et l'archivage.
    /// </summary>
    public class EInvoiceService
    {
        /// <summary>
        /// The single database context used by this class; the audit and archive services built in
        /// the constructor receive the same instance.
        /// </summary>
        private readonly SqliteDatabaseContext _context;
        private readonly CommercialService _commercialService;
        /// <summary>
        /// The generator, validator, signature, submission and status services are created here
        /// with no arguments, so callers cannot supply their own instances.
        /// </summary>
        private readonly TeifGenerationService _generator;
        private readonly TeifValidationService _validator;
        private readonly SignatureService _signatureService;
        private readonly TtnSubmissionService _submissionService;
        private readonly TtnStatusService _statusService;
        private readonly EInvoiceAuditService _auditService;
        private readonly EInvoiceArchiveService _archiveService;

        /// <summary>
        /// Only the two injected dependencies are null-checked; a null argument throws
        /// ArgumentNullException before any helper service is created.
        /// </summary>
        public EInvoiceService(SqliteDatabaseContext context, CommercialService commercialService)
        {
            _context = context ?? throw new ArgumentNullException(nameof(context));
            _commercialService = commercialService ?? throw new ArgumentNullException(nameof(commercialService));
            _generator = new TeifGenerationService();
            _validator = new TeifValidationService();
            _signatureService = new SignatureService();
            _submissionService = new TtnSubmissionService();
            _statusService = new TtnStatusService();
            _auditService = new EInvoiceAuditService(_context);
            _archiveService = new EInvoiceArchiveService(_context);
        }

        /// <summary>
        /// Récupère le profil du tenant actif.
        /// </summary>
        public Tenant GetTenant(Guid tenantId)
        {
            // Each call opens its own connection and disposes it when the method returns.
            using var conn = _context.CreateConnection();
            // Ids are bound as Guid.ToString() strings, the hyphenated form, matching how every
            // insert in this class writes them. Unlike the other queries, this one has no column
            // aliases and relies on column names mapping to Tenant properties.
            var tenant = conn.QueryFirstOrDefault<Tenant>(
                "SELECT * FROM tenants WHERE id = @id;", new { id = tenantId.ToString() });

            // An unknown id does not yield null. The method falls back to an arbitrary row,
            // because LIMIT 1 has no ORDER BY. It returns null only when the tenants table is
            // empty, so callers that check for null only catch that case.
            if (tenant == null)
            {
                tenant = conn.QueryFirstOrDefault<Tenant>("SELECT * FROM tenants LIMIT 1;");
            }

            return tenant;
        }

        /// <summary>
        /// Charge ou initialise la configuration e-Facture TTN pour un tenant.
        /// </summary>
        public TenantEInvoiceConfiguration GetConfiguration(Guid tenantId)
        {
            // This connection is still open while the fallback path calls GetTenant and
            // SaveConfiguration, and each of those opens its own connection.
            using var conn = _context.CreateConnection();
            // The aliases map the snake_case columns to the model's property names. The boolean
            // columns come back as the 1/0 integers that SaveConfiguration writes.
            string sql = @"
                SELECT 
                    id AS Id,
                    tenant_id AS TenantId,
                    tax_id AS TaxId,
                    company_name AS CompanyName,
                    trade_name AS TradeName,
                    address AS Address,
                    city AS City,
                    postal_code AS PostalCode,
                    rne_number AS RneNumber,
                    ttn_enabled AS TtnEnabled,
                    ttn_environment AS TtnEnvironment,
                    ttn_customer_id AS TtnCustomerId,
                    ttn_technical_key_encrypted AS TtnTechnicalKeyEncrypted,
                    ttn_connection_mode AS TtnConnectionMode,
                    ttn_test_ws_url AS TtnTestWebServiceUrl,
                    ttn_prod_ws_url AS TtnProdWebServiceUrl,
                    ttn_sftp_host AS TtnSftpHost,
                    ttn_sftp_port AS TtnSftpPort,
                    ttn_sftp_user AS TtnSftpUser,
                    ttn_sftp_key_encrypted AS TtnSftpKeyEncrypted,
                    signature_provider AS SignatureProvider,
                    certificate_type AS CertificateType,
                    certificate_serial AS CertificateSerial,
                    certificate_thumbprint AS CertificateThumbprint,
                    certificate_expiration AS CertificateExpirationUtc,
                    authorized_signers_json AS AuthorizedSignersJson,
                    teif_version AS TeifVersion,
                    auto_submit AS AutoSubmitOnValidation,
                    created_at AS CreatedAt,
                    updated_at AS UpdatedAt
                FROM tenant_einvoice_configs
                WHERE tenant_id = @tenantId;";

            var config = conn.QueryFirstOrDefault<TenantEInvoiceConfiguration>(sql, new { tenantId = tenantId.ToString() });

            // On first access no row exists yet. Defaults are then seeded from the tenant profile,
            // and each missing tenant value gets a fixed fallback, such as an empty tax id or
            // "Tunis" for the city. TTN starts disabled in the TEST environment. Fields not set
            // here, TeifVersion among them, keep the model's own defaults.
            if (config == null)
            {
                var tenant = GetTenant(tenantId);
                config = new TenantEInvoiceConfiguration
                {
                    TenantId = tenantId,
                    TaxId = tenant?.TaxNumber ?? string.Empty,
                    CompanyName = tenant?.CompanyName ?? "Entreprise",
                    TradeName = tenant?.TradeName ?? string.Empty,
                    Address = tenant?.Address ?? string.Empty,
                    City = tenant?.City ?? "Tunis",
                    PostalCode = tenant?.PostalCode ?? "1000",
                    RneNumber = tenant?.LegalId ?? string.Empty,
                    TtnEnabled = false,
                    TtnEnvironment = "TEST"
                };
                // The seeded configuration is persisted so later calls take the SELECT path. The
                // returned object is the in-memory instance, so the CreatedAt and UpdatedAt values
                // written to the row are not reflected on it.
                SaveConfiguration(config);
            }

            return config;
        }

        /// <summary>
        /// Sauvegarde la configuration e-Facture TTN du tenant.
        /// </summary>
        public void SaveConfiguration(TenantEInvoiceConfiguration config)
        {
            // A null configuration is ignored without error.
            if (config == null) return;

            using var conn = _context.CreateConnection();
            string checkSql = "SELECT COUNT(*) FROM tenant_einvoice_configs WHERE tenant_id = @tenantId;";
            // The existence check is by tenant_id, so a tenant has at most one configuration row
            // through this method. It is a separate statement from the INSERT or UPDATE that
            // follows.
            int exists = conn.ExecuteScalar<int>(checkSql, new { tenantId = config.TenantId.ToString() });

            if (exists == 0)
            {
                string insertSql = @"
                    INSERT INTO tenant_einvoice_configs (
                        id, tenant_id, tax_id, company_name, trade_name, address, city, postal_code,
                        rne_number, ttn_enabled, ttn_environment, ttn_customer_id, ttn_technical_key_encrypted,
                        ttn_connection_mode, ttn_test_ws_url, ttn_prod_ws_url, ttn_sftp_host, ttn_sftp_port,
                        ttn_sftp_user, ttn_sftp_key_encrypted, signature_provider, certificate_type,
                        certificate_serial, certificate_thumbprint, certificate_expiration, authorized_signers_json,
                        teif_version, auto_submit, created_at, updated_at
                    ) VALUES (
                        @id, @tenant_id, @tax_id, @company_name, @trade_name, @address, @city, @postal_code,
                        @rne_number, @ttn_enabled, @ttn_environment, @ttn_customer_id, @ttn_technical_key_encrypted,
                        @ttn_connection_mode, @ttn_test_ws_url, @ttn_prod_ws_url, @ttn_sftp_host, @ttn_sftp_port,
                        @ttn_sftp_user, @ttn_sftp_key_encrypted, @signature_provider, @certificate_type,
                        @certificate_serial, @certificate_thumbprint, @certificate_expiration, @authorized_signers_json,
                        @teif_version, @auto_submit, @created_at, @updated_at
                    );";

                // Booleans are stored as 1/0, and the optional certificate expiration as a
                // round-trip "o" string or NULL. Both timestamps come from the current clock, so
                // any CreatedAt already on the object is ignored.
                conn.Execute(insertSql, new
                {
                    id = config.Id.ToString(),
                    tenant_id = config.TenantId.ToString(),
                    tax_id = config.TaxId,
                    company_name = config.CompanyName,
                    trade_name = config.TradeName,
                    address = config.Address,
                    city = config.City,
                    postal_code = config.PostalCode,
                    rne_number = config.RneNumber,
                    ttn_enabled = config.TtnEnabled ? 1 : 0,
                    ttn_environment = config.TtnEnvironment,
                    ttn_customer_id = config.TtnCustomerId,
                    ttn_technical_key_encrypted = config.TtnTechnicalKeyEncrypted,
                    ttn_connection_mode = config.TtnConnectionMode,
                    ttn_test_ws_url = config.TtnTestWebServiceUrl,
                    ttn_prod_ws_url = config.TtnProdWebServiceUrl,
                    ttn_sftp_host = config.TtnSftpHost,
                    ttn_sftp_port = config.TtnSftpPort,
                    ttn_sftp_user = config.TtnSftpUser,
                    ttn_sftp_key_encrypted = config.TtnSftpKeyEncrypted,
                    signature_provider = config.SignatureProvider,
                    certificate_type = config.CertificateType,
                    certificate_serial = config.CertificateSerial,
                    certificate_thumbprint = config.CertificateThumbprint,
                    certificate_expiration = config.CertificateExpirationUtc?.ToString("o"),
                    authorized_signers_json = config.AuthorizedSignersJson,
                    teif_version = config.TeifVersion,
                    auto_submit = config.AutoSubmitOnValidation ? 1 : 0,
                    created_at = DateTime.UtcNow.ToString("o"),
                    updated_at = DateTime.UtcNow.ToString("o")
                });
            }
            else
            {
                // The update is keyed by tenant_id and leaves id and created_at untouched.
                // config.Id therefore only matters on the first insert.
                string updateSql = @"
                    UPDATE tenant_einvoice_configs SET
                        tax_id = @tax_id,
                        company_name = @company_name,
                        trade_name = @trade_name,
                        address = @address,
                        city = @city,
                        postal_code = @postal_code,
                        rne_number = @rne_number,
                        ttn_enabled = @ttn_enabled,
                        ttn_environment = @ttn_environment,
                        ttn_customer_id = @ttn_customer_id,
                        ttn_technical_key_encrypted = @ttn_technical_key_encrypted,
                        ttn_connection_mode = @ttn_connection_mode,
                        ttn_test_ws_url = @ttn_test_ws_url,
                        ttn_prod_ws_url = @ttn_prod_ws_url,
                        ttn_sftp_host = @ttn_sftp_host,
                        ttn_sftp_port = @ttn_sftp_port,
                        ttn_sftp_user = @ttn_sftp_user,
                        ttn_sftp_key_encrypted = @ttn_sftp_key_encrypted,
                        signature_provider = @signature_provider,
                        certificate_type = @certificate_type,
                        certificate_serial = @certificate_serial,
                        certificate_thumbprint = @certificate_thumbprint,
                        certificate_expiration = @certificate_expiration,
                        authorized_signers_json = @authorized_signers_json,
                        teif_version = @teif_version,
                        auto_submit = @auto_submit,
                        updated_at = @updated_at
                    WHERE tenant_id = @tenant_id;";

                // The parameter object mirrors the insert, minus id and created_at. Every column
                // listed in the UPDATE is overwritten, so a partially filled config object clears
                // the fields it leaves null.
                conn.Execute(updateSql, new
                {
                    tenant_id = config.TenantId.ToString(),
                    tax_id = config.TaxId,
                    company_name = config.CompanyName,
                    trade_name = config.TradeName,
                    address = config.Address,
                    city = config.City,
                    postal_code = config.PostalCode,
                    rne_number = config.RneNumber,
                    ttn_enabled = config.TtnEnabled ? 1 : 0,
                    ttn_environment = config.TtnEnvironment,
                    ttn_customer_id = config.TtnCustomerId,
                    ttn_technical_key_encrypted = config.TtnTechnicalKeyEncrypted,
                    ttn_connection_mode = config.TtnConnectionMode,
                    ttn_test_ws_url = config.TtnTestWebServiceUrl,
                    ttn_prod_ws_url = config.TtnProdWebServiceUrl,
                    ttn_sftp_host = config.TtnSftpHost,
                    ttn_sftp_port = config.TtnSftpPort,
                    ttn_sftp_user = config.TtnSftpUser,
                    ttn_sftp_key_encrypted = config.TtnSftpKeyEncrypted,
                    signature_provider = config.SignatureProvider,
                    certificate_type = config.CertificateType,
                    certificate_serial = config.CertificateSerial,
                    certificate_thumbprint = config.CertificateThumbprint,
                    certificate_expiration = config.CertificateExpirationUtc?.ToString("o"),
                    authorized_signers_json = config.AuthorizedSignersJson,
                    teif_version = config.TeifVersion,
                    auto_submit = config.AutoSubmitOnValidation ? 1 : 0,
                    updated_at = DateTime.UtcNow.ToString("o")
                });
            }
        }

        /// <summary>
        /// Récupère le document électronique associé à une facture.
        /// </summary>
        public EInvoiceDocument? GetEInvoiceDocument(Guid invoiceId)
        {
            // The lookup is by invoice_id, the key used by the whole prepare, sign and submit
            // sequence.
            using var conn = _context.CreateConnection();
            string sql = @"
                SELECT 
                    id AS Id,
                    tenant_id AS TenantId,
                    invoice_id AS InvoiceId,
                    document_number AS DocumentNumber,
                    document_type AS DocumentType,
                    status AS Status,
                    environment AS Environment,
                    teif_xml_original AS TeifXmlOriginal,
                    teif_xml_signed AS TeifXmlSigned,
                    teif_hash AS TeifHash,
                    idempotency_key AS IdempotencyKey,
                    ttn_unique_reference AS TtnUniqueReference,
                    ttn_acknowledgment_id AS TtnAcknowledgmentId,
                    ttn_qr_code_data AS TtnQrCodeData,
                    ttn_submitted_at AS TtnSubmittedAtUtc,
                    ttn_processed_at AS TtnProcessedAtUtc,
                    error_code AS ErrorCode,
                    error_message AS ErrorMessage,
                    technical_details AS TechnicalDetails,
                    retry_count AS RetryCount,
                    next_retry_at AS NextRetryUtc,
                    is_retryable AS IsRetryable,
                    created_at AS CreatedAt,
                    updated_at AS UpdatedAt
                FROM einvoice_documents
                WHERE invoice_id = @invoiceId;";

            // Returns null when the invoice has no document yet. If several rows shared an
            // invoice_id, only the first one returned would be seen.
            return conn.QueryFirstOrDefault<EInvoiceDocument>(sql, new { invoiceId = invoiceId.ToString() });
        }

        /// <summary>
        /// Récupère le document électronique par son identifiant unique.
        /// </summary>
        public EInvoiceDocument? GetDocumentById(Guid id)
        {
            // Uses the same column list as GetEInvoiceDocument but filters on the document's own
            // id.
            using var conn = _context.CreateConnection();
            string sql = @"
                SELECT 
                    id AS Id,
                    tenant_id AS TenantId,
                    invoice_id AS InvoiceId,
                    document_number AS DocumentNumber,
                    document_type AS DocumentType,
                    status AS Status,
                    environment AS Environment,
                    teif_xml_original AS TeifXmlOriginal,
                    teif_xml_signed AS TeifXmlSigned,
                    teif_hash AS TeifHash,
                    idempotency_key AS IdempotencyKey,
                    ttn_unique_reference AS TtnUniqueReference,
                    ttn_acknowledgment_id AS TtnAcknowledgmentId,
                    ttn_qr_code_data AS TtnQrCodeData,
                    ttn_submitted_at AS TtnSubmittedAtUtc,
                    ttn_processed_at AS TtnProcessedAtUtc,
                    error_code AS ErrorCode,
                    error_message AS ErrorMessage,
                    technical_details AS TechnicalDetails,
                    retry_count AS RetryCount,
                    next_retry_at AS NextRetryUtc,
                    is_retryable AS IsRetryable,
                    created_at AS CreatedAt,
                    updated_at AS UpdatedAt
                FROM einvoice_documents
                WHERE id = @id;";

            // Returns null when no document has this id.
            return conn.QueryFirstOrDefault<EInvoiceDocument>(sql, new { id = id.ToString() });
        }

        /// <summary>
        /// Récupère le document électronique associé à une facture spécifique.
        /// </summary>
        public EInvoiceDocument? GetDocumentByInvoiceId(Guid invoiceId)
        {
            // Delegates to GetEInvoiceDocument, so both methods return the same row.
            return GetEInvoiceDocument(invoiceId);
        }

        /// <summary>
        /// Récupère les journaux d'audit pour une facture donnée.
        /// </summary>
        public List<EInvoiceAuditLog> GetAuditLogs(Guid invoiceId)
        {
            // The audit service owns the log query; this class only forwards the invoice id.
            return _auditService.GetLogsForInvoice(invoiceId);
        }

        /// <summary>
        /// Sauvegarde un document électronique dans la base de données SQLite locale.
        /// </summary>
        public void SaveEInvoiceDocument(EInvoiceDocument doc)
        {
            // A null document is ignored, and then the invoices row is not touched either.
            if (doc == null) return;

            using var conn = _context.CreateConnection();
            string checkSql = "SELECT COUNT(*) FROM einvoice_documents WHERE id = @id;";
            // Existence is checked by document id, not invoice id. Callers must pass the instance
            // loaded by GetEInvoiceDocument to update the existing row, as every method here does.
            // A freshly constructed document would be inserted as a second row for the same
            // invoice.
            int exists = conn.ExecuteScalar<int>(checkSql, new { id = doc.Id.ToString() });

            if (exists == 0)
            {
                string insertSql = @"
                    INSERT INTO einvoice_documents (
                        id, tenant_id, invoice_id, document_number, document_type, status, environment,
                        teif_xml_original, teif_xml_signed, teif_hash, idempotency_key, ttn_unique_reference,
                        ttn_acknowledgment_id, ttn_qr_code_data, ttn_submitted_at, ttn_processed_at,
                        error_code, error_message, technical_details, retry_count, next_retry_at, is_retryable,
                        created_at, updated_at
                    ) VALUES (
                        @id, @tenant_id, @invoice_id, @document_number, @document_type, @status, @environment,
                        @teif_xml_original, @teif_xml_signed, @teif_hash, @idempotency_key, @ttn_unique_reference,
                        @ttn_acknowledgment_id, @ttn_qr_code_data, @ttn_submitted_at, @ttn_processed_at,
                        @error_code, @error_message, @technical_details, @retry_count, @next_retry_at, @is_retryable,
                        @created_at, @updated_at
                    );";

                // Nullable timestamps are written as "o" strings or NULL, and IsRetryable as 1/0.
                // created_at and updated_at both take the current time.
                conn.Execute(insertSql, new
                {
                    id = doc.Id.ToString(),
                    tenant_id = doc.TenantId.ToString(),
                    invoice_id = doc.InvoiceId.ToString(),
                    document_number = doc.DocumentNumber,
                    document_type = doc.DocumentType,
                    status = doc.Status,
                    environment = doc.Environment,
                    teif_xml_original = doc.TeifXmlOriginal,
                    teif_xml_signed = doc.TeifXmlSigned,
                    teif_hash = doc.TeifHash,
                    idempotency_key = doc.IdempotencyKey,
                    ttn_unique_reference = doc.TtnUniqueReference,
                    ttn_acknowledgment_id = doc.TtnAcknowledgmentId,
                    ttn_qr_code_data = doc.TtnQrCodeData,
                    ttn_submitted_at = doc.TtnSubmittedAtUtc?.ToString("o"),
                    ttn_processed_at = doc.TtnProcessedAtUtc?.ToString("o"),
                    error_code = doc.ErrorCode,
                    error_message = doc.ErrorMessage,
                    technical_details = doc.TechnicalDetails,
                    retry_count = doc.RetryCount,
                    next_retry_at = doc.NextRetryUtc?.ToString("o"),
                    is_retryable = doc.IsRetryable ? 1 : 0,
                    created_at = DateTime.UtcNow.ToString("o"),
                    updated_at = DateTime.UtcNow.ToString("o")
                });
            }
            else
            {
                // The update leaves tenant_id, invoice_id, document_number and document_type as
                // they were first inserted. Changes to those properties after the first save are
                // never persisted.
                string updateSql = @"
                    UPDATE einvoice_documents SET
                        status = @status,
                        environment = @environment,
                        teif_xml_original = @teif_xml_original,
                        teif_xml_signed = @teif_xml_signed,
                        teif_hash = @teif_hash,
                        idempotency_key = @idempotency_key,
                        ttn_unique_reference = @ttn_unique_reference,
                        ttn_acknowledgment_id = @ttn_acknowledgment_id,
                        ttn_qr_code_data = @ttn_qr_code_data,
                        ttn_submitted_at = @ttn_submitted_at,
                        ttn_processed_at = @ttn_processed_at,
                        error_code = @error_code,
                        error_message = @error_message,
                        technical_details = @technical_details,
                        retry_count = @retry_count,
                        next_retry_at = @next_retry_at,
                        is_retryable = @is_retryable,
                        updated_at = @updated_at
                    WHERE id = @id;";

                // Every listed column is written from the object, so a null property such as
                // TeifXmlSigned clears that column.
                conn.Execute(updateSql, new
                {
                    id = doc.Id.ToString(),
                    status = doc.Status,
                    environment = doc.Environment,
                    teif_xml_original = doc.TeifXmlOriginal,
                    teif_xml_signed = doc.TeifXmlSigned,
                    teif_hash = doc.TeifHash,
                    idempotency_key = doc.IdempotencyKey,
                    ttn_unique_reference = doc.TtnUniqueReference,
                    ttn_acknowledgment_id = doc.TtnAcknowledgmentId,
                    ttn_qr_code_data = doc.TtnQrCodeData,
                    ttn_submitted_at = doc.TtnSubmittedAtUtc?.ToString("o"),
                    ttn_processed_at = doc.TtnProcessedAtUtc?.ToString("o"),
                    error_code = doc.ErrorCode,
                    error_message = doc.ErrorMessage,
                    technical_details = doc.TechnicalDetails,
                    retry_count = doc.RetryCount,
                    next_retry_at = doc.NextRetryUtc?.ToString("o"),
                    is_retryable = doc.IsRetryable ? 1 : 0,
                    updated_at = DateTime.UtcNow.ToString("o")
                });
            }

            // Mettre à jour aussi le statut e-Facture dans la table des factures
            string updateInvoiceSql = @"
                UPDATE invoices SET
                    einvoice_status = @status,
                    einvoice_ttn_ref = @ttnRef,
                    einvoice_qr_data = @qrData
                WHERE id = @invoiceId;";

            // Runs after both the insert and the update paths, including the intermediate
            // SUBMITTING save, so the invoices row follows each status change. It is a separate
            // statement on the same connection, with no transaction around the two writes.
            conn.Execute(updateInvoiceSql, new
            {
                status = doc.Status,
                ttnRef = doc.TtnUniqueReference,
                qrData = doc.TtnQrCodeData,
                invoiceId = doc.InvoiceId.ToString()
            });
        }

        /// <summary>
        /// Prépare le document TEIF et effectue la validation.
        /// </summary>
        public (bool AutoSubmitTriggered, EInvoiceDocument? Doc, TeifValidationResult Validation) PrepareAndGenerateTeif(Guid invoiceId, Guid userId, string userName)
        {
            // A missing invoice throws rather than returning a tuple, unlike the signing and
            // submission methods.
            var invoice = _commercialService.GetInvoiceDetail(invoiceId);
            if (invoice == null) throw new InvalidOperationException("Facture introuvable.");

            // Because GetTenant falls back to any tenant row, this guard only throws when no
            // tenant exists at all.
            var tenant = GetTenant(invoice.TenantId);
            if (tenant == null) throw new InvalidOperationException("Profil entreprise introuvable.");

            // May insert a default configuration row as a side effect, and its TeifVersion drives
            // both the mapping and the generation below.
            var config = GetConfiguration(invoice.TenantId);

            var model = FiscalMappingLayer.MapToTeif(invoice, tenant, config.TeifVersion);
            string xml = _generator.GenerateTeifXml(model, config.TeifVersion);
            // The hash is computed over the unsigned XML. This is the TeifHash stored on the
            // document, used in the idempotency key and passed to the archive.
            string hash = _generator.ComputeTeifHash(xml);
            // Validation receives both the model and the generated XML. Only its BusinessErrors
            // are copied into the document below.
            var validation = _validator.ValidateTeif(model, xml);

            // The existing row is reused when there is one, so regeneration updates it instead of
            // inserting a new document.
            var doc = GetEInvoiceDocument(invoiceId);
            if (doc == null)
            {
                // A new document gets its identity fields only here. SaveEInvoiceDocument never
                // updates them afterwards.
                doc = new EInvoiceDocument
                {
                    TenantId = invoice.TenantId,
                    InvoiceId = invoice.Id,
                    DocumentNumber = invoice.DocumentNumber,
                    Environment = config.TtnEnvironment
                };
            }

            // Captured before any mutation so the audit entry records the transition, which is
            // null or the default status for a new document.
            var oldStatus = doc.Status;
            doc.TeifXmlOriginal = xml;
            // Clearing the signed XML forces SignTeif to run again before SubmitToTtnAsync will
            // accept the document. No status is checked first, so calling this after submission
            // also resets the status.
            doc.TeifXmlSigned = null;
            doc.TeifHash = hash;
            // The key is the tenant and invoice Guids in "N" format (32 hex digits, no hyphens)
            // plus the hash, joined by colons. Regenerating identical XML yields the same key, and
            // any change in the XML changes it.
            doc.IdempotencyKey = $"{invoice.TenantId:N}:{invoice.Id:N}:{hash}";
            if (validation.IsValid)
            {
                doc.Status = "TEIF_GENERATED";
                doc.ErrorCode = null;
                doc.ErrorMessage = null;
            }
            else
            {
                // The message joins the business errors with " | ", so two errors "A" and "B" give
                // "A | B". An empty error list gives an empty string rather than null.
                doc.Status = "TEIF_INVALID";
                doc.ErrorCode = "VALIDATION_FAILED";
                // Because an empty list yields "" and not null, the audit call below passes that
                // empty string instead of its "Erreurs" fallback.
                doc.ErrorMessage = string.Join(" | ", validation.BusinessErrors);
            }

            // Persists the document and copies the new status onto the invoices row.
            SaveEInvoiceDocument(doc);

            _auditService.LogAction(
                invoice.TenantId,
                invoiceId,
                "PREPARE_TEIF",
                oldStatus,
                doc.Status,
                userId,
                userName,
                validation.IsValid ? "Génération TEIF 2.0 OK" : "Échec validation TEIF",
                validation.IsValid ? "Document TEIF prêt pour signature." : (doc.ErrorMessage ?? "Erreurs"),
                doc.TtnUniqueReference,
                hash);

            // The first tuple element carries validation.IsValid. Nothing in this method reads
            // AutoSubmitOnValidation or submits the document.
            return (validation.IsValid, doc, validation);
        }

        /// <summary>
        /// Signe le document TEIF généré.
        /// </summary>
        public (bool Success, EInvoiceDocument? Doc, string? ErrorMessage) SignTeif(Guid invoiceId, Guid userId, string userName)
        {
            var doc = GetEInvoiceDocument(invoiceId);
            // A missing document or unsigned XML returns a failure tuple instead of throwing. The
            // document may be null in the returned tuple.
            if (doc == null || string.IsNullOrWhiteSpace(doc.TeifXmlOriginal))
            {
                return (false, doc, "Veuillez générer le TEIF avant de signer.");
            }
            // Only TEIF_INVALID is blocked. Documents in ERROR, SIGNED or later statuses pass and
            // are signed again.
            if (doc.Status == "TEIF_INVALID")
            {
                return (false, doc, "Le TEIF est invalide, veuillez le corriger avant de signer.");
            }

            var config = GetConfiguration(doc.TenantId);
            // The signature is always applied to the unsigned XML, never to a previously signed
            // version.
            var sig = _signatureService.Sign(doc.TeifXmlOriginal, config);

            string oldStatus = doc.Status;
            if (sig.IsSuccess)
            {
                doc.TeifXmlSigned = sig.SignedXml;
                doc.Status = "SIGNED";
                doc.ErrorCode = null;
                doc.ErrorMessage = null;
                SaveEInvoiceDocument(doc);

                // The audit details include the hash reported by the signature service. The
                // document's TeifHash stays the hash of the unsigned XML.
                _auditService.LogAction(
                    doc.TenantId, invoiceId, "SIGN_TEIF", oldStatus, doc.Status, userId, userName,
                    "Signature OK (" + config.SignatureProvider + ")", "Facture signée avec succès (Empreinte: " + sig.Hash + ")", doc.TtnUniqueReference, doc.TeifHash);

                return (true, doc, null);
            }
            else
            {
                // On failure the status becomes ERROR, which the TEIF_INVALID guard above does not
                // block, so signing can be retried directly. TeifXmlSigned is not cleared here.
                doc.Status = "ERROR";
                doc.ErrorCode = "SIGNATURE_FAILED";
                doc.ErrorMessage = sig.ErrorMessage;
                SaveEInvoiceDocument(doc);

                _auditService.LogAction(
                    doc.TenantId, invoiceId, "SIGN_TEIF_ERROR", oldStatus, doc.Status, userId, userName,
                    (sig.ErrorMessage ?? "Erreur inconnue"), "Échec de la signature électronique.", doc.TtnUniqueReference, doc.TeifHash);

                // The returned message is whatever the signature service gave and may be null.
                return (false, doc, sig.ErrorMessage);
            }
        }

        /// <summary>
        /// Transmet le document électronique signé à TTN El Fatoora.
        /// </summary>
        public async Task<(bool Success, EInvoiceDocument? Doc, string? Error)> SubmitToTtnAsync(Guid invoiceId, Guid userId, string userName)
        {
            var doc = GetEInvoiceDocument(invoiceId);
            // Only the presence of signed XML is checked, not the status. A document whose later
            // signing failed but still holds earlier signed XML passes this check.
            if (doc == null || string.IsNullOrWhiteSpace(doc.TeifXmlSigned))
            {
                return (false, doc, "La facture doit être signée avant envoi à TTN.");
            }

            var config = GetConfiguration(doc.TenantId);
            string oldStatus = doc.Status;
            // SUBMITTING is saved before the network call, so the dashboard counts the document as
            // pending during the call. If SubmitAsync throws, nothing here catches it and the
            // status stays SUBMITTING.
            doc.Status = "SUBMITTING";
            SaveEInvoiceDocument(doc);

            // The idempotency key from preparation is sent with the signed XML, so a repeated
            // submission of the same content carries the same key.
            var result = await _submissionService.SubmitAsync(doc.TeifXmlSigned, doc.IdempotencyKey, config);

            if (result.Success)
            {
                // On success the status comes from the submission result, not a fixed value. The
                // dashboard counts it as accepted only when that value is ACCEPTED.
                doc.Status = result.Status;
                doc.TtnUniqueReference = result.TtnUniqueReference;
                doc.TtnAcknowledgmentId = result.AcknowledgmentId;
                doc.TtnQrCodeData = result.QrCodeData;
                // Submission and processing times are both set to the moment the response is
                // handled.
                doc.TtnSubmittedAtUtc = DateTime.UtcNow;
                doc.TtnProcessedAtUtc = DateTime.UtcNow;
                doc.ErrorCode = null;
                doc.ErrorMessage = null;
                SaveEInvoiceDocument(doc);

                // Archivage légal
                _archiveService.Archive(
                    doc.TenantId,
                    doc.InvoiceId,
                    doc.DocumentNumber,
                    doc.TeifHash,
                    config.CertificateThumbprint,
                    doc.TtnUniqueReference);

                _auditService.LogAction(
                    doc.TenantId, invoiceId, "SUBMIT_TTN_SUCCESS", oldStatus, doc.Status, userId, userName,
                    "Réception référence " + doc.TtnUniqueReference, "Facture acceptée par TTN El Fatoora. Réf: " + doc.TtnUniqueReference, doc.TtnUniqueReference, doc.TeifHash);

                return (true, doc, null);
            }
            else
            {
                // Every unsuccessful result becomes REJECTED, with fallback code and message when
                // the result leaves them null. RetryCount and NextRetryUtc are not changed here,
                // and an earlier TTN reference is not cleared.
                doc.Status = "REJECTED";
                doc.ErrorCode = result.ErrorCode ?? "TTN_REJECT";
                doc.ErrorMessage = result.ErrorMessage ?? "Rejeté par la passerelle TTN.";
                // Copies the submission result's retryable flag into IsRetryable before saving.
                doc.IsRetryable = result.IsRetryable;
                SaveEInvoiceDocument(doc);

                // The audit entry passes null as the reference. Its detail text ends with an empty
                // message when the result's ErrorMessage is null.
                _auditService.LogAction(
                    doc.TenantId, invoiceId, "SUBMIT_TTN_REJECTED", oldStatus, doc.Status, userId, userName,
                    result.ErrorMessage ?? "Rejet", "Facture rejetée par TTN : " + result.ErrorMessage, null, doc.TeifHash);

                return (false, doc, result.ErrorMessage);
            }
        }

        /// <summary>
        /// Récupère les statistiques de synthèse du module E-Facture Tunisien.
        /// </summary>
        public EInvoiceDashboardMetrics GetDashboardMetrics(Guid tenantId)
        {
            // GetConfiguration below opens a second connection while this one is open, and may
            // insert a default configuration row.
            using var conn = _context.CreateConnection();
            var config = GetConfiguration(tenantId);

            // The query has no date condition, so TotalToday counts every document of the tenant.
            // SUBMITTING, SUBMITTED and PROCESSING together make up the pending count.
            string countSql = @"
                SELECT 
                    COUNT(*) AS TotalToday,
                    SUM(CASE WHEN status = 'ACCEPTED' THEN 1 ELSE 0 END) AS AcceptedCount,
                    SUM(CASE WHEN status IN ('SUBMITTING', 'SUBMITTED', 'PROCESSING') THEN 1 ELSE 0 END) AS PendingCount,
                    SUM(CASE WHEN status = 'REJECTED' THEN 1 ELSE 0 END) AS RejectedCount,
                    SUM(CASE WHEN status = 'ERROR' THEN 1 ELSE 0 END) AS ErrorCount,
                    MAX(ttn_submitted_at) AS LastSubmissionAt
                FROM einvoice_documents
                WHERE tenant_id = @tenantId;";

            // An aggregate query without GROUP BY returns one row even for a tenant with no
            // documents. COUNT is then 0, while the SUMs and MAX are NULL.
            var counts = conn.QueryFirstOrDefault(countSql, new { tenantId = tenantId.ToString() });

            int total = 0, accepted = 0, pending = 0, rejected = 0, error = 0;
            DateTime? lastSub = null;

            if (counts != null)
            {
                // Dapper's non-generic query returns rows that can be read as a string-to-object
                // dictionary. This makes the null checks below possible.
                var dict = (IDictionary<string, object>)counts;
                // Each counter stays 0 when its value is NULL. For example, with no documents,
                // AcceptedCount is NULL and accepted remains 0.
                if (dict.TryGetValue("TotalToday", out var t) && t != null) total = Convert.ToInt32(t);
                if (dict.TryGetValue("AcceptedCount", out var a) && a != null) accepted = Convert.ToInt32(a);
                if (dict.TryGetValue("PendingCount", out var p) && p != null) pending = Convert.ToInt32(p);
                if (dict.TryGetValue("RejectedCount", out var r) && r != null) rejected = Convert.ToInt32(r);
                if (dict.TryGetValue("ErrorCount", out var e) && e != null) error = Convert.ToInt32(e);
                // MAX compares the stored "o" strings as text, which follows time order for these
                // fixed-width UTC values. TryParse without styles converts the trailing Z into
                // local time.
                if (dict.TryGetValue("LastSubmissionAt", out var dat) && dat != null && DateTime.TryParse(dat.ToString(), out var dt))
                {
                    lastSub = dt;
                }
            }

            return new EInvoiceDashboardMetrics
            {
                TotalToday = total,
                AcceptedCount = accepted,
                PendingCount = pending,
                RejectedCount = rejected,
                ErrorCount = error,
                TtnEnvironment = config.TtnEnvironment,
                IsTtnEnabled = config.TtnEnabled,
                CertificateStatus = config.CertificateExpirationUtc.HasValue && config.CertificateExpirationUtc.Value < DateTime.UtcNow ? "EXPIRÉ" : "ACTIF",
                CertificateExpiration = config.CertificateExpirationUtc,
                LastSubmissionAt = lastSub
            };
        }
    }
}
