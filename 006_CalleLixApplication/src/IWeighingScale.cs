/*
 * Declares a weighing scale with a name, a simulator flag and a cancellable asynchronous weight
 * reading.
 */
using System.Threading;
using System.Threading.Tasks;

namespace CalleLix.Application
{
    public interface IWeighingScale
    {
        string Name { get; }
        bool IsSimulator { get; }
        Task<WeightReading> ReadAsync(CancellationToken ct);
    }
}
