/*
 * Checks the English resource bundle against the code. It walks the App and Core source and XAML
 * files and collects every key the code looks up or hands on. It adds the key families that are
 * built at run time from enums, catalogs and data files. It then asserts that each key exists and
 * has at least as many placeholders as values passed to it. A second test formats keys with plain
 * and nested values. Private helpers use regexes and a small scanner to pull calls, literals and
 * comments out of the source.
 */
using System.Collections;
using System.Globalization;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using PelbeVan.Core.Boost.Pc;
using PelbeVan.Core.Checkup;
using PelbeVan.Core.Live;
using PelbeVan.Core.Localization;
using PelbeVan.Core.Models;

namespace PelbeVan.Core.Tests.Localization;

public class StringsTests
{
    /// <summary>
    /// A key starts with a capital letter and has at least one dotted segment, so "Speed.Refused"
    /// and "Lever.pc.power.Title" match, while "Speed" and "speed.x" do not.
    /// </summary>
    static readonly Regex KeyShape = new(@"^[A-Z][A-Za-z0-9]*(\.[A-Za-z0-9_]+)+$");
    /// <summary>
    /// The match ends at the call's opening parenthesis, which is where Arguments starts reading.
    /// </summary>
    static readonly Regex Call = new(@"\b(Text\.Of|Loc\.T|Loc\.F|Loc\.Get)\s*\(");
    /// <summary>
    /// Captures the prefix of a key assembled at run time: both "Lever." + id and
    /// $"Lever.{id}.Title" yield "Lever.".
    /// </summary>
    static readonly Regex BuiltPrefix = new(@"\$?""([A-Z][\w.]*\.)(?:""\s*\+|\{)");
    /// <summary>
    /// A composite format item with an optional alignment or format, such as "{0:N1}", captures its
    /// index 0. The lookbehind skips an item escaped as "{{0}}".
    /// </summary>
    static readonly Regex Placeholder = new(@"(?<!\{)\{(\d+)(?:[,:][^}]*)?\}");

    /// <summary>
    /// Reads the sources of both parts: every literal key passed to Text.Of/Loc.T/Loc.F/Loc.Get
    /// (with the number of values its callers pass), every key-shaped literal that is handed on
    /// through a variable (same prefix as a bundle key), the XAML {loc:T Key=...} keys, and the
    /// families the code builds from enums, catalogs and ids.
    /// </summary>
    [Fact]
    public void Every_key_the_code_uses_is_in_the_bundle_with_enough_placeholders()
    {
        // Only the neutral English set is read, with no parent fallback, as a key-to-text map.
        var bundle = Loc.Resources.GetResourceSet(CultureInfo.InvariantCulture, true, false)!
            .Cast<DictionaryEntry>().ToDictionary(e => (string)e.Key, e => (string)e.Value!);
        // Each prefix is the text before a bundle key's first dot. It decides which bare literals
        // in code count as keys.
        var prefixes = bundle.Keys.Select(k => k[..k.IndexOf('.')]).ToHashSet();
        var used = new Dictionary<string, int>();
        // Keeps the largest value count any caller passes. A key used once with 2 values and once
        // with none stays at 2.
        void Use(string key, int args = 0) => used[key] = Math.Max(args, used.GetValueOrDefault(key));
        // built holds run-time prefixes, family holds the keys this test enumerates itself, and
        // xaml holds the keys used as XAML labels.
        var built = new HashSet<string>();
        var family = new HashSet<string>();
        var xaml = new HashSet<string>();
        void Fam(string key, int args = 0) { family.Add(key); Use(key, args); }

        var root = Root();
        // Reads a file under Core's src folder as text, for the catalog scans below.
        string Src(string path) => File.ReadAllText(Path.Combine(root, "PelbeVan.Core/src", path));
        // Scans every file in both project folders, skipping the obj and bin build-output folders.
        foreach (var file in new[] { "PelbeVan.App", "PelbeVan.Core" }
                     .SelectMany(d => Directory.EnumerateFiles(Path.Combine(root, d), "*.*", SearchOption.AllDirectories))
                     .Where(f => !f.Contains($"{Path.DirectorySeparatorChar}obj{Path.DirectorySeparatorChar}")
                                 && !f.Contains($"{Path.DirectorySeparatorChar}bin{Path.DirectorySeparatorChar}")))
        {
            // In XAML, only Key= values of key shape count. Each is used with no values and is
            // recorded as a label.
            if (file.EndsWith(".xaml"))
                foreach (Match m in Regex.Matches(File.ReadAllText(file), @"Key=([A-Za-z0-9_.]+)"))
                    if (KeyShape.IsMatch(m.Groups[1].Value)) { Use(m.Groups[1].Value); xaml.Add(m.Groups[1].Value); }
            if (!file.EndsWith(".cs")) continue;
            // Comments are blanked first, so keys in commented-out code do not count as used.
            var code = StripComments(File.ReadAllText(file));
            foreach (Match m in Call.Matches(code))
            {
                var args = Arguments(code, m.Index + m.Length);
                // For Text.Of and Loc.F, every argument after the key is a value, so
                // Text.Of("Speed.Refused", "M-Lab", 429) records 2. Loc.T and Loc.Get record 0.
                var count = m.Groups[1].Value is "Text.Of" or "Loc.F" ? args.Count - 1 : 0;
                foreach (var key in LiteralKeys(args[0])) Use(key, count);
                // A first argument assembled from a prefix leaves that prefix to be matched
                // against a family below.
                foreach (Match p in BuiltPrefix.Matches(args[0])) built.Add(p.Groups[1].Value);
            }
            // Any plain literal whose prefix is also a bundle prefix counts as used. This catches
            // keys kept in fields or passed on through variables.
            foreach (var key in LiteralKeys(code).Where(k => prefixes.Contains(k[..k.IndexOf('.')])))
                Use(key);
        }

        // From here on, key families are enumerated from the enums, catalogs and data files that
        // build them; each enum name gives its key, and some families add a ".Tip".
        foreach (var n in Enum.GetNames<Effect>()) { Fam("Effect." + n); Fam("Effect." + n + ".Tip"); }
        foreach (var n in Enum.GetNames<Risk>()) { Fam("Risk." + n); Fam("Risk." + n + ".Tip"); }
        foreach (var n in Enum.GetNames<PelbeVan.Core.Diagnostics.Verdict>()) Fam("Verdict." + n);
        foreach (var n in Enum.GetNames<OutageScope>()) { Fam("Scope." + n); Fam("Live.Scope." + n); }
        foreach (var n in Enum.GetNames<LiveEventKind>()) { Fam("Alert.Title." + n); Fam("Live.Kind." + n); }
        foreach (var n in Enum.GetNames<CheckupImpact>()) Fam("Pc.Impact." + n);
        foreach (var n in Enum.GetNames<CheckupArea>()) Fam("Pc.Area." + n);
        // Each FixVerdict text must hold two values.
        foreach (var n in Enum.GetNames<FixVerdict>()) Fam("Pc.Fix." + n, 2);
        // Area names are the string first argument of each new Finding(...) in the analysis
        // source.
        foreach (Match m in Regex.Matches(Src("Diagnostics/ConnectionAnalysis.cs"), @"new Finding\(""(\w+)"""))
            Fam("Check.Area." + m.Groups[1].Value);
        // Tweak ids are lowercase dotted names passed to Adv( or TweakInfo( in the catalog source,
        // and each needs a Title and a Desc.
        foreach (Match m in Regex.Matches(Src("Tweaks/TweakCatalog.cs"), @"(?:Adv|TweakInfo)\(""([a-z]+\.[a-z0-9]+)"""))
        { Fam("Tweak." + m.Groups[1].Value + ".Title"); Fam("Tweak." + m.Groups[1].Value + ".Desc"); }
        // Net lever ids come from the LeverId = "net.…" assignments in the Boost/Net sources.
        var netLevers = Directory.EnumerateFiles(Path.Combine(root, "PelbeVan.Core/src/Boost/Net"), "*.cs")
            .SelectMany(f => Regex.Matches(File.ReadAllText(f), @"LeverId = ""(net\.\w+)""").Select(m => m.Groups[1].Value));
        foreach (var id in PcLevers.All.Concat(netLevers))
        { Fam($"Lever.{id}.Title"); Fam($"Lever.{id}.Desc"); }
        // Only PC levers and these three net levers need a What text.
        foreach (var id in PcLevers.All.Concat(["net.upload", "net.updates", "net.dscp"])) Fam($"Lever.{id}.What");
        // An entry written as ["Name"] = ["A", "B"] in the checkup source yields Checkup.Pc.Name.A
        // and Checkup.Pc.Name.B.
        foreach (Match m in Regex.Matches(Src("Checkup/PcCheckup.cs"), @"\[""(\w+)""\] = \[([^\]]*)\]"))
            foreach (Match part in Regex.Matches(m.Groups[2].Value, @"""(\w+)"""))
                Fam($"Checkup.Pc.{m.Groups[1].Value}.{part.Groups[1].Value}");
        // Interpolated Key = $"{KeyRoot}Name" entries yield Checkup.Pc.Name.
        foreach (Match m in Regex.Matches(Src("Checkup/PcCheckup.cs"), @"Key = \$""\{KeyRoot\}(\w+)"""))
            Fam("Checkup.Pc." + m.Groups[1].Value);
        Fam($"Tweak.{PelbeVan.Core.Services.StartupTask.JournalId}.Title");
        // Each of the two Lic keys gets a ResetOn text holding one value and a ResetNow text.
        foreach (var k in new[] { "Lic.OtherPc", "Lic.HardwareChanged" }) { Fam(k + "ResetOn", 1); Fam(k + "ResetNow"); }

        // Data files: a game-config check's texts, a PC rule's title and detail.
        var advice = Path.Combine(root, "PelbeVan.Core/src/Games/game-config-advice.json");
        // A data file that does not exist adds no family and does not fail the test.
        if (File.Exists(advice))
            foreach (var check in JsonNode.Parse(File.ReadAllText(advice))!["files"]!.AsArray()
                         .SelectMany(f => f!["checks"]!.AsArray()))
            {
                // Each check needs Title, Detail and Ok, plus one Step key per step, so "steps": 3
                // adds Step1 to Step3.
                var key = "Checkup.Game." + (string)check!["id"]!;
                foreach (var part in new[] { "Title", "Detail", "Ok" }
                             .Concat(Enumerable.Range(1, (int)check["steps"]!).Select(n => "Step" + n)))
                    Fam(key + "." + part);
            }
        var rules = Path.Combine(root, "PelbeVan.Core/src/Pc/pc-rules.json");
        if (File.Exists(rules))
            foreach (var rule in JsonNode.Parse(File.ReadAllText(rules))!["rules"]!.AsArray())
            {
                Fam("PcRule." + (string)rule!["id"]! + ".Title");
                // Detail must hold as many values as the rule's args array has entries, or none
                // when it has no args.
                Fam("PcRule." + (string)rule["id"]! + ".Detail", rule["args"]?.AsArray().Count ?? 0);
            }

        var missing = used.Keys.Where(k => !bundle.ContainsKey(k)).Order().ToList();
        // Compares distinct placeholder indexes, not which ones. Passing 2 values to "{0} of {0}"
        // finds only one index and is reported.
        var short_ = used.Where(u => bundle.TryGetValue(u.Key, out var v) && u.Value > 0
                && Placeholder.Matches(v).Select(p => p.Groups[1].Value).Distinct().Count() < u.Value)
            .Select(u => $"{u.Key} ({u.Value} values)").Order().ToList();
        // A built prefix that no family key starts with means the code builds keys this test never
        // checks.
        var unbuilt = built.Where(p => !family.Any(k => k.StartsWith(p, StringComparison.Ordinal))).Order().ToList();
        // A XAML label is shown as it stands: no value fills a placeholder in it, so "{0}" would show.
        var xamlValues = xaml.Where(k => bundle.TryGetValue(k, out var v) && Placeholder.IsMatch(v)).Order().ToList();
        // A walk that finds 1000 keys or fewer would let the other asserts pass on too little.
        // That usually means the root or the regexes went wrong.
        Assert.True(used.Count > 1000, $"only {used.Count} keys found: the source walk is broken");
        Assert.True(missing.Count == 0, "missing from Strings.resx: " + string.Join(", ", missing));
        Assert.True(unbuilt.Count == 0, "keys built at run time from a prefix this test does not enumerate: " + string.Join(", ", unbuilt));
        Assert.True(short_.Count == 0, "fewer placeholders than values passed: " + string.Join(", ", short_));
        Assert.True(xamlValues.Count == 0, "XAML labels with a placeholder: " + string.Join(", ", xamlValues));
    }

    [Fact]
    public void A_formatted_key_shows_its_values_and_nested_texts()
    {
        // With the invariant culture, both values must appear, no brace may be left, and the key
        // itself must not be returned.
        var refused = Text.Of("Speed.Refused", "M-Lab", 429).ToString(CultureInfo.InvariantCulture);
        Assert.Contains("M-Lab", refused);
        Assert.Contains("429", refused);
        Assert.DoesNotContain("{", refused);
        Assert.NotEqual("Speed.Refused", refused);

        // A nested Text is resolved to its own text, not shown as its key.
        var done = Text.Of("Check.Done", Text.Of("Verdict.Fix")).ToString(CultureInfo.InvariantCulture);
        Assert.Contains(Loc.Get("Verdict.Fix", CultureInfo.InvariantCulture), done);
        Assert.DoesNotContain("Verdict.Fix", done);
    }

    static string Root()
    {
        // Climbs from the test binaries' folder until a folder holds PelbeVan.sln, and throws once
        // the file-system root is passed.
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (dir is not null && !File.Exists(Path.Combine(dir.FullName, "PelbeVan.sln"))) dir = dir.Parent;
        return dir?.FullName ?? throw new DirectoryNotFoundException("PelbeVan.sln not found above the test binaries");
    }

    /// <summary>Plain "..." literals shaped like a key; interpolated ones and those joined with + are
    /// built at run time and left to the families above.</summary>
    static IEnumerable<string> LiteralKeys(string code)
    {
        // Matches a one-line "..." literal that allows escapes. The lookbehind rejects
        // interpolated and verbatim strings and a quote that follows another quote or a word
        // character.
        foreach (Match m in Regex.Matches(code, @"(?<![$@""\w])""((?:[^""\\\n]|\\.)*)"""))
        {
            var before = code[..m.Index].TrimEnd();
            var after = code[(m.Index + m.Length)..].TrimStart();
            // A literal with + on either side is part of a concatenation, so it is a prefix rather
            // than a whole key.
            if (before.EndsWith('+') || after.StartsWith('+')) continue;
            if (KeyShape.IsMatch(m.Groups[1].Value)) yield return m.Groups[1].Value;
        }
    }

    /// <summary>The top-level arguments of a call, from just after its opening parenthesis.</summary>
    static List<string> Arguments(string code, int i)
    {
        var args = new List<string>();
        var start = i;
        // depth counts open brackets of any kind, so commas inside nested calls, arrays or
        // initializers do not split arguments. For example, Text.Of("A.B", x, f(1, 2)) gives three
        // arguments.
        for (var depth = 0; i < code.Length; i++)
        {
            var c = code[i];
            // String and char literals are skipped with their escapes, so a comma or parenthesis
            // inside them is ignored. The loop's i++ then steps past the closing quote.
            if (c is '"' or '\'')
                for (i++; i < code.Length && code[i] != c; i++) { if (code[i] == '\\') i++; }
            else if (c is '(' or '[' or '{') depth++;
            else if (c is ')' or ']' or '}' && depth-- == 0) break;
            else if (c == ',' && depth == 0) { args.Add(code[start..i]); start = i + 1; }
        }
        // The last argument runs up to the closing parenthesis, or to the end of the code if none
        // was found.
        args.Add(code[start..Math.Min(i, code.Length)]);
        return args;
    }

    /// <summary>Blanks // and /* */ comments, leaving string literals (a URL's // included) alone.</summary>
    static string StripComments(string s)
    {
        var b = new StringBuilder(s.Length);
        for (var i = 0; i < s.Length; i++)
        {
            if (s[i] == '/' && i + 1 < s.Length && s[i + 1] is '/' or '*')
            {
                var end = s[i + 1] == '/' ? s.IndexOf('\n', i) : s.IndexOf("*/", i + 2, StringComparison.Ordinal) + 2;
                // When no terminator is found, IndexOf gives -1 (or 1 after the +2), and the
                // comment runs to the end of the text.
                if (end <= 1) end = s.Length;
                // The newlines inside a block comment are kept, so the output has as many lines as
                // the input.
                b.Append('\n', s.AsSpan(i, end - i).Count('\n'));
                i = end - 1;
                continue;
            }
            if (s[i] is '"' or '\'')
            {
                var q = s[i];
                // In a verbatim string a backslash is plain text. A doubled quote just ends one
                // literal and starts the next.
                var verbatim = i > 0 && s[i - 1] == '@';
                var j = i + 1;
                for (; j < s.Length && s[j] != q; j++)
                    if (s[j] == '\\' && !verbatim) j++;
                // The literal is copied whole, with its quotes, so a // inside it is not treated
                // as a comment. An unterminated literal is copied up to the end of the text.
                b.Append(s, i, Math.Min(j + 1, s.Length) - i);
                i = j;
                continue;
            }
            b.Append(s[i]);
        }
        return b.ToString();
    }
}
