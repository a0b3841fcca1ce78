/*
 * Tests MicrosoftAuth against MicrosoftHandler, which sits inside an HttpClient. The device-code
 * sign-in should stay pending through its polls until the code is confirmed. EnsureFresh should
 * return an unexpired account as it is and refresh an expired one, after which the old refresh
 * token no longer works. Each refused step must surface as an AuthException with its own message.
 */
using Stubs;

namespace Launcher.Tests;

public class MicrosoftAuthTests
{
    /// <summary>
    /// One handler shared by every MicrosoftAuth in a test, so Confirm can find the codes they
    /// requested.
    /// </summary>
    readonly MicrosoftHandler _ms = new("client-1");
    MicrosoftAuth Auth(string clientId = "client-1") => new(new HttpClient(_ms), clientId);

    [Fact]
    public async Task SignsInWaitsForTheCodeAndRefreshes()
    {
        var auth = Auth();
        var code = await auth.StartLogin();
        Assert.Equal("https://www.microsoft.com/link", code.VerificationUri);

        var wait = auth.WaitLogin(code, CancellationToken.None);
        while (_ms.Polls == 0) await Task.Delay(50);
        Assert.False(wait.IsCompleted);
        var player = new MicrosoftHandler.Player("Steve");
        _ms.Confirm(code.UserCode, player);
        var account = await wait;

        Assert.Equal(("Steve", player.Id), (account.Name, account.Uuid));
        // The Minecraft token lasts 86400 seconds; the range leaves room for the test's own
        // running time.
        Assert.InRange(account.ExpiresAt, DateTime.UtcNow.AddSeconds(86000), DateTime.UtcNow.AddSeconds(86100));
        // An unexpired account comes back as the very same object, with no request made.
        Assert.Same(account, await auth.EnsureFresh(account));

        account.ExpiresAt = DateTime.UtcNow.AddMinutes(-1);
        var fresh = await auth.EnsureFresh(account);
        Assert.Equal("Steve", fresh.Name);
        Assert.NotEqual(account.AccessToken, fresh.AccessToken);
        Assert.NotEqual(account.RefreshToken, fresh.RefreshToken);
        // The old refresh token was used up.
        var e = await Assert.ThrowsAsync<AuthException>(() => auth.EnsureFresh(account));
        Assert.Equal("Сессия Microsoft истекла, войдите заново", e.Message);
    }

    [Fact]
    public async Task RefusedStepsEndInTheirMessages()
    {
        // A client id the handler does not know is refused at the first step.
        var e = await Assert.ThrowsAsync<AuthException>(() => Auth("other").StartLogin());
        Assert.Equal("Microsoft отклонил запрос: AADSTS700016: Application not found", e.Message);

        async Task<string> Refused(MicrosoftHandler.Player player)
        {
            var auth = Auth();
            var code = await auth.StartLogin();
            _ms.Confirm(code.UserCode, player);
            return (await Assert.ThrowsAsync<AuthException>(() => auth.WaitLogin(code, CancellationToken.None))).Message;
        }
        Assert.Equal("У аккаунта нет профиля Xbox — зайдите один раз на xbox.com",
            await Refused(new("Kid", XboxProfile: false)));
        Assert.Equal("На этом аккаунте нет лицензии Minecraft Java", await Refused(new("Guest", OwnsGame: false)));

        // A device code the handler never issued takes its expired-code path.
        var expired = await Auth().StartLogin() with { Code = "gone" };
        e = await Assert.ThrowsAsync<AuthException>(() => Auth().WaitLogin(expired, CancellationToken.None));
        Assert.Equal("AADSTS70020: The device code has expired", e.Message);
    }
}
