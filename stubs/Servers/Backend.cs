/*
 * Stand-in for the launcher backend, the server behind the manifest URL. It serves the files of a
 * folder (manifest.json, mod files, a launcher release) and handles the screenshot and crash
 * endpoints: POST screenshots stores the image and preview with the uploader's nick and key and
 * answers with the new id, DELETE screenshots/{id} removes them only for the same key, their
 * images are then served from the folder's screenshots/, and POST crashes stores each report
 * under crashes/.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.Extensions.Logging;

namespace Stubs;

public static class Backend
{
    /// <summary>Builds the server for folder on 127.0.0.1:port; port 0 takes a free one (see app.Urls).</summary>
    public static WebApplication Create(string folder, int port)
    {
        var root = Path.GetFullPath(folder) + Path.DirectorySeparatorChar;
        var shots = Path.Combine(root, "screenshots");
        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
        builder.Logging.ClearProviders();
        var app = builder.Build();
        var types = new FileExtensionContentTypeProvider();

        app.MapPost("/screenshots", async (HttpRequest req) =>
        {
            var key = req.Headers["X-Shot-Key"].ToString();
            if (key == "") return Error(401, "Нет ключа публикации");
            var form = await req.ReadFormAsync();
            if (form["nick"].ToString() is not { Length: > 0 } nick || form.Files["image"] is not { } image
                || form.Files["thumb"] is not { } thumb)
                return Error(400, "Нужны ник, снимок и превью");
            var id = Guid.NewGuid().ToString("N")[..12];
            Directory.CreateDirectory(shots);
            await Save(image, Path.Combine(shots, id + ".jpg"));
            await Save(thumb, Path.Combine(shots, id + ".thumb.jpg"));
            await File.WriteAllTextAsync(Path.Combine(shots, id + ".owner.json"),
                new JsonObject { ["nick"] = nick, ["key"] = key }.ToJsonString());
            return Results.Json(new { id });
        });

        app.MapDelete("/screenshots/{id}", (string id, HttpRequest req) =>
        {
            var owner = Path.Combine(shots, Path.GetFileName(id) + ".owner.json");
            if (!File.Exists(owner)) return Error(404, "Скриншот не найден");
            if ((string?)JsonNode.Parse(File.ReadAllText(owner))!["key"] != req.Headers["X-Shot-Key"].ToString())
                return Error(403, "Это чужой скриншот");
            foreach (var ext in new[] { ".jpg", ".thumb.jpg", ".owner.json" })
                File.Delete(Path.Combine(shots, id + ext));
            return Results.Json(new { ok = true });
        });

        app.MapPost("/crashes", async (HttpRequest req) =>
        {
            JsonNode? report;
            try { report = await JsonNode.ParseAsync(req.Body); }
            catch (JsonException) { return Error(400, "Отчёт не в формате JSON"); }
            if (report?["reason"] is null) return Error(400, "В отчёте нет причины");
            var dir = Path.Combine(root, "crashes");
            Directory.CreateDirectory(dir);
            await File.WriteAllTextAsync(Path.Combine(dir, $"{DateTime.UtcNow:yyyyMMdd-HHmmss-fff}-{Guid.NewGuid():N}.json"),
                report.ToJsonString());
            return Results.Json(new { ok = true });
        });

        // Everything else is a file of the folder; owner records are not served.
        app.MapGet("/{**path}", (string? path) =>
        {
            var full = Path.GetFullPath(Path.Combine(root, path ?? ""));
            if (!full.StartsWith(root) || full.EndsWith(".owner.json") || !File.Exists(full))
                return Error(404, "Нет такого файла");
            return Results.File(full, types.TryGetContentType(full, out var type) ? type : "application/octet-stream");
        });
        return app;
    }

    static IResult Error(int status, string message) => Results.Json(new { error = message }, statusCode: status);

    static async Task Save(IFormFile file, string path)
    {
        await using var f = File.Create(path);
        await file.CopyToAsync(f);
    }
}
