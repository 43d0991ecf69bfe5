/*
 * Encodes a text as a QR code with medium error correction, renders it as PNG bytes and decodes
 * those into a frozen WPF bitmap.
 */
using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using QRCoder;

namespace PelbeVan.App.Infrastructure;

/// <summary>A QR code of a text (the phone link), as a WPF image.</summary>
public static class QrImage
{
    public static ImageSource Of(string text)
    {
        using var gen = new QRCodeGenerator();
        using var data = gen.CreateQrCode(text, QRCodeGenerator.ECCLevel.M);
        var png = new PngByteQRCode(data).GetGraphic(8);
        var image = new BitmapImage();
        image.BeginInit();
        // OnLoad decodes the whole stream during EndInit, so the bitmap no longer needs the stream
        // afterwards.
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.StreamSource = new MemoryStream(png);
        image.EndInit();
        // Freezing lets threads other than the creating one use the image.
        image.Freeze();
        return image;
    }
}
