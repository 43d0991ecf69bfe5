using PelbeVan.Core.Licensing;
using PelbeVan.Core.Localization;

namespace PelbeVan.Core.Tests.Fakes;

/// <summary>A licence gate that blocks with the given reason (null = allows).</summary>
public sealed class FakeGate(Text? reason) : IOptimizationGate
{
    public Text? BlockReason { get; } = reason;
}
