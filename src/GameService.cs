/*
 * Installs a Minecraft version, optionally with Forge or NeoForge, into one game directory and
 * then starts it as a child process. Two library launchers share one HttpClient whose handler
 * counts every byte received: one skips file checksums and the other checks them for repairs.
 * Install must run first, because it stores the progress sink and resets the byte baseline that
 * the launchers' event handlers use. Those handlers report a file count, or byte progress once
 * real downloading starts. Launch builds the process from the version id that Install returned,
 * points it at the server and copies its stdout and stderr into a log file.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Text;
using CmlLib.Core;
using CmlLib.Core.Auth;
using CmlLib.Core.Installers;
using CmlLib.Core.ProcessBuilder;
using CmlLib.Core.Installer.Forge;
using CmlLib.Core.Installer.NeoForge;

namespace Launcher.Core;

/// <summary>Установка и запуск Minecraft с Forge/NeoForge вместе с модпаком.</summary>
public class GameService
{
    private readonly string _gameDir;
    private readonly MinecraftLauncher _launcher;      // проверка по размерам — быстро
    private readonly MinecraftLauncher _repairLauncher; // проверка по SHA1 — для «Исправить игру»
    private IProgress<LaunchProgress>? _progress;

    public GameService(string gameDir)
    {
        _gameDir = gameDir;
        // Both launchers reuse this client, so _net counts traffic from normal installs and
        // repairs alike; _net is already set here because field initializers run before the
        // constructor body.
        var http = new HttpClient(_net); // общий HTTP-клиент
        _launcher = CreateLauncher(http, false);
        _repairLauncher = CreateLauncher(http, true);
    }

    /// <summary>
    /// Builds a launcher rooted at the game directory, with a parallel installer sized by core
    /// count that verifies file checksums only when checksum is true.
    /// </summary>
    private MinecraftLauncher CreateLauncher(HttpClient http, bool checksum)
    {
        var p = MinecraftLauncherParameters.CreateDefault(new MinecraftPath(_gameDir), http);
        var installer = ParallelGameInstaller.CreateAsCoreCount(p.HttpClient);
        installer.CheckFileChecksum = checksum;
        p.GameInstaller = installer;
        var l = new MinecraftLauncher(p);
        l.FileProgressChanged += (_, e) =>
        {
            // Once OnBytes has switched to byte progress, file-count reports are dropped so the
            // two kinds don't alternate on screen.
            if (_downloading)
                return;
            // A total of zero gives -1 instead of dividing by zero, the same value Install's
            // status-only reports pass; for example, 30 of 120 files gives 0.25.
            _progress?.Report(new LaunchProgress(
                $"{(checksum ? "Проверка" : "Установка")} игры: {e.ProgressedTasks}/{e.TotalTasks}",
                e.TotalTasks > 0 ? (double)e.ProgressedTasks / e.TotalTasks : -1));
        };
        l.ByteProgressChanged += (_, e) => OnBytes(e);
        return l;
    }

    /// <summary>Пока идёт скачивание, вместо счётчика файлов показывается прогресс по байтам.</summary>
    private bool _downloading;
    /// <summary>
    /// Holds _net.Received as it was when the current Install began; subtracting it counts only
    /// this run's bytes.
    /// </summary>
    private long _netStart;

    /// <summary>
    /// Byte progress appears only while the total is known, the download is unfinished and at least
    /// 1 MiB (1 &lt;&lt; 20 = 1,048,576 bytes) has come over the network in this run, so a run that
    /// finds its files on disk keeps the file counter. For example, 300 KB fetched is ignored,
    /// while 5 MB fetched with 50 of 200 MB progressed sets the flag and reports 0.25.
    /// </summary>
    private void OnBytes(ByteProgress e)
    {
        var got = _net.Received - _netStart;
        if (e.TotalBytes <= 0 || e.ProgressedBytes >= e.TotalBytes || got < (1 << 20))
            return;
        // This is set even when Describe returns null, so the file counter is silenced from the
        // first qualifying event.
        _downloading = true;
        var info = _meter.Describe(e.ProgressedBytes, e.TotalBytes, got);
        if (info != null)
            _progress?.Report(new LaunchProgress("Установка игры · " + info, e.ToRatio()));
    }

    /// <summary>
    /// A fresh meter per Install keeps its readings from spanning two runs.
    /// </summary>
    private TransferMeter _meter = new();
    /// <summary>
    /// A single counter for all traffic of the shared client, living as long as the service.
    /// </summary>
    private readonly CountingHandler _net = new();

    /// <summary>Считает байты, фактически полученные из сети.</summary>
    private sealed class CountingHandler : DelegatingHandler
    {
        private long _received;
        public long Received => Interlocked.Read(ref _received);

        public CountingHandler() : base(new HttpClientHandler()) { }

        /// <summary>
        /// Swaps the response body for a counting wrapper around the original stream, copying the
        /// content headers such as length and type, which a new StreamContent lacks.
        /// </summary>
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            var resp = await base.SendAsync(request, ct);
            var inner = resp.Content;
            // Interlocked keeps the total correct while the parallel installer reads several
            // responses on different threads.
            var content = new StreamContent(new CountingStream(await inner.ReadAsStreamAsync(ct), n => Interlocked.Add(ref _received, n)));
            foreach (var h in inner.Headers)
                content.Headers.TryAddWithoutValidation(h.Key, h.Value);
            resp.Content = content;
            return resp;
        }
    }

    /// <summary>
    /// A read-only pass-through that reports each read's byte count, including 0 at end of stream,
    /// to onRead.
    /// </summary>
    private sealed class CountingStream(Stream inner, Action<int> onRead) : Stream
    {
        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => false;
        public override long Length => inner.Length;
        public override long Position { get => inner.Position; set => throw new NotSupportedException(); }

        public override void Flush() { }
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();

        public override int Read(byte[] buffer, int offset, int count)
        {
            var n = inner.Read(buffer, offset, count);
            onRead(n);
            return n;
        }

        public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken ct = default)
        {
            var n = await inner.ReadAsync(buffer, ct);
            onRead(n);
            return n;
        }

        /// <summary>
        /// Array-based async reads go through the Memory overload, so they are counted as well.
        /// </summary>
        public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken ct) =>
            ReadAsync(buffer.AsMemory(offset, count), ct).AsTask();

        /// <summary>
        /// Disposing the wrapper also disposes the network stream it wraps.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing) inner.Dispose();
            base.Dispose(disposing);
        }
    }

    /// <summary>Ставит Forge/NeoForge (если нужно) и ванильный клиент. Возвращает id версии для запуска. repair — сверка по SHA1.</summary>
    public async Task<string> Install(Manifest m, IProgress<LaunchProgress> progress, bool repair = false,
        CancellationToken ct = default)
    {
        // Kept in a field because the launcher event handlers have no other way to reach this
        // call's progress sink.
        _progress = progress;
        _meter = new TransferMeter();
        // Resetting _downloading lets file-count reports show again in the new run.
        _netStart = _net.Received;
        _downloading = false;
        var launcher = repair ? _repairLauncher : _launcher;
        progress.Report(new LaunchProgress($"Проверка Minecraft {m.Minecraft}...", -1));

        string version;
        // Loader names match case-insensitively, so "Forge" and "forge" take the same branch; any
        // other value throws before the version is installed.
        switch (m.Loader.ToLowerInvariant())
        {
            case "forge":
                progress.Report(new LaunchProgress("Проверка Forge...", -1));
                // Without a LoaderVersion, the overload without a loader version is used and the
                // library makes the choice.
                version = m.LoaderVersion is null
                    ? await new ForgeInstaller(launcher).Install(m.Minecraft, ForgeOptions(progress, ct))
                    : await new ForgeInstaller(launcher).Install(m.Minecraft, m.LoaderVersion, ForgeOptions(progress, ct));
                break;
            case "neoforge":
                progress.Report(new LaunchProgress("Проверка NeoForge...", -1));
                // The NeoForge version is passed as it stands, so the manifest must supply one.
                version = await new NeoForgeInstaller(launcher).Install(
                    m.Minecraft, m.LoaderVersion!, ForgeOptions(progress, ct));
                break;
            case "vanilla":
                // Vanilla needs no loader, so the Minecraft version is itself the id to install
                // and launch.
                version = m.Minecraft;
                break;
            default:
                throw new NotSupportedException($"Загрузчик {m.Loader} не поддерживается");
        }

        // докачка файлов выбранной версии
        await launcher.InstallAsync(version, ct);
        // This id is what Launch needs to build the process.
        return version;
    }

    /// <summary>Ставит общие настройки для Forge и NeoForge установщиков.</summary>
    private static ForgeInstallOptions ForgeOptions(IProgress<LaunchProgress> progress, CancellationToken ct) => new()
    {
        InstallerOutput = new Progress<string>(_ =>
            progress.Report(new LaunchProgress("Установка загрузчика модов...", -1))),
        CancellationToken = ct
    };

    /// <summary>Собирает и запускает процесс игры, вывод пишет в лог.</summary>
    public async Task<Process> Launch(Manifest m, string version, MSession session, int ramMb, string launcherName)
    {
        // MinimumRamMb is capped at 2048 and never exceeds the maximum: 6144 gives 2048–6144, and
        // 1024 gives 1024–1024.
        var option = new MLaunchOption
        {
            Session = session,
            MaximumRamMb = ramMb,
            MinimumRamMb = Math.Min(ramMb, 2048),
            GameLauncherName = launcherName,
            GameLauncherVersion = SelfUpdater.Current.ToString(3),
            ExtraJvmArguments = m.JvmArgs.Select(a => new MArgument(a)).ToList()
        };
        // Version.TryParse puts "1.20.1" at or above 1.20, giving one "host:port" string, and
        // "1.19.4" below it; strings it can't parse, such as "1.20-pre1", also take the separate
        // host and port branch.
        if (!string.IsNullOrEmpty(m.Server?.Host))
        {
            // с 1.20 адрес передаётся одной строкой «хост:порт»
            if (Version.TryParse(m.Minecraft, out var mcv) && mcv >= new Version(1, 20))
                option.ServerIp = $"{m.Server.Host}:{m.Server.Port}";
            else
            {
                option.ServerIp = m.Server.Host;
                option.ServerPort = m.Server.Port;
            }
        }

        // The process is always built with the non-checksum launcher; both launchers use the same
        // game directory.
        var process = await _launcher.BuildProcessAsync(version, option);
        // Redirecting output requires shell execute to be off, and CreateNoWindow hides the
        // console window of the game process.
        process.StartInfo.UseShellExecute = false;
        process.StartInfo.CreateNoWindow = true;
        process.StartInfo.RedirectStandardOutput = true;
        process.StartInfo.RedirectStandardError = true;
        process.StartInfo.WorkingDirectory = _gameDir;

        // Each launch overwrites the previous log, and AutoFlush puts every line on disk at once.
        var log = new StreamWriter(Path.Combine(_gameDir, "launcher_game.log"), append: false, Encoding.UTF8) { AutoFlush = true };
        // The lock serializes writes because stdout and stderr events can arrive on different
        // threads.
        process.OutputDataReceived += (_, e) => { if (e.Data != null) lock (log) log.WriteLine(e.Data); };
        process.ErrorDataReceived += (_, e) => { if (e.Data != null) lock (log) log.WriteLine(e.Data); };
        // Without this, Exited never fires and the log file stays open.
        process.EnableRaisingEvents = true;
        // Exited can come before the last output lines; WaitForExit waits for them before the log closes.
        process.Exited += (_, _) => { process.WaitForExit(); lock (log) log.Dispose(); };
        // A process that fails to start never exits, so the log is closed here.
        try { process.Start(); } catch { log.Dispose(); throw; }
        // Asynchronous reading may only begin after Start; it keeps the game from blocking on full
        // pipe buffers.
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        return process;
    }

    /// <summary>Оффлайн-сессия: UUID из MD5 от «OfflinePlayer:ник».</summary>
    public static MSession OfflineSession(string nick)
    {
        // The MD5 of "OfflinePlayer:" plus the nick then gets version nibble 3 and variant bits
        // 10, the RFC 4122 layout of a name-based MD5 UUID, so the same nick always maps to the
        // same id.
        var hash = System.Security.Cryptography.MD5.HashData(Encoding.UTF8.GetBytes("OfflinePlayer:" + nick));
        hash[6] = (byte)((hash[6] & 0x0F) | 0x30);
        hash[8] = (byte)((hash[8] & 0x3F) | 0x80);
        // Yields 32 lowercase hex digits without dashes.
        var uuid = Convert.ToHexStringLower(hash);
        return new MSession(nick, "0", uuid) { UserType = "legacy" };
    }
}
