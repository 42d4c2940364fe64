/*
 * Stands in for a scale line in memory: each write hands its bytes synchronously to the responder
 * and queues the reply, and reads drain that queue. A TaskCompletionSource that is replaced on
 * every reply wakes waiting readers; one lock guards the queue and the signal swap together.
 */
namespace CalleLix.Hardware.Scale;

/// <summary>
/// Donanımsız hat: yazılan her bayt dizisi yanıtlayıcıya verilir, yanıtı okunacak baytlara eklenir.
/// Yanıtlayıcı null/boş dönerse okuma, çağıranın CancellationToken'ı iptal edene kadar bekler.
/// </summary>
public sealed class LoopbackTransport(Func<byte[], byte[]?> responder) : IScaleTransport
{
    private readonly object _lock = new();
    private readonly Queue<byte> _in = new();
    /// <summary>
    /// RunContinuationsAsynchronously keeps a woken reader from continuing on the writer's thread
    /// while the writer still holds the lock.
    /// </summary>
    private TaskCompletionSource _arrived = new(TaskCreationOptions.RunContinuationsAsynchronously);

    public string Describe => "Uygulama içi hat";
    public bool IsOpen { get; private set; }

    public Task OpenAsync(CancellationToken ct)
    {
        IsOpen = true;
        return Task.CompletedTask;
    }

    public Task WriteAsync(byte[] data, CancellationToken ct)
    {
        if (!IsOpen) throw new InvalidOperationException("Hat açık değil.");
        var reply = responder(data);
        if (reply is { Length: > 0 })
        {
            lock (_lock)
            {
                foreach (var b in reply) _in.Enqueue(b);
                var done = _arrived;
                // The signal is swapped before it is completed, so later readers wait on the new
                // one; a woken reader loops back and rechecks the queue.
                _arrived = new(TaskCreationOptions.RunContinuationsAsynchronously);
                done.TrySetResult();
            }
        }
        return Task.CompletedTask;
    }

    public async Task<int> ReadAsync(byte[] buffer, CancellationToken ct)
    {
        while (true)
        {
            Task wait;
            lock (_lock)
            {
                if (_in.Count > 0)
                {
                    int n = 0;
                    while (n < buffer.Length && _in.Count > 0) buffer[n++] = _in.Dequeue();
                    return n;
                }
                wait = _arrived.Task;
            }
            await wait.WaitAsync(ct);
        }
    }

    public void DiscardInput()
    {
        lock (_lock) _in.Clear();
    }

    public void Close()
    {
        // Unread bytes are dropped, so a reopened line starts empty.
        IsOpen = false;
        DiscardInput();
    }

    public ValueTask DisposeAsync()
    {
        Close();
        return ValueTask.CompletedTask;
    }
}
