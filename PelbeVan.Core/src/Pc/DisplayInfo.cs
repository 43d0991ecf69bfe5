namespace PelbeVan.Core.Pc;

/// <summary>Monitor primário: resolução, frequência atual e frequência máxima na mesma resolução.</summary>
public sealed record DisplayInfo(int Width, int Height, int CurrentHz, int MaxHzSameResolution);
