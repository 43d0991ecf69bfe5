using System.Collections.Concurrent;
using System.IO;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Drawing = System.Drawing;

namespace PelbeVan.App.Infrastructure;

/// <summary>The icon of a program file, cached by path; null when there is none to read.</summary>
public static class AppIcons
{
    private static readonly ConcurrentDictionary<string, ImageSource?> Cache = new(StringComparer.OrdinalIgnoreCase);

    public static ImageSource? For(string? imagePath)
    {
        if (string.IsNullOrWhiteSpace(imagePath)) return null;
        return Cache.GetOrAdd(imagePath, Read);
    }

    private static ImageSource? Read(string path)
    {
        try
        {
            if (!File.Exists(path)) return null;
            using var icon = Drawing.Icon.ExtractAssociatedIcon(path);
            if (icon is null) return null;
            var image = Imaging.CreateBitmapSourceFromHIcon(icon.Handle, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
            image.Freeze();
            return image;
        }
        catch { return null; }
    }
}
