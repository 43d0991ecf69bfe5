namespace PelbeVan.Core.Traffic;

/// <summary>Bytes one app sent and received in one whole UTC minute.</summary>
public sealed record AppMinute(DateTime MinuteUtc, string Key, string Name, long Sent, long Received);
