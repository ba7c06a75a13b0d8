/*
 * Stores QR codes tied to sales in SQLite through Dapper, and keeps a log of their scans. Each
 * method opens its own connection from the shared context and disposes it on return. Guids are
 * written as strings, booleans as 1/0 and timestamps as round-trip "o" text, so reads and writes
 * must keep those forms. The two claim methods find a code by token or ticket number, set its
 * claim flag and change the customer row in one transaction. They then call RecordScan, which
 * bumps the scan counter and appends a log row that GetScanLogs reads back.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Dapper;
using BravoLia.Core.Models;
using Microsoft.Data.Sqlite;

namespace BravoLia.Persistence.Repositories;

public class SaleQrRepository : ISaleQrRepository
{
    /// <summary>
    /// Connection factory used by every method; the repository holds no open connection between
    /// calls.
    /// </summary>
    private readonly SqliteDatabaseContext _context;

    public SaleQrRepository(SqliteDatabaseContext context)
    {
        _context = context;
    }

    /// <summary>
    /// Returns null when no row exists for the sale. The aliases map snake_case columns onto the
    /// model's properties, so a new column needs an alias here and in GetByToken.
    /// </summary>
    public SaleQrCode? GetBySaleId(Guid saleId)
    {
        using var connection = _context.CreateConnection();
        string sql = @"
                SELECT id, tenant_id as TenantId, sale_id as SaleId, ticket_number as TicketNumber,
                       qr_token as QrToken, status as Status, verification_url as VerificationUrl,
                       cashback_amount as CashbackAmount, cashback_claimed as CashbackClaimed,
                       cashback_claimed_at as CashbackClaimedAt, loyalty_points as LoyaltyPoints,
                       loyalty_claimed as LoyaltyClaimed, loyalty_claimed_at as LoyaltyClaimedAt,
                       scan_count as ScanCount, last_scanned_at as LastScannedAt,
                       created_at as CreatedAt, updated_at as UpdatedAt
                FROM sale_qr_codes 
                WHERE sale_id = @saleId;";

        // Ids are stored as text, so the Guid must be passed as a string to match.
        return connection.QueryFirstOrDefault<SaleQrCode>(sql, new { saleId = saleId.ToString() });
    }

    /// <summary>
    /// Matches either the QR token or the printed ticket number, so one lookup serves both a scan
    /// and a typed ticket number.
    /// </summary>
    public SaleQrCode? GetByToken(string token)
    {
        using var connection = _context.CreateConnection();
        string sql = @"
                SELECT id, tenant_id as TenantId, sale_id as SaleId, ticket_number as TicketNumber,
                       qr_token as QrToken, status as Status, verification_url as VerificationUrl,
                       cashback_amount as CashbackAmount, cashback_claimed as CashbackClaimed,
                       cashback_claimed_at as CashbackClaimedAt, loyalty_points as LoyaltyPoints,
                       loyalty_claimed as LoyaltyClaimed, loyalty_claimed_at as LoyaltyClaimedAt,
                       scan_count as ScanCount, last_scanned_at as LastScannedAt,
                       created_at as CreatedAt, updated_at as UpdatedAt
                FROM sale_qr_codes 
                WHERE qr_token = @token OR ticket_number = @token;";

        // If a token equals another row's ticket number, both rows match, and with no ORDER BY the
        // row returned is whichever SQLite yields first.
        return connection.QueryFirstOrDefault<SaleQrCode>(sql, new { token });
    }

    /// <summary>
    /// Upserts keyed on sale_id, which SQLite accepts only if sale_id carries a unique index or
    /// constraint. On a repeat save, ticket number, token, URL, amounts, points and created_at keep
    /// their first values, because only the columns listed after DO UPDATE change.
    /// </summary>
    public void Save(SaleQrCode qr)
    {
        using var connection = _context.CreateConnection();
        string sql = @"
                INSERT INTO sale_qr_codes 
                (id, tenant_id, sale_id, ticket_number, qr_token, status, verification_url,
                 cashback_amount, cashback_claimed, cashback_claimed_at, loyalty_points,
                 loyalty_claimed, loyalty_claimed_at, scan_count, last_scanned_at, created_at, updated_at)
                VALUES 
                (@id, @tenantId, @saleId, @ticketNumber, @qrToken, @status, @verificationUrl,
                 @cashbackAmount, @cashbackClaimed, @cashbackClaimedAt, @loyaltyPoints,
                 @loyaltyClaimed, @loyaltyClaimedAt, @scanCount, @lastScannedAt, @createdAt, @updatedAt)
                ON CONFLICT(sale_id) DO UPDATE SET
                    status = excluded.status,
                    cashback_claimed = excluded.cashback_claimed,
                    cashback_claimed_at = excluded.cashback_claimed_at,
                    loyalty_claimed = excluded.loyalty_claimed,
                    loyalty_claimed_at = excluded.loyalty_claimed_at,
                    scan_count = excluded.scan_count,
                    last_scanned_at = excluded.last_scanned_at,
                    updated_at = excluded.updated_at;
            ";

        connection.Execute(sql, new
        {
            id = qr.Id.ToString(),
            tenantId = qr.TenantId.ToString(),
            saleId = qr.SaleId.ToString(),
            ticketNumber = qr.TicketNumber,
            qrToken = qr.QrToken,
            status = qr.Status,
            verificationUrl = qr.VerificationUrl,
            cashbackAmount = qr.CashbackAmount,
            cashbackClaimed = qr.CashbackClaimed ? 1 : 0,
            cashbackClaimedAt = qr.CashbackClaimedAt?.ToString("o"),
            loyaltyPoints = qr.LoyaltyPoints,
            loyaltyClaimed = qr.LoyaltyClaimed ? 1 : 0,
            loyaltyClaimedAt = qr.LoyaltyClaimedAt?.ToString("o"),
            scanCount = qr.ScanCount,
            lastScannedAt = qr.LastScannedAt?.ToString("o"),
            createdAt = qr.CreatedAt.ToString("o"),
            updatedAt = qr.UpdatedAt.ToString("o")
        });
    }

    /// <summary>
    /// An unknown sale id updates zero rows and raises nothing.
    /// </summary>
    public void UpdateStatus(Guid saleId, string status)
    {
        using var connection = _context.CreateConnection();
        string sql = "UPDATE sale_qr_codes SET status = @status, updated_at = @now WHERE sale_id = @saleId;";
        connection.Execute(sql, new { status, saleId = saleId.ToString(), now = DateTime.UtcNow.ToString("o") });
    }

    /// <summary>
    /// Reads the row first to copy its tenant, sale and token into the log entry.
    /// </summary>
    public void RecordScan(Guid qrId, string source, string action, string result, string ip = "127.0.0.1")
    {
        using var connection = _context.CreateConnection();
        
        var qr = connection.QueryFirstOrDefault<SaleQrCode>("SELECT * FROM sale_qr_codes WHERE id = @id;", new { id = qrId.ToString() });
        // An unknown id writes neither the counter nor a log row.
        if (qr == null) return;

        // One timestamp string is shared so the counter update and the log row carry the same
        // instant.
        string now = DateTime.UtcNow.ToString("o");

        // Update scan stats
        string updateSql = "UPDATE sale_qr_codes SET scan_count = scan_count + 1, last_scanned_at = @now, updated_at = @now WHERE id = @id;";
        connection.Execute(updateSql, new { id = qrId.ToString(), now });

        // Insert scan log
        string logSql = @"
                INSERT INTO qr_scan_logs (id, tenant_id, qr_id, sale_id, qr_token, scan_date, source, action, result, ip_address)
                VALUES (@id, @tenantId, @qrId, @saleId, @qrToken, @now, @source, @action, @result, @ip);
            ";
        connection.Execute(logSql, new
        {
            id = Guid.NewGuid().ToString(),
            tenantId = qr.TenantId.ToString(),
            qrId = qrId.ToString(),
            saleId = qr.SaleId.ToString(),
            qrToken = qr.QrToken,
            now,
            source,
            action,
            result,
            ip
        });
    }

    /// <summary>
    /// Returns false for an unknown token, an earlier claim, a non-positive amount, a lost race or
    /// an unknown customer, and true only after commit. Example: amount 5 on a customer whose
    /// debt_balance is 20 leaves 15.
    /// </summary>
    public bool ClaimCashback(string token, Guid customerId)
    {
        using var connection = _context.CreateConnection();
        var qr = GetByToken(token);
        // Zero or negative amounts count as nothing to claim and leave the row unclaimed.
        if (qr == null || qr.CashbackClaimed || qr.CashbackAmount <= 0) return false;

        var now = DateTime.UtcNow;

        // Mark claimed in database
        string sqlClaim = @"
                UPDATE sale_qr_codes 
                SET cashback_claimed = 1, cashback_claimed_at = @now, updated_at = @now 
                WHERE qr_token = @token AND cashback_claimed = 0;
            ";
        // The token from the loaded row is used rather than the caller's input, because GetByToken
        // also accepts a ticket number, which would not match qr_token here.
        if (connection.State != ConnectionState.Open) connection.Open();
        // BeginTransaction needs an open connection, hence the state check just above.
        using var tx = connection.BeginTransaction();
        // The cashback_claimed = 0 guard makes this a compare-and-set: if another call claimed
        // between GetByToken and here, no row changes and false is returned.
        int claimed = connection.Execute(sqlClaim, new { token = qr.QrToken, now = now.ToString("o") }, tx);
        // Returning here or after the credit step disposes the transaction without Commit, which
        // discards the claim flag along with any partial write.
        if (claimed == 0) return false;

        // Update customer credit balance (customers keep one balance, debt_balance: the cashback lowers it)
        string sqlUpdateCustomer = @"
                UPDATE customers 
                SET debt_balance = debt_balance - @amt 
                WHERE id = @custId;
            ";
        // Zero rows means no customer has that id; returning then also discards the claim flag set
        // above.
        int credited = connection.Execute(sqlUpdateCustomer, new { amt = qr.CashbackAmount, custId = customerId.ToString(), now = now.ToString("o") }, tx);
        if (credited == 0) return false;
        // Only after this commit is the claim durable. RecordScan then writes the counter and log
        // on its own connection, outside the transaction.
        tx.Commit();

        // Log scan
        RecordScan(qr.Id, "SMARTPHONE_SCAN", "CASHBACK", "SUCCESS", "127.0.0.1");

        return true;
    }

    /// <summary>
    /// Follows the same steps as ClaimCashback but adds points instead of lowering debt. Example:
    /// 40 points on a customer holding 100 leaves 140.
    /// </summary>
    public bool ClaimLoyaltyPoints(string token, Guid customerId)
    {
        using var connection = _context.CreateConnection();
        var qr = GetByToken(token);
        if (qr == null || qr.LoyaltyClaimed || qr.LoyaltyPoints <= 0) return false;

        var now = DateTime.UtcNow;

        // Mark claimed in database
        string sqlClaim = @"
                UPDATE sale_qr_codes 
                SET loyalty_claimed = 1, loyalty_claimed_at = @now, updated_at = @now 
                WHERE qr_token = @token AND loyalty_claimed = 0;
            ";
        if (connection.State != ConnectionState.Open) connection.Open();
        using var tx = connection.BeginTransaction();
        // Uses the loaded row's token, as in ClaimCashback, so a ticket-number lookup still
        // matches on qr_token.
        int claimed = connection.Execute(sqlClaim, new { token = qr.QrToken, now = now.ToString("o") }, tx);
        if (claimed == 0) return false;

        // Update customer loyalty points
        string sqlUpdateCustomer = @"
                UPDATE customers 
                SET loyalty_points = loyalty_points + @pts 
                WHERE id = @custId;
            ";
        int credited = connection.Execute(sqlUpdateCustomer, new { pts = qr.LoyaltyPoints, custId = customerId.ToString(), now = now.ToString("o") }, tx);
        if (credited == 0) return false;
        tx.Commit();

        // Log scan
        RecordScan(qr.Id, "SMARTPHONE_SCAN", "LOYALTY", "SUCCESS", "127.0.0.1");

        return true;
    }

    /// <summary>
    /// Without a sale id the newest entries across all sales are returned, at most limit rows.
    /// </summary>
    public IEnumerable<QrScanLog> GetScanLogs(Guid? saleId = null, int limit = 50)
    {
        using var connection = _context.CreateConnection();
        string sql = "SELECT id, tenant_id as TenantId, qr_id as QrId, sale_id as SaleId, qr_token as QrToken, scan_date as ScanDate, source, action, result, ip_address as IpAddress FROM qr_scan_logs ";
        if (saleId.HasValue)
        {
            sql += "WHERE sale_id = @saleId ORDER BY scan_date DESC LIMIT @limit;";
            // Dapper buffers Query results by default, so the rows are read in full before the
            // using disposes the connection.
            return connection.Query<QrScanLog>(sql, new { saleId = saleId.Value.ToString(), limit });
        }
        sql += "ORDER BY scan_date DESC LIMIT @limit;";
        return connection.Query<QrScanLog>(sql, new { limit });
    }
}
