/*
 * Hint row record; HasButton is true only when the target isn't None.
 */
using PelbeVan.Core.Diagnostics;

namespace PelbeVan.App.ViewModels;

public sealed record HintRow(string Finding, string Action, string ButtonText, HintTarget Target)
{
    public bool HasButton => Target != HintTarget.None;
}
