/*
 * Checks the shipped config and how a server name becomes a folder name. It then checks that
 * Settings round-trip through launcher_settings.json and fall back to defaults when that file
 * can't be parsed.
 */
namespace Launcher.Tests;

public class StartTests
{
    [Fact]
    public void ReadsTheShippedConfigAndItsGameFolder()
    {
        var cfg = LauncherConfig.Load();
        Assert.StartsWith("http://127.0.0.1:", cfg.ManifestUrl);
        Assert.Equal(("standin", 6), (cfg.FolderName, cfg.DefaultRamGb));
        Assert.Equal("Сайт", cfg.Links[0].Title);
        // "My Server!" loses its space and punctuation and is lowercased. "Мой сервер", which has
        // no Latin letters, yields server.
        Assert.Equal("myserver", new LauncherConfig { Name = "My Server!" }.FolderName);
        Assert.Equal("server", new LauncherConfig { Name = "Мой сервер" }.FolderName);
    }

    [Fact]
    public void SettingsSurviveASaveAndABrokenFile()
    {
        using var game = new TempDir();
        var settings = Settings.Load(game.Path);
        Assert.True(settings.HideOnLaunch && settings.DiscordPresence);
        settings.RamGb = 8;
        settings.Optional["shaders"] = true;
        settings.PublishedShots["abc"] = "1.png";
        settings.PlaytimeSeconds = 3600;
        settings.Save();

        var back = Settings.Load(game.Path);
        Assert.Equal((8, 3600L, "1.png"), (back.RamGb, back.PlaytimeSeconds, back.PublishedShots["abc"]));
        // An id saved as enabled reads true. An id that was never saved takes its group's Default.
        Assert.True(back.IsEnabled(new OptionalGroup { Id = "shaders" }));
        Assert.True(back.IsEnabled(new OptionalGroup { Id = "music", Default = true }));

        File.WriteAllText(game["launcher_settings.json"], "{broken");
        var fresh = Settings.Load(game.Path);
        // A broken file loads as fresh settings with RamGb 0, and saving overwrites it with valid
        // JSON.
        Assert.Equal(0, fresh.RamGb);
        fresh.Save();
        Assert.Contains("\"ram_gb\": 0", File.ReadAllText(game["launcher_settings.json"]));
    }
}
