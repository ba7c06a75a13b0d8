/*
 * Manages payment terminal records, detects terminal hardware, tests connections and runs card
 * payments, using a repository for storage and an auto-detector for hardware. Listing, saving,
 * deleting and report calls go straight to the repository, while scanning and templates go to the
 * detector. A payment first writes a PENDING transaction, then passes a request to the adapter
 * that TpeAdapterFactory returns for the device. It then writes the adapter's final status back to
 * that transaction and updates the device's connection status. A connection test likewise records
 * the device status once the adapter answers.
 */
using BravoLia.Core.Models;
using BravoLia.Hardware.Tpe;
using BravoLia.Persistence.Repositories;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace BravoLia.Application
{
    /// <summary>
    /// Service d'orchestration TPE Intégré pour POSVEEP.
    /// Gère le paramétrage, le test et l'exécution séquentielle des paiements par wrappers dynamiques.
    /// </summary>
    public class TpeService
    {
        private readonly TpeRepository _tpeRepo;
        /// <summary>
        /// Scanning uses this instance, but the template helpers are called statically on
        /// TpeAutoDetector.
        /// </summary>
        private readonly TpeAutoDetector _autoDetector = new TpeAutoDetector();

        public TpeService(TpeRepository tpeRepo)
        {
            _tpeRepo = tpeRepo;
        }

        public IEnumerable<TpeDevice> GetTpeList(Guid tenantId, Guid? storeId = null)
        {
            return _tpeRepo.GetTpeDevices(tenantId, storeId);
        }

        public TpeDevice? GetTpeById(Guid id)
        {
            return _tpeRepo.GetTpeById(id);
        }

        public TpeDevice? GetActiveTpeForTerminal(Guid terminalId)
        {
            return _tpeRepo.GetTpeByTerminal(terminalId);
        }

        public void SaveTpe(TpeDevice device)
        {
            _tpeRepo.SaveTpeDevice(device);
        }

        public void DeleteTpe(Guid id)
        {
            _tpeRepo.DeleteTpeDevice(id);
        }

        public async Task<TpeDetectionReport> ScanTpeHardwareAsync(
            string? networkRange = null,
            bool scanUsb = true,
            bool scanCom = true,
            bool scanNetwork = true,
            bool scanDrivers = true,
            IProgress<TpeDetectionProgress>? progress = null,
            CancellationToken ct = default)
        {
            return await _autoDetector.ScanAllAsync(networkRange, scanUsb, scanCom, scanNetwork, scanDrivers, progress, ct);
        }

        public List<TpeProfileTemplate> GetAvailableProfileTemplates()
        {
            return TpeAutoDetector.GetDefaultProfileTemplates();
        }

        /// <summary>
        /// When tenantId or storeId is omitted, the default Guid.Empty is passed through to the new
        /// device.
        /// </summary>
        public TpeDevice CreateFromTemplate(TpeProfileTemplate template, TpeDetectedDevice? detected = null, Guid tenantId = default, Guid storeId = default)
        {
            return TpeAutoDetector.CreateDeviceFromTemplate(template, detected, tenantId, storeId);
        }

        /// <summary>
        /// Vérifie la connectivité et le statut actuel d'un TPE.
        /// </summary>
        public async Task<TpeTestResult> TestTpeConnectionAsync(TpeDevice device, CancellationToken ct = default)
        {
            // A null device gets a failure result without any repository write.
            if (device == null)
                return new TpeTestResult { Success = false, Status = "OFFLINE", Message = "Aucun terminal TPE spécifié." };

            var adapter = TpeAdapterFactory.GetAdapter(device);
            // Success stores CONNECTED and any failure stores DISCONNECTED, with a UTC timestamp.
            // If the adapter throws, no status is written.
            var result = await adapter.TestConnectionAsync(device, ct);
            
            // Mise à jour silencieuse du statut
            _tpeRepo.UpdateTpeStatus(device.Id, result.Success ? "CONNECTED" : "DISCONNECTED", DateTime.UtcNow);
            
            return result;
        }

        /// <summary>
        /// Exécute l'intégration dynamique d'un paiement à travers le TPE configuré.
        /// </summary>
        public async Task<TpePaymentResponse> ExecuteTpePaymentAsync(TpeDevice device, decimal amount, string currency, Guid saleId, Guid sessionId, Guid userId, string cashierName, IProgress<TpeProgressStatus>? progress = null, CancellationToken ct = default)
        {
            if (device == null)
                return new TpePaymentResponse { Success = false, Status = "ERROR", ResponseMessage = "Aucun TPE configuré ou actif pour cette caisse." };

            // Zero or negative amounts are rejected before anything is recorded, so no PENDING row
            // is created for them.
            if (amount <= 0)
                return new TpePaymentResponse { Success = false, Status = "ERROR", ResponseMessage = "Le montant du paiement doit être supérieur à zéro." };

            // Génération du numéro de transaction interne
            Guid txId = Guid.NewGuid();
            // Built from the UTC date and a six-digit random number from 100000 to 999998, since
            // the upper bound of Random.Next is exclusive. The Guid above is the transaction's
            // key.
            string txNumber = $"TPE-{DateTime.UtcNow:yyyyMMdd}-{new Random().Next(100000, 999999)}";

            // With no assigned terminal, TerminalId is Guid.Empty. An empty saleId is stored as
            // null here, but the request below keeps the raw value.
            var transaction = new TpeTransaction
            {
                Id = txId,
                TenantId = device.TenantId,
                StoreId = device.StoreId,
                TerminalId = device.AssignedTerminalId ?? Guid.Empty,
                TpeDeviceId = device.Id,
                SaleId = saleId == Guid.Empty ? null : saleId,
                SessionId = sessionId,
                UserId = userId,
                TransactionNumber = txNumber,
                Amount = amount,
                Currency = currency,
                Status = "PENDING",
                CreatedAt = DateTime.UtcNow
            };

            // Création de la ligne en statut PENDING
            _tpeRepo.RecordTransaction(transaction);

            // The PENDING row is written before the adapter runs. If ProcessPaymentAsync throws,
            // the status updates below are skipped and the row stays PENDING.
            var adapter = TpeAdapterFactory.GetAdapter(device);
            // A device timeout of zero or less falls back to 60 seconds.
            var request = new TpePaymentRequest
            {
                TransactionId = txId,
                TransactionNumber = txNumber,
                Amount = amount,
                Currency = currency,
                SaleId = saleId,
                CashierName = cashierName,
                TimeoutSeconds = device.TimeoutSeconds > 0 ? device.TimeoutSeconds : 60
            };

            // Exécution réelle par l'adaptateur
            var response = await adapter.ProcessPaymentAsync(device, request, progress, ct);

            // Mise à jour du statut final local
            _tpeRepo.UpdateTransactionStatus(txId, response.Status, response.AuthorizationCode, response.ProviderTransactionId, response.ResponseMessage);
            
            // Mise à jour de l'état de connexion du TPE
            _tpeRepo.UpdateTpeStatus(device.Id, response.Success ? "CONNECTED" : (response.Status == "TIMEOUT" ? "DISCONNECTED" : "CONNECTED"), DateTime.UtcNow);

            // The transaction now carries the adapter's status, codes and message. Only a TIMEOUT
            // failure marks the device DISCONNECTED. Any other failed status, such as a decline,
            // leaves it CONNECTED.
            return response;
        }

        /// <summary>
        /// Récupère l'historique des transactions TPE.
        /// </summary>
        public IEnumerable<TpeTransaction> GetTpeReports(TpeReportFilter filter)
        {
            // Filtering by the fields of TpeReportFilter is done entirely by the repository.
            return _tpeRepo.GetTpeTransactions(filter);
        }
    }
}
