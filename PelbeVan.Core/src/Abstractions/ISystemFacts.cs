/*
 * Exposes read-only facts about the machine: Windows platform, build and name, administrator
 * rights, processor, memory, graphics card and its network adapters.
 */
namespace PelbeVan.Core.Abstractions;

/// <summary>What is known about the machine.</summary>
public interface ISystemFacts
{
    bool IsWindows { get; }
    bool IsAdministrator { get; }
    int  WindowsBuild { get; }

    string WindowsName { get; }
    string CpuName     { get; }
    int    LogicalCores { get; }

    long   TotalRamBytes { get; }
    string GpuName       { get; }

    IReadOnlyList<AdapterInfo> GetAdapters();
}
