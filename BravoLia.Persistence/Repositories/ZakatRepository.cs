/*
 * Reads and writes zakat settings and declarations in SQLite through Dapper, and works out a
 * yearly zakat amount from stock, cash-session and sales data. CalculateZakatForYear calls
 * GetSettings, which fills empty columns with defaults, then ComputeNisab to get the threshold,
 * and compares the summed assets against it. It returns the declaration without storing it; only
 * SaveDeclaration writes it. Each method opens its own connection from the shared context and
 * disposes it on return. GetCommercialStockDetail lists stock per product with an inclusion flag,
 * apart from the aggregate the calculation uses.
 */
using Dapper;
using Microsoft.Data.Sqlite;
using BravoLia.Core.Models;

namespace BravoLia.Persistence.Repositories;

public class ZakatRepository
{
    /// <summary>
    /// The connection factory shared by every method; no connection is kept between calls.
    /// </summary>
    private readonly SqliteDatabaseContext _context;

    public ZakatRepository(SqliteDatabaseContext context)
    {
        _context = context;
    }

    /// <summary>
    /// Reads the first settings row and gives missing or non-positive values defaults, so callers
    /// always get a usable object.
    /// </summary>
    public ZakatSettings GetSettings()
    {
        try
        {
            using var connection = _context.CreateConnection();
            // The column aliases map snake_case columns onto ZakatSettings properties, and
            // nisab_manual_value maps to NisabManualValueDT.
            var s = connection.QueryFirstOrDefault<ZakatSettings>(@"
                    SELECT 
                        id AS Id,
                        nisab_gold_grams AS NisabGoldGrams,
                        gold_gram_price_dt AS GoldGramPriceDT,
                        zakat_rate_percent AS ZakatRatePercent,
                        updated_at AS UpdatedAt,
                        nisab_method AS NisabMethod,
                        nisab_manual_value AS NisabManualValueDT,
                        hawl_start_date AS HawlStartDate,
                        calculation_method AS CalculationMethod
                    FROM zakat_settings LIMIT 1;");

            // An empty table and a query failure both yield a fresh ZakatSettings that skips the
            // default block below, so its values are whatever the constructor sets; ComputeNisab
            // still falls back on non-positive gold values.
            if (s == null)
            {
                return new ZakatSettings();
            }

            // Valeurs par défaut si les colonnes sont vides ou nulles
            if (s.GoldGramPriceDT <= 0) s.GoldGramPriceDT = 225.0m;
            if (s.NisabGoldGrams <= 0) s.NisabGoldGrams = 85.0m;
            if (s.ZakatRatePercent <= 0) s.ZakatRatePercent = 2.5m;
            if (string.IsNullOrEmpty(s.NisabMethod)) s.NisabMethod = "GoldGrams85";
            if (string.IsNullOrEmpty(s.CalculationMethod)) s.CalculationMethod = "Hanafi";
            // An unset hawl start becomes January 1 of the current UTC year.
            if (s.HawlStartDate == default) s.HawlStartDate = new DateTime(DateTime.UtcNow.Year, 1, 1);

            return s;
        }
        catch
        {
            return new ZakatSettings();
        }
    }

    /// <summary>
    /// Upserts the single settings row: it inserts when the table is empty and updates otherwise;
    /// UpdatedAt is always stamped with the current UTC time, not taken from s.
    /// </summary>
    public void SaveSettings(ZakatSettings s)
    {
        using var connection = _context.CreateConnection();
        var exists = connection.ExecuteScalar<int>("SELECT COUNT(*) FROM zakat_settings;");
        if (exists == 0)
        {
            // Only the insert writes Id, so a later save keeps the Id stored first; dates are
            // stored as ISO 8601 round-trip ("o") strings.
            connection.Execute(@"INSERT INTO zakat_settings
                    (id, nisab_gold_grams, gold_gram_price_dt, zakat_rate_percent, updated_at,
                     nisab_method, nisab_manual_value, hawl_start_date, calculation_method)
                    VALUES (@Id, @NisabGoldGrams, @GoldGramPriceDT, @ZakatRatePercent, @UpdatedAt,
                            @NisabMethod, @NisabManualValueDT, @HawlStartDate, @CalculationMethod);",
                new
                {
                    Id = s.Id,
                    s.NisabGoldGrams,
                    s.GoldGramPriceDT,
                    s.ZakatRatePercent,
                    UpdatedAt = DateTime.UtcNow.ToString("o"),
                    s.NisabMethod,
                    s.NisabManualValueDT,
                    HawlStartDate = s.HawlStartDate.ToString("o"),
                    s.CalculationMethod
                });
        }
        else
        {
            // The statement has no WHERE clause, so it writes the same values to every row of
            // zakat_settings.
            connection.Execute(@"UPDATE zakat_settings SET
                    nisab_gold_grams = @NisabGoldGrams,
                    gold_gram_price_dt = @GoldGramPriceDT,
                    zakat_rate_percent = @ZakatRatePercent,
                    updated_at = @UpdatedAt,
                    nisab_method = @NisabMethod,
                    nisab_manual_value = @NisabManualValueDT,
                    hawl_start_date = @HawlStartDate,
                    calculation_method = @CalculationMethod;",
                new
                {
                    s.NisabGoldGrams,
                    s.GoldGramPriceDT,
                    s.ZakatRatePercent,
                    UpdatedAt = DateTime.UtcNow.ToString("o"),
                    s.NisabMethod,
                    s.NisabManualValueDT,
                    HawlStartDate = s.HawlStartDate.ToString("o"),
                    s.CalculationMethod
                });
        }
    }

    /// <summary>
    /// Returns the threshold in the same currency as GoldGramPriceDT.
    /// </summary>
    public decimal ComputeNisab(ZakatSettings s)
    {
        // "Manual" with a zero or negative manual value falls through to the gold computation
        // below.
        if (s.NisabMethod == "Manual" && s.NisabManualValueDT > 0) return s.NisabManualValueDT;
        // Price 225 gives 225 × 0.0625 = 14.0625, and 595 × 14.0625 = 8367.1875; here
        // NisabGoldGrams is not used.
        if (s.NisabMethod == "SilverGrams595") return 595m * (s.GoldGramPriceDT * 0.0625m);
        // With defaults, 85 × 225 = 19125; each factor falls back separately when non-positive.
        decimal nisabGoldGrams = s.NisabGoldGrams > 0 ? s.NisabGoldGrams : 85.0m;
        decimal goldPrice = s.GoldGramPriceDT > 0 ? s.GoldGramPriceDT : 225.0m;
        return nisabGoldGrams * goldPrice;
    }

    /// <summary>
    /// Lists active, stock-tracked products with quantity, PMP cost and value, highest value first;
    /// the LEFT JOIN keeps products with no stock row at zero.
    /// </summary>
    public List<ZakatStockLine> GetCommercialStockDetail()
    {
        using var connection = _context.CreateConnection();
        var rows = connection.Query(@"
                SELECT p.id as ProductId, p.name as ProductName, p.product_type as ProductType,
                       COALESCE(s.current_quantity, 0) as Quantity,
                       COALESCE(s.pmp_cost, 0) as PmpCost,
                       COALESCE(s.current_quantity * s.pmp_cost, 0) as TotalValue
                FROM products p
                LEFT JOIN stocks s ON s.product_id = p.id
                WHERE p.is_active = 1 AND p.track_stock = 1
                ORDER BY TotalValue DESC;");

        var lines = new List<ZakatStockLine>();
        foreach (var r in rows)
        {
            // A NULL product type counts as "Simple" and so is included.
            string productType = (string)(r.ProductType ?? "Simple");
            // Only RawMaterial and Consumable are excluded; any other type, including unknown
            // ones, counts as commercial stock.
            bool isIncluded = productType != "RawMaterial" && productType != "Consumable";
            lines.Add(new ZakatStockLine
            {
                ProductId = (string)(r.ProductId?.ToString() ?? ""),
                ProductName = (string)(r.ProductName?.ToString() ?? ""),
                ProductType = productType,
                Quantity = (decimal)(r.Quantity ?? 0),
                PmpCost = (decimal)(r.PmpCost ?? 0),
                TotalValue = (decimal)(r.TotalValue ?? 0),
                IsIncluded = isIncluded,
                InclusionReason = isIncluded ? "Marchandise commerciale" : "Exclut (matière première/consommable)"
            });
        }
        return lines;
    }

    /// <summary>
    /// Builds an unsaved declaration for the year; ZakatPaidAmount starts at zero, and a null input
    /// means no receivables, debts or notes.
    /// </summary>
    public ZakatDeclaration CalculateZakatForYear(int year, ZakatCalculationInput? input = null)
    {
        if (input == null) input = new ZakatCalculationInput();

        // This connection serves the sums below; GetSettings opens a separate one of its own.
        using var connection = _context.CreateConnection();
        var settings = GetSettings();
        decimal nisab = ComputeNisab(settings);

        // CA annuel
        var annualTurnover = connection.ExecuteScalar<decimal>(
            "SELECT COALESCE(SUM(total_amount), 0) FROM sales WHERE strftime('%Y', created_at) = @year AND status = 'COMPLETED';",
            new { year = year.ToString() });

        // Valeur totale du stock (tous produits, pour référence)
        var stockValuation = connection.ExecuteScalar<decimal>(
            "SELECT COALESCE(SUM(s.current_quantity * s.pmp_cost), 0) FROM stocks s;");

        // Stock commercial uniquement (exclut Matière Première + Consommable)
        var commercialStockValuation = connection.ExecuteScalar<decimal>(@"
                SELECT COALESCE(SUM(s.current_quantity * s.pmp_cost), 0)
                FROM stocks s
                INNER JOIN products p ON p.id = s.product_id
                WHERE p.is_active = 1
                  AND p.product_type NOT IN ('RawMaterial', 'Consumable');");

        // Liquidités : fonds d'ouverture des sessions de caisse ouvertes
        var openSessionsTotal = connection.ExecuteScalar<decimal>(
            "SELECT COALESCE(SUM(opening_amount), 0) FROM cash_sessions WHERE status = 'OPEN';");

        // Total actif = stock commercial + liquidités + créances - dettes déductibles
        decimal totalAssets = commercialStockValuation + openSessionsTotal + input.ManualReceivables - input.DeductibleDebts;
        // Assets are clamped at zero, so debts larger than assets cannot make the zakat negative.
        // Example: stock 10000 + sessions 500 + receivables 2000 − debts 1000 = 11500.
        if (totalAssets < 0) totalAssets = 0;

        // Assets equal to the nisab count as subject; a nisab of zero or less never triggers
        // zakat.
        bool subject = totalAssets >= nisab && nisab > 0;
        decimal rate = settings.ZakatRatePercent > 0 ? settings.ZakatRatePercent : 2.5m;
        // Example: assets 20000 against nisab 19125 at 2.5% gives 20000 × 0.025 = 500; the 11500
        // above gives 0.
        decimal zakat = subject ? (totalAssets * (rate / 100.0m)) : 0;

        // NetLiquidAssets holds only the open-session opening amounts; receivables and debts are
        // kept in their own fields.
        return new ZakatDeclaration
        {
            Year = year,
            AnnualTurnover = annualTurnover,
            NetLiquidAssets = openSessionsTotal,
            StockValuation = stockValuation,
            CommercialStockValuation = commercialStockValuation,
            NisabThreshold = nisab,
            IsSubjectToZakat = subject,
            ZakatDueAmount = zakat,
            ZakatPaidAmount = 0m,
            ManualReceivables = input.ManualReceivables,
            DeductibleDebts = input.DeductibleDebts,
            CalculationMethodUsed = settings.CalculationMethod,
            Notes = input.Notes,
            CreatedAt = DateTime.UtcNow
        };
    }

    /// <summary>
    /// Inserts the declaration, or replaces the existing row when the Id or another unique key of
    /// the table already exists.
    /// </summary>
    public void SaveDeclaration(ZakatDeclaration d)
    {
        using var connection = _context.CreateConnection();
        // IsSubjectToZakat is written as 1/0 and CreatedAt as an "o" string, the forms
        // GetDeclarationHistory reads back.
        connection.Execute(@"INSERT OR REPLACE INTO zakat_declarations
                (id, year, annual_turnover, net_liquid_assets, stock_valuation,
                 nisab_threshold, is_subject_to_zakat, zakat_due_amount, zakat_paid_amount,
                 manual_receivables, deductible_debts, commercial_stock_valuation,
                 calculation_method_used, notes, created_at)
                VALUES (@Id, @Year, @AnnualTurnover, @NetLiquidAssets, @StockValuation,
                        @NisabThreshold, @IsSubjectToZakat, @ZakatDueAmount, @ZakatPaidAmount,
                        @ManualReceivables, @DeductibleDebts, @CommercialStockValuation,
                        @CalculationMethodUsed, @Notes, @CreatedAt);", new
        {
            Id = d.Id,
            d.Year,
            d.AnnualTurnover,
            d.NetLiquidAssets,
            d.StockValuation,
            d.NisabThreshold,
            IsSubjectToZakat = d.IsSubjectToZakat ? 1 : 0,
            d.ZakatDueAmount,
            d.ZakatPaidAmount,
            d.ManualReceivables,
            d.DeductibleDebts,
            d.CommercialStockValuation,
            d.CalculationMethodUsed,
            d.Notes,
            CreatedAt = d.CreatedAt.ToString("o")
        });
    }

    /// <summary>
    /// Returns at most the 30 newest declarations.
    /// </summary>
    public List<ZakatDeclaration> GetDeclarationHistory()
    {
        using var connection = _context.CreateConnection();
        // Ordering on the "o" text works chronologically because all values are UTC with the same
        // fixed layout.
        return connection.Query<ZakatDeclaration>(@"
                SELECT 
                    id AS Id,
                    year AS Year,
                    annual_turnover AS AnnualTurnover,
                    net_liquid_assets AS NetLiquidAssets,
                    stock_valuation AS StockValuation,
                    commercial_stock_valuation AS CommercialStockValuation,
                    nisab_threshold AS NisabThreshold,
                    is_subject_to_zakat AS IsSubjectToZakat,
                    zakat_due_amount AS ZakatDueAmount,
                    zakat_paid_amount AS ZakatPaidAmount,
                    manual_receivables AS ManualReceivables,
                    deductible_debts AS DeductibleDebts,
                    calculation_method_used AS CalculationMethodUsed,
                    notes AS Notes,
                    created_at AS CreatedAt
                FROM zakat_declarations ORDER BY created_at DESC LIMIT 30;").ToList();
    }
}
