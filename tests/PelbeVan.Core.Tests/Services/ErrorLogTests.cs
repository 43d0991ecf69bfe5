using PelbeVan.Core.Services;

namespace PelbeVan.Core.Tests.Services;

public class ErrorLogTests
{
    [Fact]
    public void Rate_limit_drops_the_excess_and_reports_it_in_the_next_window()
    {
        using var dir = new TempDir();
        var now = new DateTime(2026, 1, 1, 12, 0, 0, DateTimeKind.Utc);
        var log = new ErrorLog(dir.File("logs/errors.log"), maxPerMinute: 2, clock: () => now);

        Assert.True(log.Write("first"));
        Assert.True(log.Write("second"));
        Assert.False(log.Write("third"));

        now = now.AddMinutes(1);
        Assert.True(log.Write("fourth"));

        var text = File.ReadAllText(log.FilePath);
        Assert.Contains("first", text);
        Assert.DoesNotContain("third", text);
        Assert.Contains("1 more error(s) not logged", text);
    }

    [Fact]
    public void A_full_file_rotates_and_the_oldest_is_dropped()
    {
        using var dir = new TempDir();
        var log = new ErrorLog(dir.File("errors.log"), maxBytes: 100, maxFiles: 2, maxPerMinute: 100);

        log.Write(new string('a', 80));
        log.Write(new string('b', 80));
        log.Write(new string('c', 80));

        var files = log.Files.ToList();
        Assert.Contains("ccc", File.ReadAllText(files[0]));
        Assert.Contains("bbb", File.ReadAllText(files[1]));
        Assert.DoesNotContain(files, f => File.Exists(f) && File.ReadAllText(f).Contains("aaa"));
    }
}
