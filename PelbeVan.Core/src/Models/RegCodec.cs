using PelbeVan.Core.Abstractions;

namespace PelbeVan.Core.Models;

/// <summary>Serialize a captured <see cref="RegValue"/> into an <see cref="UndoRecord"/> and
/// back. Lets the generic undo worker restore anything the tweaks write, including REG_BINARY
/// values. The target (hive/path/name) is recorded in the same record.</summary>
public static class RegCodec
{
    /// <summary>
    /// A null old value gives Existed = false with ValueKind and ValueData left null, which
    /// FromUndo reads back as "delete the value".
    /// </summary>
    public static UndoRecord ToUndo(RegHive hive, string path, string name, RegValue? old)
    {
        var rec = new UndoRecord
        {
            Kind = "reg", Hive = hive.ToString(), Path = path, Name = name, Existed = old is not null,
        };
        if (old is not null)
        {
            // The kind is stored by enum name and read back with Enum.Parse, so renaming a RegKind
            // member would make existing journals unreadable.
            rec.ValueKind = old.Kind.ToString();
            // Strings verbatim, DWORDs as a decimal, binaries as base64 — chosen by kind.
            rec.ValueData = old.Kind switch
            {
                RegKind.DWord => Convert.ToUInt32(old.Data).ToString(),
                RegKind.String => (string)old.Data,
                _ => Convert.ToBase64String((byte[])old.Data),
            };
        }
        return rec;
    }

    public static RegValue? FromUndo(UndoRecord r)
    {
        // A missing kind or missing data is treated like a value that never existed, so undo
        // deletes it.
        if (!r.Existed || r.ValueKind is null || r.ValueData is null) return null;
        // An unknown kind name throws here. Every kind other than DWord and String is decoded as
        // base64 binary.
        return Enum.Parse<RegKind>(r.ValueKind) switch
        {
            RegKind.DWord => RegValue.DWord(uint.Parse(r.ValueData)),
            RegKind.String => RegValue.Str(r.ValueData),
            _ => RegValue.Bin(Convert.FromBase64String(r.ValueData)),
        };
    }
}
