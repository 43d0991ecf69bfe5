namespace PelbeVan.Core.Frames;

/// <summary>CPU performance sampler.</summary>
public interface ICpuPerf : IDisposable
{
    CpuPerfSample? Sample();
}

/// <summary>GPU load of the given processes; <c>null</c> if unknown.</summary>
public interface IGpuLoad : IDisposable
{
    /// <summary>
    /// Null means unknown; keep it apart from a real 0 load.
    /// </summary>
    double? Sample(IReadOnlyCollection<int> pids);
}
