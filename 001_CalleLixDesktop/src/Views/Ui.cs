/*
 * Static helpers that build the code-only dialogs from application resources. Res looks up a
 * resource by key, and Base applies shared window chrome. Text and Btn create text blocks and
 * buttons in the shared styles.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using CalleLix.Application;
using CalleLix.Desktop.ViewModels;

namespace CalleLix.Desktop.Views;

/// <summary>Small helpers so dialogs and screens share one visual language.</summary>
internal static class Ui
{
    public static T Res<T>(string key) => (T)(object)System.Windows.Application.Current.Resources[key];

    /// <summary>Standard dialog chrome: paper background, ink text, sensible size. Escape cancels.</summary>
    public static void Base(Window w, string title, double width)
    {
        w.Title = title;
        w.Width = width;
        // Width is fixed by the caller, while the height grows to fit the content.
        w.SizeToContent = SizeToContent.Height;
        w.ResizeMode = ResizeMode.NoResize;
        w.WindowStartupLocation = WindowStartupLocation.CenterOwner;
        w.ShowInTaskbar = false;
        w.Background = Res<Brush>("Paper");
        w.FontFamily = Res<FontFamily>("UiFont");
        w.SetValue(TextElement.ForegroundProperty, Res<Brush>("Ink"));
        w.Icon = System.Windows.Media.Imaging.BitmapFrame.Create(new Uri("pack://application:,,,/Assets/quadano.ico"));
        w.PreviewKeyDown += (_, e) =>
        {
            // Setting DialogResult closes a window opened with ShowDialog, so Escape behaves like
            // cancel in every dialog using Base.
            if (e.Key == System.Windows.Input.Key.Escape) w.DialogResult = false;
        };
    }

    public static TextBlock Text(string s, double size = 14, bool bold = false, string? brush = null) => new()
    {
        Text = s,
        FontSize = size,
        FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal,
        TextWrapping = TextWrapping.Wrap,
        Foreground = brush is null ? Res<Brush>("Ink") : Res<Brush>(brush),
    };

    public static Button Btn(string s, string style = "Btn")
    {
        // The left margin of 8 spaces buttons in right-aligned rows. Callers reset it to 0 on the
        // first button of a row.
        var b = new Button { Content = s, Style = Res<Style>(style), MinWidth = 110, Margin = new Thickness(8, 0, 0, 0) };
        return b;
    }
}
