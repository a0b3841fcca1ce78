/*
 * Holds the launcher's settings and its shared JSON conventions. LauncherConfig reads
 * launcher_config.json with the snake_case options in Json, looking first beside the executable
 * and then in an embedded resource. It also derives the game folder name. LinkItem and
 * ServerAddress are plain data holders.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace Launcher.Core;

/// <summary>launcher_config.json — настройки, которые меняются без пересборки лаунчера.</summary>
public class LauncherConfig
{
    /// <summary>
    /// Also the source of FolderName when GameFolder is unset.
    /// </summary>
    public string Name { get; set; } = "Server";
    public string Subtitle { get; set; } = "";
    public string ManifestUrl { get; set; } = "";
    public string MicrosoftClientId { get; set; } = "";
    public string DiscordAppId { get; set; } = "";
    public int DefaultRamGb { get; set; } = 6;
    public string AccentFrom { get; set; } = "#FF7A3D";
    public string AccentTo { get; set; } = "#FF2E63";
    public List<LinkItem> Links { get; set; } = [];

    /// <summary>Папка сборки внутри общего корня лаунчера — своя у каждого сервера.</summary>
    public string? GameFolder { get; set; }
    /// <summary>
    /// Keeps only ASCII letters, digits, _ and -, then lowercases, so "My Server!" gives
    /// "myserver"; a name with none of those, such as an all-Cyrillic one, falls back to "server".
    /// </summary>
    public string FolderName =>
        Regex.Replace(GameFolder ?? Name, "[^a-zA-Z0-9_-]", "").ToLowerInvariant() is { Length: > 0 } s ? s : "server";

    public static LauncherConfig Load()
    {
        // A file beside the executable wins over the embedded copy; with neither,
        // FileNotFoundException is thrown.
        var path = Path.Combine(AppContext.BaseDirectory, "launcher_config.json");
        using Stream s = File.Exists(path) ? File.OpenRead(path)
            : System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("launcher_config.json")
              ?? throw new FileNotFoundException("launcher_config.json");
        // ManifestUrl is read from manifest_url, names match case-insensitively and keys absent
        // from the file keep the defaults above.
        return JsonSerializer.Deserialize<LauncherConfig>(s, Json.Options)!;
    }
}

/// <summary>Ссылка: заголовок и адрес.</summary>
public record LinkItem(string Title, string Url);

public class ServerAddress
{
    public string Host { get; set; } = "";
    /// <summary>
    /// Used when the JSON gives no port.
    /// </summary>
    public int Port { get; set; } = 25565;
}

public static class Json
{
    /// <summary>
    /// SnakeCaseLower maps DefaultRamGb to default_ram_gb in both directions, and WriteIndented
    /// affects only output.
    /// </summary>
    public static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        PropertyNameCaseInsensitive = true,
        WriteIndented = true
    };
}
