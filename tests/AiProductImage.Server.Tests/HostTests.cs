using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.Mvc.Testing;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;

namespace AiProductImage.Server.Tests;

/// <summary>Each job through the stand-in host and the real plug-in, then their error paths.</summary>
public sealed class HostTests : IDisposable
{
    /// <summary>
    /// The same value is the host's ApiKey setting and the default bearer token, and the host
    /// accepts only a token equal to it.
    /// </summary>
    private const string Key = "test-key";
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own folder and shares no
    /// media or saved config with the others.
    /// </summary>
    private readonly string folder = Directory.CreateTempSubdirectory().FullName;
    private readonly WebApplicationFactory<Program> factory;
    private readonly HttpClient client;

    public HostTests()
    {
        // The photo must exist before the host starts. "/media/photo.png" maps to media/photo.png
        // under the data folder, and its red fill is what later tests expect to find at an image's
        // centre.
        using var photo = new Image<Rgb24>(60, 40, Color.Red);
        photo.SaveAsPng(Path.Combine(Directory.CreateDirectory(Path.Combine(folder, "media")).FullName, "photo.png"));
        factory = new WebApplicationFactory<Program>().WithWebHostBuilder(host => host.UseSetting("ApiKey", Key).UseSetting("DataDirectory", folder));
        client = factory.CreateClient();
    }

    public void Dispose()
    {
        // The host is stopped before the data folder it uses is deleted.
        factory.Dispose();
        Directory.Delete(folder, true);
    }

    /// <summary>
    /// The key defaults to Key. Passing null sends no Authorization header at all, which the config
    /// save and the 403 test both rely on.
    /// </summary>
    private Task<HttpResponseMessage> Post(string path, object body, string? key = Key)
    {
        var request = new HttpRequestMessage(HttpMethod.Post, path) { Content = JsonContent.Create(body) };
        if (key is not null) request.Headers.Authorization = new("Bearer", key);
        return client.SendAsync(request);
    }

    /// <summary>
    /// The marketing argument is comma-separated and split with empty entries removed, so "" sends
    /// an empty marketingStyles array and "price" sends ["price"]. Height is always 100.
    /// </summary>
    private static object Design(string platform = "general", string layout = "auto", string marketing = "", string requirement = "保温杯",
        int width = 100, string url = "/media/photo.png")
        => new { requirement, width, height = 100, productImageUrl = url, textPlacement = "left", designKind = "logo", platform, layout,
            marketingStyles = marketing.Split(',', StringSplitOptions.RemoveEmptyEntries) };

    /// <summary>
    /// Builds a square blue image and returns it as base64, as a PNG or, when gif is true, as a
    /// GIF.
    /// </summary>
    private static string Encode(int size, bool gif = false)
    {
        using var image = new Image<Rgba32>(size, size, Color.Blue);
        using var stream = new MemoryStream();
        if (gif) image.SaveAsGif(stream); else image.SaveAsPng(stream);
        return Convert.ToBase64String(stream.ToArray());
    }

    /// <summary>
    /// Stored URLs have the form "/media/{id}/{name}". Dropping the leading slash and joining the
    /// result to the data folder gives the file on disk, so "/media/ab/cup.png" becomes
    /// folder/media/ab/cup.png.
    /// </summary>
    private string MediaFile(JsonElement media) => Path.Combine(folder, media.GetProperty("url").GetString()!.TrimStart('/'));

    [Fact]
    public async Task ConfigAnswersDefaultsThenSavesWithANewRevision()
    {
        const string path = "/plugins/ai-product-image/admin/config";
        // A read before any save answers the default settings with an empty revision.
        var defaults = await client.GetFromJsonAsync<JsonElement>(path);
        Assert.Equal("", defaults.GetProperty("revision").GetString());
        Assert.Equal("AI设计产品首图", defaults.GetProperty("settings").GetProperty("displayName").GetString());
        var settings = new { displayName = "首图", callKey = "product_image", message = "明亮简洁" };
        // The save is sent with revision "" (none yet) and no key.
        var saved = await (await Post(path, new { revision = "", settings }, null)).Content.ReadFromJsonAsync<JsonElement>();
        Assert.NotEqual("", saved.GetProperty("revision").GetString());
        // The saved answer and a fresh read are compared as JSON text, so every field must
        // round-trip.
        Assert.Equal(saved.ToString(), (await client.GetFromJsonAsync<JsonElement>(path)).ToString());
    }

    /// <summary>
    /// The photo is 60x40 but the answer must be 100x100, so the test expects the corner pixel to
    /// be padding: opaque white for amazon and fully transparent for general. The centre pixel must
    /// come from the red photo.
    /// </summary>
    [Theory]
    [InlineData("amazon", "FFFFFFFF")]
    [InlineData("general", "00000000")]
    public async Task GenerateAnswersAPngOfTheRequestedSizePaddedWhiteForAmazon(string platform, string padding)
    {
        var response = await Post("/plugins/ai-product-image/api/generate", Design(platform));
        var result = await response.Content.ReadFromJsonAsync<JsonElement>();
        Assert.Equal("image/png", result.GetProperty("contentType").GetString());
        using var image = Image.Load<Rgba32>(Convert.FromBase64String(result.GetProperty("imageBase64").GetString()!));
        Assert.Equal((100, 100), (image.Width, image.Height));
        Assert.Equal(Color.ParseHex(padding).ToPixel<Rgba32>(), image[0, 0]);
        Assert.Equal(Color.Red.ToPixel<Rgba32>(), image[50, 50]);
    }

    [Fact]
    public async Task SaveStoresTheImageInTheMediaLibrary()
    {
        var response = await Post("/plugins/ai-product-image/api/save",
            new { image = new { imageBase64 = Encode(64), contentType = "image/png", width = 64, height = 64 }, fileName = "cup.png", altText = "杯" });
        var media = await response.Content.ReadFromJsonAsync<JsonElement>();
        Assert.Equal("image/png", media.GetProperty("contentType").GetString());
        // The reported length must equal the size of the file written to disk.
        Assert.Equal(media.GetProperty("length").GetInt64(), new FileInfo(MediaFile(media)).Length);
    }

    [Fact]
    public async Task ToolGeneratesAndSavesInOneCall()
    {
        // This goes through the host's /tools endpoint, which checks no key. The stored file must
        // come out at the requested 120x90 even though the photo is 60x40.
        var response = await client.PostAsJsonAsync("/tools/generate_cms_product_image",
            new { requirement = "保温杯", fileName = "cover.png", altText = "杯", width = 120, height = 90, productImageUrl = "/media/photo.png", platform = "jd" });
        var media = await response.Content.ReadFromJsonAsync<JsonElement>();
        Assert.Equal(120, media.GetProperty("width").GetInt32());
        using var image = Image.Load(MediaFile(media));
        Assert.Equal((120, 90), (image.Width, image.Height));
    }

    /// <summary>
    /// Both a missing key and a wrong key must give 403.
    /// </summary>
    [Theory]
    [InlineData(null)]
    [InlineData("wrong-key")]
    public async Task MissingOrWrongKeyAnswers403(string? key)
        => Assert.Equal(HttpStatusCode.Forbidden, (await Post("/plugins/ai-product-image/api/generate", Design(), key)).StatusCode);

    /// <summary>
    /// A valid key on a route the plug-in lacks gives 404.
    /// </summary>
    [Fact]
    public async Task UnknownRouteAnswers404()
        => Assert.Equal(HttpStatusCode.NotFound, (await Post("/plugins/ai-product-image/api/unknown", new { })).StatusCode);

    /// <summary>
    /// Each row changes one or two fields of an otherwise valid body and leaves the others at their
    /// defaults. The changes are: a blank requirement, width 4097, platform "ebay", amazon with
    /// layout "text-left", amazon with "badges" marketing, layout "center" with "price" marketing,
    /// and a photo that is not in the media library.
    /// </summary>
    [Theory]
    [InlineData("general", "auto", "", " ")]
    [InlineData("general", "auto", "", "保温杯", 4097)]
    [InlineData("ebay")]
    [InlineData("amazon", "text-left")]
    [InlineData("amazon", "auto", "badges")]
    [InlineData("general", "center", "price")]
    [InlineData("general", "auto", "", "保温杯", 100, "/media/missing.png")]
    public async Task BadGenerateInputAnswers400(string platform, string layout = "auto", string marketing = "", string requirement = "保温杯",
        int width = 100, string url = "/media/photo.png")
        => Assert.Equal(HttpStatusCode.BadRequest, (await Post("/plugins/ai-product-image/api/generate", Design(platform, layout, marketing, requirement, width, url))).StatusCode);

    [Theory]
    [InlineData(0)]
    [InlineData(20)]
    [InlineData(64, true)]
    public async Task BadSaveInputAnswers400(int size, bool gif = false)
    {
        // Size 0 sends a null image. The GIF row labels its GIF bytes as image/png.
        var image = size == 0 ? null : new { imageBase64 = Encode(size, gif), contentType = "image/png", width = size, height = size };
        Assert.Equal(HttpStatusCode.BadRequest, (await Post("/plugins/ai-product-image/api/save", new { image, fileName = "a.png", altText = "a" })).StatusCode);
    }
}
