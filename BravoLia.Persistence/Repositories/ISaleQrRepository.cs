/*
 * Declares the storage contract for QR codes tied to sales. It covers lookup by sale or token,
 * saving, status changes, scan logging and reading, and a customer claiming cashback or loyalty
 * points.
 */
using System;
using System.Collections.Generic;
using BravoLia.Core.Models;

namespace BravoLia.Persistence.Repositories
{
    public interface ISaleQrRepository
    {
        SaleQrCode? GetBySaleId(Guid saleId);
        SaleQrCode? GetByToken(string token);
        void Save(SaleQrCode qr);
        void UpdateStatus(Guid saleId, string status);
        void RecordScan(Guid qrId, string source, string action, string result, string ip = "127.0.0.1");
        bool ClaimCashback(string token, Guid customerId);
        bool ClaimLoyaltyPoints(string token, Guid customerId);
        IEnumerable<QrScanLog> GetScanLogs(Guid? saleId = null, int limit = 50);
    }
}
