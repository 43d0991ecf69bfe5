namespace PelbeVan.App.Infrastructure;

/// <summary>Opens only absolute http(s) addresses.</summary>
public static class WebLink
{
    /// <summary>
    /// False, without calling <paramref name="launch"/>, when the address is missing, blank, relative or
    /// not http(s). Otherwise launches it and returns true; a launch failure propagates to the caller.
    /// </summary>
    public static bool TryOpen(string? url, Action<Uri> launch)
    {
        if (string.IsNullOrWhiteSpace(url)) return false;
        if (!Uri.TryCreate(url.Trim(), UriKind.Absolute, out var uri)) return false;
        if (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp) return false;
        launch(uri);
        return true;
    }
}
