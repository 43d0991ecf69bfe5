namespace PelbeVan.Core.Games;

/// <summary>
/// One selectable region with its localized names and a host.
/// </summary>
public sealed record RegionTarget(string Id, IReadOnlyDictionary<string, string> Name, string Host)
{
    /// <summary>Name in the app language, English when this target has no such entry.</summary>
    public string DisplayName(string lang)
        => Name.TryGetValue(lang, out var s) ? s
           : Name.TryGetValue("en", out var e) ? e
           : Id;
}
