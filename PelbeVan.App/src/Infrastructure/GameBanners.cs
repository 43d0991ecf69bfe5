using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using PelbeVan.Core.Games;

namespace PelbeVan.App.Infrastructure;

/// <summary>
/// The cover shown behind a game's name: an image resource <c>Banners/&lt;id&gt;.jpg</c> when one ships,
/// otherwise a gradient drawn from the game's id.
/// </summary>
public static class GameBanners
{
    private static readonly Dictionary<string, Brush?> Cache = [];

    /// <summary>The catalog id of a game shown by name or process; null when the catalog does not know it.</summary>
    public static string? IdFor(string game, GameCatalog catalog)
    {
        if (string.IsNullOrWhiteSpace(game)) return null;
        var g = catalog.Games.FirstOrDefault(x => string.Equals(x.Name, game, StringComparison.OrdinalIgnoreCase))
                ?? catalog.GameForProcess(game);
        return g?.Id;
    }

    /// <summary>Read from the cached cover, so the resource is looked up once per id.</summary>
    public static bool HasImage(string? id) => For(id) is ImageBrush;

    public static Brush? For(string? id)
    {
        if (id is null) return null;
        if (Cache.TryGetValue(id, out var b)) return b;
        if (Image(id) is { } img)
            b = new ImageBrush(img) { Stretch = Stretch.UniformToFill };
        else
        {
            // A stable hue per id, so each game keeps its own colour.
            var hue = (uint)id.Aggregate(17, (h, c) => h * 31 + c) % 360;
            b = new LinearGradientBrush(FromHue(hue, 0.45), FromHue((hue + 40) % 360, 0.25), 20);
        }
        b.Freeze();
        Cache[id] = b;
        return b;
    }

    private static BitmapImage? Image(string id)
    {
        try
        {
            var uri = new Uri($"pack://application:,,,/PelbeVan;component/Banners/{id}.jpg", UriKind.Absolute);
            if (Application.GetResourceStream(uri) is null) return null;
            var img = new BitmapImage(uri);
            img.Freeze();
            return img;
        }
        catch { return null; }
    }

    private static Color FromHue(double hue, double light)
    {
        // HSL with saturation 0.6 to RGB.
        double c = (1 - Math.Abs(2 * light - 1)) * 0.6, x = c * (1 - Math.Abs(hue / 60 % 2 - 1)), m = light - c / 2;
        var (r, g, b) = hue switch
        {
            < 60 => (c, x, 0.0), < 120 => (x, c, 0.0), < 180 => (0.0, c, x),
            < 240 => (0.0, x, c), < 300 => (x, 0.0, c), _ => (c, 0.0, x),
        };
        return Color.FromRgb((byte)((r + m) * 255), (byte)((g + m) * 255), (byte)((b + m) * 255));
    }
}
