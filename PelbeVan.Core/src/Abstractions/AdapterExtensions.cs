namespace PelbeVan.Core.Abstractions;

/// <summary>
/// BracedId is idempotent: " abc ", "{abc}" and "abc}" all give "{abc}". ActivePhysical may return
/// several.
/// </summary>
public static class AdapterExtensions
{
    /// <summary>The adapters that carry our connection (default route) and are physical, not VPN/virtual.</summary>
    public static IEnumerable<AdapterInfo> ActivePhysical(this IEnumerable<AdapterInfo> all) =>
        all.Where(a => a.IsDefaultRoute && !a.IsVirtual);

    /// <summary>ID in braces, as registry keys (`{...}`) expect.</summary>
    public static string BracedId(this AdapterInfo a) =>
        '{' + a.Id.Trim().Trim('{', '}') + '}';
}
