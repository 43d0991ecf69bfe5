/*
 * Immutable row for one backup, holding the title as Text and as resolved string.
 */
using PelbeVan.Core.Localization;
using Text = PelbeVan.Core.Localization.Text;

namespace PelbeVan.App.ViewModels;

public sealed record BackupRow(string TweakId, Text TitleText, string Title, string Detail);
