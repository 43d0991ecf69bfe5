namespace PelbeVan.Core.Pc;

/// <summary>Free disk space level.</summary>
public enum DiskLevel { Ok, Low, VeryLow }
