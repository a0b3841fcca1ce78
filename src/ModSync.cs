/*
 * Keeps the game folder matching a server manifest. FetchManifest downloads the manifest and
 * caches its raw JSON, falling back to that copy when the request fails. Sync then walks the file
 * list, hashing local files through a hash cache keyed by size and write time. It drops files of
 * disabled optional groups, copies the player's jars into mods, and purges unlisted files from
 * strict folders. Missing or changed files are then downloaded eight at a time, each verified by
 * SHA1 before replacing the old one. The hash cache is loaded lazily, shared by the scan and the
 * downloads, and saved in Sync's finally block.
 */
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;

namespace Launcher.Core;

/// <summary>
/// Path is relative to the game folder and resolved through SafeJoin. Sha1 is compared ordinally
/// with lowercase hex, so the manifest must use lowercase. Size feeds the progress total and the
/// free-space check.
/// </summary>
public class ManifestFile
{
    public string Path { get; set; } = "";
    public string Url { get; set; }
    public string Sha1 { get; set; } = "";
    public long Size { get; set; }

    /// <summary>Id опции, без которой файл лишний и будет убран</summary>
    public string Optional { get; set; }
}

/// <summary>Опциональная группа файлов — игрок включает её сам</summary>
public class OptionalGroup
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Description { get; set; } = "";
    public bool Default { get; set; }
}

public class ChangelogEntry
{
    public string Date { get; set; } = "";
    public string Note { get; set; } = "";
    public List<string> Added { get; set; } = [];
    public List<string> Removed { get; set; } = [];
    public List<string> Updated { get; set; } = [];
}

public class NewsItem
{
    public string Title { get; set; } = "";
    public string Text { get; set; } = "";
    public string Date { get; set; } = "";
    public string Image { get; set; }
    public string Url { get; set; }
}

public class LauncherRelease
{
    public string Version { get; set; } = "";
    public string Url { get; set; } = "";
    public string Sha1 { get; set; } = "";
    public long Size { get; set; }
}

/// <summary>Манифест, который лежит на сервере</summary>
public class Manifest
{
    /// <summary>Актуальная версия лончера</summary>
    public LauncherRelease Launcher { get; set; }
    public string Minecraft { get; set; }
    public string Loader { get; set; }
    public string LoaderVersion { get; set; }
    public ServerAddress Server { get; set; }
    /// <summary>Папки, из которых удаляется всё, чего нет в манифесте</summary>
    public List<string> StrictDirs { get; set; } = [];
    /// <summary>Пути, которые качаются лишь если файла нет вовсе (кроме проверки файлов)</summary>
    public List<string> Once { get; set; } = [];
    /// <summary>Доп. JVM-аргументы</summary>
    public List<string> JvmArgs { get; set; } = [];
    public List<NewsItem> News { get; set; }
    public string Background { get; set; }
    public List<ManifestFile> Files { get; set; }
    public List<OptionalGroup> Optional { get; set; }
    public List<ChangelogEntry> Changelog { get; set; }
    public List<LinkItem> Links { get; set; }
    public bool AllowCustomMods { get; set; }
}

/// <summary>
/// Value is a 0..1 fraction during downloads; the scan step reports -1.
/// </summary>
public record LaunchProgress(string Status, double Value = -1);

public class ModSync(HttpClient http, string gameDir)
{
    /// <summary>
    /// Only files with these extensions are purged from strict folders; anything else there is left
    /// alone.
    /// </summary>
    private static readonly string[] StrictExtensions = [".jar", ".zip", ".disabled"];

    private string CachePath => Path.Combine(gameDir, "manifest.cache.json");

    /// <summary>Кеш хешей: путь → размер + время изменения + хеш</summary>
    private string HashCachePath => Path.Combine(gameDir, "launcher_hashes.json");

    /// <summary>
    /// Any failure is caught only if a cached copy exists; otherwise it propagates. The JSON is
    /// parsed before it is written, so a body that fails to parse never replaces the cache.
    /// </summary>
    public async Task<(Manifest manifest, bool fresh)> FetchManifest(string url, string player = null)
    {
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Get, url);
            if (player != null) req.Headers.Add("X-Player", player);
            using var res = await http.SendAsync(req);
            res.EnsureSuccessStatusCode();
            var json = await res.Content.ReadAsStringAsync();
            var m = JsonSerializer.Deserialize<Manifest>(json, Json.Options);
            await File.WriteAllTextAsync(CachePath, json);
            return (m, true);
        }
        catch when (File.Exists(CachePath))
        {
            // сервер недоступен — играем по прошлому списку файлов
            var json = await File.ReadAllTextAsync(CachePath);
            return (JsonSerializer.Deserialize<Manifest>(json, Json.Options), false);
        }
    }

    /// <summary>Папка кастомных модов игрока — их копии в mods сверка не удаляет как лишние</summary>
    public string CustomModsDir => Path.Combine(gameDir, "custom-mods");

    /// <summary>Сверяет файлы с манифестом по SHA1 и докачивает недостающие</summary>
    public async Task Sync(Manifest manifest, string manifestUrl,
        Func<string, bool> enabled,
        IProgress<LaunchProgress> progress, bool repair = false,
        CancellationToken ct = default)
    {
        progress.Report(new(repair ? "Проверка файлов..." : "Проверка модов...", -1));

        var todo = new List<(ManifestFile f, string dest)>();
        var expected = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // Tells the finally block whether expected is complete enough to trim the hash cache.
        bool scanned = false;
        try
        {
        // хеширование всего сборника долгое — не на UI-потоке
        await Task.Run(() =>
        {
            foreach (var f in manifest.Files)
            {
                ct.ThrowIfCancellationRequested();
                // A path escaping the game folder throws here and aborts the whole sync.
                var dest = SafeJoin(f.Path);
                var opt = f.Optional;
                // игрок выключил группу — не качаем, а наш экземпляр убираем
                if (opt != null && !enabled(opt))
                {
                    // Only a copy whose hash matches the manifest is deleted, so different content
                    // at the same path stays.
                    if (File.Exists(dest) && Hash(dest, repair) == f.Sha1)
                        File.Delete(dest);
                    continue;
                }
                expected.Add(dest);
                // Reads as Exists && ((!repair && under a Once prefix) || hash matches). With Once
                // containing "config/", an existing "config/x.toml" with edited content is kept in
                // a normal sync but downloaded again in repair mode.
                if (File.Exists(dest) && (!repair && manifest.Once.Any(p => f.Path.StartsWith(p))
                     || Hash(dest, repair) == f.Sha1)) continue;
                todo.Add((f, dest));
            }

            // кастомные моды копируются в mods и попадают в expected — чистка их не тронет
            if (manifest.AllowCustomMods) CopyCustomMods(expected);

            // в strict-папках удаляем всё, чего нет в манифесте
            foreach (var dir in manifest.StrictDirs.Select(SafeJoin))
            {
                if (!Directory.Exists(dir)) continue;
                // Only the folder's top level is scanned. Paths come from SafeJoin's full path, so
                // they compare directly with expected, ignoring case.
                foreach (var f in Directory.GetFiles(dir))
                {
                    // *.part — недокачанные файлы, убираем только при проверке файлов
                    var ext = Path.GetExtension(f).ToLowerInvariant();
                    if (!StrictExtensions.Contains(ext) && !(repair && ext == ".part")) continue;
                    if (!expected.Contains(f)) File.Delete(f);
                }
            }
        }, ct);
        scanned = true;

        // Returning here still runs the finally block and saves the hash cache.
        if (todo.Count == 0) return;

        // The floor of 1 keeps the progress division defined when every listed size is 0.
        var total = Math.Max(1L, todo.Sum(t => t.f.Size));
        long done = 0;

        // место проверяем заранее, а не падаем посреди загрузки
        var root = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(gameDir))!);
        // 100 MiB (104,857,600 bytes) of headroom: a 2 GB download needs 2 GB plus this much free.
        const long Reserve = 100L << 20;
        if (root.AvailableFreeSpace < total + Reserve)
            throw new IOException(
                $"Для модов нужно {TransferMeter.Size(total)}, а на диске {root.Name.TrimEnd('\\')} " +
                $"свободно {TransferMeter.Size(root.AvailableFreeSpace)} — освободите место");

        // скорость и оставшееся время — по общему счётчику всех загрузок
        var meter = new TransferMeter();

        // Called from parallel downloads, hence Interlocked.Add. A negative n from a retry rolls
        // the counter back. Progress is reported only when Describe returns a text.
        void OnBytes(long n)
        {
            var d = Interlocked.Add(ref done, n);
            if (meter.Describe(d, total) is { } eta)
                progress.Report(new($"Загрузка модов · {eta}", d / (double)total));
        }

        // до 8 загрузок параллельно
        await Parallel.ForEachAsync(todo,
            new ParallelOptions { MaxDegreeOfParallelism = 8, CancellationToken = ct },
            async (t, token) =>
            {
                // Without Url, Path serves as the link, resolved against the manifest URL:
                // "mods/a.jar" next to ".../pack/manifest.json" becomes ".../pack/mods/a.jar".
                var url = t.f.Url ?? t.f.Path;
                Uri uri = Uri.TryCreate(url, UriKind.Absolute, out var abs)
                    ? abs : new Uri(new Uri(manifestUrl), url);
                await Download(uri, t.dest, t.f.Sha1, OnBytes, token);
            });
        }
        finally
        {
            // в кеше остаются только файлы манифеста, иначе он бы только рос
            SaveHashes(scanned ? expected : null);
        }
    }

    /// <summary>
    /// Only top-level *.jar files are copied. If the manifest already expects the same path, Add
    /// returns false and the manifest's file wins. A copy happens only when size or write time
    /// differ from the existing target.
    /// </summary>
    private void CopyCustomMods(HashSet<string> expected)
    {
        Directory.CreateDirectory(CustomModsDir);
        var modsDir = SafeJoin("mods");
        Directory.CreateDirectory(modsDir);
        foreach (var jar in Directory.GetFiles(CustomModsDir, "*.jar"))
        {
            var dest = Path.Combine(modsDir, Path.GetFileName(jar));
            if (!expected.Add(dest)) continue;
            var src = new FileInfo(jar);
            var dst = new FileInfo(dest);
            if (!dst.Exists || dst.Length != src.Length || dst.LastWriteTimeUtc != src.LastWriteTimeUtc)
                src.CopyTo(dest, overwrite: true);
        }
    }

    /// <summary>
    /// Up to three attempts, waiting 2 s after the first failure and 4 s after the second. A third
    /// failure, a cancellation or a non-transient error propagates.
    /// </summary>
    private async Task Download(Uri uri, string dest, string sha1, Action<long> onBytes,
        CancellationToken ct)
    {
        // до трёх попыток при разовой сетевой помехе
        for (int attempt = 1; ; attempt++)
        {
            // Counts this attempt's bytes so a retry can take them back out of the shared
            // progress.
            long got = 0;
            try
            {
                await DownloadOnce(uri, dest, sha1, n => { got += n; onBytes(n); }, ct);
                return;
            }
            catch (Exception e) when (attempt < 3 && !ct.IsCancellationRequested && IsTransient(e))
            {
                onBytes(-got); // повторная загрузка с нуля — убираем учтённое из прогресса
                await Task.Delay(TimeSpan.FromSeconds(attempt * 2), ct);
            }
        }
    }

    /// <summary>5xx, обрыв сети, таймаут и ошибка ввода-вывода — разовая помеха.
    /// 4xx и нехватка места — повтор не поможет</summary>
    private static bool IsTransient(Exception e) => e switch
    {
        HttpRequestException { StatusCode: { } code } => (int)code >= 500,
        HttpRequestException => true,
        // диск переполнен — разовой ошибкой не лечится
        IOException => !DiskFull(e),
        _ => e is TaskCanceledException,
    };

    /// <summary>
    /// Streams into dest + ".part", verifies, then moves over dest. Any failure deletes the partial
    /// file and rethrows. A hash mismatch is an IOException, which IsTransient counts as transient
    /// unless the disk is full, so it is retried.
    /// </summary>
    private async Task DownloadOnce(Uri uri, string dest, string sha1,
        Action<long> onBytes, CancellationToken ct)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
        var tmp = dest + ".part";
        try
        {
            // ResponseHeadersRead streams the body instead of buffering it. The block closes the
            // response before hashing.
            using (var resp = await http.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, ct))
            {
                resp.EnsureSuccessStatusCode();
                await using var src = await resp.Content.ReadAsStreamAsync(ct);
                await using var dst = File.Create(tmp);
                var buf = new byte[81920];
                int n;
                while ((n = await src.ReadAsync(buf, ct)) > 0)
                {
                    await dst.WriteAsync(buf.AsMemory(0, n), ct);
                    onBytes(n);
                }
            }
            if (Sha1(tmp) != sha1) throw new IOException("Файл повреждён при скачивании: " + Path.GetFileName(dest));
            File.Move(tmp, dest, overwrite: true);
            // в кеш — только проверенное
            Remember(dest, sha1);
        }
        catch { try { File.Delete(tmp); } catch { } throw; }
    }

    /// <summary>Кончилось место: код ищем и во вложенных исключениях — Message локализован</summary>
    public static bool DiskFull(Exception e)
    {
        // Walks the InnerException chain, so a wrapped disk-full error is still found.
        for (; e != null; e = e.InnerException)
            if (e.HResult == unchecked((int)0x80070070)   // ERROR_DISK_FULL
                || e.HResult == unchecked((int)0x80070027)) // ERROR_HANDLE_DISK_FULL
                return true;
        return false;
    }

    private string SafeJoin(string rel)
    {
        // The trailing separator keeps a sibling such as "game2" from passing a prefix check
        // against "game". A rooted or "..\" rel resolves outside the root and throws.
        var root = Path.GetFullPath(gameDir) + Path.DirectorySeparatorChar;
        var full = Path.GetFullPath(Path.Combine(root, rel));
        if (!full.StartsWith(root, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Недопустимый путь в манифесте: " + rel);
        return full;
    }

    /// <summary>
    /// Time holds LastWriteTimeUtc in ticks.
    /// </summary>
    private record HashEntry(long Size, long Time, string Sha1);

    // хеши пишутся и из параллельных загрузок — ConcurrentDictionary
    private System.Collections.Concurrent.ConcurrentDictionary<string, HashEntry> _hashes;

    /// <summary>
    /// Loaded from disk on first use, then shared by the scan and the downloads; parallel first
    /// uses all get the one dictionary that is stored.
    /// </summary>
    private System.Collections.Concurrent.ConcurrentDictionary<string, HashEntry> Hashes =>
        LazyInitializer.EnsureInitialized(ref _hashes, LoadHashes);

    /// <summary>SHA1 файла: из кеша — если с прошлого запуска размер и время не менялись.
    /// fresh — всегда считает заново</summary>
    private string Hash(string path, bool fresh)
    {
        var fi = new FileInfo(path);
        // A cached hash is reused only when both length and write ticks match; fresh always
        // recomputes and overwrites the entry.
        if (!fresh && Hashes.TryGetValue(path, out var h) && h.Size == fi.Length && h.Time == fi.LastWriteTimeUtc.Ticks)
            return h.Sha1;
        var sha1 = Sha1(path);
        Hashes[path] = new HashEntry(fi.Length, fi.LastWriteTimeUtc.Ticks, sha1);
        return sha1;
    }

    /// <summary>Запоминает хеш только что скачанного и проверенного файла</summary>
    private void Remember(string path, string sha1)
    {
        // Called after File.Move, so the length and write time are those of the final file.
        var fi = new FileInfo(path);
        Hashes[path] = new HashEntry(fi.Length, fi.LastWriteTimeUtc.Ticks, sha1);
    }

    private System.Collections.Concurrent.ConcurrentDictionary<string, HashEntry> LoadHashes()
    {
        try
        {
            // A missing or unreadable cache file falls through to an empty dictionary.
            var dict = JsonSerializer.Deserialize<Dictionary<string, HashEntry>>(
                File.ReadAllText(HashCachePath), Json.Options);
            if (dict != null)
                return new(dict, StringComparer.OrdinalIgnoreCase);
        }
        catch { }
        return new(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>keep = null — сверка не дошла до конца: кеш сохраняется целиком</summary>
    private void SaveHashes(HashSet<string> keep)
    {
        try
        {
            // With keep set, entries for files no longer in the manifest are dropped. Write errors
            // are swallowed because the cache can always be rebuilt by hashing.
            var slim = Hashes
                .Where(h => keep == null || keep.Contains(h.Key))
                .ToDictionary(h => h.Key, h => h.Value);
            File.WriteAllText(HashCachePath, JsonSerializer.Serialize(slim, Json.Options));
        }
        catch { }
    }

    private static string Sha1(string path)
    {
        using var fs = File.OpenRead(path);
        // Produces 40 lowercase hex characters, the form compared with ManifestFile.Sha1.
        return Convert.ToHexStringLower(SHA1.HashData(fs));
    }
}
