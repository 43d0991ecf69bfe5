/*
 * Tests how settings are layered and stored: the embedded defaults from the app project, a user
 * file in the data folder merged over them key by key, single keys saved back, and the migration
 * that copies data files across. Load follows the app's loading order, so FindSettingsFile decides
 * whether the current or the legacy file name is read. Each test works in its own TempDir.
 */
using System.Text.Json.Nodes;
using PelbeVan.Core.Configuration;

namespace PelbeVan.Core.Tests.Configuration;

public class SettingsTests
{
    /// <summary>The app's embedded defaults, read from the repository as AppServices reads the resource.</summary>
    private static string Defaults()
    {
        // Walks up from the test binaries to the folder holding the solution file, then reads the
        // app's settings.json from there.
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(dir.FullName, "PelbeVan.sln"))) dir = dir.Parent!;
        return File.ReadAllText(Path.Combine(dir.FullName, "PelbeVan.App", "settings.json"));
    }

    /// <summary>AppServices.LoadSettings: embedded defaults, the data folder's file merged over them.</summary>
    private static PelbeVanSettings Load(string dataDir)
    {
        var settings = PelbeVanSettings.Parse(Defaults())!;
        // A null path means there is no user file, and the defaults stand alone.
        var path = DataMigration.FindSettingsFile(dataDir);
        return path is null ? settings : settings.MergedWith(PelbeVanSettings.Parse(File.ReadAllText(path)));
    }

    [Fact]
    public void A_user_file_overrides_the_embedded_defaults_key_by_key()
    {
        using var dir = new TempDir();
        // The user file may hold comments and a trailing comma; keys it lacks keep their defaults,
        // as the feed URL check shows.
        File.WriteAllText(dir.File(DataMigration.SettingsFileName),
            """{ "checkUpdates": false, "updateHosts": ["mirror.test"], /* comment */ }""");

        var s = Load(dir.Path);

        Assert.False(s.CheckUpdatesAtStartup);
        Assert.Equal(["mirror.test"], s.UpdateHosts!);
        Assert.NotNull(PelbeVanSettings.HttpsOrNull(s.UpdateFeedUrl));   // still the default
        Assert.Equal("/fr/signup", s.SignupUriFor("fr")!.AbsolutePath);
    }

    [Fact]
    public void Saved_keys_are_read_back_under_the_names_the_app_writes()
    {
        using var dir = new TempDir();
        // At first only the legacy file name exists; the saves below must keep its checkUpdates
        // value while adding their own keys.
        File.WriteAllText(dir.File(DataMigration.LegacySettingsFileName), """{ "checkUpdates": false }""");

        PelbeVanSettings.SaveSetting(dir.Path, "speedTestConsent", JsonValue.Create(true));
        PelbeVanSettings.SaveLanguage(dir.Path, "de");

        var s = Load(dir.Path);
        Assert.True(s.SpeedTestConsent);
        Assert.Equal("de", s.Language);
        Assert.False(s.CheckUpdatesAtStartup);   // the legacy file's other keys are kept
    }

    [Fact]
    public void A_failed_migration_is_retried_until_every_data_file_is_across()
    {
        using var legacy = new TempDir();
        using var dir = new TempDir();
        File.WriteAllText(legacy.File("journal.json"), "{}");
        File.WriteAllText(legacy.File("license.dat"), "licence");
        // The licence copy fails: its staging name is taken.
        Directory.CreateDirectory(dir.File("license.dat.migrating"));

        Assert.Equal(DataMigration.Outcome.Failed, DataMigration.Migrate(legacy.Path, dir.Path));
        Directory.Delete(dir.File("license.dat.migrating"));
        // The second run copies the files once the blocker is gone, so a failed migration is not
        // recorded as done.
        Assert.Equal(DataMigration.Outcome.Copied, DataMigration.Migrate(legacy.Path, dir.Path));
        Assert.Equal("licence", File.ReadAllText(dir.File("license.dat")));
    }

    [Fact]
    public void Bad_json_and_wrong_types_fall_back_to_defaults()
    {
        // Parse gives null both for text that is not JSON and for JSON whose root is not an
        // object.
        Assert.Null(PelbeVanSettings.Parse("{ not json"));
        Assert.Null(PelbeVanSettings.Parse("[1]"));
        // "no" is not a boolean, so checkUpdates keeps its default of true; the http licence URL
        // is dropped because only https is accepted.
        var s = new PelbeVanSettings().MergedWith(PelbeVanSettings.Parse("""{ "checkUpdates": "no", "licenseUrl": "http://x.test" }"""));
        Assert.True(s.CheckUpdatesAtStartup);
        Assert.Null(s.LicenseUriFor("en"));   // https only
    }
}
