/*
 * Pairs a registry value kind with its boxed data, built by one factory per kind, and compares or
 * prints that data by kind.
 */
namespace PelbeVan.Core.Abstractions;

public sealed record RegValue(RegKind Kind, object Data)
{
    public static RegValue DWord(uint v) => new(RegKind.DWord, v);
    public static RegValue Str(string v) => new(RegKind.String, v);
    public static RegValue Bin(byte[] v) => new(RegKind.Binary, v);

    /// <summary>Data compared by value, not reference.</summary>
    public bool SameAs(RegValue? other)
    {
        // Kinds must match first so each branch can cast both sides to one type; a null or
        // differently-kinded value is never equal.
        if (other is null || other.Kind != Kind) return false;
        return Kind switch
        {
            RegKind.DWord => Convert.ToUInt32(Data) == Convert.ToUInt32(other.Data),
            RegKind.String => string.Equals((string)Data, (string)other.Data, StringComparison.Ordinal),
            RegKind.Binary => ((byte[])Data).AsSpan().SequenceEqual((byte[])other.Data),
            _ => false,
        };
    }

    /// <summary>
    /// A DWord of 255 prints as 0x000000FF; strings are quoted, and any other kind prints its bytes
    /// as dash-separated hex.
    /// </summary>
    public override string ToString() => Kind switch
    {
        RegKind.DWord => $"0x{Convert.ToUInt32(Data):X8}",
        RegKind.String => $"\"{Data}\"",
        _ => BitConverter.ToString((byte[])Data),
    };
}
