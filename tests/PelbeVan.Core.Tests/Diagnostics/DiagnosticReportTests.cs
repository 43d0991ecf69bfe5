/*
 * Checks that DiagnosticReport.Build writes the machine facts, the speed test status, the adapters
 * and the tweaks as text, and adds only the tail of each log file that exists.
 */
using PelbeVan.Core.Diagnostics;

namespace PelbeVan.Core.Tests.Diagnostics;

public class DiagnosticReportTests
{
    [Fact]
    public void The_report_holds_the_facts_and_the_end_of_each_existing_log()
    {
        using var dir = new TempDir();
        File.WriteAllLines(dir.File("errors.log"), Enumerable.Range(1, 100).Select(i => $"line {i}"));

        var text = DiagnosticReport.Build(new DiagnosticInput("1.2.3", "Windows 11", 26100, "fr", true, "Valid",
            true, "M-Lab", 3, ["Ethernet, 1 Gbit/s, MTU 1500"], Enumerable.Range(1, 30).Select(i => $"tweak{i}").ToList(),
            [dir.File("errors.log"), dir.File("errors.1.log")]), new DateTimeOffset(2026, 3, 1, 12, 0, 0, TimeSpan.Zero));

        Assert.Contains("Windows: Windows 11 (build 26100)", text);
        Assert.Contains("M-Lab, consent yes, 3 of 40", text);
        Assert.Contains("  Ethernet, 1 Gbit/s, MTU 1500", text);
        Assert.Contains("  tweak30", text);
        // Carriage returns are stripped so the newline checks hold with either line ending;
        // tweak10 is missing while tweak30 appears, so the tweak list is cut from the front.
        Assert.DoesNotContain("  tweak10\n", text.Replace("\r", ""));
        Assert.Contains("  line 100", text);
        Assert.DoesNotContain("  line 60\n", text.Replace("\r", ""));
        // errors.1.log is never written, and a missing log is left out of the report entirely.
        Assert.DoesNotContain("errors.1.log", text);
    }
}
