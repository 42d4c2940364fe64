/*
 * Keeps the login screen's keyboard focus and input in step with its LoginViewModel. Hook tracks
 * the current DataContext and subscribes Refocus to the view model's InputReset event. In PIN
 * mode, digits, Backspace and Enter typed anywhere in the control go to the view model's commands.
 * The password box pushes its text back through OnPw.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using CalleLix.Desktop.ViewModels;

namespace CalleLix.Desktop.Views;

public partial class LoginView : UserControl
{
    private LoginViewModel? _vm;

    public LoginView()
    {
        InitializeComponent();
        Loaded += (_, _) => { Hook(); Refocus(); };
        // Unsubscribes on unload so a discarded view is not refocused by a view model that
        // outlives it.
        Unloaded += (_, _) => { if (_vm is not null) _vm.InputReset -= Refocus; _vm = null; };
        DataContextChanged += (_, _) => Hook();

        // PIN modunda rakam/Backspace/Enter doğrudan klavyeden alınır.
        PreviewTextInput += (_, e) =>
        {
            if (_vm is null || !_vm.UsePin) return;
            foreach (var ch in e.Text)
                if (char.IsAsciiDigit(ch)) _vm.DigitCommand.Execute(ch.ToString());
            // In PIN mode all text input is swallowed, so non-digit characters are dropped rather
            // than reaching any child control.
            e.Handled = true;
        };
        PreviewKeyDown += (_, e) =>
        {
            if (_vm is null || !_vm.UsePin) return;
            if (e.Key == Key.Back) { _vm.BackspaceCommand.Execute(null); e.Handled = true; }
            else if (e.Key == Key.Enter) { _vm.LoginCommand.Execute(null); e.Handled = true; }
        };
    }

    private void Hook()
    {
        // Skips resubscribing when the same view model is set again, avoiding duplicate InputReset
        // handlers.
        if (ReferenceEquals(_vm, DataContext)) return;
        if (_vm is not null) _vm.InputReset -= Refocus;
        _vm = DataContext as LoginViewModel;
        if (_vm is not null) _vm.InputReset += Refocus;     // yeni denemede odak yeniden giriş alanına
    }

    // Odak şifre kutusuna ya da (PIN modunda) kontrolün kendisine verilir; ViewModel şifreyi
    // sıfırladıysa PasswordBox da temizlenir.
    private void Refocus()
    {
        // Deferred to the dispatcher at Input priority rather than run inline.
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input, (Action)(() =>
        {
            if (_vm is null) return;
            if (P.Password.Length > 0 && _vm.Password.Length == 0) P.Clear();   // ikisi de aynı sona doğru: ViewModel "" → burada da ""
            if (_vm.UsePassword) P.Focus(); else Focus();
        }));
    }
    private void OnPw(object s, RoutedEventArgs e) { if (_vm is not null) _vm.Password = P.Password; }
}
