/*
 * Works out why the game stopped and packages that for the server. Find picks the newest crash
 * file written since launch, or a plain game log, and masks tokens in it. It then tests the
 * pattern table in order against that text plus the launcher log's tail, so the first match sets
 * the reason and hint. The result carries the masked log, which Upload posts as JSON. Tail caps
 * every file read so large crash dumps stay bounded.
 */
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Launcher.Core;

public record CrashInfo(string Reason, string Hint, string? Suspect,
    string? File, string Log, int ExitCode);

public static class CrashReport
{
    /// <summary>
    /// Byte budget for the log kept in a report; Tail keeps the first eighth of it and the last
    /// seven eighths.
    /// </summary>
    const int MaxLog = 512 * 1024;
    const string Gpu = "Обновите драйвер видеокарты с сайта NVIDIA, AMD или Intel";

    /// <summary>
    /// Checked top to bottom and the first hit wins, so specific causes sit above the generic
    /// fatal-error entry whose line also appears in native crash logs. The render-thread entry uses
    /// two lookaheads anchored at the start, so both phrases must occur somewhere, in any order.
    /// </summary>
    static readonly (Regex re, string reason, string hint)[] Known =
    {
        (new(@"java\.lang\.OutOfMemoryError"),
         "Игре не хватило выделенной памяти",
         "Прибавьте память в настройках лаунчера и запустите снова"),
        (new(@"insufficient memory for the Java Runtime|Native memory allocation \(\w+\)"
           +@" failed|Could not reserve enough space for .{0,20}object heap"),
         "Компьютеру не хватило оперативной памяти",
         "Закройте браузер и другие программы или уменьшите память в настройках лаунчера"),
        (new(@"DuplicateModsFoundException|Found duplicate mods"),
         "Один и тот же мод стоит дважды",
         "Уберите из папки «Свои моды» то, что уже есть в сборке"),
        (new(@"Missing or unsupported mandatory dependencies|ModResolutionException"
           +@"|Mod .{1,60} requires .{1,80} or above"),
         "Не хватает мода или не та его версия",
         "Нажмите «Починить игру» в настройках. Если добавляли свои моды — проверьте их версии"),
        (new(@"MixinApplyError|InvalidMixinException|MixinTransformerError"),
         "Моды конфликтуют друг с другом",
         "Если добавляли свои моды — уберите их. Если нет — отправьте отчёт админу"),
        (new(@"EXCEPTION_ACCESS_VIOLATION[\s\S]{0,4000}?"
           +@"(atio6axx|atioglxx|nvoglv|ig\d+icd|igxelpicd|amdxc)", RegexOptions.IgnoreCase),
         "Сбой драйвера видеокарты", Gpu),
        (new(@"Pixel format not accelerated|GLFW error 65542"
           +@"|does not appear to support OpenGL"),
         "Видеокарта или драйвер не поддерживают OpenGL", Gpu),
        (new(@"\A(?=[\s\S]*?outside the Java Virtual Machine in native code)"
           +@"(?=[\s\S]*?JavaThread ""Render thread"")"),
         "Сбой в графике",
         "Обновите драйвер видеокарты. Если включены шейдеры — попробуйте без них"),
        (new(@"A fatal error has been detected by the Java Runtime Environment"),
         "Java аварийно завершилась",
         "Обычно это разовый сбой — запустите игру ещё раз. "
       + "Если повторяется, отправьте отчёт админу"),
    };

    /// <summary>
    /// Captures the mod named in each "Mod X requires" line; FindSuspect prefers these over
    /// SuspectRe.
    /// </summary>
    static readonly Regex RequiresRe = new(@"Mod (\S+) requires ");
    /// <summary>
    /// The negative lookahead skips crash reports that list no suspect; the second branch catches
    /// mod-loading headers.
    /// </summary>
    static readonly Regex SuspectRe  = new(@"Suspected Mods?: (?!NONE|None)(.+)"
                                         + @"|-- Mod loading issue for: (\S+) --");
    static readonly Regex DescriptionRe = new(@"^Description: (.+)$", RegexOptions.Multiline);
    /// <summary>
    /// Group 1 is set only for the argument form, which lets Find keep the flag name and mask only
    /// its value; token-shaped strings with three dot-separated parts are masked whole.
    /// </summary>
    static readonly Regex SecretRe = new(@"(--accessToken|--xuid|--clientId)\s+\S+"
                                       + @"|eyJ[\w-]{10,}\.[\w-]{10,}\.[\w-]{10,}");

    /// <summary>
    /// Returns null only for a clean exit with no crash file; any non-zero exit yields a report,
    /// possibly with an empty log.
    /// </summary>
    public static CrashInfo? Find(string gameDir, DateTime started, int exitCode)
    {
        // Five seconds of slack keeps files written just before the recorded start time in range.
        var since = started.AddSeconds(-5);
        var primary = Newest(gameDir, "hs_err_pid*.log", since)
                   ?? Newest(Path.Combine(gameDir, "crash-reports"), "crash-*.txt", since);
        if (primary is null && exitCode == 0) return null;

        // Crash files come first; otherwise the game's latest.log, then the launcher's own
        // capture.
        var logFile = primary
            ?? Newest(Path.Combine(gameDir, "logs"), "latest.log", since)
            ?? Newest(gameDir, "launcher_game.log", since);

        // только хвост и без паролей
        var log = logFile is null ? "" : SecretRe.Replace(Tail(logFile),
            m => m.Groups[1].Success ? m.Groups[1].Value + " ***" : "***");

        // The launcher log tail joins the matched text but not the uploaded log, and is skipped
        // when it already is the chosen log.
        var launcher = Path.Combine(gameDir, "launcher_game.log");
        var full = logFile == launcher || !File.Exists(launcher)
                 ? log : log + "\n" + Tail(launcher, 64 * 1024);
        var suspect = FindSuspect(full);

        foreach (var (re, reason, hint) in Known)
            if (re.IsMatch(full)) return new(reason, hint, suspect, logFile, log, exitCode);

        // Only the chosen log is searched here, and only its first Description line is used.
        var msg = DescriptionRe.Match(log);
        return new(msg.Success ? $"Игра вылетела: {msg.Groups[1].Value.Trim()}"
                               : $"Игра закрылась с ошибкой (код {exitCode})",
                   "Если повторяется — отправьте отчёт админу, он разберётся",
                   suspect, logFile, log, exitCode);
    }

    /// <summary>
    /// Two "Mod foo requires" lines and one "Mod bar requires" give "foo, bar"; at most five
    /// distinct names are joined.
    /// </summary>
    static string? FindSuspect(string text)
    {
        var list = RequiresRe.Matches(text).Select(m => m.Groups[1].Value).Distinct().ToList();
        if (list.Count > 0) return string.Join(", ", list.Take(5));
        var m = SuspectRe.Match(text);
        // Whichever alternative matched supplies the name.
        return !m.Success ? null : (m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value).Trim();
    }

    /// <summary>
    /// Returns the most recently written match at or after since, or null when the folder is
    /// missing or nothing qualifies.
    /// </summary>
    static string? Newest(string dir, string pattern, DateTime since)
    {
        if (!Directory.Exists(dir)) return null;
        return new DirectoryInfo(dir).GetFiles(pattern)
            .Where(f => f.LastWriteTimeUtc >= since)
            .OrderByDescending(f => f.LastWriteTimeUtc)
            .FirstOrDefault()?.FullName;
    }

    // краш-логи бывают мегабайтными — целиком не шлём
    static string Tail(string path, int max = MaxLog)
    {
        try
        {
            // Write and delete sharing let the file be read while another process still holds it
            // open.
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read,
                FileShare.Read | FileShare.Write | FileShare.Delete);
            if (fs.Length <= max) return new StreamReader(fs).ReadToEnd();
            // With the default 524288 bytes the head is 65536 and the tail 458752; for the 64 KiB
            // launcher log they are 8192 and 57344.
            var head = new byte[max / 8];
            fs.ReadExactly(head);
            var tail = new byte[max - head.Length];
            fs.Seek(-tail.Length, SeekOrigin.End);
            fs.ReadExactly(tail);
            return System.Text.Encoding.UTF8.GetString(head)
                 + "\n\n[… середина пропущена …]\n\n"
                 + System.Text.Encoding.UTF8.GetString(tail);
        }
        catch { return ""; }
    }

    /// <summary>
    /// Throws IOException when the server rejects the report; only the crash file's name is sent,
    /// not its path.
    /// </summary>
    public static async Task Upload(HttpClient http, string manifestUrl, CrashInfo crash,
        string nick, string game, int ramGb)
    {
        var body = new JsonObject
        {
            ["nick"] = nick,
            ["launcher"] = SelfUpdater.Current.ToString(3),
            ["game"] = game,
            ["reason"] = crash.Reason,
            ["suspect"] = crash.Suspect ?? "",
            ["exit_code"] = crash.ExitCode,
            ["ram_gb"] = ramGb,
            ["file"] = crash.File is null ? "" : Path.GetFileName(crash.File),
            ["log"] = crash.Log,
        }.ToJsonString(new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping });
        using var content = new StringContent(body, System.Text.Encoding.UTF8, "application/json");
        // Resolved relative to the manifest URL, so "crashes" replaces its last path segment
        // unless that URL ends with a slash.
        using var res = await http.PostAsync(new Uri(new Uri(manifestUrl), "crashes"), content);
        if (res.IsSuccessStatusCode) return;
        string? error = null;
        try
        {
            // A non-JSON error body is ignored and the status code message is used.
            var j = await res.Content.ReadFromJsonAsync<JsonObject>();
            error = j?["error"]?.GetValue<string>();
        }
        catch { }
        throw new IOException(error ?? $"Ошибка сервера ({(int)res.StatusCode})");
    }
}
