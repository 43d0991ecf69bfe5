using System.Security.Cryptography;
using System.Text;

namespace PelbeVan.Core.Licensing;

/// <summary>Turns the machine's identifiers into hashed components and the machine fingerprint.</summary>
public static class HardwareFingerprint
{
    /// <summary>One component per known identifier; empty ones are skipped. Each carries the SHA-256 of the trimmed,
    /// upper-cased raw value, so raw serials never leave the machine.</summary>
    public static IReadOnlyList<HardwareComponent> Components(HardwareInfo info)
    {
        var list = new List<HardwareComponent>();
        void Add(string name, string? raw)
        {
            var v = (raw ?? "").Trim().ToUpperInvariant();
            if (v.Length > 0) list.Add(new HardwareComponent(name, Hash(v)));
        }
        Add("machine-guid", info.MachineGuid);
        Add("cpu", info.Cpu);
        Add("board-product", info.BoardProduct);
        Add("board-serial", info.BoardSerial);
        Add("bios-serial", info.BiosSerial);
        Add("system-uuid", info.SystemUuid);
        Add("disk-serial", info.SystemDiskSerial);
        return list;
    }

    /// <summary>SHA-256 over the sorted <c>name=fingerprint</c> lines: the same components give the same fingerprint
    /// whatever their order.</summary>
    public static string MachineFingerprint(IReadOnlyList<HardwareComponent> components) =>
        Hash(string.Join("\n", components.Select(c => c.Name + "=" + c.Fingerprint).Order(StringComparer.Ordinal)));

    /// <summary>True when more than half of <paramref name="reference"/> is found unchanged in
    /// <paramref name="current"/>. Either list empty gives false.</summary>
    public static bool MatchMost(IReadOnlyList<HardwareComponent> current, IReadOnlyList<HardwareComponent> reference)
    {
        if (current.Count == 0 || reference.Count == 0)
            return false;
        var found = reference.Count(r => current.Any(c => c.Name == r.Name && c.Fingerprint == r.Fingerprint));
        return found * 2 > reference.Count;
    }

    private static string Hash(string value) =>
        Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(value)));
}
