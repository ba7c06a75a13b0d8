/*
 * Records bank deposits taken from the cash drawer, lists them, and cancels them. Each create or
 * cancel writes three things in turn through separate repositories: the deposit row (or its
 * cancellation), a cash movement of the same amount, and an audit entry. A create moves cash out
 * of the drawer and a cancel moves it back in. Both methods fill the movement's document number
 * from the deposit's number.
 */
using System;
using System.Collections.Generic;
using Dapper;
using Microsoft.Data.Sqlite;
using BravoLia.Core.Models;
using BravoLia.Persistence;
using BravoLia.Persistence.Repositories;

namespace BravoLia.Application;

public class BankDepositService
{
    /// <summary>
    /// Used directly only for the row count when numbering deposits and for loading a deposit
    /// before cancelling it.
    /// </summary>
    private readonly SqliteDatabaseContext _context;
    private readonly BankDepositRepository _depositRepo;
    private readonly CashMovementRepository _mvmtRepo;
    private readonly AuditRepository _auditRepo;

    public BankDepositService(
        SqliteDatabaseContext context,
        BankDepositRepository depositRepo,
        CashMovementRepository mvmtRepo,
        AuditRepository auditRepo)
    {
        _context = context;
        _depositRepo = depositRepo;
        _mvmtRepo = mvmtRepo;
        _auditRepo = auditRepo;
    }

    public IEnumerable<BankDeposit> GetDeposits(Guid? sessionId = null, Guid? storeId = null)
    {
        // A null store id falls back to a fixed store GUID, while a null session id is passed
        // through unchanged.
        return _depositRepo.GetBankDeposits(storeId ?? Guid.Parse("22222222-2222-2222-2222-222222222222"), sessionId);
    }

    public BankDeposit RecordDeposit(BankDeposit deposit)
    {
        // Takes the user from the deposit itself and uses "Caissier" as the user name when none is
        // set.
        return CreateDeposit(deposit, deposit.UserId, deposit.UserName ?? "Caissier");
    }

    public BankDeposit CreateDeposit(BankDeposit deposit, Guid userId, string userName)
    {
        using var conn = _context.CreateConnection();
        // Counts every deposit row, whatever its year or status, and adds one, so with 41 existing
        // rows the new number ends in 000042.
        var countDeposits = conn.ExecuteScalar<int>("SELECT COUNT(*) FROM bank_deposits;") + 1;

        // Must be assigned before the movement and audit entries are built, since both copy this
        // number.
        deposit.DepositNumber = $"VER-{DateTime.UtcNow:yyyy}-{countDeposits:D6}";
        deposit.UserId = userId;
        deposit.UserName = userName;
        deposit.Status = "VALIDATED";
        deposit.CreatedAt = DateTime.UtcNow;

        _depositRepo.RecordBankDeposit(deposit);

        // Records the withdrawal as an OUT movement for the full deposit amount, tied back to the
        // deposit through its id and number.
        _mvmtRepo.RecordCashMovement(new CashMovement
        {
            Id = Guid.NewGuid(),
            MovementNumber = $"MV-{DateTime.UtcNow:yyyyMMdd}-{Guid.NewGuid().ToString().Substring(0, 6).ToUpper()}",
            TenantId = deposit.TenantId,
            StoreId = deposit.StoreId,
            TerminalId = deposit.TerminalId,
            SessionId = deposit.SessionId,
            UserId = userId,
            UserName = userName,
            Type = "BANK_DEPOSIT",
            Direction = "OUT",
            Amount = deposit.Amount,
            ReferenceType = "BANK_DEPOSIT",
            ReferenceId = deposit.Id,
            DocumentNumber = deposit.DepositNumber,
            Reason = $"Versement bancaire [{deposit.BankName}] - Bordereau: {deposit.ReferenceSlip}",
            Beneficiary = deposit.BankName,
            ReceiptNumber = deposit.ReferenceSlip,
            Status = "ACTIVE",
            CreatedAt = DateTime.UtcNow
        });

        _auditRepo.Log(new AuditLog
        {
            TenantId = deposit.TenantId,
            UserId = userId,
            UserName = userName,
            Action = "BANK_DEPOSIT_CREATED",
            Module = "CAISSE",
            Details = $"Versement bancaire {deposit.DepositNumber} de {deposit.Amount:N3} DT vers {deposit.BankName} (Bordereau {deposit.ReferenceSlip})"
        });

        return deposit;
    }

    public void CancelDeposit(Guid depositId, Guid userId, string userName)
    {
        using var conn = _context.CreateConnection();
        var deposit = conn.QueryFirstOrDefault<BankDeposit>(
            "SELECT * FROM bank_deposits WHERE id = @id;", new { id = depositId.ToString() });

        // Returns silently when the deposit does not exist or is already cancelled, so repeating a
        // cancel never writes a second reversal.
        if (deposit == null || deposit.Status == "CANCELLED")
            return;

        _depositRepo.CancelDeposit(depositId);

        // Reverses the original withdrawal with an IN adjustment of the same amount, marked with
        // its own reference type.
        _mvmtRepo.RecordCashMovement(new CashMovement
        {
            Id = Guid.NewGuid(),
            MovementNumber = $"MV-{DateTime.UtcNow:yyyyMMdd}-{Guid.NewGuid().ToString().Substring(0, 6).ToUpper()}",
            TenantId = deposit.TenantId,
            StoreId = deposit.StoreId,
            TerminalId = deposit.TerminalId,
            SessionId = deposit.SessionId,
            UserId = userId,
            UserName = userName,
            Type = "CASH_ADJUSTMENT",
            Direction = "IN",
            Amount = deposit.Amount,
            ReferenceType = "BANK_DEPOSIT_CANCEL",
            ReferenceId = deposit.Id,
            DocumentNumber = deposit.DepositNumber,
            Reason = $"Annulation versement bancaire {deposit.DepositNumber}",
            Status = "ACTIVE",
            CreatedAt = DateTime.UtcNow
        });

        _auditRepo.Log(new AuditLog
        {
            TenantId = deposit.TenantId,
            UserId = userId,
            UserName = userName,
            Action = "BANK_DEPOSIT_CANCELLED",
            Module = "CAISSE",
            Details = $"Annulation du versement bancaire {deposit.DepositNumber} ({deposit.Amount:N3} DT)"
        });
    }
}
