namespace PelbeVan.Core.Updates;

/// <summary>Where the release feed lives and which hosts the feed and the installer may come from.</summary>
public sealed class UpdateOptions
{
    /// <summary>The release feed (JSON), fetched over https only.</summary>
    public required Uri FeedUri { get; init; }

    /// <summary>Host names the feed and the installer may be fetched from, compared case-insensitively.</summary>
    public IReadOnlyList<string> AllowedHosts { get; init; } = [];
}
