using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Text.Json;
using PelbeVan.Core.Abstractions;
using PelbeVan.Core.Games;
using PelbeVan.Core.Localization;
using PelbeVan.Core.Services;

namespace PelbeVan.Core.Boost.Pc;

/// <summary>
///     Alça de preferência de GPU: grava <c>GpuPreference=2</c> (alto desempenho) na chave HKCU, um valor por exe armado.
///     O valor original fica num arquivo de estado próprio (JSON, <see cref="DurableFile" />, uma entrada por exe) para
///     ser restaurado depois.
/// </summary>
public sealed class GpuPreferenceLever(IRegistry registry, ISessionAccount account, string dataDir) : IArmedLever
{
    public const string StateFileName = "game.gpupref.json";
    public const string KeyPath = @"Software\Microsoft\DirectX\UserGpuPreferences";
    public const string TokenName = "GpuPreference";
    public const string HighPerformance = "2", PowerSaving = "1";
    private readonly IRegistry _reg = registry;
    private readonly ISessionAccount _account = account;
    private readonly string _statePath = Path.Combine(dataDir, StateFileName);
    private readonly object _gate = new();

    public string Id => PcLevers.GpuPref;
    /// <summary>
    /// Reads the state file on every access.
    /// </summary>
    public bool Pending => Load().Count > 0;
    public IReadOnlyList<ArmedGame> ArmedGames => [.. Load().Select(e => new ArmedGame(e.GameId, e.Exe, e.Path))];

    public Task<LeverResult> ArmAsync(ArmedGame game, CancellationToken ct = default)
    {
        // The lock serializes Arm with Disarm. Any exception becomes WriteFailed.
        lock (_gate) try { return Task.FromResult(Arm(game)); } catch { return Task.FromResult(LeverResult.Fail(Id, Text.Of("Lever.Reason.WriteFailed"))); }
    }

    private LeverResult Arm(ArmedGame game)
    {
        if (!ValidId(game.GameId) || !ExePath.IsValid(game.ExePath, game.Exe)) return LeverResult.Skip(Id, Text.Of("Lever.Reason.PathUnknown"));
        // A null answer counts as a different account.
        if (_account.SameAsSessionUser() != true) return LeverResult.Refuse(Id, Text.Of("Lever.Reason.OtherAccount"));
        string path = game.ExePath;
        List<Entry> list = Load();
        if (list.Any(e => e.GameId == game.GameId && SamePath(e.Path, path))) return LeverResult.Already(Id, Text.Of("Lever.Reason.AlreadySet"));
        // Caminho do mesmo jogo em outro lugar — restaura antes (senão perde o valor original dos dois).
        foreach (Entry old in list.Where(e => e.GameId == game.GameId).ToList())
        {
            if (!RestoreOne(old)) return LeverResult.Fail(Id, Text.Of("Lever.Reason.RestorePending"));
            list.Remove(old);
            Save(list);
        }
        RegValue? current = _reg.Get(RegHive.CurrentUser, KeyPath, path);
        // Valor de outro tipo (raro): alça não mexe.
        if (current is not null && current.Kind != RegKind.String) return LeverResult.Fail(Id, Text.Of("Lever.Reason.ReadFailed"));
        string? originalText = current?.Data as string; // null ⇒ chave ou valor ausentes (o padrão do Windows).
        // Only an exact "2" or "1" stops here. Any other or absent token is overwritten.
        switch (Token(originalText, TokenName))
        {
            // Já alta ⇒ declara; baixa ⇒ escolha do usuário, não a toca.
            case GpuPreferenceLever.HighPerformance: return LeverResult.Already(Id, Text.Of("Lever.Reason.AlreadySet"));
            case GpuPreferenceLever.PowerSaving: return LeverResult.Refuse(Id, Text.Of("Lever.Reason.UserChoice"));
        }

        // E.g. "SwapEffectUpgradeEnable=1;" becomes "GpuPreference=2;SwapEffectUpgradeEnable=1;",
        // and null becomes "GpuPreference=2;".
        string writtenText = WithToken(originalText, TokenName, GpuPreferenceLever.HighPerformance);
        Entry entry = new(game.GameId, game.Exe, path, originalText, writtenText);
        list.Add(entry);
        Save(list); // persiste o estado antes de gravar.
        try { _reg.Set(RegHive.CurrentUser, KeyPath, path, RegValue.Str(writtenText)); } catch { /* comparação abaixo. */ }
        // Success is judged by rereading the value, not by Set returning.
        if (RegValue.Str(writtenText).SameAs(_reg.Get(RegHive.CurrentUser, KeyPath, path)))
            return new(Id, LeverStatus.Applied, Text.Of("Lever.Reason.NextLaunch")); // Outros tokens do valor são preservados no writtenText.
        // If the value changed to something else, the entry is kept so a later restore can act on
        // it.
        if (Same(_reg.Get(RegHive.CurrentUser, KeyPath, path), originalText)) { list.Remove(entry); Save(list); } // não escreveu: a entrada não vale.
        return LeverResult.Fail(Id, Text.Of("Lever.Reason.WriteFailed"));
    }

    public Task<LeverResult> DisarmAsync(string? gameId = null, CancellationToken ct = default)
    {
        lock (_gate)
        {
            List<Entry> list = Load();
            // A null gameId disarms every entry.
            List<Entry> todo = [.. list.Where(e => gameId is null || e.GameId == gameId)];
            if (todo.Count == 0) return Task.FromResult(LeverResult.Already(Id));
            // Antes de mexer: se a conta interativa não é a dona do estado, a alça fica pendente em vez de mexer na chave de outro usuário.
            bool? accountOk = null; try { accountOk = _account.SameAsSessionUser(); } catch { }
            // An exception from the check also counts as not the owner.
            if (accountOk != true) return Task.FromResult(LeverResult.Fail(Id, Text.Of("Lever.Reason.RestorePending")));
            int left = 0;
            foreach (Entry e in todo)
            {
                bool ok; try { ok = RestoreOne(e); } catch { ok = false; }
                if (ok) { list.Remove(e); Save(list); } else left++; // estado preservado para retry.
            }
            return Task.FromResult(left == 0 ? LeverResult.Gone(Id) : LeverResult.Fail(Id, Text.Of("Lever.Reason.RestorePending")));
        }
    }

    // Só o token GpuPreference gravado pela alça é revertido; o resto do valor fica intacto.
    private bool RestoreOne(Entry e)
    {
        RegValue? seen = _reg.Get(RegHive.CurrentUser, KeyPath, e.Path);
        // Returning true drops the entry from the state.
        if (seen is null || seen.Kind != RegKind.String) return true; // valor ausente ou de outro tipo: nada a restaurar.
        string text = (string)seen.Data;
        // Token já não é o da alça (mudado por outra via): não o toca.
        if (Token(text, TokenName) != GpuPreferenceLever.HighPerformance) return true;
        // Restaura o valor anterior só no token da alça.
        string? originalToken = Token(e.Original, TokenName);
        // If the original had no token, the token is removed. Otherwise its original value is put
        // back, e.g. "0".
        string newText = originalToken is null ? WithoutToken(text, TokenName) : WithToken(text, TokenName, originalToken);
        // The value is deleted when the lever created it and it is unchanged (Original null, text
        // "GpuPreference=2;"), or when no token remains.
        bool remove = (e.Original is null && text == e.Written) || newText.Length == 0;
        if (remove) _reg.Delete(RegHive.CurrentUser, KeyPath, e.Path);
        else _reg.Set(RegHive.CurrentUser, KeyPath, e.Path, RegValue.Str(newText));
        RegValue? after = _reg.Get(RegHive.CurrentUser, KeyPath, e.Path);
        // A delete succeeds only if the value is gone. A Set must read back equal.
        return remove ? after is null : RegValue.Str(newText).SameAs(after);
    }

    // Formato do valor: "<chave>=<valor>;…".
    private static List<(string Key, string Value)> Parse(string? text) =>
        (text ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(p => p.Split('=', 2)).Select(kv => (kv[0].Trim(), kv.Length > 1 ? kv[1].Trim() : "")).ToList();
    /// <summary>
    /// Every token is written as "key=value;", so "a=1" and "b" give "a=1;b=;". No tokens give "".
    /// </summary>
    private static string Join(IEnumerable<(string Key, string Value)> items)
    {
        List<(string Key, string Value)> list = [.. items];
        return list.Count == 0 ? "" : string.Concat(list.Select(i => i.Key + "=" + i.Value + ";"));
    }
    /// <summary>
    /// Keys match case-insensitively, and the first match wins.
    /// </summary>
    public static string? Token(string? text, string key) => Parse(text).Where(i => string.Equals(i.Key, key, StringComparison.OrdinalIgnoreCase)).Select(i => i.Value).FirstOrDefault();

    public static string WithToken(string? text, string key, string value)
    {
        List<(string, string)> list = Parse(text);
        int i = list.FindIndex(x => string.Equals(x.Item1, key, StringComparison.OrdinalIgnoreCase));
        if (i >= 0) list[i] = (list[i].Item1, value); else list.Insert(0, (key, value)); // outros tokens intactos; token novo no início.
        return Join(list);
    }
    public static string WithoutToken(string? text, string key) => Join(Parse(text).Where(x => !string.Equals(x.Key, key, StringComparison.OrdinalIgnoreCase)));

    /// <summary>
    /// A null text means the value must be absent.
    /// </summary>
    private static bool Same(RegValue? v, string? text) => text is null ? v is null : RegValue.Str(text).SameAs(v);
    private static bool SamePath(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Allows 1 to 110 chars of letters, digits, '-', '.', '_', ':' and the other characters an exe name
    /// may hold (a user-added game is "user:" plus its exe). char.IsLetterOrDigit also
    /// accepts non-ASCII letters.
    /// </summary>
    private static bool ValidId(string? id) => id is { Length: > 0 and <= 110 } && id.All(c => char.IsLetterOrDigit(c) || c is '-' or '.' or '_' or ':' or ' ' or '(' or ')' or '+');

    private List<Entry> Load()
    {
        try
        {
            if (!File.Exists(_statePath)) return [];
            // Invalid entries are dropped here and vanish from the file at the next Save.
            List<Entry> list = JsonSerializer.Deserialize<List<Entry>>(File.ReadAllText(_statePath)) ?? [];
            // Só entradas válidas e com o token da alça no valor gravado.
            return [.. list.Where(e => e is not null && ValidId(e.GameId) && ExePath.IsValid(e.Path, e.Exe) && e.Written?.Length is > 0 and <= 1024 && (e.Original is null || e.Original.Length <= 1024) && Token(e.Written, TokenName) == GpuPreferenceLever.HighPerformance)];
        }
        catch { return []; } // estado ilegível ⇒ finge vazio.
    }

    private void Save(List<Entry> list)
    {
        // An empty list removes the file, so Pending turns false. A failed delete is ignored.
        if (list.Count == 0)
        {
            try { File.Delete(_statePath); } catch { }
            return;
        }
        // Write failures throw to the caller. ArmAsync turns them into WriteFailed.
        DurableFile.WriteAllText(_statePath, JsonSerializer.Serialize(list));
    }

    /// <summary>
    /// A null Original means the value was absent before arming. Written is exactly what Arm
    /// stored.
    /// </summary>
    private sealed record Entry(string GameId, string Exe, string Path, string? Original, string Written);
}

/// <summary>
///     Jogo armado por uma alça por app: id do jogo, nome do executável e caminho completo dele em disco.
/// </summary>
public sealed record ArmedGame(string GameId, string Exe, string? ExePath);
