/*
 * Declares the shared enums for products, sales, payments, stock, users, sync, licensing, cash,
 * kitchen and tables. It also holds string-constant classes for kiosk modes, order sources and
 * order statuses.
 */
namespace BravoLia.Core;

/// <summary>
/// Members are numbered explicitly from 1, so default(ProductType), which is 0, is not a named
/// member.
/// </summary>
public enum ProductType
{
    Simple = 1,
    RawMaterial = 2,
    Composite = 3,
    Service = 4,
    Pack = 5
}

/// <summary>
/// Like the other enums below without explicit values, members are numbered from 0 in the order
/// they are declared. Inserting or reordering members changes the numbers of the members after
/// them, and the first member, here COMPLETED, is the default value.
/// </summary>
public enum SaleStatus
{
    COMPLETED,
    SUSPENDED,
    CANCELLED,
    REFUNDED
}

public enum PaymentMethodType
{
    CASH,
    CARD,
    CHECK,
    VOUCHER,
    CREDIT,
    TRANSFER,
    MIXED
}

public enum StockMovementType
{
    PURCHASE,
    SALE,
    RETURN,
    TRANSFER_IN,
    TRANSFER_OUT,
    ADJUSTMENT,
    LOSS,
    WASTE,
    PRODUCTION,
    INITIAL
}

public enum UserRole
{
    SUPER_ADMIN,
    MANAGER,
    CASHIER,
    WAITER,
    CHEF
}

public enum SyncStatus
{
    PENDING,
    PROCESSING,
    SYNCED,
    FAILED,
    CONFLICT
}

public enum SyncOperation
{
    CREATE,
    UPDATE,
    DELETE
}

public enum LicenseStatus
{
    ACTIVE,
    EXPIRED,
    TRIAL,
    REVOKED,
    GRACE_PERIOD
}

public enum CashSessionStatus
{
    OPEN,
    CLOSING,
    CLOSED,
    FORCED_CLOSED,
    CANCELLED
}

public enum ExpenseStatus
{
    PENDING,
    APPROVED,
    REJECTED,
    PAID,
    CANCELLED
}

public enum CashMovementType
{
    SALE,
    REFUND,
    EXPENSE,
    DEPOSIT,
    WITHDRAWAL,
    OPENING_FLOAT,
    CASH_ADJUSTMENT,
    BANK_DEPOSIT,
    OTHER
}

public enum CashMovementDirection
{
    IN,
    OUT
}

public enum BankDepositStatus
{
    VALIDATED,
    CANCELLED
}

public enum ApprovalStatus
{
    PENDING,
    APPROVED,
    REJECTED
}

public enum KitchenStation
{
    CUISINE,
    GRILL,
    PIZZA,
    BAR,
    DESSERT
}

public enum KdsStatus
{
    NEW,
    ACCEPTED,
    PREPARING,
    READY,
    SERVED,
    CANCELLED
}

/// <summary>
/// The constant names differ from their values: ORDER_AND_PAY holds "DIRECT_PAY" and ORDER_ONLY
/// holds "CASHIER". Any text compared against these must therefore carry the values, not the names.
/// </summary>
public static class KioskOperationMode
{
    public const string ORDER_AND_PAY = "DIRECT_PAY";
    public const string ORDER_ONLY = "CASHIER";
}

public static class OrderSourceType
{
    public const string KIOSK = "KIOSK";
    public const string POS = "POS";
    public const string WAITER = "WAITER";
    public const string TABLE = "TABLE";
    public const string WEB = "WEB";
    public const string MOBILE = "MOBILE";
    public const string ADMIN = "ADMIN";
}

public static class OrderSystemStatus
{
    public const string DRAFT = "DRAFT";
    public const string PENDING_PAYMENT = "PENDING_PAYMENT";
    public const string PAID = "PAID";
    public const string CONFIRMED = "CONFIRMED";
    public const string SENT_TO_KITCHEN = "SENT_TO_KITCHEN";
    public const string IN_PREPARATION = "IN_PREPARATION";
    public const string READY = "READY";
    public const string SERVED = "SERVED";
    public const string COMPLETED = "COMPLETED";
    public const string CANCELLED = "CANCELLED";
    public const string REFUNDED = "REFUNDED";
}

/// <summary>
/// The member names contain accented letters, which C# allows in identifiers, and ToString returns
/// them as written, for example "OCCUPÉE".
/// </summary>
public enum RestaurantTableStatus
{
    LIBRE,
    OCCUPÉE,
    RÉSERVÉE,
    EN_ATTENTE,
    À_SERVIR,
    À_PAYER
}
