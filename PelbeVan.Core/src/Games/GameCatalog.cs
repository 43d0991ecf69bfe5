using System.Text.Json;
using System.Text.RegularExpressions;
using PelbeVan.Core.Traffic;

namespace PelbeVan.Core.Games;

/// <summary>Un service qui relie des jeux à leurs serveurs, avec ses régions et leurs cibles mesurables.</summary>
public sealed record ProviderInfo(string Id, string Name, string Method, int Port,
                                  string Source, IReadOnlyList<RegionTarget> Regions);

/// <summary>Un jeu connu : son nom, ses exécutables, et le service qui le relie à ses serveurs.</summary>
public sealed record GameInfo(string Id, string Name, IReadOnlyList<string> Processes,
                              string? Provider, string? Source);

/// <summary>
/// Le catalogue des jeux et de leurs services — le « qui relie quoi » tenu à jour côté site.
///
/// PelbeVan garde d'abord son <i>propre</i> catalogue, embarqué dans l'application : il fonctionne tout seul, sans réseau.
/// Le site peut ensuite en proposer un plus récent ; mais ce qu'il renvoie n'est utilisé qu'après une <b>validation
/// stricte</b> : version en progression, allowlist de schéma fermée, hôtes réduits à leur forme attendue,
/// méthodes fixées dans le code et non dans le fichier. Une attaque sur le site ne fait donc
/// <b>jamais</b> qu'PelbeVan se mette à contacter un autre hôte ni à exécuter une autre sonde —
/// au pire, le catalogue embarqué reste en service.
/// </summary>
public sealed class GameCatalog
{
    public const int SchemaVersion = 1;
    public const int MaxBytes = 256 * 1024;
    public const string DefaultUrl = "https://catalog.example/games.json";
    public const string CacheFileName = "games.cache.json";

    /// <summary>
    /// Ids are 1 to 40 characters long and cannot start with a hyphen, for example "eu-west-2".
    /// </summary>
    static readonly Regex IdPattern = new("^[a-z0-9][a-z0-9-]{0,39}$", RegexOptions.Compiled);
    /// <summary>
    /// Versions have four numeric parts, for example "2024.3.15.2".
    /// </summary>
    static readonly Regex VersionPattern = new(@"^\d{4}\.\d{1,2}\.\d{1,2}\.\d{1,4}$", RegexOptions.Compiled);
    // Un nom d'hôte : étiquettes alphanumériques séparées par des points, TLD alphabétique — jamais une IP.
    static readonly Regex HostPattern = new(
        @"^(?=.{4,253}$)([a-z0-9]([a-z0-9-]{0,61}[a-z0-9])?\.)+[a-z]{2,63}$", RegexOptions.Compiled);

    /// <summary>"builtin" si le catalogue embarqué sert, "site" s'il a été remplacé par une version plus récente validée.</summary>
    public string Origin { get; private init; } = "builtin";
    public string Version { get; }
    public IReadOnlyList<ProviderInfo> Providers { get; }
    public IReadOnlyList<GameInfo> Games { get; }

    GameCatalog(string version, IReadOnlyList<ProviderInfo> providers, IReadOnlyList<GameInfo> games)
    {
        Version = version; Providers = providers; Games = games;
    }

    /// <summary>
    /// A null id yields null, and ids are compared ordinally, so the match is case-sensitive.
    /// </summary>
    public ProviderInfo? Provider(string? id) => id is null ? null : Providers.FirstOrDefault(p => p.Id == id);

    /// <summary>Le jeu dont le processus correspond à cet exécutable (nom comparé sans tenir compte de la casse).</summary>
    public GameInfo? GameForProcess(string exe) =>
        Games.FirstOrDefault(g => g.Processes.Any(p => string.Equals(p, exe, StringComparison.OrdinalIgnoreCase)));

    /// <summary>Le catalogue compilé dans PelbeVan — la référence, toujours disponible, toujours à jour avec le logiciel.</summary>
    public static GameCatalog Builtin()
    {
        // The resource name must match the embedded resource exactly; a missing or invalid
        // embedded catalogue is fatal here, unlike a bad remote catalogue.
        using var stream = typeof(GameCatalog).Assembly.GetManifestResourceStream("PelbeVan.games.json")
                           ?? throw new InvalidOperationException("games.json missing");
        using var reader = new StreamReader(stream);
        return Parse(reader.ReadToEnd()) ?? throw new InvalidOperationException("games.json invalid");
    }

    /// <summary>Parse et valide entièrement. <c>null</c> si le document n'est pas conforme — l'appelant garde alors son catalogue en place.</summary>
    public static GameCatalog? Parse(string json)
    {
        // A missing property or a value of the wrong JSON kind throws, and the catch turns that
        // into null like any other rejection.
        try
        {
            // This counts UTF-16 characters rather than bytes, so it is only a cheap first bound;
            // the file and HTTP paths also bound the byte size.
            if (json.Length > MaxBytes) return null;
            using var doc = JsonDocument.Parse(json, new JsonDocumentOptions
                { AllowTrailingCommas = false, CommentHandling = JsonCommentHandling.Disallow, MaxDepth = 8 });
            var root = doc.RootElement;
            if (root.GetProperty("schemaVersion").GetInt32() != SchemaVersion) return null;
            var version = root.GetProperty("version").GetString() ?? "";
            if (!VersionPattern.IsMatch(version)) return null;

            var providers = new List<ProviderInfo>();
            foreach (var p in root.GetProperty("providers").EnumerateArray())
            {
                var id = p.GetProperty("id").GetString() ?? "";
                var method = p.GetProperty("method").GetString() ?? "";
                var port = p.GetProperty("port").GetInt32();
                var source = p.GetProperty("source").GetString() ?? "";
                var name = p.GetProperty("name").GetString() ?? "";
                if (!IdPattern.IsMatch(id) || method != "tcp") return null;
                if (port is < 1 or > 65535) return null;
                if (!IsHttps(source)) return null;
                if (name.Length > 60 || name.Length == 0) return null;

                var regions = new List<RegionTarget>();
                foreach (var r in p.GetProperty("regions").EnumerateArray())
                {
                    var rid = r.GetProperty("id").GetString() ?? "";
                    // Lowercasing comes before the pattern check, so uppercase hosts are accepted
                    // and stored in lowercase.
                    var host = (r.GetProperty("host").GetString() ?? "").ToLowerInvariant();
                    var labels = new Dictionary<string, string>();
                    foreach (var prop in r.GetProperty("name").EnumerateObject())
                    {
                        var label = prop.Value.GetString() ?? "";
                        // If a language key appears twice, the indexer below keeps the last value.
                        if (prop.Name is not ("en" or "fr" or "de") || label.Length > 60 || label.Length == 0) return null;
                        labels[prop.Name] = label;
                    }
                    // Forme de l'hôte vérifiée AVANT toute résolution DNS : c'est ce motif qui borne ce qu'PelbeVan consulte.
                    // Une IP est refusée d'office.
                    if (!IdPattern.IsMatch(rid) || !HostPattern.IsMatch(host) ||
                        System.Net.IPAddress.TryParse(host, out _) || !labels.ContainsKey("en"))
                        return null;
                    regions.Add(new RegionTarget(rid, labels, host));
                }
                // Un service sans région, ou deux régions au même identifiant, n'apporterait rien de mesurable.
                if (regions.Count is > 64 or 0 ||
                    regions.Select(r => r.Id).Distinct().Count() != regions.Count) return null;
                providers.Add(new ProviderInfo(id, name, method, port, source, regions));
            }
            // Un nombre borné de services, chacun avec un identifiant unique.
            if (providers.Count > 8 ||
                providers.Select(p => p.Id).Distinct().Count() != providers.Count) return null;

            var games = new List<GameInfo>();
            foreach (var g in root.GetProperty("games").EnumerateArray())
            {
                var id = g.GetProperty("id").GetString() ?? "";
                var name = g.GetProperty("name").GetString() ?? "";
                var procs = g.GetProperty("processes").EnumerateArray().Select(x => x.GetString() ?? "").ToList();
                // A provider that is not a string counts as none; a source is required only when a
                // provider is set.
                var provider = g.TryGetProperty("provider", out var pp) && pp.ValueKind == JsonValueKind.String ? pp.GetString() : null;
                var source = g.TryGetProperty("source", out var sp) && sp.ValueKind == JsonValueKind.String ? sp.GetString() : null;
                if (!IdPattern.IsMatch(id) || name.Length > 60 || name.Length == 0) return null;
                // Seuls des noms d'exécutables valides sont acceptés, en nombre borné.
                if (procs.Count is > 10 or 0 || procs.Any(p => !AppLimiter.IsValidExe(p))) return null;
                // Un jeu relié à un service qui n'existe pas serait inerte : mieux vaut refuser tout le catalogue.
                if (provider is not null && (providers.All(p => p.Id != provider) || source is null || !IsHttps(source))) return null;
                games.Add(new GameInfo(id, name, procs, provider, source));
            }
            // Un répertoire borné d'office : un fichier plus fourni trahit un catalogue corrompu, pas une liste à jour.
            if (games.Count is > 300 or 0 || games.Select(g => g.Id).Distinct().Count() != games.Count) return null;

            return new GameCatalog(version, providers, games);
        }
        catch { return null; }
    }

    static bool IsHttps(string url) => Uri.TryCreate(url, UriKind.Absolute, out var u) && u.Scheme == Uri.UriSchemeHttps;

    /// <summary>Compare deux versions <c>AAAA.M.J.N</c>. Un retour en arrière est refusé : un site qui
    /// viendrait à être piraté ne doit pas pouvoir faire reculer le catalogue.</summary>
    public static bool IsNewer(string candidate, string current)
    {
        // Components compare numerically, so 2024.10.1.1 is newer than 2024.9.30.5. A non-numeric
        // or missing part counts as 0, which makes 2024.1.2 equal to 2024.1.2.0.
        int[] Parts(string v) => v.Split('.').Select(x => int.TryParse(x, out var n) ? n : 0).ToArray();
        var a = Parts(candidate); var b = Parts(current);
        for (var i = 0; i < Math.Max(a.Length, b.Length); i++)
        {
            var x = i < a.Length ? a[i] : 0;
            var y = i < b.Length ? b[i] : 0;
            if (x != y) return x > y;
        }
        return false;
    }

    /// <summary>Catalogue effectif : la version en cache si elle est plus récente et valide, sinon le modèle embarqué.</summary>
    public static GameCatalog Load(string dataDir)
    {
        // This call sits outside the try, so a missing or invalid embedded catalogue propagates
        // from Load instead of being swallowed.
        var builtin = Builtin();
        try
        {
            var cache = Path.Combine(dataDir, CacheFileName);
            if (File.Exists(cache) && new FileInfo(cache).Length <= MaxBytes)
            {
                var parsed = Parse(File.ReadAllText(cache));
                // The cache is compared with the embedded catalogue, so an application update
                // carrying a newer embedded version overrides an older cache.
                if (parsed is not null && IsNewer(parsed.Version, builtin.Version))
                    return new GameCatalog(parsed.Version, parsed.Providers, parsed.Games) { Origin = "site" };
            }
        }
        catch { }
        return builtin;
    }

    /// <summary>
    /// Télécharge le catalogue du site si une version plus récente — et valide — est disponible, puis le range.
    /// Retourne le catalogue en vigueur (l'actuel en cas d'échec, de réponse invalide ou de version antérieure). Ne lève jamais.
    /// </summary>
    public static async Task<GameCatalog> TryUpdateAsync(GameCatalog current, Uri url, IReadOnlyCollection<string> allowedHosts,
                                                         string dataDir, HttpMessageHandler? handler = null, CancellationToken ct = default)
    {
        // Seul un hôte HTTPS de la liste autorisée est contacté.
        if (url.Scheme != Uri.UriSchemeHttps || !allowedHosts.Contains(url.Host, StringComparer.OrdinalIgnoreCase))
            return current;
        try
        {
            // Redirects are not followed, so the host check above cannot be bypassed by a 3xx; the
            // status test then rejects such a response. An injected handler keeps its own redirect
            // behaviour and stays owned by the caller.
            using var client = handler is null ? new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromSeconds(15) }
                                               : new HttpClient(handler, disposeHandler: false) { Timeout = TimeSpan.FromSeconds(15) };
            // With headers-only completion, the declared length can be rejected before any of the
            // body is read.
            using var resp = await client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
            if (resp.StatusCode != System.Net.HttpStatusCode.OK) return current;
            // ContentLength is null when the server sends no length, and this test then passes, so
            // the read loop below is what actually enforces the limit.
            if (resp.Content.Headers.ContentLength is > MaxBytes) return current;
            await using var s = await resp.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
            // One byte beyond MaxBytes lets the loop tell a body of exactly 262144 bytes (256 KiB)
            // from a longer one without reading the rest.
            var buf = new byte[MaxBytes + 1];
            var total = 0; int r;
            // The buffer never fills completely here, because the check below returns as soon as
            // total reaches MaxBytes + 1.
            while ((r = await s.ReadAsync(buf.AsMemory(total, buf.Length - total), ct).ConfigureAwait(false)) > 0)
            {
                total += r;
                if (total > MaxBytes) return current;
            }
            var text = System.Text.Encoding.UTF8.GetString(buf, 0, total);
            var parsed = Parse(text);
            // A version only equal to the current one is not newer, so re-fetching the same
            // catalogue leaves everything unchanged and writes nothing.
            if (parsed is null || !IsNewer(parsed.Version, current.Version)) return current;
            Directory.CreateDirectory(dataDir);
            var path = Path.Combine(dataDir, CacheFileName);
            // Writing to a temporary file and then moving it means an interrupted write never
            // replaces a good cache with a truncated one.
            File.WriteAllText(path + ".tmp", text);
            File.Move(path + ".tmp", path, overwrite: true);
            return new GameCatalog(parsed.Version, parsed.Providers, parsed.Games) { Origin = "site" };
        }
        catch { return current; }
    }
}
