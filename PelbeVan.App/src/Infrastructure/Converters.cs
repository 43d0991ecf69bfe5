using System.Collections;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;

namespace PelbeVan.App.Infrastructure;

/// <summary>
/// A state key of the view models ("Good", "Warn", "Bad", "Idle", "Muted", "Text", "Accent", "Live")
/// to its brush of Styles.xaml: <c>{Key}Brush</c>, or <c>{Key}SoftBrush</c> with <see cref="Soft"/>.
/// </summary>
public sealed class StateBrushConverter : IValueConverter
{
    public bool Soft { get; set; }

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        var key = value as string is { Length: > 0 } k ? k : "Idle";
        // Keys with no brush of their own: "Live" is the accent, the target-card health keys map
        // onto the four states.
        key = key switch
        {
            "Live" => "Accent",
            "Healthy" => "Good",
            "Degraded" or "Host" => "Warn",
            "Down" or "NoNetwork" => "Bad",
            "Settling" => "Idle",
            _ => key,
        };
        var name = key + (Soft ? "SoftBrush" : "Brush");
        return Application.Current?.TryFindResource(name) as Brush
               ?? Application.Current?.TryFindResource(Soft ? "IdleSoftBrush" : "IdleBrush") as Brush
               ?? Brushes.Gray;
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => Binding.DoNothing;
}

/// <summary>True → Visible (or Collapsed with <see cref="Invert"/>).</summary>
public sealed class BoolVisibilityConverter : IValueConverter
{
    public bool Invert { get; set; }

    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        (value is true) != Invert ? Visibility.Visible : Visibility.Collapsed;

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => Binding.DoNothing;
}

/// <summary>A non-empty text or list (or any other non-null value) → Visible.</summary>
public sealed class NotEmptyVisibilityConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture) => value switch
    {
        null => Visibility.Collapsed,
        string s => s.Length > 0 ? Visibility.Visible : Visibility.Collapsed,
        ICollection c => c.Count > 0 ? Visibility.Visible : Visibility.Collapsed,
        _ => Visibility.Visible,
    };

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => Binding.DoNothing;
}

/// <summary>Negates a bool (IsEnabled bound to a "locked" flag).</summary>
public sealed class NotConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture) => value is not true;

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => value is not true;
}
