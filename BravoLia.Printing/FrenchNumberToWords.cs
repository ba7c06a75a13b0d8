/*
 * Turns whole numbers into French words, and money amounts into capitalised French wording for
 * printed documents. ConvertNumber works by size band (under 20, under 100, hundreds, thousands,
 * millions, milliards). Each band splits the number into a leading count and a remainder, then
 * converts both recursively. Convert splits a decimal amount into main and sub units, picks the
 * currency names and the sub-unit precision from the code, and joins the two wordings.
 * GetLegalAmountSentence puts a document-type phrase in front of that result; the class keeps no
 * state beyond two read-only lookup tables.
 */
using System;

namespace BravoLia.Printing
{
    public static class FrenchNumberToWords
    {
        /// <summary>
        /// Index n gives the word for n from 0 to 19; the 70s and 90s reuse entries 10 to 19
        /// through Units[10 + unitDigit].
        /// </summary>
        private static readonly string[] Units = {
            "zéro", "un", "deux", "trois", "quatre", "cinq", "six", "sept", "huit", "neuf",
            "dix", "onze", "douze", "treize", "quatorze", "quinze", "seize", "dix-sept", "dix-huit", "dix-neuf"
        };

        /// <summary>
        /// Indexed by the tens digit; slots 0 and 1 are blank because values under 20 return from
        /// Units before this table is read.
        /// </summary>
        private static readonly string[] Tens = {
            "", "", "vingt", "trente", "quarante", "cinquante", "soixante", "soixante-dix", "quatre-vingts", "quatre-vingt-dix"
        };

        public static string ConvertNumber(long number)
        {
            if (number == 0) return "zéro";
            // Negatives recurse on the absolute value with a leading "moins", e.g. -5 gives "moins
            // cinq".
            if (number < 0) return "moins " + ConvertNumber(-number);

            if (number < 20) return Units[number];

            if (number < 100)
            {
                long tenDigit = number / 10;
                long unitDigit = number % 10;

                // French counts 70 to 79 as sixty plus ten to nineteen: 75 gives "soixante-" +
                // Units[15] = "soixante-quinze", while 71 alone takes "et".
                if (tenDigit == 7)
                {
                    if (unitDigit == 1) return "soixante et onze";
                    return "soixante-" + Units[10 + unitDigit];
                }
                // Eighty keeps its plural s only when nothing follows: 80 gives "quatre-vingts",
                // 83 gives "quatre-vingt-trois".
                if (tenDigit == 8)
                {
                    if (unitDigit == 0) return "quatre-vingts";
                    return "quatre-vingt-" + Units[unitDigit];
                }
                // 90 to 99 is eighty plus ten to nineteen with no "et": 91 gives
                // "quatre-vingt-onze".
                if (tenDigit == 9)
                {
                    return "quatre-vingt-" + Units[10 + unitDigit];
                }

                if (unitDigit == 0) return Tens[tenDigit];
                // Only 21, 31, 41, 51 and 61 reach here with a unit of one, giving forms such as
                // "vingt et un"; other units are hyphenated, as in "trente-deux".
                if (unitDigit == 1) return Tens[tenDigit] + " et un";
                return Tens[tenDigit] + "-" + Units[unitDigit];
            }

            if (number < 1000)
            {
                long rem = number / 100;
                long u = number % 100;
                // One hundred is plain "cent", not "un cent"; higher counts put the digit word
                // first.
                string res = rem == 1 ? "cent" : Units[rem] + " cent";
                // Cent takes an s only for a round multiple: 200 gives "deux cents" but 201 gives
                // "deux cent un".
                if (rem > 1 && u == 0) res += "s";
                if (u == 0) return res;
                return res + " " + ConvertNumber(u);
            }

            if (number < 1000000)
            {
                long rem = number / 1000;
                long u = number % 1000;
                string thousands = ConvertNumber(rem);
                // A multiplier before mille loses its plural s: 200000 converts 200 to "deux
                // cents", which is trimmed to give "deux cent mille"; 80000 gives "quatre-vingt
                // mille".
                if (thousands.EndsWith("cents") || thousands.EndsWith("vingts")) thousands = thousands.Substring(0, thousands.Length - 1);
                // Exactly one thousand is "mille" with no "un"; 1234 gives "mille" + " " + "deux
                // cent trente-quatre".
                string res = rem == 1 ? "mille" : thousands + " mille";
                if (u == 0) return res;
                return res + " " + ConvertNumber(u);
            }

            if (number < 1000000000)
            {
                long rem = number / 1000000;
                long u = number % 1000000;
                // Million is a noun, so a count of one takes "un" and larger counts take a plural
                // s, e.g. 2000000 gives "deux millions".
                string res = rem == 1 ? "un million" : ConvertNumber(rem) + " millions";
                if (u == 0) return res;
                return res + " " + ConvertNumber(u);
            }

            // Everything from one milliard up lands here, and the leading count is spelled
            // recursively, e.g. 10^12 gives "mille milliards".
            long bil = number / 1000000000;
            long restBil = number % 1000000000;
            string resBil = bil == 1 ? "un milliard" : ConvertNumber(bil) + " milliards";
            if (restBil == 0) return resBil;
            return resBil + " " + ConvertNumber(restBil);
        }

        public static string Convert(decimal amount, string currencyCode = "DT")
        {
            // A null code falls back to dinars, and matching runs on the trimmed, upper-cased
            // form, so "eur" and " Eur " both select euros.
            string code = (currencyCode ?? "DT").Trim().ToUpperInvariant();

            // 1. Déterminer les noms de devise et de centimes dynamiquement
            string currencyName;
            string currencyNamePlural;
            string subCurrencyName;
            string subCurrencyNamePlural;
            int decimals = 2;

            // Dinars use three decimal places because the sub-unit is the millime; every other
            // branch uses two.
            if (code == "DT" || code == "TND" || code == "DINAR" || code == "DINARS")
            {
                currencyName = "dinar";
                currencyNamePlural = "dinars";
                subCurrencyName = "millime";
                subCurrencyNamePlural = "millimes";
                decimals = 3;
            }
            else if (code == "EUR" || code == "€" || code == "EURO" || code == "EUROS")
            {
                currencyName = "euro";
                currencyNamePlural = "euros";
                subCurrencyName = "centime";
                subCurrencyNamePlural = "centimes";
                decimals = 2;
            }
            else if (code == "USD" || code == "$" || code == "DOLLAR" || code == "DOLLARS")
            {
                currencyName = "dollar";
                currencyNamePlural = "dollars";
                subCurrencyName = "cent";
                subCurrencyNamePlural = "cents";
                decimals = 2;
            }
            else if (code == "DZD") // Algérien
            {
                currencyName = "dinar algérien";
                currencyNamePlural = "dinars algériens";
                subCurrencyName = "centime";
                subCurrencyNamePlural = "centimes";
                decimals = 2;
            }
            else if (code == "MAD") // Marocain
            {
                currencyName = "dirham";
                currencyNamePlural = "dirhams";
                subCurrencyName = "centime";
                subCurrencyNamePlural = "centimes";
                decimals = 2;
            }
            else
            {
                // Fallback dynamique pour codes inconnus : utilise le code tel quel
                currencyName = currencyCode;
                // Unknown codes use the caller's raw text, not the upper-cased form, for both
                // singular and plural.
                currencyNamePlural = currencyCode;
                subCurrencyName = "centime";
                subCurrencyNamePlural = "centimes";
                decimals = 2;
            }

            // Both the whole part and the fraction come from the absolute value, so -12.5 is
            // worded like 12.5.
            long mainAmount = (long)Math.Truncate(Math.Abs(amount));
            decimal fraction = Math.Abs(amount) - mainAmount;
            long subAmount;

            // The fraction is scaled to a count of sub-units and rounded with decimal's default
            // rule, which sends exact halves to the even neighbour: 1234.567 DT gives 567
            // millimes, and 0.125 EUR gives 12 centimes.
            if (decimals == 3)
            {
                subAmount = (long)Math.Round(fraction * 1000);
            }
            else
            {
                subAmount = (long)Math.Round(fraction * 100);
            }

            string mainWord = ConvertNumber(mainAmount);
            // Only counts above one take the plural, so 0 and 1 both read singular, as in "zéro
            // dinar" and "un dinar".
            string mainCurrencyWord = mainAmount > 1 ? currencyNamePlural : currencyName;

            string resultWord = mainWord + " " + mainCurrencyWord;

            // A zero sub-amount adds no "et" clause, so 5.00 EUR reads "Cinq euros".
            if (subAmount > 0)
            {
                string subWord = ConvertNumber(subAmount);
                string subCurrencyWord = subAmount > 1 ? subCurrencyNamePlural : subCurrencyName;
                resultWord += " et " + subWord + " " + subCurrencyWord;
            }

            // Capitaliser la première lettre
            if (resultWord.Length > 0)
            {
                resultWord = char.ToUpper(resultWord[0]) + resultWord.Substring(1);
            }

            return resultWord;
        }

        public static string GetLegalAmountSentence(string docType, decimal totalAmount, string currencyCode = "DT")
        {
            string normalizedType = (docType ?? "").ToUpperInvariant();
            string sentencePrefix;

            // Checks run in order and match substrings, so AVOIR is tested before FACTURE to give
            // credit notes their own wording; a null type falls through to the generic document
            // phrase.
            if (normalizedType.Contains("FACTURE_AVOIR") || normalizedType.Contains("AVOIR"))
            {
                sentencePrefix = "Arrêtée la présente facture d'avoir à la somme de :";
            }
            else if (normalizedType.Contains("FACTURE"))
            {
                sentencePrefix = "Arrêtée la présente facture à la somme de :";
            }
            else if (normalizedType.Contains("DEVIS"))
            {
                sentencePrefix = "Arrêté le présent devis à la somme de :";
            }
            else if (normalizedType.Contains("COMMANDE") || normalizedType.Contains("ORDER"))
            {
                sentencePrefix = "Arrêté le présent bon de commande à la somme de :";
            }
            else if (normalizedType.Contains("LIVRAISON") || normalizedType.Contains("RECEPTION"))
            {
                sentencePrefix = "Arrêté le présent bordereau à la valeur de :";
            }
            else
            {
                 sentencePrefix = "Arrêté le présent document à la somme de :";
            }

            // The amount wording ends with a full stop, e.g. "Arrêté le présent devis à la somme
            // de : Dix euros."
            string amountText = Convert(totalAmount, currencyCode);
            return sentencePrefix + " " + amountText + ".";
        }
    }
}
