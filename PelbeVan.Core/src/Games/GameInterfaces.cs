namespace PelbeVan.Core.Games;

/// <summary>Executable names of the running processes.</summary>
public interface IRunningProcesses
{
    IReadOnlyCollection<string> ExeNames();
}

/// <summary>A change applied for a game session and restored afterwards.</summary>
public interface ISessionLever
{
    string Id { get; }
    LeverDomain Domain { get; }
    bool Pending { get; }

    Task<LeverResult> ApplyAsync(SessionContext ctx, CancellationToken ct = default);
    /// <summary>
    /// RestoreAsync gets no context, so each lever must keep what ApplyAsync changed.
    /// </summary>
    Task<LeverResult> RestoreAsync(CancellationToken ct = default);
}

/// <summary>Time to open a TCP connection; <c>null</c> if it failed.</summary>
public interface ITcpTimer
{
    /// <summary>
    /// Null on failure, so callers must not treat it as zero.
    /// </summary>
    Task<double?> ConnectAsync(string host, int port, TimeSpan timeout, CancellationToken ct);
}
