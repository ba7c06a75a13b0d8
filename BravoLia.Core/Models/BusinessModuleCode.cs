/*
 * Defines the business module codes as string constants whose values equal their names, for
 * example POS_KIOSK_BORNE is "POS_KIOSK_BORNE". Since they are const fields, they are compiled
 * into callers. Renaming a constant keeps its value, but editing the string changes what it
 * equals.
 */
namespace BravoLia.Core.Models;

public static class BusinessModuleCode
{
    public const string POS_RETAIL = "POS_RETAIL";
    public const string POS_RESTAURANT_TABLES = "POS_RESTAURANT_TABLES";
    public const string POS_KIOSK_BORNE = "POS_KIOSK_BORNE";
    public const string KDS_KITCHEN_DISPLAY = "KDS_KITCHEN_DISPLAY";
    public const string CUSTOMER_DISPLAY = "CUSTOMER_DISPLAY";
    public const string COMMERCIAL_DOCUMENTS = "COMMERCIAL_DOCUMENTS";
    public const string CREDIT_MANAGEMENT = "CREDIT_MANAGEMENT";
    public const string LOYALTY_PROGRAM = "LOYALTY_PROGRAM";
    public const string INVENTORY_STOCK = "INVENTORY_STOCK";
    public const string BARCODE_SCALE = "BARCODE_SCALE";
    public const string ACCOUNTING_INTEGRATION = "ACCOUNTING_INTEGRATION";
    public const string SAV_REPAIRS = "SAV_REPAIRS";
    public const string MULTI_STORE_GROUPS = "MULTI_STORE_GROUPS";
    public const string WAITERS_MANAGEMENT = "WAITERS_MANAGEMENT";
}
