/*
 * Serves dashboard figures, the universal and detailed sales reports, and saved custom report
 * definitions by forwarding each call unchanged to ReportingRepository.
 */
using System;
using System.Collections.Generic;
using BravoLia.Core.Models;
using BravoLia.Persistence.Repositories;

namespace BravoLia.Application
{
    public class ReportingService
    {
        private readonly ReportingRepository _repo;

        public ReportingService(ReportingRepository repo)
        {
            _repo = repo;
        }

        public DashboardSummary GetDashboardSummary(Guid storeId, Guid terminalId)
        {
            return _repo.GetDashboardSummary(storeId, terminalId);
        }

        /// <summary>
        /// The category string is passed along with the filter; this class neither validates it nor
        /// maps it to a report type.
        /// </summary>
        public IEnumerable<UniversalReportRow> GetUniversalReport(UniversalReportFilter filter, string category)
        {
            return _repo.GetUniversalReport(filter, category);
        }

        public IEnumerable<DetailedSaleReportRow> GetDetailedSalesReport(UniversalReportFilter filter)
        {
            return _repo.GetDetailedSalesReport(filter);
        }

        public IEnumerable<CustomReportConfig> GetCustomReports()
        {
            return _repo.GetCustomReports();
        }

        public void SaveCustomReport(CustomReportConfig config)
        {
            _repo.SaveCustomReport(config);
        }
    }
}
