/*
 * Loads display rules from JSON and turns a PcProfile into the findings whose conditions it meets.
 * Builtin reads the embedded resource, and Parse validates the whole document, returning null on
 * any failed check or thrown exception. Because the constructor is private, every instance has
 * passed those checks. Evaluate builds the named facts once with Facts, then keeps verified rules
 * whose every `when` entry satisfies Matches. It orders them by Priority and resolves each arg
 * name to an invariant-culture string.
 */
using System.Text.Json;
using System.Text.RegularExpressions;

namespace PelbeVan.Core.Pc;

// Motor de reglas del panel .pc. Las reglas son DATOS versionados en pc-rules.json,
// validados al cargar e INMUTABLES en runtime: no hay código de ejecución ni red. `when` es lógica
// declarativa evaluada sobre nombres de hecho cerrados (Facts); `args` se cierran también
// (referencia → valor formateado).

/// <summary>Hallazgo renderizable. Title/Detail NO están aquí: se resuelven con la clave de
/// idioma y los Args en la capa de UI (localización desacoplada del motor).</summary>
public sealed record PcFinding(string Id, int Priority, string Kind,
    IReadOnlyList<string> Args, string? Link, string Source)
{
    /// <summary>
    /// Keys are built from the rule Id, so Id "low-hz" yields "PcRule.low-hz.Title" and
    /// "PcRule.low-hz.Detail" for the UI to look up.
    /// </summary>
    public string TitleKey => "PcRule." + Id + ".Title";
    public string DetailKey => "PcRule." + Id + ".Detail";
}

/// <summary>
/// When maps fact names to raw JSON conditions that Matches interprets; rules with Verified false
/// are kept after parsing but never reach a finding.
/// </summary>
public sealed record PcRule(string Id, int Priority, string Kind,
    IReadOnlyDictionary<string, JsonElement> When, IReadOnlyList<string> Args,
    string? Link, string Source, bool Verified);

public sealed class PcRules
{
    public const int SchemaVersion = 1;
    public string Version { get; }
    public IReadOnlyList<PcRule> Rules { get; }

    private PcRules(string version, IReadOnlyList<PcRule> rules)
    {
        Version = version;
        Rules = rules;
    }

    public static PcRules Builtin()
    {
        // A missing resource and a null from Parse both throw, so a broken bundled file fails
        // loudly instead of producing an empty rule set.
        using var s = typeof(PcRules).Assembly.GetManifestResourceStream("PelbeVan.pc-rules.json")
            ?? throw new InvalidOperationException("pc-rules.json missing");
        using var r = new StreamReader(s);
        return Parse(r.ReadToEnd()) ?? throw new InvalidOperationException("pc-rules.json invalid");
    }

    /// <summary>
    /// Ids are 1 to 40 characters of lowercase letters, digits and hyphens, and cannot start with a
    /// hyphen.
    /// </summary>
    private static readonly Regex IdPattern = new("^[a-z0-9][a-z0-9-]{0,39}$", RegexOptions.Compiled);
    private static readonly string[] Kinds = { "lever", "advice" };
    private static readonly string[] Links = { "https://", "ms-settings:", "windowsdefender:" };

    public static PcRules? Parse(string json)
    {
        try
        {
            // Nesting deeper than 8 makes parsing throw, which the catch below turns into null.
            using var doc = JsonDocument.Parse(json, new JsonDocumentOptions { MaxDepth = 8 });
            var root = doc.RootElement;
            // GetProperty throws when a required property is absent and GetInt32 throws on a wrong
            // type; either way the catch rejects the whole file, never a single rule.
            if (root.GetProperty("schemaVersion").GetInt32() != SchemaVersion) return null;
            var version = root.GetProperty("version").GetString() ?? "";
            var rules = new List<PcRule>();
            foreach (var e in root.GetProperty("rules").EnumerateArray())
            {
                var id = e.GetProperty("id").GetString() ?? "";
                var kind = e.GetProperty("kind").GetString() ?? "";
                var source = e.GetProperty("source").GetString() ?? "";
                // An absent link becomes null and skips the prefix check; a present one must start
                // with one of the Links prefixes.
                string? link = e.TryGetProperty("link", out var lk) ? lk.GetString() : null;
                if (!IdPattern.IsMatch(id) || !Kinds.Contains(kind)) return null;
                // Fuentes y enlaces: SOLO esquemas cerrados; sin protocolo arbitrario
                // (ni "file:" ni comandos desde JSON externo).
                if (!(source.StartsWith("https://") || source == "pelbevan:measure")) return null;
                if (link != null && !Links.Any(link.StartsWith)) return null;
                var when = e.GetProperty("when").EnumerateObject()
                    .ToDictionary(p => p.Name, p => p.Value.Clone());
                // An empty condition set would match every profile, because All over no items is
                // true.
                if (when.Count == 0) return null;
                // Missing args give an empty list; a JSON null entry becomes an empty string.
                var args = e.TryGetProperty("args", out var ar)
                    ? ar.EnumerateArray().Select(x => x.GetString() ?? "").ToList()
                    : new List<string>();
                rules.Add(new PcRule(id, e.GetProperty("priority").GetInt32(), kind, when, args,
                    link, source, e.GetProperty("verified").GetBoolean()));
            }
            // A duplicate Id rejects the whole file, since findings and their localisation keys
            // are keyed by Id.
            if (rules.Select(r => r.Id).Distinct().Count() != rules.Count) return null;
            return new PcRules(version, rules);
        }
        catch { return null; }
    }

    /// <summary>Hechos cerrados que ven las condiciones.</summary>
    public static IReadOnlyDictionary<string, object?> Facts(PcProfile p, DateTime nowUtc)
    {
        // Prefers the dedicated GPU, falls back to the first listed, and is null with no GPUs.
        var gpu = p.DedicatedGpu ?? p.Gpus.FirstOrDefault();
        var ageDays = p.GpuDriverAgeDays(nowUtc);
        return new Dictionary<string, object?>
        {
            ["display.refreshBelowMax"] = p.RefreshBelowMax,
            ["display.currentHz"] = p.Display?.CurrentHz,
            ["display.maxHz"] = p.Display?.MaxHzSameResolution,
            ["gpu.hybrid"] = p.Gpus.Count == 0 ? null : p.HasHybridGraphics,
            ["gpu.vendor"] = gpu?.Vendor is { Length: > 0 } v ? v : null,
            ["gpu.driverAgeDays"] = ageDays,
            ["gpu.driverAgeMonths"] = ageDays is { } d ? d / 30 : null,
            ["gpu.hags"] = p.Hags,
            ["power.onBattery"] = p.OnBattery,
            ["power.saver"] = p.PowerSaver,
            ["ram.belowRated"] = p.RamBelowRated,
            ["ram.configured"] = p.Ram.Count == 0 ? null : $"{p.Ram.Min(r => r.ConfiguredSpeed)} MT/s",
            ["ram.rated"] = p.Ram.Count == 0 ? null : $"{p.Ram.Min(r => r.RatedSpeed)} MT/s",
            ["cpu.vendor"] = p.CpuVendor is { Length: > 0 } cv ? cv : null,
            ["cpu.x3dDualCcd"] = p.CpuName.Length == 0 ? null : p.IsX3DDualCcd,
            ["cpu.intelHybrid"] = p.CpuName.Length == 0 ? null : p.IsIntelHybrid,
            ["net.wifi"] = p.WiFi,
            ["sec.memoryIntegrity"] = p.MemoryIntegrity,
            ["win.build"] = p.WindowsBuild > 0 ? p.WindowsBuild : null,
            ["pc.laptop"] = p.IsLaptop,
            ["gamebar.installed"] = p.GameBarInstalled,
        };
    }

    public IReadOnlyList<PcFinding> Evaluate(PcProfile profile, DateTime nowUtc)
    {
        var facts = Facts(profile, nowUtc);
        // A condition on a fact name missing from the dictionary, or whose value is null, makes
        // the rule fail.
        return Rules.Where(r => r.Verified &&
                r.When.All(c => facts.TryGetValue(c.Key, out var f) && Matches(f, c.Value)))
            .OrderBy(r => r.Priority)
            .Select(r => new PcFinding(r.Id, r.Priority, r.Kind,
                r.Args.Select(a =>
                    facts.TryGetValue(a, out var v) && v is not null
                        ? Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture) ?? "" : "")
                 .ToList(), r.Link, r.Source))
            .ToList();
    }

    // Semántica cerrada por tipo de valor JSON de la condición:
    //   true/false → fact bool; string → igualdad ignorando mayúsculas; número → igualdad exacta
    //   (Convert.ToDouble con cultura invariante); { "min": n, "max": n } → rango numérico.
    //   Fact ausente o tipo incompatible → false.
    private static bool Matches(object? fact, JsonElement cond)
    {
        // A null fact fails even a false condition, so unknown values never trigger a rule.
        if (fact is null) return false;
        switch (cond.ValueKind)
        {
            case JsonValueKind.True: return fact is true;
            case JsonValueKind.False: return fact is false;
            case JsonValueKind.String:
                return fact is string s && string.Equals(s, cond.GetString(), StringComparison.OrdinalIgnoreCase);
            case JsonValueKind.Number:
                // Equality is exact on doubles, so condition 60 matches an int fact of 60.
                return fact is IConvertible && Convert.ToDouble(fact, System.Globalization.CultureInfo.InvariantCulture) == cond.GetDouble();
            case JsonValueKind.Object:
                // Booleans and strings are excluded from ranges; an absent min or max leaves that
                // side open, so {"min":90} rejects 60 and accepts 144.
                if (fact is not IConvertible || fact is bool or string) return false;
                var num = Convert.ToDouble(fact, System.Globalization.CultureInfo.InvariantCulture);
                if (cond.TryGetProperty("min", out var min) && num < min.GetDouble()) return false;
                if (cond.TryGetProperty("max", out var max) && num > max.GetDouble()) return false;
                return true;
            default: return false;
        }
    }
}
