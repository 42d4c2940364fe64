/*
 * Defines a templated control for empty-list notices, with string properties for an icon glyph, a
 * title and a hint. Its look comes from a default style keyed on its own type. For automation it
 * appears as a single text element with no children. Its accessible name is the title, followed by
 * ". " and the hint when a hint is set.
 */
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;

namespace CalleLix.Desktop.Controls;

/// <summary>
/// Boş liste bildirimi — tüm sayfalarda tek stil: Ikon (Segoe MDL2) + Başlık + Neden satırı.
/// </summary>
public sealed class EmptyState : Control
{
    /// <summary>Segoe MDL2 karakteri (ör. "\uE721").</summary>
    public static readonly DependencyProperty GlyphProperty =
        DependencyProperty.Register(nameof(Glyph), typeof(string), typeof(EmptyState),
            new PropertyMetadata("\uE721"));

    public static readonly DependencyProperty TitleProperty =
        DependencyProperty.Register(nameof(Title), typeof(string), typeof(EmptyState),
            new PropertyMetadata(""));

    public static readonly DependencyProperty HintProperty =
        DependencyProperty.Register(nameof(Hint), typeof(string), typeof(EmptyState),
            new PropertyMetadata(""));

    /// <summary>
    /// This maps the control to its theme style. A Control without a template draws nothing.
    /// </summary>
    static EmptyState()
        => DefaultStyleKeyProperty.OverrideMetadata(typeof(EmptyState),
            new FrameworkPropertyMetadata(typeof(EmptyState)));

    public string Glyph { get => (string)GetValue(GlyphProperty); set => SetValue(GlyphProperty, value); }
    public string Title { get => (string)GetValue(TitleProperty); set => SetValue(TitleProperty, value); }
    public string Hint { get => (string)GetValue(HintProperty); set => SetValue(HintProperty, value); }

    protected override System.Windows.Automation.Peers.AutomationPeer OnCreateAutomationPeer()
        => new Peer(this);

    private sealed class Peer : FrameworkElementAutomationPeer
    {
        public Peer(EmptyState owner) : base(owner) { }
        protected override AutomationControlType GetAutomationControlTypeCore()
            => AutomationControlType.Text;
        /// <summary>
        /// E.g. Title "No records" with Hint "Change the filter" gives "No records. Change the
        /// filter". An empty Hint gives just the title.
        /// </summary>
        protected override string? GetNameCore()
            => string.IsNullOrEmpty(((EmptyState)Owner).Hint)
                ? ((EmptyState)Owner).Title
                : ((EmptyState)Owner).Title + ". " + ((EmptyState)Owner).Hint;
        protected override bool IsControlElementCore() => true;
        protected override bool IsContentElementCore() => true;
        /// <summary>
        /// Returning null keeps the template's inner text elements out of the automation tree, so
        /// the combined name is read once.
        /// </summary>
        protected override System.Collections.Generic.List<AutomationPeer>? GetChildrenCore() => null;
    }
}
