/*
 * Tests crash detection and upload. CrashReport.Find is expected to ignore a crash report older
 * than the run's start time and to fall back to the game log after a nonzero exit. A report
 * written during the run takes precedence over the log, and the access token in it is masked.
 * CrashReport.Upload is checked against the backend stub, which stores each upload as one JSON
 * file under crashes.
 */
using System.Text.Json.Nodes;

namespace Launcher.Tests;

public class CrashReportTests
{
    [Fact]
    public void FindsTheCrashOfThisRunAndNothingForACleanExit()
    {
        using var game = new TempDir();
        game.Write("crash-reports/crash-old-client.txt", "java.lang.OutOfMemoryError");
        // Backdated by an hour so the report predates the started time taken on the next line.
        File.SetLastWriteTimeUtc(game["crash-reports/crash-old-client.txt"], DateTime.UtcNow.AddHours(-1));
        var started = DateTime.UtcNow;
        // With exit code 0 and only an old report, Find is expected to return nothing.
        Assert.Null(CrashReport.Find(game.Path, started, 0));

        game.Write("launcher_game.log", "Mod examplemod requires geckolib 4.2 or above\n");
        // Exit 137 with no new report: the reason and the suspect mod come from the missing-mod
        // line in launcher_game.log.
        var exited = CrashReport.Find(game.Path, started, 137)!;
        Assert.Equal("Не хватает мода или не та его версия", exited.Reason);
        Assert.Equal("examplemod", exited.Suspect);

        game.Write("crash-reports/crash-new-client.txt",
            "Description: Ticking entity\n--accessToken eyJhbGciOi.abc\njava.lang.OutOfMemoryError: Java heap space\n");
        // The new report outranks the log, so its out-of-memory line sets the reason.
        var crash = CrashReport.Find(game.Path, started, 1)!;
        Assert.Equal("Игре не хватило выделенной памяти", crash.Reason);
        Assert.Equal(game["crash-reports/crash-new-client.txt"], crash.File);
        Assert.Contains("--accessToken ***", crash.Log);
        Assert.DoesNotContain("eyJhbGciOi", crash.Log);
    }

    [Fact]
    public async Task UploadReachesTheBackendWhichStoresIt()
    {
        await using var host = await BackendHost.Start();
        var crash = new CrashInfo("Java аварийно завершилась", "", null, "/game/hs_err_pid1.log", "log text", 1);

        await CrashReport.Upload(host.Http, host.ManifestUrl, crash, "Steve", "1.20.1", 6);

        var stored = JsonNode.Parse(File.ReadAllText(Directory.GetFiles(host.Site["crashes"]).Single()))!;
        Assert.Equal("Steve", (string?)stored["nick"]);
        Assert.Equal("hs_err_pid1.log", (string?)stored["file"]);
        Assert.Equal("log text", (string?)stored["log"]);
        // Pointing at pack/ instead of manifest.json makes the backend fail, and Upload is
        // expected to turn that into an IOException carrying the server's status.
        var e = await Assert.ThrowsAsync<IOException>(() =>
            CrashReport.Upload(host.Http, host.ManifestUrl.Replace("manifest.json", "pack/"), crash, "Steve", "1.20.1", 6));
        Assert.StartsWith("Ошибка сервера (", e.Message);
    }
}
