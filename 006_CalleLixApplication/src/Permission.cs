/*
 * Lists the actions access can be granted for, from selling and discounts to backups, drawer
 * opening and service cases, one enum value each.
 */
namespace CalleLix.Application;

public enum Permission
{
    Sell,
    Discount,
    ChangePrice,
    CancelSale,
    Refund,
    StockChange,
    ViewReports,
    DeviceSettings,
    UserManagement,
    AccountManage,
    AccountSale,
    AccountCollect,
    AccountAdjust,
    ShiftClose,
    LicenseSettings,
    Backup,
    SerialManage,
    CashMove,
    DayClose,
    TakeOverCart,
    ViewAudit,
    OpenDrawer,
    SellWithoutStock,
    TradeDocs,
    Finance,
    ServiceCases
}
