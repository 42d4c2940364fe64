/*
 * Decides where the backup and restore center opens when its button is clicked. A registered
 * RemoteClient service marks cashier mode. In that mode, the app launches the separate center
 * management process if this computer holds the center database, and otherwise shows an
 * explanatory dialog. Without RemoteClient, the backup center window opens in-process with the
 * current session.
 */
using System.Windows;
using System.Windows.Controls;
using CalleLix.Infrastructure.Persistence;
using CalleLix.Infrastructure.Services;
using CalleLix.Remote;

namespace CalleLix.Desktop.Views;

public partial class BackupView : UserControl
{
    public BackupView() => InitializeComponent();

    private void OpenCenter(object sender, RoutedEventArgs e)
    {
        if (App.Services.GetService(typeof(RemoteClient)) is not null)   // kasa modu
        {
            // Kasa başında bilgisayar da kuruluyken yedek merkez makinede alınır/geri yüklenir: kasa
            // penceresinden bunu hissettirmek yerine ilgili bilgisayara yönlendir.
            if (MerkezYonetimi.IsMerkezComputer())
            {
                MerkezYonetimi.Launch();    // bu makinede merkez bilgisayarı var: ayrı merkez penceresi (UAC onayıyla)
                // Returns without opening anything here, even if the elevated launch was
                // cancelled.
                return;
            }
            var info = new PromptWindow("Yedekleme ve Geri Yükleme Merkezi",
                "Bu kasa merkez bilgisayara bağlı. İşletmenin tek yetkili veritabanı merkezdedir: şifreli " +
                "yedekler yalnızca merkez bilgisayardan alınır ve geri yüklenir; otomatik yedekler merkezde çalışır.\n\n" +
                "Merkez bilgisayarda: Başlat menüsü > CalleLix > \"Merkez Yönetimi (Yedekleme)\" " +
                "(Windows yönetici izni ve işletme sahibi girişi ister). " +
                "Kasiyer hesapları merkezi geri yükleyemez.", isInfo: true, wide: true)
            { Owner = Window.GetWindow(this) };
            info.ShowDialog();
            return;
        }
        OpenCenterWindow();
    }

    private void OpenCenterWindow()
    {
        // Session is null when DataContext is not a BackupViewModel, and the window still opens.
        var win = new BackupCenterWindow((DataContext as ViewModels.BackupViewModel)?.Session)
        { Owner = Window.GetWindow(this) };
        win.ShowDialog();
    }
}
