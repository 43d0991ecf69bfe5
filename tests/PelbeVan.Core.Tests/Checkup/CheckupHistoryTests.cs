using PelbeVan.Core.Checkup;
using PelbeVan.Core.Localization;

namespace PelbeVan.Core.Tests.Checkup;

public class CheckupHistoryTests
{
    private static CheckupItem Item(string id, CheckupState state) =>
        new(id, CheckupArea.Network, CheckupImpact.Low, state, Text.Empty, Text.Empty, [], null, null);

    [Fact]
    public void A_fixable_point_going_from_todo_to_ok_is_a_fix_that_survives_a_restart()
    {
        using var dir = new TempDir();
        var t0 = new DateTime(2026, 3, 1, 12, 0, 0, DateTimeKind.Utc);
        var history = new CheckupHistory(dir.Path);
        history.Update([Item("net.dns", CheckupState.ToDo), Item("net.updates", CheckupState.ToDo), Item("net.mtu", CheckupState.ToDo)], t0);

        var fixes = new CheckupHistory(dir.Path).Update(
            [Item("net.dns", CheckupState.Ok), Item("net.updates", CheckupState.Ok), Item("net.mtu", CheckupState.AutoInGame)], t0.AddDays(1));

        // net.updates is not a fixable id; AutoInGame is not closed.
        Assert.Equal([new CheckupFix("net.dns", t0.AddDays(1), t0)], fixes);
        Assert.Equal(fixes, new CheckupHistory(dir.Path).Fixes);
    }

    [Fact]
    public void A_fix_is_judged_on_the_medians_of_the_windows_around_it()
    {
        var fixedAt = new DateTime(2026, 3, 1, 0, 0, 0, DateTimeKind.Utc);
        var before = new[] { 100, 102, 98, 101 }.Select((v, i) => new SessionValue(fixedAt.AddDays(-1 - i), v));
        var after = new[] { 120, 118, 122, 121 }.Select((v, i) => new SessionValue(fixedAt.AddDays(1 + i), v)).ToList();

        var c = FixImpact.Compare(before.Concat(after), fixedAt, higherIsBetter: true, FixImpact.AvgFpsMinPct);
        Assert.Equal((FixVerdict.Improved, 100.5, 120.5), (c.Verdict, c.BeforeMedian, c.AfterMedian));
        Assert.Equal(FixVerdict.Regressed, FixImpact.Compare(before.Concat(after), fixedAt, false, FixImpact.AvgFpsMinPct).Verdict);
        Assert.Equal(FixVerdict.TooFewData, FixImpact.Compare(after, fixedAt, true, FixImpact.AvgFpsMinPct).Verdict);
    }
}
