namespace PelbeVan.Core.Diagnostics;

/// <summary>
/// Locate yanitindan gelen tek bir NDT7 sunucu tekligi.
/// </summary>
public sealed record Ndt7Target(string Machine, Uri DownloadUrl, Uri UploadUrl)
{
    /// <summary>Sunucunun kisa site adi (orn: "mlab1-fra" icin "fra"); Machine'den parse edilir.</summary>
    public string Site
        => Machine.Split('.', StringSplitOptions.None)[0] switch
        {
            var host when host.Contains('-') => host[(host.IndexOf('-') + 1)..],
            var host => host,
        };
}
