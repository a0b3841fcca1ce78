/*
 * Drives DiscordPresence against the DiscordPipe stub. Set is expected to finish quietly before
 * any pipe stub exists, and an empty client id is refused at the handshake. Buttons are cut to the
 * stub's limits, a one-character state is dropped, and Set(null) clears the activity.
 */
using Stubs;

namespace Launcher.Tests;

public class DiscordPresenceTests
{
    [Fact]
    public async Task SetsAndClearsTheActivityAndIsQuietWithoutDiscord()
    {
        using (var silent = new DiscordPresence("app-1"))
            await silent.Set(new DiscordActivity("В лаунчере", null, DateTime.Now, "Server", []));

        using var pipe = new DiscordPipe();
        using (var refused = new DiscordPresence(""))
            await refused.Set(new DiscordActivity("В лаунчере", null, DateTime.Now, "Server", []));
        Assert.Null(pipe.ClientId);

        using var presence = new DiscordPresence("app-1");
        await presence.Set(new DiscordActivity("Играет на сервере", "x", DateTime.Now, "Server",
            [new("Сайт", "https://a.example"), new("Очень длинное название кнопки для Discord", "https://b.example"), new("Третья", "https://c.example")]));
        Assert.Equal("app-1", pipe.ClientId);
        var activity = pipe.Activity!;
        Assert.Equal("Играет на сервере", (string?)activity["details"]);
        // "x" is shorter than the stub's two-character minimum, yet the activity is stored without
        // a state, so DiscordPresence must have left it out.
        Assert.Null(activity["state"]);
        // The third button is dropped and the long label is cut to its first 32 characters.
        Assert.Equal(["Сайт", "Очень длинное название кнопки дл"], activity["buttons"]!.AsArray().Select(b => (string?)b!["label"]));

        await presence.Set(new DiscordActivity("В лаунчере", "Онлайн 2 из 20", DateTime.Now, "Server", []));
        Assert.Equal("Онлайн 2 из 20", (string?)pipe.Activity!["state"]);
        await presence.Set(null);
        Assert.Null(pipe.Activity);
    }
}
