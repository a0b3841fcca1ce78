/*
 * Queries a Minecraft server's status over raw TCP. It sends a handshake asking for the status
 * state, then a status request, then reads the JSON reply for player counts, version name and
 * sampled nicknames. One timeout covers the connect and all reads, and any network, timeout or
 * parse failure gives null.
 */
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;

namespace Launcher.Core;

/// <summary>
/// Players holds only the names in the reply's players.sample array, so it can be shorter than
/// Online or empty.
/// </summary>
public record ServerStatus(int Online, int Max, string Version, IReadOnlyList<string> Players);

/// <summary>
/// Пинг сервера майнкрафта по SLP — тот самый запрос, что делает
/// мультиплеерный лист в игре. Сырой TCP + JSON, своей библиотеки не надо.
/// </summary>
public static class ServerPing
{
    public static async Task<ServerStatus?> Ping(string host, int port, int timeoutMs = 3000)
    {
        try
        {
            using var cts = new CancellationTokenSource(timeoutMs);
            using var client = new TcpClient();
            await client.ConnectAsync(host, port, cts.Token);
            var stream = client.GetStream();

            // хэндшейк (next state 1 = статус)
            var payload = new MemoryStream();
            WriteVarInt(payload, 0x00);
            // The protocol version -1 is written as the five-byte VarInt FF FF FF FF 0F.
            WriteVarInt(payload, -1);
            var hostBytes = Encoding.UTF8.GetBytes(host);
            WriteVarInt(payload, hostBytes.Length);
            payload.Write(hostBytes);
            // The port is written as a big-endian unsigned short, so 25565 becomes 0x63 0xDD.
            payload.WriteByte((byte)(port >> 8));
            payload.WriteByte((byte)port);
            WriteVarInt(payload, 1);
            await SendPacket(stream, payload.ToArray(), cts.Token);

            // запрос статуса
            await SendPacket(stream, [0x00], cts.Token);

            // в ответе длина пакета, его id и потом длина json
            await ReadVarInt(stream, cts.Token);
            // The packet length and id are read only to skip them.
            await ReadVarInt(stream, cts.Token);
            var len = await ReadVarInt(stream, cts.Token);
            var buf = new byte[len];
            await stream.ReadExactlyAsync(buf, cts.Token);

            var status = JsonNode.Parse(buf)!;
            var sample = status["players"]?["sample"] as JsonArray ?? [];
            return new ServerStatus(
                (int?)status["players"]?["online"] ?? 0,
                (int?)status["players"]?["max"] ?? 0,
                (string?)status["version"]?["name"] ?? "",
                sample.Select(p => (string?)p?["name"]).OfType<string>().ToList());
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Each packet is prefixed with its byte length as a VarInt.
    /// </summary>
    private static async Task SendPacket(Stream s, byte[] data, CancellationToken ct)
    {
        var ms = new MemoryStream();
        WriteVarInt(ms, data.Length);
        ms.Write(data);
        await s.WriteAsync(ms.ToArray(), ct);
    }

    private static void WriteVarInt(Stream s, int value)
    {
        // Casting to uint makes shifts bring in zeros, so negative values still end the loop. Each
        // byte holds 7 bits, low bits first, with the high bit set while more bytes follow: 300
        // gives 0xAC 0x02.
        uint v = (uint)value;
        do
        {
            byte b = (byte)(v & 0x7F);
            v >>= 7;
            if (v != 0) b |= 0x80;
            s.WriteByte(b);
        } while (v != 0);
    }

    private static async Task<int> ReadVarInt(Stream s, CancellationToken ct)
    {
        int result = 0, shift = 0;
        byte[] one = new byte[1];
        while (true)
        {
            await s.ReadExactlyAsync(one, ct);
            result |= (one[0] & 0x7F) << shift;
            if ((one[0] & 0x80) == 0) return result;
            shift += 7;
            // This keeps an endless run of continuation bytes from looping forever.
            if (shift > 35) throw new InvalidDataException("VarInt too big");
        }
    }
}
