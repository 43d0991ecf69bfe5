using System.Net;

namespace PelbeVan.Core.Diagnostics;

/// <summary>
/// Timing of one resolver: the median over the answered queries and how many got no usable
/// answer. A class, so a result can be told apart by reference.
/// </summary>
public sealed class DnsBenchResult(string name, IPAddress server, double medianMs, int queries, int failures)
{
    public string Name { get; } = name;
    public IPAddress Server { get; } = server;
    /// <summary>0 when nothing answered.</summary>
    public double MedianMs { get; } = medianMs;
    public int Queries { get; } = queries;
    public int Failures { get; } = failures;
    /// <summary>At least one query got an answer.</summary>
    public bool Usable => Failures < Queries;
}
