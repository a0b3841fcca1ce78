/*
 * Runs ModSync against the backend stub serving a temporary folder. Entry writes a file to that
 * folder and returns its manifest entry. WriteManifest declares mods as a strict folder, config/
 * as once-only, and one optional group, shaders. The first test checks each kind of local file
 * after a sync, then a repair, the cached manifest when the server is unreachable, and a manifest
 * without once and strict_dirs. The second test checks that a missing file, a path outside the
 * game folder and a full disk are handled.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace Launcher.Tests;

public class ModSyncTests
{
    /// <summary>
    /// Size is text.Length, which equals the byte count because every text used here is ASCII.
    /// </summary>
    static JsonObject Entry(BackendHost host, string path, string text, string? optional = null)
    {
        host.Site.Write(path, text);
        return new JsonObject
        {
            ["path"] = path, ["size"] = text.Length, ["optional"] = optional,
            ["sha1"] = Convert.ToHexStringLower(SHA1.HashData(Encoding.UTF8.GetBytes(text))),
        };
    }

    static void WriteManifest(BackendHost host, params JsonObject[] files) =>
        host.Site.Write("manifest.json", new JsonObject
        {
            ["minecraft"] = "1.20.1", ["loader"] = "vanilla", ["allow_custom_mods"] = true,
            ["strict_dirs"] = new JsonArray("mods"), ["once"] = new JsonArray("config/"),
            ["optional"] = new JsonArray(new JsonObject { ["id"] = "shaders", ["name"] = "Шейдеры" }),
            ["files"] = new JsonArray(files),
        }.ToJsonString());

    [Fact]
    public async Task SyncsTheGameFolderWithTheManifest()
    {
        await using var host = await BackendHost.Start();
        using var game = new TempDir();
        WriteManifest(host,
            Entry(host, "mods/a.jar", new string('a', 300_000)),
            Entry(host, "mods/b.jar", "b"),
            Entry(host, "mods/c.jar", "c"),
            Entry(host, "config/x.toml", "x = 1"),
            Entry(host, "shaders/s.zip", "s", optional: "shaders"));
        game.Write("mods/b.jar", "b");          // already right
        game.Write("mods/c.jar", "damaged");    // wrong
        game.Write("mods/old.jar", "old");      // not in the manifest
        game.Write("mods/notes.txt", "mine");   // not a mod file
        game.Write("config/x.toml", "x = 2");   // edited by the player
        game.Write("shaders/s.zip", "s");       // group switched off
        game.Write("custom-mods/my.jar", "my"); // the player's own mod

        var sync = new ModSync(host.Http, game.Path);
        var (manifest, fresh) = await sync.FetchManifest(host.ManifestUrl, "Steve");
        Assert.True(fresh);
        var reports = new Reports();
        // The predicate switches off the shaders group and leaves every other group on.
        await sync.Sync(manifest, host.ManifestUrl, id => id != "shaders", reports);

        Assert.Equal(new string('a', 300_000), game.Read("mods/a.jar"));
        Assert.Equal("c", game.Read("mods/c.jar"));
        Assert.False(File.Exists(game["mods/old.jar"]));
        // With allow_custom_mods set, the player's own jar from custom-mods appears in mods.
        Assert.Equal("my", game.Read("mods/my.jar"));
        // Only mod files are removed from the strict folder, so notes.txt stays.
        Assert.True(File.Exists(game["mods/notes.txt"]));
        // A once-only file the player edited is kept on a normal sync.
        Assert.Equal("x = 2", game.Read("config/x.toml"));
        Assert.False(File.Exists(game["shaders/s.zip"]));
        Assert.Equal("Проверка модов...", reports.All[0].Status);
        // Nearly all of the download is a.jar's 300 000 bytes, about 293 KB at 1024 bytes per KB.
        Assert.Matches(@"^Загрузка модов · 293 КБ из 293 КБ$", reports.All[^1].Status);

        // Repair downloads the player's edit of a once-file again; a dead server falls back to the cache.
        await sync.Sync(manifest, host.ManifestUrl, id => false, reports, repair: true);
        // A repair puts the manifest's version of the once-only file back.
        Assert.Equal("x = 1", game.Read("config/x.toml"));
        // No server answers at this address, so the manifest cached by the earlier fetch is
        // returned, with all five entries, and online is false.
        var (cached, online) = await sync.FetchManifest("http://127.0.0.1:9/manifest.json");
        Assert.False(online);
        Assert.Equal(5, cached.Files.Count);

        // A manifest may leave out once and strict_dirs.
        host.Site.Write("manifest.json", new JsonObject { ["files"] = new JsonArray(Entry(host, "mods/b.jar", "b")) }.ToJsonString());
        (manifest, _) = await sync.FetchManifest(host.ManifestUrl);
        await sync.Sync(manifest, host.ManifestUrl, _ => true, reports);
        Assert.Equal("b", game.Read("mods/b.jar"));
    }

    [Fact]
    public async Task StopsOnAMissingFileOrAPathOutsideTheGame()
    {
        await using var host = await BackendHost.Start();
        using var game = new TempDir();
        WriteManifest(host, Entry(host, "mods/a.jar", "a"),
            new JsonObject { ["path"] = "mods/missing.jar", ["sha1"] = "00", ["size"] = 1 });
        var sync = new ModSync(host.Http, game.Path);
        var (manifest, _) = await sync.FetchManifest(host.ManifestUrl);

        var e = await Assert.ThrowsAsync<HttpRequestException>(() => sync.Sync(manifest, host.ManifestUrl, _ => true, new Reports()));
        Assert.Equal(System.Net.HttpStatusCode.NotFound, e.StatusCode);
        // The failed download leaves no .part file behind.
        Assert.False(File.Exists(game["mods/missing.jar.part"]));

        // This path climbs out of the game folder and must be rejected before anything is written.
        manifest.Files[0].Path = "../evil.jar";
        var bad = await Assert.ThrowsAsync<InvalidDataException>(() => sync.Sync(manifest, host.ManifestUrl, _ => true, new Reports()));
        Assert.Equal("Недопустимый путь в манифесте: ../evil.jar", bad.Message);
        // The test expects DiskFull to be true for an HttpRequestException whose inner IOException
        // carries this HResult.
        Assert.True(ModSync.DiskFull(new HttpRequestException("x", new IOException("full", unchecked((int)0x80070070)))));
    }
}
