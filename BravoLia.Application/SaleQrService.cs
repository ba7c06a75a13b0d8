/*
 * Issues one verification QR record per sale and answers scans of it. GetOrCreateSaleQr returns
 * the stored record for a sale or builds one with a random token plus cashback and loyalty values.
 * The verify, claim and lookup methods accept either the bare token or a full verification URL and
 * find the record by token. Verification loads the sale, records a scan and builds a per-item view
 * with warranty dates, while UpdateSaleStatus changes the QR record's status that drives the
 * verification message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BravoLia.Core.Models;
using BravoLia.Persistence.Repositories;

namespace BravoLia.Application
{
    public class SaleQrService : ISaleQrService
    {
        private readonly SaleQrRepository _qrRepo;
        private readonly SalesRepository _salesRepo;
        private readonly ProductRepository _productRepo;

        public SaleQrService(SaleQrRepository qrRepo, SalesRepository salesRepo, ProductRepository productRepo)
        {
            _qrRepo = qrRepo;
            _salesRepo = salesRepo;
            _productRepo = productRepo;
        }

        public SaleQrCode GetOrCreateSaleQr(Sale sale, string baseVerificationUrl = "https://verify.receipts.example/v/")
        {
            if (sale == null) throw new ArgumentNullException(nameof(sale));

            // Check if it already exists
            var existing = _qrRepo.GetBySaleId(sale.Id);
            // One record per sale: a later call returns the stored record with its original token
            // and amounts, even if the sale total has changed since.
            if (existing != null)
            {
                return existing;
            }

            // Generate secure cryptographic token: pv_[ticket_number]_[random_hex]
            byte[] buffer = new byte[12];
            using (var rng = System.Security.Cryptography.RandomNumberGenerator.Create())
            {
                rng.GetBytes(buffer);
            }
            // 12 random bytes give 24 lowercase hex characters; for document "T-0042" the token is
            // "pv_T0042_" followed by them.
            string uniqueHex = Convert.ToHexString(buffer).ToLowerInvariant();
            string token = "pv_" + sale.DocumentNumber.Replace("-", "") + "_" + uniqueHex;

            // Calculate standard 2% cashback and loyalty rewards
            decimal cashbackVal = Math.Round(sale.TotalAmount * 0.02m, 3);
            // Cashback is 2 percent rounded to three decimals and points are the total rounded
            // down: total 37.450 gives cashback 0.749 and 37 points.
            int loyaltyPtsVal = (int)Math.Floor(sale.TotalAmount);

            // Status copies the sale's, defaulting to COMPLETED; the base URL loses any trailing
            // slash before "/" and the token, so bases with or without one give a single slash.
            var qr = new SaleQrCode
            {
                Id = Guid.NewGuid(),
                TenantId = sale.TenantId,
                SaleId = sale.Id,
                TicketNumber = sale.DocumentNumber,
                QrToken = token,
                Status = sale.Status ?? "COMPLETED",
                VerificationUrl = baseVerificationUrl.TrimEnd('/') + "/" + token,
                CashbackAmount = cashbackVal,
                CashbackClaimed = false,
                LoyaltyPoints = loyaltyPtsVal,
                LoyaltyClaimed = false,
                ScanCount = 0,
                CreatedAt = DateTime.UtcNow,
                UpdatedAt = DateTime.UtcNow
            };

            _qrRepo.Save(qr);
            return qr;
        }

        public SaleVerificationResult VerifySaleQrToken(string token, string source = "SMARTPHONE_SCAN")
        {
            if (string.IsNullOrWhiteSpace(token))
            {
                return new SaleVerificationResult { IsValid = false, Message = "Token QR invalide ou manquant." };
            }

            string trimmed = token.Trim();
            // Everything after the last "/v/" is taken as the token, so a scanned URL and a typed
            // token find the same record.
            if (trimmed.Contains("/v/"))
            {
                trimmed = trimmed.Substring(trimmed.LastIndexOf("/v/") + 3);
            }

            var qr = _qrRepo.GetByToken(trimmed);
            if (qr == null)
            {
                return new SaleVerificationResult
                {
                    IsValid = false,
                    Message = "❌ Ticket introuvable ou QR Code invalide.",
                    QrToken = token
                };
            }

            // A scan is recorded only when both the QR record and its sale are found; failed
            // lookups leave no scan entry.
            var sale = _salesRepo.GetSaleDetail(qr.SaleId);
            if (sale == null)
            {
                return new SaleVerificationResult
                {
                    IsValid = false,
                    Message = "❌ Données de vente introuvables pour ce ticket.",
                    QrToken = trimmed,
                    TicketNumber = qr.TicketNumber
                };
            }

            // Record the scan event
            _qrRepo.RecordScan(qr.Id, source, "VERIFY", "SUCCESS", "127.0.0.1");

            // The message follows the QR record's status, while SaleStatus reports the sale's own
            // status.
            var result = new SaleVerificationResult
            {
                IsValid = true,
                Message = qr.Status == "COMPLETED" ? "✅ Vente Authentique & Vérifiée CYLAFEN" : 
                          qr.Status == "REFUNDED" ? "⚠\uFE0F Vente Remboursée / Avoir Émis" : 
                          qr.Status == "CANCELLED" ? "❌ Vente Annulée" : "Statut : " + qr.Status,
                QrToken = qr.QrToken,
                TicketNumber = sale.DocumentNumber,
                SaleStatus = sale.Status,
                SaleDate = sale.CreatedAt,
                TotalAmount = sale.TotalAmount,
                PaidAmount = sale.PaidAmount,
                StoreName = "Superette & Boutique Centrale",
                CustomerName = sale.CustomerName ?? "Client Passager",
                CashbackAvailable = qr.CashbackAmount,
                CashbackClaimed = qr.CashbackClaimed,
                LoyaltyPointsAvailable = qr.LoyaltyPoints,
                LoyaltyClaimed = qr.LoyaltyClaimed,
                TotalItemsCount = sale.Items.Count
            };

            bool hasWarranty = false;
            var warrantyProducts = new List<string>();

            // Every item gets 12 months from the sale date, so all items share one expiry: a sale
            // older than 12 months lists none, a newer one lists every item.
            foreach (var item in sale.Items)
            {
                var dto = new SaleItemVerificationDto
                {
                    ProductName = item.ProductName,
                    Quantity = item.Quantity,
                    UnitPrice = item.UnitPrice,
                    TotalPrice = item.TotalLine,
                    WarrantyMonths = 12, // Default standard 1 year warranty
                    WarrantyExpiresAt = sale.CreatedAt.AddMonths(12)
                };

                if (dto.WarrantyExpiresAt.HasValue && dto.WarrantyExpiresAt.Value > DateTime.UtcNow)
                {
                    hasWarranty = true;
                    warrantyProducts.Add($"{item.ProductName} (Garantie active jusqu'au {dto.WarrantyExpiresAt.Value:dd/MM/yyyy})");
                }

                result.Items.Add(dto);
            }

            result.HasWarrantyProducts = hasWarranty;
            // Entries are joined with "; "; with no active warranty the summary is an empty
            // string.
            result.WarrantySummary = string.Join("; ", warrantyProducts);

            return result;
        }

        public bool ClaimCashback(string token, Guid customerId)
        {
            // Same URL stripping as verification; whether a claim succeeds, repeats included, is
            // decided by the repository.
            string trimmed = token.Trim();
            if (trimmed.Contains("/v/")) trimmed = trimmed.Substring(trimmed.LastIndexOf("/v/") + 3);
            return _qrRepo.ClaimCashback(trimmed, customerId);
        }

        public bool ClaimLoyaltyPoints(string token, Guid customerId)
        {
            string trimmed = token.Trim();
            if (trimmed.Contains("/v/")) trimmed = trimmed.Substring(trimmed.LastIndexOf("/v/") + 3);
            return _qrRepo.ClaimLoyaltyPoints(trimmed, customerId);
        }

        /// <summary>
        /// Returns null when no QR record has this token or its sale can't be loaded.
        /// </summary>
        public Sale FindSaleByQrToken(string token)
        {
            string trimmed = token.Trim();
            if (trimmed.Contains("/v/")) trimmed = trimmed.Substring(trimmed.LastIndexOf("/v/") + 3);
            var qr = _qrRepo.GetByToken(trimmed);
            if (qr == null) return null;
            return _salesRepo.GetSaleDetail(qr.SaleId);
        }

        public void UpdateSaleStatus(Guid saleId, string status)
        {
            // Keyed by sale id, not token; this is the status verification reads for its message.
            _qrRepo.UpdateStatus(saleId, status);
        }
    }
}
