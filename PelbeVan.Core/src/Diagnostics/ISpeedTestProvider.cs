namespace PelbeVan.Core.Diagnostics;

/// <summary>Speed measurement source.</summary>
public interface ISpeedTestProvider : IDisposable
{
    /// <summary>Name of the service used for the measurement.</summary>
    string Name { get; }

    /// <summary>Whether the service publishes its own results.</summary>
    bool PublishesResults { get; }

    /// <summary>Fixed test length in seconds; <c>null</c> if the length is not fixed.</summary>
    int? FixedSeconds { get; }

    /// <summary>Maximum time a test of <paramref name="seconds"/> may take.</summary>
    TimeSpan MaxDuration(int seconds);

    /// <summary>Measures download speed.</summary>
    Task<SpeedResult> MeasureDownloadAsync(int seconds, int streams, IProgress<SpeedSample>? live, CancellationToken ct);

    /// <summary>Measures upload speed.</summary>
    Task<SpeedResult> MeasureUploadAsync(int seconds, int streams, IProgress<SpeedSample>? live, CancellationToken ct);
}
