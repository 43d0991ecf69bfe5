namespace PelbeVan.Core.Live;

/// <summary>One tick of the live series. <c>PublicMs</c> and <c>GatewayMs</c> are null when no public / gateway target
/// is loaded.</summary>
public sealed record SeriesPoint(DateTime TimeUtc, double? PublicMs, double? GatewayMs, double LossPct, int Sent);
