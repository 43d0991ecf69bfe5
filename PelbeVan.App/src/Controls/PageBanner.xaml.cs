/*
 * A user control whose dependency properties supply the values its XAML template binds to. The
 * constructor points the template root's DataContext at the control itself, so those bindings read
 * these properties directly. The helper P registers most of the properties, each with a default
 * and an optional change callback. Changing TagText on a loaded banner passes TagLabel to
 * Announce.Changed. Setting Command recomputes the read-only HasButton flag.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using PelbeVan.App.Infrastructure;

namespace PelbeVan.App.Controls;

public partial class PageBanner : UserControl
{
    public PageBanner()
    {
        InitializeComponent();
        // Only Root's DataContext changes, so the banner itself still inherits the page's
        // DataContext for bindings the page sets on it.
        Root.DataContext = this;
    }

    /// <summary>
    /// T is inferred from the default value, so a null default such as Decor's needs the type
    /// argument written out.
    /// </summary>
    static DependencyProperty P<T>(string name, T def, PropertyChangedCallback? cb = null) =>
        DependencyProperty.Register(name, typeof(T), typeof(PageBanner), new PropertyMetadata(def, cb));

    private static void OnTagChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        // The IsLoaded check skips values applied while the control is still being built. The
        // Equals check ignores a re-set to the same text.
        if (d is PageBanner t && t.IsLoaded && !Equals(e.OldValue, e.NewValue))
            Announce.Changed(t.TagLabel);
    }

    public static readonly DependencyProperty DecorProperty = P<Brush>("Decor", null!);
    public static readonly DependencyProperty TagTextProperty = P("TagText", "", OnTagChanged);
    public static readonly DependencyProperty TagKeyProperty = P("TagKey", "Idle");
    public static readonly DependencyProperty LineProperty = P("Line", "");
    public static readonly DependencyProperty TitleProperty = P("Title", "");
    public static readonly DependencyProperty NoteProperty = P("Note", "");
    public static readonly DependencyProperty ButtonTextProperty = P<string>("ButtonText", "");
    public static readonly DependencyProperty IsLoadingProperty = P("IsLoading", false);
    // `HasButton` follows whether a command is wired, so the template's
    // triggers can show or hide the button from one dependency property.
    private static readonly DependencyPropertyKey HasButtonPropertyKey =
        DependencyProperty.RegisterReadOnly("HasButton", typeof(bool), typeof(PageBanner),
            new PropertyMetadata(false));
    public static readonly DependencyProperty HasButtonProperty = HasButtonPropertyKey.DependencyProperty;

    /// <summary>
    /// HasButton is true exactly when Command is non-null; the callback reads Command back rather
    /// than the event arguments.
    /// </summary>
    public static readonly DependencyProperty CommandProperty = P<ICommand?>("Command", null,
        (d, _) => ((PageBanner)d).SetValue(HasButtonPropertyKey, ((PageBanner)d).Command is not null));

    public Brush Decor { get => (Brush)GetValue(DecorProperty); set => SetValue(DecorProperty, value); }
    public string TagText { get => (string)GetValue(TagTextProperty); set => SetValue(TagTextProperty, value); }
    public string TagKey { get => (string)GetValue(TagKeyProperty); set => SetValue(TagKeyProperty, value); }
    public string Line { get => (string)GetValue(LineProperty); set => SetValue(LineProperty, value); }
    public string Title { get => (string)GetValue(TitleProperty); set => SetValue(TitleProperty, value); }
    public string Note { get => (string)GetValue(NoteProperty); set => SetValue(NoteProperty, value); }
    public string ButtonText { get => (string)GetValue(ButtonTextProperty); set => SetValue(ButtonTextProperty, value); }
    public bool IsLoading { get => (bool)GetValue(IsLoadingProperty); set => SetValue(IsLoadingProperty, value); }
    public ICommand? Command { get => (ICommand?)GetValue(CommandProperty); set => SetValue(CommandProperty, value); }
    /// <summary>
    /// There is no setter; only the Command callback writes this value, through the private key.
    /// </summary>
    public bool HasButton => (bool)GetValue(HasButtonProperty);
}
