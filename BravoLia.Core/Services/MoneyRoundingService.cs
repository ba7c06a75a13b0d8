using System;
using System.Globalization;
using System.Linq;

namespace BravoLia.Core.Services
{
    /// <summary>
    /// Moteur centralisé d'arrondis financiers.
    /// Opère en "Round Half Away from Zero" pour correspondre aux standards marocains et tunisiens.
    /// </summary>
    public static class MoneyRoundingService
    {
        /// <summary>
        /// Arrondit un montant monétaire à 3 décimales (millimes tunisiens).
        /// </summary>
        public static decimal RoundMoney(decimal amount)
        {
            // AwayFromZero rounds 1.2345 to 1.235 and -1.2345 to -1.235. The default banker's
            // rounding would give 1.234.
            return Math.Round(amount, 3, MidpointRounding.AwayFromZero);
        }

        /// <summary>
        /// Arrondit un taux fiscal ou une quantité à 5 décimales (précision des taux composés).
        /// </summary>
        public static decimal RoundRate(decimal rate)
        {
            // Rates keep five decimals so that 10.25 or 0.33333 stays exact before it is
            // multiplied into a money amount.
            return Math.Round(rate, 5, MidpointRounding.AwayFromZero);
        }

        /// <summary>
        /// Formate un montant décimal en chaîne TND localisée avec virgule et 3 chiffres.
        /// </summary>
        public static string FormatTnd(decimal amount)
        {
            // The two replacements run in order: first the thousands "," becomes a space, then the
            // decimal "." becomes a comma. For example, 1234.5 becomes "1 234,500 TND". Swapping
            // the order would turn every separator into a space.
            return string.Format(CultureInfo.InvariantCulture, "{0:N3} TND", RoundMoney(amount)).Replace(",", " ").Replace(".", ",");
        }

        /// <summary>
        /// Formate un taux en chaîne pourcentage avec précision décimale (ex: 14.0% ou 10.25%).
        /// </summary>
        public static string FormatRate(decimal rate)
        {
            // "0.#####" drops trailing zeros, so 14 displays as "14 %" and 10.25 as "10.25 %". It
            // keeps the invariant "." rather than the comma used by FormatTnd.
            return string.Format(CultureInfo.InvariantCulture, "{0:0.#####} %", RoundRate(rate));
        }
    }
}
