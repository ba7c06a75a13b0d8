/*
 * Defines business sector codes and report category codes as string constants. Both are plain
 * strings, so nothing limits a field holding them to the listed values.
 */
namespace BravoLia.Core.Models;

/// <summary>
/// Each value equals its constant name, QUICAILLERIE_BRICOLAGE included, so a sector code written
/// as text must match that spelling exactly.
/// </summary>
public static class BusinessSectorCode
{
    public const string RESTAURANT_FAST_FOOD = "RESTAURANT_FAST_FOOD";
    public const string RESTAURANT_TABLE = "RESTAURANT_TABLE";
    public const string CAFE_SALON_THE = "CAFE_SALON_THE";
    public const string SUPERETTE_ALIMENTATION = "SUPERETTE_ALIMENTATION";
    public const string BOUTIQUE_PRET_A_PORTER = "BOUTIQUE_PRET_A_PORTER";
    public const string PHARMACIE_PARAPHARMACIE = "PHARMACIE_PARAPHARMACIE";
    public const string BOULANGERIE_PATISSERIE = "BOULANGERIE_PATISSERIE";
    public const string PARFUMERIE_BEAUTE = "PARFUMERIE_BEAUTE";
    public const string SERVICES_REPARATION = "SERVICES_REPARATION";
    public const string SALON_COIFFURE_BEAUTE = "SALON_COIFFURE_BEAUTE";
    public const string COMMERCE_GROS_DISTRIBUTION = "COMMERCE_GROS_DISTRIBUTION";
    public const string HOTEL_HEBERGEMENT = "HOTEL_HEBERGEMENT";
    public const string FLEURISTE_JARDINERIE = "FLEURISTE_JARDINERIE";
    public const string QUICAILLERIE_BRICOLAGE = "QUICAILLERIE_BRICOLAGE";
    public const string PRESTATAIRE_SERVICES_B2B = "PRESTATAIRE_SERVICES_B2B";
}
/// <summary>
/// Unlike the sector codes, the names here are PascalCase and the values upper case. For example,
/// StockPmp holds "STOCK_PMP" and Tpe holds "TPE", so text from elsewhere must be compared with the
/// value, not the name.
/// </summary>
public static class UniversalReportCategory
{
    public const string Sales = "SALES";
    public const string Products = "PRODUCTS";
    public const string StockPmp = "STOCK_PMP";
    public const string Purchases = "PURCHASES";
    public const string Suppliers = "SUPPLIERS";
    public const string Customers = "CUSTOMERS";
    public const string Users = "USERS";
    public const string Cash = "CASH";
    public const string Loyalty = "LOYALTY";
    public const string Fabrication = "FABRICATION";
    public const string Packs = "PACKS";
    public const string Custom = "CUSTOM";
    public const string Tpe = "TPE";
}
