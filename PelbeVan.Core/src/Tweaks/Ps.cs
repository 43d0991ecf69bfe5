namespace PelbeVan.Core.Tweaks;

/// <summary>Escapes a string for embedding as a PowerShell single-quoted literal.</summary>
public static class Ps
{
    /// <summary>
    /// Doubling each quote is the single-quoted escape: it's becomes 'it''s'.
    /// </summary>
    public static string Q(string s) => "'" + s.Replace("'", "''") + "'";
}
