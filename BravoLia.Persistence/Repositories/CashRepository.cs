/*
 * Stores and reads cash-drawer sessions and the cash movements booked against them in SQLite
 * through Dapper. Each query method opens and disposes its own connection from the shared context.
 * Identifiers and timestamps go into the database as strings: Guids in their default text form,
 * dates in the round-trip "o" format. A session moves from OPEN to CLOSED or FORCED_CLOSED through
 * the three write methods. Recording a movement also stamps the owning session's last_movement_at,
 * which ties the two repositories' tables together.
 */
using System;
using System.Collections.Generic;
using Dapper;
using BravoLia.Core.Models;
using Microsoft.Data.Sqlite;

namespace BravoLia.Persistence.Repositories
{
    /// <summary>
    /// Reads and writes rows of cash_sessions, joining user, terminal and store names onto the read
    /// results.
    /// </summary>
    public class CashSessionRepository
    {
        /// <summary>
        /// Used only as a connection factory; no connection is kept between calls.
        /// </summary>
        private readonly SqliteDatabaseContext _context;

        public CashSessionRepository(SqliteDatabaseContext context)
        {
            _context = context;
        }

        /// <summary>
        /// Returns the newest OPEN session for the terminal, or null when it has none; if several
        /// OPEN rows exist for one terminal, the latest opening_at wins because of the ORDER BY and
        /// LIMIT 1.
        /// </summary>
        public CashSession GetActiveSession(Guid terminalId)
        {
            using var conn = _context.CreateConnection();
            string query = @"
                SELECT 
                    cs.id AS Id,
                    cs.session_number AS SessionNumber,
                    cs.tenant_id AS TenantId,
                    cs.store_id AS StoreId,
                    cs.terminal_id AS TerminalId,
                    cs.cash_register_id AS CashRegisterId,
                    cs.user_id AS UserId,
                    cs.opening_amount AS OpeningAmount,
                    cs.opening_at AS OpeningAt,
                    cs.closing_amount AS ClosingAmount,
                    cs.expected_amount AS ExpectedAmount,
                    cs.difference AS Difference,
                    cs.variance_reason AS VarianceReason,
                    cs.closed_at AS ClosedAt,
                    cs.status AS Status,
                    cs.currency AS Currency,
                    cs.last_movement_at AS LastMovementAt,
                    cs.report_x_data_json AS ReportXDataJson,
                    cs.report_z_data_json AS ReportZDataJson,
                    cs.closed_by_user_id AS ClosedByUserId,
                    cs.forced_closed_reason AS ForcedClosedReason,
                    cs.manager_approval_id AS ManagerApprovalId,
                    u.full_name AS UserName,
                    t.name AS TerminalName,
                    s.name AS StoreName
                FROM cash_sessions cs
                LEFT JOIN users u ON cs.user_id = u.id
                LEFT JOIN terminals t ON cs.terminal_id = t.id
                LEFT JOIN stores s ON cs.store_id = s.id
                WHERE cs.terminal_id = @terminalId AND cs.status = 'OPEN'
                ORDER BY cs.opening_at DESC
                LIMIT 1;";
            // The Guid is bound as text so it compares equal to the string ids stored by
            // OpenSession.
            return conn.QueryFirstOrDefault<CashSession>(query, new { terminalId = terminalId.ToString() });
        }

        /// <summary>
        /// Selects cs.* rather than aliased columns, so unlike the other reads it relies on Dapper
        /// matching the raw column names to CashSession properties; the three joined names are
        /// still aliased.
        /// </summary>
        public CashSession GetSessionById(Guid sessionId)
        {
            using var conn = _context.CreateConnection();
            string query = @"
                SELECT 
                    cs.*,
                    u.full_name AS UserName,
                    t.name AS TerminalName,
                    s.name AS StoreName
                FROM cash_sessions cs
                LEFT JOIN users u ON cs.user_id = u.id
                LEFT JOIN terminals t ON cs.terminal_id = t.id
                LEFT JOIN stores s ON cs.store_id = s.id
                WHERE cs.id = @id
                LIMIT 1;";
            return conn.QueryFirstOrDefault<CashSession>(query, new { id = sessionId.ToString() });
        }

        public IEnumerable<CashSession> GetAllSessions(Guid? storeId = null, Guid? terminalId = null, Guid? userId = null, string status = null, DateTime? startDate = null, DateTime? endDate = null)
        {
            using var conn = _context.CreateConnection();
            string query = @"
                SELECT 
                    cs.id AS Id,
                    cs.session_number AS SessionNumber,
                    cs.tenant_id AS TenantId,
                    cs.store_id AS StoreId,
                    cs.terminal_id AS TerminalId,
                    cs.cash_register_id AS CashRegisterId,
                    cs.user_id AS UserId,
                    cs.opening_amount AS OpeningAmount,
                    cs.opening_at AS OpeningAt,
                    cs.closing_amount AS ClosingAmount,
                    cs.expected_amount AS ExpectedAmount,
                    cs.difference AS Difference,
                    cs.variance_reason AS VarianceReason,
                    cs.closed_at AS ClosedAt,
                    cs.status AS Status,
                    cs.currency AS Currency,
                    cs.report_x_data_json AS ReportXDataJson,
                    cs.report_z_data_json AS ReportZDataJson,
                    u.full_name AS UserName,
                    t.name AS TerminalName,
                    s.name AS StoreName
                FROM cash_sessions cs
                LEFT JOIN users u ON cs.user_id = u.id
                LEFT JOIN terminals t ON cs.terminal_id = t.id
                LEFT JOIN stores s ON cs.store_id = s.id
                WHERE (@storeId IS NULL OR cs.store_id = @storeId)
                  AND (@terminalId IS NULL OR cs.terminal_id = @terminalId)
                  AND (@userId IS NULL OR cs.user_id = @userId)
                  AND (@status IS NULL OR cs.status = @status)
                  AND (@startDate IS NULL OR cs.opening_at >= @startDate)
                  AND (@endDate IS NULL OR cs.opening_at <= @endDate)
                ORDER BY cs.opening_at DESC;";
            // Date bounds are converted to the same "o" string form the rows are written with, so
            // the comparison on opening_at is between strings; both bounds are inclusive.
            return conn.Query<CashSession>(query, new
            {
                storeId = storeId?.ToString(),
                terminalId = terminalId?.ToString(),
                userId = userId?.ToString(),
                status = status,
                startDate = startDate?.ToString("o"),
                endDate = endDate?.ToString("o")
            });
        }

        /// <summary>
        /// Inserts a new session whose status is always written as OPEN, whatever session.Status
        /// holds; no check is made here for another open session on the same terminal.
        /// </summary>
        public void OpenSession(CashSession session)
        {
            using var conn = _context.CreateConnection();
            string query = @"
                INSERT INTO cash_sessions (
                    id, session_number, tenant_id, store_id, terminal_id, cash_register_id,
                    user_id, opening_amount, opening_at, status, currency, report_x_data_json
                ) VALUES (
                    @Id, @SessionNumber, @TenantId, @StoreId, @TerminalId, @CashRegisterId,
                    @UserId, @OpeningAmount, @OpeningAt, 'OPEN', @Currency, @ReportXDataJson
                );";
            // A missing session number is built from the current UTC date and the first six
            // characters of the session id, uppercased, e.g. an id starting "a1b2c3" gives
            // "SES-<yyyyMMdd>-A1B2C3"; currency falls back to "DT".
            conn.Execute(query, new
            {
                Id = session.Id.ToString(),
                SessionNumber = string.IsNullOrEmpty(session.SessionNumber) ? $"SES-{DateTime.UtcNow:yyyyMMdd}-{session.Id.ToString().Substring(0, 6).ToUpper()}" : session.SessionNumber,
                TenantId = session.TenantId.ToString(),
                StoreId = session.StoreId.ToString(),
                TerminalId = session.TerminalId.ToString(),
                CashRegisterId = session.CashRegisterId?.ToString(),
                UserId = session.UserId.ToString(),
                OpeningAmount = session.OpeningAmount,
                OpeningAt = session.OpeningAt.ToString("o"),
                Currency = session.Currency ?? "DT",
                ReportXDataJson = session.ReportXDataJson
            });
        }

        /// <summary>
        /// Stores the amounts exactly as the caller computed them; nothing here recalculates the
        /// difference from closingAmount and expectedAmount. The WHERE matches on id alone, so a
        /// session in any status is overwritten and marked CLOSED.
        /// </summary>
        public void CloseSession(Guid sessionId, decimal closingAmount, decimal expectedAmount, decimal difference, string varianceReason, string reportZJson, Guid closedByUserId)
        {
            using var conn = _context.CreateConnection();
            string query = @"
                UPDATE cash_sessions
                SET closing_amount = @closingAmount,
                    expected_amount = @expectedAmount,
                    difference = @difference,
                    variance_reason = @varianceReason,
                    closed_at = @closedAt,
                    closed_by_user_id = @closedByUserId,
                    status = 'CLOSED',
                    report_z_data_json = @reportZJson
                WHERE id = @sessionId;";
            // The closing time comes from the UTC clock at the moment of the update, not from the
            // caller.
            conn.Execute(query, new
            {
                closingAmount = closingAmount,
                expectedAmount = expectedAmount,
                difference = difference,
                varianceReason = varianceReason,
                closedAt = System.DateTime.UtcNow.ToString("o"),
                closedByUserId = closedByUserId.ToString(),
                reportZJson = reportZJson,
                sessionId = sessionId.ToString()
            });
        }

        /// <summary>
        /// Same update as CloseSession but sets status FORCED_CLOSED and writes the reason to
        /// forced_closed_reason, leaving variance_reason untouched; the manager's id goes into
        /// closed_by_user_id.
        /// </summary>
        public void ForceCloseSession(Guid sessionId, decimal closingAmount, decimal expectedAmount, decimal difference, string forcedReason, string reportZJson, Guid managerUserId)
        {
            using var conn = _context.CreateConnection();
            string query = @"
                UPDATE cash_sessions
                SET closing_amount = @closingAmount,
                    expected_amount = @expectedAmount,
                    difference = @difference,
                    forced_closed_reason = @forcedReason,
                    closed_at = @closedAt,
                    closed_by_user_id = @managerUserId,
                    status = 'FORCED_CLOSED',
                    report_z_data_json = @reportZJson
                WHERE id = @sessionId;";
            conn.Execute(query, new
            {
                closingAmount = closingAmount,
                expectedAmount = expectedAmount,
                difference = difference,
                forcedReason = forcedReason,
                closedAt = System.DateTime.UtcNow.ToString("o"),
                managerUserId = managerUserId.ToString(),
                reportZJson = reportZJson,
                sessionId = sessionId.ToString()
            });
        }

        /// <summary>
        /// Replaces the stored X report JSON for the session without touching its status, so it can
        /// be called repeatedly while the session is open.
        /// </summary>
        public void UpdateReportX(Guid sessionId, string reportXJson)
        {
            using var conn = _context.CreateConnection();
            string query = @"UPDATE cash_sessions SET report_x_data_json = @reportXJson WHERE id = @sessionId;";
            conn.Execute(query, new { reportXJson = reportXJson, sessionId = sessionId.ToString() });
        }
    }

    /// <summary>
    /// Writes and reads rows of cash_movements, with user and terminal names joined onto the reads.
    /// </summary>
    public class CashMovementRepository
    {
        private readonly SqliteDatabaseContext _context;

        public CashMovementRepository(SqliteDatabaseContext context)
        {
            _context = context;
        }

        /// <summary>
        /// Lets Dapper open the fresh connection per statement and passes no transaction, so the
        /// insert and the session timestamp update below are committed independently.
        /// </summary>
        public void RecordCashMovement(CashMovement mvmt)
        {
            using var conn = _context.CreateConnection();
            RecordCashMovement(conn, null, mvmt);
        }

        /// <summary>
        /// The caller owns conn and tran and must open, commit and dispose them; this lets a
        /// movement be written inside a larger transaction, and with a null tran each statement
        /// stands alone.
        /// </summary>
        public void RecordCashMovement(SqliteConnection conn, SqliteTransaction tran, CashMovement mvmt)
        {
            string query = @"
                INSERT INTO cash_movements (
                    id, movement_number, tenant_id, store_id, terminal_id, session_id,
                    type, direction, amount, currency, payment_method, reference_type,
                    reference_id, document_number, reason, beneficiary, receipt_number,
                    status, user_id, created_at
                ) VALUES (
                    @Id, @MovementNumber, @TenantId, @StoreId, @TerminalId, @SessionId,
                    @Type, @Direction, @Amount, @Currency, @PaymentMethod, @ReferenceType,
                    @ReferenceId, @DocumentNumber, @Reason, @Beneficiary, @ReceiptNumber,
                    @Status, @UserId, @CreatedAt
                );";
            // The generated movement number uses a new random Guid rather than mvmt.Id, so it is
            // not derivable from the id; currency, payment method, reference type and status
            // default to "DT", "CASH", "MANUAL" and "ACTIVE".
            conn.Execute(query, new
            {
                Id = mvmt.Id.ToString(),
                MovementNumber = string.IsNullOrEmpty(mvmt.MovementNumber) ? $"MV-{DateTime.UtcNow:yyyyMMdd}-{Guid.NewGuid().ToString().Substring(0, 6).ToUpper()}" : mvmt.MovementNumber,
                TenantId = mvmt.TenantId.ToString(),
                StoreId = mvmt.StoreId.ToString(),
                TerminalId = mvmt.TerminalId.ToString(),
                SessionId = mvmt.SessionId.ToString(),
                Type = mvmt.Type,
                Direction = mvmt.Direction,
                Amount = mvmt.Amount,
                Currency = mvmt.Currency ?? "DT",
                PaymentMethod = mvmt.PaymentMethod ?? "CASH",
                ReferenceType = mvmt.ReferenceType ?? "MANUAL",
                ReferenceId = mvmt.ReferenceId?.ToString(),
                DocumentNumber = mvmt.DocumentNumber,
                Reason = mvmt.Reason,
                Beneficiary = mvmt.Beneficiary,
                ReceiptNumber = mvmt.ReceiptNumber,
                Status = mvmt.Status ?? "ACTIVE",
                UserId = mvmt.UserId.ToString(),
                CreatedAt = mvmt.CreatedAt.ToString("o")
            }, tran);

            // Runs after the insert on the same connection and transaction, and uses the
            // movement's own CreatedAt rather than the current time, so back-dated movements set
            // an earlier last_movement_at.
            conn.Execute(@"UPDATE cash_sessions SET last_movement_at = @now WHERE id = @sId;",
                new { now = mvmt.CreatedAt.ToString("o"), sId = mvmt.SessionId.ToString() }, tran);
        }

        /// <summary>
        /// Only movements with status ACTIVE are returned, newest first; other statuses stay in the
        /// table but are hidden here.
        /// </summary>
        public IEnumerable<CashMovement> GetMovementsForSession(Guid sessionId)
        {
            using var conn = _context.CreateConnection();
            string query = @"
                SELECT 
                    cm.*,
                    u.full_name AS UserName,
                    t.name AS TerminalName
                FROM cash_movements cm
                LEFT JOIN users u ON cm.user_id = u.id
                LEFT JOIN terminals t ON cm.terminal_id = t.id
                WHERE cm.session_id = @id AND cm.status = 'ACTIVE'
                ORDER BY cm.created_at DESC;";
            return conn.Query<CashMovement>(query, new { id = sessionId.ToString() });
        }

        /// <summary>
        /// Unlike GetMovementsForSession this does not filter on status; type and the inclusive
        /// date bounds on created_at are optional and skipped when null.
        /// </summary>
        public IEnumerable<CashMovement> GetMovements(Guid storeId, string type = null, DateTime? startDate = null, DateTime? endDate = null)
        {
            using var conn = _context.CreateConnection();
            string query = @"
                SELECT 
                    cm.*,
                    u.full_name AS UserName,
                    t.name AS TerminalName
                FROM cash_movements cm
                LEFT JOIN users u ON cm.user_id = u.id
                LEFT JOIN terminals t ON cm.terminal_id = t.id
                WHERE cm.store_id = @storeId
                  AND (@type IS NULL OR cm.type = @type)
                  AND (@startDate IS NULL OR cm.created_at >= @startDate)
                  AND (@endDate IS NULL OR cm.created_at <= @endDate)
                ORDER BY cm.created_at DESC;";
            return conn.Query<CashMovement>(query, new
            {
                storeId = storeId.ToString(),
                type = type,
                startDate = startDate?.ToString("o"),
                endDate = endDate?.ToString("o")
            });
        }
    }
}
