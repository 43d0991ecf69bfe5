namespace PelbeVan.Core.Licensing;

/// <summary>
/// One hardware identifier, kept only as a hash. Stored in license.dat under these property names and
/// sent to the server as <c>components[].name/fingerprint</c>.
/// </summary>
public sealed record HardwareComponent(string Name, string Fingerprint);
