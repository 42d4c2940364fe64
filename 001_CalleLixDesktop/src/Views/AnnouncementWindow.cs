/*
 * Shows announcements from an AnnouncementClient taken from the app's service container, marking
 * which are important and which are unread. On load it first draws what the client already holds,
 * then refreshes on a worker thread and draws again. A failed refresh only sets a status message,
 * and the list still shows the items the client returns. Render rebuilds the whole list from the
 * client each time, so every action (marking one or all as read, refreshing) ends by calling it.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using CalleLix.Infrastructure.Licensing;
using Microsoft.Extensions.DependencyInjection;

namespace CalleLix.Desktop.Views;

public sealed class AnnouncementWindow : Window
{
    readonly AnnouncementClient _c;
    readonly StackPanel _list;
    readonly TextBlock _status;

    public AnnouncementWindow()
    {
        _c = App.Services.GetRequiredService<AnnouncementClient>();
        _list = new StackPanel();
        _status = Ui.Text("", 13, false, "InkSoft");

        Ui.Base(this, "Duyurular", 760);
        var root = new StackPanel { Margin = new Thickness(24, 20, 24, 20) };
        root.Children.Add(Ui.Text("Duyurular", 22, true));
        root.Children.Add(Ui.Text(
            "Quadano'ten gelen bilgilendirmeler. İnternet bağlantınız yoksa son alınan duyurular gösterilir; satışlarınız etkilenmez.",
            13, false, "InkSoft"));
        root.Children.Add(_list);
        root.Children.Add(_status);

        var actions = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 14, 0, 0) };
        var readAll = Ui.Btn("Tümünü okundu say", "GhostBtn");
        readAll.MinWidth = 170;
        // Marks all currently visible ids as read in one call, then redraws so the "new" badges
        // and the per-item read buttons disappear.
        readAll.Click += (_, _) => { _c.MarkRead(_c.Visible().Select(c => c.Id).ToArray()); Render(); };
        var refresh = Ui.Btn("Yenile", "GhostBtn");
        refresh.Click += async (_, _) => await RefreshAsync();
        var close = Ui.Btn("Kapat");
        close.Click += (_, _) => Pane.Finish(this, true);
        actions.Children.Add(readAll);
        actions.Children.Add(refresh);
        actions.Children.Add(close);
        root.Children.Add(actions);

        Content = new ScrollViewer { Content = root, VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            MaxHeight = 700 };
        // Drawing before the awaited refresh shows the stored announcements at once instead of an
        // empty list while the network call runs.
        Loaded += async (_, _) => { Render(); await RefreshAsync(); };
    }

    async Task RefreshAsync()
    {
        _status.Text = "Güncelleniyor…";
        // Task.Run keeps the client's refresh off the UI thread; the await resumes on the UI
        // thread, so the status text and Render below touch controls safely. The client is given
        // this assembly's version.
        var error = await Task.Run(() => _c.RefreshAsync(CalleLix.Application.AppVersion.Of(typeof(AnnouncementWindow).Assembly)));
        // A null result means success and clears the status; any other value is shown inside the
        // message.
        _status.Text = error is null ? "" : $"Güncel duyurular alınamadı ({error}); son alınanlar gösteriliyor.";
        Render();
    }

    void Render()
    {
        // Clearing first means repeated calls never duplicate rows.
        _list.Children.Clear();
        var items = _c.Visible();
        // With no visible items, a single placeholder row is shown and no per-item rows are built.
        if (items.Count == 0)
        {
            _list.Children.Add(Pane.RowBorder(Ui.Text("Şu anda duyuru yok.", 13.5, false, "InkSoft"), false));
            return;
        }
        foreach (var a in items)
        {
            var isRead = _c.IsRead(a.Id);
            var stack = new StackPanel { Margin = new Thickness(0, 4, 0, 4) };
            var head = new StackPanel { Orientation = Orientation.Horizontal };
            head.Children.Add(Ui.Text(a.Title, 15, true));
            if (a.Important) head.Children.Add(Ui.Text("  Önemli", 12.5, true, "Danger"));
            if (!isRead) head.Children.Add(Ui.Text("  Yeni", 12.5, true, "Brand"));
            stack.Children.Add(head);
            // Dates are shown in local time as day.month.year; the "until" part is added only when
            // EndsAt has a value.
            stack.Children.Add(Ui.Text($"{KindName(a.Kind)} · {a.PublishedAt.ToLocalTime():dd.MM.yyyy}" +
                (a.EndsAt is { } e ? $" · {e.ToLocalTime():dd.MM.yyyy} tarihine kadar" : ""), 12, false, "InkSoft"));
            stack.Children.Add(new TextBox { Text = a.Body, IsReadOnly = true, TextWrapping = TextWrapping.Wrap,
                BorderThickness = new Thickness(0), Background = System.Windows.Media.Brushes.Transparent,
                FontSize = 13.5, Margin = new Thickness(0, 4, 0, 0), Padding = new Thickness(0) });
            if (!isRead)
            {
                var read = Pane.Small("Okundu", "GhostBtn");
                read.HorizontalAlignment = HorizontalAlignment.Left;
                read.Margin = new Thickness(0, 6, 0, 0);
                // Each button marks only its own item, because the foreach variable is a new
                // variable on every pass.
                read.Click += (_, _) => { _c.MarkRead(a.Id); Render(); };
                // Includes the title so screen readers can tell the read buttons apart.
                AutomationProperties.SetName(read, $"{a.Title} okundu");
                stack.Children.Add(read);
            }
            // Important items get the "DangerSoft" background key; the others use the default.
            _list.Children.Add(Pane.RowBorder(stack, false, a.Important ? "DangerSoft" : null));
        }
    }

    /// <summary>
    /// Any kind code not listed here, including an empty one, falls back to the general label.
    /// </summary>
    public static string KindName(string k) => k switch
    {
        "yeni-ozellik" => "Yeni özellik",
        "guncelleme" => "Güncelleme",
        "bakim" => "Planlı bakım",
        "guvenlik" => "Güvenlik bilgilendirmesi",
        "uyari" => "Önemli uyarı",
        _ => "Genel bilgilendirme"
    };
}
