/*
 * Names the entity kinds as string constants, each value being its constant name in upper snake
 * case, for example SaleCancel is "SALE_CANCEL" and ReportZ is "REPORT_Z". Because they are const
 * fields, their text is compiled into each caller. Renaming a constant keeps the value, while
 * editing a string changes what it equals and means rebuilding the callers.
 */
namespace BravoLia.Core.Models;

public static class SyncEntityTypes
{
    public const string Sale = "SALE";
    public const string SaleCancel = "SALE_CANCEL";
    public const string SaleReturn = "SALE_RETURN";
    public const string Document = "DOCUMENT";
    public const string RestoOrder = "RESTO_ORDER";
    public const string KitchenItem = "KITCHEN_ITEM";
    public const string OnlineOrderStatus = "ONLINE_ORDER_STATUS";
    public const string StockMovement = "STOCK_MOVEMENT";
    public const string StockAdjustment = "STOCK_ADJUSTMENT";
    public const string InventoryCount = "INVENTORY_COUNT";
    public const string Purchase = "PURCHASE";
    public const string SupplierPayment = "SUPPLIER_PAYMENT";
    public const string CashSession = "CASH_SESSION";
    public const string Expense = "EXPENSE";
    public const string BankDeposit = "BANK_DEPOSIT";
    public const string ReportZ = "REPORT_Z";
    public const string Customer = "CUSTOMER";
    public const string LoyaltyCard = "LOYALTY_CARD";
    public const string Supplier = "SUPPLIER";
    public const string Product = "PRODUCT";
    public const string Category = "CATEGORY";
    public const string Pack = "PACK";
    public const string AuditLog = "AUDIT_LOG";
}
