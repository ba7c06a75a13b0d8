using System;

namespace BravoLia.Core.Models
{
    /// <summary>Paramètres de calcul de la Zakât (table zakat_settings).</summary>
    public class ZakatSettings
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public decimal NisabGoldGrams { get; set; } = 85.0m;
        public decimal GoldGramPriceDT { get; set; } = 225.0m;
        public decimal ZakatRatePercent { get; set; } = 2.5m;
        public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;

        /// <summary>GoldGrams85, SilverGrams595 ou Manual.</summary>
        public string NisabMethod { get; set; } = "GoldGrams85";

        /// <summary>Seuil saisi à la main (colonne nisab_manual_value), utilisé avec Manual.</summary>
        public decimal NisabManualValueDT { get; set; }
        public DateTime HawlStartDate { get; set; } = new DateTime(DateTime.UtcNow.Year, 1, 1);
        public string CalculationMethod { get; set; } = "Hanafi";
    }

    /// <summary>Déclaration annuelle de Zakât (table zakat_declarations).</summary>
    public class ZakatDeclaration
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public int Year { get; set; }
        public decimal AnnualTurnover { get; set; }
        public decimal NetLiquidAssets { get; set; }
        public decimal StockValuation { get; set; }
        public decimal CommercialStockValuation { get; set; }
        public decimal NisabThreshold { get; set; }
        public bool IsSubjectToZakat { get; set; }
        public decimal ZakatDueAmount { get; set; }
        public decimal ZakatPaidAmount { get; set; }
        public decimal ManualReceivables { get; set; }
        public decimal DeductibleDebts { get; set; }
        public string CalculationMethodUsed { get; set; } = "Hanafi";
        public string? Notes { get; set; }
        public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    }

    /// <summary>Article en stock pris en compte (ou non) dans l'assiette de la Zakât.</summary>
    public class ZakatStockLine
    {
        public string ProductId { get; set; } = string.Empty;
        public string ProductName { get; set; } = string.Empty;
        public string ProductType { get; set; } = string.Empty;
        public decimal Quantity { get; set; }
        public decimal PmpCost { get; set; }
        public decimal TotalValue { get; set; }
        public bool IsIncluded { get; set; }
        public string InclusionReason { get; set; } = string.Empty;
    }

    /// <summary>Montants saisis par l'utilisateur pour le calcul de la Zakât.</summary>
    public class ZakatCalculationInput
    {
        public decimal ManualReceivables { get; set; }
        public decimal DeductibleDebts { get; set; }
        public string? Notes { get; set; }
    }
}
