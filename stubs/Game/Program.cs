/*
 * Stand-in for the game, not the game itself: the CmlLib stand-in starts it with a Java-style
 * command line. It prints the session, memory, JVM arguments and server it was given and exits.
 * The JVM argument -Dstandin.crash=<text> makes it crash instead: it writes a crash report with
 * that description into crash-reports/ of the working folder and exits with code 1.
 */
var value = (string name) => args.SkipWhile(a => a != name).Skip(1).FirstOrDefault();

Console.WriteLine($"Stand-in game {value("--version")}");
Console.WriteLine($"Setting user: {value("--username")} ({value("--uuid")})");
Console.WriteLine($"Session: {value("--userType")} --accessToken {value("--accessToken")}");
Console.WriteLine("Memory: " + string.Join(' ', args.Where(a => a.StartsWith("-Xm"))));
Console.WriteLine("JVM: " + string.Join(' ', args.Where(a => a.StartsWith("-D"))));
if (value("--quickPlayMultiplayer") is { } address)
    Console.WriteLine($"Connecting to {address}");
else if (value("--server") is { } host)
    Console.WriteLine($"Connecting to {host}, port {value("--port")}");

if (args.FirstOrDefault(a => a.StartsWith("-Dstandin.crash=")) is { } crash)
{
    var description = crash["-Dstandin.crash=".Length..];
    Directory.CreateDirectory("crash-reports");
    File.WriteAllText(Path.Combine("crash-reports", $"crash-{DateTime.Now:yyyy-MM-dd_HH.mm.ss}-client.txt"),
        $"---- Minecraft Crash Report ----\nDescription: {description}\n\njava.lang.IllegalStateException: {description}\n");
    Console.Error.WriteLine($"java.lang.IllegalStateException: {description}");
    return 1;
}
return 0;
