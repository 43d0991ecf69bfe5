using System.IO;
using System.Text.Json;
using PelbeVan.Core.Abstractions;
using PelbeVan.Core.Games;
using PelbeVan.Core.Localization;
using PelbeVan.Core.Models;
using PelbeVan.Core.Traffic;

namespace PelbeVan.Core.Boost.Net;

/// <summary>
/// Marca o trafego do executavel do jogo com DSCP EF (Expedited Forwarding, 46)
/// atraves de uma politica QoS do Windows gerada por QosBatch e executada via PowerShell.
/// Roteadores que respeitam DiffServ podem priorizar a marcacao; ISPs e VPNs podem
/// ignora-la ou reescreve-la. Exige administrador.
/// Reversivel: os nomes das politicas ficam no arquivo de estado e RestoreAsync
/// remove-as; com estado corrompido, remove todas as politicas pelo prefixo.
/// </summary>
public sealed class DscpLever : ISessionLever
{
    public const string LeverId = "net.dscp";
    public const string StateFileName = "game.net.dscp.json";
    public const string PolicyPrefix = "pelbevan-dscp-";
    /// <summary>EF (Expedited Forwarding) - 46 = 0x2E.</summary>
    public const byte ExpeditedForwarding = 46;

    private readonly IShell _shell;
    private readonly ChangeJournal _journal;
    private readonly string _statePath;
    private readonly SemaphoreSlim _gate = new(1, 1);

    public DscpLever(IShell shell, ChangeJournal journal, string dataDir)
    {
        _shell = shell; _journal = journal; _statePath = Path.Combine(dataDir, StateFileName);
    }

    public string Id => LeverId;
    public LeverDomain Domain => LeverDomain.Connection; // Rede
    public bool Pending => File.Exists(_statePath);

    public async Task<LeverResult> ApplyAsync(SessionContext ctx, CancellationToken ct = default)
    {
        if (!ctx.IsAdministrator)
            return LeverResult.Refuse(Id, Text.Of("Lever.net.NeedsAdmin"));
        var exe = (ctx.GameExe ?? "").Trim();
        if (!AppLimiter.IsValidExe(exe))
            return LeverResult.Fail(Id, Text.Of("Lever.net.InvalidGame"));
        var name = QosBatch.NameFor(PolicyPrefix, exe);
        // Locks are taken as _gate, then the journal's OperationLock, and released in reverse.
        // RestoreAsync uses the same order, so the two cannot deadlock each other.
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            await _journal.OperationLock.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                // The policy name is saved before the script runs. If the process dies after the
                // policy is created, RestoreAsync can still find and remove it. A missing file
                // starts an empty list; an unreadable one is left as it is, so RestoreAsync still
                // removes by prefix, and nothing is created.
                var state = LeverStateFile.Load<StateModel>(_statePath, out var corrupt) ?? new StateModel();
                if (corrupt) return LeverResult.Fail(Id, Text.Of("Lever.net.dscp.Failed", "state file"));
                // Applying the same game twice keeps one entry, not a duplicate.
                if (!state.Policies.Contains(name))
                    state.Policies.Add(name);
                LeverStateFile.Save(_statePath, state);
                var result = await _shell.RunPowerShellAsync(
                    QosBatch.CreateScript(new[] { new QosPolicySpec(name, exe, null, ExpeditedForwarding) }),
                    ct).ConfigureAwait(false);
                // Success means the policy name appears in the created list parsed from the
                // output. A clean run that doesn't list it is reported with "?".
                return QosBatch.ParseCreated(result).Contains(name)
                    ? new LeverResult(Id, LeverStatus.Applied, Text.Of("Lever.net.dscp.Applied"))
                    : LeverResult.Fail(Id, Text.Of("Lever.net.dscp.Failed", result.Ok ? "?" : result.ErrorSummary));
            }
            finally
            {
                _journal.OperationLock.Release();
            }
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception e) { return LeverResult.Fail(Id, Text.Of("Lever.net.dscp.Failed", e.ToText())); }
        finally { _gate.Release(); }
    }

    public async Task<LeverResult> RestoreAsync(CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Pending is checked under the gate, so a concurrent ApplyAsync cannot create the file
            // between this check and the load.
            if (!Pending) return LeverResult.Gone(Id);
            await _journal.OperationLock.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                var state = LeverStateFile.Load<StateModel>(_statePath, out var corrupt);
                // Without a readable list, every policy with PolicyPrefix is removed, including
                // ones this file never recorded.
                if (corrupt || state is null)
                {
                    var sweep = await _shell.RunPowerShellAsync(QosBatch.RemoveByPrefixScript(PolicyPrefix), ct).ConfigureAwait(false);
                    if (!sweep.Ok) return LeverResult.Fail(Id, Text.Of("Lever.net.RemoveFailed", sweep.ErrorSummary));
                    return LeverStateFile.Delete(_statePath) ? LeverResult.Gone(Id) : LeverResult.Fail(Id, Text.Of("Lever.net.RemoveFailed", "state file"));
                }
                // Only names that pass QosBatch.IsValidName reach the removal script, each once.
                var names = state.Policies.Where(QosBatch.IsValidName).Distinct().ToList();
                if (names.Count > 0)
                {
                    var rest = await _shell.RunPowerShellAsync(QosBatch.RemoveScript(names), ct).ConfigureAwait(false);
                    var outcome = QosBatch.ParseRemoved(rest, names);
                    var undone = names.Where(n => !outcome.Removed.Contains(n)).ToList();
                    if (undone.Count > 0)
                    {
                        // Only the names that failed are kept, so the next restore retries just
                        // those.
                        LeverStateFile.Save(_statePath, new StateModel { Policies = undone });
                        return LeverResult.Fail(Id, Text.Of("Lever.net.RemoveFailed", outcome.Error));
                    }
                }
                // An empty list goes straight here. The state file is deleted only after every
                // recorded policy is gone.
                return LeverStateFile.Delete(_statePath) ? LeverResult.Gone(Id) : LeverResult.Fail(Id, Text.Of("Lever.net.RemoveFailed", "state file"));
            }
            finally
            {
                _journal.OperationLock.Release();
            }
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception e) { return LeverResult.Fail(Id, Text.Of("Lever.net.RemoveFailed", e.ToText())); }
        finally { _gate.Release(); }
    }

    public sealed class StateModel
    {
        public List<string> Policies { get; set; } = new();
    }
}
