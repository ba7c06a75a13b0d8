/*
 * Contract for per-sale QR codes: creating or reusing a sale's code, verifying its token, and
 * using that token to claim cashback or loyalty points for a customer.
 */
using System;
using BravoLia.Core.Models;

namespace BravoLia.Application
{
    public interface ISaleQrService
    {
        SaleQrCode GetOrCreateSaleQr(Sale sale, string baseVerificationUrl = "https://verify.vendor.example/v/");
        SaleVerificationResult VerifySaleQrToken(string token, string source = "SMARTPHONE_SCAN");
        bool ClaimCashback(string token, Guid customerId);
        bool ClaimLoyaltyPoints(string token, Guid customerId);
        Sale FindSaleByQrToken(string token);
        void UpdateSaleStatus(Guid saleId, string status);
    }
}
