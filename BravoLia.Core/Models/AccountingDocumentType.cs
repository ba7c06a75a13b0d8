/*
 * Holds string codes for accounting document kinds and for journals. Each document kind equals its
 * name, while each journal code is a two-letter value, for example VENTES is "VT".
 */
namespace BravoLia.Core.Models;

public static class AccountingDocumentType
{
    public const string INVOICE = "INVOICE";
    public const string CREDIT_NOTE = "CREDIT_NOTE";
    public const string PAYMENT = "PAYMENT";
    public const string POS_SALE = "POS_SALE";
    public const string WITHHOLDING_TAX = "WITHHOLDING_TAX";
    public const string PURCHASE = "PURCHASE";
}

public static class AccountingJournalCode
{
    public const string VENTES = "VT";
    public const string ACHATS = "AC";
    public const string CAISSE = "CA";
    public const string BANQUE = "BQ";
    public const string OPERATIONS_DIVERSES = "OD";
}
