using PelbeVan.Core.Traffic;
using System.IO;

namespace PelbeVan.Core.Boost.Net;

/// <summary>
/// Cycle de vie du journal d'un levier : lecture tolérante + écriture durable. WriteIndented
/// (diagnostic), lecture tolérante à &lt;c&gt;null&lt;/c&gt; ET au corrompu (`unreadable` distingue
/// « absent » de « illisible »).
/// </summary>
public static class LeverStateFile
{
  private static readonly System.Text.Json.JsonSerializerOptions Json = new() { WriteIndented = true };

  public static T? Load<T>(string path, out bool unreadable) where T : class
  {
    unreadable = false;
    try
    {
      if (!File.Exists(path)) return null;
      var s = System.Text.Json.JsonSerializer.Deserialize<T>(File.ReadAllText(path), Json);
      // A file holding JSON null is reported as unreadable, not absent.
      if (s is null) unreadable = true;
      return s;
    }
    catch { unreadable = true; return null; }
  }

  /// <summary>Persistance durable.</summary>
  public static void Save<T>(string path, T value) =>
    Services.DurableFile.WriteAllText(path, System.Text.Json.JsonSerializer.Serialize(value, Json));

  public static bool Delete(string path)
  {
    try { if (File.Exists(path)) File.Delete(path); } catch { }
    // Success is judged by the file being gone, so an already missing file counts as deleted and a
    // swallowed error as failure.
    return !File.Exists(path);
  }
}
