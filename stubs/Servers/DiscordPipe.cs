/*
 * Stand-in for the Discord client's local IPC: it listens on the named pipe discord-ipc-0, reads
 * the frames ([op:i32 LE][len:i32 LE][json]) and records the activity. A handshake without a
 * client id is refused with a close frame. SET_ACTIVITY is checked as Discord checks it (a state
 * of at least two characters, at most two buttons with labels of at most 32 characters) and
 * answered with the activity or an ERROR event.
 */
using System.Buffers.Binary;
using System.IO.Pipes;
using System.Text;
using System.Text.Json.Nodes;

namespace Stubs;

public sealed class DiscordPipe : IDisposable
{
    readonly CancellationTokenSource _stop = new();

    /// <summary>The activity now shown, null when cleared or never set.</summary>
    public JsonNode? Activity { get; private set; }
    public string? ClientId { get; private set; }
    public event Action<JsonNode?>? Changed;

    public DiscordPipe(string name = "discord-ipc-0") => _ = Listen(name);

    async Task Listen(string name)
    {
        while (!_stop.IsCancellationRequested)
        {
            try
            {
                await using var pipe = new NamedPipeServerStream(name, PipeDirection.InOut, 1,
                    PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                await pipe.WaitForConnectionAsync(_stop.Token);
                while (await Read(pipe, _stop.Token) is var (op, body))
                {
                    var reply = op == 0 ? Handshake(body) : op == 1 ? Command(body) : null;
                    if (reply is null)
                    {
                        await Write(pipe, 2, new JsonObject { ["code"] = 4000, ["message"] = "Invalid Client ID" });
                        break;
                    }
                    await Write(pipe, 1, reply);
                }
            }
            catch (OperationCanceledException) { }
            catch (IOException) { }
        }
    }

    JsonObject? Handshake(JsonNode body)
    {
        if ((string?)body["client_id"] is not { Length: > 0 } id) return null;
        ClientId = id;
        return new JsonObject { ["cmd"] = "DISPATCH", ["evt"] = "READY", ["data"] = new JsonObject { ["v"] = 1 } };
    }

    JsonObject? Command(JsonNode body)
    {
        if (ClientId is null) return null;
        var activity = body["args"]?["activity"];
        var error = (string?)body["cmd"] != "SET_ACTIVITY" ? "Unknown command"
            : activity?["state"] is { } state && ((string?)state)?.Length < 2 ? "state must be at least 2 characters"
            : activity?["buttons"] is JsonArray buttons && (buttons.Count > 2
                || buttons.Any(b => ((string?)b?["label"])?.Length is null or > 32)) ? "invalid buttons"
            : null;
        if (error is null)
        {
            Activity = activity?.DeepClone();
            Changed?.Invoke(Activity);
        }
        return new JsonObject
        {
            ["cmd"] = body["cmd"]?.DeepClone(),
            ["evt"] = error is null ? null : "ERROR",
            ["data"] = error is null ? activity?.DeepClone() : new JsonObject { ["code"] = 4000, ["message"] = error },
            ["nonce"] = body["nonce"]?.DeepClone(),
        };
    }

    static async Task<(int op, JsonNode body)?> Read(Stream pipe, CancellationToken ct)
    {
        var header = new byte[8];
        try { await pipe.ReadExactlyAsync(header, ct); }
        catch (EndOfStreamException) { return null; }
        var body = new byte[BinaryPrimitives.ReadInt32LittleEndian(header.AsSpan(4))];
        await pipe.ReadExactlyAsync(body, ct);
        return (BinaryPrimitives.ReadInt32LittleEndian(header), JsonNode.Parse(body) ?? new JsonObject());
    }

    static async Task Write(Stream pipe, int op, JsonObject payload)
    {
        var json = Encoding.UTF8.GetBytes(payload.ToJsonString());
        var msg = new byte[8 + json.Length];
        BinaryPrimitives.WriteInt32LittleEndian(msg, op);
        BinaryPrimitives.WriteInt32LittleEndian(msg.AsSpan(4), json.Length);
        json.CopyTo(msg, 8);
        await pipe.WriteAsync(msg);
        await pipe.FlushAsync();
    }

    public void Dispose() => _stop.Cancel();
}
