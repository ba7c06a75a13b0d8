/*
 * Runs a till session from opening to Z close, and keeps the sales figures apart from the drawer
 * cash. OpenSession writes a new OPEN session and an audit row. CalculateMetrics rebuilds every
 * figure from the database on each call: sales totals come from the session's sales rows, and
 * drawer cash comes from the session's cash movements. GenerateReportX, CloseSession and
 * ForceCloseSession all build on CalculateMetrics, serialize their report as JSON and store it on
 * the session. Both close paths first require the session to be OPEN, so a session can be closed
 * only once. Opening, X reporting and each close path also log an audit row.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Dapper;
using BravoLia.Core.Models;
using BravoLia.Persistence;
using BravoLia.Persistence.Repositories;

namespace BravoLia.Application;

/// <summary>
/// Till sessions: opening, cash in/out, X report, Z close. Sales figures come from the session's
/// sales; the drawer figures come from its ACTIVE cash movements, which every cash sale, refund,
/// expense, bank deposit and manual cash in/out writes.
/// </summary>
public class CashSessionService
{
    /// <summary>
    /// Used for the aggregate SQL that reads sales, payments, tenants and session counts directly
    /// rather than through a repository.
    /// </summary>
    private readonly SqliteDatabaseContext _context;
    private readonly CashSessionRepository _sessionRepo;
    private readonly CashMovementRepository _mvmtRepo;
    private readonly AuditRepository _auditRepo;

    public CashSessionService(
        SqliteDatabaseContext context,
        CashSessionRepository sessionRepo,
        CashMovementRepository mvmtRepo,
        AuditRepository auditRepo)
    {
        _context = context;
        _sessionRepo = sessionRepo;
        _mvmtRepo = mvmtRepo;
        _auditRepo = auditRepo;
    }

    /// <summary>
    /// Times are taken in UTC. The notes go only into the audit details and are never set on the
    /// session. The opening amount is stored as given.
    /// </summary>
    public CashSession OpenSession(Guid tenantId, Guid storeId, decimal openingAmount, Guid terminalId, Guid userId, string userName, string notes = null)
    {
        var session = new CashSession
        {
            Id = Guid.NewGuid(),
            TenantId = tenantId,
            StoreId = storeId,
            TerminalId = terminalId,
            UserId = userId,
            UserName = userName,
            OpeningAmount = openingAmount,
            OpeningAt = DateTime.UtcNow,
            Status = "OPEN"
        };
        // Same number the repository would give an empty one, set here so the caller sees it.
        session.SessionNumber = $"SES-{DateTime.UtcNow:yyyyMMdd}-{session.Id.ToString().Substring(0, 6).ToUpper()}";
        // The session is stored before the audit row is written, so a failing insert leaves no
        // audit entry behind.
        _sessionRepo.OpenSession(session);

        _auditRepo.Log(new AuditLog
        {
            UserId = userId,
            UserName = userName,
            TerminalId = terminalId,
            Action = "CASH_SESSION_OPENED",
            Module = "CAISSE",
            EntityId = session.Id,
            Details = $"Ouverture session {session.SessionNumber} (fond de caisse {openingAmount:N3} DT)" + (string.IsNullOrWhiteSpace(notes) ? "" : " - " + notes)
        });

        // Re-reads the stored row so the caller gets what the repository saved. If that read finds
        // nothing, the object built above is returned instead.
        return _sessionRepo.GetSessionById(session.Id) ?? session;
    }

    /// <summary>
    /// Hands the movement straight to the repository with no checks of its own. CalculateMetrics
    /// sorts it by Type and Direction the next time it runs.
    /// </summary>
    public void RecordCashMovement(CashMovement movement)
    {
        _mvmtRepo.RecordCashMovement(movement);
    }

    /// <summary>
    /// Throws when the session id is unknown. Nothing is cached: each call reads the session, runs
    /// the sales queries on one connection and then reads the movements, so two calls can differ if
    /// sales are written in between.
    /// </summary>
    public SessionMetrics CalculateMetrics(Guid sessionId)
    {
        var session = _sessionRepo.GetSessionById(sessionId)
            ?? throw new InvalidOperationException("Session de caisse introuvable.");

        var m = new SessionMetrics
        {
            SessionId = session.Id,
            SessionNumber = session.SessionNumber,
            OpeningAmount = session.OpeningAmount,
            OpeningAt = session.OpeningAt
        };

        using (var conn = _context.CreateConnection())
        {
            // Every query here binds the session id as its string form, and the validSale text is
            // inlined into each query, leaving @sId as the only parameter.
            var sId = sessionId.ToString();
            // Voided and refunded tickets leave the sales figures and count as refunds.
            const string validSale = "s.session_id = @sId AND s.status NOT IN ('VOIDED', 'REFUNDED', 'CANCELLED')";

            m.TotalSalesCount = conn.ExecuteScalar<int>($"SELECT COUNT(*) FROM sales s WHERE {validSale};", new { sId });
            m.TotalSalesAmount = conn.ExecuteScalar<decimal>($"SELECT COALESCE(SUM(s.total_amount), 0) FROM sales s WHERE {validSale};", new { sId });
            m.TotalTaxAmount = conn.ExecuteScalar<decimal>($"SELECT COALESCE(SUM(s.tax_total), 0) FROM sales s WHERE {validSale};", new { sId });
            m.TotalDiscounts = conn.ExecuteScalar<decimal>($"SELECT COALESCE(SUM(s.discount_total), 0) FROM sales s WHERE {validSale};", new { sId });
            // Net is total minus tax. For example, a 119.000 total carrying 19.000 tax gives
            // 100.000.
            m.NetSalesAmount = m.TotalSalesAmount - m.TotalTaxAmount;
            // The quantity sum comes back as a decimal and the int cast truncates it. For example,
            // 2.5 plus 1 gives 3.5, which is stored as 3.
            m.TotalItemsSold = (int)conn.ExecuteScalar<decimal>(
                $"SELECT COALESCE(SUM(si.quantity), 0) FROM sale_items si JOIN sales s ON s.id = si.sale_id WHERE {validSale};", new { sId });

            // Only VOIDED and REFUNDED sales count here. A CANCELLED sale appears in neither the
            // sales figures nor the refunds.
            m.TotalRefundsCount = conn.ExecuteScalar<int>(
                "SELECT COUNT(*) FROM sales WHERE session_id = @sId AND status IN ('VOIDED', 'REFUNDED');", new { sId });
            m.TotalRefundsAmount = conn.ExecuteScalar<decimal>(
                "SELECT COALESCE(SUM(total_amount), 0) FROM sales WHERE session_id = @sId AND status IN ('VOIDED', 'REFUNDED');", new { sId });

            // Returns one row per payment method, largest amount first. A sale paid with two
            // methods adds to both rows, and its COUNT(*) counts a payment line, not a sale.
            m.PaymentsBreakdown = conn.Query<PaymentBreakdownItem>($@"
                SELECT sp.method AS Method, COUNT(*) AS TransactionCount, COALESCE(SUM(sp.amount), 0) AS TotalAmount
                FROM sale_payments sp JOIN sales s ON s.id = sp.sale_id
                WHERE {validSale}
                GROUP BY sp.method
                ORDER BY TotalAmount DESC;", new { sId }).ToList();
        }

        // CASH, CREDIT and any code not listed below add to none of the four totals. Cash sales
        // take their figure from the movements further down instead.
        foreach (var p in m.PaymentsBreakdown)
        {
            // The label is set here so the X and Z reports, which reuse this list, carry it in
            // their JSON.
            p.MethodName = PaymentMethodName(p.Method);
            switch (p.Method)
            {
                case "CARD": m.CardSalesAmount += p.TotalAmount; break;
                case "CHECK": case "CHEQUE": m.CheckSalesAmount += p.TotalAmount; break;
                case "TRANSFER": case "VIREMENT": case "BANK_TRANSFER": m.TransferSalesAmount += p.TotalAmount; break;
                case "MEAL_CARD": case "VOUCHER": m.VoucherSalesAmount += p.TotalAmount; break;
            }
        }

        // Cash in the drawer follows the movements: a cash sale writes the cash kept (net of
        // change), a refund or a voided ticket writes the cash given back.
        foreach (var mv in _mvmtRepo.GetMovementsForSession(sessionId))
        {
            // IN counts as positive and any other direction as negative.
            decimal signed = mv.Direction == "IN" ? mv.Amount : -mv.Amount;
            switch (mv.Type)
            {
                case "SALE": m.CashSalesAmount += signed; break;
                case "DEPOSIT": m.ApportsAmount += signed; break;
                // The outflow buckets subtract the signed amount so that they hold positive
                // totals. For example, an OUT withdrawal of 50 gives +50, while an IN movement of
                // the same type would lower the bucket.
                case "WITHDRAWAL": m.DecaissementsAmount -= signed; break;
                case "EXPENSE": m.ExpensesAmount -= signed; break;
                case "BANK_DEPOSIT": m.BankDepositsAmount -= signed; break;
                case "REFUND": m.CashRefundsAmount -= signed; break;
                // Any other Type lands in adjustments and keeps its sign, so an IN adjustment of
                // 10 adds 10 to the drawer.
                default: m.CashAdjustmentsAmount += signed; break;
            }
        }

        // Worked example: an opening of 100, a SALE IN 30, an EXPENSE OUT 20 and a REFUND OUT 5
        // give 100 + 30 − 20 − 5 = 105.
        m.ExpectedCashInDrawer = m.OpeningAmount + m.CashSalesAmount + m.ApportsAmount + m.CashAdjustmentsAmount
            - m.DecaissementsAmount - m.ExpensesAmount - m.BankDepositsAmount - m.CashRefundsAmount;
        return m;
    }

    /// <summary>
    /// Makes no status check, so it runs on any session that exists, open or closed, and leaves the
    /// status unchanged. Each call stores its JSON on the session and logs an audit row.
    /// </summary>
    public ReportXData GenerateReportX(Guid sessionId, Guid userId, string userName)
    {
        var session = _sessionRepo.GetSessionById(sessionId)
            ?? throw new InvalidOperationException("Session de caisse introuvable.");
        // CalculateMetrics reads the session again and throws on its own. The copy read above is
        // kept for its names and terminal id.
        var m = CalculateMetrics(sessionId);
        // The movements are read here a second time for the in/out totals and the listing.
        var movements = _mvmtRepo.GetMovementsForSession(sessionId).ToList();

        // The report number is local time to the second. Expenses combine petty-cash expenses with
        // manual withdrawals. TotalCashIn and TotalCashOut are raw sums of the movements by
        // direction, of every type and without the opening float; for example, IN 30 with OUT 20
        // and OUT 5 gives 30 in and 25 out. RecentMovements keeps the first ten movements in the
        // order the repository returns them.
        var report = new ReportXData
        {
            SessionId = sessionId,
            ReportNumber = $"X-{DateTime.Now:yyyyMMdd-HHmmss}",
            SessionNumber = session.SessionNumber,
            TerminalName = session.TerminalName ?? string.Empty,
            StoreName = session.StoreName ?? string.Empty,
            UserName = userName,
            GeneratedAt = DateTime.Now,
            OpeningAt = ToLocal(session.OpeningAt),
            OpeningFloat = m.OpeningAmount,
            GrossTurnover = m.TotalSalesAmount,
            NetTurnover = m.NetSalesAmount,
            TotalTaxAmount = m.TotalTaxAmount,
            TotalDiscounts = m.TotalDiscounts,
            TotalSalesCount = m.TotalSalesCount,
            TotalItemsSold = m.TotalItemsSold,
            PaymentsByMethod = m.PaymentsBreakdown,
            TotalRefunds = m.TotalRefundsAmount,
            TotalRefundsCount = m.TotalRefundsCount,
            TotalExpenses = m.ExpensesAmount + m.DecaissementsAmount,
            TotalBankDeposits = m.BankDepositsAmount,
            TotalCashIn = movements.Where(x => x.Direction == "IN").Sum(x => x.Amount),
            TotalCashOut = movements.Where(x => x.Direction != "IN").Sum(x => x.Amount),
            ExpectedCashInDrawer = m.ExpectedCashInDrawer,
            RecentMovements = movements.Take(10).ToList()
        };

        // Writes the report to the session before logging the audit row.
        _sessionRepo.UpdateReportX(sessionId, JsonSerializer.Serialize(report));

        _auditRepo.Log(new AuditLog
        {
            UserId = userId,
            UserName = userName,
            TerminalId = session.TerminalId,
            Action = "CASH_REPORT_X",
            Module = "CAISSE",
            EntityId = sessionId,
            Details = $"Rapport X {report.ReportNumber} - session {session.SessionNumber} (espèces attendues {m.ExpectedCashInDrawer:N3} DT)"
        });

        return report;
    }

    /// <summary>
    /// The steps run in this order: check the session is open, build the Z report (which reruns the
    /// metrics), write the close with the expected cash, the difference and the reason, then log
    /// the audit row. If the repository write throws, no audit row is logged.
    /// </summary>
    public ReportZData CloseSession(Guid sessionId, decimal countedCash, string varianceReason, Guid userId, string userName, List<DenominationCountItem> denominations = null)
    {
        var session = GetOpenSession(sessionId);
        var z = BuildReportZ(session, countedCash, varianceReason, userName, "CLOSED", denominations);

        _sessionRepo.CloseSession(sessionId, countedCash, z.ExpectedCashInDrawer, z.Difference, varianceReason, JsonSerializer.Serialize(z), userId);

        _auditRepo.Log(new AuditLog
        {
            UserId = userId,
            UserName = userName,
            TerminalId = session.TerminalId,
            Action = "CASH_SESSION_CLOSED",
            Module = "CAISSE",
            EntityId = sessionId,
            Details = $"Clôture Z {z.ReportNumber} - session {session.SessionNumber} : attendu {z.ExpectedCashInDrawer:N3} DT, compté {countedCash:N3} DT, écart {z.Difference:N3} DT"
        });

        return z;
    }

    /// <summary>
    /// Closes without a count: the counted cash is the total of the denominations given, 0 when
    /// there are none, so the difference shows what nobody counted.
    /// </summary>
    public ReportZData ForceCloseSession(Guid sessionId, string reason, Guid managerUserId, string managerName, List<DenominationCountItem> denominations = null)
    {
        var session = GetOpenSession(sessionId);
        // A null list gives 0, so the difference becomes minus the expected cash. For example, 110
        // expected gives −110.
        decimal counted = denominations?.Sum(d => d.Total) ?? 0m;
        var z = BuildReportZ(session, counted, reason, managerName, "FORCED_CLOSED", denominations);

        _sessionRepo.ForceCloseSession(sessionId, counted, z.ExpectedCashInDrawer, z.Difference, reason, JsonSerializer.Serialize(z), managerUserId);

        _auditRepo.Log(new AuditLog
        {
            UserId = managerUserId,
            UserName = managerName,
            TerminalId = session.TerminalId,
            Action = "CASH_SESSION_FORCE_CLOSED",
            Module = "CAISSE",
            EntityId = sessionId,
            Details = $"Clôture forcée {z.ReportNumber} - session {session.SessionNumber} : {reason}"
        });

        return z;
    }

    /// <summary>
    /// Throws both for an unknown id and for any status other than OPEN, including CLOSED and
    /// FORCED_CLOSED. A second close therefore fails before any report is built.
    /// </summary>
    private CashSession GetOpenSession(Guid sessionId)
    {
        var session = _sessionRepo.GetSessionById(sessionId)
            ?? throw new InvalidOperationException("Session de caisse introuvable.");
        if (session.Status != "OPEN")
            throw new InvalidOperationException($"La session {session.SessionNumber} n'est pas ouverte (statut {session.Status}).");
        return session;
    }

    private ReportZData BuildReportZ(CashSession session, decimal countedCash, string varianceReason, string userName, string finalStatus, List<DenominationCountItem> denominations)
    {
        // The expected cash and difference stored by the close methods come from this one metrics
        // run.
        var m = CalculateMetrics(session.Id);

        string companyName, companyTaxNumber;
        int closedCount;
        using (var conn = _context.CreateConnection())
        {
            companyName = conn.ExecuteScalar<string>("SELECT name FROM tenants WHERE id = @id;", new { id = session.TenantId.ToString() });
            companyTaxNumber = conn.ExecuteScalar<string>("SELECT tax_number FROM tenants WHERE id = @id;", new { id = session.TenantId.ToString() });
            // Counts every row of cash_sessions in either closed status. With 41 such rows, the
            // next report number ends in -000042.
            closedCount = conn.ExecuteScalar<int>("SELECT COUNT(*) FROM cash_sessions WHERE status IN ('CLOSED', 'FORCED_CLOSED');");
        }

        // The year in the number comes from UTC, while ClosedAt is local time. Difference is
        // counted minus expected, so counting 105 against 110 expected gives −5, and a positive
        // value means more cash was counted. A null denominations list becomes an empty one, so
        // the JSON always carries the list.
        return new ReportZData
        {
            SessionId = session.Id,
            ReportNumber = $"Z-{DateTime.UtcNow:yyyy}-{closedCount + 1:D6}",
            SessionNumber = session.SessionNumber,
            TerminalName = session.TerminalName ?? string.Empty,
            StoreName = session.StoreName ?? string.Empty,
            CompanyName = companyName ?? string.Empty,
            CompanyTaxNumber = companyTaxNumber ?? string.Empty,
            UserName = userName,
            OpeningAt = ToLocal(session.OpeningAt),
            ClosedAt = DateTime.Now,
            OpeningFloat = m.OpeningAmount,
            GrossTurnover = m.TotalSalesAmount,
            NetTurnover = m.NetSalesAmount,
            TotalTaxAmount = m.TotalTaxAmount,
            TotalDiscounts = m.TotalDiscounts,
            TotalSalesCount = m.TotalSalesCount,
            PaymentsByMethod = m.PaymentsBreakdown,
            TotalRefunds = m.TotalRefundsAmount,
            TotalExpenses = m.ExpensesAmount + m.DecaissementsAmount,
            TotalBankDeposits = m.BankDepositsAmount,
            ExpectedCashInDrawer = m.ExpectedCashInDrawer,
            CountedCashInDrawer = countedCash,
            Difference = countedCash - m.ExpectedCashInDrawer,
            VarianceReason = varianceReason,
            SessionFinalStatus = finalStatus,
            DenominationDetails = denominations ?? new List<DenominationCountItem>()
        };
    }

    /// <summary>
    /// Converts only values whose Kind is UTC. Local and Unspecified values pass through unchanged.
    /// </summary>
    private static DateTime ToLocal(DateTime d) => d.Kind == DateTimeKind.Utc ? d.ToLocalTime() : d;

    /// <summary>
    /// Gives French labels for the known codes. Any other code, such as VOUCHER, is shown as the
    /// raw code.
    /// </summary>
    private static string PaymentMethodName(string method) => method switch
    {
        "CASH" => "Espèces",
        "CARD" => "Carte Bancaire",
        "CHECK" or "CHEQUE" => "Chèque",
        "TRANSFER" or "VIREMENT" or "BANK_TRANSFER" => "Virement Bancaire",
        "MEAL_CARD" => "Carte Restaurant",
        "CREDIT" => "Crédit (En Compte)",
        _ => method
    };
}
