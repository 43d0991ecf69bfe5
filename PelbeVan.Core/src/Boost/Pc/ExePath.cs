using System;
using System.IO;
using PelbeVan.Core.Traffic;

namespace PelbeVan.Core.Boost.Pc;

/// <summary>Validação partilhada de um caminho em disco (após Device→letra).</summary>
public static class ExePath
{
    public static bool IsValid(string? path, string exeName)
    {
        // The shortest acceptable path is "C:\" plus a 5-char name such as "a.exe", i.e. 8 chars.
        if (path is null || path.Length is <= 7 or > 1024) return false;
        // Caminho absoluto com letra de drive, sem "..", sem caracteres inválidos, e o nome do arquivo igual ao exe.
        return exeName is not null && exeName.Length > 4
            && AppLimiter.IsValidExe(exeName)
            && Path.IsPathFullyQualified(path) && char.IsAsciiLetter(path[0]) && path[1] == ':' && path[2] == '\\'
            && !path.Contains("..", StringComparison.Ordinal) && path.IndexOfAny(Path.GetInvalidPathChars()) < 0
            && string.Equals(Path.GetFileName(path), exeName, StringComparison.OrdinalIgnoreCase);
    }
}
