using System.Globalization;
using System.Windows.Data;
using PelbeVan.Core.Localization;

namespace PelbeVan.App.Infrastructure;

/// <summary>Shows a text in capitals, in the current UI language's rules.</summary>
public sealed class UpperConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        value?.ToString()?.ToUpper(Loc.Culture);

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => Binding.DoNothing;
}
