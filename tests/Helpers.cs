using Microsoft.AspNetCore.Builder;

namespace Launcher.Tests;

/// <summary>A folder of its own for one test, removed afterwards.</summary>
sealed class TempDir : IDisposable
{
    public string Path { get; } = Directory.CreateTempSubdirectory("launcher-test-").FullName;
    public string this[string rel] => System.IO.Path.Combine(Path, rel);

    public void Write(string rel, string text)
    {
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(this[rel])!);
        File.WriteAllText(this[rel], text);
    }

    /// <summary>Reads a file that another process may still hold open.</summary>
    public string Read(string rel)
    {
        using var f = new FileStream(this[rel], FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        return new StreamReader(f).ReadToEnd();
    }

    public void Dispose() => Directory.Delete(Path, true);
}

/// <summary>The backend stand-in serving a temp folder on a free localhost port.</summary>
sealed class BackendHost : IAsyncDisposable
{
    public TempDir Site { get; } = new();
    public HttpClient Http { get; } = new();
    readonly WebApplication _app;
    public string ManifestUrl => _app.Urls.First() + "/manifest.json";

    BackendHost() => _app = Stubs.Backend.Create(Site.Path, 0);

    public static async Task<BackendHost> Start()
    {
        var host = new BackendHost();
        await host._app.StartAsync();
        return host;
    }

    public async ValueTask DisposeAsync()
    {
        await _app.DisposeAsync();
        Site.Dispose();
    }
}

/// <summary>Collects what a job reports, as the window's progress bar would show it.</summary>
sealed class Reports : IProgress<LaunchProgress>
{
    public List<LaunchProgress> All { get; } = [];
    public void Report(LaunchProgress value) { lock (All) All.Add(value); }
}
