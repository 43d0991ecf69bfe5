/*
 * Declares an attached boolean IsLoading property, false by default, which any element can carry
 * and bindings or styles can read or set.
 */
using System.Windows;

namespace PelbeVan.App.Infrastructure;

public static class Loading
{
    public static readonly DependencyProperty IsLoadingProperty =
        DependencyProperty.RegisterAttached("IsLoading", typeof(bool), typeof(Loading), new PropertyMetadata(false));

    public static bool GetIsLoading(DependencyObject d) => (bool)d.GetValue(IsLoadingProperty);

    public static void SetIsLoading(DependencyObject d, bool value) => d.SetValue(IsLoadingProperty, value);
}
