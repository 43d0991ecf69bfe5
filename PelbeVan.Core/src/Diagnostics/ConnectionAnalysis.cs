/*
 * Turns the raw measurements into an ordered list of findings, one for each checked area, and
 * formats a finished report as copyable text. Each finding holds an area key, a verdict, a
 * summary, and, when the verdict is not Good or NotMeasured, a cause, advice and a note on what
 * the app can do. Analyze always adds the router finding first because the internet finding reads
 * it back from index 0 to decide where to place the blame. The internet and MTU findings can be
 * left out entirely, while the router, DNS, load and upload-load findings are always present.
 */
using PelbeVan.Core.Localization;
namespace PelbeVan.Core.Diagnostics;

// The connection check's analysis: reports three separate places (router, internet,
// DNS) and, for each investigated area, a verdict, the cause, and what the user should
// do. The in-between band is "Watch", not "Fix" - a user's connection is never perfectly
// clean, fixing on a small difference would make the diagnosis look broken.
public static class ConnectionAnalysis
{
    /// <summary>
    /// The router's Good limit depends on the link: 5 ms wired and 15 ms on Wi-Fi. An average of 12
    /// ms is Good on Wi-Fi but Watch when wired.
    /// </summary>
    public const double RouterGoodMsWired = 5;
    public const double RouterGoodMsWifi = 15;
    public const double RouterFixMs = 50;
    public const double RouterJitterWatchMs = 10;
    /// <summary>
    /// Loss thresholds are in percent and shared by the router and internet checks. For example, 1%
    /// is Watch on the internet check but already Watch (any loss above 0) on the router check.
    /// </summary>
    public const double LossWatchPct = 0.5;
    public const double LossFixPct = 2;
    public const double InternetWatchMs = 80;
    public const double InternetJitterWatchMs = 15;
    /// <summary>
    /// A slow DNS finding needs both tests to hold. Current 30 ms against best 18 ms passes the
    /// ratio (30 &gt; 27) but not the 20 ms gap, so it stays Good. Current 50 ms against best 25 ms
    /// passes both and becomes Watch.
    /// </summary>
    public const double DnsSlowRatio = 1.5;
    public const double DnsSlowMs = 20;

    // Speed test grade turned into a finding verdict: good (A+/A) Good, serious enough
    // (B/C) Watch, the rest (D/E/F) Fix.
    public static Verdict LoadVerdict(LoadCheck load) => load.Grade switch
    {
        "A+" or "A" => Verdict.Good,
        "B" or "C" => Verdict.Watch,
        _ => Verdict.Fix,
    };

    /// <summary>
    /// Findings come out in a fixed order: router, internet, dns, load, loadup, mtu. A null load
    /// uses loadSkipped as its summary, and a null loadUp uses loadUpSkipped as its summary.
    /// </summary>
    public static IReadOnlyList<Finding> Analyze(bool wifi, PingResult? router, PingResult? internet, DnsCheck? dns, LoadCheck? load, Text loadSkipped, MtuCheck? mtu, LoadCheck? loadUp = null, Text? loadUpSkipped = null)
    {
        var findings = new List<Finding>();

        // Router: the first segment.
        if (router is null)
        {
            findings.Add(new Finding("router", Verdict.NotMeasured, Text.Of("Check.RouterNone"), null, null, null));
        }
        else
        {
            var s = router.Stats;
            // Zero replies gives NotMeasured rather than Fix, because a gateway that ignores ping
            // says nothing about the link.
            var got = s.Sent - s.Lost;
            var goodMs = wifi ? RouterGoodMsWifi : RouterGoodMsWired;
            // The Fix limits are checked before the Watch limits. A wired link with 0% loss, 3 ms
            // average and 12 ms jitter is Watch only because of the jitter.
            Verdict v = got == 0 ? Verdict.NotMeasured
                : s.LossPercent >= LossFixPct || s.AvgMs >= RouterFixMs ? Verdict.Fix
                : s.LossPercent > 0 || s.AvgMs >= goodMs || s.JitterMs >= RouterJitterWatchMs ? Verdict.Watch
                : Verdict.Good;
            var summary = got == 0
                ? Text.Of("Check.RouterNoReply")
                : Text.Of("Check.PingSummary", s.AvgMs, s.JitterMs, s.LossPercent);
            findings.Add(v == Verdict.Good || v == Verdict.NotMeasured
                ? new Finding("router", v, summary, null, null, null)
                : new Finding("router", v, summary,
                    Text.Of(wifi ? "Check.RouterCauseWifi" : "Check.RouterCause"),
                    Text.Of(wifi ? "Check.RouterAdviceWifi" : "Check.RouterAdvice"),
                    Text.Of("Check.AppCannotLocal")));
        }

        // Internet: the far part (the line between here and the target).
        if (internet is not null)
        {
            var s = internet.Stats;
            var got = s.Sent - s.Lost;
            // findings[0] is always the router finding, since the router block adds exactly one
            // entry in either branch. When the router is Good, any internet trouble is blamed on
            // the provider.
            var routerGood = findings[0].Verdict == Verdict.Good;
            if (got == 0)
            {
                // Unlike the router, an internet target that never answers is a Fix.
                findings.Add(new Finding("internet", Verdict.Fix, Text.Of("Check.InternetNoReply"),
                    Text.Of("Check.InternetDownCause"), Text.Of("Check.InternetDownAdvice"), Text.Of("Check.AppCannotIsp")));
            }
            else
            {
                Verdict v = s.LossPercent >= LossFixPct ? Verdict.Fix
                    : s.LossPercent >= LossWatchPct || s.AvgMs >= InternetWatchMs || s.JitterMs >= InternetJitterWatchMs ? Verdict.Watch
                    : Verdict.Good;
                var summary = Text.Of("Check.PingSummary", s.AvgMs, s.JitterMs, s.LossPercent);
                findings.Add(v == Verdict.Good
                    ? new Finding("internet", v, summary, null, null, null)
                    : new Finding("internet", v, summary,
                        Text.Of(routerGood ? "Check.InternetCauseIsp" : "Check.InternetCauseLocal"),
                        Text.Of(routerGood ? "Check.InternetAdviceIsp" : "Check.InternetAdviceLocal"),
                        Text.Of(routerGood ? "Check.AppCannotIsp" : "Check.AppCannotLocal")));
            }
        }

        // DNS.
        if (dns is null)
        {
            findings.Add(new Finding("dns", Verdict.NotMeasured, Text.Of("Check.DnsNone"), null, null, null));
        }
        else if (dns.CurrentMs is null)
        {
            // CurrentMs is null when the current resolver failed the benchmark. The advice names
            // the fastest alternative, or falls back to a fixed public resolver name when no
            // alternative was usable.
            findings.Add(new Finding("dns", Verdict.Fix, Text.Of("Check.DnsNoReply"),
                Text.Of("Check.DnsNoReplyCause"), Text.Of("Check.DnsAdvice", dns.BestName ?? "Cloudflare"), Text.Of("Check.AppCanDns")));
        }
        else
        {
            var cur = dns.CurrentMs.Value;
            if (dns.BestMs is double best && cur > best * DnsSlowRatio && cur - best >= DnsSlowMs)
                findings.Add(new Finding("dns", Verdict.Watch, Text.Of("Check.DnsSlow", dns.CurrentMs.Value, dns.BestName, best),
                    Text.Of("Check.DnsSlowCause"), Text.Of("Check.DnsAdvice", dns.BestName), Text.Of("Check.AppCanDns")));
            else
                findings.Add(new Finding("dns", Verdict.Good,
                    dns.BestMs is double b ? Text.Of("Check.DnsOk", dns.CurrentMs.Value, b) : Text.Of("Check.DnsOkAlone", dns.CurrentMs.Value), null, null, null));
        }

        // Load: whether latency worsens while the line is busy.
        if (load is null)
        {
            findings.Add(new Finding("load", Verdict.NotMeasured, loadSkipped ?? Text.Of("Check.LoadNotRun"), null, null, null));
        }
        else
        {
            var v = LoadVerdict(load);
            // A saturated run shows the idle latency and loss instead of the loaded numbers and
            // grade.
            var summary = load.Saturated
                ? Text.Of("Check.LoadSaturated", load.IdleMs, load.LossPercent)
                : Text.Of("Check.LoadSummary", load.IdleMs, load.LoadedMs, load.AddedMs, load.Grade);
            findings.Add(v == Verdict.Good
                ? new Finding("load", v, summary, null, null, null)
                : new Finding("load", v, summary, Text.Of("Check.LoadCause"), Text.Of("Check.LoadAdvice"), Text.Of("Check.AppCannotLoad")));
        }

        // Load up: latency under upstream load.
        if (loadUp is null)
        {
            findings.Add(new Finding("loadup", Verdict.NotMeasured, loadUpSkipped ?? Text.Of("Check.LoadNotRun"), null, null, null));
        }
        else
        {
            var v = LoadVerdict(loadUp);
            var summary = loadUp.Saturated
                ? Text.Of("Check.LoadUpSaturated", loadUp.IdleMs, loadUp.LossPercent)
                : Text.Of("Check.LoadUpSummary", loadUp.IdleMs, loadUp.LoadedMs, loadUp.AddedMs, loadUp.Grade);
            findings.Add(v == Verdict.Good
                ? new Finding("loadup", v, summary, null, null, null)
                : new Finding("loadup", v, summary, Text.Of("Check.LoadUpCause"), Text.Of("Check.LoadUpAdvice"), Text.Of("Check.AppLoadUp")));
        }

        // MTU: an anomaly - Watch, because it usually only affects a few applications (VPN).
        if (mtu is { Anomaly: true })
        {
            // Only an anomalous MTU result adds a finding. A normal result or a null result adds
            // nothing.
            findings.Add(new Finding("mtu", Verdict.Watch, Text.Of("Check.MtuAnomaly", mtu.PathMtu, mtu.LocalMtu),
                Text.Of("Check.MtuCause"), Text.Of("Check.MtuAdvice"), Text.Of("Check.AppCannotMtu")));
        }

        return findings;
    }

    // Report's clipboard text: a copyable version designed to be pasted as-is into a technical support chat.
    public static string ToPlainText(ConnectionReport r, string appVersion, string windows)
    {
        var b = new System.Text.StringBuilder();
        // The UTC timestamp is converted to local time and printed in the culture's short
        // date-and-time pattern.
        b.AppendLine(Loc.F("Check.CopyHeader", appVersion, r.AtUtc.ToLocalTime().ToString("g", Loc.Culture)));
        b.AppendLine(Loc.F("Check.CopyContext", windows, Loc.T(r.WiFi ? "Check.WiFi" : "Check.Ethernet")));
        b.AppendLine(Loc.F("Check.CopyOverall", Loc.T("Verdict." + r.Overall)));
        foreach (var f in r.Findings)
        {
            b.AppendLine();
            // The area and verdict are looked up as localization keys built from the area string
            // and the enum name.
            b.AppendLine($"[{Loc.T("Check.Area." + f.Area)}] {Loc.T("Verdict." + f.Verdict)}");
            b.AppendLine(f.Summary.ToString());
            // Cause and advice appear only on findings that carry them. The "what the app can do"
            // text is never copied.
            if (f.Cause is { } cause) b.AppendLine(Loc.F("Check.CopyCause", cause));
            if (f.Advice is { } advice) b.AppendLine(Loc.F("Check.CopyAdvice", advice));
        }
        // TrimEnd removes the newline left by the final AppendLine.
        return b.ToString().TrimEnd();
    }
}
