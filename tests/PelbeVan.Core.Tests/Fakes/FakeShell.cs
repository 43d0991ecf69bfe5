using PelbeVan.Core.Abstractions;

namespace PelbeVan.Core.Tests.Fakes;

/// <summary>
/// Records every program and script run. <see cref="Respond"/> answers them (file is
/// "powershell" for scripts); with no answer a run succeeds with empty output.
/// </summary>
public sealed class FakeShell : IShell
{
    public List<(string File, string Args)> Calls { get; } = new();

    public Func<string, string, ShellResult?>? Respond { get; set; }

    public IEnumerable<string> Scripts => Calls.Where(c => c.File == "powershell").Select(c => c.Args);

    public Task<ShellResult> RunAsync(string fileName, string arguments, CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        Calls.Add((fileName, arguments));
        return Task.FromResult(Respond?.Invoke(fileName, arguments) ?? new ShellResult(0, "", ""));
    }

    public Task<ShellResult> RunPowerShellAsync(string script, CancellationToken ct = default) =>
        RunAsync("powershell", script, ct);
}
