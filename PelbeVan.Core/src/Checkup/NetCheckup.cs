/*
 * Turns a connection report, speed-test records, Wi-Fi details, setting flags and a game-region
 * measurement into network checkup cards, each with an impact, a state, a detail text and steps.
 * Build first decides whether the report is usable and picks the freshest speed test, then derives
 * download and upload load figures that the queue, guard and updates cards share. Each card method
 * gets only the pieces it needs and returns one card, except the region method, which may return
 * none. Build then sorts the cards by state rank and impact.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PelbeVan.Core.Boost.Net;
using PelbeVan.Core.Diagnostics;
using PelbeVan.Core.Games;
using PelbeVan.Core.Localization;

namespace PelbeVan.Core.Checkup
{
    /// <summary>
    /// Сеть владельца на языке обычного человека: не «пинг 5 мс», а что не так и что нажать.
    /// Роутер и провайдер разведены — у каждого своя причина и своя точка в его интерфейсе.
    /// </summary>
    public static class NetCheckup
    {
        /// <summary>
        /// Load result for one direction, taken from the report or a speed test: Grade drives the
        /// verdict, Measure is the ready-made text for the card, and Mbps (null when unknown) feeds
        /// the suggested router rate.
        /// </summary>
        private sealed record LoadInfo(string Grade, Text Measure, double? Mbps);

        /// <summary>
        /// A report older than this is treated as absent, so every report-based card falls back to
        /// its "unmeasured" wording.
        /// </summary>
        public static readonly TimeSpan MaxReportAge = TimeSpan.FromDays(30);
        /// <summary>
        /// Speed-test freshness uses the same limit as UploadRules, so this checkup and the upload
        /// guard agree on which test still counts.
        /// </summary>
        public static TimeSpan MaxSpeedTestAge => UploadRules.MaxTestAge;

        public const string MeasureSource = "pelbevan:measure";
        /// <summary>
        /// Stable card identifiers; each card method uses exactly one of them.
        /// </summary>
        public const string IdCheck = "net.check";
        public const string IdLink = "net.link";
        public const string IdRouter = "net.router";
        public const string IdInternet = "net.internet";
        public const string IdQueueDown = "net.queue.down";
        public const string IdQueueUp = "net.queue.up";
        public const string IdUploadGuard = "net.upload.guard";
        public const string IdSpeedTest = "net.speedtest";
        public const string IdDns = "net.dns";
        public const string IdMtu = "net.mtu";
        public const string IdUpdates = "net.updates";
        public const string IdDscp = "net.dscp";
        public const string IdRegion = "net.region";

        /// <summary>Меньше попыток у лучшего региона — замер не считается надёжным.</summary>
        public const int RegionMinAttempts = 20;

        /// <summary>Медиана лучшего региона от этого значения — сервер «далеко».</summary>
        public const double RegionFarMs = 80;

        /// <summary>
        /// A Wi-Fi gateway jitter at or above this, still under 10 ms, marks the link as shaky
        /// rather than unstable.
        /// </summary>
        public const double WifiJitterMediumMs = 3;
        /// <summary>
        /// Share of the measured speed suggested as the router's QoS limit: 100 Mbps gives a
        /// suggested 90.
        /// </summary>
        public const double QosShare = 0.9;

        /// <summary>
        /// Windows Settings URIs, attached to cards as the page where the user can act.
        /// </summary>
        public const string LinkWifi = "ms-settings:network-wifi";
        public const string LinkEthernet = "ms-settings:network-ethernet";
        public const string LinkStatus = "ms-settings:network-status";
        public const string LinkVpn = "ms-settings:network-vpn";
        public const string LinkDelivery = "ms-settings:delivery-optimization";
        public const string LinkBufferbloat = "https://www.bufferbloat.net/projects/bloat/wiki/What_can_I_do_about_Bufferbloat/";

        /// <summary>
        /// Reference pages attached to cards as the source behind their advice.
        /// </summary>
        public const string SourceAqm = "https://www.rfc-editor.org/rfc/rfc7567";
        public const string SourcePmtu = "https://www.rfc-editor.org/rfc/rfc1191";
        public const string SourceNdt = "https://www.measurementlab.net/tests/ndt/";
        public const string SourceDelivery = "https://learn.microsoft.com/windows/deployment/do/waas-delivery-optimization-reference";
        public const string SourceQos = "https://learn.microsoft.com/windows-server/networking/technologies/qos/qos-policy-top";

        /// <summary>
        /// One shared empty list for cards that need no steps.
        /// </summary>
        private static readonly IReadOnlyList<Text> NoSteps = Array.Empty<Text>();

        /// <summary>
        /// Порядок карточек: сначала рекомендации, затем то, что делается «в игре», затем справка.
        /// </summary>
        private static int StateRank(CheckupState s) => s switch
        {
            CheckupState.ToDo => 0,         // рекомендация — наперёд
            CheckupState.AutoInGame => 1,
            CheckupState.Info => 2,
            _ => 3,
        };

        /// <summary>
        /// The network half of the checkup, one card per point, recommendations first. A report
        /// counts only while fresh and taken on the link in use now; the speed test only while
        /// fresh.
        /// </summary>
        public static IReadOnlyList<CheckupItem> Build(NetCheckupInput input)
        {
            // The report counts only when it is fresh and, if the current link type is known, was
            // taken on that same link; an unknown link type does not disqualify it.
            var usable = input.Report is { } report && Fresh(report.AtUtc, input.NowUtc, MaxReportAge)
                && (input.OnWifi is null || report.WiFi == input.OnWifi);
            // r is null whenever the report is unusable, so every card built from r treats a stale
            // or other-link report the same as no report.
            var r = usable ? input.Report : null;
            // Only fresh tests are considered here, and the latest of them wins; an empty list or
            // all-stale tests give null.
            var test = input.SpeedTests.Where(t => Fresh(t.AtUtc, input.NowUtc, MaxSpeedTestAge))
                .OrderByDescending(t => t.AtUtc).FirstOrDefault();
            // Download and upload are derived separately, each preferring the report's load check
            // over the speed test.
            var down = LoadFrom(r?.Load, r?.AtUtc, test, false);
            var up = LoadFrom(r?.LoadUp, r?.AtUtc, test, true);
            // Uplink knowledge comes from UploadRules over the whole test list, not from the
            // single test picked above.
            var uplinkKnown = UploadRules.UplinkFrom(input.SpeedTests, input.NowUtc) is not null;

            // RegionItem can return null; OfType below drops it, so the list has one card fewer
            // when there is no region measurement.
            var items = new[]
            {
                CheckItem(input, usable), LinkItem(input, r), RouterItem(r), InternetItem(r),
                QueueItem(down, false), QueueItem(up, true), GuardItem(up, input.NetLevers, uplinkKnown),
                SpeedTestItem(input, uplinkKnown), DnsItem(r), MtuItem(r), UpdatesItem(input, down), DscpItem(input),
                RegionItem(input.Region),
            };
            // OrderBy is stable, so cards of equal rank and impact keep the order above.
            return items.OfType<CheckupItem>().OrderBy(i => StateRank(i.State)).ThenBy(i => i.Impact).ToList();
        }

        /// <summary>
        /// Ok only when the report is usable; otherwise the text says why, in this order: report
        /// from the other link type, report present but rejected (stale or dated more than five
        /// minutes ahead), or no report at all.
        /// </summary>
        private static CheckupItem CheckItem(NetCheckupInput input, bool usable) =>
            usable
                ? Item(IdCheck, CheckupImpact.Low, CheckupState.Ok, "Checkup.Net.Check.Title",
                    Text.Of("Checkup.Net.Check.Recent", Local(input.Report!.AtUtc)), NoSteps, null, MeasureSource)
                : Item(IdCheck, CheckupImpact.Medium, CheckupState.ToDo, "Checkup.Net.Check.Title",
                    input.Report is { } r && input.OnWifi is { } onWifi && r.WiFi != onWifi
                        ? Text.Of("Checkup.Net.Check.OtherLink", Local(r.AtUtc))
                        : input.Report is { } old
                            ? Text.Of("Checkup.Net.Check.Old", Local(old.AtUtc))
                            : Text.Of("Checkup.Net.Check.Never"),
                    Steps("Checkup.Net.Step.RunCheck", "Checkup.Net.Step.AcceptMlab", "Checkup.Net.Step.StayIdle"), null, MeasureSource);

        /// <summary>
        /// Steps for cards that need a fresh idle measurement; the load variant instead asks to
        /// accept the external load test.
        /// </summary>
        private static IReadOnlyList<Text> MeasureSteps() => Steps("Checkup.Net.Step.RunCheck", "Checkup.Net.Step.StayIdle");
        private static IReadOnlyList<Text> MeasureLoadSteps() => Steps("Checkup.Net.Step.RunCheck", "Checkup.Net.Step.AcceptMlab");

        /// <summary>
        /// Judges the link type first; only Wi-Fi goes on to stability, signal and band checks, in
        /// falling order of severity, so the first matching rule sets the card.
        /// </summary>
        private static CheckupItem LinkItem(NetCheckupInput input, ConnectionReport? r)
        {
            // Link type unknown: only an informational card pointing to the network status page.
            if (input.OnWifi is null)
                return Item(IdLink, CheckupImpact.Low, CheckupState.Info, "Checkup.Net.Link.Title",
                    Text.Of("Checkup.Net.Link.Unknown"),
                    Steps("Checkup.Net.Step.CheckConnected", "Checkup.Net.Step.RunCheck"), LinkStatus, MeasureSource);

            // Cable needs no advice, so it is Ok without steps.
            if (input.OnWifi == false)
                return Item(IdLink, CheckupImpact.Low, CheckupState.Ok, "Checkup.Net.Link.Title",
                    Text.Of("Checkup.Net.Link.Cable"), NoSteps, LinkEthernet, MeasureSource);

            // Wi-Fi details are ignored when access is limited, so signal and band rules below see
            // null.
            var wifi = input.Wifi is { AccessLimited: false } w ? w : null;
            // Gateway ping counts only if at least one echo came back; a silent gateway is left to
            // the router card.
            var stats = r?.Router?.Stats is { } rs && rs.Sent - rs.Lost > 0 ? rs : null;

            // Shared steps for the Wi-Fi problem cards: cable first, then either switching to the
            // highest other band of the same network (when on 2.4 GHz and one exists) or moving
            // closer, then settings and a recheck.
            var steps = new List<Text> { Text.Of("Checkup.Net.Step.Cable") };
            if (wifi is { BandGhz: 2.4 } g && g.SameSsidOtherBands.Count > 0)
                steps.Add(Text.Of("Checkup.Net.Step.Wifi5", g.SameSsidOtherBands.Max()));
            else
                steps.Add(Text.Of("Checkup.Net.Step.WifiCloser"));
            steps.Add(Text.Of("Checkup.Net.Step.WifiSettings"));
            steps.Add(Text.Of("Checkup.Net.Step.Recheck"));

            if (stats is not null)
            {
                var ping = PingText(stats);
                // Example: 2 lost echoes, or jitter 12 ms, makes the card High whatever the
                // average.
                if (stats.Lost > 0 || stats.JitterMs >= 10) // unstable
                    return Item(IdLink, CheckupImpact.High, CheckupState.ToDo, "Checkup.Net.Link.Title",
                        Text.Of("Checkup.Net.Link.WifiUnstable", ping), steps, LinkWifi, MeasureSource);
                // Example: no loss, jitter 4 ms and average 9 ms is Medium, as is jitter 1 ms with
                // average 18 ms.
                if (stats.JitterMs >= WifiJitterMediumMs || stats.AvgMs >= 15)
                    return Item(IdLink, CheckupImpact.Medium, CheckupState.ToDo, "Checkup.Net.Link.Title",
                        Text.Of("Checkup.Net.Link.WifiShaky", ping), steps, LinkWifi, MeasureSource);
            }

            // Signal is checked only after ping, so a weak signal with unstable ping still shows
            // the ping-based text.
            if (wifi?.RssiDbm is { } rssi && rssi <= -70) // слабый сигнал
                return Item(IdLink, CheckupImpact.Medium, CheckupState.ToDo, "Checkup.Net.Link.Title",
                    Text.Of("Checkup.Net.Link.WifiWeak", rssi), steps, LinkWifi, MeasureSource);

            // A 2.4 GHz connection is flagged only if the same network also offers another band,
            // reported with the highest one.
            if (wifi is { BandGhz: 2.4 } && wifi.SameSsidOtherBands.Count > 0)
                return Item(IdLink, CheckupImpact.Medium, CheckupState.ToDo, "Checkup.Net.Link.Title",
                    Text.Of("Checkup.Net.Link.Wifi24", wifi.SameSsidOtherBands.Max()), steps, LinkWifi, MeasureSource);

            // Gateway ping passed every check: Wi-Fi is stable, but the card stays informational
            // and still suggests a cable.
            if (stats is not null)
                return Item(IdLink, CheckupImpact.Low, CheckupState.Info, "Checkup.Net.Link.Title",
                    Text.Of("Checkup.Net.Link.WifiStable", PingText(stats)),
                    Steps("Checkup.Net.Step.Cable", "Checkup.Net.Step.Recheck"), LinkWifi, MeasureSource);

            // No usable ping and nothing else flagged: Wi-Fi quality is unknown, so the card asks
            // for a check.
            return Item(IdLink, CheckupImpact.Medium, CheckupState.Info, "Checkup.Net.Link.Title",
                Text.Of("Checkup.Net.Link.WifiUnmeasured"),
                Steps("Checkup.Net.Step.RunCheck", "Checkup.Net.Step.Cable"), LinkWifi, MeasureSource);
        }

        private static CheckupItem RouterItem(ConnectionReport? r)
        {
            if (r is null)
                return Item(IdRouter, CheckupImpact.Medium, CheckupState.Info, "Checkup.Net.Router.Title",
                    Text.Of("Checkup.Net.Router.Unmeasured"), MeasureSteps(), null, MeasureSource);

            if (r.Router is null)
                return Item(IdRouter, CheckupImpact.Low, CheckupState.Info, "Checkup.Net.Router.Title",
                    Text.Of("Checkup.Net.Router.NoGateway"), NoSteps, LinkStatus, MeasureSource);

            var stats = r.Router.Stats;
            if (stats.Sent - stats.Lost == 0) // шлюз есть, но молчит — не диагноз «хуже нет», а факт
                return Item(IdRouter, CheckupImpact.Low, CheckupState.Info, "Checkup.Net.Router.Title",
                    Text.Of("Checkup.Net.Router.NoReply"), NoSteps, null, MeasureSource);

            // The steps follow the link type recorded in the report, not the current one; usable
            // reports match it whenever the current type is known.
            var wifi = r.WiFi;
            var steps = wifi
                ? Steps("Checkup.Net.Step.SeeWifi", "Checkup.Net.Step.RebootBox", "Checkup.Net.Step.Recheck")
                : Steps("Checkup.Net.Step.CableSwap", "Checkup.Net.Step.RebootBox", "Checkup.Net.Step.Recheck", "Checkup.Net.Step.IspIfPersist");
            var link = wifi ? LinkWifi : LinkEthernet;

            if (stats.Lost > 0)
                return Item(IdRouter, CheckupImpact.High, CheckupState.ToDo, "Checkup.Net.Router.Title",
                    Text.Of("Checkup.Net.Router.Loss", PingText(stats)), steps, link, MeasureSource);

            // slowMs only matters on cable, where it is 5; on Wi-Fi the condition below reaches it
            // only through the 50 ms bound.
            var slowMs = wifi ? 15 : 5;
            // Example: Wi-Fi at 20 ms average is Ok, cable at 6 ms average or 11 ms jitter is
            // Slow, and either link at 50 ms is Slow.
            if (stats.AvgMs >= 50 || (!wifi && (stats.AvgMs >= slowMs || stats.JitterMs >= 10)))
                return Item(IdRouter, CheckupImpact.Medium, CheckupState.ToDo, "Checkup.Net.Router.Title",
                    Text.Of("Checkup.Net.Router.Slow", PingText(stats)), steps, link, MeasureSource);

            return Item(IdRouter, CheckupImpact.Low, CheckupState.Ok, "Checkup.Net.Router.Title",
                Text.Of("Checkup.Net.Router.Ok", PingText(stats)), NoSteps, null, MeasureSource);
        }

        /// <summary>
        /// Separates "internet unreachable" from loss or jitter that starts at home and from loss
        /// or jitter beyond the router.
        /// </summary>
        private static CheckupItem InternetItem(ConnectionReport? r)
        {
            var internet = r?.Internet;
            if (internet is null)
                return Item(IdInternet, CheckupImpact.Medium, CheckupState.Info, "Checkup.Net.Internet.Title",
                    Text.Of("Checkup.Net.Internet.Unmeasured"), MeasureSteps(), null, MeasureSource);

            var stats = internet.Stats;
            if (stats.Sent - stats.Lost == 0)
                return Item(IdInternet, CheckupImpact.High, CheckupState.ToDo, "Checkup.Net.Internet.Title",
                    Text.Of("Checkup.Net.Internet.Down"),
                    Steps("Checkup.Net.Step.OpenSites", "Checkup.Net.Step.RebootBox", "Checkup.Net.Step.IspStatus"),
                    LinkStatus, MeasureSource);

            // потери есть уже до роутера — проблема дома, не у провайдера
            var homeProblem = r!.Router?.Stats is { } rs && rs.Sent - rs.Lost > 0 && rs.Lost > 0;

            // If the router itself also lost echoes, the same symptoms are blamed on the home
            // network and the card points to the router card. r is not null here, because internet
            // came from it.
            if ((stats.LossPercent >= 0.5 || stats.JitterMs >= 15) && homeProblem)
                return Item(IdInternet, CheckupImpact.Medium, CheckupState.Info, "Checkup.Net.Internet.Title",
                    Text.Of("Checkup.Net.Internet.Local", PingText(stats)),
                    Steps("Checkup.Net.Step.SeeRouter", "Checkup.Net.Step.Recheck"), null, MeasureSource);

            // Example with a clean router: 1% loss is a Medium provider card, 3% loss is High, and
            // jitter 20 ms with no loss is Medium.
            if (stats.LossPercent >= 0.5 || stats.JitterMs >= 15)
                return Item(IdInternet, stats.LossPercent >= 2 ? CheckupImpact.High : CheckupImpact.Medium,
                    CheckupState.Info, "Checkup.Net.Internet.Title",
                    Text.Of("Checkup.Net.Internet.Isp", PingText(stats)),
                    Steps("Checkup.Net.Step.RecheckLater", "Checkup.Net.Step.SendIsp"), null, MeasureSource);

            return Item(IdInternet, CheckupImpact.Low, CheckupState.Ok, "Checkup.Net.Internet.Title",
                Text.Of("Checkup.Net.Internet.Ok", PingText(stats)), NoSteps, null, MeasureSource);
        }

        /// <summary>
        /// The report's load check wins when present with its timestamp; otherwise the speed test's
        /// grade for this direction is used, and null means no load data at all.
        /// </summary>
        private static LoadInfo? LoadFrom(LoadCheck? fromReport, DateTimeOffset? reportAt, SpeedTestRecord? test, bool upload)
        {
            double? mbps = test is null ? null : (upload ? test.UpMbps : test.DownMbps);
            // Speed is kept only if it is a positive finite number; null, zero, negative, NaN and
            // infinity all become null.
            if (mbps is not > 0 or double.PositiveInfinity or double.NaN) mbps = null;

            // A saturated check shows its loss percentage; otherwise it shows the added delay and
            // grade. Its own speed is used if valid, else the speed test's.
            if (fromReport is not null && reportAt is { } at) // замер из отчёта приоритетнее спидтеста
                return new LoadInfo(fromReport.Grade, fromReport.Saturated
                    ? Text.Of("Checkup.Net.Load.Lost", fromReport.LossPercent, Local(at))
                    : Text.Of("Checkup.Net.Load.Ms", fromReport.AddedMs, fromReport.Grade, Local(at)), // прибавка задержки под нагрузкой
                    fromReport.Mbps is > 0 and not (double.PositiveInfinity or double.NaN) ? fromReport.Mbps : mbps);

            // No report load and no fresh test: nothing to grade.
            if (test is null) return null;
            var grade = upload ? test.BufferbloatUp : test.BufferbloatDown;
            // The combined grade stands in for a missing direction grade only when it is good, so
            // a bad combined grade never marks a direction as bad.
            grade ??= IsGood(test.Bufferbloat) ? test.Bufferbloat : null;
            return grade is null ? null : new LoadInfo(grade, Text.Of("Checkup.Net.Load.Grade", grade, Local(test.AtUtc)), mbps);
        }

        /// <summary>
        /// Only "A+" and "A" count as good; anything else, including unknown strings, is treated as
        /// a problem.
        /// </summary>
        private static bool IsGood(string grade) => grade is "A+" or "A";
        /// <summary>
        /// "B" is Medium; every other non-good grade is High.
        /// </summary>
        private static CheckupImpact ImpactOf(string grade) => grade == "B" ? CheckupImpact.Medium : CheckupImpact.High;

        /// <summary>
        /// Builds one card per direction from its LoadInfo: unmeasured, good, or bad with router
        /// QoS steps.
        /// </summary>
        private static CheckupItem QueueItem(LoadInfo? load, bool upload)
        {
            var id = upload ? IdQueueUp : IdQueueDown;
            var key = upload ? "Checkup.Net.QueueUp.Title" : "Checkup.Net.QueueDown.Title";
            if (load is null)
                return Item(id, CheckupImpact.Medium, CheckupState.Info, key,
                    Text.Of(upload ? "Checkup.Net.QueueUp.Unmeasured" : "Checkup.Net.QueueDown.Unmeasured"),
                    MeasureLoadSteps(), LinkBufferbloat, SourceAqm);
            if (IsGood(load.Grade))
                return Item(id, CheckupImpact.Low, CheckupState.Ok, key,
                    Text.Of(upload ? "Checkup.Net.QueueUp.Ok" : "Checkup.Net.QueueDown.Ok", load.Measure),
                    NoSteps, null, MeasureSource);

            var steps = new List<Text> { Text.Of("Checkup.Net.Step.BoxOpen"), Text.Of("Checkup.Net.Step.BoxQos") };
            // The rate step appears only with a known speed: 37 Mbps gives 37 × 0.9 = 33.3,
            // rounded to 33.
            if (load.Mbps is { } m)
                steps.Add(Text.Of(upload ? "Checkup.Net.Step.BoxRateUp" : "Checkup.Net.Step.BoxRateDown",
                    Math.Round(m * QosShare)));
            steps.Add(Text.Of(upload ? "Checkup.Net.Step.BoxNoneUp" : "Checkup.Net.Step.BoxNoneDown"));
            steps.Add(Text.Of("Checkup.Net.Step.Recheck"));
            return Item(id, ImpactOf(load.Grade), CheckupState.ToDo, key,
                Text.Of(upload ? "Checkup.Net.QueueUp.Bad" : "Checkup.Net.QueueDown.Bad", load.Measure),
                steps, LinkBufferbloat, MeasureSource);
        }

        /// <summary>
        /// Upload load decides whether the in-game upload guard is needed; the guard is shown as
        /// automatic only when the levers are on and the uplink speed is known.
        /// </summary>
        private static CheckupItem GuardItem(LoadInfo? up, bool netLevers, bool uplinkKnown)
        {
            if (up is null)
                return Item(IdUploadGuard, CheckupImpact.Medium, CheckupState.Info, "Checkup.Net.Guard.Title",
                    Text.Of("Checkup.Net.Guard.Unknown"), MeasureLoadSteps(), null, MeasureSource);
            if (IsGood(up.Grade))
                return Item(IdUploadGuard, CheckupImpact.Low, CheckupState.Ok, "Checkup.Net.Guard.Title",
                    Text.Of("Checkup.Net.Guard.NotNeeded", up.Measure), NoSteps, null, MeasureSource);

            var impact = ImpactOf(up.Grade);
            // Both conditions met: the guard works in the game, so nothing to do, but the card
            // keeps the grade's impact.
            if (netLevers && uplinkKnown)
                return Item(IdUploadGuard, impact, CheckupState.AutoInGame, "Checkup.Net.Guard.Title",
                    Text.Of("Checkup.Net.Guard.Auto", up.Measure), NoSteps, null, MeasureSource);
            // Levers on but no known uplink speed: the only missing piece is a speed test.
            if (netLevers)
                return Item(IdUploadGuard, impact, CheckupState.ToDo, "Checkup.Net.Guard.Title",
                    Text.Of("Checkup.Net.Guard.NeedsTest", up.Measure),
                    Steps("Checkup.Net.Step.RunSpeedTest", "Checkup.Net.Step.AcceptMlab"), null, MeasureSource);

            // Levers off: the steps enable them, and add a speed test only if the uplink is also
            // unknown.
            var steps = new List<Text> { Text.Of("Checkup.Net.Step.OpenPlay"), Text.Of("Checkup.Net.Step.EnableNetLevers") };
            if (!uplinkKnown) steps.Add(Text.Of("Checkup.Net.Step.RunSpeedTest"));
            return Item(IdUploadGuard, impact, CheckupState.ToDo, "Checkup.Net.Guard.Title",
                Text.Of("Checkup.Net.Guard.Off", up.Measure), steps, null, MeasureSource);
        }

        /// <summary>
        /// Unlike Build, this looks at the latest test of any age, so an old test still gives its
        /// date in the Old text.
        /// </summary>
        private static CheckupItem SpeedTestItem(NetCheckupInput input, bool uplinkKnown)
        {
            var last = input.SpeedTests.OrderByDescending(t => t.AtUtc).FirstOrDefault();

            // Ok needs both a known uplink and at least one test; the figures shown are from the
            // latest test.
            if (uplinkKnown && last is not null)
                return Item(IdSpeedTest, CheckupImpact.Low, CheckupState.Ok, "Checkup.Net.SpeedTest.Title",
                    Text.Of("Checkup.Net.SpeedTest.Recent", Local(last.AtUtc), last.DownMbps, last.UpMbps),
                    NoSteps, null, SourceNdt);

            // A missing test matters more when the network levers are on, since the guard depends
            // on the uplink speed.
            var impact = input.NetLevers ? CheckupImpact.Medium : CheckupImpact.Low;
            var detail = last is null ? Text.Of("Checkup.Net.SpeedTest.Never")
                : Text.Of("Checkup.Net.SpeedTest.Old", Local(last.AtUtc));
            return Item(IdSpeedTest, impact, CheckupState.ToDo, "Checkup.Net.SpeedTest.Title", detail,
                Steps("Checkup.Net.Step.RunSpeedTest", "Checkup.Net.Step.AcceptMlab", "Checkup.Net.Step.StayIdleTest"),
                SourceNdt, SourceNdt);
        }

        /// <summary>
        /// Compares the current DNS server's response time with the best alternative found by the
        /// report.
        /// </summary>
        private static CheckupItem DnsItem(ConnectionReport? r)
        {
            if (r is null)
                return Item(IdDns, CheckupImpact.Low, CheckupState.Info, "Checkup.Net.Dns.Title",
                    Text.Of("Checkup.Net.Dns.Unmeasured"), MeasureSteps(), null, MeasureSource);

            var dns = r.Dns;
            if (dns is null) // DNS-сервер не найден — сравнивать нечего
                return Item(IdDns, CheckupImpact.Low, CheckupState.Info, "Checkup.Net.Dns.Title",
                    Text.Of("Checkup.Net.Dns.NoServer"), NoSteps, null, MeasureSource);

            // The current server gave no time: the card suggests the best named alternative, or
            // any alternative when none is named.
            if (dns.CurrentMs is null)
                return Item(IdDns, CheckupImpact.Medium, CheckupState.ToDo, "Checkup.Net.Dns.Title",
                    Text.Of("Checkup.Net.Dns.Dead"),
                    Steps("Checkup.Net.Step.DnsOpen",
                        dns.BestName is { } bestDead ? Text.Of("Checkup.Net.Step.DnsChoose", bestDead) : Text.Of("Checkup.Net.Step.DnsChooseAny"),
                        Text.Of("Checkup.Net.Step.Recheck")), null, MeasureSource);

            // Example: current 45 ms against best 20 ms is slow (45 > 30 and 25 ≥ 20); current 25
            // ms against best 10 ms is not, the gap being only 15 ms. CurrentMs is not null past
            // the previous check.
            if (dns.BestMs is { } best && dns.BestName is { } name)
                // ×1.5 и не меньше 20 мс разницы: дребезг в пару миллисекунд «медленнее» не делает
                if (dns.CurrentMs > best * 1.5 && dns.CurrentMs - best >= 20)
                    return Item(IdDns, CheckupImpact.Low, CheckupState.ToDo, "Checkup.Net.Dns.Title",
                        Text.Of("Checkup.Net.Dns.Slow", dns.CurrentMs!.Value, name, best),
                        Steps("Checkup.Net.Step.DnsOpen", Text.Of("Checkup.Net.Step.DnsChoose", name), Text.Of("Checkup.Net.Step.Recheck")), null, MeasureSource);

            return Item(IdDns, CheckupImpact.Low, CheckupState.Ok, "Checkup.Net.Dns.Title",
                Text.Of("Checkup.Net.Dns.Ok", dns.CurrentMs!.Value), NoSteps, null, MeasureSource);
        }

        /// <summary>
        /// Path MTU: unmeasured, unknown, flagged by the report's anomaly mark, or Ok.
        /// </summary>
        private static CheckupItem MtuItem(ConnectionReport? r)
        {
            if (r is null)
                return Item(IdMtu, CheckupImpact.Low, CheckupState.Info, "Checkup.Net.Mtu.Title",
                    Text.Of("Checkup.Net.Mtu.Unmeasured"), MeasureSteps(), null, SourcePmtu);

            var mtu = r.Mtu;
            // A path MTU of zero or less is treated as not measured.
            if (mtu is null || mtu.PathMtu <= 0)
                return Item(IdMtu, CheckupImpact.Low, CheckupState.Info, "Checkup.Net.Mtu.Title",
                    Text.Of("Checkup.Net.Mtu.Unknown"), NoSteps, null, SourcePmtu);

            // The anomaly text shows both the path and the local MTU; the steps start with a VPN
            // check.
            if (mtu.Anomaly)
                return Item(IdMtu, CheckupImpact.Low, CheckupState.ToDo, "Checkup.Net.Mtu.Title",
                    Text.Of("Checkup.Net.Mtu.Anomaly", mtu.PathMtu, mtu.LocalMtu),
                    Steps("Checkup.Net.Step.VpnCheck", "Checkup.Net.Step.BoxMtu", "Checkup.Net.Step.Recheck"),
                    LinkVpn, MeasureSource);

            return Item(IdMtu, CheckupImpact.Low, CheckupState.Ok, "Checkup.Net.Mtu.Title",
                Text.Of("Checkup.Net.Mtu.Ok", mtu.PathMtu), NoSteps, null, MeasureSource);
        }

        /// <summary>
        /// Impact depends on download load: Low only when the download grade is good, Medium when
        /// it is bad or unmeasured.
        /// </summary>
        private static CheckupItem UpdatesItem(NetCheckupInput input, LoadInfo? down)
        {
            var impact = down is not null && IsGood(down.Grade) ? CheckupImpact.Low : CheckupImpact.Medium;

            // A permanent limit set by the app or another policy overrides the lever state; any
            // other status falls to the lever check.
            return input.WindowsUpdate switch
            {
                WuLimitStatus.PelbeVanPermanent => Item(IdUpdates, CheckupImpact.Low, CheckupState.Ok, "Checkup.Net.Updates.Title",
                        Text.Of("Checkup.Net.Updates.Permanent"), NoSteps, LinkDelivery, SourceDelivery),

                WuLimitStatus.OtherPolicy => Item(IdUpdates, CheckupImpact.Low, CheckupState.Info, "Checkup.Net.Updates.Title",
                        Text.Of("Checkup.Net.Updates.Other"), NoSteps, LinkDelivery, SourceDelivery),

                _ => input.NetLevers
                    ? Item(IdUpdates, impact, CheckupState.AutoInGame, "Checkup.Net.Updates.Title",
                        Text.Of("Checkup.Net.Updates.Auto"), NoSteps, LinkDelivery, SourceDelivery)
                    : Item(IdUpdates, impact, CheckupState.ToDo, "Checkup.Net.Updates.Title",
                        Text.Of("Checkup.Net.Updates.Off"),
                        Steps("Checkup.Net.Step.OpenPlay", "Checkup.Net.Step.EnableNetLevers", "Checkup.Net.Step.DoSettings", "Checkup.Net.Step.CheckUpdatesBefore"), LinkDelivery, SourceDelivery),
            };
        }

        /// <summary>
        /// Shown as automatic only when both the DSCP option and the network levers are on;
        /// otherwise the card is informational with steps to enable DSCP.
        /// </summary>
        private static CheckupItem DscpItem(NetCheckupInput input) =>
            !input.NetDscp || !input.NetLevers
                ? Item(IdDscp, CheckupImpact.Low, CheckupState.Info, "Checkup.Net.Dscp.Title",
                    Text.Of("Checkup.Net.Dscp.Off"), Steps("Checkup.Net.Step.OpenPlay", "Checkup.Net.Step.EnableDscp"), null, SourceQos)
                : Item(IdDscp, CheckupImpact.Low, CheckupState.AutoInGame, "Checkup.Net.Dscp.Title",
                    Text.Of("Checkup.Net.Dscp.On"), NoSteps, null, SourceQos);

        /// <summary>
        /// Лучший регион игры по замеру; без замера карточки нет.
        /// </summary>
        private static CheckupItem? RegionItem(RegionMeasure? m)
        {
            // No measurement or no results: no card at all, which Build filters out.
            if (m is null || m.Results.Count == 0) return null;
            var source = m.Results[0].Provider.Source;
            source = source.StartsWith("https://", StringComparison.OrdinalIgnoreCase) ? source : MeasureSource;

            var best = RegionProbe.Best(m.Results);
            // Fewer than 20 echoes to the best region makes the result unreliable; with no best
            // region the text shows the largest attempt count among all results.
            if (best is null || best.Sent < RegionMinAttempts)
                return Item(IdRegion, CheckupImpact.Low, CheckupState.Info, "Checkup.Net.Region.Title",
                    Text.Of("Checkup.Net.Region.Unreliable", m.GameName, best?.Sent ?? m.Results.Max(x => x.Sent), RegionMinAttempts),
                    NoSteps, null, source);

            var name = best.Region.DisplayName(Loc.Language);
            // Example: a best median of 95 ms gives the Far text, 40 ms the Best text. Jitter is
            // shown as 0 when missing.
            var detail = best.MedianMs is { } far && far >= RegionFarMs ? "Checkup.Net.Region.Far" : "Checkup.Net.Region.Best";
            return Item(IdRegion, CheckupImpact.Low, CheckupState.Info, "Checkup.Net.Region.Title",
                Text.Of(detail, m.GameName, name, best.MedianMs!.Value,
                    best.JitterMs ?? 0, best.LossPct, best.Sent, Local(m.AtUtc)),
                Steps(Text.Of("Checkup.Net.Step.RegionPick", m.GameName, name), Text.Of("Checkup.Net.Step.RegionCompare")), null, source);
        }

        /// <summary>
        /// With plain string arguments this overload applies and turns each key into a Text.
        /// </summary>
        private static IReadOnlyList<Text> Steps(params string[] keys) => keys.Select(k => Text.Of(k)).ToList();
        private static IReadOnlyList<Text> Steps(params Text[] steps) => steps;
        /// <summary>
        /// Mixed form for a key followed by two ready-made Texts, as in the DNS steps.
        /// </summary>
        private static IReadOnlyList<Text> Steps(string first, Text second, Text third) => new[] { Text.Of(first), second, third };
        /// <summary>
        /// Ping summary in a fixed order: average, jitter, loss percent and echoes sent.
        /// </summary>
        private static Text PingText(PingStats s) => Text.Of("Checkup.Net.Ping", s.AvgMs, s.JitterMs, s.LossPercent, s.Sent);

        /// <summary>
        /// A timestamp up to five minutes in the future still passes; beyond that it fails.
        /// Example: a 10-day-old report passes the 30-day limit, a 31-day-old one does not.
        /// </summary>
        private static bool Fresh(DateTimeOffset at, DateTimeOffset now, TimeSpan maxAge) =>
            // запас на рассинхрон часов
            at <= now + TimeSpan.FromMinutes(5) && now - at <= maxAge;
        /// <summary>
        /// Converts to the machine's local time and drops the offset, for display in texts.
        /// </summary>
        private static DateTime Local(DateTimeOffset at) => at.ToLocalTime().DateTime;

        /// <summary>
        /// Every card is in the network area, and its title is built from the given key.
        /// </summary>
        private static CheckupItem Item(string id, CheckupImpact impact, CheckupState state, string titleKey,
            Text detail, IReadOnlyList<Text> steps, string? link, string source) =>
            new(id, CheckupArea.Network, impact, state, Text.Of(titleKey), detail, steps, link, source);
    }
}
