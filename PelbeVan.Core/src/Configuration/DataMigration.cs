using System.Text.Json;
using System.Text.Json.Nodes;

namespace PelbeVan.Core.Configuration;

/// <summary>
/// The Pulsar → PelbeVan data move.
///
/// The new <c>%LOCALAPPDATA%\PelbeVan</c> gets a one-time COPY of the old
/// <c>%LOCALAPPDATA%\Pulsar</c> folder. The old folder is left untouched.
///
/// Legacy settings keys are only merged in where the new file does not already have
/// them, so a second run, or a settings file someone half-filled, never loses anything.
/// </summary>
public static class DataMigration
{
    public const string LegacyFolderName = "Pulsar";
    public const string FolderName = "PelbeVan";
    public const string SettingsFileName = "pelbevan.settings.json";
    public const string LegacySettingsFileName = "pulsar.settings.json";
    public const string MarkerFileName = "migrated-from-pulsar.txt";

    /// <summary>Real data at the top level: copied by their own step, and their presence
    /// in the new folder counts as already migrated.</summary>
    static readonly string[] DataFiles = { "journal.json", "license.dat" };

    public enum Outcome
    {
        NothingToDo,
        /// <summary>Already migrated, or a new copy exists — nothing copied.</summary>
        AlreadyMigrated,
        Copied,
        Failed,
    }

    /// <summary>
    /// Copies the legacy folder across if the new one is still empty. Never throws:
    /// the app must come up on a fresh install even if the old one is half-open.
    /// </summary>
    public static Outcome Migrate(string legacyDir, string newDir)
    {
        // No legacy folder means nothing to copy, and the new folder is not created here either.
        if (!Directory.Exists(legacyDir)) return Outcome.NothingToDo;

        // The marker is the contract; real data at the top level also counts as done.
        if (File.Exists(Path.Combine(newDir, MarkerFileName)) ||
            DataFiles.Any(f => File.Exists(Path.Combine(newDir, f))))
            return Outcome.AlreadyMigrated;

        try
        {
            Directory.CreateDirectory(newDir);
            CopyTree(legacyDir, newDir, isRoot: true);
            MergeSettings(Path.Combine(legacyDir, LegacySettingsFileName),
                          Path.Combine(newDir, SettingsFileName));

            // Data files come after the tree and the settings merge because their presence in the
            // new folder alone counts as already migrated on the next run. All of them are copied
            // to .migrating siblings first and only then moved in, so a failed copy leaves none present.
            var staged = new List<(string Tmp, string To)>();
            foreach (var f in DataFiles)
            {
                var from = Path.Combine(legacyDir, f);
                var to = Path.Combine(newDir, f);
                if (!File.Exists(from) || File.Exists(to)) continue;
                var tmp = to + ".migrating";
                File.Copy(from, tmp, overwrite: true);
                staged.Add((tmp, to));
            }
            foreach (var (tmp, to) in staged)
                File.Move(tmp, to, overwrite: false);

            // The marker is written only after every copy and merge has succeeded, so a failed run
            // leaves no marker and the next start retries. CopyIfAbsent then skips files that
            // already arrived.
            File.WriteAllText(Path.Combine(newDir, MarkerFileName),
                $"Copied from {legacyDir} on {DateTime.UtcNow:yyyy-MM-dd HH:mm:ss} UTC. " +
                "The old folder was left untouched.");
            return Outcome.Copied;
        }
        catch
        {
            // Partial files are fine — the marker is written last.
            return Outcome.Failed;
        }
    }

    static void CopyTree(string from, string to, bool isRoot)
    {
        Directory.CreateDirectory(to);
        foreach (var file in Directory.GetFiles(from))
        {
            var name = Path.GetFileName(file);
            // This applies at every depth, and the extension match ignores case.
            if (name.EndsWith(".log", StringComparison.OrdinalIgnoreCase)) continue;   // logs are not copied

            // At the top level the settings file and the data files have their own
            // steps (merge and copy) in Migrate.
            if (isRoot &&
                (name.Equals(LegacySettingsFileName, StringComparison.OrdinalIgnoreCase) ||
                 DataFiles.Contains(name, StringComparer.OrdinalIgnoreCase)))
                continue;

            CopyIfAbsent(file, Path.Combine(to, name));
        }
        foreach (var dir in Directory.GetDirectories(from))
            CopyTree(dir, Path.Combine(to, Path.GetFileName(dir)), isRoot: false);
    }

    static void CopyIfAbsent(string from, string to)
    {
        // A missing source is skipped silently. An existing destination is never overwritten, so a
        // rerun keeps data already in the new folder.
        if (!File.Exists(from) || File.Exists(to)) return;

        // Copy to a sibling first, then move it in: a half-written destination would
        // otherwise pass the File.Exists check and count as "done" on the next run.
        var tmp = to + ".migrating";
        // overwrite: true clears a leftover .migrating file from an interrupted run.
        File.Copy(from, tmp, overwrite: true);
        // overwrite: false means a destination that appeared meanwhile throws IOException, and
        // Migrate returns Failed.
        File.Move(tmp, to, overwrite: false);
    }

    /// <summary>
    /// Adds every top-level key of the legacy settings file that the new settings file
    /// doesn't already have (keys compared case-insensitively).
    /// </summary>
    static void MergeSettings(string legacyFile, string newFile)
    {
        if (!File.Exists(legacyFile)) return;
        if (!File.Exists(newFile)) { CopyIfAbsent(legacyFile, newFile); return; }

        var opts = new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true };
        // Only JsonException is swallowed here. IO errors propagate, and Migrate reports Failed.
        try
        {
            var legacy = JsonNode.Parse(File.ReadAllText(legacyFile), default, opts) as JsonObject;
            if (legacy is null) return;   // a root array can't be merged; leave it
            var current = JsonNode.Parse(File.ReadAllText(newFile), default, opts) as JsonObject;
            if (current is null) return;

            var added = false;
            foreach (var (key, value) in legacy.ToList())
            {
                // If the legacy file has "Theme" and the new one has "theme", the key is not added
                // and the new value stays.
                if (current.Any(p => p.Key.Equals(key, StringComparison.OrdinalIgnoreCase))) continue;
                // A JsonNode can have only one parent, so the legacy value is cloned before being
                // attached. A legacy null value is added as null.
                current[key] = value?.DeepClone();
                added = true;
            }
            if (!added) return;

            // Writing to a sibling and then moving it over the file means an interrupted write
            // never truncates the existing settings.
            var tmp = newFile + ".tmp";
            File.WriteAllText(tmp, current.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
            File.Move(tmp, newFile, overwrite: true);
        }
        catch (JsonException) { /* a damaged old settings file is not worth losing the new one for */ }
    }

    /// <summary>The settings file to read in <paramref name="dataDir"/>: the new name
    /// if it exists, the legacy name otherwise, null when neither exists.</summary>
    public static string? FindSettingsFile(string dataDir)
    {
        // The new name is tried first, so it wins when both files exist.
        foreach (var name in new[] { SettingsFileName, LegacySettingsFileName })
        {
            var path = Path.Combine(dataDir, name);
            if (File.Exists(path)) return path;
        }
        return null;
    }
}
