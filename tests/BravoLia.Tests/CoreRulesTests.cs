/*
 * Checks Core rules that need no database: millime rounding and TND formatting, the withholding
 * calculation with its threshold, and which withholding status changes are allowed.
 */
using BravoLia.Core.Models;
using BravoLia.Core.Services;
using Xunit;

namespace BravoLia.Tests;

public class CoreRulesTests
{
    [Fact]
    public void Money_is_rounded_to_millimes_away_from_zero_and_formatted_in_tnd()
    {
        // 1.2345 lies halfway at the third decimal and rounds away from zero to 1.235. −1.2345
        // rounds the same way to −1.235.
        Assert.Equal(1.235m, MoneyRoundingService.RoundMoney(1.2345m));
        Assert.Equal(-1.235m, MoneyRoundingService.RoundMoney(-1.2345m));
        // Spaces separate thousands, a comma marks decimals, three decimals are always shown, and
        // TND follows.
        Assert.Equal("1 234,500 TND", MoneyRoundingService.FormatTnd(1234.5m));
    }

    [Fact]
    public void Withholding_is_base_times_rate_unless_below_the_threshold()
    {
        var rule = new WithholdingTaxRule { Id = "R1", Code = "HON", Name = "Honoraires", Rate = 1.5m, CalculationBase = "ttc", MinimumAmount = 1000m };
        var context = new WithholdingTaxContext { AmountHT = 1000m, AmountTVA = 190m, AmountTTC = 1190m };

        // The lower-case base "ttc" comes back as "TTC". 1190 × 1.5% = 17.85 withheld, and 1190 −
        // 17.85 = 1172.15 net.
        var result = WithholdingTaxCalculator.Calculate(context, rule);
        Assert.Equal("TTC", result.CalculationBaseType);
        Assert.Equal(17.85m, result.WithholdingAmount);
        Assert.Equal(1172.15m, result.NetPayable);
        Assert.False(result.ThresholdApplied);

        // A TTC of 595 is below the 1000 minimum. Nothing is withheld and the net equals the TTC.
        var small = WithholdingTaxCalculator.Calculate(new WithholdingTaxContext { AmountHT = 500m, AmountTVA = 95m, AmountTTC = 595m }, rule);
        Assert.True(small.ThresholdApplied);
        Assert.Equal(0m, small.WithholdingAmount);
        Assert.Equal(595m, small.NetPayable);
    }

    [Fact]
    public void A_declared_withholding_is_sealed_and_a_partial_payment_cannot_be_cancelled()
    {
        Assert.True(WithholdingTaxStateMachine.CanTransition("DRAFT", "VALIDATED"));
        Assert.True(WithholdingTaxStateMachine.CanTransition("VALIDATED", "PARTIALLY_PAID"));
        // A partly paid withholding cannot be cancelled, a declared one cannot move to PAID, and a
        // validated one is not editable.
        Assert.False(WithholdingTaxStateMachine.CanTransition("PARTIALLY_PAID", "CANCELLED"));
        Assert.False(WithholdingTaxStateMachine.CanTransition("DECLARED", "PAID"));
        Assert.False(WithholdingTaxStateMachine.IsEditable("VALIDATED"));
    }
}
