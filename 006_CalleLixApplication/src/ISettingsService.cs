/*
 * Declares loading and saving PosSettings and counting open fiscal transactions.
 */
namespace CalleLix.Application;

public interface ISettingsService
{
    Task<PosSettings> GetAsync();
    Task SaveAsync(PosSettings s, Guid? userId);
    Task<int> CountOpenFiscalTransactionsAsync();
}
