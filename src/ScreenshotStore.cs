/*
 * Lists the game's local PNG screenshots, decodes small previews for display, and calls the
 * server's screenshots endpoint, which sits next to the manifest URL. Publish re-encodes a file
 * off the UI thread into a full-size JPEG and a preview JPEG. It sends both with the nickname as a
 * multipart POST and returns the id from the JSON reply, while Remove sends a DELETE for that id.
 * Both pass the personal key in the X-Shot-Key header and go through Send, which turns a
 * non-success response into an IOException with the server's error text when there is one.
 */
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Launcher.Core;

/// <summary>Скриншоты на сервере /screenshots: публикация, удаление и отображение.</summary>
public class ScreenshotStore
{
    private readonly HttpClient http;
    private readonly string manifestUrl;

    private const int MaxWidth = 2560;
    private const int ThumbWidth = 480;

    public ScreenshotStore(HttpClient http, string manifestUrl, string gameDir)
    {
        this.http = http;
        this.manifestUrl = manifestUrl;
        Dir = Path.Combine(gameDir, "screenshots");
        // The trailing slash makes ids resolve inside the folder, so new Uri(Root, id) appends to
        // screenshots/ instead of replacing it. The folder itself replaces the last path segment
        // of the manifest URL.
        Root = new Uri(new Uri(manifestUrl), "screenshots/");
    }

    /// <summary>Локальная папка скриншотов игры.</summary>
    public string Dir { get; }
    public Uri Root { get; }

    /// <summary>Локальные снимки в папке, новые вперёд.</summary>
    public List<FileInfo> List(int max)
    {
        if (!Directory.Exists(Dir)) return new();
        // Only *.png files in the top folder are listed: with max 12 and 40 files, the 12 most
        // recently written are returned.
        return new DirectoryInfo(Dir).GetFiles("*.png")
            .OrderByDescending(f => f.LastWriteTimeUtc)
            .Take(max).ToList();
    }

    /// <summary>Картинка для плитки сетки — декодируется сразу в уменьшенном
    /// размере, чтобы не держать в памяти полные снимки.</summary>
    public static ImageSource? Thumb(string path, int width)
    {
        try
        {
            var src = new BitmapImage();
            src.BeginInit();
            src.UriSource = new Uri(path);
            // Setting only DecodePixelWidth keeps the aspect ratio. OnLoad reads the file fully
            // during EndInit so it is not held open, and Freeze lets the image be used from any
            // thread.
            src.DecodePixelWidth = width;
            src.CacheOption = BitmapCacheOption.OnLoad;
            src.CreateOptions = BitmapCreateOptions.IgnoreColorProfile;
            src.EndInit();
            src.Freeze();
            return src;
        }
        catch
        {
            // A missing or unreadable file gives null instead of an exception.
            return null;
        }
    }

    /// <summary>Загружает скрин на сервер: картинку до 2560px и JPEG-превью.
    /// Возвращает id.</summary>
    public async Task<string> Publish(string path, string nick, string key)
    {
        var (image, thumb) = await Task.Run(() =>
        {
            // OnLoad decodes the whole image from the in-memory copy, so both encodings below
            // reuse one decoded frame.
            var full = BitmapFrame.Create(new MemoryStream(File.ReadAllBytes(path)),
                BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
            return (Jpeg(full, MaxWidth, 88), Jpeg(full, ThumbWidth, 80));
        });

        using var form = new MultipartFormDataContent
        {
            { new StringContent(nick), "nick" },
            { Part(image), "image", "shot.jpg" },
            { Part(thumb), "thumb", "thumb.jpg" },
        };
        using var req = new HttpRequestMessage(HttpMethod.Post, new Uri(new Uri(manifestUrl), "screenshots"))
        { Content = form };
        req.Headers.Add("X-Shot-Key", key);

        using var res = await Send(req);
        var data = await res.Content.ReadFromJsonAsync<JsonObject>();
        // A reply with no string id counts as a failure.
        return data?["id"]?.GetValue<string>() ?? throw new IOException("Сервер не вернул номер скриншота");
    }

    /// <summary>Удаляет свой скрин с сервера.</summary>
    public async Task Remove(string id, string key)
    {
        using var req = new HttpRequestMessage(HttpMethod.Delete, new Uri(Root, id));
        req.Headers.Add("X-Shot-Key", key);
        using var res = await Send(req);
    }

    /// <summary>Адрес картинки по id.</summary>
    public Uri ImageUrl(string id) => new(Root, id + ".jpg");

    private static ByteArrayContent Part(byte[] jpeg)
    {
        var part = new ByteArrayContent(jpeg);
        part.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("image/jpeg");
        return part;
    }

    /// <summary>RGB-копия, ужатая до maxWidth, в JPEG.</summary>
    private static byte[] Jpeg(BitmapSource src, int maxWidth, int quality)
    {
        // Converting to Bgr24 drops any alpha channel. Only wider images are scaled: 3840 px with
        // maxWidth 2560 gives f ≈ 0.667 for both axes, and a 1920 px image is left as is.
        BitmapSource image = new FormatConvertedBitmap(src, PixelFormats.Bgr24, null, 0);
        if (image.PixelWidth > maxWidth)
        {
            var f = (double)maxWidth / image.PixelWidth;
            image = new TransformedBitmap(image, new ScaleTransform(f, f));
        }

        var encoder = new JpegBitmapEncoder { QualityLevel = quality };
        encoder.Frames.Add(BitmapFrame.Create(image));
        using var ms = new MemoryStream();
        encoder.Save(ms);
        return ms.ToArray();
    }

    private async Task<HttpResponseMessage> Send(HttpRequestMessage req)
    {
        var res = await http.SendAsync(req);
        if (res.IsSuccessStatusCode) return res;
        string? error = null;
        try
        {
            // The error body is optional, and an empty or non-JSON body falls through to the
            // generic message.
            var data = await res.Content.ReadFromJsonAsync<JsonObject>();
            error = data?["error"]?.GetValue<string>();
        }
        catch
        {
        }

        // The response is disposed here because the caller never receives it, and StatusCode is
        // still readable afterwards.
        res.Dispose();
        throw new IOException(error ??
            (res.StatusCode == System.Net.HttpStatusCode.NotFound
                ? "Сервер не поддерживает скриншоты"
                : $"Ошибка сервера ({(int)res.StatusCode})"));
    }
}
