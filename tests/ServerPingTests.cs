/*
 * Pings a stub server on a free port (port 0 lets the stub choose one), then pings the same port
 * after disposing the stub and expects null.
 */
using Stubs;

namespace Launcher.Tests;

public class ServerPingTests
{
    [Fact]
    public async Task ReadsTheStatusAndGivesNullWhenTheServerIsDown()
    {
        var server = new PingServer(0, "1.20.1", 20, ["Steve", "Alex"]);
        var port = server.Port;

        var status = await ServerPing.Ping("127.0.0.1", port);
        Assert.Equal((2, 20, "1.20.1"), (status!.Online, status.Max, status.Version));
        Assert.Equal(["Steve", "Alex"], status.Players);

        server.Dispose();
        Assert.Null(await ServerPing.Ping("localhost", port, 1000));
    }
}
