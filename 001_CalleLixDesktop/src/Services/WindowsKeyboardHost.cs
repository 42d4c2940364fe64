/*
 * Shows and hides Windows on-screen keyboards through two providers. The touch keyboard is toggled
 * over a COM interface and detected by looking for its windows. The classic keyboard is osk.exe,
 * started as a process and found by window class. The osk process this instance started or adopted
 * is kept in _ownedOsk, and only that process is closed later. Waits are blocking polls on the
 * calling thread, and the public methods log failures and return false or do nothing instead of
 * throwing.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using Serilog;
using CalleLix.Application;

namespace CalleLix.Desktop.Services;

/// <summary>
/// Windows ekran klavyesi: iki sağlayıcı.
/// Dokunmatik: COM ITipInvocation.Toggle(GetDesktopWindow()); klasik: osk.exe.
/// </summary>
public sealed class WindowsKeyboardHost : IKeyboardHost
{
    /// <summary>Toggle sonrası dokunmatik klavyenin görünmesi için beklenen süre (ms).</summary>
    public int TouchWaitMs { get; set; } = 1000;

    /// <summary>osk.exe başlatıldıktan sonra penceresinin görünmesi için beklenen süre (ms).</summary>
    public int ClassicWaitMs { get; set; } = 8000;

    /// <summary>
    /// Set by TryStartClassic. TrackedOwns and CloseOwnedClassic dispose it and clear it once the
    /// process has exited or been closed.
    /// </summary>
    private System.Diagnostics.Process? _ownedOsk;
    /// <summary>
    /// TabTip.exe under the common program files folder. If it is missing, TryShowTouch fails
    /// without trying COM.
    /// </summary>
    private static string TabTipPath => System.IO.Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonProgramFiles),
        "microsoft shared", "ink", "TabTip.exe");

    private static string OskPath => System.IO.Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.System), "osk.exe");

    // ---- Dokunmatik (COM Toggle) -------------------------------------------

    [ComImport, Guid("37c994e7-432b-4834-a2f7-dce1f13b834b"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface ITipInvocation { void Toggle(IntPtr hwnd); }

    [DllImport("user32.dll")] private static extern IntPtr GetDesktopWindow();
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr FindWindow(string? cls, string? name);
    [DllImport("user32.dll")] private static extern bool IsWindowVisible(IntPtr h);
    [DllImport("user32.dll")] private static extern int GetWindowLong(IntPtr h, int i);
    [StructLayout(LayoutKind.Sequential)] private struct RECT { public int L, T, R, B; }
    [DllImport("user32.dll")] private static extern bool GetWindowRect(IntPtr h, out RECT r);
    [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(IntPtr h, out uint pid);
    private delegate bool EnumProc(IntPtr h, IntPtr l);
    [DllImport("user32.dll")] private static extern bool EnumWindows(EnumProc f, IntPtr l);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetClassName(IntPtr h, System.Text.StringBuilder s, int n);
    [DllImport("user32.dll")] private static extern bool ShowWindow(IntPtr h, int cmd);
    [DllImport("user32.dll")] private static extern bool PostMessage(IntPtr h, uint msg, IntPtr w, IntPtr l);
    /// <summary>
    /// GWL_STYLE reads the window style bits. WS_DISABLED set there means the window takes no
    /// input.
    /// </summary>
    private const int GWL_STYLE = -16, WS_DISABLED = 0x08000000;
    [DllImport("dwmapi.dll")]
    private static extern int DwmGetWindowAttribute(IntPtr h, int attr, out int v, int size);
    /// <summary>
    /// Used by Shown. If the DWM query fails, the window counts as shown on its visible flag alone.
    /// </summary>
    private const int DWMWA_CLOAKED = 14;
    private const int SW_SHOWNOACTIVATE = 4;
    private const uint WM_CLOSE = 0x0010;

    /// <summary>Bir pencere gerçekten gösteriliyor mu — görünür bayrağı taşıyıp DWM
    /// tarafından gizlenmiş (cloaked) pencereler gösterilmiyor sayılır.</summary>
    private static bool Shown(IntPtr h)
        => IsWindowVisible(h) &&
           (DwmGetWindowAttribute(h, DWMWA_CLOAKED, out int cloak, sizeof(int)) != 0 || cloak == 0);

    private static string ClassOf(IntPtr h)
    {
        // Class names longer than 255 characters are cut off. The names compared here are far
        // shorter.
        var sb = new System.Text.StringBuilder(256);
        GetClassName(h, sb, sb.Capacity);
        return sb.ToString();
    }

    private static System.Collections.Generic.List<IntPtr> WindowsOf(uint pid)
    {
        var list = new System.Collections.Generic.List<IntPtr>();
        // The callback always returns true, so every top-level window is visited. Only windows
        // whose owner process id matches are kept.
        EnumWindows((h, _) =>
        {
            GetWindowThreadProcessId(h, out var p);
            if (p == pid) list.Add(h);
            return true;
        }, IntPtr.Zero);
        return list;
    }

    /// <summary>Dokunmatik klavye açık mı: iki belirti.
    /// (a) IPTip_Main_Window gösteriliyor ve etkin.
    /// (b) TextInputHost sürecinin yeterince büyük, gösterilen bir CoreWindow'u var.</summary>
    public bool TouchVisible()
    {
        // (a) Klasik TabTip kök penceresi.
        var tabTipRoot = FindWindow("IPTip_Main_Window", null);
        // A TabTip root window that is shown but disabled counts as closed.
        if (tabTipRoot != IntPtr.Zero && Shown(tabTipRoot) && (GetWindowLong(tabTipRoot, GWL_STYLE) & WS_DISABLED) == 0)
            return true;

        // (b) TextInputHost panosu: tam boyutlu, gösterilen CoreWindow.
        foreach (var p in Process.GetProcessesByName("TextInputHost"))
            using (p)
                foreach (var hwnd in WindowsOf((uint)p.Id))
                    if (ClassOf(hwnd) == "Windows.UI.Core.CoreWindow" &&
                        Shown(hwnd) && GetWindowRect(hwnd, out var rect) &&
                        rect.B - rect.T > 50 && rect.R - rect.L > 200)
                        return true;
        // The size check ignores small CoreWindows of TextInputHost. E.g. a 1920×300 window
        // passes, while a 150×40 one fails both limits.
        return false;
    }

    /// <summary>Dokunmatik klavyeyi Toggle ile açar; sağlayıcı kurulu değilse ya da
    /// pencere görünmezse false (politika klasiğe düşürür).</summary>
    public bool TryShowTouch()
    {
        if (!System.IO.File.Exists(TabTipPath)) return false;
        try
        {
            if (!InvokeToggle())
            {
                // TabTip süreci yokken Toggle başarısız: süreci başlat, bekle, yeniden dene.
                var si = new ProcessStartInfo(TabTipPath) { UseShellExecute = true };
                // The started process object is released at once. The retry loop finds TabTip by
                // name instead.
                Process.Start(si)?.Dispose();
                var sw = Stopwatch.StartNew();
                bool opened = false;
                // Retries every 120 ms for about 1.5 s. After 400 ms it stops early if no TabTip
                // process exists at all.
                while (!opened && sw.ElapsedMilliseconds < 1500)
                {
                    System.Threading.Thread.Sleep(120);
                    opened = InvokeToggle();
                    // Süreç hiç doğmadıysa (başlatma reddi) beklemeyi uzatma.
                    if (!opened && sw.ElapsedMilliseconds > 400 &&
                        System.Diagnostics.Process.GetProcessesByName("TabTip").Length == 0)
                        break;
                }
                if (!opened)
                {
                    Log.Information("Dokunmatik klavye: TabTip COM arayüzü kullanılamıyor");
                    // Even without COM, a touch keyboard that appears on its own within 300 ms
                    // still counts as success.
                    return WaitFor(TouchVisible, 300);
                }
            }
            // The keyboard appears some time after the toggle, so this polls every 60 ms for up to
            // TouchWaitMs (1000 by default).
            if (WaitFor(TouchVisible, TouchWaitMs))
                return true;
            Log.Information("Dokunmatik klavye: istek gönderildi ama pencere görünmedi (fiziksel klavye bağlı olabilir)");
            return false;
        }
        catch (Exception ex) { Log.Warning(ex, "Dokunmatik klavye açılamadı"); return false; }
    }

    public void HideTouch()
    {
        // Toggle only flips the state, so it is sent only while the keyboard is detected as open.
        // Otherwise it would open the keyboard.
        try { if (TouchVisible()) InvokeToggle(); }
        catch (Exception ex) { Log.Warning(ex, "Dokunmatik klavye kapatılamadı"); }
    }

    private static bool InvokeToggle()
    {
        // Looks up the COM class by CLSID. A null type returns false without an exception.
        var t = Type.GetTypeFromCLSID(new Guid("4ce576fa-83dc-4F88-951c-9d0782b4e376"));
        if (t is null) return false;
        object? instance = null;
        // True means only that Toggle returned. Callers check separately whether a window
        // appeared. COM errors other than the class-not-registered code reach the callers' catch
        // blocks.
        try { instance = Activator.CreateInstance(t); ((ITipInvocation)instance!).Toggle(GetDesktopWindow()); return true; }
        // REGDB_E_CLASSNOTREG: sağlayıcı kullanılamıyor.
        catch (System.Runtime.InteropServices.COMException cex) when (cex.HResult == unchecked((int)0x80040154))
        { return false; }
        finally { if (instance is not null) System.Runtime.InteropServices.Marshal.ReleaseComObject(instance); }
    }

    // ---- Klasik (osk.exe) ---------------------------------------------------

    /// <summary>Görünür OSKMainClass penceresi; yoksa IntPtr.Zero.</summary>
    private static IntPtr OskWindow()
    {
        // Enumeration stops at the first visible OSKMainClass window in z-order, so only one
        // handle is ever returned.
        var found = IntPtr.Zero;
        EnumWindows((h, _) =>
        {
            if (!IsWindowVisible(h)) return true;
            if (ClassOf(h) == "OSKMainClass") { found = h; return false; }
            return true;
        }, IntPtr.Zero);
        return found;
    }

    public bool ClassicVisible() => OskWindow() != IntPtr.Zero;
    /// <summary>
    /// True only while the tracked process is alive and the visible osk window belongs to it.
    /// </summary>
    public bool ClassicOwned() => _ownedOsk is not null && TrackedOwns();

    /// <summary>Görünen osk penceresi bizim izlediğimiz süreçe mi ait (pid eşleme).
    /// Süreç sonlanmışsa izleme bırakılır.</summary>
    private bool TrackedOwns()
    {
        var owned = _ownedOsk;
        if (owned is null) return false;
        try
        {
            // Refresh clears cached state so HasExited is current. An exited process is disposed
            // and forgotten.
            owned.Refresh();
            if (owned.HasExited) { owned.Dispose(); _ownedOsk = null; return false; }
        }
        catch { return false; }

        var h = OskWindow();
        if (h == IntPtr.Zero) return false;
        // Matching the pid tells the tracked osk apart from one started elsewhere.
        GetWindowThreadProcessId(h, out var pid);
        return pid == (uint)owned.Id;
    }

    /// <summary>true = klasik etkin (başlatıldı ya da penceresi gecikmeli açılıyor).</summary>
    public bool TryStartClassic()
    {
        if (!System.IO.File.Exists(OskPath)) return false;
        try
        {
            var proc = Process.Start(new ProcessStartInfo(OskPath) { UseShellExecute = true });
            // Polls every 60 ms for up to ClassicWaitMs (8000 by default) for a visible
            // OSKMainClass window.
            if (!WaitFor(ClassicVisible, ClassicWaitMs))
            {
                // Pencere süre içinde görünmedi: süreç hâlâ yaşıyorsa onu sahiplen.
                try { proc?.Refresh(); } catch { /* ölmüş */ }
                // A live process with no window yet is still adopted, so its late window can be
                // closed afterwards.
                if (proc is not null && !proc.HasExited)
                {
                    Log.Information("osk.exe başlatıldı, penceresi gecikmeli açılıyor");
                    _ownedOsk = proc;
                    return true;
                }
                Log.Warning("osk.exe başlatıldı ama penceresi görünmedi");
                proc?.Dispose();
                return false;
            }
            // Ownership follows the process that owns the visible window, even if it is not the
            // one just started. If that process cannot be opened, nothing is tracked but the call
            // still succeeds.
            GetWindowThreadProcessId(OskWindow(), out var pid);
            proc?.Dispose();
            try { _ownedOsk = Process.GetProcessById((int)pid); } catch { _ownedOsk = null; }
            return true;
        }
        catch (Exception ex) { Log.Warning(ex, "osk.exe başlatılamadı"); return false; }
    }

    /// <summary>Klasik klavye penceresini odağı çalmadan öne getirir.</summary>
    public void BringClassicToFront()
    {
        // SW_SHOWNOACTIVATE shows the window without moving keyboard focus away from the current
        // control.
        var h = OskWindow();
        if (h != IntPtr.Zero)
            ShowWindow(h, SW_SHOWNOACTIVATE /*odağı çalmadan öne getir*/);
    }

    /// <summary>Yalnız bizim başlattığımız/sahiplendiğimiz osk sürecini kapatır.</summary>
    public void CloseOwnedClassic()
    {
        if (_ownedOsk is null) return;
        try
        {
            _ownedOsk.Refresh();
            // An exited process needs no closing. The finally block still disposes it and clears
            // the field.
            if (_ownedOsk.HasExited) return;

            // Pencere bizim sürecimizinse WM_CLOSE, değilse CloseMainWindow.
            var h = OskWindow();
            GetWindowThreadProcessId(h, out var pid);
            // A visible window owned by the tracked process gets WM_CLOSE posted to it. Otherwise
            // the process is asked to close its main window.
            if (h != IntPtr.Zero && pid == (uint)_ownedOsk.Id)
                PostMessage(h, WM_CLOSE, IntPtr.Zero, IntPtr.Zero);
            else
                _ownedOsk.CloseMainWindow();

            // Waits up to 2 s for exit and logs on timeout. Either way, the process is forgotten
            // in the finally block.
            if (!_ownedOsk.WaitForExit(2000))
                Log.Warning("Ekran klavyesi kapanmadı (osk.exe)");
        }
        catch (Exception ex) { Log.Warning(ex, "Ekran klavyesi kapatılamadı"); }
        finally { _ownedOsk?.Dispose(); _ownedOsk = null; }
    }

    // ---- yardımcı ------------------------------------------------------------

    private static bool WaitFor(Func<bool> cond, int ms)
    {
        // The condition is checked before the first sleep, so a condition that is already true
        // returns at once, and ms 0 means one check. The calling thread is blocked, sleeping 60 ms
        // between checks; e.g. ms 300 gives about six checks.
        var sw = Stopwatch.StartNew();
        while (true)
        {
            if (cond()) return true;
            if (sw.ElapsedMilliseconds >= ms) return false;
            System.Threading.Thread.Sleep(60);
        }
    }
}
