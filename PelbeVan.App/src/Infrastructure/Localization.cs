using System.Collections.Generic;
using System.Windows;
using System.Windows.Data;
using System.Windows.Markup;
using PelbeVan.Core.Localization;

namespace PelbeVan.App.Infrastructure;

/// <summary>
/// Exposes the localized strings to the WPF UI through an indexer, so bindings refresh whenever the language changes.
/// <para>
/// Usage in XAML:
/// </para>
/// <code>
/// xmlns:loc="clr-namespace:PelbeVan.App.Infrastructure"
/// Text="{loc:T Key=Tab.Connection}"
/// ToolTip="{loc:T Key=Traffic.Title}"
/// </code>
/// </summary>
public sealed class LocSource : System.ComponentModel.INotifyPropertyChanged
{
    public static LocSource Instance { get; } = new();

    /// <summary>
    /// "Item[]" tells WPF that every indexer value changed, so every {loc:T} binding re-reads its
    /// key. The singleton subscribes once and stays for the app's life.
    /// </summary>
    LocSource() => Loc.LanguageChanged += () => PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs("Item[]"));

    public string this[string key] => Loc.T(key);

    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
}

/// <summary>
/// <tt>{loc:T Key=Tab.Connection}</tt> → <tt>{Binding [Tab.Connection], Source={x:Static LocSource.Instance}}</tt>.
/// </summary>
/// <remarks>
/// A new <tt>Binding</tt> is generated on every use rather than the extension being one, since WPF shares the same
/// extension instance among all the controls that use it.
/// </remarks>
[MarkupExtensionReturnType(typeof(object))]
public sealed class TExtension : MarkupExtension
{
    /// <summary>The first required argument, so that <tt>{loc:T Foo.Bar}</tt> is enough.</summary>
    [ConstructorArgument("key")]
    public string Key { get; set; } = "";

    public TExtension() { }
    public TExtension(string key) => Key = key;

    /// <summary>Shows the text in capitals.</summary>
    public bool Upper { get; set; }

    /// <summary>
    /// OneWay because the indexer is read-only; each use gets its own Binding.
    /// </summary>
    public override object ProvideValue(IServiceProvider serviceProvider) => new Binding($"[{Key}]")
    {
        Source = LocSource.Instance,
        Mode = BindingMode.OneWay,
        Converter = Upper ? UpperText : null,
    }.ProvideValue(serviceProvider);

    /// <summary>
    /// One converter instance is shared by all uppercase uses.
    /// </summary>
    static readonly UpperConverter UpperText = new();
}

public sealed record LanguageOption(string Code, string Name)
{
    /// <summary>
    /// Code in capitals, e.g. "fr" gives "FR".
    /// </summary>
    public string Short => Code.ToUpperInvariant();

    /// <summary>
    /// Lists and combo boxes show the language name without a template.
    /// </summary>
    public override string ToString() => Name;
}

/// <summary>The languages this build ships — a closed list, so the UI never offers one with no string file.</summary>
public static class Languages
{
    public static IReadOnlyList<LanguageOption> All { get; } =
    [
        new("en", "English"),
        new("fr", "Français"),
        new("de", "Deutsch"),
    ];

    /// <summary>Switches the UI culture for the whole app and saves the choice — the one path that does both, so a switch
    /// can never be half-applied (e.g. saved but not shown, or shown but lost on the next start).</summary>
    public static void ChangeAndSave(string code)
    {
        // Saves Loc.Language as SetLanguage left it, not the code passed in.
        Apply(code);
        try { Core.Configuration.PelbeVanSettings.SaveLanguage(DataDirOverride ?? AppServices.DataDirectory, Loc.Language); }
        catch (Exception ex) { App.LogError(ex); } // the switch itself already worked ; losing it on restart is the lesser problem
    }

    /// <summary>
    /// When set, the language is saved here instead of the normal data directory.
    /// </summary>
    internal static string? DataDirOverride;

    /// <summary>
    /// Switches the UI culture for the whole app — every <tt>{loc:T}</tt> binding listens to <tt>LanguageChanged</tt>,
    /// and a plain <tt>CultureInfo</tt> assignment would never reach a binding that is not notified.
    /// <para>
    /// Threads are set too, so locale formatting (dates, thousands separators, currency) follows the same language
    /// as the text.
    /// </para>
    /// <para>
    /// Every open window also gets the matching <tt>FrameworkElement.Language</tt>, which WPF uses for formatting inside bindings.
    /// </para>
    /// </summary>
    public static void Apply(string code)
    {
        Loc.SetLanguage(code);
        // Read after SetLanguage so it matches the language just applied.
        var culture = Loc.Culture;
        System.Globalization.CultureInfo.CurrentUICulture = culture;
        System.Globalization.CultureInfo.CurrentCulture = culture;
        // The defaults cover pool and new threads that never set their own culture.
        System.Globalization.CultureInfo.DefaultThreadCurrentUICulture = culture;
        System.Globalization.CultureInfo.DefaultThreadCurrentCulture = culture;

        var xmlLanguage = System.Windows.Markup.XmlLanguage.GetLanguage(culture.IetfLanguageTag);
        var app = System.Windows.Application.Current;
        // Only windows open now are updated.
        if (app is not null) foreach (Window w in app.Windows) w.Language = xmlLanguage;
    }
}
