using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace PelbeVan.App.Infrastructure;

/// <summary>
/// Icône du raccourci du jeu pour les cartes de la page Jeux : on retrouve le .lnk/.url (menus Démarrer, Bureau) de même nom et on
/// reprend son icône via Shell IShellItemImageFactory (jusqu'à 256 px). Le résultat, même absent, est mis en cache par nom et exe.
/// </summary>
public static class GameIcons
{
    /// <summary>
    /// Null results are cached too, so a game without a shortcut costs one disk scan per name and
    /// exe pair, not one per card.
    /// </summary>
    private static readonly Dictionary<string, ImageSource?> Cache = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Point d'extension : remplace tout le résolveur Shell par ce délégué s'il est posé.</summary>
    internal static Func<string, string?, ImageSource?>? Override;

    [StructLayout(LayoutKind.Sequential)]
    private struct SIZE
    {
        public int cx;
        public int cy;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct BITMAP
    {
        public int bmType;
        public int bmWidth;
        public int bmHeight;
        public int bmWidthBytes;
        public ushort bmPlanes;
        public ushort bmBitsPixel;
        public nint bmBits;
    }

    [ComImport]
    [Guid("bcc18b79-ba16-442f-80c4-8a59c30c463b")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IShellItemImageFactory
    {
        void GetImage(SIZE size, int flags, out nint phbm);
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode, PreserveSig = false)]
    private static extern void SHCreateItemFromParsingName(
        string path, nint pbc, [MarshalAs(UnmanagedType.LPStruct)] Guid riid,
        [MarshalAs(UnmanagedType.Interface)] out IShellItemImageFactory factory);

    [DllImport("gdi32.dll")]
    private static extern bool DeleteObject(nint h);

    [DllImport("gdi32.dll")]
    private static extern int GetObject(nint h, int size, out BITMAP bm);

    public static ImageSource? For(string name, string? exe = null)
    {
        if (Override is not null) return Override(name, exe);
        var key = name + "|" + exe;
        lock (Cache)
        {
            // The lookup and the store take the lock separately so the Shell and disk work never
            // blocks other callers; two callers on the same key may both resolve it, and the last
            // write wins.
            if (Cache.TryGetValue(key, out var hit)) return hit;
        }
        ImageSource? img = null;
        try
        {
            if (FindShortcut(name, exe) is { } lnk) img = Load(lnk);
        }
        catch (Exception e)
        {
            // Any failure, including an icon file with no frames, is logged and cached as null, so
            // it is not retried for that key.
            App.LogError(e);
        }
        lock (Cache) Cache[key] = img;
        return img;
    }

    private static IEnumerable<string> Folders()
    {
        // Order matters: the first matching file in the first folder wins, so the all-users Start
        // menu beats the user's own and Start menus beat desktops.
        yield return Environment.GetFolderPath(Environment.SpecialFolder.CommonStartMenu);
        yield return Environment.GetFolderPath(Environment.SpecialFolder.StartMenu);
        yield return Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory);
        yield return Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
    }

    /// <summary>
    /// Keeps letters and digits only, lowercased: "Half-Life 2" becomes "halflife2".
    /// </summary>
    private static string Simplify(string s) => new(s.Where(char.IsLetterOrDigit).Select(char.ToLowerInvariant).ToArray());

    private static string? FindShortcut(string name, string? exe)
    {
        var want = Simplify(name);
        var exeBase = exe is null ? null : Path.GetFileNameWithoutExtension(exe);
        // GetFolderPath returns an empty string for a folder that doesn't exist on this machine,
        // hence the length check.
        foreach (var root in Folders().Where(d => d.Length > 0 && Directory.Exists(d)))
        {
            IEnumerable<string> files;
            try
            {
                // ToList drains the enumeration inside the try, so errors raised while walking,
                // not just at the call, skip the whole folder. Depth stops at 3 levels below the
                // root.
                files = Directory.EnumerateFiles(root, "*.*", new EnumerationOptions
                {
                    RecurseSubdirectories = true, MaxRecursionDepth = 3, IgnoreInaccessible = true,
                }).ToList();
            }
            catch
            {
                continue;
            }
            foreach (var f in files)
            {
                var ext = Path.GetExtension(f);
                if (!ext.Equals(".lnk", StringComparison.OrdinalIgnoreCase)
                    && !ext.Equals(".url", StringComparison.OrdinalIgnoreCase)) continue;
                var stem = Path.GetFileNameWithoutExtension(f);
                // The name is matched loosely, the exe stem exactly but ignoring case; either hit
                // returns this file.
                if (Simplify(stem) == want) return f;
                if (exeBase is not null && stem.Equals(exeBase, StringComparison.OrdinalIgnoreCase)) return f;
            }
        }
        return null;
    }

    private static ImageSource? Load(string shortcut)
    {
        // Un raccourci Steam (.url) pointe vers un .ico qu'on lit directement : la factory Shell ne rend que l'ICÔNE DE L'EXE
        // cible du .url, c-à-d le lanceur générique commun à tous les jeux.
        if (Path.GetExtension(shortcut).Equals(".url", StringComparison.OrdinalIgnoreCase))
        {
            var icon = File.ReadLines(shortcut).FirstOrDefault(l => l.StartsWith("IconFile=", StringComparison.OrdinalIgnoreCase));
            if (icon is not null)
            {
                var ico = icon["IconFile=".Length..].Trim();
                if (File.Exists(ico) && Path.GetExtension(ico).Equals(".ico", StringComparison.OrdinalIgnoreCase))
                {
                    using var fs = File.OpenRead(ico);
                    var frame = new IconBitmapDecoder(fs, BitmapCreateOptions.None,
                        BitmapCacheOption.OnLoad).Frames.OrderByDescending(f => f.PixelWidth).First();
                    frame.Freeze();
                    return frame;
                }
            }
        }
        // Icône seule du raccourci, au format 256 px ou plus grand si besoin ; la marge transparente éventuelle
        // est rognée ensuite par Trim.
        SHCreateItemFromParsingName(shortcut, nint.Zero, typeof(IShellItemImageFactory).GUID, out var fac);
        fac.GetImage(new SIZE { cx = 256, cy = 256 }, /*SIIGBF_BIGGERSIZEOK | SIIGBF_ICONONLY*/ 0x05, out var hbmp);
        try
        {
            // Only a 32-bit DIB section with readable bits is used; every other case returns null,
            // and the finally still frees the handle.
            if (GetObject(hbmp, Marshal.SizeOf<BITMAP>(), out var bm) == 0 || bm.bmBits == nint.Zero || bm.bmBitsPixel != 32) return null;
            var w = bm.bmWidth;
            // A positive height means bottom-up rows, reversed in the loop below; a negative one
            // means rows are already top-down.
            var h = Math.Abs(bm.bmHeight);
            // 32-bit rows need no padding, so the stride is exactly four bytes per pixel.
            var stride = w * 4;
            var px = new byte[h * stride];
            Marshal.Copy(bm.bmBits, px, 0, px.Length);
            var buf = new byte[px.Length]; // DIB 32 bits : alpha déjà prémultiplié (Pbgra32)
            for (var y = 0; y < h; y++)
                Buffer.BlockCopy(px, (bm.bmHeight > 0 ? h - 1 - y : y) * stride, buf, y * stride, stride);
            var src = BitmapSource.Create(w, h, 96, 96, PixelFormats.Pbgra32, null, buf, stride);
            var trimmed = Trim(src);
            // Frozen so the image can be used from a thread other than the one that built it.
            trimmed.Freeze();
            return trimmed;
        }
        finally
        {
            // The HBITMAP belongs to the caller; the pixels were copied into managed arrays first,
            // so freeing it leaves the returned image intact.
            DeleteObject(hbmp);
        }
    }

    /// <summary>
    /// L'image vient souvent sur fond TRANSPARENT et AVEC MARGE : l'icône proprement dite n'occupe qu'une partie du carré et le reste
    /// est alpha 0, ce qui dessine l'icône minuscule au centre d'une case quasi vide. On rogne donc au bounding-box de ce qui est
    /// visible — une icône PLEINE n'étant pas rognée car son bounding-box couvre déjà quasi toute la bitmap.
    /// </summary>
    private static BitmapSource Trim(BitmapSource src)
    {
        // Converted to straight Bgra32 so that byte 3 of every pixel is its alpha.
        var bgra = new FormatConvertedBitmap(src, PixelFormats.Bgra32, null, 0);
        var w = bgra.PixelWidth;
        var h = bgra.PixelHeight;
        var stride = w * 4;
        var px = new byte[h * stride];
        bgra.CopyPixels(px, stride, 0);
        var (left, top, right, bottom) = (w, h, -1, -1);
        for (var y = 0; y < h; y++)
        {
            for (var x = 0; x < w; x++)
            {
                // Alpha up to 8 counts as empty, so faint halos and shadows don't widen the box.
                if (px[y * stride + x * 4 + 3] <= 8) continue;
                left = Math.Min(left, x);
                right = Math.Max(right, x);
                top = Math.Min(top, y);
                bottom = Math.Max(bottom, y);
            }
        }
        if (right < 0) return bgra; // entièrement transparent : rien à recadrer
        // Carré autour du centre du contenu, clampé aux bords : l'icône n'est jamais « écrasée » ni décentrée.
        var size = Math.Max(right - left, bottom - top) + 1;
        // On 256 px, content 252 px or wider is returned as is.
        if (size >= w - 4) return bgra; // quasi plein cadre : inutile de recadrer
        var cx = (left + right) / 2;
        var cy = (top + bottom) / 2;
        var x0 = Math.Clamp(cx - size / 2, 0, w - size);
        var y0 = Math.Clamp(cy - size / 2, 0, h - size);
        return new CroppedBitmap(bgra, new Int32Rect(x0, y0, size, size));
    }
}
