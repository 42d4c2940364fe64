/*
 * Holds the single shared on-screen keyboard state and opens or toggles the keyboard on request.
 * Apply copies Enabled, Auto and Kind from the terminal settings. Register hooks a window-level
 * button command and touch-up handlers on TextBox and PasswordBox, which call ToggleAsync or
 * OpenAsync. Each request goes through Run: a static semaphore queues requests, the launcher call
 * runs on a new STA background thread, and any exception becomes a Failed result. Remember then
 * stores that result in Last and logs it.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using CalleLix.Application;
using Serilog;

namespace CalleLix.Desktop.Services;

/// <summary>
/// Ekran klavyesi açma komutu ve giriş kutularına dokununca otomatik açma.
/// </summary>
public sealed class OnScreenKeyboard : INotifyPropertyChanged
{
    private bool _enabled;
    private bool _auto;

    /// <summary>
    /// One launcher serves every request, but each call runs on a different STA thread, so Busy
    /// keeps these calls from overlapping.
    /// </summary>
    private readonly KeyboardLauncher _launcher = new(new WindowsKeyboardHost());

    public static OnScreenKeyboard Instance { get; } = new();
    /// <summary>
    /// Register binds this command on the Window class, and the command parameter is the element
    /// that should get focus back.
    /// </summary>
    public static RoutedCommand OpenCommand { get; } = new("EkranKlavyesiniAc", typeof(OnScreenKeyboard));

    public event PropertyChangedEventHandler? PropertyChanged;

    public bool Enabled
    {
        get => _enabled;
        // Raises PropertyChanged only when the value really changes, unlike Auto, which raises it
        // on every assignment.
        set { if (_enabled == value) return; _enabled = value; PropertyChanged?.Invoke(this, new(nameof(Enabled))); }
    }

    /// <summary>Giriş kutusuna dokununca otomatik aç.</summary>
    public bool Auto
    {
        get => _auto;
        set { _auto = value; PropertyChanged?.Invoke(this, new(nameof(Auto))); }
    }

    public KeyboardKind Kind { get; set; }

    /// <summary>Son girişimin sonucu.</summary>
    public KeyboardResult? Last { get; private set; }

    /// <summary>
    /// Empty when nothing has been tried yet or the last attempt succeeded.
    /// </summary>
    public string LastError => Last is { Ok: false } ? Last.Message : "";

    public bool IsOpen => _launcher.IsOpen;

    // Dokunma klavyesi COM'u STA iş parçacığında çalışır.
    private static Task<T> RunSta<T>(Func<T> f)
    {
        // Continuations run asynchronously, so the awaiting code is not resumed inline on the
        // short-lived STA thread that completes the task.
        var tcs = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        // A fresh thread for each call; IsBackground keeps a hung call from holding the process
        // open at exit.
        var t = new Thread(() =>
        {
            try { tcs.SetResult(f()); }
            catch (Exception ex) { tcs.SetException(ex); }
        })
        { IsBackground = true, Name = "EkranKlavyesi" };
        t.SetApartmentState(ApartmentState.STA);
        t.Start();
        return tcs.Task;
    }

    /// <summary>
    /// A count of 1 makes toggle and open requests wait their turn instead of overlapping.
    /// </summary>
    private static readonly SemaphoreSlim Busy = new(1, 1);

    private async Task<KeyboardResult> Run(Func<KeyboardLauncher, KeyboardResult> op)
    {
        await Busy.WaitAsync();
        try
        {
            var result = await RunSta(() =>
            {
                // Launcher exceptions are caught on the STA thread and turned into a Failed result
                // with a settings hint, so the returned task does not fault for them.
                try { return op(_launcher); }
                catch (Exception ex)
                {
                    Log.Warning(ex, "Ekran klavyesi");
                    return new KeyboardResult(KeyboardAction.Failed,
                        "",
                        "Ekran klavyesi bu bilgisayarda açılamadı. Windows Ayarlar > " +
                        "Erişilebilirlik > Klavye > \"Ekran klavyesi\" seçeneğinin " +
                        "kullanılabildiğini denetleyin; sorun sürerse CalleLix Ayarlar > " +
                        "Kasa bölümünde klavye türünü \"Klasik ekran klavyesi\" yapın.");
                }
            });
            // Last is written while the semaphore is still held, so results are recorded in the
            // order the requests ran.
            return Remember(result);
        }
        finally { Busy.Release(); }
    }

    public Task<KeyboardResult> ToggleAsync()
    {
        // Kind is read now, so a later Apply cannot change a request that is already queued.
        var kind = Kind;
        return Run(l => l.Toggle(kind));
    }

    public Task<KeyboardResult> OpenAsync()
    {
        var kind = Kind;
        return Run(l => l.Open(kind));
    }

    private KeyboardResult Remember(KeyboardResult r)
    {
        Last = r;
        if (r.Ok) Log.Information("Ekran klavyesi: {Action} ({Which})", r.Action, r.Which);
        else Log.Warning("Ekran klavyesi açılamadı: {Msg}", r.Message);
        return r;
    }

    public void Apply(TerminalConfig c)
    {
        Enabled = c.OnScreenKeyboard;
        Auto = c.OnScreenKeyboardAuto;
        Kind = KeyboardLauncher.ParseKind(c.OnScreenKeyboardKind);
    }

    public void Shutdown()
    {
        // Shutdown errors are logged and swallowed so the caller keeps running.
        try { _launcher.Shutdown(); }
        catch (Exception ex) { Log.Warning(ex, "Ekran klavyesi kapatılamadı"); }
    }

    /// <summary>Düğme komutu ve giriş kutularında otomatik açma. Uygulama hazır olunca çağrılır.</summary>
    public static void Register()
    {
        // Düğme: klavyeyi açar/kapatır, ardından odağı hedef giriş alanına geri verir.
        CommandManager.RegisterClassCommandBinding(typeof(Window),
            new CommandBinding(OpenCommand, async (sender, e) =>
            {
                // Marked handled first, so no other binding processes the same command.
                e.Handled = true;
                var target = e.Parameter as UIElement;
                // The target is focused before the toggle, so the keyboard opens for that field.
                target?.Focus();
                var r = await Instance.ToggleAsync();
                // On failure the message is shown and focus is not restored.
                if (!r.Ok)
                {
                    System.Windows.MessageBox.Show(r.Message, "Ekran klavyesi",
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                if (sender is not Window win || target is null) return;
                // Queued at Input priority: it reactivates the window if the keyboard left it
                // inactive, then gives the target both logical and keyboard focus.
                win.Dispatcher.BeginInvoke(DispatcherPriority.Input, () =>
                {
                    if (!win.IsActive) win.Activate();
                    target.Focus();
                    Keyboard.Focus(target);
                });
            }));

        // Giriş kutuları: otomatik açma etkinse dokununca klavye açılır.
        EventManager.RegisterClassHandler(typeof(System.Windows.Controls.TextBox), UIElement.TouchUpEvent,
            new EventHandler<TouchEventArgs>((s, te) =>
            {
                // Both the feature switch and auto-open must be on.
                if (!Instance.Enabled || !Instance.Auto) return;
                // Read-only text boxes do not open the keyboard; the PasswordBox handler below has
                // no such check.
                if (s is not System.Windows.Controls.TextBox tb || tb.IsReadOnly) return;
                // Fire-and-forget: the outcome only reaches Last and the log, and no message box
                // is shown.
                _ = Instance.OpenAsync();
            }));
        EventManager.RegisterClassHandler(typeof(System.Windows.Controls.PasswordBox), UIElement.TouchUpEvent,
            new EventHandler<TouchEventArgs>((s, te) =>
            {
                if (!Instance.Enabled || !Instance.Auto) return;
                _ = Instance.OpenAsync();
            }));
    }
}
