/*
 * Provides SQLite persistence through Dapper for expense categories, expenses, bank deposits,
 * suspended sales and approval requests. Each repository keeps only the shared database context,
 * and every method opens its own connection and disposes it before returning. Guids are written as
 * strings, timestamps as ISO 8601 round-trip strings ("o"), and booleans as 1 or 0. The approval
 * workflow spans three methods: CreateRequest inserts a request as PENDING, GetPendingRequests
 * lists only those, and RespondRequest moves one to APPROVED or REJECTED so it drops out of that
 * list.
 */
using Dapper;
using BravoLia.Core.Models;
using Microsoft.Data.Sqlite;
using System;
using System.Collections.Generic;
using System.Linq;

namespace BravoLia.Persistence.Repositories
{
    /// <summary>
    /// Reads and writes expense categories and expenses; a category carries the amount that may be
    /// spent without approval under that category.
    /// </summary>
    public class ExpenseRepository
    {
        /// <summary>
        /// Only a connection factory is held here, so no connection or transaction is shared
        /// between calls.
        /// </summary>
        private readonly SqliteDatabaseContext _context;

        public ExpenseRepository(SqliteDatabaseContext context)
        {
            _context = context;
        }

        /// <summary>
        /// Returns the active categories sorted by name, and fills the table with a fixed default
        /// set first if no active category is found; tenantId is used only for seeding, never for
        /// filtering.
        /// </summary>
        public IEnumerable<ExpenseCategory> GetCategories(Guid tenantId)
        {
            using var conn = _context.CreateConnection();
            // The query has no tenant condition, so seeding happens only when the table holds no
            // active category for any tenant.
            var sql = @"
                SELECT 
                    id AS Id,
                    tenant_id AS TenantId,
                    code AS Code,
                    name AS Name,
                    description AS Description,
                    max_allowed_without_approval AS MaxAllowedWithoutApproval,
                    is_active AS IsActive,
                    created_at AS CreatedAt
                FROM expense_categories 
                WHERE is_active = 1 
                ORDER BY name ASC;";
            var categories = conn.Query<ExpenseCategory>(sql).ToList();

            // Auto-seed standard categories if empty
            if (!categories.Any())
            {
                // Each tuple is (code, name, limit); the name is also stored as the description,
                // and the limit goes into max_allowed_without_approval, e.g. TRANSPORT allows 30.0
                // without approval.
                var defaults = new[]
                {
                    ("TRANSPORT", "Frais de transport & courses urgentes", 30.0m),
                    ("CARBURANT", "Carburant livraison & logistique", 50.0m),
                    ("MAINTENANCE", "Petit outillage et maintenance", 80.0m),
                    ("PERSONNEL", "Avance personnel / repas", 50.0m),
                    ("FOURNITURES", "Fournitures de bureau & consommables", 40.0m),
                    ("DIVERS", "Frais divers d'exploitation", 40.0m)
                };

                // One timestamp is taken before the loop, so all seeded rows get the same
                // created_at.
                var now = DateTime.UtcNow.ToString("o");
                // An empty tenant id is replaced with a fixed id string, so seeded rows always
                // have a tenant value.
                var tId = tenantId != Guid.Empty ? tenantId.ToString() : "11111111-1111-1111-1111-111111111111";

                foreach (var def in defaults)
                {
                    // A fresh id for every row means the id itself never causes a conflict; only
                    // other unique constraints on the table could.
                    var id = Guid.NewGuid().ToString();
                    // With INSERT OR IGNORE, SQLite skips a row that breaks a uniqueness
                    // constraint instead of raising an error, so the loop continues past rows that
                    // already exist.
                    conn.Execute(@"
                        INSERT OR IGNORE INTO expense_categories (id, tenant_id, code, name, description, max_allowed_without_approval, is_active, created_at)
                        VALUES (@id, @tId, @code, @name, @desc, @limit, 1, @now);",
                        new { id, tId, code = def.Item1, name = def.Item2, desc = def.Item2, limit = def.Item3, now }
                    );
                }

                // The list is read again after seeding, so the caller gets the stored rows with
                // the same column mapping and name order as the first query.
                categories = conn.Query<ExpenseCategory>(sql).ToList();
            }

            return categories;
        }

        /// <summary>
        /// Inserts the category if its id is not yet stored, otherwise updates it; the existence
        /// check and the write are two separate statements on the same connection.
        /// </summary>
        public void SaveCategory(ExpenseCategory category)
        {
            using var conn = _context.CreateConnection();
            // COUNT(*) on the id gives 0 or more; any value above zero selects the update branch.
            var exists = conn.ExecuteScalar<int>("SELECT COUNT(*) FROM expense_categories WHERE id = @id;", new { id = category.Id.ToString() }) > 0;
            if (!exists)
            {
                // created_at is taken from the clock at insert time, not from category.CreatedAt.
                conn.Execute(@"
                    INSERT INTO expense_categories (id, tenant_id, code, name, description, max_allowed_without_approval, is_active, created_at)
                    VALUES (@Id, @TenantId, @Code, @Name, @Description, @MaxAllowedWithoutApproval, @IsActive, @CreatedAt);",
                    new
                    {
                        Id = category.Id.ToString(),
                        TenantId = category.TenantId.ToString(),
                        category.Code,
                        category.Name,
                        category.Description,
                        category.MaxAllowedWithoutApproval,
                        IsActive = category.IsActive ? 1 : 0,
                        CreatedAt = DateTime.UtcNow.ToString("o")
                    }
                );
            }
            else
            {
                // The update leaves tenant_id and created_at as first stored; only the editable
                // fields and the active flag change.
                conn.Execute(@"
                    UPDATE expense_categories
                    SET code = @Code, name = @Name, description = @Description, max_allowed_without_approval = @MaxAllowedWithoutApproval, is_active = @IsActive
                    WHERE id = @Id;",
                    new
                    {
                        Id = category.Id.ToString(),
                        category.Code,
                        category.Name,
                        category.Description,
                        category.MaxAllowedWithoutApproval,
                        IsActive = category.IsActive ? 1 : 0
                    }
                );
            }
        }

        /// <summary>
        /// Lists a store's expenses, newest first, with the creator's and approver's full names;
        /// each optional argument narrows the result only when it is not null.
        /// </summary>
        public IEnumerable<Expense> GetExpenses(Guid storeId, Guid? sessionId = null, string categoryCode = null, string status = null)
        {
            using var conn = _context.CreateConnection();
            // Each "@x IS NULL OR ..." clause turns off its filter when the parameter is null. The
            // LEFT JOINs keep expenses whose user or approver has no match, leaving that name
            // null. The category filter matches by code through a subquery, so every category id
            // with that code is included.
            var sql = @"
                SELECT 
                    e.*,
                    u.full_name AS UserName,
                    appr.full_name AS ApprovedByUserName
                FROM expenses e
                LEFT JOIN users u ON e.user_id = u.id
                LEFT JOIN users appr ON e.approved_by_user_id = appr.id
                WHERE e.store_id = @storeId
                  AND (@sessionId IS NULL OR e.session_id = @sessionId)
                  AND (@status IS NULL OR e.status = @status)
                  AND (@categoryCode IS NULL OR e.category_id IN (SELECT c.id FROM expense_categories c WHERE c.code = @categoryCode))
                ORDER BY e.created_at DESC;";
            // Dapper's Query buffers results by default, so the rows are read before the
            // connection is disposed; sessionId is converted to a string only when present.
            return conn.Query<Expense>(sql, new { storeId = storeId.ToString(), sessionId = sessionId?.ToString(), categoryCode, status });
        }

        /// <summary>
        /// Inserts a new expense in full, or, for an existing id, changes only its status and
        /// approval fields.
        /// </summary>
        public void SaveExpense(Expense exp)
        {
            using var conn = _context.CreateConnection();
            // The id decides the branch: zero matching rows means insert, anything else means
            // update.
            var exists = conn.ExecuteScalar<int>("SELECT COUNT(*) FROM expenses WHERE id = @id;", new { id = exp.Id.ToString() }) > 0;
            if (!exists)
            {
                // On insert, a null Currency becomes "DT" and a null Status becomes "PAID"; the
                // approver id and approval time stay null when not set.
                conn.Execute(@"
                    INSERT INTO expenses (
                        id, expense_number, tenant_id, store_id, terminal_id, session_id,
                        category_id, category_name, amount, currency, beneficiary, description,
                        receipt_number, receipt_path, status, approved_by_user_id, approved_at,
                        user_id, created_at
                    ) VALUES (
                        @Id, @ExpenseNumber, @TenantId, @StoreId, @TerminalId, @SessionId,
                        @CategoryId, @CategoryName, @Amount, @Currency, @Beneficiary, @Description,
                        @ReceiptNumber, @ReceiptPath, @Status, @ApprovedByUserId, @ApprovedAt,
                        @UserId, @CreatedAt
                    );",
                    new
                    {
                        Id = exp.Id.ToString(),
                        exp.ExpenseNumber,
                        TenantId = exp.TenantId.ToString(),
                        StoreId = exp.StoreId.ToString(),
                        TerminalId = exp.TerminalId.ToString(),
                        SessionId = exp.SessionId.ToString(),
                        CategoryId = exp.CategoryId.ToString(),
                        exp.CategoryName,
                        exp.Amount,
                        Currency = exp.Currency ?? "DT",
                        exp.Beneficiary,
                        exp.Description,
                        exp.ReceiptNumber,
                        exp.ReceiptPath,
                        Status = exp.Status ?? "PAID",
                        ApprovedByUserId = exp.ApprovedByUserId?.ToString(),
                        ApprovedAt = exp.ApprovedAt?.ToString("o"),
                        UserId = exp.UserId.ToString(),
                        CreatedAt = exp.CreatedAt.ToString("o")
                    }
                );
            }
            else
            {
                // Amount, category, beneficiary and the other fields of a stored expense are never
                // changed here, and unlike the insert, a null Status is written as null.
                conn.Execute(@"
                    UPDATE expenses
                    SET status = @Status, approved_by_user_id = @ApprovedByUserId, approved_at = @ApprovedAt
                    WHERE id = @Id;",
                    new
                    {
                        Id = exp.Id.ToString(),
                        exp.Status,
                        ApprovedByUserId = exp.ApprovedByUserId?.ToString(),
                        ApprovedAt = exp.ApprovedAt?.ToString("o")
                    }
                );
            }
        }
    }

    /// <summary>
    /// Records bank deposits per store and session, lists them, and marks them cancelled.
    /// </summary>
    public class BankDepositRepository
    {
        private readonly SqliteDatabaseContext _context;

        public BankDepositRepository(SqliteDatabaseContext context)
        {
            _context = context;
        }

        /// <summary>
        /// Insert only; there is no existence check, so every call adds a new row. A null Currency
        /// defaults to "DT" and a null Status to "VALIDATED".
        /// </summary>
        public void RecordBankDeposit(BankDeposit deposit)
        {
            using var conn = _context.CreateConnection();
            conn.Execute(@"
                INSERT INTO bank_deposits (
                    id, deposit_number, tenant_id, store_id, terminal_id, session_id,
                    bank_name, account_number, reference_slip, amount, currency,
                    payment_nature, notes, status, user_id, created_at
                ) VALUES (
                    @Id, @DepositNumber, @TenantId, @StoreId, @TerminalId, @SessionId,
                    @BankName, @AccountNumber, @ReferenceSlip, @Amount, @Currency,
                    @PaymentNature, @Notes, @Status, @UserId, @CreatedAt
                );",
                new
                {
                    Id = deposit.Id.ToString(),
                    deposit.DepositNumber,
                    TenantId = deposit.TenantId.ToString(),
                    StoreId = deposit.StoreId.ToString(),
                    TerminalId = deposit.TerminalId.ToString(),
                    SessionId = deposit.SessionId.ToString(),
                    deposit.BankName,
                    deposit.AccountNumber,
                    deposit.ReferenceSlip,
                    deposit.Amount,
                    Currency = deposit.Currency ?? "DT",
                    deposit.PaymentNature,
                    deposit.Notes,
                    Status = deposit.Status ?? "VALIDATED",
                    UserId = deposit.UserId.ToString(),
                    CreatedAt = deposit.CreatedAt.ToString("o")
                }
            );
        }

        /// <summary>
        /// Lists a store's deposits, newest first, with the depositor's full name; a null sessionId
        /// returns deposits from all sessions.
        /// </summary>
        public IEnumerable<BankDeposit> GetBankDeposits(Guid storeId, Guid? sessionId = null)
        {
            using var conn = _context.CreateConnection();
            var sql = @"
                SELECT 
                    bd.*,
                    u.full_name AS UserName
                FROM bank_deposits bd
                LEFT JOIN users u ON bd.user_id = u.id
                WHERE bd.store_id = @storeId
                  AND (@sessionId IS NULL OR bd.session_id = @sessionId)
                ORDER BY bd.created_at DESC;";
            return conn.Query<BankDeposit>(sql, new { storeId = storeId.ToString(), sessionId = sessionId?.ToString() });
        }

        /// <summary>
        /// Sets the status to CANCELLED without deleting the row, so the deposit still appears in
        /// GetBankDeposits; an unknown id changes no rows and raises no error.
        /// </summary>
        public void CancelDeposit(Guid depositId)
        {
            using var conn = _context.CreateConnection();
            conn.Execute("UPDATE bank_deposits SET status = 'CANCELLED' WHERE id = @id;", new { id = depositId.ToString() });
        }
    }

    /// <summary>
    /// Stores sales put on hold together with their items as a JSON payload, lists them per
    /// terminal, and deletes them by id.
    /// </summary>
    public class SuspendedSaleRepository
    {
        private readonly SqliteDatabaseContext _context;

        public SuspendedSaleRepository(SqliteDatabaseContext context)
        {
            _context = context;
        }

        /// <summary>
        /// Inserts a new suspended sale; ItemsPayloadJson is stored as given, and CustomerId is
        /// null when no customer is attached.
        /// </summary>
        public void SaveSuspendedSale(SuspendedSale sale)
        {
            using var conn = _context.CreateConnection();
            conn.Execute(@"
                INSERT INTO suspended_sales (
                    id, reference_number, tenant_id, store_id, terminal_id, session_id,
                    customer_id, customer_name, total_amount, items_payload_json, notes,
                    user_id, created_at
                ) VALUES (
                    @Id, @ReferenceNumber, @TenantId, @StoreId, @TerminalId, @SessionId,
                    @CustomerId, @CustomerName, @TotalAmount, @ItemsPayloadJson, @Notes,
                    @UserId, @CreatedAt
                );",
                new
                {
                    Id = sale.Id.ToString(),
                    sale.ReferenceNumber,
                    TenantId = sale.TenantId.ToString(),
                    StoreId = sale.StoreId.ToString(),
                    TerminalId = sale.TerminalId.ToString(),
                    SessionId = sale.SessionId.ToString(),
                    CustomerId = sale.CustomerId?.ToString(),
                    sale.CustomerName,
                    sale.TotalAmount,
                    sale.ItemsPayloadJson,
                    sale.Notes,
                    UserId = sale.UserId.ToString(),
                    CreatedAt = sale.CreatedAt.ToString("o")
                }
            );
        }

        /// <summary>
        /// Filters only by terminal, so sales from every session on that terminal are returned,
        /// newest first.
        /// </summary>
        public IEnumerable<SuspendedSale> GetSuspendedSales(Guid terminalId)
        {
            using var conn = _context.CreateConnection();
            var sql = @"
                SELECT 
                    ss.*,
                    u.full_name AS UserName
                FROM suspended_sales ss
                LEFT JOIN users u ON ss.user_id = u.id
                WHERE ss.terminal_id = @terminalId
                ORDER BY ss.created_at DESC;";
            return conn.Query<SuspendedSale>(sql, new { terminalId = terminalId.ToString() });
        }

        /// <summary>
        /// Removes the row for good; an unknown id deletes nothing and raises no error.
        /// </summary>
        public void DeleteSuspendedSale(Guid id)
        {
            using var conn = _context.CreateConnection();
            conn.Execute("DELETE FROM suspended_sales WHERE id = @id;", new { id = id.ToString() });
        }
    }

    /// <summary>
    /// Stores approval requests and records the manager's decision on them.
    /// </summary>
    public class ApprovalRepository
    {
        private readonly SqliteDatabaseContext _context;

        public ApprovalRepository(SqliteDatabaseContext context)
        {
            _context = context;
        }

        /// <summary>
        /// The status is always written as the literal 'PENDING', whatever the request object
        /// holds, so every new request appears in GetPendingRequests.
        /// </summary>
        public void CreateRequest(ApprovalRequest req)
        {
            using var conn = _context.CreateConnection();
            conn.Execute(@"
                INSERT INTO approval_requests (
                    id, tenant_id, store_id, terminal_id, session_id, action_type,
                    description, old_value, new_value, amount, requested_by_user_id,
                    status, created_at
                ) VALUES (
                    @Id, @TenantId, @StoreId, @TerminalId, @SessionId, @ActionType,
                    @Description, @OldValue, @NewValue, @Amount, @RequestedByUserId,
                    'PENDING', @CreatedAt
                );",
                new
                {
                    Id = req.Id.ToString(),
                    TenantId = req.TenantId.ToString(),
                    StoreId = req.StoreId.ToString(),
                    TerminalId = req.TerminalId.ToString(),
                    SessionId = req.SessionId.ToString(),
                    req.ActionType,
                    req.Description,
                    req.OldValue,
                    req.NewValue,
                    req.Amount,
                    RequestedByUserId = req.RequestedByUserId.ToString(),
                    CreatedAt = req.CreatedAt.ToString("o")
                }
            );
        }

        /// <summary>
        /// Maps approved to APPROVED or REJECTED and writes the manager id into approved_by_user_id
        /// in both cases, stamped with the current UTC time. The request's current status is not
        /// checked, so a request that was already answered can be answered again.
        /// </summary>
        public void RespondRequest(Guid id, Guid managerId, bool approved, string comment = null)
        {
            using var conn = _context.CreateConnection();
            conn.Execute(@"
                UPDATE approval_requests
                SET status = @status, approved_by_user_id = @managerId, manager_comment = @comment, responded_at = @now
                WHERE id = @id;",
                new
                {
                    id = id.ToString(),
                    managerId = managerId.ToString(),
                    status = approved ? "APPROVED" : "REJECTED",
                    comment,
                    now = DateTime.UtcNow.ToString("o")
                }
            );
        }

        /// <summary>
        /// Returns only requests still PENDING for the store, newest first, with the requester's
        /// full name; once RespondRequest has run on a request, it no longer appears here.
        /// </summary>
        public IEnumerable<ApprovalRequest> GetPendingRequests(Guid storeId)
        {
            using var conn = _context.CreateConnection();
            var sql = @"
                SELECT 
                    ar.*,
                    u.full_name AS RequestedByUserName
                FROM approval_requests ar
                LEFT JOIN users u ON ar.requested_by_user_id = u.id
                WHERE ar.store_id = @storeId AND ar.status = 'PENDING'
                ORDER BY ar.created_at DESC;";
            return conn.Query<ApprovalRequest>(sql, new { storeId = storeId.ToString() });
        }
    }
}
