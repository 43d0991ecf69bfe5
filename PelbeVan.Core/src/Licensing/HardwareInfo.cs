namespace PelbeVan.Core.Licensing;

/// <summary>Raw identifiers read from the machine; empty when unknown. They never leave the machine unhashed.</summary>
public sealed record HardwareInfo(
    string MachineGuid,
    string Cpu,
    string BoardProduct,
    string BoardSerial,
    string BiosSerial,
    string SystemUuid,
    string SystemDiskSerial);
