using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;

namespace CalleLix.Desktop.Views;

/// <summary>
/// Onay, bilgi ya da kısa metin sorusu. Başlangıç metni verilirse metin kutusu gösterilir ve
/// yanıt <see cref="Answer"/>'dan okunur; bilgi kipinde yalnız "Tamam" vardır; aksi halde
/// soru Evet / Hayır (ask) ya da Tamam / Vazgeç düğmeleriyle sorulur.
/// </summary>
public sealed class PromptWindow : Window
{
    /// <summary>The text as typed; empty when there is no text box.</summary>
    public string Answer { get; private set; } = "";

    public PromptWindow(string title, string text, string? initial = null, bool ask = true,
        bool isInfo = false, bool wide = false)
    {
        Ui.Base(this, title, wide ? 640 : 460);
        var root = new StackPanel { Margin = new Thickness(24) };
        root.Children.Add(Ui.Text(title, 19, true));
        var body = Ui.Text(text, 14);
        body.Margin = new Thickness(0, 6, 0, 0);
        root.Children.Add(body);

        TextBox? box = null;
        if (initial is not null)
        {
            box = new TextBox { Text = initial, MinHeight = 42, FontSize = 15, Margin = new Thickness(0, 12, 0, 0),
                VerticalContentAlignment = VerticalAlignment.Center };
            AutomationProperties.SetName(box, title);
            root.Children.Add(box);
        }

        // A yes/no question reads "Evet / Hayır"; a text question or a plain notice reads "Tamam".
        var yesNo = ask && box is null && !isInfo;
        var row = new StackPanel { Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 18, 0, 0) };
        if (!isInfo)
        {
            var no = Ui.Btn(yesNo ? "Hayır" : "Vazgeç", "GhostBtn");
            no.IsCancel = true;
            row.Children.Add(no);
        }
        var ok = Ui.Btn(yesNo ? "Evet" : "Tamam", "Btn");
        ok.IsDefault = true;
        ok.Click += (_, _) =>
        {
            Answer = box?.Text ?? "";
            DialogResult = true;
        };
        row.Children.Add(ok);
        root.Children.Add(row);
        Content = root;
        Loaded += (_, _) =>
        {
            if (box is null) { ok.Focus(); return; }
            box.Focus();
            box.SelectAll();
        };
    }
}
