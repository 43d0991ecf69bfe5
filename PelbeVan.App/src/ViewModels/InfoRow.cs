/*
 * A label and value pair; as a record, rows with equal strings compare equal.
 */
namespace PelbeVan.App.ViewModels;

public sealed record InfoRow(string Label, string Value);
