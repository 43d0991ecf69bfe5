/*
 * Appends timestamped error entries to a log file, holding one lock over each write. Write tracks
 * how often the same first line repeats within ten seconds. It also enforces a per-minute entry
 * limit, truncates long entries and hands the text to Append. Append rotates numbered sibling
 * files when the next entry would push the current file past its byte limit, and turns any
 * exception into a false result.
 */
using System.Collections.Concurrent;
using System.Text;

namespace PelbeVan.Core.Services;

/// <summary>
/// A size-capped rolling text log. It creates its directory, it does not throw on write
/// failures, and it bounds both size and rate.
/// </summary>
public sealed class ErrorLog
{
    private readonly string _path;
    private readonly long _maxBytes;
    private readonly int _maxFiles;
    private readonly int _maxPerMinute;
    private readonly int _maxEntryChars;
    private readonly Func<DateTime> _clock;
    private readonly object _gate = new();
    /// <summary>
    /// MinValue makes the very first write open a new rate window.
    /// </summary>
    private DateTime _windowStart = DateTime.MinValue;
    private int _writtenInWindow;
    private int _suppressed;
    private string? _lastSignature;
    private DateTime _lastSignatureUtc;
    private int _repeats;

    public ErrorLog(string path, long maxBytes = 5 * 1024 * 1024, int maxFiles = 3,
        int maxPerMinute = 20, int maxEntryChars = 64 * 1024, Func<DateTime>? clock = null)
    {
        _path = path;
        _maxBytes = maxBytes;
        // At least one file is kept; with exactly one, rotation deletes the current file instead
        // of shifting it.
        _maxFiles = Math.Max(1, maxFiles);
        _maxPerMinute = maxPerMinute;
        _maxEntryChars = maxEntryChars;
        _clock = clock ?? (() => DateTime.UtcNow);
    }

    public string FilePath => _path;
    public IEnumerable<string> Files => Enumerable.Range(0, _maxFiles).Select(PathOf);

    /// <summary>
    /// How many times in a row the error that was just written repeats the one before it
    /// (same first line, within ten seconds).
    /// </summary>
    public int ConsecutiveRepeats { get { lock (_gate) return _repeats; } }

    /// <summary>Returns false when the entry was suppressed or the log could not be written.</summary>
    public bool Write(string message)
    {
        lock (_gate)
        {
            var now = _clock();
            var signature = message.Split('\n')[0].Trim();
            // The repeat count is updated before the rate check, so suppressed entries still
            // count; the ten seconds are measured from the previous call, whatever its message.
            _repeats = signature == _lastSignature && now - _lastSignatureUtc < TimeSpan.FromSeconds(10)
                ? _repeats + 1 : 1;
            _lastSignature = signature;
            _lastSignatureUtc = now;

            if (now - _windowStart >= TimeSpan.FromMinutes(1))
            {
                // The notice is written outside the limit, ahead of the entry that opened the new
                // window. With the default limit of 20, a 21st entry in a window returns false,
                // and the next window begins with "(1 more error(s) not logged...)".
                if (_suppressed > 0)
                    Append($"[{now.ToLocalTime():yyyy-MM-dd HH:mm:ss}] " +
                           $"({_suppressed} more error(s) not logged: limit of {_maxPerMinute} per minute)\n\n");
                _windowStart = now;
                _writtenInWindow = 0;
                _suppressed = 0;
            }
            if (_writtenInWindow >= _maxPerMinute) { _suppressed++; return false; }
            _writtenInWindow++;
            // The cap counts UTF-16 characters, not bytes.
            if (message.Length > _maxEntryChars) message = message[.._maxEntryChars] + "\n(... truncated)";
            return Append($"[{now.ToLocalTime():yyyy-MM-dd HH:mm:ss}] {message}\n\n");
        }
    }

    /// <summary>
    /// For "logs/error.txt", index 2 gives "logs/error.2.txt".
    /// </summary>
    private string PathOf(int index) => index == 0
        ? _path
        : Path.Combine(Path.GetDirectoryName(_path) ?? "",
            Path.GetFileNameWithoutExtension(_path) + "." + index + Path.GetExtension(_path));

    private bool Append(string text)
    {
        try
        {
            var dir = Path.GetDirectoryName(_path);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            var bytes = System.Text.Encoding.UTF8.GetByteCount(text);
            var size = File.Exists(_path) ? new FileInfo(_path).Length : 0;
            // An empty file is never rotated, so a single entry larger than the limit is still
            // written.
            if (size > 0 && size + bytes > _maxBytes) Rotate();
            File.AppendAllText(_path, text);
            return true;
        }
        catch
        {
            return false;
        }
    }

    private void Rotate()
    {
        for (var i = _maxFiles - 1; i >= 1; i--)
        {
            var dst = PathOf(i);
            var src = PathOf(i - 1);
            // The oldest file is deleted first, then each file moves up one index, which leaves
            // index 0 free for the append.
            if (i == _maxFiles - 1 && File.Exists(dst)) File.Delete(dst);
            if (File.Exists(src)) File.Move(src, dst, overwrite: true);
        }
        if (_maxFiles == 1 && File.Exists(_path)) File.Delete(_path);
    }
}
