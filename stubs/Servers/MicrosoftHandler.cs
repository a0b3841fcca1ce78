/*
 * Stand-in for the Microsoft, Xbox Live and Minecraft sign-in services, handed to the launcher
 * inside its HttpClient. It answers the fixed https addresses the launcher calls: the device code
 * and token endpoints (pending until the player confirms the code, then tokens; refresh tokens are
 * used once), Xbox user authentication, XSTS, the Minecraft login and the profile. Every token it
 * issues is random and tied to a player, and each step checks the token of the step before.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Http.Json;
using System.Text.Json.Nodes;

namespace Stubs;

public sealed class MicrosoftHandler(string clientId) : HttpMessageHandler
{
    /// <summary>A Microsoft account: without an Xbox profile XSTS refuses it, without the game it has no profile.</summary>
    public record Player(string Name, bool XboxProfile = true, bool OwnsGame = true)
    {
        public string Id { get; } = Guid.NewGuid().ToString("N");
        public string UserHash { get; } = Random.Shared.Next().ToString();
    }

    record Code(string UserCode)
    {
        public Player? ConfirmedBy;
    }

    readonly ConcurrentDictionary<string, Code> _codes = new();
    readonly ConcurrentDictionary<string, (string kind, Player player)> _tokens = new();

    /// <summary>How many times the token endpoint was polled with a device code.</summary>
    public int Polls;

    /// <summary>The player enters the code on the sign-in page and allows the launcher.</summary>
    public void Confirm(string userCode, Player player) =>
        _codes.Values.Single(c => c.UserCode == userCode).ConfirmedBy = player;

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage req, CancellationToken ct)
    {
        var url = req.RequestUri!.GetLeftPart(UriPartial.Path);
        switch (url)
        {
            case "https://login.microsoftonline.com/consumers/oauth2/v2.0/devicecode":
            {
                var form = await Form(req, ct);
                if (form.GetValueOrDefault("client_id") != clientId)
                    return Reply(HttpStatusCode.BadRequest, Error("unauthorized_client", "AADSTS700016: Application not found"));
                if (!form.GetValueOrDefault("scope", "").Split(' ').Contains("XboxLive.signin"))
                    return Reply(HttpStatusCode.BadRequest, Error("invalid_scope", "AADSTS70011: The scope is not valid"));
                var device = Token();
                var code = new Code(Random.Shared.Next(10_000_000, 99_999_999).ToString());
                _codes[device] = code;
                return Reply(HttpStatusCode.OK, new JsonObject
                {
                    ["device_code"] = device, ["user_code"] = code.UserCode,
                    ["verification_uri"] = "https://www.microsoft.com/link", ["interval"] = 1, ["expires_in"] = 900,
                });
            }
            case "https://login.microsoftonline.com/consumers/oauth2/v2.0/token":
            {
                var form = await Form(req, ct);
                if (form.GetValueOrDefault("client_id") != clientId)
                    return Reply(HttpStatusCode.BadRequest, Error("unauthorized_client", "AADSTS700016: Application not found"));
                Player player;
                // This stub treats every grant_type other than refresh_token as a device-code
                // poll, whereas a standard OAuth token endpoint refuses an unknown grant_type with
                // unsupported_grant_type.
                if (form.GetValueOrDefault("grant_type") == "refresh_token")
                {
                    if (!_tokens.TryRemove(form.GetValueOrDefault("refresh_token", ""), out var t) || t.kind != "refresh")
                        return Reply(HttpStatusCode.BadRequest, Error("invalid_grant", "AADSTS70000: The refresh token has expired"));
                    player = t.player;
                }
                else
                {
                    Interlocked.Increment(ref Polls);
                    // A device code here stays valid until it is redeemed, regardless of the
                    // expires_in it announced; the real endpoint stops accepting it once that time
                    // is up.
                    if (!_codes.TryGetValue(form.GetValueOrDefault("device_code", ""), out var code))
                        return Reply(HttpStatusCode.BadRequest, Error("expired_token", "AADSTS70020: The device code has expired"));
                    if (code.ConfirmedBy is null)
                        return Reply(HttpStatusCode.BadRequest, Error("authorization_pending", "AADSTS70016: Pending end-user authorization"));
                    _codes.TryRemove(form["device_code"], out _);
                    player = code.ConfirmedBy;
                }
                return Reply(HttpStatusCode.OK, new JsonObject
                {
                    ["token_type"] = "Bearer", ["expires_in"] = 3600,
                    ["access_token"] = Issue("ms", player), ["refresh_token"] = Issue("refresh", player),
                });
            }
            case "https://user.auth.xboxlive.com/user/authenticate":
            {
                var body = await Body(req, ct);
                var ticket = (string?)body["Properties"]?["RpsTicket"] ?? "";
                if (!ticket.StartsWith("d=") || Owner("ms", ticket[2..]) is not { } player)
                    return Reply(HttpStatusCode.Unauthorized, null);
                return Reply(HttpStatusCode.OK, XboxToken(Issue("xbl", player), player));
            }
            case "https://xsts.auth.xboxlive.com/xsts/authorize":
            {
                var body = await Body(req, ct);
                if (Owner("xbl", (string?)body["Properties"]?["UserTokens"]?[0] ?? "") is not { } player
                    || (string?)body["RelyingParty"] != "rp://api.minecraftservices.com/")
                    return Reply(HttpStatusCode.Unauthorized, null);
                if (!player.XboxProfile)
                    return Reply(HttpStatusCode.Unauthorized, new JsonObject { ["XErr"] = 2148916233, ["Message"] = "" });
                return Reply(HttpStatusCode.OK, XboxToken(Issue("xsts", player), player));
            }
            case "https://api.minecraftservices.com/authentication/login_with_xbox":
            {
                var identity = (string?)(await Body(req, ct))["identityToken"] ?? "";
                var parts = identity.StartsWith("XBL3.0 x=") ? identity[9..].Split(';', 2) : [];
                if (parts.Length != 2 || Owner("xsts", parts[1]) is not { } player || player.UserHash != parts[0])
                    return Reply(HttpStatusCode.Unauthorized, new JsonObject { ["error"] = "UnauthorizedOperationException" });
                return Reply(HttpStatusCode.OK, new JsonObject
                    { ["username"] = player.Id, ["access_token"] = Issue("mc", player), ["token_type"] = "Bearer", ["expires_in"] = 86400 });
            }
            case "https://api.minecraftservices.com/minecraft/profile":
            {
                if (req.Headers.Authorization is not { Scheme: "Bearer", Parameter: { } token } || Owner("mc", token) is not { } player)
                    return Reply(HttpStatusCode.Unauthorized, null);
                if (!player.OwnsGame)
                    return Reply(HttpStatusCode.NotFound, new JsonObject { ["error"] = "NOT_FOUND", ["path"] = "/minecraft/profile" });
                return Reply(HttpStatusCode.OK, new JsonObject { ["id"] = player.Id, ["name"] = player.Name });
            }
            default:
                return Reply(HttpStatusCode.NotFound, null);
        }
    }

    static string Token() => Convert.ToHexStringLower(Guid.NewGuid().ToByteArray()) + Convert.ToHexStringLower(Guid.NewGuid().ToByteArray());

    string Issue(string kind, Player player)
    {
        var token = Token();
        _tokens[token] = (kind, player);
        return token;
    }

    /// <summary>
    /// Tokens issued here never expire, despite the expires_in values in the replies; tokens from
    /// the real services stop working after that time.
    /// </summary>
    Player? Owner(string kind, string token) =>
        _tokens.TryGetValue(token, out var t) && t.kind == kind ? t.player : null;

    static JsonObject XboxToken(string token, Player player) => new()
    {
        ["IssueInstant"] = DateTime.UtcNow.ToString("O"), ["Token"] = token,
        ["DisplayClaims"] = new JsonObject { ["xui"] = new JsonArray(new JsonObject { ["uhs"] = player.UserHash }) },
    };

    static JsonObject Error(string error, string description) =>
        new() { ["error"] = error, ["error_description"] = description };

    static async Task<Dictionary<string, string>> Form(HttpRequestMessage req, CancellationToken ct) =>
        (await req.Content!.ReadAsStringAsync(ct)).Split('&', StringSplitOptions.RemoveEmptyEntries)
            .Select(p => p.Split('=', 2)).ToDictionary(p => WebUtility.UrlDecode(p[0]), p => WebUtility.UrlDecode(p.ElementAtOrDefault(1) ?? ""));

    static async Task<JsonNode> Body(HttpRequestMessage req, CancellationToken ct) =>
        await req.Content!.ReadFromJsonAsync<JsonNode>(ct) ?? new JsonObject();

    static HttpResponseMessage Reply(HttpStatusCode status, JsonObject? body) => new(status)
    {
        Content = new StringContent(body?.ToJsonString() ?? "", System.Text.Encoding.UTF8, "application/json"),
    };
}
