namespace PelbeVan.Core.Licensing;

using System.Text.Json;
using System.Text.Json.Serialization;

/// <summary>Réponse de validation signée, telle que reçue.</summary>
public sealed class SignedResponse
{
    public string Method { get; set; } = "";
    public string PathAndQuery { get; set; } = "";
    public string Host { get; set; } = "";
    public string Date { get; set; } = "";
    public string SignatureHeader { get; set; } = "";
    public string Body { get; set; } = "";
}

/// <summary>Ce qui est persisté entre deux lancements.</summary>
public sealed class StoredLicense
{
    public string Email { get; set; } = "";

    /// <summary>Id utilisateur retourné par le login.</summary>
    public string UserId { get; set; } = "";

    /// <summary>Token utilisateur.</summary>
    public string? UserToken { get; set; }

    /// <summary>Identifiant du token utilisateur.</summary>
    public string? UserTokenId { get; set; }

    /// <summary>Expiration du token utilisateur. null = n'expire pas.</summary>
    public DateTimeOffset? UserTokenExpiry { get; set; }

    public string LicenseKey { get; set; } = "";

    /// <summary>Id machine côté serveur ; null tant qu'aucune machine n'est attachée.</summary>
    public string? MachineId { get; set; }

    /// <summary>Horodatage de la dernière validation. Null tant qu'aucune validation n'est connue.</summary>
    public DateTimeOffset? LastValidatedUtc { get; set; }

    /// <summary>Dernière réponse de validation signée.</summary>
    public SignedResponse? LastValidation { get; set; }

    public long LastValidationNonce { get; set; }

    public DateTimeOffset LastSeenUtc { get; set; }

    public DateTimeOffset? LicenseExpiry { get; set; }

    /// <summary>Empreinte brute, dans le format attendu par le serveur.</summary>
    public string MachineFingerprint { get; set; } = "";

    public List<HardwareComponent> Components { get; set; } = new();

    /// <summary>Id de la licence côté serveur.</summary>
    public string LicenseId { get; set; } = "";

    /// <summary>Type de licence.</summary>
    public string LicenseKind { get; set; } = "";
}

/// <summary>
/// Keeps one license per file, encrypted through the injected protector. Load and Delete swallow
/// errors; Save lets them propagate.
/// </summary>
public sealed class LicenseStore(string path, ISecretProtector protector)
{
    public string FilePath { get; } = path;

    public StoredLicense? Load()
    {
        try
        {
            if (!File.Exists(FilePath))
                return null;
            // The decrypted bytes are UTF-8 JSON. A stored literal "null" also gives null.
            return JsonSerializer.Deserialize<StoredLicense>(protector.Unprotect(File.ReadAllBytes(FilePath)), Json);
        }
        catch
        {
            // Fichier corrompu ou indéchiffrable = pas de licence, jamais de crash au démarrage.
            return null;
        }
    }

    public void Save(StoredLicense data)
    {
        // FilePath must contain a directory part. Otherwise GetDirectoryName gives no usable
        // folder.
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        var bytes = protector.Protect(JsonSerializer.SerializeToUtf8Bytes(data, Json));

        // Writing to a temporary file and then renaming means a crash mid-write leaves the
        // previous file whole. A truncated file would be read as no license. A leftover .tmp is
        // overwritten on the next save.
        var tmp = FilePath + ".tmp";
        File.WriteAllBytes(tmp, bytes);
        File.Move(tmp, FilePath, overwrite: true);
    }

    public void Delete()
    {
        // A failed delete is ignored, so the file may still exist afterwards.
        try { if (File.Exists(FilePath)) File.Delete(FilePath); } catch { }
    }

    /// <summary>
    /// Property names are serialized as declared. Renaming a StoredLicense property drops its value
    /// from files already saved.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = false };
}
