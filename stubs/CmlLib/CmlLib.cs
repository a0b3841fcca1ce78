/*
 * Stand-in for CmlLib.Core and its Forge/NeoForge installers, not the library: it has only the
 * members that GameService and MicrosoftAuth call. Installing a version writes that version's
 * files into the game folder, skipping those already right (by content when checksums are on, by
 * presence otherwise), and raises the file and byte progress events. The Forge and NeoForge
 * installers write a version that inherits from the Minecraft one and return its id, made from
 * their input. BuildProcessAsync returns a process for the stand-in game (StandInGame, built
 * beside this library) with a Java-style command line taken from MLaunchOption.
 */
using System.Diagnostics;
using System.Net.Http;
using System.Text;
using CmlLib.Core.Auth;
using CmlLib.Core.Installers;
using CmlLib.Core.ProcessBuilder;

namespace CmlLib.Core
{
    public class MinecraftPath(string basePath)
    {
        public string BasePath { get; } = Path.GetFullPath(basePath);
        public string Versions => Path.Combine(BasePath, "versions");
    }

    public class MinecraftLauncherParameters
    {
        public required MinecraftPath MinecraftPath { get; set; }
        public required HttpClient HttpClient { get; set; }
        public ParallelGameInstaller GameInstaller { get; set; } = null!;

        public static MinecraftLauncherParameters CreateDefault(MinecraftPath path, HttpClient http) => new()
        {
            MinecraftPath = path,
            HttpClient = http,
            GameInstaller = ParallelGameInstaller.CreateAsCoreCount(http),
        };
    }

    public readonly record struct ByteProgress(long TotalBytes, long ProgressedBytes)
    {
        public double ToRatio() => TotalBytes > 0 ? (double)ProgressedBytes / TotalBytes : 0;
    }

    public class MinecraftLauncher(MinecraftLauncherParameters parameters)
    {
        public MinecraftPath MinecraftPath => parameters.MinecraftPath;
        public event EventHandler<InstallerProgressChangedEventArgs>? FileProgressChanged;
        public event EventHandler<ByteProgress>? ByteProgressChanged;

        public Task InstallAsync(string version, CancellationToken ct = default) => Install(version, null, ct);

        internal Task Install(string version, string? inheritsFrom, CancellationToken ct) =>
            parameters.GameInstaller.Install(MinecraftPath, version, inheritsFrom,
                e => FileProgressChanged?.Invoke(this, e), b => ByteProgressChanged?.Invoke(this, b), ct);

        public Task<Process> BuildProcessAsync(string version, MLaunchOption option)
        {
            if (!File.Exists(Path.Combine(MinecraftPath.Versions, version, version + ".json")))
                throw new KeyNotFoundException($"Version {version} is not installed");
            var game = Path.Combine(AppContext.BaseDirectory, OperatingSystem.IsWindows() ? "StandInGame.exe" : "StandInGame");
            var start = new ProcessStartInfo(game);
            List<string> args =
            [
                $"-Xmx{option.MaximumRamMb}m", $"-Xms{option.MinimumRamMb}m",
                $"-Dminecraft.launcher.brand={option.GameLauncherName}",
                $"-Dminecraft.launcher.version={option.GameLauncherVersion}",
                .. option.ExtraJvmArguments.Select(a => a.Value),
                "--version", version, "--gameDir", MinecraftPath.BasePath,
                "--username", option.Session.Username, "--uuid", option.Session.UUID,
                "--accessToken", option.Session.AccessToken, "--userType", option.Session.UserType,
            ];
            if (option.ServerPort != 0)
                args.AddRange(["--server", option.ServerIp!, "--port", option.ServerPort.ToString()]);
            else if (option.ServerIp != null)
                args.AddRange(["--quickPlayMultiplayer", option.ServerIp]);
            args.ForEach(start.ArgumentList.Add);
            return Task.FromResult(new Process { StartInfo = start });
        }
    }
}

namespace CmlLib.Core.Auth
{
    public class MSession(string username, string accessToken, string uuid)
    {
        public string Username { get; set; } = username;
        public string AccessToken { get; set; } = accessToken;
        public string UUID { get; set; } = uuid;
        public string UserType { get; set; } = "msa";
    }
}

namespace CmlLib.Core.ProcessBuilder
{
    public class MArgument(string value)
    {
        public string Value { get; } = value;
    }

    public class MLaunchOption
    {
        public MSession Session { get; set; } = null!;
        public int MaximumRamMb { get; set; }
        public int MinimumRamMb { get; set; }
        public string? GameLauncherName { get; set; }
        public string? GameLauncherVersion { get; set; }
        public IEnumerable<MArgument> ExtraJvmArguments { get; set; } = [];
        public string? ServerIp { get; set; }
        public int ServerPort { get; set; }
    }
}

namespace CmlLib.Core.Installers
{
    public class InstallerProgressChangedEventArgs(int progressed, int total) : EventArgs
    {
        public int ProgressedTasks { get; } = progressed;
        public int TotalTasks { get; } = total;
    }

    public class ParallelGameInstaller
    {
        public bool CheckFileChecksum { get; set; }

        /// <summary>
        /// The HttpClient argument is ignored. The real CmlLib installer downloads game files with
        /// it; this stub writes fixed local placeholder files, without network access.
        /// </summary>
        public static ParallelGameInstaller CreateAsCoreCount(HttpClient http) => new();

        /// <summary>
        /// Writes the version's files; inheritsFrom is kept when the version file is already there,
        /// as the loader installers write it.
        /// </summary>
        internal async Task Install(MinecraftPath path, string version, string? inheritsFrom,
            Action<InstallerProgressChangedEventArgs> files, Action<ByteProgress> bytes, CancellationToken ct)
        {
            var dir = Path.Combine(path.Versions, version);
            var json = Path.Combine(dir, version + ".json");
            if (inheritsFrom == null && File.Exists(json))
                inheritsFrom = (string?)System.Text.Json.Nodes.JsonNode.Parse(File.ReadAllText(json))?["inheritsFrom"];
            (string path, byte[] data)[] todo =
            [
                (json, Encoding.UTF8.GetBytes(new System.Text.Json.Nodes.JsonObject
                    { ["id"] = version, ["inheritsFrom"] = inheritsFrom, ["type"] = "release" }.ToJsonString())),
                (Path.Combine(dir, version + ".jar"), Encoding.UTF8.GetBytes($"stand-in client {version}\n")),
                (Path.Combine(path.BasePath, "assets", "indexes", version + ".json"), Encoding.UTF8.GetBytes("{\"objects\":{}}")),
            ];
            long total = todo.Sum(t => t.data.Length), done = 0;
            for (var i = 0; i < todo.Length; i++)
            {
                ct.ThrowIfCancellationRequested();
                var (file, data) = todo[i];
                var right = File.Exists(file) && (!CheckFileChecksum || File.ReadAllBytes(file).AsSpan().SequenceEqual(data));
                if (!right)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(file)!);
                    await File.WriteAllBytesAsync(file, data, ct);
                }
                done += data.Length;
                files(new InstallerProgressChangedEventArgs(i + 1, todo.Length));
                bytes(new ByteProgress(total, done));
            }
        }
    }
}

namespace CmlLib.Core.Installer.Forge
{
    public class ForgeInstallOptions
    {
        public IProgress<string>? InstallerOutput { get; set; }
        public CancellationToken CancellationToken { get; set; }
    }

    public class ForgeInstaller(MinecraftLauncher launcher)
    {
        public Task<string> Install(string minecraft, ForgeInstallOptions options) =>
            Install(minecraft, "recommended", options);

        public Task<string> Install(string minecraft, string loaderVersion, ForgeInstallOptions options) =>
            LoaderInstall.Run(launcher, minecraft, $"{minecraft}-forge-{loaderVersion}", options);
    }

    static class LoaderInstall
    {
        /// <summary>Installs the base version, then writes the loader version on top of it.</summary>
        public static async Task<string> Run(MinecraftLauncher launcher, string minecraft, string id, ForgeInstallOptions options)
        {
            options.InstallerOutput?.Report($"Installing {minecraft}");
            await launcher.InstallAsync(minecraft, options.CancellationToken);
            options.InstallerOutput?.Report($"Installing {id}");
            await launcher.Install(id, minecraft, options.CancellationToken);
            options.InstallerOutput?.Report($"Installed {id}");
            return id;
        }
    }
}

namespace CmlLib.Core.Installer.NeoForge
{
    using CmlLib.Core.Installer.Forge;

    public class NeoForgeInstaller(MinecraftLauncher launcher)
    {
        public Task<string> Install(string minecraft, string loaderVersion, ForgeInstallOptions options) =>
            LoaderInstall.Run(launcher, minecraft, $"neoforge-{loaderVersion}", options);
    }
}
