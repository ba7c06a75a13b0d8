/*
 * Keeps a fixed, ordered list of currencies and finds one from text typed by a user. The list is
 * built once, the first time the class is used, and All hands it out unchanged. FindByCodeOrSymbol
 * scans it in two passes, first for an exact match and then for a label prefix. So when some text
 * fits more than one entry, the order of the entries decides which currency wins.
 */
namespace BravoLia.Core.Constants;

public static class WorldCurrencies
{
    /// <summary>
    /// Entries are grouped by region, and this order is part of the lookup rule. Whenever two
    /// entries match the same text, FirstOrDefault returns the one listed earlier. The list repeats
    /// several short forms, for example "kr" four times and "$" five times, so moving an entry can
    /// change which currency a lookup returns.
    /// </summary>
    private static readonly List<CurrencyInfo> _all = new()
    {
        new("TND", "Dinar Tunisien", "DT"),
        new("DZD", "Dinar Algérien", "DA"),
        new("MAD", "Dirham Marocain", "DH"),
        new("LYD", "Dinar Libyen", "LD"),
        new("MRU", "Ouguiya Mauritanien", "UM"),
        new("EGP", "Livre Égyptienne", "E£"),
        new("SDG", "Livre Soudanaise", "SDG"),
        new("SAR", "Riyal Saoudien", "SAR"),
        new("AED", "Dirham des Émirats", "AED"),
        new("QAR", "Riyal Qatari", "QAR"),
        new("KWD", "Dinar Koweïtien", "KWD"),
        new("BHD", "Dinar Bahreïni", "BHD"),
        new("OMR", "Rial Omanais", "OMR"),
        new("JOD", "Dinar Jordanien", "JOD"),
        new("LBP", "Livre Libanaise", "LL"),
        new("IQD", "Dinar Irakien", "IQD"),
        new("SYP", "Livre Syrienne", "LS"),
        new("YER", "Rial Yéménite", "YER"),
        
        new("EUR", "Euro", "€"),
        new("USD", "Dollar Américain", "$"),
        new("GBP", "Livre Sterling", "£"),
        new("CHF", "Franc Suisse", "CHF"),
        new("CAD", "Dollar Canadien", "C$"),
        new("JPY", "Yen Japonais", "¥"),
        new("CNY", "Yuan Renminbi Chinois", "¥"),
        new("AUD", "Dollar Australien", "A$"),
        new("NZD", "Dollar Néo-Zélandais", "NZ$"),
        new("TRY", "Livre Turque", "₺"),
        new("RUB", "Rouble Russe", "₽"),
        new("INR", "Roupie Indienne", "₹"),
        new("BRL", "Real Brésilien", "R$"),
        new("ZAR", "Rand Sud-Africain", "R"),
        
        new("XOF", "Franc CFA (BCEAO)", "CFA"),
        new("XAF", "Franc CFA (BEAC)", "FCFA"),
        new("NGN", "Naira Nigérian", "₦"),
        new("GHS", "Cedi Ghanéen", "GH₵"),
        new("KES", "Shilling Kényan", "KSh"),
        new("TZS", "Shilling Tanzanien", "TSh"),
        new("UGX", "Shilling Ougandais", "USh"),
        new("RWF", "Franc Rwandais", "FRw"),
        new("CDF", "Franc Congolais", "FC"),
        new("GNF", "Franc Guinéen", "FG"),
        new("MGA", "Ariary Malgache", "Ar"),
        new("MUR", "Roupie Mauricienne", "Rs"),
        new("SCR", "Roupie des Seychelles", "SR"),
        new("ETB", "Birr Éthiopien", "Br"),
        new("DJF", "Franc Djibouti", "Fdj"),
        new("AOA", "Kwanza Angolais", "Kz"),
        new("MZN", "Metical Mozambicain", "MT"),
        new("ZMW", "Kwacha Zambien", "ZK"),
        new("BWP", "Pula Bostwanais", "P"),
        new("NAD", "Dollar Namibien", "N$"),
        
        new("SEK", "Couronne Suédoise", "kr"),
        new("NOK", "Couronne Norvégienne", "kr"),
        new("DKK", "Couronne Danoise", "kr"),
        new("ISK", "Couronne Islandaise", "kr"),
        new("PLN", "Zloty Polonais", "zł"),
        new("CZK", "Couronne Tchèque", "Kč"),
        new("HUF", "Forint Hongrois", "Ft"),
        new("RON", "Leu Roumain", "lei"),
        new("BGN", "Lev Bulgare", "лв"),
        new("RSD", "Dinar Serbe", "din"),
        new("UAH", "Hryvnia Ukrainienne", "₴"),
        new("GEL", "Lari Géorgien", "₾"),
        new("ALL", "Lek Albanais", "L"),
        new("BAM", "Mark Convertible (Bosnie)", "KM"),
        new("MDL", "Leu Moldave", "MDL"),
        new("MKD", "Denar Macédonien", "den"),
        
        new("SGD", "Dollar de Singapour", "S$"),
        new("HKD", "Dollar de Hong Kong", "HK$"),
        new("KRW", "Won Sud-Coréen", "₩"),
        new("TWD", "Nouveau Dollar Taïwanais", "NT$"),
        new("MYR", "Ringgit Malaisien", "RM"),
        new("THB", "Baht Thaïlandais", "฿"),
        new("IDR", "Roupie Indonésienne", "Rp"),
        new("PHP", "Peso Philippin", "₱"),
        new("VND", "Dong Vietnamien", "₫"),
        new("PKR", "Roupie Pakistanaise", "PKR"),
        new("BDT", "Taka Bangladais", "Tk"),
        new("LKR", "Roupie Srilankaise", "SLRs"),
        new("NPR", "Roupie Népalaise", "NPR"),
        new("KZT", "Tenge Kazakh", "₸"),
        new("UZS", "Sum Ouzbek", "UZS"),
        new("AZN", "Manat Azerbaïdjanais", "₼"),
        
        new("MXN", "Peso Mexicain", "$"),
        new("ARS", "Peso Argentin", "$"),
        new("CLP", "Peso Chilien", "$"),
        new("COP", "Peso Colombien", "$"),
        new("PEN", "Sol Péruvien", "S/"),
        new("UYU", "Peso Uruguayen", "$U"),
        new("PYG", "Guarani Paraguayen", "Gs"),
        new("BOB", "Boliviano Bolivien", "Bs"),
        new("CRC", "Colon Costaricien", "₡"),
        new("DOP", "Peso Dominicain", "RD$"),
        new("GTQ", "Quetzal Guatémaltèque", "Q"),
        new("HNL", "Lempira Hondurien", "L"),
        new("NIO", "Cordoba Nicaraguayen", "C$"),
        new("PAB", "Balboa Panaméen", "B/."),
        new("JMD", "Dollar Jamaïcain", "J$"),
        new("TTD", "Dollar de Trinité-et-Tobago", "TT$"),
        new("BSD", "Dollar Bahaméen", "B$"),
        new("BBD", "Dollar Barbadien", "Bds$")
    };

    /// <summary>
    /// Returns the backing list itself, not a copy. It is typed as read-only, so callers get
    /// indexing and Count but no Add or Remove.
    /// </summary>
    public static IReadOnlyList<CurrencyInfo> All => _all;

    /// <summary>
    /// Returns null for null, empty or whitespace input, and also when nothing matches. An exact
    /// code or symbol is tried first in list order, then a label prefix, and the first hit is returned.
    /// </summary>
    public static CurrencyInfo? FindByCodeOrSymbol(string? codeOrSymbol)
    {
        // Whitespace-only input is turned away before trimming. Otherwise the label pass would get
        // an empty string, which StartsWith treats as a prefix of every label.
        if (string.IsNullOrWhiteSpace(codeOrSymbol)) return null;
        // Trimming lets padded input still match exactly, and invariant upper-casing keeps the
        // cleaned text the same under any current culture. For example, " eur " becomes "EUR",
        // which matches the Euro entry by code in the first pass, so the label pass never runs.
        string clean = codeOrSymbol.Trim().ToUpperInvariant();
        // The label test is a prefix match, so it only runs when no code or symbol matches
        // exactly. For example, "D" falls back to the first entry whose label fits, in list order.
        return _all.FirstOrDefault(c => 
            c.Code.Equals(clean, StringComparison.OrdinalIgnoreCase) || 
            c.Symbol.Equals(clean, StringComparison.OrdinalIgnoreCase))
            ?? _all.FirstOrDefault(c =>
            c.DisplayLabel.StartsWith(clean, StringComparison.OrdinalIgnoreCase));
    }
}
