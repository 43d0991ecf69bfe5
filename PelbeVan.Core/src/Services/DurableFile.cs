using System.Text;

namespace PelbeVan.Core.Services;

/// <summary>Atomic, fsync'ed file writing. Shared by the journal and the error log.</summary>
public static class DurableFile
{
    /// <summary>
    /// Write to a temporary sibling, flush it to disk, then atomically replace the target.
    /// A crash mid-write leaves either the old file or the new one, never a half-written file.
    /// </summary>
    public static void WriteAllText(string path, string content)
    {
        var dir = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        // The temporary file sits beside the target, so the move is a rename within one directory.
        var tmp = path + ".tmp";
        // UTF-8 without a byte order mark.
        var bytes = new UTF8Encoding(false).GetBytes(content);
        using (var fs = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
        {
            fs.Write(bytes, 0, bytes.Length);
            // Data reaches the disk before the rename makes it visible under the target name.
            fs.Flush(flushToDisk: true);
        }
        try
        {
            File.Move(tmp, path, overwrite: true);
        }
        catch
        {
            // The temporary file is removed and the original exception is rethrown.
            try { File.Delete(tmp); } catch { }
            throw;
        }
    }
}
