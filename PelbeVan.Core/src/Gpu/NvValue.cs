namespace PelbeVan.Core.Gpu;

/// <summary>Lecture annotée d'une clé : statut + valeur.</summary>
/// <param name="Status">État de la lecture.</param>
/// <param name="Value">Significative uniquement si `Status == Value` — sinon 0.</param>
public readonly record struct NvValue(NvReadStatus Status, uint Value)
{
    public static NvValue Absent => new(NvReadStatus.Absent, 0);
    /// <summary>
    /// Absent and Failed both carry 0, so check Status before using Value.
    /// </summary>
    public static NvValue Failed => new(NvReadStatus.Error, 0);
    public static NvValue Of(uint v) => new(NvReadStatus.Value, v);
}
