namespace PelbeVan.Core.Gpu;

/// <summary>Result of reading a value from the NVIDIA driver.</summary>
public enum NvReadStatus { Absent, Value, Error }
