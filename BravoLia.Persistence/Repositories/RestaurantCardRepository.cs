/*
 * Stores and reads restaurant card operators, card transactions and reconciliation summaries in
 * SQLite tables through Dapper. Each method opens its own connection from the shared context and
 * disposes it on return, so no connection or transaction is held between calls. Guids and
 * DateTimes are written as strings, dates in the round-trip "o" format, and booleans as 1 or 0
 * integers. The list queries take an optional store filter, sort newest or by name, and cap the
 * row count. Operators are inserted or updated by id, transactions are recorded and then have
 * their status changed, and reconciliations are only inserted and listed.
 */
using Dapper;
using BravoLia.Core.Models;
using System;
using System.Collections.Generic;

namespace BravoLia.Persistence.Repositories
{
    public class RestaurantCardRepository
    {
        /// <summary>
        /// Connection factory shared by every method; the repository keeps no connection of its
        /// own.
        /// </summary>
        private readonly SqliteDatabaseContext _context;

        public RestaurantCardRepository(SqliteDatabaseContext context)
        {
            _context = context;
        }

        // --- CRUD Operators ---

        public IEnumerable<RestaurantCardOperator> GetOperators(Guid storeId, bool includeInactive = false)
        {
            // The connection is disposed when the method returns, so the lazily enumerated result
            // is read here by Dapper's default buffered Query before disposal.
            using var conn = _context.CreateConnection();
            // Columns are aliased to the property names so Dapper can map snake_case columns onto
            // the model. When storeId's string form equals the zero literal, the store condition
            // is true for every row. With @includeInactive = 0 only rows whose is_active is 1 come
            // back.
            var sql = @"
                SELECT 
                    id AS Id,
                    tenant_id AS TenantId,
                    store_id AS StoreId,
                    code AS Code,
                    name AS Name,
                    card_type AS CardType,
                    logo_url AS LogoUrl,
                    color_hex AS ColorHex,
                    is_active AS IsActive,
                    integration_mode AS IntegrationMode,
                    integration_status AS IntegrationStatus,
                    merchant_id AS MerchantId,
                    terminal_id AS TerminalId,
                    api_url AS ApiUrl,
                    environment AS Environment,
                    api_key_encrypted AS ApiKeyEncrypted,
                    api_secret_encrypted AS ApiSecretEncrypted,
                    timeout_seconds AS TimeoutSeconds,
                    auto_retry AS AutoRetry,
                    webhook_url AS WebhookUrl,
                    commission_rate_percent AS CommissionRatePercent,
                    fixed_fee_per_transaction AS FixedFeePerTransaction,
                    allow_offline AS AllowOffline,
                    official_website AS OfficialWebsite,
                    technical_contact AS TechnicalContact,
                    documentation_notes AS DocumentationNotes,
                    last_doc_verification_date AS LastDocVerificationDate,
                    created_at AS CreatedAt,
                    updated_at AS UpdatedAt
                FROM restaurant_card_operators
                WHERE (@includeInactive = 1 OR is_active = 1)
                  AND (@storeId = '00000000-0000-0000-0000-000000000000' OR store_id = @storeId)
                ORDER BY name ASC;";

            // The bool becomes 1 or 0 and the Guid becomes text, matching how SaveOperator writes
            // is_active and store_id; for example includeInactive false sends 0, so inactive
            // operators are filtered out.
            return conn.Query<RestaurantCardOperator>(sql, new { includeInactive = includeInactive ? 1 : 0, storeId = storeId.ToString() });
        }

        /// <summary>
        /// Returns null when no row has the id; unlike GetOperators, this query selects every
        /// column without aliases.
        /// </summary>
        public RestaurantCardOperator? GetOperatorById(Guid id)
        {
            using var conn = _context.CreateConnection();
            var sql = "SELECT * FROM restaurant_card_operators WHERE id = @id LIMIT 1;";
            return conn.QueryFirstOrDefault<RestaurantCardOperator>(sql, new { id = id.ToString() });
        }

        /// <summary>
        /// The code is compared exactly as given; if several rows share a code, LIMIT 1 without
        /// ORDER BY returns one of them with no fixed choice.
        /// </summary>
        public RestaurantCardOperator? GetOperatorByCode(string code)
        {
            using var conn = _context.CreateConnection();
            var sql = "SELECT * FROM restaurant_card_operators WHERE code = @code LIMIT 1;";
            return conn.QueryFirstOrDefault<RestaurantCardOperator>(sql, new { code });
        }

        /// <summary>
        /// An id with no matching row deletes nothing, and this method returns no row count to tell
        /// the caller.
        /// </summary>
        public void DeleteOperator(Guid id)
        {
            using var conn = _context.CreateConnection();
            var sql = "DELETE FROM restaurant_card_operators WHERE id = @id;";
            conn.Execute(sql, new { id = id.ToString() });
        }

        /// <summary>
        /// Inserts the operator when no row has its id, otherwise overwrites the editable columns
        /// of that row.
        /// </summary>
        public void SaveOperator(RestaurantCardOperator op)
        {
            using var conn = _context.CreateConnection();
            // One timestamp taken once, so on insert created_at and updated_at hold the same
            // value.
            var now = DateTime.UtcNow.ToString("o");

            // The existence check and the following write run as two separate statements on the
            // same connection, with no transaction around them.
            var existing = conn.ExecuteScalar<int>("SELECT COUNT(*) FROM restaurant_card_operators WHERE id = @id;", new { id = op.Id.ToString() });

            if (existing == 0)
            {
                var sql = @"
                    INSERT INTO restaurant_card_operators (
                        id, tenant_id, store_id, code, name, card_type, logo_url, color_hex, is_active,
                        integration_mode, integration_status, merchant_id, terminal_id, api_url, environment,
                        api_key_encrypted, api_secret_encrypted, timeout_seconds, auto_retry, webhook_url,
                        commission_rate_percent, fixed_fee_per_transaction, allow_offline, official_website,
                        technical_contact, documentation_notes, last_doc_verification_date, created_at, updated_at
                    ) VALUES (
                        @Id, @TenantId, @StoreId, @Code, @Name, @CardType, @LogoUrl, @ColorHex, @IsActive,
                        @IntegrationMode, @IntegrationStatus, @MerchantId, @TerminalId, @ApiUrl, @Environment,
                        @ApiKeyEncrypted, @ApiSecretEncrypted, @TimeoutSeconds, @AutoRetry, @WebhookUrl,
                        @CommissionRatePercent, @FixedFeePerTransaction, @AllowOffline, @OfficialWebsite,
                        @TechnicalContact, @DocumentationNotes, @LastDocVerificationDate, @now, @now
                    );";

                // An empty TenantId or StoreId is replaced by a fixed literal id before insert;
                // the three flags become 1 or 0, and a null LastDocVerificationDate stays null
                // through the ?. operator. The same now value fills both @now placeholders.
                conn.Execute(sql, new
                {
                    Id = op.Id.ToString(),
                    TenantId = op.TenantId == Guid.Empty ? "11111111-1111-1111-1111-111111111111" : op.TenantId.ToString(),
                    StoreId = op.StoreId == Guid.Empty ? "22222222-2222-2222-2222-222222222222" : op.StoreId.ToString(),
                    op.Code,
                    op.Name,
                    op.CardType,
                    op.LogoUrl,
                    op.ColorHex,
                    IsActive = op.IsActive ? 1 : 0,
                    op.IntegrationMode,
                    op.IntegrationStatus,
                    op.MerchantId,
                    op.TerminalId,
                    op.ApiUrl,
                    op.Environment,
                    op.ApiKeyEncrypted,
                    op.ApiSecretEncrypted,
                    op.TimeoutSeconds,
                    AutoRetry = op.AutoRetry ? 1 : 0,
                    op.WebhookUrl,
                    op.CommissionRatePercent,
                    op.FixedFeePerTransaction,
                    AllowOffline = op.AllowOffline ? 1 : 0,
                    op.OfficialWebsite,
                    op.TechnicalContact,
                    op.DocumentationNotes,
                    LastDocVerificationDate = op.LastDocVerificationDate?.ToString("o"),
                    now
                });
            }
            else
            {
                // The update leaves id, tenant_id, store_id, code and created_at untouched, so
                // changing Code, TenantId or StoreId on an existing operator and saving again does
                // not change those columns.
                var sql = @"
                    UPDATE restaurant_card_operators SET
                        name = @Name,
                        card_type = @CardType,
                        logo_url = @LogoUrl,
                        color_hex = @ColorHex,
                        is_active = @IsActive,
                        integration_mode = @IntegrationMode,
                        integration_status = @IntegrationStatus,
                        merchant_id = @MerchantId,
                        terminal_id = @TerminalId,
                        api_url = @ApiUrl,
                        environment = @Environment,
                        api_key_encrypted = @ApiKeyEncrypted,
                        api_secret_encrypted = @ApiSecretEncrypted,
                        timeout_seconds = @TimeoutSeconds,
                        auto_retry = @AutoRetry,
                        webhook_url = @WebhookUrl,
                        commission_rate_percent = @CommissionRatePercent,
                        fixed_fee_per_transaction = @FixedFeePerTransaction,
                        allow_offline = @AllowOffline,
                        official_website = @OfficialWebsite,
                        technical_contact = @TechnicalContact,
                        documentation_notes = @DocumentationNotes,
                        last_doc_verification_date = @LastDocVerificationDate,
                        updated_at = @now
                    WHERE id = @Id;";

                // Parameters match the insert's conversions so an updated row is stored in the
                // same shapes as an inserted one; only updated_at gets the new timestamp.
                conn.Execute(sql, new
                {
                    Id = op.Id.ToString(),
                    op.Name,
                    op.CardType,
                    op.LogoUrl,
                    op.ColorHex,
                    IsActive = op.IsActive ? 1 : 0,
                    op.IntegrationMode,
                    op.IntegrationStatus,
                    op.MerchantId,
                    op.TerminalId,
                    op.ApiUrl,
                    op.Environment,
                    op.ApiKeyEncrypted,
                    op.ApiSecretEncrypted,
                    op.TimeoutSeconds,
                    AutoRetry = op.AutoRetry ? 1 : 0,
                    op.WebhookUrl,
                    op.CommissionRatePercent,
                    op.FixedFeePerTransaction,
                    AllowOffline = op.AllowOffline ? 1 : 0,
                    op.OfficialWebsite,
                    op.TechnicalContact,
                    op.DocumentationNotes,
                    LastDocVerificationDate = op.LastDocVerificationDate?.ToString("o"),
                    now
                });
            }
        }

        // --- CRUD Transactions ---

        public void RecordTransaction(RestaurantCardTransaction tx)
        {
            // Writes one transaction row using the caller's values for every column, including
            // both timestamps.
            using var conn = _context.CreateConnection();
            // INSERT OR REPLACE makes a repeat call with the same id (or any other unique key the
            // table defines) replace the earlier row in full, so recording a transaction again
            // overwrites its created_at with the value passed in.
            var sql = @"
                INSERT OR REPLACE INTO restaurant_card_transactions (
                    id, tenant_id, store_id, terminal_id, session_id, sale_id, document_number,
                    operator_id, operator_code, operator_name, card_type, gross_amount,
                    commission_rate, commission_amount, net_amount, transaction_number,
                    authorization_code, pos_terminal_identifier, masked_card_number,
                    status, error_reason, user_id, user_name, created_at, updated_at
                ) VALUES (
                    @Id, @TenantId, @StoreId, @TerminalId, @SessionId, @SaleId, @DocumentNumber,
                    @OperatorId, @OperatorCode, @OperatorName, @CardType, @GrossAmount,
                    @CommissionRate, @CommissionAmount, @NetAmount, @TransactionNumber,
                    @AuthorizationCode, @PosTerminalIdentifier, @MaskedCardNumber,
                    @Status, @ErrorReason, @UserId, @UserName, @CreatedAt, @UpdatedAt
                );";

            // Nullable SaleId becomes a null parameter when absent; every other Guid is converted
            // to text even when empty.
            conn.Execute(sql, new
            {
                Id = tx.Id.ToString(),
                TenantId = tx.TenantId.ToString(),
                StoreId = tx.StoreId.ToString(),
                TerminalId = tx.TerminalId.ToString(),
                SessionId = tx.SessionId.ToString(),
                SaleId = tx.SaleId?.ToString(),
                DocumentNumber = tx.DocumentNumber,
                OperatorId = tx.OperatorId.ToString(),
                OperatorCode = tx.OperatorCode,
                OperatorName = tx.OperatorName,
                CardType = tx.CardType,
                GrossAmount = tx.GrossAmount,
                CommissionRate = tx.CommissionRate,
                CommissionAmount = tx.CommissionAmount,
                NetAmount = tx.NetAmount,
                TransactionNumber = tx.TransactionNumber,
                AuthorizationCode = tx.AuthorizationCode,
                PosTerminalIdentifier = tx.PosTerminalIdentifier,
                MaskedCardNumber = tx.MaskedCardNumber,
                Status = tx.Status,
                ErrorReason = tx.ErrorReason,
                UserId = tx.UserId.ToString(),
                UserName = tx.UserName,
                CreatedAt = tx.CreatedAt.ToString("o"),
                UpdatedAt = tx.UpdatedAt.ToString("o")
            });
        }

        /// <summary>
        /// Filters are optional and combined with AND; null or the text ALL for operatorCode and
        /// status turns that filter off.
        /// </summary>
        public IEnumerable<RestaurantCardTransaction> GetTransactions(
            Guid storeId,
            DateTime? startDate = null,
            DateTime? endDate = null,
            string? operatorCode = null,
            string? status = null,
            int limit = 100)
        {
            // Own connection per call, as in the other methods.
            using var conn = _context.CreateConnection();
            // created_at is compared with the bounds as text, so the range only works when the
            // stored values and the bounds use the same "o" layout and the same DateTime kind
            // suffix. Both bounds are inclusive, and results are newest first.
            var sql = @"
                SELECT 
                    id AS Id,
                    tenant_id AS TenantId,
                    store_id AS StoreId,
                    terminal_id AS TerminalId,
                    session_id AS SessionId,
                    sale_id AS SaleId,
                    document_number AS DocumentNumber,
                    operator_id AS OperatorId,
                    operator_code AS OperatorCode,
                    operator_name AS OperatorName,
                    card_type AS CardType,
                    gross_amount AS GrossAmount,
                    commission_rate AS CommissionRate,
                    commission_amount AS CommissionAmount,
                    net_amount AS NetAmount,
                    transaction_number AS TransactionNumber,
                    authorization_code AS AuthorizationCode,
                    pos_terminal_identifier AS PosTerminalIdentifier,
                    masked_card_number AS MaskedCardNumber,
                    status AS Status,
                    error_reason AS ErrorReason,
                    user_id AS UserId,
                    user_name AS UserName,
                    created_at AS CreatedAt,
                    updated_at AS UpdatedAt
                FROM restaurant_card_transactions
                WHERE (@storeId = '00000000-0000-0000-0000-000000000000' OR store_id = @storeId)
                  AND (@startDate IS NULL OR created_at >= @startDate)
                  AND (@endDate IS NULL OR created_at <= @endDate)
                  AND (@operatorCode IS NULL OR @operatorCode = 'ALL' OR operator_code = @operatorCode)
                  AND (@status IS NULL OR @status = 'ALL' OR status = @status)
                ORDER BY created_at DESC
                LIMIT @limit;";

            // Dates go out in "o" format to match how RecordTransaction stores created_at. An
            // endDate that has only a day part with a zero time keeps only rows created at or
            // before the first instant of that day. limit defaults to 100; a LIMIT of -1 means no
            // cap in SQLite.
            return conn.Query<RestaurantCardTransaction>(sql, new
            {
                storeId = storeId.ToString(),
                startDate = startDate?.ToString("o"),
                endDate = endDate?.ToString("o"),
                operatorCode,
                status,
                limit
            });
        }

        /// <summary>
        /// Returns null when no row has the id.
        /// </summary>
        public RestaurantCardTransaction? GetTransactionById(Guid id)
        {
            using var conn = _context.CreateConnection();
            var sql = "SELECT * FROM restaurant_card_transactions WHERE id = @id LIMIT 1;";
            return conn.QueryFirstOrDefault<RestaurantCardTransaction>(sql, new { id = id.ToString() });
        }

        /// <summary>
        /// Matches transaction_number exactly; if the number is not unique, which row is returned
        /// is not fixed.
        /// </summary>
        public RestaurantCardTransaction? GetTransactionByNumber(string transactionNumber)
        {
            using var conn = _context.CreateConnection();
            var sql = "SELECT * FROM restaurant_card_transactions WHERE transaction_number = @num LIMIT 1;";
            return conn.QueryFirstOrDefault<RestaurantCardTransaction>(sql, new { num = transactionNumber });
        }

        /// <summary>
        /// Sets the status and updated_at on one transaction; a missing id changes nothing.
        /// </summary>
        public void UpdateTransactionStatus(Guid txId, string status, string? authCode = null, string? errorReason = null)
        {
            using var conn = _context.CreateConnection();
            var now = DateTime.UtcNow.ToString("o");
            // COALESCE keeps the stored authorization_code or error_reason when null is passed, so
            // this method can set or replace them but never clear them; for example passing only
            // status "X" leaves both columns as they were.
            string sql = @"
                UPDATE restaurant_card_transactions
                SET status = @status,
                    authorization_code = COALESCE(@authCode, authorization_code),
                    error_reason = COALESCE(@errorReason, error_reason),
                    updated_at = @now
                WHERE id = @txId;";

            // updated_at uses the current UTC time in "o" format, the same layout SaveOperator
            // uses.
            conn.Execute(sql, new { status, authCode, errorReason, now, txId = txId.ToString() });
        }

        // --- CRUD Reconciliations ---

        public void SaveReconciliation(RestaurantCardReconciliationSummary rec)
        {
            // Each reconciliation is stored once as a new row; there is no update path in this
            // repository.
            using var conn = _context.CreateConnection();
            // A plain INSERT, unlike RecordTransaction, so reusing an existing id is handled by
            // whatever constraints the table has rather than replacing the row.
            var sql = @"
                INSERT INTO restaurant_card_reconciliations (
                    id, tenant_id, store_id, operator_id, operator_code, period_start, period_end,
                    total_pos_transactions, total_pos_amount, total_statement_transactions,
                    total_statement_amount, matched_amount, discrepancy_amount, matched_count, discrepancy_count, missing_in_pos_count,
                    total_commission_expected, total_net_expected, created_by_user_id, created_at
                ) VALUES (
                    @Id, @TenantId, @StoreId, @OperatorId, @OperatorCode, @PeriodStart, @PeriodEnd,
                    @TotalPosTransactions, @TotalPosAmount, @TotalStatementTransactions,
                    @TotalStatementAmount, @MatchedAmount, @DiscrepancyAmount, @MatchedCount, @DiscrepancyCount, @MissingInPosCount,
                    @TotalCommissionExpected, @TotalNetExpected, @CreatedByUserId, @CreatedAt
                );";

            // Guids and the period bounds are written as text in the same "o" format as the other
            // tables, so period_start and period_end compare as text the same way created_at does
            // in GetTransactions.
            conn.Execute(sql, new
            {
                Id = rec.Id.ToString(),
                TenantId = rec.TenantId.ToString(),
                StoreId = rec.StoreId.ToString(),
                OperatorId = rec.OperatorId.ToString(),
                rec.OperatorCode,
                PeriodStart = rec.PeriodStart.ToString("o"),
                PeriodEnd = rec.PeriodEnd.ToString("o"),
                rec.TotalPosTransactions,
                rec.TotalPosAmount,
                rec.TotalStatementTransactions,
                rec.TotalStatementAmount,
                rec.MatchedAmount,
                rec.DiscrepancyAmount,
                rec.MatchedCount,
                rec.DiscrepancyCount,
                rec.MissingInPosCount,
                rec.TotalCommissionExpected,
                rec.TotalNetExpected,
                CreatedByUserId = rec.CreatedByUserId.ToString(),
                CreatedAt = rec.CreatedAt.ToString("o")
            });
        }

        /// <summary>
        /// Lists saved summaries for one store, or for every store when the store filter is the
        /// zero value, newest first with a default cap of 50 rows.
        /// </summary>
        public IEnumerable<RestaurantCardReconciliationSummary> GetReconciliations(Guid storeId, int limit = 50)
        {
            using var conn = _context.CreateConnection();
            // Only the aliased columns are read back, so OperatorId, MatchedAmount,
            // DiscrepancyAmount and CreatedByUserId are left at their default values on the
            // returned summaries.
            var sql = @"
                SELECT 
                    id AS Id,
                    tenant_id AS TenantId,
                    store_id AS StoreId,
                    operator_code AS OperatorCode,
                    period_start AS PeriodStart,
                    period_end AS PeriodEnd,
                    total_pos_transactions AS TotalPosTransactions,
                    total_pos_amount AS TotalPosAmount,
                    total_statement_transactions AS TotalStatementTransactions,
                    total_statement_amount AS TotalStatementAmount,
                    matched_count AS MatchedCount,
                    discrepancy_count AS DiscrepancyCount,
                    missing_in_pos_count AS MissingInPosCount,
                    total_commission_expected AS TotalCommissionExpected,
                    total_net_expected AS TotalNetExpected,
                    created_at AS CreatedAt
                FROM restaurant_card_reconciliations
                WHERE (@storeId = '00000000-0000-0000-0000-000000000000' OR store_id = @storeId)
                ORDER BY created_at DESC
                LIMIT @limit;";

            // storeId goes out as text to match the stored store_id strings, and limit passes
            // straight through to the LIMIT clause.
            return conn.Query<RestaurantCardReconciliationSummary>(sql, new { storeId = storeId.ToString(), limit });
        }
    }
}
