namespace PelbeVan.Core.Boost.Net;

/// <summary>
/// Especificacao de uma politica QoS do Windows para um executavel, consumida por
/// QosBatch ao gerar o script PowerShell. ThrottleBps limita a banda; Dscp marca
/// o trafego (byte, ex.: EF = 46). Imutavel.
/// </summary>
public sealed record QosPolicySpec(
    string Name,
    string Exe,
    ulong? ThrottleBps = null,
    byte? Dscp = null);
