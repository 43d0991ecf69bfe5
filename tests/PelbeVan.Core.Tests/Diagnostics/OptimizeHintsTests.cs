/*
 * Checks OptimizeHints.From, which turns a connection report and the tweak list into ordered
 * hints, each pointing at the page where it can be acted on.
 */
using PelbeVan.Core.Diagnostics;
using PelbeVan.Core.Models;

namespace PelbeVan.Core.Tests.Diagnostics;

public class OptimizeHintsTests
{
    /// <summary>
    /// Builds a recommended network tweak that is supported and not in the journal; applied and
    /// advanced vary per test.
    /// </summary>
    private static TweakStatus Tweak(string id, bool applied = false, bool advanced = false) =>
        new(new TweakInfo(id, TweakCategory.Network, default, default, false, Recommended: true, Advanced: advanced),
            Supported: true, Applied: applied, InJournal: false);

    [Fact]
    public void A_report_turns_into_hints_for_what_is_still_open()
    {
        var r = new ConnectionReport(DateTimeOffset.UtcNow, WiFi: true,
            new PingResult("router", new PingStats(100, 2, 3, 2, 5, 1)), new PingResult("internet", new PingStats(25, 0, 20, 18, 25, 2)),
            new DnsCheck(40, 0, "Cloudflare", 12), Load: new LoadCheck(20, 30, 100, "x"), null, null, [],
            LoadUp: new LoadCheck(20, 270, 20, "x"));
        // c is applied, d is advanced and b is turned off by the user below; that leaves one tweak
        // open, the count asserted for the tweaks hint.
        IReadOnlyList<TweakStatus> tweaks = [Tweak("a"), Tweak("b"), Tweak("c", applied: true), Tweak("d", advanced: true)];

        // Upload under load rises from 20 to 270 ms, DNS at 40 ms trails the 12 ms alternative,
        // and the router on Wi-Fi loses 2 of 100 pings; these give the first three hints.
        var hints = OptimizeHints.From(r, tweaks, netLevers: false, uploadOn: false, turnedOff: new HashSet<string> { "b" });

        Assert.Equal([("upload", HintTarget.GameMode), ("dns", HintTarget.Optimize), ("router", HintTarget.Box), ("tweaks", HintTarget.Optimize)],
            hints.Select(h => (h.Id, h.Target)));
        Assert.Equal("Hint.Router.ActionWifi", hints[2].Action.Key);
        Assert.Equal(1, hints[3].Finding.Args[0]);
        // With the upload guard in place the upload hint goes.
        Assert.DoesNotContain(OptimizeHints.From(r, tweaks, true, true), h => h.Id == "upload");
    }
}
