namespace PelbeVan.Core.Gpu;

/// <summary>Les opérations DRS dont a besoin Pulsar.</summary>
public interface INvidiaDrs
{
    bool Open();

    /// <summary>True si un profil contient déjà `exe`.</summary>
    bool HasProfile(string exe);
    uint? Get(string exe, uint settingId);
    bool Set(string exe, uint settingId, uint value);

    /// <summary>Supprime un réglage du profil.</summary>
    bool Delete(string exe, uint settingId);
    bool Save();
    void Close();

    /// <summary>Lecture annotée : une valeur lue, ou Absent si rien n'est lu.</summary>
    public NvValue Read(string exe, uint settingId)
    {
        // A null from Get becomes Absent. This default never returns Failed, so a failed read
        // looks like a missing setting.
        return Get(exe, settingId) is { } v ? NvValue.Of(v) : NvValue.Absent;
    }
}
