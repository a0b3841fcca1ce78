/*
 * Turns download progress into text for the player: bytes done of the total, the speed and the
 * time left. Speed is taken over a sliding window of recent samples, so it follows the current
 * rate rather than the average since the start. Describe is called from parallel downloads, so
 * its state is guarded by a lock, and it returns null between reports to keep the UI from being
 * flooded; the final call, with everything done, always reports.
 */
using System.Diagnostics;

namespace Launcher.Core;

/// <summary>Скорость загрузки и оставшееся время.</summary>
public class TransferMeter
{
    /// <summary>Не чаще одного отчёта за этот промежуток.</summary>
    private static readonly TimeSpan Interval = TimeSpan.FromMilliseconds(250);
    /// <summary>Скорость считается по последним секундам загрузки.</summary>
    private static readonly TimeSpan Window = TimeSpan.FromSeconds(3);

    private readonly Stopwatch _clock = Stopwatch.StartNew();
    private readonly Queue<(TimeSpan at, long got)> _samples = new();
    private TimeSpan? _reported;

    /// <summary>Прогресс, где скорость считается по тем же байтам.</summary>
    public string? Describe(long done, long total) => Describe(done, total, done);

    /// <summary>
    /// progressed counts toward the total, while got is the bytes really received, which gives
    /// the speed; the time left is the rest of the total at that speed.
    /// </summary>
    public string? Describe(long progressed, long total, long got)
    {
        lock (_samples)
        {
            var now = _clock.Elapsed;
            _samples.Enqueue((now, got));
            while (_samples.Count > 2 && now - _samples.Peek().at > Window)
                _samples.Dequeue();
            if (progressed < total && (_reported is not { } last ? now < Interval : now - last < Interval))
                return null;
            _reported = now;

            var (since, from) = _samples.Peek();
            var seconds = (now - since).TotalSeconds;
            var speed = seconds > 0 ? (got - from) / seconds : 0;
            var text = $"{Size(progressed)} из {Size(total)}";
            if (speed <= 0 || progressed >= total)
                return text;
            return $"{text} · {Size((long)speed)}/с · осталось {Left((total - progressed) / speed)}";
        }
    }

    /// <summary>Размер по-человечески: 512 Б, 1,5 КБ, 12,3 МБ, 4,2 ГБ.</summary>
    public static string Size(long bytes)
    {
        string[] units = ["Б", "КБ", "МБ", "ГБ", "ТБ"];
        double value = bytes;
        var unit = 0;
        while (Math.Abs(value) >= 1024 && unit < units.Length - 1)
        {
            value /= 1024;
            unit++;
        }
        return $"{value:0.#} {units[unit]}";
    }

    private static string Left(double seconds)
    {
        var t = TimeSpan.FromSeconds(Math.Ceiling(Math.Min(seconds, TimeSpan.FromDays(1).TotalSeconds)));
        return t.TotalHours >= 1 ? $"{(int)t.TotalHours} ч {t.Minutes} мин"
            : t.TotalMinutes >= 1 ? $"{t.Minutes} мин {t.Seconds} с"
            : $"{t.Seconds} с";
    }
}
