/*
 * Wraps ZakatRepository for settings, yearly calculation, saved declarations and the commercial
 * stock detail, forwarding each call unchanged.
 */
using System.Collections.Generic;
using BravoLia.Core.Models;
using BravoLia.Persistence.Repositories;

namespace BravoLia.Application
{
    public class ZakatService
    {
        private readonly ZakatRepository _repo;

        public ZakatService(ZakatRepository repo)
        {
            _repo = repo;
        }

        public ZakatSettings GetSettings()
        {
            return _repo.GetSettings();
        }

        public void SaveSettings(ZakatSettings s)
        {
            _repo.SaveSettings(s);
        }

        public decimal ComputeNisab(ZakatSettings? s = null)
        {
            // When no settings are passed, the stored settings are loaded first and used, so
            // callers can compute the nisab from unsaved settings or from the current ones.
            return _repo.ComputeNisab(s ?? _repo.GetSettings());
        }

        public ZakatDeclaration CalculateZakat(int year, ZakatCalculationInput? input = null)
        {
            // The optional input is handed on as is, null included, and the year is not
            // range-checked here.
            return _repo.CalculateZakatForYear(year, input);
        }

        public void SaveDeclaration(ZakatDeclaration d)
        {
            _repo.SaveDeclaration(d);
        }

        public List<ZakatDeclaration> GetHistory()
        {
            return _repo.GetDeclarationHistory();
        }

        public List<ZakatStockLine> GetCommercialStockDetail()
        {
            return _repo.GetCommercialStockDetail();
        }
    }
}
