/*
 * Replaces the running launcher with a newer build listed in the manifest. IsUpdateAvailable
 * compares the manifest version with the assembly version. Apply downloads to exe.new with
 * progress, checks its SHA-1, renames exe to exe.old and exe.new to exe, and starts the new exe.
 * Cleanup, called on a later start, deletes the leftover .old file.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Reflection;

namespace Launcher.Core;

/// <summary>
/// Самообновление лаунчера. Винда не даёт перезаписать запущенный exe,
/// но переименовать — можно: текущий exe уходит в .old, новый встаёт
/// на его место, старый удаляется при следующем запуске.
/// </summary>
public static class SelfUpdater
{
    /// <summary>
    /// Falls back to 1.0 when the assembly has no version.
    /// </summary>
    public static Version Current { get; } =
        Assembly.GetExecutingAssembly().GetName().Version ?? new Version(1, 0);

    private static string? ExePath => Environment.ProcessPath;

    /// <summary>true при разработческом запуске через dotnet run (папка bin).</summary>
    private static bool IsDevBuild =>
        File.Exists(Path.Combine(AppContext.BaseDirectory, "Launcher.dll"));

    /// <summary>Убирает .old от прошлого самообновления.</summary>
    public static void Cleanup()
    {
        var old = ExePath + ".old";
        if (ExePath == null || !File.Exists(old)) return;
        // The delete runs in the background and is not awaited. Each failed attempt waits 500 ms,
        // so after 20 tries, about 10 seconds, the file is left for the next start.
        _ = Task.Run(async () =>
        {
            for (var i = 0; i < 20; i++)
            {
                try { File.Delete(old); break; }
                catch { await Task.Delay(500); }
            }
        });
    }

    public static bool IsUpdateAvailable(Manifest m)
    {
        var rel = m.Launcher;
        return rel != null && !IsDevBuild &&
               Version.TryParse(rel.Version, out var v) && v > Current;
    }

    /// <summary>
    /// Скачивает новый exe рядом, проверяет хеш, подменяет и перезапускает
    /// лаунчер. После вызова текущий процесс надо сразу завершить.
    /// </summary>
    public static async Task Apply(
        HttpClient http, Manifest m, string manifestUrl, IProgress<LaunchProgress> progress)
    {
        // Precondition: m.Launcher is non-null, as IsUpdateAvailable checks.
        var info = m.Launcher!;
        var exe = ExePath ?? throw new InvalidOperationException("Не удалось определить путь к лаунчеру");
        var tmp = exe + ".new";

        var url = Uri.TryCreate(info.Url, UriKind.Absolute, out var abs)
            ? abs
            : new Uri(new Uri(manifestUrl), info.Url);

        progress.Report(new LaunchProgress("Скачиваем...", 0));
        var meter = new TransferMeter();
        using (var resp = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead))
        {
            resp.EnsureSuccessStatusCode();
            // Content-Length takes priority over the manifest size. When neither is known, total
            // is 0 and no progress is reported during the download.
            var total = resp.Content.Headers.ContentLength ?? info.Size;
            await using var src = await resp.Content.ReadAsStreamAsync();
            await using var dst = File.Create(tmp);
            var buf = new byte[81920];
            long done = 0;
            int n;
            while ((n = await src.ReadAsync(buf)) > 0)
            {
                await dst.WriteAsync(buf.AsMemory(0, n));
                done += n;
                if (total > 0 && meter.Describe(done, total) is { } eta)
                    progress.Report(new LaunchProgress(eta, (double)done / total));
            }
        }

        progress.Report(new LaunchProgress("Проверяем файл...", 1));
        string hash;
        await using (var f = File.OpenRead(tmp))
            hash = Convert.ToHexStringLower(await System.Security.Cryptography.SHA1.HashDataAsync(f));
        // On a mismatch the downloaded file is deleted and the running exe is left untouched.
        if (!string.Equals(hash, info.Sha1, StringComparison.OrdinalIgnoreCase))
        {
            File.Delete(tmp);
            throw new IOException("Обновление лаунчера скачалось с ошибкой, попробуйте ещё раз");
        }

        try
        {
            // The running exe can be renamed but not overwritten, so it moves aside first. A
            // leftover .old is deleted so that move does not fail.
            File.Delete(exe + ".old");
            File.Move(exe, exe + ".old");
            File.Move(tmp, exe);
        }
        catch (UnauthorizedAccessException)
        {
            // The original name is restored only when the first move succeeded and the second did
            // not.
            if (!File.Exists(exe) && File.Exists(exe + ".old"))
                File.Move(exe + ".old", exe);
            throw new IOException("Нет прав на обновление. Переместите лаунчер из Program Files, например на рабочий стол");
        }

        progress.Report(new LaunchProgress("Перезапускаем...", 1));
        // The caller must exit right after this returns, since the new process is already
        // starting.
        Process.Start(new ProcessStartInfo(exe)
        {
            UseShellExecute = true,
            WorkingDirectory = Path.GetDirectoryName(exe),
        });
    }
}
