/*
 * Starts one stand-in server from the command line (see the README):
 *   backend PORT FOLDER        the launcher backend, serving FOLDER on localhost
 *   ping PORT VERSION MAX [NICK ...]   the game server's status ping with those players
 *   discord                    Discord's pipe, printing each activity it receives
 */
using Stubs;

switch (args.FirstOrDefault())
{
    case "backend" when args.Length == 3:
        await using (var app = Backend.Create(args[2], int.Parse(args[1])))
            await app.RunAsync();
        break;
    case "ping" when args.Length >= 4:
        using (var ping = new PingServer(int.Parse(args[1]), args[2], int.Parse(args[3]), args[4..]))
        {
            Console.WriteLine($"Ping server on port {ping.Port}; Ctrl+C to stop");
            await Task.Delay(Timeout.Infinite);
        }
        break;
    case "discord":
        using (var pipe = new DiscordPipe())
        {
            pipe.Changed += a => Console.WriteLine(a?.ToJsonString() ?? "(cleared)");
            Console.WriteLine("Discord pipe discord-ipc-0; Ctrl+C to stop");
            await Task.Delay(Timeout.Infinite);
        }
        break;
    default:
        Console.Error.WriteLine("usage: backend PORT FOLDER | ping PORT VERSION MAX [NICK ...] | discord");
        return 2;
}
return 0;
