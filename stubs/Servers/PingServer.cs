/*
 * Stand-in for the game server's status answer: a TCP listener on localhost that reads the
 * server-list ping (a handshake asking for the status state, then a status request) and answers
 * with JSON built from its own version, slots and player list. Other states close the connection.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;

namespace Stubs;

public sealed class PingServer : IDisposable
{
    readonly TcpListener _listener;
    readonly string _version;
    readonly int _max;

    /// <summary>Nicknames of the players now on the server; the list may change while it runs.</summary>
    public List<string> Players { get; }
    public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

    public PingServer(int port, string version, int max, IEnumerable<string> players)
    {
        (_version, _max, Players) = (version, max, players.ToList());
        _listener = new TcpListener(IPAddress.Loopback, port);
        _listener.Start();
        _ = Accept();
    }

    async Task Accept()
    {
        try
        {
            while (true)
                _ = Serve(await _listener.AcceptTcpClientAsync());
        }
        catch (ObjectDisposedException) { }
        catch (SocketException) { }
    }

    async Task Serve(TcpClient client)
    {
        using var _ = client;
        try
        {
            var stream = client.GetStream();
            using var handshake = new MemoryStream(await ReadPacket(stream));
            if (ReadVarInt(handshake) != 0) return;
            ReadVarInt(handshake); // protocol version
            var host = ReadVarInt(handshake);
            handshake.Position += host + 2; // host and port
            if (ReadVarInt(handshake) != 1) return; // only the status state is served
            var request = await ReadPacket(stream);
            if (request is not [0]) return;

            JsonArray sample;
            lock (Players)
                sample = [.. Players.Select(p => new JsonObject { ["name"] = p, ["id"] = Guid.NewGuid().ToString() })];
            var json = Encoding.UTF8.GetBytes(new JsonObject
            {
                ["version"] = new JsonObject { ["name"] = _version, ["protocol"] = 763 },
                ["players"] = new JsonObject { ["max"] = _max, ["online"] = sample.Count, ["sample"] = sample },
                ["description"] = new JsonObject { ["text"] = "Stand-in server" },
            }.ToJsonString());
            var body = new MemoryStream();
            WriteVarInt(body, 0);
            WriteVarInt(body, json.Length);
            body.Write(json);
            var packet = new MemoryStream();
            WriteVarInt(packet, (int)body.Length);
            body.WriteTo(packet);
            await stream.WriteAsync(packet.ToArray());
        }
        catch (IOException) { }
    }

    static async Task<byte[]> ReadPacket(Stream s)
    {
        int length = 0, shift = 0;
        var one = new byte[1];
        do
        {
            await s.ReadExactlyAsync(one);
            length |= (one[0] & 0x7F) << shift;
            shift += 7;
        } while ((one[0] & 0x80) != 0 && shift < 35);
        var data = new byte[length];
        await s.ReadExactlyAsync(data);
        return data;
    }

    static int ReadVarInt(Stream s)
    {
        int value = 0, shift = 0, b;
        do
        {
            b = s.ReadByte();
            if (b < 0) throw new IOException("packet too short");
            value |= (b & 0x7F) << shift;
            shift += 7;
        } while ((b & 0x80) != 0 && shift < 35);
        return value;
    }

    static void WriteVarInt(Stream s, int value)
    {
        var v = (uint)value;
        for (; v >= 0x80; v >>= 7)
            s.WriteByte((byte)(v | 0x80));
        s.WriteByte((byte)v);
    }

    public void Dispose() => _listener.Stop();
}
