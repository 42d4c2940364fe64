/*
 * Lets only one process run per data directory and lets later launches reach it. The first
 * instance creates a session-local named mutex and two auto-reset events, all named from Key, then
 * calls Listen to wait on them. A later launch calls SignalShow or SignalQuit to set those events.
 * Dispose cancels the listener before it releases and closes the handles.
 */
using System.Security.Cryptography;
using System.Text;

namespace CalleLix.Desktop.Services;

/// <summary>
/// Uygulamanın aynı anda iki kez açılmasını önler ve pencereyi arka plandan
/// yeniden açar.
///
/// Anahtar veri dizinidir: aynı dizini kullanan sürümler aynı değeri alır.
/// </summary>
public sealed class SingleInstance : IDisposable
{
    private readonly Mutex _mutex;
    private readonly EventWaitHandle _show;
    private readonly EventWaitHandle _quit;

    public bool IsFirst { get; }

    /// <summary>
    /// Lower-casing the directory first gives paths that differ only in letter case the same key;
    /// only the first 16 hex characters of the SHA-256 digest are kept.
    /// </summary>
    private static string Key =>
        "CalleLix-" + Convert.ToHexString(
            SHA256.HashData(Encoding.UTF8.GetBytes(AppPaths.DataDir.ToLowerInvariant()))).Substring(0, 16);

    private readonly CancellationTokenSource _cts = new();

    public SingleInstance()
    {
        // initiallyOwned is true, so first is true only when this call created the mutex and this
        // thread owns it; otherwise the existing mutex is opened without ownership.
        _mutex = new Mutex(true, @"Local\" + Key, out bool first);
        IsFirst = first;
        _show = new EventWaitHandle(false, EventResetMode.AutoReset, @"Local\" + Key + "-show");
        _quit = new EventWaitHandle(false, EventResetMode.AutoReset, @"Local\" + Key + "-quit");
    }

    /// <summary>Çalışan sürece pencereyi göster sinyali verir.</summary>
    public static void SignalShow()
    {
        try
        {
            // OpenExisting throws when no running instance has created the event, so with nothing
            // running the signal is dropped without notice.
            using var h = EventWaitHandle.OpenExisting(@"Local\" + Key + "-show");
            h.Set();
        }
        catch { }
    }

    /// <summary>Çalışan sürece gerçekten çıkması sinyali verir.</summary>
    public static void SignalQuit()
    {
        try
        {
            using var h = EventWaitHandle.OpenExisting(@"Local\" + Key + "-quit");
            h.Set();
        }
        catch { }
    }

    public void Listen(Action onShow, Action onQuit)
    {
        new Thread(() =>
        {
            var handles = new WaitHandle[] { _show, _quit, _cts.Token.WaitHandle };
            while (true)
            {
                // WaitAny returns the index of the signalled handle: 0 is show, 1 is quit, and 2
                // means Dispose cancelled the token; callbacks run on this background thread, not
                // the UI thread.
                int i = WaitHandle.WaitAny(handles);
                if (i == 0) onShow();
                else if (i is 1) onQuit();
                else break;                            // dispose: çık
            }
        }) { IsBackground = true, Name = "CalleLix.SingleInstance" }.Start();
    }

    public void Dispose()
    {
        _cts.Cancel();
        if (IsFirst)
        {
            try { _mutex.ReleaseMutex(); } catch { }
        }
        _mutex.Dispose();
        _show.Dispose();
        _quit.Dispose();
        _cts.Dispose();
    }
}
