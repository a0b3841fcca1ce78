/*
 * Signs a player in with a Microsoft account through the OAuth device-code flow and turns the
 * result into a Minecraft access token and profile. StartLogin gets the code to show the player,
 * and WaitLogin polls until the player confirms it. WaitLogin and EnsureFresh both hand the token
 * response to MinecraftLogin, which chains Xbox Live, XSTS, the Minecraft login and the profile
 * request. Failures surface as AuthException with a message for the player, and unreadable
 * responses become empty JSON objects, so the checks for missing fields catch them too.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using CmlLib.Core.Auth;

namespace Launcher.Core;

public class AuthException(string message) : Exception(message);

/// <summary>
/// Code is the device code sent with each poll, while Interval and ExpiresIn are in seconds.
/// </summary>
public record DeviceCode(string UserCode, string VerificationUri, string Code, int Interval, int ExpiresIn);

/// <summary>Вход через Microsoft: устройство → Xbox Live → XSTS → Minecraft.</summary>
public class MicrosoftAuth(HttpClient http, string clientId)
{
    private const string Authority = "https://login.microsoftonline.com/consumers/oauth2/v2.0/";
    /// <summary>
    /// offline_access makes token responses include a refresh_token, which EnsureFresh needs later.
    /// </summary>
    private const string Scope = "XboxLive.signin offline_access";

    /// <summary>Шаг 1: код, который игрок вводит на сайте.</summary>
    public async Task<DeviceCode> StartLogin()
    {
        var resp = await http.PostAsync(Authority + "devicecode",
            Form(("client_id", clientId), ("scope", Scope)));
        var json = await ReadJson(resp);
        // The body is parsed before the status check so Microsoft's error_description can go into
        // the message.
        if (!resp.IsSuccessStatusCode)
            throw new AuthException("Microsoft отклонил запрос: " + json["error_description"]?.ToString());
        // A missing interval or expires_in falls back to 5 s or 900 s.
        return new DeviceCode(
            (string)json["user_code"]!,
            (string)json["verification_uri"]!,
            (string)json["device_code"]!,
            (int?)json["interval"] ?? 5,
            (int?)json["expires_in"] ?? 900);
    }

    /// <summary>Шаг 2: ждём, пока игрок подтвердит вход в браузере.</summary>
    public async Task<MicrosoftAccount> WaitLogin(DeviceCode dc, CancellationToken ct)
    {
        var interval = dc.Interval;
        // The deadline counts from when waiting starts, not from when the code was issued.
        var deadline = DateTime.UtcNow.AddSeconds(dc.ExpiresIn);
        while (DateTime.UtcNow < deadline)
        {
            // Every poll, the first included, is preceded by a wait, and cancelling throws out of
            // the loop.
            await Task.Delay(TimeSpan.FromSeconds(interval), ct);
            var resp = await http.PostAsync(Authority + "token", Form(
                ("grant_type", "urn:ietf:params:oauth:grant-type:device_code"),
                ("client_id", clientId),
                ("device_code", dc.Code)), ct);
            var json = await ReadJson(resp);
            // A body with access_token ends polling whatever its status code.
            if (json["access_token"] != null)
                return await MinecraftLogin(json);
            switch ((string?)json["error"])
            {
                case "authorization_pending": break;
                // Each slow_down adds 5 s to the wait, so the interval goes 5, 10, 15.
                case "slow_down": interval += 5; break;
                // Any other error, or a body with neither token nor error, stops the login.
                default: throw new AuthException((string?)json["error_description"] ?? "Ошибка входа");
            }
        }
        throw new AuthException("Время на вход истекло");
    }

    /// <summary>Обновляет устаревший Minecraft-токен через refresh_token. AuthException, если сессия Microsoft протухла.</summary>
    public async Task<MicrosoftAccount> EnsureFresh(MicrosoftAccount acc)
    {
        // MinecraftLogin sets ExpiresAt 5 minutes early, so a token about to expire is already
        // refreshed here.
        if (acc.ExpiresAt > DateTime.UtcNow)
            return acc;

        var resp = await http.PostAsync(Authority + "token", Form(
            ("grant_type", "refresh_token"),
            ("client_id", clientId),
            ("refresh_token", acc.RefreshToken),
            ("scope", Scope)));
        var json = await ReadJson(resp);
        if (json["access_token"] == null)
            throw new AuthException("Сессия Microsoft истекла, войдите заново");
        // The refresh response passes in as ms, so any new refresh_token it carries replaces the
        // old one.
        return await MinecraftLogin(json);
    }

    /// <summary>Microsoft-токен → Xbox Live → XSTS → Minecraft-токен → профиль (ник и uuid).</summary>
    private async Task<MicrosoftAccount> MinecraftLogin(JsonNode ms)
    {
        // The Microsoft access token, prefixed with "d=", is exchanged for an Xbox Live user
        // token.
        var xbl = await PostJson("https://user.auth.xboxlive.com/user/authenticate", new
        {
            Properties = new
            {
                AuthMethod = "RPS",
                SiteName = "user.auth.xboxlive.com",
                RpsTicket = "d=" + ms["access_token"]
            },
            RelyingParty = "http://auth.xboxlive.com",
            TokenType = "JWT"
        });
        // _status is the HTTP code PostJson adds, shown with XErr when Xbox sent one.
        if (xbl["Token"] == null)
            throw new AuthException($"Не удалось войти в Xbox Live ({xbl["_status"]}{(xbl["XErr"] is { } x ? ", код " + x : "")})");

        // The Xbox Live token is exchanged for an XSTS token for the Minecraft services.
        var xsts = await PostJson("https://xsts.auth.xboxlive.com/xsts/authorize", new
        {
            Properties = new
            {
                SandboxId = "RETAIL",
                UserTokens = new[] { (string)xbl["Token"]! }
            },
            RelyingParty = "rp://api.minecraftservices.com/",
            TokenType = "JWT"
        });
        if (xsts["Token"] == null)
        {
            // Read as long because these codes exceed int's range.
            var err = (long?)xsts["XErr"];
            var reason = err switch
            {
                2148916233 => "У аккаунта нет профиля Xbox — зайдите один раз на xbox.com",
                2148916238 => "Детский аккаунт: нужно добавить его в семью Microsoft",
                _ => $"Xbox Live отказал (код {err})"
            };
            throw new AuthException(reason);
        }

        // The user hash comes from the first xui claim of the Xbox Live response, and with the
        // XSTS token it forms "XBL3.0 x=<uhs>;<token>".
        var uhs = (string)xbl["DisplayClaims"]!["xui"]![0]!["uhs"]!;
        var mc = await PostJson("https://api.minecraftservices.com/authentication/login_with_xbox",
            new { identityToken = $"XBL3.0 x={uhs};{xsts["Token"]}" });
        if (mc["access_token"] == null)
            throw new AuthException("Minecraft не принял вход. Приложение Azure должно быть одобрено Mojang (см. README)");

        // The Minecraft token is then sent as a Bearer header to read the profile.
        var token = (string)mc["access_token"]!;
        using var req = new HttpRequestMessage(HttpMethod.Get, "https://api.minecraftservices.com/minecraft/profile");
        req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
        var profile = await ReadJson(await http.SendAsync(req));
        if (profile["id"] == null)
            throw new AuthException("На этом аккаунте нет лицензии Minecraft Java");

        // ExpiresAt falls 300 s short of expires_in, so the default of 86400 s gives 86100 s from
        // now.
        return new MicrosoftAccount
        {
            Name = (string)profile["name"]!,
            Uuid = (string)profile["id"]!,
            AccessToken = token,
            RefreshToken = (string?)ms["refresh_token"] ?? "",
            ExpiresAt = DateTime.UtcNow.AddSeconds(((int?)mc["expires_in"] ?? 86400) - 300)
        };
    }

    /// <summary>POST с PascalCase-именами: Xbox/Minecraft API их принимают отдельно, от snake_case лаунчера.</summary>
    private async Task<JsonNode> PostJson(string url, object body)
    {
        // RawNames has no naming policy, so property names go out exactly as written: Properties,
        // RpsTicket and also the camelCase identityToken.
        using var req = new HttpRequestMessage(HttpMethod.Post, url) { Content = JsonContent.Create(body, options: RawNames) };
        req.Headers.Accept.Add(new("application/json"));
        req.Headers.Add("x-xbl-contract-version", "1");
        var resp = await http.SendAsync(req);
        var json = await ReadJson(resp);
        // Adds the HTTP status unless the body already has a _status key; bodies that aren't
        // objects are returned unchanged.
        if (json is JsonObject obj && !obj.ContainsKey("_status"))
            obj["_status"] = (int)resp.StatusCode;
        return json;
    }

    /// <summary>Читает тело ответа как JSON; пустой объект, если разобрать не удалось.</summary>
    private static async Task<JsonNode> ReadJson(HttpResponseMessage resp)
    {
        var text = await resp.Content.ReadAsStringAsync();
        try
        {
            // A literal JSON null also becomes an empty object.
            return JsonNode.Parse(text) ?? new JsonObject();
        }
        catch
        {
            // Empty or non-JSON bodies, such as an HTML error page, end up here.
            return new JsonObject();
        }
    }

    /// <summary>
    /// Builds a form-urlencoded body from the name–value pairs in the given order.
    /// </summary>
    private static FormUrlEncodedContent Form(params (string k, string v)[] kv) =>
        new(kv.Select(p => new KeyValuePair<string, string>(p.k, p.v)));

    /// <summary>PascalCase: именно так Xbox/Minecraft API принимает свои тела — snake_case лаунчера их не устраивает.</summary>
    private static readonly System.Text.Json.JsonSerializerOptions RawNames = new();
}
