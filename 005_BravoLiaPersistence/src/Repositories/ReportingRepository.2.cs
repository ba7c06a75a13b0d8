using System;
using System.Linq;
using Dapper;
using Microsoft.Data.Sqlite;
using BravoLia.Core.Models;

namespace BravoLia.Persistence.Repositories
{
    public partial class ReportingRepository
    {
        private static string GetPaymentBadgeColor(string method)
        {
            // Null becomes empty and falls through to slate; upper-casing lets "chèque" match
            // "CHÈQUE".
            string m = (method ?? "").ToUpperInvariant();
            if (m.Contains("CASH") || m.Contains("ESP")) return "#059669";      // Emerald - Espèces
            // First match wins, so "CARTE CRÉDIT" is blue, not red; "CB" matches anywhere in the
            // name.
            if (m.Contains("CARD") || m.Contains("CARTE") || m.Contains("TPE") || m.Contains("CB")) return "#2563EB"; // Blue - Carte
            if (m.Contains("CHECK") || m.Contains("CHEQUE") || m.Contains("CHÈQUE")) return "#D97706"; // Amber - Chèque
            if (m.Contains("TRANSFER") || m.Contains("VIREMENT")) return "#4F46E5"; // Indigo - Virement
            if (m.Contains("CREDIT") || m.Contains("CRÉDIT") || m.Contains("DETTE")) return "#DC2626";  // Red
            return "#64748B"; // Slate - default
        }
    }
}
