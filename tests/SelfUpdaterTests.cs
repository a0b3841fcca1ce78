/*
 * Tests SelfUpdater.Apply in two cases. A download whose SHA-1 does not match must fail without
 * touching the running executable. A matching download, run in a separate UpdateHost process, must
 * replace that process's own executable and keep the previous bytes beside it as .old. BackendHost
 * serves the release file at a path relative to the manifest URL.
 */
using System.Diagnostics;
using System.Security.Cryptography;

namespace Launcher.Tests;

public class SelfUpdaterTests
{
    [Fact]
    public async Task AMismatchedDownloadLeavesTheRunningFileAlone()
    {
        await using var host = await BackendHost.Start();
        host.Site.Write("release/Launcher.exe", "new build");
        // The hash never matches, so Apply stops before it moves the running file (here the dotnet host).
        var manifest = new Manifest
        {
            Launcher = new LauncherRelease { Version = "99.0", Url = "release/Launcher.exe", Sha1 = new string('0', 40) },
        };
        var exe = Environment.ProcessPath!;
        // Comparing the file's length before and after shows whether it was moved or rewritten.
        var size = new FileInfo(exe).Length;
        var reports = new Reports();

        var e = await Assert.ThrowsAsync<IOException>(() => SelfUpdater.Apply(host.Http, manifest, host.ManifestUrl, reports));

        Assert.Equal("Обновление лаунчера скачалось с ошибкой, попробуйте ещё раз", e.Message);
        // "new build" is 9 bytes, so the full body was reported, with Value 1, before the hash
        // check rejected it.
        Assert.Contains(reports.All, r => r.Status == "9 Б из 9 Б" && r.Value == 1);
        Assert.Equal(size, new FileInfo(exe).Length);
        // Neither the staged .new file nor an .old backup is left behind.
        Assert.False(File.Exists(exe + ".new"));
        Assert.False(File.Exists(exe + ".old"));
        // A build run from its bin folder never updates itself.
        Assert.False(SelfUpdater.IsUpdateAvailable(manifest));
    }

    [Fact]
    public async Task ReplacesTheRunningExeAndKeepsTheOldOneAside()
    {
        await using var host = await BackendHost.Start();
        host.Site.Write("release/Launcher.exe", "new build");
        using var app = new TempDir();
        // The host executable and the assembly holding SelfUpdater are copied into a temporary
        // folder, so the process replaces its own copy rather than a file the test run needs.
        foreach (var file in Directory.GetFiles(AppContext.BaseDirectory, "UpdateHost*").Append(typeof(SelfUpdater).Assembly.Location))
            File.Copy(file, app[Path.GetFileName(file)]);
        var exe = app[OperatingSystem.IsWindows() ? "UpdateHost.exe" : "UpdateHost"];
        var original = File.ReadAllBytes(exe);

        // The expected hash is the lowercase hex SHA-1 of the exact bytes that are served.
        var sha1 = Convert.ToHexStringLower(SHA1.HashData("new build"u8));
        using var process = Process.Start(new ProcessStartInfo(exe, [host.ManifestUrl, "release/Launcher.exe", sha1])
            { RedirectStandardOutput = true })!;
        // Reading to the end waits until the process closes its output, so the checks below run
        // after Apply has finished.
        var output = await process.StandardOutput.ReadToEndAsync();

        Assert.Equal("new build", File.ReadAllText(exe));
        Assert.Equal(original, File.ReadAllBytes(exe + ".old"));
        // The process output serves as the assertion message and shows the exception name and text
        // if the update failed.
        Assert.False(File.Exists(exe + ".new"), output);
    }
}
