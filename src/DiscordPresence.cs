/*
 * Publishes the launcher's current activity to a locally running Discord client. Set is serialized
 * by a semaphore and lazily opens and handshakes one pipe, then reuses it for later calls. Any
 * failure during a call closes the pipe, so the next Set reconnects from scratch. Passing null
 * clears the activity on an open connection.
 */
using System.Buffers.Binary;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Text.Json.Nodes;

namespace Launcher.Core;

// Статус игры в Discord через локальный IPC по named pipe `\\.\pipe\discord-ipc-{0..9}`:
//   send: [op:i32 LE][len:i32 LE][json]     op=0 handshake, op=1 frame
//   recv: 8-байтный заголовок + ровно len байтов.
// Соединение держится открытым между вызовами Set.
public record DiscordActivity(string? Details, string? State, DateTime Start,
    string ImageText, IReadOnlyList<LinkItem> Buttons);

public sealed class DiscordPresence(string appId) : IDisposable
{
    const int Handshake = 0, Frame = 1;
    /// <summary>
    /// Keeps concurrent Set calls from interleaving frames and replies on the shared pipe.
    /// </summary>
    readonly SemaphoreSlim _lock = new(1, 1);
    NamedPipeClientStream? _pipe;

    public async Task Set(DiscordActivity? activity)
    {
        await _lock.WaitAsync();
        try
        {
            if (activity is null && _pipe is null) return; // нечего чистить и снимать нечем
            // Connect returns null when no client answers, leaving the status unset.
            _pipe ??= await Connect();
            if (_pipe is null) return;
            await Send(_pipe, Frame, new JsonObject
            {
                ["cmd"] = "SET_ACTIVITY",
                ["args"] = new JsonObject { ["pid"] = Environment.ProcessId, ["activity"] = activity is null ? null : ToJson(activity) },
                ["nonce"] = Guid.NewGuid().ToString(),
            });
            await Receive(_pipe); // ответ: подтверждение или ошибка
        }
        catch { _pipe?.Dispose(); _pipe = null; }
        finally { _lock.Release(); }
    }

    static JsonObject ToJson(DiscordActivity a)
    {
        var o = new JsonObject
        {
            ["details"] = a.Details,
            ["timestamps"] = new JsonObject { ["start"] = new DateTimeOffset(a.Start.ToUniversalTime()).ToUnixTimeMilliseconds() },
            ["assets"] = new JsonObject { ["large_image"] = "logo", ["large_text"] = a.ImageText },
        };
        // State is sent only when it has at least two characters.
        if (a.State is { Length: >= 2 }) o["state"] = a.State;
        // At most two buttons are sent, with labels cut to 32 characters.
        if (a.Buttons.Count > 0)
            o["buttons"] = new JsonArray(a.Buttons.Take(2).Select(b => (JsonNode?)new JsonObject
                { ["label"] = b.Title.Length > 32 ? b.Title[..32] : b.Title, ["url"] = b.Url }).ToArray());
        return o;
    }

    /// <summary>
    /// Tries the pipes in order and keeps the first that accepts the handshake; an unresponsive one
    /// can stall for the 3-second Receive timeout before the next is tried.
    /// </summary>
    async Task<NamedPipeClientStream?> Connect()
    {
        // 10 пайпов × 50 мс на подключение
        for (var i = 0; i < 10; i++)
        {
            var pipe = new NamedPipeClientStream(".", $"discord-ipc-{i}", PipeDirection.InOut, PipeOptions.Asynchronous);
            try
            {
                await pipe.ConnectAsync(50);
                await Send(pipe, Handshake, new JsonObject { ["v"] = 1, ["client_id"] = appId });
                await Receive(pipe);
                return pipe;
            }
            catch { pipe.Dispose(); }
        }
        return null;
    }

    static async Task Send(Stream pipe, int op, JsonObject payload)
    {
        var json = Encoding.UTF8.GetBytes(payload.ToJsonString());
        var msg = new byte[8 + json.Length];
        BinaryPrimitives.WriteInt32LittleEndian(msg, op);
        BinaryPrimitives.WriteInt32LittleEndian(msg.AsSpan(4), json.Length);
        json.CopyTo(msg, 8);
        await pipe.WriteAsync(msg);
        await pipe.FlushAsync();
    }

    /// <summary>
    /// The token covers both reads, so a silent peer fails after 3 seconds; a non-frame reply or an
    /// ERROR event throws.
    /// </summary>
    static async Task Receive(Stream pipe)
    {
        using var cts = new CancellationTokenSource(3000);
        var header = new byte[8];
        await pipe.ReadExactlyAsync(header, cts.Token);
        var op = BinaryPrimitives.ReadInt32LittleEndian(header);
        var body = new byte[BinaryPrimitives.ReadInt32LittleEndian(header.AsSpan(4))];
        await pipe.ReadExactlyAsync(body, cts.Token);
        if (op != Frame || JsonNode.Parse(body)?["evt"]?.GetValue<string>() == "ERROR")
            throw new IOException("Discord: " + Encoding.UTF8.GetString(body));
    }

    /// <summary>
    /// Only closes the pipe; nothing is sent to clear the status first.
    /// </summary>
    public void Dispose() => _pipe?.Dispose();
}
