/*
 * Tests game detection, the game catalog and the per-game config advice through their public
 * calls. A process list the test edits by hand drives a GameDetector through timed polls, and the
 * test collects its Started and Stopped events. The built-in catalog is checked for content, then
 * a minimal JSON catalog is parsed once intact and again with one rule broken at a time. The
 * advice is run over an ini file written into a temporary folder.
 */
using PelbeVan.Core.Checkup;
using PelbeVan.Core.Games;

namespace PelbeVan.Core.Tests.Games;

public class GameCatalogTests
{
    /// <summary>
    /// ExeNames returns the live list itself, so names the test adds or removes show up at the next
    /// poll.
    /// </summary>
    private sealed class Running : IRunningProcesses
    {
        public List<string> Names { get; } = ["explorer.exe"];
        public IReadOnlyCollection<string> ExeNames() => Names;
    }

    /// <summary>
    /// The polls below are spaced three seconds apart, starting from this instant.
    /// </summary>
    private static readonly DateTime T0 = new(2026, 12, 1, 20, 0, 0, DateTimeKind.Utc);

    [Fact]
    public void A_catalog_game_and_a_user_added_game_are_detected_from_running_processes()
    {
        var running = new Running();
        var settings = new GameSettings { UserGames = ["MyIndie.exe"] };
        // The catalog is passed as the Builtin method itself, and the user games as a function
        // over the settings object rather than a copied list.
        var detector = new GameDetector(running, GameCatalog.Builtin, () => settings.UserGames);
        var started = new List<GameMatch>();
        var stopped = new List<GameMatch>();
        detector.Started += started.Add;
        // The handler keeps the game and ignores the event's second argument.
        detector.Stopped += (g, _) => stopped.Add(g);

        // Only explorer.exe is running, and it matches no game, so Current stays null.
        detector.Poll(T0);
        Assert.Null(detector.Current);
        // The name is added in upper case, yet it matches the catalog entry with id "cs2", so
        // process names match without regard to case.
        running.Names.Add("CS2.EXE");
        detector.Poll(T0.AddSeconds(3));
        Assert.Equal(("cs2", "Counter-Strike 2", false), (started[0].Id, started[0].Name, started[0].UserAdded));

        // Gone for two polls in a row ends the session; one miss does not.
        running.Names.Remove("CS2.EXE");
        detector.Poll(T0.AddSeconds(6));
        Assert.Empty(stopped);
        // The process was first missed at the 6 s poll; this 9 s poll is the second miss in a row,
        // and it raises Stopped once.
        detector.Poll(T0.AddSeconds(9));
        Assert.Equal("cs2", stopped.Single().Id);

        // The user's own entry wins over a catalog game running beside it.
        running.Names.AddRange(["dota2.exe", "myindie.exe"]);
        // The running name is all lower case, but the Name comes back as "MyIndie", the exe stem
        // as written in the settings; the id is "user:" plus the lowercased exe.
        detector.Poll(T0.AddSeconds(12));
        Assert.Equal(("user:myindie.exe", "MyIndie", true), (detector.Current!.Id, detector.Current.Name, detector.Current.UserAdded));
    }

    [Fact]
    public void Builtin_catalogs_are_valid_and_a_bad_catalog_is_refused_whole()
    {
        var catalog = GameCatalog.Builtin();
        Assert.Equal("builtin", catalog.Origin);
        // The provider id named by one catalog game is looked up on the same catalog.
        var provider = catalog.Provider(catalog.Games.Single(g => g.Id == "fortnite").Provider);
        Assert.NotNull(provider);
        Assert.True(catalog.Games.Count(g => g.Provider is not null) >= 2);   // the Games page shows its regions card
        Assert.All(catalog.Games, g => Assert.NotEmpty(g.Processes));

        // The minimal catalog has one provider with one region and one game tied to that provider;
        // the region host is upper case on purpose.
        const string good = """{"schemaVersion":1,"version":"2027.1.1.1","providers":[{"id":"p","name":"P","method":"tcp","port":443,"source":"https://p.example","regions":[{"id":"eu","host":"EU.P.EXAMPLE","name":{"en":"Europe"}}]}],"games":[{"id":"g","name":"G","processes":["g.exe"],"provider":"p","source":"https://p.example"}]}""";
        // Parse lowercases the host, so "EU.P.EXAMPLE" reads back as "eu.p.example".
        Assert.Equal("eu.p.example", GameCatalog.Parse(good)!.Providers[0].Regions[0].Host);
        // IsNewer is strict, so a version equal to the current one does not count as newer.
        Assert.True(GameCatalog.IsNewer("2027.1.1.1", catalog.Version));
        Assert.False(GameCatalog.IsNewer("2024.10.1.1", "2024.10.1.1"));
        // Each pair breaks one rule in the good text. Parse must then return null instead of
        // dropping the faulty entry, so one bad field refuses the whole catalog. The last two
        // pairs turn the game source from https into http and the version into a word.
        foreach (var (from, to) in new[]
        {
            ("EU.P.EXAMPLE", "192.168.1.10"),            // an IP, never a host name
            ("\"method\":\"tcp\"", "\"method\":\"icmp\""), // probe methods are fixed in code
            ("\"provider\":\"p\"", "\"provider\":\"q\""),  // a game tied to an unknown provider
            ("\"g.exe\"", "\"..\\\\g.exe\""),              // not an exe name
            ("https://p.example\"}]}", "http://p.example\"}]}"),
            ("\"version\":\"2027.1.1.1\"", "\"version\":\"latest\""),
        })
            Assert.Null(GameCatalog.Parse(good.Replace(from, to)));
    }

    [Fact]
    public void Builtin_game_config_advice_flags_a_bad_value_in_the_game_file()
    {
        var advice = GameConfigAdvice.Builtin();
        var ini = "[/Script/FortniteGame.FortGameUserSettings]\r\nbUseVSync=True\r\n";
        using var dir = new TempDir();
        // These nested folders under the temp directory are where the advice finds its ini once
        // the root resolves to that directory.
        var config = Path.Combine(dir.Path, "FortniteGame", "Saved", "Config", "WindowsClient");
        Directory.CreateDirectory(config);
        File.WriteAllText(Path.Combine(config, "GameUserSettings.ini"), ini);
        // The reader resolves only the %LOCALAPPDATA% root, mapping it to the temp directory, and
        // returns null for any other root; with vsync on in the file, exactly one item comes back.
        var item = Assert.Single(advice.Evaluate(null, f => GameConfigAdvice.ReadText(f, root => root == "%LOCALAPPDATA%" ? dir.Path : null), "NVIDIA"));
        Assert.Equal(("game.fortnite-vsync", CheckupState.ToDo, CheckupArea.Game), (item.Id, item.State, item.Area));
        // Here the reader ignores the path and returns the ini with the value flipped to False, so
        // the same advice now reports Ok.
        Assert.Equal(CheckupState.Ok, Assert.Single(advice.Evaluate(["fortnite"], _ => ini.Replace("True", "False"), "AMD")).State);
        // A path that climbs out with ".." or uses wildcard segments is refused.
        Assert.False(GameConfigAdvice.PathAllowed(@"%APPDATA%\..\x\a.ini"));
        Assert.False(GameConfigAdvice.PathAllowed(@"%APPDATA%\*\*\a.ini"));
    }
}
