using System.Globalization;
using System.Text;

namespace PelbeVan.Core.Diagnostics;

/// <summary>What the support report is made of. <see cref="ErrorLogTail"/> holds the paths of
/// the error logs; the report reads their last lines itself.</summary>
public sealed record DiagnosticInput(
    string AppVersion, string WindowsName, int WindowsBuild, string Language, bool Administrator,
    string License, bool ConsentGranted, string ActiveProvider, int DailyTestsUsed,
    IReadOnlyList<string> Adapters, IReadOnlyList<string> JournalTail, IReadOnlyList<string> ErrorLogTail);

/// <summary>
/// The plain-text report the About page exports for support: versions, settings that matter,
/// adapters, the newest journal entries and the end of each error log. English on purpose, so
/// support reads every report the same way.
/// </summary>
public static class DiagnosticReport
{
    public const int JournalLines = 20;
    public const int LogLines = 40;

    public static string Build(DiagnosticInput input, DateTimeOffset now)
    {
        var inv = CultureInfo.InvariantCulture;
        var b = new StringBuilder();
        b.AppendLine("PelbeVan diagnostic report");
        b.AppendLine(inv, $"Created: {now:yyyy-MM-dd HH:mm:ss zzz}");
        b.AppendLine(inv, $"Version: {input.AppVersion}");
        b.AppendLine(inv, $"Windows: {input.WindowsName} (build {input.WindowsBuild})");
        b.AppendLine(inv, $"Language: {input.Language}");
        b.AppendLine(inv, $"Administrator: {YesNo(input.Administrator)}");
        b.AppendLine(inv, $"License: {input.License}");
        b.AppendLine(inv, $"Speed test: {input.ActiveProvider}, consent {YesNo(input.ConsentGranted)}, " +
                          $"{input.DailyTestsUsed} of {SpeedTestUsage.DailyLimit} public tests used today");

        Section(b, "Network adapters", input.Adapters);
        Section(b, $"Change journal (last {JournalLines})", input.JournalTail.TakeLast(JournalLines).ToList());

        foreach (var path in input.ErrorLogTail)
        {
            List<string> lines;
            try
            {
                if (!File.Exists(path)) continue;
                lines = File.ReadLines(path).TakeLast(LogLines).ToList();
            }
            catch (Exception e) { lines = [$"(unreadable: {e.Message})"]; }
            Section(b, $"{Path.GetFileName(path)} (last {LogLines} lines)", lines);
        }
        return b.ToString().TrimEnd();
    }

    private static string YesNo(bool v) => v ? "yes" : "no";

    private static void Section(StringBuilder b, string title, IReadOnlyList<string> lines)
    {
        b.AppendLine();
        b.AppendLine(title + ":");
        if (lines.Count == 0) b.AppendLine("  (none)");
        foreach (var l in lines) b.AppendLine("  " + l);
    }
}
