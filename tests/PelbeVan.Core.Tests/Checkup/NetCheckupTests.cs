/*
 * Checks how NetCheckup.Build turns one NetCheckupInput into ordered checkup cards, each with an
 * id, a state, an impact and localized detail and step keys. Input is the shared fixture: a Wi-Fi
 * connection report one day old, a speed test record two days old and a Wi-Fi snapshot, all timed
 * against the fixed Now. Each test varies that fixture with a record `with` expression.
 */
using PelbeVan.Core.Checkup;
using PelbeVan.Core.Diagnostics;
using PelbeVan.Core.Localization;
using PelbeVan.Core.Wifi;

namespace PelbeVan.Core.Tests.Checkup;

public class NetCheckupTests
{
    /// <summary>
    /// A fixed clock keeps ages exact: the report is 1 day old here, and 41 days old once NowUtc
    /// moves forward 40 days.
    /// </summary>
    private static readonly DateTimeOffset Now = new(2026, 3, 10, 12, 0, 0, TimeSpan.Zero);

    private static NetCheckupInput Input()
    {
        // Download goes from 20 to 60 ms under load at 200 Mbit/s and upload from 20 to 270 ms, so
        // both queue cards come out as to-do.
        var report = new ConnectionReport(Now.AddDays(-1), WiFi: true,
            new PingResult("router", new PingStats(25, 2, 4, 2, 9, 1)),
            new PingResult("internet", new PingStats(25, 0, 20, 18, 25, 2)),
            new DnsCheck(60, 0, "Cloudflare", 12),
            Load: new LoadCheck(20, 60, 200, "x"), Mtu: new MtuCheck(1500, 1500), null, [],
            LoadUp: new LoadCheck(20, 270, 20, "x"));
        // OnWifi has to agree with the report's WiFi flag for the report to be used, as the second
        // test shows.
        return new NetCheckupInput(Now, report,
            [new SpeedTestRecord(Now.AddDays(-2), 200, 20, 20, "x", "D", "B", "D")], OnWifi: true,
            new WifiSnapshot(false, -60, 80, 6, 2.4, [5.0]), NetLevers: true, NetDscp: false, WuLimitStatus.None);
    }

    [Fact]
    public void Cards_from_a_fresh_wifi_report_come_recommendations_first()
    {
        var cards = NetCheckup.Build(Input());

        // To-do cards come first, then automatic-in-game, then info, then ok; the order inside
        // each group is also part of the expected output.
        Assert.Equal(
            [("net.link", CheckupState.ToDo), ("net.router", CheckupState.ToDo), ("net.queue.up", CheckupState.ToDo),
             ("net.queue.down", CheckupState.ToDo), ("net.dns", CheckupState.ToDo),
             ("net.upload.guard", CheckupState.AutoInGame), ("net.updates", CheckupState.AutoInGame),
             ("net.dscp", CheckupState.Info),
             ("net.check", CheckupState.Ok), ("net.internet", CheckupState.Ok), ("net.speedtest", CheckupState.Ok),
             ("net.mtu", CheckupState.Ok)],
            cards.Select(c => (c.Id, c.State)));
        var down = cards.Single(c => c.Id == NetCheckup.IdQueueDown);
        Assert.Equal(CheckupImpact.Medium, down.Impact);
        // The router rate step offers 90 % of the measured 200 Mbit/s.
        Assert.Contains(down.Steps, s => s.Key == "Checkup.Net.Step.BoxRateDown" && s.Args[0] is 180.0);
    }

    [Fact]
    public void A_report_from_the_other_link_or_too_old_is_not_used()
    {
        // With OnWifi off the Wi-Fi report belongs to the other link, so the check and router
        // cards fall back to their other-link and unmeasured texts.
        var cable = NetCheckup.Build(Input() with { OnWifi = false });
        Assert.Equal("Checkup.Net.Check.OtherLink", cable.Single(c => c.Id == NetCheckup.IdCheck).Detail.Key);
        Assert.Equal("Checkup.Net.Router.Unmeasured", cable.Single(c => c.Id == NetCheckup.IdRouter).Detail.Key);
        // Without the report the speed test's per-direction grade fills in.
        var up = cable.Single(c => c.Id == NetCheckup.IdQueueUp).Detail;
        Assert.Equal(("Checkup.Net.QueueUp.Bad", "D"), (up.Key, ((Text)up.Args[0]).Args[0]));

        // Forty days on, the report is too old, and no per-direction grade fills in for upload
        // either.
        var old = NetCheckup.Build(Input() with { NowUtc = Now.AddDays(40) });
        Assert.Equal("Checkup.Net.Check.Old", old.Single(c => c.Id == NetCheckup.IdCheck).Detail.Key);
        Assert.Equal("Checkup.Net.QueueUp.Unmeasured", old.Single(c => c.Id == NetCheckup.IdQueueUp).Detail.Key);
    }
}
