namespace Launcher.Tests;

public class GameServiceTests
{
    /// <summary>
    /// Builds the smallest manifest a launch needs; loaderVersion is passed on even when null, as
    /// for vanilla.
    /// </summary>
    static Manifest Pack(string loader, string? loaderVersion, string minecraft, params List<string> jvmArgs) => new()
    {
        Minecraft = minecraft, Loader = loader, LoaderVersion = loaderVersion!, JvmArgs = jvmArgs,
        Server = new ServerAddress { Host = "localhost", Port = 25570 },
    };

    [Fact]
    public async Task InstallsVanillaAndLaunchesOffline()
    {
        using var dir = new TempDir();
        var game = new GameService(dir.Path);
        var reports = new Reports();
        var pack = Pack("vanilla", null, "1.20.1", "-Dfml.ignorePatchDiscrepancies=true");

        var version = await game.Install(pack, reports);
        Assert.Equal("1.20.1", version);
        // A value of 1 marks the last of three install steps.
        Assert.Contains(reports.All, r => r.Status == "Установка игры: 3/3" && r.Value == 1);

        // Repair checks by content: a damaged client file is written again.
        File.WriteAllText(dir["versions/1.20.1/1.20.1.jar"], "broken");
        await game.Install(pack, reports, repair: true);
        Assert.Contains(reports.All, r => r.Status == "Проверка игры: 3/3");
        Assert.Equal("stand-in client 1.20.1\n", File.ReadAllText(dir["versions/1.20.1/1.20.1.jar"]));

        var session = GameService.OfflineSession("Steve");
        // Asking twice for the same nick gives the same UUID.
        Assert.Equal(session.UUID, GameService.OfflineSession("Steve").UUID);
        // Index 12 holds the version digit only in the 32-digit form without dashes, so the UUID
        // is written that way and is version 3, name-based.
        Assert.Equal('3', session.UUID[12]);
        var process = await game.Launch(pack, version, session, 4096, "Test");
        await process.WaitForExitAsync();

        Assert.Equal(0, process.ExitCode);
        var log = dir.Read("launcher_game.log");
        Assert.Contains($"Setting user: Steve ({session.UUID})", log);
        // Asking for 4096 MB gives -Xms2048m; the second test shows 1024 MB giving -Xms1024m.
        Assert.Contains("Memory: -Xmx4096m -Xms2048m", log);
        Assert.Contains("-Dfml.ignorePatchDiscrepancies=true", log);
        Assert.Contains("Connecting to localhost:25570", log);
        // A manifest may leave out jvm_args.
        var plain = await game.Launch(new Manifest { Minecraft = "1.20.1" }, version, session, 2048, "Test");
        await plain.WaitForExitAsync();
        Assert.Equal(0, plain.ExitCode);
    }

    [Fact]
    public async Task InstallsLoadersAndReportsTheCrashOfTheGame()
    {
        using var dir = new TempDir();
        var game = new GameService(dir.Path);
        var reports = new Reports();
        var pack = Pack("Forge", "47.2.0", "1.19.4", "-Dstandin.crash=Rendering overlay");

        var version = await game.Install(pack, reports);
        Assert.Equal("1.19.4-forge-47.2.0", version);
        Assert.Contains(reports.All, r => r.Status == "Проверка Forge...");
        Assert.Contains(reports.All, r => r.Status == "Установка загрузчика модов...");
        // The NeoForge version name carries no Minecraft version.
        Assert.Equal("neoforge-21.1.1", await game.Install(Pack("neoforge", "21.1.1", "1.21.1"), reports));
        var e = await Assert.ThrowsAsync<NotSupportedException>(() => game.Install(Pack("fabric", null, "1.20.1"), reports));
        Assert.Equal("Загрузчик fabric не поддерживается", e.Message);

        // Taken before the launch, so Find counts only reports written during this run.
        var started = DateTime.UtcNow;
        var process = await game.Launch(pack, version, GameService.OfflineSession("Alex"), 1024, "Test");
        await process.WaitForExitAsync();

        Assert.Equal(1, process.ExitCode);
        var log = dir.Read("launcher_game.log");
        Assert.Contains("Memory: -Xmx1024m -Xms1024m", log);
        // Before 1.20 the server goes as a host and a port of their own.
        Assert.Contains("Connecting to localhost, port 25570", log);
        // The game's last words, on stderr as it exits, reach the log too.
        Assert.Contains("java.lang.IllegalStateException: Rendering overlay", log);
        var crash = CrashReport.Find(dir.Path, started, process.ExitCode)!;
        Assert.Equal("Игра вылетела: Rendering overlay", crash.Reason);
        Assert.StartsWith(dir["crash-reports"], crash.File);
    }
}
