/*
 * Declares the overview builder and the filter and sort enums used by product and sale lists, each
 * filter offering an All choice.
 */
namespace CalleLix.Application;

public interface IOverviewService
{
    Task<Overview> BuildAsync(SessionUser by);
}

public enum ProductStateFilter { Active, Passive, All }
public enum ProductStockFilter { All, Low, Out, InStock }   // Düşük: 0 < Stock <= LowStockThreshold
public enum ProductSort { Name, Price, Stock }
public enum SaleStatusFilter { All, Completed, Cancelled, Refunded }
public enum SaleSort { Date, Receipt, Total }
public enum PaymentFilter { All, Cash, Card, Account }
