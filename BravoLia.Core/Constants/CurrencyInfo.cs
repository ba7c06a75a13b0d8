/*
 * Describes one currency by code, name and symbol; ToString returns DisplayLabel, so ("TND",
 * "Dinar", "DT") prints as "TND - Dinar (DT)".
 */
namespace BravoLia.Core.Constants
{
    public class CurrencyInfo
    {
        public string Code { get; set; } = "";
        public string Name { get; set; } = "";
        public string Symbol { get; set; } = "";
        public string DisplayLabel => $"{Code} - {Name} ({Symbol})";

        public CurrencyInfo() { }
        public CurrencyInfo(string code, string name, string symbol)
        {
            Code = code;
            Name = name;
            Symbol = symbol;
        }

        public override string ToString() => DisplayLabel;
    }
}
