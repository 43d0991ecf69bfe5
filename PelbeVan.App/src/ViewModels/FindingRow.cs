/*
 * Row record for one diagnostic finding; the Has flags report which of cause, advice and role text
 * are non-empty.
 */
namespace PelbeVan.App.ViewModels;

public sealed record FindingRow(string Area, string VerdictText, string VerdictKey, string Summary, string Cause, string Advice, string AppRole)
{
    public bool HasCause => Cause.Length > 0;
    public bool HasAdvice => Advice.Length > 0;
    public bool HasAppRole => AppRole.Length > 0;
}
