namespace PelbeVan.Core.Abstractions;

/// <summary>Runs external programs and PowerShell scripts.</summary>
public interface IShell
{
    /// <summary>Runs a program with arguments. The arguments are a single text, already quoted if needed.</summary>
    Task<ShellResult> RunAsync(string fileName, string arguments,
        CancellationToken ct = default);

    /// <summary>Runs the text of a PowerShell script.</summary>
    Task<ShellResult> RunPowerShellAsync(string script,
        CancellationToken ct = default);
}
