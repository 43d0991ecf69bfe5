namespace PelbeVan.Core.Checkup;

/// <summary>State of the Windows Update limit.</summary>
public enum WuLimitStatus { None, PelbeVanPermanent, OtherPolicy }
