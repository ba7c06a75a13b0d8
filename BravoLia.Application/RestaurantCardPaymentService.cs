/*
 * Takes meal-card payments, cancellations, refunds, card checks and connection tests, and
 * reconciles operator settlement statements against stored transactions. Each operation loads the
 * operator record, picks a protocol adapter by the operator's code, hands the operator-specific
 * work to it, then writes the outcome through the repository and, when an audit repository was
 * supplied, an audit entry. Cancel and refund change stored state only after the adapter reports
 * success, and a transaction marked CANCELLED, VOIDED or REFUNDED accepts no further cancel or
 * refund. Reconciliation parses a CSV statement, pairs each line with at most one completed
 * transaction, and saves a summary row.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BravoLia.Core.Models;
using BravoLia.Persistence;
using BravoLia.Persistence.Repositories;

namespace BravoLia.Application
{
    public class RestaurantCardPaymentService
    {
        private readonly RestaurantCardRepository _repository;
        private readonly AuditRepository _auditRepo;
        /// <summary>
        /// Adapters are keyed by operator code with case-insensitive lookup, so "pluxee" and
        /// "PLUXEE" reach the same adapter; the "OTHER" entry is the fallback GetProvider depends
        /// on.
        /// </summary>
        private readonly Dictionary<string, IRestaurantCardProvider> _providers;

        public RestaurantCardPaymentService(RestaurantCardRepository repository, AuditRepository auditRepo = null)
        {
            _repository = repository ?? throw new ArgumentNullException(nameof(repository));
            // Auditing is optional: every Log call below goes through ?., so a null audit
            // repository simply skips audit entries.
            _auditRepo = auditRepo;

            // Three adapters are registered up front; RegisterProvider can add more or replace
            // these, including the "OTHER" fallback.
            _providers = new Dictionary<string, IRestaurantCardProvider>(StringComparer.OrdinalIgnoreCase)
            {
                { "PLUXEE", new PluxeeTunisieProvider() },
                { "SERVIMAX", new UpServiMaxProvider() },
                { "OTHER", new GenericRestaurantCardProvider() }
            };
        }

        /// <summary>
        /// Builds the same service as the first constructor, from the repository and the audit
        /// repository.
        /// </summary>
        public RestaurantCardPaymentService(SqliteDatabaseContext context, RestaurantCardRepository repository, SyncQueueRepository syncRepo = null, AuditRepository auditRepo = null)
            : this(repository, auditRepo)
        {
        }

        /// <summary>
        /// Registers or overrides a dedicated operator protocol adapter.
        /// </summary>
        public void RegisterProvider(IRestaurantCardProvider provider)
        {
            if (provider != null)
            {
                // The indexer assignment adds or replaces, so an adapter whose ProviderCode
                // matches an existing key in any letter case overrides it; a null provider is
                // ignored.
                _providers[provider.ProviderCode] = provider;
            }
        }

        /// <summary>
        /// Retrieves the corresponding protocol provider for an operator code, fallback to Generic.
        /// </summary>
        public IRestaurantCardProvider GetProvider(string operatorCode)
        {
            // Any code without an entry, such as "XYZ", resolves to the "OTHER" adapter rather
            // than failing.
            if (_providers.TryGetValue(operatorCode, out var provider))
            {
                return provider;
            }
            return _providers["OTHER"];
        }

        /// <summary>
        /// Verifies a scanned/input barcode or card ID without charging (prepaid balance check).
        /// </summary>
        public CardVerificationResult VerifyCard(string barcodeOrCard, Guid operatorId)
        {
            var op = _repository.GetOperatorById(operatorId);
            // An unknown operator id gives an invalid result that echoes the input, and no adapter
            // is called.
            if (op == null)
            {
                return new CardVerificationResult { IsValid = false, StatusMessage = "Opérateur introuvable", BarcodeOrCardNumber = barcodeOrCard };
            }

            var provider = GetProvider(op.Code);
            return provider.VerifyCard(barcodeOrCard, op);
        }

        /// <summary>
        /// Processes a full POS payment via optical scan or direct terminal input.
        /// Handles fallback matching for backward compatibility if operator code is missing or outdated.
        /// </summary>
        public RestaurantCardPaymentResult ProcessPayment(RestaurantCardPaymentRequest request)
        {
            // The operator is resolved by id first, and only when that fails by code among the
            // store's operators.
            var op = _repository.GetOperatorById(request.OperatorId);
            if (op == null)
            {
                // Lookup by id failed, so search the store's operators by code; an unknown code
                // is refused below rather than charged through another operator.
                var allOps = _repository.GetOperators(request.StoreId, false).ToList();
                op = allOps.FirstOrDefault(o => o.Code.Equals(request.OperatorCode, StringComparison.OrdinalIgnoreCase));

                if (op == null)
                {
                    return new RestaurantCardPaymentResult
                    {
                        IsSuccess = false,
                        ErrorMessage = $"Aucun opérateur actif trouvé pour le code '{request.OperatorCode}'.",
                        Status = "DECLINED"
                    };
                }
            }

            // Applies to an operator found either way, so a disabled operator is refused before
            // any adapter call and nothing is recorded.
            if (!op.IsActive)
            {
                return new RestaurantCardPaymentResult
                {
                    IsSuccess = false,
                    ErrorMessage = $"L'opérateur {op.Name} est actuellement désactivé.",
                    Status = "DECLINED"
                };
            }

            var provider = GetProvider(op.Code);
            // The adapter's result drives the stored record: gross amount is the adapter's Amount
            // when positive, otherwise the requested one (adapter Amount 0, request 25.000 stores
            // 25.000), and ErrorReason holds the capture method and authorization reference on
            // success, or the adapter's error, defaulting to "Paiement refusé", on failure.
            var result = provider.ProcessPayment(request, op);

            // Create detailed database record
            var record = new RestaurantCardTransaction
            {
                Id = Guid.NewGuid(),
                TenantId = request.TenantId,
                StoreId = request.StoreId,
                TerminalId = request.TerminalId,
                SessionId = request.SessionId,
                SaleId = request.SaleId,
                DocumentNumber = request.DocumentNumber,
                OperatorId = op.Id,
                OperatorCode = op.Code,
                OperatorName = op.Name,
                CardType = op.CardType,
                GrossAmount = result.Amount > 0 ? result.Amount : request.Amount,
                CommissionAmount = result.CommissionAmount,
                NetAmount = result.NetAmount,
                TransactionNumber = result.TransactionNumber,
                AuthorizationCode = result.AuthorizationCode,
                PosTerminalIdentifier = result.PosTerminalIdentifier,
                Status = result.Status,
                UserId = request.UserId,
                UserName = request.UserName,
                CreatedByUserId = request.UserId,
                CreatedAt = result.Timestamp,
                UpdatedAt = result.Timestamp,
                ErrorReason = result.IsSuccess ? $"Encaissement Carte Repas ({request.CaptureMethod}) - Réf: {result.AuthorizationCode}" : result.ErrorMessage ?? "Paiement refusé"
            };

            // A row is written for declined payments as well as accepted ones, and the stored
            // record is attached to the returned result so callers get its generated Id.
            _repository.RecordTransaction(record);
            result.TransactionRecord = record;

            // The audit action separates accepted from declined payments; amounts are printed with
            // three decimals.
            _auditRepo?.Log(new BravoLia.Core.Models.AuditLog
            {
                Id = Guid.NewGuid(),
                UserId = request.UserId,
                TerminalId = request.TerminalId,
                Action = result.IsSuccess ? "MEAL_CARD_PAYMENT" : "MEAL_CARD_DECLINED",
                EntityType = "RestaurantCardTransaction",
                EntityId = record.Id,
                NewValue = result.IsSuccess 
                    ? $"Paiement Carte Repas validé: {record.GrossAmount:N3} DT via {op.Name} (Tx: {record.TransactionNumber}, Auth: {record.AuthorizationCode})" 
                    : $"Paiement Carte Repas refusé: {record.GrossAmount:N3} DT via {op.Name} - {result.ErrorMessage}",
                CreatedAt = DateTime.UtcNow
            });

            return result;
        }

        /// <summary>
        /// Cancels a restaurant card transaction (pre-settlement reversal).
        /// </summary>
        public RestaurantCardCancelResult CancelTransaction(Guid transactionId, Guid userId, string reason)
        {
            var tx = _repository.GetTransactionById(transactionId);
            if (tx == null)
            {
                return new RestaurantCardCancelResult { IsSuccess = false, Message = "Transaction introuvable." };
            }

            // CANCELLED, VOIDED and REFUNDED all block a cancel.
            if (tx.Status == "CANCELLED" || tx.Status == "VOIDED" || tx.Status == "REFUNDED")
            {
                return new RestaurantCardCancelResult { IsSuccess = false, Message = "Cette transaction a déjà été annulé©e.", TransactionNumber = tx.TransactionNumber, Amount = tx.GrossAmount };
            }

            // When the operator record no longer exists, the adapter is chosen from the operator
            // code stored on the transaction.
            var op = _repository.GetOperatorById(tx.OperatorId);
            var provider = op != null ? GetProvider(op.Code) : GetProvider(tx.OperatorCode);

            // Without an operator record the adapter receives a minimal operator carrying only the
            // stored code and name.
            var result = provider.CancelPayment(tx, op ?? new RestaurantCardOperator { Code = tx.OperatorCode, Name = tx.OperatorName }, reason);

            // Local status changes only after the adapter accepts; a failed cancel leaves the
            // stored transaction as it was and returns the adapter's result unchanged.
            if (result.IsSuccess)
            {
                tx.Status = "CANCELLED";
                tx.ErrorReason = $"Annulée: {reason}";
                // The updated transaction, same Id, is written back through RecordTransaction.
                _repository.RecordTransaction(tx);

                _auditRepo?.Log(new BravoLia.Core.Models.AuditLog
                {
                    Id = Guid.NewGuid(),
                    UserId = userId,
                    TerminalId = tx.TerminalId,
                    Action = "MEAL_CARD_CANCEL",
                    EntityType = "RestaurantCardTransaction",
                    EntityId = tx.Id,
                    NewValue = $"Annulation transaction Écarte repas {tx.TransactionNumber} ({tx.GrossAmount:N3} DT) : {reason}",
                    CreatedAt = DateTime.UtcNow
                });
            }

            return result;
        }

        /// <summary>
        /// Initiates a full or partial reversal of a restaurant card transaction.
        /// </summary>
        public RestaurantCardRefundResult RefundTransaction(Guid transactionId, Guid userId, decimal refundAmount, string reason)
        {
            var tx = _repository.GetTransactionById(transactionId);
            if (tx == null)
            {
                return new RestaurantCardRefundResult { IsSuccess = false, Message = "Transaction introuvable." };
            }

            // A cancelled, voided or already refunded transaction cannot be refunded again.
            if (tx.Status == "CANCELLED" || tx.Status == "VOIDED" || tx.Status == "REFUNDED")
            {
                return new RestaurantCardRefundResult { IsSuccess = false, Message = "Cette transaction a déjà été annulée ou remboursée." };
            }

            // Amounts are checked against the full gross amount; only one refund is allowed.
            if (refundAmount <= 0 || refundAmount > tx.GrossAmount)
            {
                // The amount must be above 0 and at most the gross amount: for gross 50.000, 0 and
                // 50.001 are refused and 50.000 is accepted.
                return new RestaurantCardRefundResult { IsSuccess = false, Message = $"Montant de remboursement invalide (Montant max: {tx.GrossAmount:N3} DT)." };
            }

            // Same operator resolution as cancellation, including the minimal operator built from
            // stored code and name.
            var op = _repository.GetOperatorById(tx.OperatorId);
            var provider = op != null ? GetProvider(op.Code) : GetProvider(tx.OperatorCode);

            var result = provider.RefundPayment(tx, op ?? new RestaurantCardOperator { Code = tx.OperatorCode, Name = tx.OperatorName }, refundAmount, reason);

            if (result.IsSuccess)
            {
                // Any successful refund, partial or full, sets REFUNDED, so refunding 20.000 of a
                // 50.000 transaction blocks both a later refund of the remaining 30.000 and a
                // cancel.
                tx.Status = "REFUNDED";
                tx.ErrorReason = $"Remboursée: {refundAmount:N3} DT - {reason}";
                _repository.RecordTransaction(tx);

                _auditRepo?.Log(new BravoLia.Core.Models.AuditLog
                {
                    Id = Guid.NewGuid(),
                    UserId = userId,
                    TerminalId = tx.TerminalId,
                    Action = "MEAL_CARD_REFUND",
                    EntityType = "RestaurantCardTransaction",
                    EntityId = tx.Id,
                    NewValue = $"Remboursement transaction {tx.TransactionNumber} de {refundAmount:N3} DT : {reason}",
                    CreatedAt = DateTime.UtcNow
                });
            }

            return result;
        }

        /// <summary>
        /// Connection diagnostics ping.
        /// </summary>
        public ConnectionTestResult TestOperator(Guid operatorId)
        {
            var op = _repository.GetOperatorById(operatorId);
            if (op == null)
            {
                // An unknown operator gives NOT_FOUND without reaching any adapter.
                return new ConnectionTestResult { IsSuccess = false, Message = "Opérateur introuvable.", Status = "NOT_FOUND" };
            }

            var provider = GetProvider(op.Code);
            return provider.TestConnection(op);
        }

        /// <summary>
        /// Creates or updates operator configuration.
        /// </summary>
        public void SaveOperator(RestaurantCardOperator op)
        {
            // A null operator is ignored; anything else is handed to the repository as it is.
            if (op == null) return;
            _repository.SaveOperator(op);
        }

        /// <summary>
        /// Imports and reconciles an operator's CSV settlement statement against local POS records.
        /// </summary>
        public ReconciliationSummary ReconcileStatement(Guid operatorId, string csvContent, Guid userId, Guid storeId, Guid tenantId)
        {
            var op = _repository.GetOperatorById(operatorId);
            // With no operator record, reconciliation uses "PLUXEE", which then decides which
            // stored transactions are candidates and which commission rate applies.
            string opCode = op?.Code ?? "PLUXEE";

            // Parsing and matching happen in ReconcileCsvStatement; this method adds the persisted
            // summary row.
            var summary = ReconcileCsvStatement(opCode, csvContent, storeId);

            var record = new RestaurantCardReconciliationSummary
            {
                Id = Guid.NewGuid(),
                TenantId = tenantId,
                StoreId = storeId,
                OperatorId = operatorId,
                OperatorCode = opCode,
                PeriodStart = DateTime.UtcNow.AddDays(-30),
                PeriodEnd = DateTime.UtcNow,
                TotalPosTransactions = summary.TotalPosTransactions,
                TotalPosAmount = summary.TotalPosAmount,
                TotalStatementTransactions = summary.TotalStatementTransactions,
                TotalStatementAmount = summary.TotalStatementAmount,
                MatchedCount = summary.MatchedCount,
                MatchedAmount = summary.MatchedAmount,
                DiscrepancyCount = summary.DiscrepancyCount,
                DiscrepancyAmount = summary.DiscrepancyCount > 0 ? summary.TotalStatementAmount - summary.MatchedAmount : 0,
                MissingInPosCount = summary.MissingInPosCount,
                TotalCommissionExpected = summary.TotalCommissionExpected,
                TotalNetExpected = summary.TotalNetExpected,
                CreatedByUserId = userId,
                CreatedAt = DateTime.UtcNow
            };

            // The saved period is the 30 days ending at the call, not dates read from the
            // statement; DiscrepancyAmount is statement total minus matched amount when any
            // discrepancy was counted, else 0, so a 100.000 statement with 88.000 matched and one
            // discrepancy stores 12.000, which also takes in lines missing in POS.
            _repository.SaveReconciliation(record);

            // The returned summary carries the per-line items, which are not copied into the saved
            // row.
            return summary;
        }

        /// <summary>
        /// Parses vendor CSV statements (semicolon, comma, or tab separated) and matches transactions.
        /// </summary>
        public ReconciliationSummary ReconcileCsvStatement(string operatorCode, string csvContent, Guid storeId)
        {
            var summary = new ReconciliationSummary { OperatorCode = operatorCode };

            if (string.IsNullOrWhiteSpace(csvContent))
            {
                // Empty or whitespace content returns a summary with only the operator code set,
                // before any repository read.
                return summary;
            }

            var op = _repository.GetOperators(storeId, true).FirstOrDefault(o => o.Code.Equals(operatorCode, StringComparison.OrdinalIgnoreCase));
            // The commission rate is the matching store operator's, or 2.5 percent when none has
            // this code.
            decimal commRate = op?.CommissionRatePercent ?? 2.5m;

            // Only COMPLETED transactions for this operator code are candidates, so cancelled or
            // refunded ones can never be paired with a statement line.
            var posTransactions = _repository.GetTransactions(storeId)
                .Where(t => t.OperatorCode.Equals(operatorCode, StringComparison.OrdinalIgnoreCase) && t.Status == "COMPLETED")
                .ToList();

            summary.TotalPosTransactions = posTransactions.Count;
            summary.TotalPosAmount = posTransactions.Sum(t => t.GrossAmount);

            // Splitting on both CR and LF with empty entries removed handles Windows and Unix line
            // endings alike.
            var lines = csvContent.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            var stmtRecords = new List<(string Ref, decimal Amount, DateTime Date)>();

            foreach (var line in lines)
            {
                // Lines starting with "#", "Date" or "Ref" are treated as comments or headers; the
                // check is case-sensitive.
                if (string.IsNullOrWhiteSpace(line) || line.StartsWith("#") || line.StartsWith("Date") || line.StartsWith("Ref"))
                    continue;

                // One separator per line: semicolon if present, else tab, else comma, so a comma
                // inside an amount such as "12,500" stays in its field.
                char sep = line.IndexOf(';') >= 0 ? ';' : (line.IndexOf('\t') >= 0 ? '\t' : ',');
                var parts = line.Split(sep);
                // A line needs at least a reference and an amount; shorter lines are dropped
                // without being counted.
                if (parts.Length >= 2)
                {
                    string refNum = parts[0].Trim();
                    string amtText = parts[1].Replace("DT", "").Trim();
                    // Under ';' or tab separators a comma is read as the decimal mark: "TX9;12,500
                    // DT" gives "12,500", then "12.500", then 12.5.
                    if (sep != ',' && amtText.IndexOf('.') < 0)
                    {
                        amtText = amtText.Replace(',', '.');
                    }
                    // A line whose amount doesn't parse is dropped; NumberStyles.Any with
                    // invariant culture also takes "1,250.000" as 1250.
                    if (decimal.TryParse(amtText, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out decimal amt))
                    {
                        DateTime stmtDate = DateTime.UtcNow;
                        // The optional third field is parsed with the current culture; if missing
                        // or unreadable the line is dated at the time of the run.
                        if (parts.Length >= 3 && DateTime.TryParse(parts[2].Trim(), out var parsedDate))
                        {
                            stmtDate = parsedDate;
                        }
                        stmtRecords.Add((refNum, amt, stmtDate));
                    }
                }
            }

            summary.TotalStatementTransactions = stmtRecords.Count;
            summary.TotalStatementAmount = stmtRecords.Sum(s => s.Amount);

            // Ids already paired, so each POS transaction matches at most one statement line,
            // taken in statement order.
            var matchedPosIds = new HashSet<Guid>();

            foreach (var stmt in stmtRecords)
            {
                // A reference match is tried first; equal amount alone counts as a match only when
                // no unmatched transaction carries the reference.
                var matchedPos = posTransactions.FirstOrDefault(p =>
                    !matchedPosIds.Contains(p.Id) &&
                    (p.TransactionNumber.Equals(stmt.Ref, StringComparison.OrdinalIgnoreCase) ||
                     p.AuthorizationCode.Equals(stmt.Ref, StringComparison.OrdinalIgnoreCase) ||
                     p.DocumentNumber.Equals(stmt.Ref, StringComparison.OrdinalIgnoreCase)))
                    ?? posTransactions.FirstOrDefault(p =>
                    !matchedPosIds.Contains(p.Id) &&
                     Math.Abs(p.GrossAmount - stmt.Amount) < 0.001m);

                var item = new RestaurantCardReconciliationItem
                {
                    Id = Guid.NewGuid(),
                    OperatorCode = operatorCode,
                    StatementReference = stmt.Ref,
                    StatementAmount = stmt.Amount,
                    StatementDate = stmt.Date
                };

                // A reference match with a different amount becomes a DISCREPANCY; an amount-only
                // match always lands in MATCHED because its amount is within 0.001 by
                // construction.
                if (matchedPos != null)
                {
                    matchedPosIds.Add(matchedPos.Id);
                    item.PosTransactionId = matchedPos.Id;
                    item.PosTransactionNumber = matchedPos.TransactionNumber;
                    item.PosAmount = matchedPos.GrossAmount;
                    item.PosDate = matchedPos.CreatedAt;

                    if (Math.Abs(matchedPos.GrossAmount - stmt.Amount) < 0.001m)
                    {
                        item.Status = "MATCHED";
                        item.Notes = "Concordance exacte montant et référence";
                        summary.MatchedCount++;
                        summary.MatchedAmount += matchedPos.GrossAmount;
                    }
                    else
                    {
                        item.Status = "DISCREPANCY";
                        // Statement minus POS: statement 20.000 against POS 18.500 gives 1.500,
                        // positive when the statement is higher.
                        item.DiscrepancyAmount = stmt.Amount - matchedPos.GrossAmount;
                        item.Notes = $"Écart constaté de {item.DiscrepancyAmount:N3} DT";
                        summary.DiscrepancyCount++;
                    }
                }
                else
                {
                    item.Status = "MISSING_IN_POS";
                    item.DiscrepancyAmount = stmt.Amount;
                    item.Notes = "Transaction présente sur le relevé mais absente en caisse";
                    summary.MissingInPosCount++;
                }

                summary.Items.Add(item);
            }

            // Commission applies to the matched amount only: 100.000 at 2.5 percent gives 2.500
            // and net 97.500; net is held at 0 for rates above 100.
            summary.TotalCommissionExpected = Math.Round(summary.MatchedAmount * commRate / 100, 3);
            summary.TotalNetExpected = Math.Max(0, summary.MatchedAmount - summary.TotalCommissionExpected);

            return summary;
        }
    }
}
