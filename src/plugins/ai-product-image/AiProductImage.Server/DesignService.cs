/*
 * Validates a product-image request, asks the host AI service for an image edited from a reference
 * picture, and turns the result into a PNG of the requested size. A second path stores a Base64
 * image in the host media library. GenerateAsync holds one slot of the shared DesignGate semaphore
 * for the whole generation and reads the style text from SettingsStore. SaveAsync does not depend
 * on GenerateAsync and accepts either its output or an image a client supplies.
 */
using Microsoft.Extensions.DependencyInjection;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Formats.Png;
using SixLabors.ImageSharp.Processing;
using TG.Agent.Common.Dtos.Cms;
using TG.Agent.Common.Imaging;
using TG.Agent.Plugins;

namespace AiProductImage.Server;

/// <summary>Generates and saves product images.</summary>
public sealed class DesignService(IPluginHostServices host, DesignGate gate, SettingsStore settings)
{
    /// <summary>Rechecks license enablement immediately before privileged work.</summary>
    public static Task CheckAsync(CancellationToken ct) { ct.ThrowIfCancellationRequested(); return Task.CompletedTask; }

    /// <summary>Applies normal-preset intent before image generation.</summary>
    public async Task<DesignResult> GenerateAsync(DesignRequest request, CancellationToken ct)
    {
        // CheckAsync only throws when the token is already cancelled, so a cancelled call stops
        // here before any validation.
        await CheckAsync(ct);
        // Bounds are inclusive: a width of 32 or 4096 passes, 31 or 4097 fails. SaveAsync applies
        // the same ranges to saved rasters.
        if (string.IsNullOrWhiteSpace(request.Requirement) || request.Requirement.Length > 4000 || request.Width is < 32 or > 4096
            || request.Height is < 32 or > 2160) throw new ArgumentException("请填写设计要求（最多 4000 字）及有效尺寸（32-4096 × 32-2160）。");
        // These results are discarded, and a null MarketingStyles is passed as an empty array. Any
        // exception from the prompt builders surfaces here, before a gate slot is taken.
        _ = ProductImagePrompt.PlatformInstructions(request.Platform);
        _ = ProductImagePrompt.LayoutInstructions(request.Platform, request.Layout);
        _ = ProductImagePrompt.MarketingInstructions(request.Platform, request.Layout, request.MarketingStyles ?? []);
        // A zero timeout makes this a non-blocking try-acquire, so a busy gate fails the call at
        // once instead of queueing. The try block begins only after a successful wait, so the
        // finally releases only the slot that was taken.
        if (!await gate.Slots.WaitAsync(0, ct)) throw new InvalidOperationException("当前生成任务较多，请稍后重试。");
        // The work stops on caller cancellation or on the five-minute limit set below, whichever
        // comes first.
        using var operation = CancellationTokenSource.CreateLinkedTokenSource(ct);
        try
        {
            operation.CancelAfter(TimeSpan.FromMinutes(5));
            var configuration = await settings.ReadAsync(operation.Token);
            var style = configuration.Settings.Message;
            // This check sits inside the try, so the slot is still released when the URL is
            // missing.
            ArgumentException.ThrowIfNullOrWhiteSpace(request.ProductImageUrl);
            // The bytes are discarded. The read only has to succeed before the generation call,
            // which is given the URL and not these bytes.
            _ = await host.Services.GetRequiredService<IPluginDesignHost>().ReadImageAsync(request.ProductImageUrl, operation.Token);
            var prompt = ProductImagePrompt.Build(request, style);
            var generation = await host.Services.GetRequiredService<IPluginAiService>().GenerateAsync(
                PluginAiCapability.Image, new(prompt, ReferenceImageUrl: request.ProductImageUrl), operation.Token);
            using var input = new MemoryStream(generation.Bytes, false);
            var info = await Image.IdentifyAsync(input, operation.Token);
            // Identify reads only the header, so oversized output is rejected before decoding. The
            // cast to long prevents int overflow: 8000 × 5000 = 40,000,000 pixels passes, but 8001
            // × 5000 fails. The byte cap is 20 × 1024 × 1024.
            if ((long)info.Width * info.Height > 40_000_000 || generation.Bytes.Length > 20_971_520)
                throw new InvalidDataException("生成图片过大。");
            // IdentifyAsync advanced the stream, so it is rewound before the full decode.
            input.Position = 0;
            using var image = await Image.LoadAsync<SixLabors.ImageSharp.PixelFormats.Rgba32>(input, operation.Token);
            // Pad mode keeps the aspect ratio and fills the rest of the box. For example, a 2000 ×
            // 1000 result for a 1000 × 1000 request becomes 1000 × 500 with 250-pixel bands above
            // and below. For amazon the image is flattened onto white and padded white; other
            // platforms get transparent bands.
            var padding = request.Platform is "amazon" ? Color.White : Color.Transparent;
            image.Mutate(x =>
            {
                x.AutoOrient();
                if (request.Platform is "amazon") x.BackgroundColor(Color.White);
                x.Resize(new ResizeOptions { Size = new(request.Width, request.Height), Mode = ResizeMode.Pad, PadColor = padding });
            });
            using var output = new MemoryStream();
            // The alpha channel keeps the transparent padding.
            await image.SaveAsPngAsync(output, new PngEncoder { ColorType = PngColorType.RgbWithAlpha }, operation.Token);
            await CheckAsync(operation.Token);
            return new(Convert.ToBase64String(output.ToArray()), "image/png", request.Width, request.Height);
        }
        finally { gate.Slots.Release(); }
    }

    /// <summary>Validates and saves a vector or raster result into the official CMS media library.</summary>
    public async Task<CmsMediaDto> SaveAsync(SaveRequest request, CancellationToken ct)
    {
        await CheckAsync(ct);
        // The character cap limits the decoded data to about 22,020,096 bytes, because every four
        // Base64 characters decode to three bytes.
        if (request.Image is null || request.Image.ImageBase64 is null || request.Image.ImageBase64.Length > 29_360_128) throw new ArgumentException("图片内容无效或过大。");
        var bytes = Convert.FromBase64String(request.Image.ImageBase64);
        var storage = host.Services.GetRequiredService<IPluginDesignHost>();
        // The branch depends on the plugin's kind, not on the request: an svg plugin saves only
        // SVG text, and any other kind saves only rasters.
        if (PluginIdentity.Kind is "svg")
        {
            if (request.Image.ContentType is not "image/svg+xml") throw new ArgumentException("只允许保存 SVG。");
            return await storage.SaveSvgAsync(SafeSvg.Validate(System.Text.Encoding.UTF8.GetString(bytes)), request.FileName, request.AltText, ct);
        }
        using var input = new MemoryStream(bytes, false);
        var (info, format) = await Image.IdentifyWithFormatAsync(input, ct);
        // An undetectable format gives null, which fails the MIME check.
        if (info.Width is < 32 or > 4096 || info.Height is < 32 or > 2160 || format?.DefaultMimeType is not ("image/png" or "image/jpeg" or "image/webp")) throw new ArgumentException("图片格式或尺寸无效。");
        return await storage.SaveRasterAsync(bytes, info.Width, info.Height, request.FileName, request.AltText, ct);
    }
}
