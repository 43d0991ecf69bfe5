using System.Text.Json;
using PelbeVan.Core.Abstractions;
using PelbeVan.Core.Services;

namespace PelbeVan.Core.Models;

/// <summary>Journal stored as JSON at the given path. Each journal entry lists the
/// registry values it replaced, so undo restores exactly what it overwrote (null = value did not
/// exist → delete). A journal write is the system of record: if it fails, the change is rolled
/// back in memory and the error is rethrown.</summary>
public sealed class ChangeJournal
{
    /// <summary>
    /// Indented JSON keeps the journal readable when a quarantined copy is recovered by hand.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new() { WriteIndented = true };
    private readonly string _path;
    private readonly object _gate = new();
    /// <summary>
    /// Load replaces this list wholesale. Every read or write of it goes through _gate.
    /// </summary>
    private List<JournalEntry> _entries = [];

    /// <summary>The apply lock shared by all operations of THIS journal instance — every
    /// apply/undo/repair holds it across its work to serialize concurrent runs instead of
    /// two registry/adapter writers racing.</summary>
    public SemaphoreSlim OperationLock { get; } = new(1, 1);

    public ChangeJournal(string filePath)
    {
        _path = filePath;
        Load();
    }

    /// <summary>Le chemin du journal sur disque.</summary>
    public string FilePath => _path;

    public IReadOnlyList<JournalEntry> Entries
    {
        // Returns a copy of the list, so callers can enumerate it without holding _gate while Add
        // or Remove run.
        get { lock (_gate) return [.. _entries]; }
    }

    public bool Contains(string tweakId)
    {
        lock (_gate) return _entries.Any(e => e.TweakId == tweakId);
    }
    public JournalEntry? Get(string tweakId)
    {
        lock (_gate) return _entries.FirstOrDefault(e => e.TweakId == tweakId);
    }

    /// <summary>Attache une entrée de journal complète. Refuse un doublon — clef déjà présente.
    /// Renvoie si l'ajout a eu lieu.</summary>
    public bool Add(JournalEntry entry)
    {
        lock (_gate)
        {
            // A duplicate id returns false without writing to disk.
            if (_entries.Any(e => e.TweakId == entry.TweakId)) return false;
            _entries.Add(entry);
            Save();
            return true;
        }
    }

    /// <summary>Retire l'entrée (sans effet si elle n'existe pas).</summary>
    public void Remove(string tweakId)
    {
        lock (_gate)
        {
            _entries.RemoveAll(e => e.TweakId == tweakId);
            Save();
        }
    }

    /// <summary>Append an undo record to the tweak's entry (created on first change).</summary>
    public void Record(string tweakId, string title, UndoRecord record, string? detail = null)
    {
        lock (_gate)
        {
            var entry = _entries.FirstOrDefault(e => e.TweakId == tweakId);
            var createdNow = entry is null;
            if (entry is null)
            {
                entry = new JournalEntry { TweakId = tweakId, Title = title, Detail = detail };
                _entries.Add(entry);
            }
            else if (entry.Undo.Any(u => u.SameTargetAs(record)))
                return; // same target already captured — keep the first (original) value
            // The record is appended before Save so the written file includes it. On failure both
            // the record and a just-created entry are taken out again, so memory matches disk.
            entry.Undo.Add(record);
            try { Save(); }
            catch
            {
                entry.Undo.Remove(record); // un-durable in memory too
                if (createdNow) _entries.Remove(entry);
                throw;
            }
        }
    }

    /// <summary>Replaces everything with a single record (restoring an old value while a new
    /// one is applied).</summary>
    public void Replace(string tweakId, string title, UndoRecord record, string detail)
    {
        lock (_gate)
        {
            // The entry's own title/detail move WITH its record.
            var old = _entries.FirstOrDefault(e => e.TweakId == tweakId);
            // The old index is kept so a replaced entry stays at the same position in the list and
            // in the file.
            var index = old is null ? -1 : _entries.IndexOf(old);
            var entry = new JournalEntry
            {
                TweakId = tweakId,
                Title = title,
                Detail = detail,
                AppliedUtc = old?.AppliedUtc ?? DateTime.UtcNow, // keeps the original apply time
                Undo = { record },
            };
            if (index >= 0) _entries[index] = entry; else _entries.Add(entry);
            try { Save(); }
            catch
            {
                // In-memory too must not contradict what is on disk.
                if (index >= 0) _entries[index] = old!; else _entries.Remove(entry);
                throw;
            }
        }
    }

    /// <summary>Refreshes an entry's title/detail WITHOUT touching its undo records.
    /// No-op if the entry is absent or already current.</summary>
    public void Retitle(string tweakId, string title, string detail)
    {
        lock (_gate)
        {
            var entry = _entries.FirstOrDefault(e => e.TweakId == tweakId);
            // When title and detail are already current, the disk write is skipped.
            if (entry is null || (entry.Title == title && entry.Detail == detail)) return;
            entry.Title = title;
            entry.Detail = detail;
            Save();
        }
    }

    private void Load()
    {
        lock (_gate)
        {
            try
            {
                // A missing file leaves the empty list. A file that deserializes to null or has no
                // entries also gives an empty list.
                if (File.Exists(_path))
                    _entries = JsonSerializer.Deserialize<FileModel>(File.ReadAllText(_path), JsonOpts)?.Entries ?? [];
            }
            catch
            {
                // Corrupt/unreadable journal: quarantine the corrupt file so the original
                // values stay recoverable by hand, then start from an empty list.
                try
                {
                    // The UTC timestamp suffix has one-second resolution. If the move fails, the
                    // file stays in place and the next Save overwrites it.
                    File.Move(_path,
                        _path + ".corrupt-" + DateTime.UtcNow.ToString("yyyyMMddHHmmss"));
                }
                catch { /* unreadable AND not movable — nothing better to do */ }
                // Starting empty means the next Save writes a fresh journal at the original path.
                _entries = [];
            }
        }
    }

    /// <summary>
    /// Every caller holds _gate. The whole list is written on each call, never a single entry.
    /// </summary>
    private void Save()
        => DurableFile.WriteAllText(_path, JsonSerializer.Serialize(new FileModel { Entries = _entries }, JsonOpts));

    private sealed class FileModel
    {
        /// <summary>
        /// Always written as 1. Load does not read or check it.
        /// </summary>
        public int Version { get; set; } = 1;
        public List<JournalEntry> Entries { get; set; } = [];
    }
}
