using System.Text.RegularExpressions;

namespace PelbeVan.Core.Abstractions;

/// <summary>
/// Outcome of one process.
/// </summary>
public sealed record ShellResult(int ExitCode, string Output, string Error)
{
    public bool Ok => ExitCode == 0;

    /// <summary>
    /// The first error message only — the toast a failed lever surfaces is one line, never a
    /// PowerShell banner or the caret-and-number echo of the script line that failed.
    /// </summary>
    public string ErrorSummary => Summarize(Error.Length > 0 ? Error : Output);

    /// <summary>
    /// Position markers are matched in English, French and German output.
    /// </summary>
    private static readonly Regex PositionLine = new(@"(?i)\b(line|ligne|zeile)\s*:\s*\d+", RegexOptions.Compiled);
    private static readonly Regex CmdletPrefix = new(@"^[A-Za-z]+-[A-Za-z0-9]+\s*:\s*", RegexOptions.Compiled);

    public static string Summarize(string text)
    {
        var lines = new List<string>();
        foreach (var raw in (text ?? "").Replace("\r", "").Split('\n'))
        {
            var l = raw.Trim();
            // Leading blank lines are skipped; the first blank line after text ends the message.
            if (l.Length == 0) { if (lines.Count > 0) break; else continue; }
            if (l.StartsWith('+') || PositionLine.IsMatch(l)) break;   // echo of the script line from here on
            lines.Add(l);
        }
        // Only a cmdlet prefix at the very start of the joined text is removed.
        var message = CmdletPrefix.Replace(string.Join(" ", lines), "");
        // Capped at 200 characters: a 250-character message keeps its first 200, with trailing
        // spaces trimmed, plus "…".
        return message.Length <= 200 ? message : message[..200].TrimEnd() + "…";
    }
}
