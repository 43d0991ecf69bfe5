namespace PelbeVan.Core.Pc;

/// <summary>One display mode: resolution and refresh rate.</summary>
public sealed record DisplayMode(int Width, int Height, int Hz);
