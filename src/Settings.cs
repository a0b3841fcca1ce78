/*
 * Holds launcher preferences, persisted as launcher_settings.json in the game folder. Load returns
 * defaults when the file is missing or unreadable but still records the path, which Save needs.
 * Save writes a .tmp file and moves it over the original, so a failed write leaves the old file in
 * place. The Microsoft account is kept only as a DPAPI-protected Base64 string in MicrosoftBlob,
 * which GetMicrosoft and SetMicrosoft convert.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Launcher.Core;

/// <summary>Аккаунт Microsoft.</summary>
public class MicrosoftAccount
{
    public string Name { get; set; } = "";
    public string Uuid { get; set; } = "";
    public string AccessToken { get; set; } = "";
    public string RefreshToken { get; set; } = "";
    public DateTime ExpiresAt { get; set; }
}

public class Settings
{
    public string Mode { get; set; } = "offline";
    public string Nickname { get; set; } = "";
    public int RamGb { get; set; }
    public bool HideOnLaunch { get; set; } = true;
    public Dictionary<string, bool> Optional { get; set; } = new();

    /// <summary>Заметки последнего просмотренного обновления.</summary>
    public string SeenChangelog { get; set; } = "";

    /// <summary>Включённые скин-сервисы и их персональные ключи.</summary>
    public Dictionary<string, string> SkinKeys { get; set; } = new();

    /// <summary>
    /// Показывать ли активность лаунчера в статусе Discord.
    /// </summary>
    public bool DiscordPresence { get; set; } = true;

    /// <summary>Персональный ключ для публикации скриншотов.</summary>
    public string ShotKey { get; set; } = "";

    /// <summary>Опубликованные скрины: id на сервере -> имя файла.</summary>
    public Dictionary<string, string> PublishedShots { get; set; } = new();

    /// <summary>
    /// A stored choice for the group's id overrides its Default, and groups never toggled fall back
    /// to Default.
    /// </summary>
    public bool IsEnabled(OptionalGroup g) =>
        Optional.TryGetValue(g.Id, out var v) ? v : g.Default;

    public static Settings Load(string gameDir)
    {
        var path = Path.Combine(gameDir, "launcher_settings.json");
        try
        {
            // A file containing just null deserializes to null and is replaced by defaults.
            var s = JsonSerializer.Deserialize<Settings>(File.ReadAllText(path), Json.Options) ?? new Settings();
            s._path = path;
            return s;
        }
        catch
        {
            return new Settings { _path = path };
        }
    }

    public void Save()
    {
        File.WriteAllText(_path + ".tmp", JsonSerializer.Serialize(this, Json.Options));
        // Overwrite is allowed, so the move replaces an existing settings file.
        File.Move(_path + ".tmp", _path, true);
    }

    /// <summary>
    /// Private, so the serializer skips it, and only Load sets it.
    /// </summary>
    private string _path = "";

    /// <summary>Аккаунт хранится под DPAPI, а не открытым текстом: в нём
    /// refresh-токен. Скопировать файл на другую машину не получится.</summary>
    public MicrosoftAccount? GetMicrosoft()
    {
        if (MicrosoftBlob == null) return null;
        try
        {
            // CurrentUser scope means only the same Windows user can decrypt. Bad Base64, another
            // user or corrupt JSON all end in null.
            var clear = ProtectedData.Unprotect(Convert.FromBase64String(MicrosoftBlob), null,
                DataProtectionScope.CurrentUser);
            return JsonSerializer.Deserialize<MicrosoftAccount>(Encoding.UTF8.GetString(clear), Json.Options);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Null clears the blob. Otherwise the account is serialized with the same options and
    /// encrypted, so GetMicrosoft can reverse it.
    /// </summary>
    public void SetMicrosoft(MicrosoftAccount? acc) => MicrosoftBlob = acc == null
        ? null
        : Convert.ToBase64String(ProtectedData.Protect(
            Encoding.UTF8.GetBytes(JsonSerializer.Serialize(acc, Json.Options)), null,
            DataProtectionScope.CurrentUser));

    /// <summary>Аккаунт Microsoft в JSON, зашифрованный DPAPI.</summary>
    public string? MicrosoftBlob { get; set; }

    public bool Imported { get; set; }

    /// <summary>Суммарное время в игре, в секундах.</summary>
    public long PlaytimeSeconds { get; set; }

    /// <summary>Когда последний раз запускали игру.</summary>
    public DateTime? LastPlayed { get; set; }

}
