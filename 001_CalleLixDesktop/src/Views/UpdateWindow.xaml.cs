/*
 * Shows the complete details of an update offer: versions, channel, the result of checking the
 * manifest signature, package size and release notes. In normal mode, "Later" sets `Snoozed` and
 * closes the window. "Download and Install" runs the `install` delegate with a progress reporter.
 * With `notesOnly`, only a close button is shown and no install can start. The delegate returns
 * null on success or an error message. A thrown exception is treated the same way as a returned
 * message. On failure the buttons are enabled again for a retry. On success they stay disabled.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using CalleLix.Desktop.Services;
using CalleLix.Infrastructure.Licensing;

namespace CalleLix.Desktop.Views;

/// Tam pencere: tüm sürüm notları + imza durumu + (opsiyonel) indirme
/// ilerlemesi.
public sealed class UpdateWindow : Window
{
    /// <summary>
    /// True only when the user chose "Later"; closing any other way leaves it false.
    /// </summary>
    public bool Snoozed { get; private set; }
    private readonly ProgressBar _bar;
    private readonly TextBlock _status;
    private readonly Button _install;

    public UpdateWindow(UpdateOffer o, Func<IProgress<double>, Task<string?>> install,
                        bool notesOnly = false)
    {
        Ui.Base(this, "Güncelleme", 560);
        var panel = new StackPanel { Margin = new Thickness(24, 20, 24, 22) };
        panel.Children.Add(Ui.Text("CalleLix için yeni bir güncelleme mevcut.", 18, true));
        var version = Ui.Text($"Yeni sürüm: {o.Version}  ·  Kullandığınız sürüm: " +
            UpdateCoordinator.CurrentVersion, 14);
        version.Margin = new Thickness(0, 6, 0, 0);
        panel.Children.Add(version);
        var channel = Ui.Text(o.Channel == "kararli" ? "Kararlı sürüm"
            : "TEST (beta) sürümü — yalnızca deneme için", 13, true,
            o.Channel == "kararli" ? "CashGreen" : "Amber");
        channel.Margin = new Thickness(0, 4, 0, 0);
        panel.Children.Add(channel);
        // `Verify` checks the manifest against the name "CalleLix" and returns a flag and a
        // reason; the flag picks the mark and colour. The `o.Signed` text below is decided
        // separately.
        var (trusted, trustReason) = UpdateCoordinator.Trust.Verify(o.Manifest, "CalleLix");
        var trust = Ui.Text((trusted ? "✓ " : "✗ ") + trustReason +
            (o.Signed ? " · Kod imzalı paket." : " · Paket kod imzalama sertifikasıyla imzalı değil."),
            12.5, false, trusted ? "InkSoft" : "Danger");
        trust.Margin = new Thickness(0, 8, 0, 0);
        panel.Children.Add(trust);
        // Treats `Size` as bytes and shows mebibytes with one decimal; 52428800 becomes "50.0 MB".
        panel.Children.Add(Ui.Text($"Boyut: {o.Size / 1048576.0:0.0} MB" +
            (string.IsNullOrEmpty(o.MinWindows) ? "" : $" · {o.MinWindows}"), 12.5, brush: "InkSoft"));

        var notes = new TextBox
        {
            IsReadOnly = true, TextWrapping = TextWrapping.Wrap,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Height = 220, Margin = new Thickness(0, 12, 0, 0), FontSize = 13,
            Text = $"YENİLİKLER\n{o.Features}\n\nDÜZELTMELER\n{o.Fixes}\n\nBİLİNEN SORUNLAR\n{o.KnownIssues}".Trim(),
        };
        AutomationProperties.SetName(notes, "Sürüm notları");
        panel.Children.Add(notes);

        // `Maximum` is 1, so reported progress is a fraction; 0.5 fills half the bar.
        _bar = new ProgressBar { Height = 8, Margin = new Thickness(0, 12, 0, 0),
                                 Visibility = Visibility.Collapsed, Maximum = 1 };
        panel.Children.Add(_bar);
        _status = Ui.Text("", 13, true, "InkSoft");
        _status.Margin = new Thickness(0, 10, 0, 0);
        panel.Children.Add(_status);

        var row = new StackPanel { Orientation = Orientation.Horizontal,
                                   HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 16, 0, 0) };
        var later = Ui.Btn("Daha Sonra", "GhostBtn");
        _install = Ui.Btn("İndir ve Yükle", "Btn");
        _install.MinWidth = 150;
        AutomationProperties.SetName(_install, "İndir ve Yükle");
        // In notes-only mode the row holds just a close button at index 0, which the cast below
        // relies on; `_install` is never added and cannot be clicked.
        if (!notesOnly) row.Children.Add(later);
        row.Children.Add(notesOnly ? Ui.Btn("Kapat", "GhostBtn") : _install);
        if (notesOnly) ((Button)row.Children[0]).Click += (_, _) => Close();
        panel.Children.Add(row);
        Content = panel;

        later.Click += (_, _) => { Snoozed = true; Close(); };
        _install.Click += async (_, _) =>
        {
            // Both buttons are disabled so a second install or a snooze cannot start while the
            // download runs.
            _install.IsEnabled = false; later.IsEnabled = false;
            _bar.Visibility = Visibility.Visible;
            _status.Text = "İndiriliyor ve doğrulanıyor…"; _status.Foreground = Ui.Res<System.Windows.Media.Brush>("InkSoft");
            // `Progress<T>` created on the UI thread posts its callbacks back to that thread, so
            // setting `_bar.Value` here is allowed.
            var prog = new Progress<double>(p => _bar.Value = p);
            string? error;
            try { error = await install(prog); }
            catch (Exception ex) { error = ex.Message; }
            // A null result means success; the window stays open with the buttons disabled and
            // only the status changes.
            if (error is null) { _status.Text = "Kurulum başlatıldı; program kapanıyor."; return; }
            // On failure the message is shown in the danger colour, the bar is hidden and both
            // buttons are enabled again for a retry.
            _status.Text = error; _status.Foreground = Ui.Res<System.Windows.Media.Brush>("Danger");
            _bar.Visibility = Visibility.Collapsed;
            _install.IsEnabled = true; later.IsEnabled = true;
        };
    }
}
