/*
 * Exposes one agent tool that runs the whole pipeline in a single call. It builds a DesignRequest
 * from the tool arguments, generates the image through DesignService, saves it to the media
 * library and returns the stored media fields as JSON.
 */
using System.ComponentModel;
using System.Text.Json;
using Microsoft.Extensions.AI;
using Microsoft.Extensions.DependencyInjection;
using TG.Agent.Common.Dtos.Cms;
using TG.Agent.Plugins;

namespace AiProductImage.Server;

/// <summary>The only agent tool exposed by this plugin.</summary>
public sealed class DesignTools(IServiceProvider services) : IPluginToolProvider
{
    /// <inheritdoc />
    public string FeatureId => "ai-product-image.main";

    /// <inheritdoc />
    public IEnumerable<AIFunction> GetTools()
        => [AIFunctionFactory.Create(Handle, "generate_cms_product_image",
            "所有栅格封面（产品、文章、软件、插件、服务等）优先使用本工具。必填 productImageUrl，可为真实照片或 AI 设计主体；无参考图先调用 generate_cms_image 设计并保存主体。本工具将参考图传给图像编辑模型，制作最终封面并另存媒体库。requirement 须说明参考图来源及用途。返回 id/url/originalUrl/fileName/contentType/length/width/height，不修改业务记录。当前图片服务必须支持参考图编辑。",
            serializerOptions: null)];

    /// <summary>
    /// AIFunctionFactory turns these parameters and their Description texts into the tool's
    /// argument schema. The CancellationToken comes from the invocation, not from the model.
    /// Defaults apply when the model omits an argument.
    /// </summary>
    private async Task<string> Handle(
    [Description("设计要求，准确指定文字原文、风格，最多 4000 字。")] string requirement,
    [Description("输出文件名，不含路径。")] string fileName,
    [Description("图片替代文本。")] string altText,
    CancellationToken ct,
    [Description("输出宽度，32-4096 像素。")] int width = 1000,
    [Description("输出高度，32-2160 像素。")] int height = 1000,
    [Description("Banner 底图的真实媒体库 URL；SVG 不需要。Banner 自动生底图时先调用 generate_cms_image。")] string? backgroundImageUrl = null,
    [Description("封面必填：媒体库中实际存在的参考图 URL，可为真实照片或 AI 设计主体。无参考图先调用 generate_cms_image 设计并保存主体，再传返回的 URL。")] string? productImageUrl = null,
    [Description("Banner 文字布局 left/right/center，与生底图约定一致；文字区域分别 x=0.06-0.52 / 0.48-0.94 / 0.18-0.82，均 y=0.15-0.85。")] string textPlacement = "left",
    [Description("SVG 类型 icon 或 logo，无需底图。")] string designKind = "logo",
    [Description("首图使用场景：general 通用、taobao 淘宝、amazon 亚马逊纯白无额外文字主图、jd 京东、pinduoduo 拼多多。未指定使用 general。")] string platform = "general",
    [Description("首图布局：auto 自动、center 白底居中、text-left 左文右图、text-right 右文左图、text-top 上文下图、text-bottom 底部信息栏、bundle 真实套装陈列。amazon 仅支持 auto/center/bundle。")] string layout = "auto",
    [Description("营销装饰（可多选）：badges 卖点标签、ribbon 横幅信息条、price 价格促销牌、bold 醒目大字；空数组表示无贴片。默认无贴片；amazon 或 center/bundle 布局只允许空数组。文案与价格必须提供准确原文。")] string[]? marketingStyles = null)
    {
        // Generation and save below use this one resolved DesignService instance.
        var service = services.GetRequiredService<DesignService>();
        var request = new DesignRequest(requirement, width, height, backgroundImageUrl, productImageUrl,
            textPlacement, designKind, platform, layout, marketingStyles);
        var result = await service.GenerateAsync(request, ct);
        // The save runs only after generation succeeds. An exception from either step propagates,
        // and nothing is returned.
        var media = await service.SaveAsync(new(result, fileName, altText), ct);
        // width and height echo the request, which matches the PNG because GenerateAsync pads the
        // image to exactly that size.
        return JsonSerializer.Serialize(new
        {
            media.Id, media.Url, media.OriginalUrl, media.FileName, media.ContentType, media.Length, width, height
        }, SettingsStore.Json);
    }
}
