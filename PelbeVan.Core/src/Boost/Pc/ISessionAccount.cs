namespace PelbeVan.Core.Boost.Pc;

/// <summary>
/// Whether the process runs under the same account as the user logged into the Windows session.
/// </summary>
public interface ISessionAccount
{
    /// <summary>`true` same, `false` different, `null` if it cannot be determined.</summary>
    bool? SameAsSessionUser();
}
