/*
 * Implements a templated search box that keeps its Text property and the template's inner TextBox
 * in step, and reports a search only after typing pauses. Each edit restarts a timer of Delay
 * milliseconds. When that timer fires, or on Enter, Escape or the clear button, Push copies the
 * box text into Text, runs Command if it can execute, and raises TextChangedDelayed. A shared
 * _pushing flag stops the two sync directions from feeding back into each other. PageSearch walks
 * a visual tree to focus the first visible, enabled search box.
 */
using System;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;

namespace CalleLix.Desktop.Controls;

/// <summary>
/// Listelerin arama çubuğu — temizle düğmesi, F1 ile imleç buraya. Arama her harfte
/// değil duraksamada gider; Command verilmemişse yalnız TextChangedDelayed olayı çalışır.
/// </summary>
public sealed class SearchBox : Control
{
    /// <summary>
    /// Text changes only when Push commits, not on every keystroke. Changes made from outside, such
    /// as from a binding, are copied into the box by OnTextChanged.
    /// </summary>
    public static readonly DependencyProperty TextProperty =
        DependencyProperty.Register(nameof(Text), typeof(string), typeof(SearchBox),
            new FrameworkPropertyMetadata("", FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                (d, e) => ((SearchBox)d).OnTextChanged((string?)e.NewValue ?? "")));

    public static readonly DependencyProperty PlaceholderProperty =
        DependencyProperty.Register(nameof(Placeholder), typeof(string), typeof(SearchBox),
            new PropertyMetadata("Ara"));

    public static readonly DependencyProperty DelayProperty =
        DependencyProperty.Register(nameof(Delay), typeof(int), typeof(SearchBox),
            new PropertyMetadata(280));

    public static readonly DependencyProperty CommandProperty =
        DependencyProperty.Register(nameof(Command), typeof(ICommand), typeof(SearchBox));

    /// <summary>
    /// The key stays private, so only this control writes HasText, both after box edits and after
    /// outside Text changes.
    /// </summary>
    private static readonly DependencyPropertyKey HasTextKey =
        DependencyProperty.RegisterReadOnly(nameof(HasText), typeof(bool), typeof(SearchBox),
            new PropertyMetadata(false));
    public static readonly DependencyProperty HasTextProperty = HasTextKey.DependencyProperty;

    static SearchBox()
        => DefaultStyleKeyProperty.OverrideMetadata(typeof(SearchBox),
            new FrameworkPropertyMetadata(typeof(SearchBox)));

    public string Text { get => (string)GetValue(TextProperty); set => SetValue(TextProperty, value); }
    public string Placeholder { get => (string)GetValue(PlaceholderProperty); set => SetValue(PlaceholderProperty, value); }
    public int Delay { get => (int)GetValue(DelayProperty); set => SetValue(DelayProperty, value); }
    public ICommand? Command { get => (ICommand?)GetValue(CommandProperty); set => SetValue(CommandProperty, value); }
    public bool HasText => (bool)GetValue(HasTextProperty);

    /// <summary>Pencere içi dinleyiciler için gecikmeli metin değişimi.</summary>
    public event Action<string>? TextChangedDelayed;

    private readonly DispatcherTimer _timer = new();
    private bool _pushing;
    private TextBox? _box;

    public SearchBox()
    {
        _timer.Tick += (_, _) => Push();
        // Enter = beklemeden ara; Esc = dolu kutuyu temizle.
        PreviewKeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter)
            {
                Push();
                // Enter is marked handled only when a command exists. Without one, the key keeps
                // routing after the search has been pushed.
                e.Handled = Command is not null;
                return;
            }
            // Escape on an empty box is left unhandled so it can reach outer handlers.
            if (e.Key == Key.Escape && _box is not null && !string.IsNullOrEmpty(_box.Text))
            {
                _box.Text = "";
                Push();
                e.Handled = true;
            }
        };
    }

    public override void OnApplyTemplate()
    {
        base.OnApplyTemplate();
        _box = GetTemplateChild("PART_Box") as TextBox;
        if (_box is not null)
        {
            // Text may have been set before the template was applied, so the box is seeded with it
            // here.
            _box.Text = Text;
            _box.TextChanged += (_, _) =>
            {
                SetValue(HasTextKey, _box.Text.Length > 0);
                // Box edits made by OnTextChanged under _pushing update HasText but do not start a
                // new search.
                if (_pushing) return;
                _timer.Stop();
                // A negative Delay is clamped to zero. With the default 280, a search runs 280 ms
                // after the last keystroke.
                _timer.Interval = TimeSpan.FromMilliseconds(Math.Max(0, Delay));
                _timer.Start();
            };
        }
        if (GetTemplateChild("PART_Clear") is ButtonBase clear)
            clear.Click += (_, _) =>
            {
                if (_box is null) return;
                _box.Text = "";
                Push();
                _box.Focus();
            };
    }

    private void Push()
    {
        // Stopping the timer first keeps one pause from searching twice when Enter or Clear
        // arrives before the tick.
        _timer.Stop();
        if (_box is null) return;
        _pushing = true;
        // _pushing makes OnTextChanged ignore the echo of this write. SetCurrentValue changes the
        // value without replacing a binding on Text.
        try { if (Text != _box.Text) SetCurrentValue(TextProperty, _box.Text); }
        finally { _pushing = false; }
        // Command and the event both receive the committed Text even when it did not change, so
        // Enter repeats the same search.
        if (Command is ICommand c && c.CanExecute(Text)) c.Execute(Text);
        TextChangedDelayed?.Invoke(Text);
    }

    private void OnTextChanged(string value)
    {
        // Skips echoes of Push, calls made before a template exists, and values the box already
        // shows.
        if (_pushing || _box is null || _box.Text == value) return;
        _pushing = true;
        // Moving the caret to the end lets further typing append to the new text.
        try { _box.Text = value; _box.CaretIndex = value.Length; }
        finally { _pushing = false; }
        SetValue(HasTextKey, value.Length > 0);
    }

    /// <summary>Sayfaların F1'i imleci buraya verir.</summary>
    public void FocusBox()
    {
        // Applying the template on demand lets FocusBox work before the control has been shown.
        if (_box is null) ApplyTemplate();
        if (_box is not null) { _box.Focus(); _box.SelectAll(); }
    }
}

/// <summary>Sayfadaki ilk görünür ve etkin aramayı bulup odaklar.</summary>
public static class PageSearch
{
    /// <summary>
    /// Returns whether a box was found and focused.
    /// </summary>
    public static bool Focus(DependencyObject root)
    {
        var box = Find(root);
        if (box is null) return false;
        box.FocusBox();
        return true;
    }

    private static SearchBox? Find(DependencyObject d)
    {
        // Depth-first in visual child order. Hidden elements and their whole subtrees are skipped,
        // and a disabled SearchBox is never returned.
        for (int i = 0; i < System.Windows.Media.VisualTreeHelper.GetChildrenCount(d); i++)
        {
            var c = System.Windows.Media.VisualTreeHelper.GetChild(d, i);
            if (c is System.Windows.UIElement ce && !ce.IsVisible) continue;
            if (c is SearchBox sb && sb.IsEnabled) return sb;
            if (Find(c) is { } f) return f;
        }
        return null;
    }
}
