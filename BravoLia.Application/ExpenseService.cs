/*
 * Records petty-cash expenses against a till session and lists them by store. RecordExpense
 * validates the amount and category and numbers the expense. It then decides between PAID and
 * PENDING from the category's ceiling, saves the expense, and only for PAID writes an OUT cash
 * movement of type EXPENSE, which CalculateMetrics in the session service subtracts from the
 * drawer. Every recorded expense is audited, whatever its status.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Dapper;
using BravoLia.Core.Models;
using BravoLia.Persistence;
using BravoLia.Persistence.Repositories;

namespace BravoLia.Application;

/// <summary>
/// Petty-cash expenses paid out of the till during a session.
/// </summary>
public class ExpenseService
{
    private readonly SqliteDatabaseContext _context;
    private readonly ExpenseRepository _expenseRepo;
    private readonly CashMovementRepository _mvmtRepo;
    private readonly AuditRepository _auditRepo;

    public ExpenseService(
        SqliteDatabaseContext context,
        ExpenseRepository expenseRepo,
        CashMovementRepository mvmtRepo,
        AuditRepository auditRepo)
    {
        _context = context;
        _expenseRepo = expenseRepo;
        _mvmtRepo = mvmtRepo;
        _auditRepo = auditRepo;
    }

    public IEnumerable<ExpenseCategory> GetCategories(Guid? tenantId = null)
    {
        // A null tenant id is passed on as Guid.Empty.
        return _expenseRepo.GetCategories(tenantId ?? Guid.Empty);
    }

    /// <summary>
    /// With no store given, the store of the session is used, else the default store.
    /// </summary>
    public IEnumerable<Expense> GetExpenses(Guid? sessionId = null, Guid? storeId = null)
    {
        // The session lookup runs only when no store was given and a session was. If the session
        // has no row or its store id does not parse, storeId stays null and the fixed fallback id
        // below is used.
        if (storeId == null && sessionId != null)
        {
            using var conn = _context.CreateConnection();
            var sessionStore = conn.ExecuteScalar<string>("SELECT store_id FROM cash_sessions WHERE id = @id;", new { id = sessionId.Value.ToString() });
            if (Guid.TryParse(sessionStore, out var sId)) storeId = sId;
        }
        return _expenseRepo.GetExpenses(storeId ?? Guid.Parse("22222222-2222-2222-2222-222222222222"), sessionId);
    }

    /// <summary>
    /// An amount above the category's ceiling without manager approval is saved PENDING and takes
    /// no cash out of the drawer; otherwise the expense is PAID and written as a cash movement out.
    /// </summary>
    public Expense RecordExpense(Expense expense, bool managerApproved)
    {
        // Zero and negative amounts are rejected before anything is read or written.
        if (expense.Amount <= 0m)
            throw new InvalidOperationException("Le montant de la dépense doit être supérieur à 0.");

        // The category must appear in the list for the expense's own tenant, otherwise the call
        // throws.
        var category = _expenseRepo.GetCategories(expense.TenantId).FirstOrDefault(c => c.Id == expense.CategoryId)
            ?? throw new InvalidOperationException("Catégorie de dépense introuvable.");
        if (string.IsNullOrWhiteSpace(expense.CategoryName)) expense.CategoryName = category.Name;

        using (var conn = _context.CreateConnection())
        {
            // The number is the count of every row in expenses plus one. With 12 rows already
            // there, the next is DEP-<year>-000013, the year coming from UTC.
            var count = conn.ExecuteScalar<int>("SELECT COUNT(*) FROM expenses;") + 1;
            expense.ExpenseNumber = $"DEP-{DateTime.UtcNow:yyyy}-{count:D6}";
        }
        expense.CreatedAt = DateTime.UtcNow;
        // The comparison is strict. With a ceiling of 50, an amount of 50 is PAID. An amount of 80
        // is PENDING unless a manager approved it, in which case it is PAID.
        bool needsApproval = expense.Amount > category.MaxAllowedWithoutApproval && !managerApproved;
        expense.Status = needsApproval ? "PENDING" : "PAID";
        // ApprovedAt is set whenever managerApproved is true, even for amounts under the ceiling.
        if (managerApproved) expense.ApprovedAt = DateTime.UtcNow;

        // The expense is saved whether PAID or PENDING. A PENDING one has no cash movement, so it
        // leaves the drawer figures untouched.
        _expenseRepo.SaveExpense(expense);

        if (!needsApproval)
        {
            // ReferenceId and DocumentNumber link the movement back to this expense. OUT with type
            // EXPENSE puts the amount into the session's expenses total.
            _mvmtRepo.RecordCashMovement(new CashMovement
            {
                Id = Guid.NewGuid(),
                TenantId = expense.TenantId,
                StoreId = expense.StoreId,
                TerminalId = expense.TerminalId,
                SessionId = expense.SessionId,
                UserId = expense.UserId,
                UserName = expense.UserName,
                Type = "EXPENSE",
                Direction = "OUT",
                Amount = expense.Amount,
                ReferenceType = "EXPENSE",
                ReferenceId = expense.Id,
                DocumentNumber = expense.ExpenseNumber,
                Reason = $"Dépense [{expense.CategoryName}] - {expense.Description}",
                Beneficiary = expense.Beneficiary,
                ReceiptNumber = expense.ReceiptNumber,
                Status = "ACTIVE",
                CreatedAt = expense.CreatedAt
            });
        }

        _auditRepo.Log(new AuditLog
        {
            UserId = expense.UserId,
            UserName = expense.UserName,
            TerminalId = expense.TerminalId,
            Action = "EXPENSE_RECORDED",
            Module = "CAISSE",
            EntityId = expense.Id,
            Details = $"Dépense {expense.ExpenseNumber} de {expense.Amount:N3} DT ({expense.CategoryName}) pour {expense.Beneficiary} - statut {expense.Status}"
        });

        return expense;
    }
}
