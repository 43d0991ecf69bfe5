using PelbeVan.Core.Checkup;
using PelbeVan.Core.Localization;

namespace PelbeVan.Core.Tests.Checkup;

/// <summary>The PC check page's "since the last fix" line and its to-do counts.</summary>
public class CheckupFixTests
{
    private static readonly DateTime T0 = new(2026, 3, 1, 12, 0, 0, DateTimeKind.Utc);

    private static CheckupItem Item(string id, CheckupState state, CheckupImpact impact = CheckupImpact.High) =>
        new(id, CheckupArea.Pc, impact, state, Text.Of(id), Text.Of(id), [], null, null);

    [Fact]
    public void A_todo_that_turns_ok_is_recorded_as_a_fix_and_survives_a_reload()
    {
        using var dir = new TempDir();
        var h = new CheckupHistory(dir.Path);
        Assert.Empty(h.Update([Item("pc.hags", CheckupState.ToDo), Item("pc.unknown", CheckupState.ToDo)], T0));

        // Only ids the checkup knows as fixable count; the unknown one is ignored.
        var fixes = h.Update([Item("pc.hags", CheckupState.Ok), Item("pc.unknown", CheckupState.Ok)], T0.AddDays(1));

        var fix = Assert.Single(fixes);
        Assert.Equal(("pc.hags", T0.AddDays(1), (DateTime?)T0), (fix.Id, fix.FixedUtc, fix.LastToDoUtc));
        Assert.Equal(T0.AddDays(1), new CheckupHistory(dir.Path).LastFix("PC.HAGS")?.FixedUtc);
        Assert.Null(new CheckupHistory(dir.Path).LastFix("pc.unknown"));
    }

    [Fact]
    public void An_item_that_left_the_list_does_not_count_as_fixed_when_it_comes_back_ok()
    {
        using var dir = new TempDir();
        var h = new CheckupHistory(dir.Path);
        h.Update([Item("pc.hags", CheckupState.ToDo)], T0);
        h.Update([], T0.AddDays(1));
        Assert.Empty(h.Update([Item("pc.hags", CheckupState.Ok)], T0.AddDays(2)));
    }

    [Theory]
    [InlineData(new double[] { 60, 61, 59 }, new double[] { 75, 76, 74 }, true, FixVerdict.Improved)]
    [InlineData(new double[] { 60, 61, 59 }, new double[] { 75, 76, 74 }, false, FixVerdict.Regressed)]
    [InlineData(new double[] { 60, 61, 59 }, new double[] { 60, 60, 61 }, true, FixVerdict.Neutral)]
    [InlineData(new double[] { 60, 61, 59 }, new double[] { 75, 76 }, true, FixVerdict.TooFewData)]
    public void Games_before_and_after_a_fix_give_its_verdict(double[] before, double[] after, bool higherIsBetter, FixVerdict expected)
    {
        var fixedUtc = T0.AddDays(10);
        var sessions = before.Select((v, i) => new SessionValue(fixedUtc.AddDays(-i - 1), v))
            .Concat(after.Select((v, i) => new SessionValue(fixedUtc.AddDays(i + 1), v)))
            // A session older than the 30-day window must not weigh in.
            .Append(new SessionValue(fixedUtc.AddDays(-40), 1000));

        Assert.Equal(expected, FixImpact.Compare(sessions, fixedUtc, higherIsBetter, FixImpact.Low1MinPct).Verdict);
    }

    [Fact]
    public void Merged_list_puts_open_work_first_and_counts_only_open_items()
    {
        var items = CheckupList.Merge(
            [Item("b", CheckupState.Ok), Item("a", CheckupState.ToDo, CheckupImpact.Low)],
            [Item("A", CheckupState.Ok), Item("c", CheckupState.ToDo, CheckupImpact.High), Item("d", CheckupState.AutoInGame)]);

        Assert.Equal(["c", "a", "d", "b"], items.Select(i => i.Id));
        Assert.Equal((1, 0, 1), CheckupList.ToDoCounts(items));
    }
}
