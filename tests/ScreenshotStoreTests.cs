/*
 * Checks ScreenshotStore against a temporary game folder: it lists local screenshots by write time
 * and builds image URLs from the manifest URL. Against a live BackendHost it also checks that a
 * published shot can only be removed with the key that was sent in the X-Shot-Key header when it
 * was uploaded.
 */
namespace Launcher.Tests;

public class ScreenshotStoreTests
{
    [Fact]
    public void ListsTheNewestPngsFirst()
    {
        using var game = new TempDir();
        var store = new ScreenshotStore(new HttpClient(), "http://127.0.0.1:9/manifest.json", game.Path);
        // Before any file is written, the list is empty.
        Assert.Empty(store.List(3));
        for (var i = 1; i <= 5; i++)
        {
            game.Write($"screenshots/{i}.png", "");
            // Stamping file i with a time i minutes ahead makes 5.png the newest and 1.png the
            // oldest.
            File.SetLastWriteTimeUtc(game[$"screenshots/{i}.png"], DateTime.UtcNow.AddMinutes(i));
        }
        game.Write("screenshots/6.jpg", "");

        // The .jpg is skipped and the limit of 3 keeps the three newest. The image URL is the
        // manifest's folder plus screenshots/<id>.jpg.
        Assert.Equal(["5.png", "4.png", "3.png"], store.List(3).Select(f => f.Name));
        Assert.Equal("http://127.0.0.1:9/screenshots/abc.jpg", store.ImageUrl("abc").ToString());
    }

    [Fact]
    public async Task RemovesOnlyWithTheKeyItWasPublishedWith()
    {
        await using var host = await BackendHost.Start();
        using var game = new TempDir();
        var store = new ScreenshotStore(host.Http, host.ManifestUrl, game.Path);
        // Publish needs WPF imaging (Windows); this sends the same form it sends.
        using var form = new MultipartFormDataContent
        {
            { new StringContent("Steve"), "nick" },
            { new ByteArrayContent([1, 2, 3]), "image", "shot.jpg" },
            { new ByteArrayContent([4]), "thumb", "thumb.jpg" },
        };
        using var post = new HttpRequestMessage(HttpMethod.Post, new Uri(store.Root, "../screenshots")) { Content = form };
        post.Headers.Add("X-Shot-Key", "key-1");
        // The backend answers with JSON whose id field names the stored shot.
        var id = (string)System.Text.Json.Nodes.JsonNode.Parse(await (await host.Http.SendAsync(post)).Content.ReadAsStringAsync())!["id"]!;
        Assert.Equal([1, 2, 3], await host.Http.GetByteArrayAsync(store.ImageUrl(id)));

        // A wrong key is refused with an IOException that carries the server's message, and the
        // shot stays in place.
        var e = await Assert.ThrowsAsync<IOException>(() => store.Remove(id, "key-2"));
        Assert.Equal("Это чужой скриншот", e.Message);
        await store.Remove(id, "key-1");
        // Once it has been removed with the right key, the same id is reported as not found.
        e = await Assert.ThrowsAsync<IOException>(() => store.Remove(id, "key-1"));
        Assert.Equal("Скриншот не найден", e.Message);
    }
}
