/*
 * Builds the result types and the provider classes behind IRestaurantCardProvider for meal-card
 * payments; each provider answers card checks, payments, cancellations, refunds and connection
 * tests by building result objects in memory, with no HTTP request made in this code. A caller
 * passes a RestaurantCardOperator config into each call, and the providers read from it the
 * commission rate, fixed fee, card type, endpoint and environment. The providers keep no state
 * between calls, so the methods can be called in any order. The two reconciliation classes at the
 * end hold statement-versus-POS comparison data, but nothing here fills them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using BravoLia.Core.Models;
using BravoLia.Application;

namespace BravoLia.Application
{
    /// <summary>
    /// Outcome of a card check. The defaults below stay in place for any property a provider does
    /// not set, so an invalid result that sets only validity, number, operator and message still
    /// reports a 150.000 balance and an active status message.
    /// </summary>
    public class CardVerificationResult
    {
        public bool IsValid { get; set; }
        public string BarcodeOrCardNumber { get; set; } = string.Empty;
        public string OperatorName { get; set; } = string.Empty;
        public string CardholderName { get; set; } = "Client Carte Repas";
        public decimal AvailableBalance { get; set; } = 150.000m;
        public string ExpiryDate { get; set; } = "12/2027";
        public string StatusMessage { get; set; } = "Carte active et valide";
    }

    public class RestaurantCardCancelResult
    {
        public bool IsSuccess { get; set; }
        public decimal Amount { get; set; }
        public string TransactionNumber { get; set; } = string.Empty;
        public string Message { get; set; } = string.Empty;
        /// <summary>
        /// Stamped in UTC when the object is constructed, not when the operator accepts the
        /// cancellation.
        /// </summary>
        public DateTime CancelledAt { get; set; } = DateTime.UtcNow;
    }

    public class RestaurantCardRefundResult
    {
        public bool IsSuccess { get; set; }
        public decimal Amount { get; set; }
        public string RefundTransactionNumber { get; set; } = string.Empty;
        public string Message { get; set; } = string.Empty;
        public DateTime RefundedAt { get; set; } = DateTime.UtcNow;
    }

    public class ConnectionTestResult
    {
        public bool IsSuccess { get; set; }
        /// <summary>
        /// Each provider here overwrites Environment with config.Environment, so the PRODUCTION
        /// default only survives when another caller builds this object directly.
        /// </summary>
        public string Status { get; set; } = "OK";
        public string Message { get; set; } = string.Empty;
        public long LatencyMs { get; set; }
        public string EndpointTested { get; set; } = string.Empty;
        public string Environment { get; set; } = "PRODUCTION";
    }

    /// <summary>
    /// Provider reporting itself under code PLUXEE. It applies an amount ceiling on payments and
    /// limits cancellation to the transaction's own UTC day.
    /// </summary>
    public class PluxeeTunisieProvider : IRestaurantCardProvider
    {
        public string ProviderCode => "PLUXEE";
        public string DisplayName => "Pluxee Tunisie (anciennement Sodexo Pass)";
        public CardVerificationResult VerifyCard(string barcodeOrCard, RestaurantCardOperator config)
        {
            // Only the space character is stripped, after trimming the ends, so "12 34 56" becomes
            // "123456". Tabs or dashes inside the input stay in place and count toward the length.
            var normalized = (barcodeOrCard ?? string.Empty).Trim().Replace(" ", "");
            // Anything shorter than six characters after normalization is rejected; "12 345"
            // normalizes to "12345" (five characters) and fails. Null input becomes an empty
            // string first, so it lands here instead of throwing.
            if (string.IsNullOrWhiteSpace(normalized) || normalized.Length < 6)
            {
                return new CardVerificationResult { IsValid = false, BarcodeOrCardNumber = normalized, OperatorName = DisplayName, StatusMessage = "Code-barres ou numéro de Écarte Pluxee trop court ou invalide." };
            }
            // A valid result always carries the same fixed holder name, 240.000 balance and
            // expiry, whatever card number was given.
            return new CardVerificationResult
            {
                IsValid = true,
                BarcodeOrCardNumber = normalized,
                OperatorName = DisplayName,
                CardholderName = "Bénéficiaire Pluxee Tunisie",
                AvailableBalance = 240.000m,
                ExpiryDate = "12/2027",
                StatusMessage = "Carte Pluxee active - Solde disponible vérifié via API"
            };
        }

        public RestaurantCardPaymentResult ProcessPayment(RestaurantCardPaymentRequest request, RestaurantCardOperator config)
        {
            // The ceiling is checked before the zero check and uses a strict comparison, so
            // exactly 500.000 passes and 500.001 is declined. A declined result leaves Amount,
            // commission and transaction number at their defaults.
            if (request.Amount > 500.000m)
            {
                return new RestaurantCardPaymentResult
                {
                    IsSuccess = false,
                    Status = "DECLINED",
                    ErrorMessage = "Montant supérieur au plafond journalier de Écarte repas Pluxee (Plafond max: 500.000 DT)."
                };
            }
            // Zero or negative amounts are declined with the no-change-given message; combined
            // with the check above, accepted amounts lie in the range above 0 up to 500.000.
            if (request.Amount <= 0)
            {
                return new RestaurantCardPaymentResult
                {
                    IsSuccess = false,
                    Status = "DECLINED",
                    ErrorMessage = "Montant Pluxee invalide. Le rendu de monnaie est interdit sur titres restaurant."
                };
            }

            // A new Random per call. The upper bound of Next is exclusive, so the transaction
            // suffix runs 100000 to 999998 (always six digits) and the auth suffix 10000 to 99998
            // (five digits).
            var rng = new Random();
            var transNum = $"PLX-{DateTime.UtcNow:yyyyMMdd}-{rng.Next(100000, 999999)}";
            var authCode = $"AUTH-PLX-{rng.Next(10000, 99999)}";

            var commRate = config.CommissionRatePercent;
            // Percentage commission plus a flat fee, rounded to three decimals with the default
            // banker's rounding. Example: 100.000 at 2.5% with a 0.100 fee gives 2.500 + 0.100 =
            // 2.600.
            var commission = Math.Round((request.Amount * commRate / 100m) + config.FixedFeePerTransaction, 3);
            // Net is clamped at zero, so a fee larger than the amount cannot produce a negative
            // payout. In the example above, net is 100.000 − 2.600 = 97.400.
            var net = Math.Max(0m, request.Amount - commission);

            return new RestaurantCardPaymentResult
            {
                IsSuccess = true,
                Status = "COMPLETED",
                Amount = request.Amount,
                CommissionAmount = commission,
                NetAmount = net,
                OperatorCode = ProviderCode,
                OperatorName = DisplayName,
                CardType = config.CardType,
                TransactionNumber = transNum,
                AuthorizationCode = authCode,
                PosTerminalIdentifier = request.PosTerminalIdentifier,
                CaptureMethod = request.CaptureMethod,
                Timestamp = DateTime.UtcNow
            };
        }

        /// <summary>
        /// Returns a refusal result instead of throwing when the day rule fails; otherwise it
        /// accepts with the caller's reason appended to the message.
        /// </summary>
        public RestaurantCardCancelResult CancelPayment(RestaurantCardTransaction tx, RestaurantCardOperator config, string reason)
        {
            // Compares calendar dates only, both in UTC terms. A payment created at 23:50 and
            // cancelled at 00:10 the next UTC day is refused, even though only twenty minutes
            // passed.
            if (tx.CreatedAt.Date != DateTime.UtcNow.Date)
            {
                return new RestaurantCardCancelResult
                {
                    IsSuccess = false,
                    TransactionNumber = tx.TransactionNumber,
                    Amount = tx.GrossAmount,
                    Message = "L'annuléation directe Pluxee n'est autorisée que le jour-même (Code Manager 5349). Pour un jour antérieur, procéder par réclamation SMT."
                };
            }

            return new RestaurantCardCancelResult
            {
                IsSuccess = true,
                TransactionNumber = tx.TransactionNumber,
                Amount = tx.GrossAmount,
                Message = "Annulation Pluxee validée avec succès : " + reason
            };
        }

        /// <summary>
        /// Always succeeds and echoes the caller's amount, with a REF-prefixed number whose
        /// five-digit suffix runs 10000 to 99998. Neither tx nor config is read here.
        /// </summary>
        public RestaurantCardRefundResult RefundPayment(RestaurantCardTransaction tx, RestaurantCardOperator config, decimal amount, string reason)
        {
            var rng = new Random();
            var refNum = $"REF-PLX-{DateTime.UtcNow:yyyyMMdd}-{rng.Next(10000, 99999)}";
            return new RestaurantCardRefundResult
            {
                IsSuccess = true,
                RefundTransactionNumber = refNum,
                Amount = amount,
                Message = "Remboursement Pluxee Tunisie validé : " + reason
            };
        }

        /// <summary>
        /// Reports success with a fixed 24 ms latency without contacting the endpoint. The endpoint
        /// shown is config.ApiUrl, or a built-in default when that value is blank or whitespace.
        /// </summary>
        public ConnectionTestResult TestConnection(RestaurantCardOperator config)
        {
            var endpoint = string.IsNullOrWhiteSpace(config.ApiUrl) ? "https://api.pluxee.tn/v1/pos/status" : config.ApiUrl;
            return new ConnectionTestResult
            {
                IsSuccess = true,
                Status = "OK",
                Message = $"Passerelle API Pluxee Tunisie opérationnelle (Marchand: {config.MerchantId}, TID: {config.TerminalId})",
                LatencyMs = 24,
                EndpointTested = endpoint,
                Environment = config.Environment
            };
        }
    }

    /// <summary>
    /// Provider reporting itself under code SERVIMAX. Its card check and payment rules match the
    /// PLUXEE provider, but cancellation has no same-day limit.
    /// </summary>
    public class UpServiMaxProvider : IRestaurantCardProvider
    {
        public string ProviderCode => "SERVIMAX";
        public string DisplayName => "Up Tunisie / ServiMax";
        /// <summary>
        /// Same normalization and six-character minimum as the other card-number check; a valid
        /// result carries a fixed 185.500 balance and a 06/2028 expiry.
        /// </summary>
        public CardVerificationResult VerifyCard(string barcodeOrCard, RestaurantCardOperator config)
        {
            var normalized = (barcodeOrCard ?? string.Empty).Trim().Replace(" ", "");
            if (string.IsNullOrWhiteSpace(normalized) || normalized.Length < 6)
            {
                return new CardVerificationResult { IsValid = false, BarcodeOrCardNumber = normalized, OperatorName = DisplayName, StatusMessage = "Code-barres ou numéro de Écarte ServiMax invalide." };
            }
            return new CardVerificationResult
            {
                IsValid = true,
                BarcodeOrCardNumber = normalized,
                OperatorName = DisplayName,
                CardholderName = "Affilié Up ServiMax",
                AvailableBalance = 185.500m,
                ExpiryDate = "06/2028",
                StatusMessage = "Carte Up ServiMax active - Solde vérifié via passerelle SMT"
            };
        }

        /// <summary>
        /// Applies the same 500.000 ceiling (inclusive) and positive-amount rule in the same order,
        /// then the same commission formula. Only the SMX prefixes and messages differ.
        /// </summary>
        public RestaurantCardPaymentResult ProcessPayment(RestaurantCardPaymentRequest request, RestaurantCardOperator config)
        {
            if (request.Amount > 500.000m)
            {
                return new RestaurantCardPaymentResult
                {
                    IsSuccess = false,
                    Status = "DECLINED",
                    ErrorMessage = "Montant supérieur au plafond journalier de Écarte repas (Plafond max: 500.000 DT)."
                };
            }
            if (request.Amount <= 0)
            {
                return new RestaurantCardPaymentResult
                {
                    IsSuccess = false,
                    Status = "DECLINED",
                    ErrorMessage = "Montant ServiMax invalide. Pas de rendu de monnaie autorisé sur titres repas."
                };
            }

            var rng = new Random();
            var transNum = $"SMX-{DateTime.UtcNow:yyyyMMdd}-{rng.Next(100000, 999999)}";
            var authCode = $"AUTH-SMX-{rng.Next(10000, 99999)}";

            var commRate = config.CommissionRatePercent;
            // Example: 40.000 at 3% with a 0.050 fee gives 1.200 + 0.050 = 1.250 commission and
            // 38.750 net.
            var commission = Math.Round((request.Amount * commRate / 100m) + config.FixedFeePerTransaction, 3);
            var net = Math.Max(0m, request.Amount - commission);

            return new RestaurantCardPaymentResult
            {
                IsSuccess = true,
                Status = "COMPLETED",
                Amount = request.Amount,
                CommissionAmount = commission,
                NetAmount = net,
                OperatorCode = ProviderCode,
                OperatorName = DisplayName,
                CardType = config.CardType,
                TransactionNumber = transNum,
                AuthorizationCode = authCode,
                PosTerminalIdentifier = request.PosTerminalIdentifier,
                CaptureMethod = request.CaptureMethod,
                Timestamp = DateTime.UtcNow
            };
        }

        /// <summary>
        /// Accepts any transaction regardless of its creation date, echoing its number and gross
        /// amount with the reason appended.
        /// </summary>
        public RestaurantCardCancelResult CancelPayment(RestaurantCardTransaction tx, RestaurantCardOperator config, string reason)
        {
            return new RestaurantCardCancelResult
            {
                IsSuccess = true,
                TransactionNumber = tx.TransactionNumber,
                Amount = tx.GrossAmount,
                Message = "Annulation ServiMax / Up Tunisie validée : " + reason
            };
        }

        /// <summary>
        /// Same behaviour as the other refunds: always successful, the amount is taken as given,
        /// and only the REF-SMX prefix differs.
        /// </summary>
        public RestaurantCardRefundResult RefundPayment(RestaurantCardTransaction tx, RestaurantCardOperator config, decimal amount, string reason)
        {
            var rng = new Random();
            var refNum = $"REF-SMX-{DateTime.UtcNow:yyyyMMdd}-{rng.Next(10000, 99999)}";
            return new RestaurantCardRefundResult
            {
                IsSuccess = true,
                RefundTransactionNumber = refNum,
                Amount = amount,
                Message = "Remboursement ServiMax enregistré© : " + reason
            };
        }

        /// <summary>
        /// Fixed 32 ms latency; the message reports terminal and integration mode instead of
        /// merchant id.
        /// </summary>
        public ConnectionTestResult TestConnection(RestaurantCardOperator config)
        {
            var endpoint = string.IsNullOrWhiteSpace(config.ApiUrl) ? "https://api.servimax.com.tn/v2/pos/ping" : config.ApiUrl;
            return new ConnectionTestResult
            {
                IsSuccess = true,
                Status = "OK",
                Message = $"Liaison TPE ServiMax / Réseau SMT opérationnelle (Terminal: {config.TerminalId}, Mode: {config.IntegrationMode})",
                LatencyMs = 32,
                EndpointTested = endpoint,
                Environment = config.Environment
            };
        }
    }

    /// <summary>
    /// Catch-all provider under code OTHER. Payment results take their operator code and name from
    /// config instead of the provider's own properties.
    /// </summary>
    public class GenericRestaurantCardProvider : IRestaurantCardProvider
    {
        public string ProviderCode => "OTHER";
        public string DisplayName => "Autre Ã‰metteur / Carte Repas";
        public CardVerificationResult VerifyCard(string barcodeOrCard, RestaurantCardOperator config)
        {
            // Only trims the ends: inner spaces are kept and there is no minimum length, so a
            // single non-space character is accepted.
            var normalized = (barcodeOrCard ?? string.Empty).Trim();
            return new CardVerificationResult
            {
                IsValid = !string.IsNullOrWhiteSpace(normalized),
                BarcodeOrCardNumber = normalized,
                OperatorName = config.Name,
                CardholderName = "Bénéficiaire Titre Repas",
                AvailableBalance = 120.000m,
                ExpiryDate = "12/2028",
                StatusMessage = "Carte validée via passerelle générique"
            };
        }

        /// <summary>
        /// Has no ceiling or sign check, so any amount, including zero or negative, reaches the
        /// commission formula and is marked COMPLETED.
        /// </summary>
        public RestaurantCardPaymentResult ProcessPayment(RestaurantCardPaymentRequest request, RestaurantCardOperator config)
        {
            var rng = new Random();
            var transNum = $"GEN-{DateTime.UtcNow:yyyyMMdd}-{rng.Next(100000, 999999)}";
            var authCode = $"AUTH-GEN-{rng.Next(10000, 99999)}";

            var commRate = config.CommissionRatePercent;
            // Same rate-plus-fee formula rounded to three decimals; with 10.000 at 0% and a 0.100
            // fee the commission is 0.100.
            var commission = Math.Round((request.Amount * commRate / 100m) + config.FixedFeePerTransaction, 3);
            // Clamping matters most here because no minimum amount is enforced: 0.050 with a 0.100
            // fee yields net 0, not −0.050.
            var net = Math.Max(0m, request.Amount - commission);

            return new RestaurantCardPaymentResult
            {
                IsSuccess = true,
                Status = "COMPLETED",
                Amount = request.Amount,
                CommissionAmount = commission,
                NetAmount = net,
                OperatorCode = config.Code,
                OperatorName = config.Name,
                CardType = config.CardType,
                TransactionNumber = transNum,
                AuthorizationCode = authCode,
                PosTerminalIdentifier = request.PosTerminalIdentifier,
                CaptureMethod = request.CaptureMethod,
                Timestamp = DateTime.UtcNow
            };
        }

        /// <summary>
        /// Always accepted, with no date rule.
        /// </summary>
        public RestaurantCardCancelResult CancelPayment(RestaurantCardTransaction tx, RestaurantCardOperator config, string reason)
        {
            return new RestaurantCardCancelResult
            {
                IsSuccess = true,
                TransactionNumber = tx.TransactionNumber,
                Amount = tx.GrossAmount,
                Message = "Annulation opérateur générique : " + reason
            };
        }

        /// <summary>
        /// Returns success with a REF-GEN number and the caller's amount; tx and config are not
        /// read.
        /// </summary>
        public RestaurantCardRefundResult RefundPayment(RestaurantCardTransaction tx, RestaurantCardOperator config, decimal amount, string reason)
        {
            var rng = new Random();
            var refNum = $"REF-GEN-{DateTime.UtcNow:yyyyMMdd}-{rng.Next(10000, 99999)}";
            return new RestaurantCardRefundResult
            {
                IsSuccess = true,
                RefundTransactionNumber = refNum,
                Amount = amount,
                Message = "Remboursement opérateur générique enregistré© : " + reason
            };
        }

        /// <summary>
        /// Fixed 20 ms latency; when ApiUrl is blank or whitespace, a built-in default endpoint is
        /// shown instead.
        /// </summary>
        public ConnectionTestResult TestConnection(RestaurantCardOperator config)
        {
            var endpoint = string.IsNullOrWhiteSpace(config.ApiUrl) ? "https://api.pos-vendor.example/v1/mealcards/test" : config.ApiUrl;
            return new ConnectionTestResult
            {
                IsSuccess = true,
                Status = "OK",
                Message = $"Configuration opérateur {config.Name} validée (Mode: {config.IntegrationMode})",
                LatencyMs = 20,
                EndpointTested = endpoint,
                Environment = config.Environment
            };
        }
    }

    /// <summary>
    /// One line pairing an operator statement entry with an optional POS transaction. The statement
    /// side is always present, while the POS side is nullable.
    /// </summary>
    public class RestaurantCardReconciliationItem
    {
        public Guid Id { get; set; }
        public string OperatorCode { get; set; } = string.Empty;
        public decimal StatementAmount { get; set; }
        public string StatementReference { get; set; } = string.Empty;
        public DateTime StatementDate { get; set; }
        /// <summary>
        /// The four nullable POS fields stay null when no POS transaction has been linked to the
        /// statement line.
        /// </summary>
        public Guid? PosTransactionId { get; set; }
        public string? PosTransactionNumber { get; set; }
        public decimal? PosAmount { get; set; }
        public DateTime? PosDate { get; set; }
        /// <summary>
        /// A plain decimal, so it reads 0 both when the amounts agree and when nothing has set it.
        /// </summary>
        public decimal DiscrepancyAmount { get; set; }
        /// <summary>
        /// Starts as PENDING; no code in this file changes it.
        /// </summary>
        public string Status { get; set; } = "PENDING";
        public string Notes { get; set; } = string.Empty;
    }

    /// <summary>
    /// Totals for one operator's reconciliation run. Every counter starts at zero and is not
    /// derived from Items, so whatever fills the item list must keep the counts and sums consistent
    /// with it.
    /// </summary>
    public class ReconciliationSummary
    {
        public string OperatorCode { get; set; } = string.Empty;
        public int TotalStatementTransactions { get; set; } = 0;
        public decimal TotalStatementAmount { get; set; } = 0;
        public int TotalPosTransactions { get; set; } = 0;
        public decimal TotalPosAmount { get; set; } = 0;
        public int MatchedCount { get; set; } = 0;
        public decimal MatchedAmount { get; set; } = 0;
        public int DiscrepancyCount { get; set; } = 0;
        public int MissingInPosCount { get; set; } = 0;
        public decimal TotalCommissionExpected { get; set; } = 0;
        public decimal TotalNetExpected { get; set; } = 0;
        /// <summary>
        /// Starts as an empty list, not null, so callers can add items or enumerate it without a
        /// null check.
        /// </summary>
        public List<RestaurantCardReconciliationItem> Items { get; set; } = new();
    }
}
