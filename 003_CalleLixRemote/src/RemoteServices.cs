/*
 * Lists the service interfaces the remote layer exposes and builds a client-side proxy for any one
 * of them. It closes the generic RemoteProxy over the given interface, calls that type's static
 * Create method with the RemoteClient, and returns the result typed as object, so callers cast it
 * to the interface they passed in.
 */
using CalleLix.Application;

namespace CalleLix.Remote;

/// <summary>
/// Uzak çağrıya açık servis arayüzleri ve bunlar için uzak çağrı proxy’si üretimi.
/// </summary>
public static class RemoteServices
{
    /// <summary>
    /// A fixed set of 36 interfaces. CreateProxy does not consult this list, so it will build a
    /// proxy for any interface passed to it.
    /// </summary>
    public static readonly IReadOnlyList<Type> Types =
    [
        typeof(ISettingsService), typeof(IAuthService), typeof(ICatalogService),
        typeof(IStandardCheckoutService), typeof(ISalesService), typeof(IShiftService), typeof(IStaffService),
        typeof(ITerminalService), typeof(IAccountService), typeof(ISerialService), typeof(IReportCatalog),
        typeof(IDayEndService), typeof(IHeldCartService), typeof(IShiftManagement), typeof(IRefundService),
        typeof(IReportService), typeof(IOverviewService), typeof(IAuditService), typeof(ICategoryService),
        typeof(IPrintService), typeof(IBackupService), typeof(IDrawerLog), typeof(ICampaignService),
        typeof(IMerkezAdminService), typeof(IBranchService), typeof(IStockTransferService), typeof(ITradeService),
        typeof(IFinanceService), typeof(ISerialTraceService), typeof(IServiceCaseService), typeof(ILabelService),
        typeof(IVariantService), typeof(IBundleService), typeof(ILotService), typeof(ICustomerPriceService),
        typeof(ICustomFieldService),
    ];

    /// <summary>Verilen servis arayüzü için uzak çağrı proxy’si üretir.</summary>
    public static object CreateProxy(Type iface, RemoteClient client)
        => typeof(RemoteProxy<>).MakeGenericType(iface).GetMethod("Create")!.Invoke(null, [client])!;
}
