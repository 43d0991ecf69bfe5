using System.Windows;
using System.Windows.Media.Animation;

namespace PelbeVan.App.Infrastructure;

/// <summary>Whether the UI animates, and the one easing every animation shares.</summary>
public static class Motion
{
    /// <summary>False when Windows' "Animation effects" are off.</summary>
    public static bool Enabled => SystemParameters.ClientAreaAnimation;

    public static IEasingFunction Ease { get; } = CreateEase();

    private static IEasingFunction CreateEase()
    {
        var e = new CubicEase { EasingMode = EasingMode.EaseOut };
        e.Freeze();
        return e;
    }
}
