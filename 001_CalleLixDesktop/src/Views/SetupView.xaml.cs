using System.Windows;
using System.Windows.Controls;
using CalleLix.Desktop.ViewModels;
using Microsoft.Extensions.DependencyInjection;

namespace CalleLix.Desktop.Views;

public partial class SetupView : UserControl
{
    public SetupView() => InitializeComponent();

    /// <summary>
    /// The restore window is opened modally and owned by the window hosting this view, so it
    /// centers on that window and blocks it until closed.
    /// </summary>
    private void OpenRestore(object s, RoutedEventArgs e)
    {
        // A till (registered RemoteClient) has no backup centre of its own: as in BackupView, the
        // restore is done on the central computer.
        if (App.Services.GetService(typeof(CalleLix.Remote.RemoteClient)) is not null)
        {
            App.Services.GetRequiredService<Services.IDialogs>().Info("Bu kasa merkez bilgisayara bağlı: yedekten geri " +
                "yükleme merkez bilgisayarda, Başlat menüsü > CalleLix > \"Merkez Yönetimi (Yedekleme)\" ile yapılır.");
            return;
        }
        new RestoreWindow(null, true) { Owner = Window.GetWindow(this) }.ShowDialog();
    }

    /// <summary>
    /// PasswordBox.Password cannot be data-bound, so both boxes are copied into the view model by
    /// hand on every call.
    /// </summary>
    private void OnPw(object s, RoutedEventArgs e)
    {
        if (DataContext is SetupViewModel vm) { vm.Password = P1.Password; vm.Password2 = P2.Password; }
    }
}
