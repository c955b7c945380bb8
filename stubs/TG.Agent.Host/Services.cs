// Stand-in for the TG.Agent platform host's services, which no registry serves: API keys and JSON bodies, the CMS media
// library as a folder, and an image model that answers the reference image, since no model can be had here.
using System.Text;
using System.Text.Json;
using SixLabors.ImageSharp;
using TG.Agent.Common.Dtos.Cms;
using TG.Agent.Plugins;

namespace TG.Agent.Host;

/// <summary>What the host offers the plug-in: its own services, API keys checked against the ApiKey setting, and JSON bodies.</summary>
public sealed class PluginHostServices(IServiceProvider services, string featureId, string? apiKey) : IPluginHostServices
{
    private static readonly JsonSerializerOptions Web = new(JsonSerializerDefaults.Web);

    /// <inheritdoc />
    public IServiceProvider Services => services;

    /// <inheritdoc />
    public string FeatureId => featureId;

    /// <inheritdoc />
    public Task<bool> VerifyApiKeyAsync(string featureId, string route, string method, string? token, CancellationToken ct)
    {
        if (!string.IsNullOrEmpty(apiKey) && token == apiKey) return Task.FromResult(true);
        var fault = new UnauthorizedAccessException("API 密钥无效。");
        fault.Data["PluginModuleBusinessFault"] = true;
        throw fault;
    }

    /// <inheritdoc />
    public async Task<T> ReadJsonAsync<T>(Stream body, object example, int maxBytes, CancellationToken ct)
    {
        using var buffer = new MemoryStream();
        var chunk = new byte[81920];
        int read;
        while (buffer.Length <= maxBytes && (read = await body.ReadAsync(chunk, ct)) > 0) buffer.Write(chunk, 0, read);
        var hint = $"请求须为不超过 {maxBytes} 字节的 JSON，例如：{JsonSerializer.Serialize(example, Web)}";
        if (buffer.Length > maxBytes) throw new ArgumentException(hint);
        try { return JsonSerializer.Deserialize<T>(buffer.GetBuffer().AsSpan(0, (int)buffer.Length), Web) ?? throw new ArgumentException(hint); }
        catch (JsonException) { throw new ArgumentException(hint); }
    }
}

/// <summary>The CMS media library: files under the data folder's media/, served read-only at /media/.</summary>
public sealed class MediaLibrary(IConfiguration configuration) : IPluginDesignHost
{
    /// <summary>The host's data folder (setting DataDirectory).</summary>
    public string DataDirectory { get; } = Path.GetFullPath(configuration["DataDirectory"] ?? "data");

    /// <summary>The media folder, created on first use.</summary>
    public string Root => field ??= Directory.CreateDirectory(Path.Combine(DataDirectory, "media")).FullName;

    /// <inheritdoc />
    public async Task<byte[]> ReadImageAsync(string url, CancellationToken ct)
    {
        var path = !url.StartsWith('/') && Uri.TryCreate(url, UriKind.Absolute, out var absolute) ? absolute.AbsolutePath : url;
        var file = Path.GetFullPath(Path.Combine(Root, Uri.UnescapeDataString(path.StartsWith("/media/") ? path[7..] : "")));
        if (!file.StartsWith(Root + Path.DirectorySeparatorChar) || !File.Exists(file)) throw new ArgumentException("媒体库中没有该图片：" + url);
        return await File.ReadAllBytesAsync(file, ct);
    }

    /// <inheritdoc />
    public Task<CmsMediaDto> SaveSvgAsync(string svg, string fileName, string altText, CancellationToken ct)
        => StoreAsync(Encoding.UTF8.GetBytes(svg), fileName, "image/svg+xml", ct);

    /// <inheritdoc />
    public Task<CmsMediaDto> SaveRasterAsync(byte[] bytes, int width, int height, string fileName, string altText, CancellationToken ct)
        => StoreAsync(bytes, fileName, Image.DetectFormat(bytes)?.DefaultMimeType ?? "application/octet-stream", ct);

    private async Task<CmsMediaDto> StoreAsync(byte[] bytes, string fileName, string contentType, CancellationToken ct)
    {
        var id = Guid.NewGuid().ToString("N");
        var name = Path.GetFileName(fileName);
        await File.WriteAllBytesAsync(Path.Combine(Directory.CreateDirectory(Path.Combine(Root, id)).FullName, name), bytes, ct);
        var url = $"/media/{id}/{Uri.EscapeDataString(name)}";
        return new(id, url, url, name, contentType, bytes.Length);
    }
}

/// <summary>The image model: none can be had here, so it logs the prompt and answers the reference image from the media library.</summary>
public sealed class ReferenceImageModel(MediaLibrary media, ILogger<ReferenceImageModel> logger) : IPluginAiService
{
    /// <inheritdoc />
    public async Task<PluginAiResult> GenerateAsync(PluginAiCapability capability, PluginAiRequest request, CancellationToken ct)
    {
        if (capability != PluginAiCapability.Image) throw new NotSupportedException("仅支持图像生成。");
        logger.LogInformation("Image prompt: {Prompt}", request.Prompt);
        return new(await media.ReadImageAsync(request.ReferenceImageUrl ?? throw new ArgumentException("缺少参考图。"), ct));
    }
}
