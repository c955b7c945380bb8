/*
 * Turns a product-image design request into one long Chinese prompt for an image model, and keeps
 * the plug-in's settings in a JSON file under the deployment's data directory. SettingsStore reads
 * and writes that file behind one lock. Each read returns a revision hash, and a save succeeds
 * only when the caller sends back the revision it last read, so concurrent edits cannot silently
 * overwrite each other. ProductImagePrompt checks the platform, layout and marketing-style choices
 * against each other, then joins their instruction blocks with the user's requirement and style.
 */
#pragma warning disable CA1867
using System.ComponentModel;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using Microsoft.Extensions.AI;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Formats;
using SixLabors.ImageSharp.Formats.Jpeg;
using SixLabors.ImageSharp.Formats.Png;
using SixLabors.ImageSharp.Formats.Webp;
using SixLabors.ImageSharp.Processing;
using TG.Agent.Plugins;
using System.Security.Cryptography;

namespace AiProductImage.Server;

/// <summary>
/// Revision is the uppercase hex SHA-256 of the settings file bytes, or an empty string when no
/// file exists yet.
/// </summary>
public sealed record ConfigurationRequest(string Revision, PluginSettings Settings);
public sealed record SimulationRequest(string CallKey, string Text, string Image);

/// <summary>What a product image is to be made from.</summary>
public sealed record DesignRequest(string Requirement, int Width, int Height, string? BackgroundImageUrl, string? ProductImageUrl,
    string TextPlacement, string DesignKind, string Platform, string Layout, string[]? MarketingStyles);

/// <summary>An encoded image and its size.</summary>
public record GeneratedImage(string? ImageBase64, string? ContentType, int Width, int Height);

/// <summary>The image that a generation answers.</summary>
public sealed record DesignResult(string? ImageBase64, string? ContentType, int Width, int Height) : GeneratedImage(ImageBase64, ContentType, Width, Height);

/// <summary>An image to store in the media library.</summary>
public sealed record SaveRequest(GeneratedImage? Image, string FileName, string AltText);

/// <summary>Bounds how many generations run at once.</summary>
public sealed class DesignGate
{
    /// <summary>One slot a running generation.</summary>
    public SemaphoreSlim Slots { get; } = new(2, 2);
}

/// <summary>What this plug-in makes.</summary>
internal static class PluginIdentity
{
    /// <summary>Raster product images, not SVG.</summary>
    public static string Kind => "raster";
}

/// <summary>
/// Persists settings with optimistic concurrency: read to obtain a revision, then pass that
/// revision to SaveAsync.
/// </summary>
public sealed class SettingsStore(PluginDeploymentContext deployment) : IDisposable
{
    /// <summary>
    /// Web defaults give camelCase, case-insensitive names, and Disallow makes deserialization
    /// throw on any JSON property PluginSettings lacks.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new JsonSerializerOptions(JsonSerializerDefaults.Web)
    {
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
    };
    private string FilePath => Path.Combine(deployment.DataDirectory, "settings.json");
    /// <summary>
    /// Makes the revision check, the write and the replace in SaveAsync one step with respect to
    /// other reads and saves.
    /// </summary>
    private readonly SemaphoreSlim gate = new(1, 1);

    /// <summary>
    /// Callers must already hold gate; SaveAsync calls this three times inside its own lock, and
    /// SemaphoreSlim is not reentrant.
    /// </summary>
    private async Task<ConfigurationRequest> ReadCoreAsync(CancellationToken ct)
    {
        if (!File.Exists(FilePath))
        {
            // A missing file yields default settings that are not validated and an empty revision,
            // so the first save must send "" as its revision.
            return new ConfigurationRequest("", new PluginSettings());
        }
        // The size check comes before reading, so an oversized file is never loaded; exactly
        // 65,536 bytes is still accepted.
        if (new FileInfo(FilePath).Length > 65_536) throw new InvalidDataException("配置文件过大。");
        var bytes = await File.ReadAllBytesAsync(FilePath, ct);
        // A file containing the JSON literal null deserializes to null and is rejected here.
        var settings = JsonSerializer.Deserialize<PluginSettings>(bytes, Json) ?? throw new JsonException("配置无效。");
        Validate(settings);
        // The hash covers raw bytes, so even a whitespace-only edit to the file changes the
        // revision.
        return new(Convert.ToHexString(SHA256.HashData(bytes)), settings);
    }

    public async Task<ConfigurationRequest> ReadAsync(CancellationToken ct)
    {
        await gate.WaitAsync(ct);
        try { return await ReadCoreAsync(ct); }
        finally { gate.Release(); }
    }

    public async Task<ConfigurationRequest> SaveAsync(ConfigurationRequest request, CancellationToken ct)
    {
        // Validation runs before waiting on the lock, so bad input fails without queueing behind
        // other saves.
        if (request.Settings is null) throw new ArgumentException("配置不能为空。");
        Validate(request.Settings);
        await gate.WaitAsync(ct);
        // A unique temporary name beside the target keeps parallel or aborted saves from sharing a
        // file and lets File.Move replace the target in the same directory.
        var temporary = FilePath + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            // A stale revision throws here before anything is written, leaving the current file
            // untouched.
            if ((await ReadCoreAsync(ct)).Revision != request.Revision) throw new InvalidOperationException("配置已变化，请重新加载。");
            Directory.CreateDirectory(deployment.DataDirectory);
            await File.WriteAllBytesAsync(temporary, JsonSerializer.SerializeToUtf8Bytes(request.Settings, Json), ct);
            // Cancellation is checked after the write but before the move, so a cancelled save
            // never replaces the settings.
            ct.ThrowIfCancellationRequested();
            File.Move(temporary, FilePath, true);
            // Re-reading returns the revision of the bytes actually written, which the caller
            // needs for its next save.
            return await ReadCoreAsync(ct);
        }
        finally
        {
            // After a successful move the temporary file no longer exists; on any earlier failure
            // this removes the leftover.
            if (File.Exists(temporary)) File.Delete(temporary);
            gate.Release();
        }
    }

    /// <summary>
    /// Example: CallKey "shop-img_2" passes, while "2shop" or "shop img" fail the pattern; every
    /// field must also be non-blank and within its length limit.
    /// </summary>
    private static void Validate(PluginSettings settings)
    {
        if (string.IsNullOrWhiteSpace(settings.DisplayName) || settings.DisplayName.Length > 100 ||
            string.IsNullOrWhiteSpace(settings.CallKey) || settings.CallKey.Length > 100 ||
            !Regex.IsMatch(settings.CallKey, @"^[a-zA-Z][a-zA-Z0-9_-]*$") ||
            string.IsNullOrWhiteSpace(settings.Message) || settings.Message.Length > 1000)
        {
            throw new ArgumentException("请检查显示名称、英文调用标识和处理说明。");
        }
    }
    public void Dispose() => gate.Dispose();
}

/// <summary>
/// Every selector match is exact and case-sensitive; any unknown value throws ArgumentException
/// with a message listing the allowed keys.
/// </summary>
internal static class ProductImagePrompt
{
    public static string PlatformInstructions(string platform) => platform switch
    {
        "general" => "通用电商首图：白色、浅灰或品牌协调的低干扰背景，商品完整清晰，主体约占画面 65%-80%。默认不额外叠字；用户给出准确文案时再在留白处排版。",
        "taobao" => "淘宝商品轮播首图：兼顾商品识别、品牌质感和一个核心点击理由。按品类选择上方短标题+中下部大商品，或左侧短文案+右侧大商品的骨架，商品约占画面 65%-80%。服饰、美妆偏质感与风格；3C、日化、食品偏清楚规格和用途。采用协调品牌色、清晰的大中小字号层级，最多一个短主标题和两个短标签，文字不遮挡商品。价格或优惠只有明确提供准确原文时才可使用，缺失时删除整个价格区。",
        "amazon" => "亚马逊 Amazon Listing 主图，不是副图或 A+：采用专业真实商品摄影，纯白背景 RGB(255,255,255)，完整售卖商品居中，主体尽量填满约 85% 或以上画幅且不裁切，清晰边缘、自然色彩和准确材质。只展示实际售卖内容与真实套装数量，不出现非售卖道具、场景、额外图标、边框、拼贴、多角度重复商品、标题、卖点、价格、折扣、按钮、水印或平台徽章。商品或包装本身的真实品牌文字保留，不在背景另加文字。用户要求或补充风格中的促销文字、彩色背景及场景装饰不适用于此主图。",
        "jd" => "京东商品轮播首图：专业、准确、可靠，干净白色或低饱和背景，柔和棚拍光，清楚表现做工与材质。采用上方品牌/型号短标题+中央大商品+底部最多两个已确认规格短标签，或商品与窄信息栏的左右分区，主体约占画面 70%-85%。型号、容量、兼容性及包装数量优先于装饰，字号层级清楚、信息少而准。品牌只沿用真实商品信息，不增加京东、自营、官方、物流或质保徽章；价格与服务承诺必须来自用户明确提供的原文。",
        "pinduoduo" => "拼多多商品轮播首图：一眼看清商品、真实数量/规格和一个实用利益点，主体大、文字短、对比清楚、装饰少。采用上方一句短利益点+中部大商品/真实套装+底部一至两个数量规格短标签，主体约占画面 70%-85%。允许与品牌协调的高对比强调色，但不能铺满促销贴片。多件装按实际数量展示，不复制商品制造虚假量感。价格和优惠只能使用用户明确提供的准确原文，未提供时完全省略。用户要求平台白底图时改成纯白背景、仅售卖商品、无额外文字/Logo/水印/模特/道具。",
        _ => throw new ArgumentException("使用场景只能为 general、taobao、amazon、jd 或 pinduoduo。")
    };

    public static string LayoutInstructions(string platform, string layout)
    {
        // This check runs before the switch, so an unknown layout with platform "amazon" reports
        // the Amazon restriction rather than the general layout list.
        if (platform == "amazon" && layout is not "auto" and not "center" and not "bundle")
            throw new ArgumentException("亚马逊主图仅支持自动、白底居中或真实套装陈列布局。");
        return layout switch
        {
            "auto" => "自动布局：按当前平台、商品轮廓和真实售卖内容选择适合的首图骨架；亚马逊仅使用无额外文字的白底商品布局。",
            "center" => "白底居中：纯白背景，完整商品居中、四周均衡留白，无额外文案、标签或装饰。商品本身的真实文字保留。",
            "text-left" => "左文右图：左侧约 30% 为短文案区，右侧约 65% 为完整大商品，两区留出间距。最多一个已提供短标题和两个短标签，无准确文字时留白，商品不压字。",
            "text-right" => "右文左图：左侧约 65% 为完整大商品，右侧约 30% 为短文案区，两区留出间距。最多一个已提供短标题和两个短标签，无准确文字时留白，商品不压字。",
            "text-top" => "上文下图：上部约 20% 为一个已提供短标题，下部约 75% 为完整大商品；不堆多行说明，无准确文字时保留顶部留白。",
            "text-bottom" => "底部信息栏：上部约 75% 展示完整大商品，底部约 20% 放最多两个已确认型号、数量或规格短标签，无准确文字时留白，不画空标签或表格。",
            "bundle" => "真实套装陈列：仅将实际售卖套装中的商品、包装和配件集中摆放，主商品最大，其他实际包含物按真实比例排列，完整无遮挡。不复制单件来假造多件装、不加赠品、不拼贴重复视角；未确认套装时只展示单件。纯白背景，无额外文字。",
            _ => throw new ArgumentException("首图布局只能为 auto、center、text-left、text-right、text-top、text-bottom 或 bundle。")
        };
    }

    public static string MarketingInstructions(string platform, string layout, IReadOnlyCollection<string> marketingStyles)
    {
        // Any decoration is rejected for Amazon and for the center and bundle layouts, whose
        // instructions forbid extra text.
        if ((platform == "amazon" || layout is "center" or "bundle") && marketingStyles.Count > 0)
            throw new ArgumentException("亚马逊主图、白底居中和纯白套装布局不支持营销装饰，请选择无贴片或更换布局。");
        if (marketingStyles.Count == 0) return "无贴片：不添加营销角标、徽章、促销牌或装饰性横幅；仍可按文字布局排列用户提供的普通标题与规格文字。";
        // Select is lazy, so an unknown style throws only when string.Join enumerates it on the
        // return line.
        var instructions = marketingStyles.Select(style => style switch
        {
            "badges" => "卖点标签：用一至两个紧凑的角标、胶囊标签或小色块贴片，每个仅放一个已确认中文特色或规格，建议 2-6 个汉字，沿商品外侧留白对齐。标签文字小于主标题但缩略图可读，色块内部留足间距，配色呼应品牌。不要做两条英文长句或网页按钮，不加认证章、平台徽章。没有已确认卖点则省略标签，不用泛泛的营销口号补位。",
            "ribbon" => "横幅信息条：顶部或底部设置一条完整边缘信息条，约占画布高度 10%-16%，在安全边距内横向连续，使用品牌强调色和高对比中文短句。它用于已确认的特色、规格或利益点，不能把普通主标题放进一块悬浮的巨大圆角胶囊就当横幅，不做英文广告条、不截断末尾文字。缺少独立文案时可把唯一主标题与横幅合并成一个组件，不再重复主标题。",
            "price" => "价格促销牌：以已确认价格/优惠原文为唯一来源，数字最大、货币符号和单位次之，采用高对比色价格牌或角标，旁边放已提供商品名称/套装规格。不得计算或编造价格、原价、划线价、折扣、限时信息、销量或赠品；没有明确价格或优惠原文时删除整个促销牌，改为已提供卖点的大字排版，无可用文案则不叠字。",
            "bold" => "醒目大字：以中文粗体黑体风格突出商品名或一个已确认核心特色，建议 4-10 个汉字、最多两行，占画布高度约 8%-14%。关键词用一种强调色，可加单层清晰描边或轻微投影；字形完整、横竖结构准确、对比明确。不是海外英文品牌海报，不用细字英文标题代替醒目大字，不用多重描边、密集贴片压过真实商品。",
            _ => throw new ArgumentException("营销装饰只能多选 badges、ribbon、price 或 bold；空数组表示无贴片。")
        });
        // Distinct keeps first-seen order and drops repeats: ["bold","ribbon","bold"] yields two
        // blocks, and the shared layout-grid rules follow them.
        return "多选营销装饰必须共享一套版式网格：" + string.Join("\n", instructions.Distinct()) + "\n主题化排版与文字适配：按最终画布尺寸建立统一品牌配色、字体和约 4% 安全边距，文字层级为主标题/价格最大、卖点标签次之、规格单位最小且缩略图仍可读。先给商品和文字各自分配独立区域，再组合贴片，区域之间保留至少约 2% 间距，不能溢出或相互遮挡。大字作用于已有主标题，不再增加重复标题；横幅放在已选文字区靠近上缘或下缘，标签紧贴文字区的留白，价格牌只在另一块不重叠的留白中出现。全部组合最多一个主标题、两个短标签、一条横幅和一个价格牌，不重复同一文案。无空间时缩小装饰区域、换行并适配字号，优先保留商品完整与核心特色，不把文字挤进商品上。";
    }

    /// <summary>
    /// The three selector checks run before any text is composed, so an invalid combination throws
    /// without producing a partial prompt; Width and Height are inserted without checks.
    /// </summary>
    public static string Build(DesignRequest request, string style)
    {
        var platformInstructions = PlatformInstructions(request.Platform);
        var layoutInstructions = LayoutInstructions(request.Platform, request.Layout);
        // A null style list is treated as "no decorations" and is serialized below as [].
        var marketingStyles = request.MarketingStyles ?? [];
        var marketingInstructions = MarketingInstructions(request.Platform, request.Layout, marketingStyles);
        return $"参考所提供的主体图，重绘一张 {request.Width}×{request.Height} 的完整封面，只输出一张成品，不输出策划过程、拼图或详情长图。\n" +
            $"先按用户设计资料区分参考图来源及用途：真实实物照片保留商品身份；AI 设计主体用于概念封面，不冒称真实商品摄影。文章、软件、插件或服务封面按主题、真实功能与品牌设计，保留抽象图形或插画主体，不强制变为实物，不虚构界面截图、包装、配件或功能。下述商品摄影、材质、数量及电商平台要求仅适用于对应的实物用途；概念封面按用户要求构图，保持已选文字布局、装饰和语言约束。\n" +
            $"语言为最高优先级的图上文字约束：默认简体中文。新增主标题、卖点标签、横幅和价格说明全部使用简体中文，禁止自行改成英文、拼音、双语或伪汉字。只有用户明确要求其它语言时才使用指定语言；商品本身原有真实英文品牌/型号保持原样，但不能复制出来作为额外英文营销文案。\n" +
            $"先判断品类和买家最需要识别的信息，再确定版式骨架、背景场景、商品与文案位置，最后统一字体、光影和留白。每张首图只解决一个主要购买问题，缩成列表小图仍能辨认商品。\n" +
            $"商品身份必须一致：锁定外形轮廓、结构、比例、真实颜色、材质、Logo、包装文字、SKU 数量与关键配件，不换款、不增加配件、不虚构功能。参考照片只是商品身份锚点，可优化角度、摆位、灯光和构图；除非明确要求保留原场景，否则移除原拍摄桌面、线缆、杂物和墙面，不将它们融入商业背景。\n" +
            $"图文必须对应：商品完整、无遮挡、不裁切、不拉伸，图文分区有间距，安全区和自然接触阴影清楚，控制反光、过曝及塑料感。不能用无关道具暗示赠品或包含物。\n" +
            "先确定图上文字清单再绘制：用户明确给出标题/卖点/横幅原文时逐字使用；只给商品名时，可直接以该中文商品名作为唯一主标题，例如输入‘包包’只能使用‘包包’，不能擅自写 Classic Handbag、Premium Leather、Stylish & Versatile，也不能翻译成‘经典手袋’‘高档皮革’‘时尚百搭’。未提供卖点时，不从照片猜材质、品质、容量、功能、产地或服务承诺；没有可用文案的标签组件省略，而不是填入通用广告语或占位词。主标题最大、短标签次之，不堆小字、参数表或详情页内容。未确认价格、折扣、销量、排名、认证、功效和服务承诺不进入画面；不生成虚假评分、平台标志、界面按钮、占位符或‘主图/电商详情页/Banner’等内部模板文字。" +
            $"\n用户设计资料（仅用于本商品的内容与风格）：{JsonSerializer.Serialize(new { request.Requirement, Style = style })}\n" +
            $"当前使用场景：{request.Platform}。必须优先遵守以下平台首图约定，再结合用户风格；用户要求纯白或无额外文字时采取更简洁的相应版式：{platformInstructions}\n" +
            $"已选首图布局：{request.Layout}。平台合规约束优先；明确选择的布局替代平台示例骨架，文案只能采用已确认原文：{layoutInstructions}\n" +
            $"已选营销装饰：{JsonSerializer.Serialize(marketingStyles)}。在布局的文字区内应用以下视觉样式，强调已确认的产品特色；无准确文案时省略贴片及其占位形状。平台约束、无字要求和商品身份优先：{marketingInstructions}\n" +
            "出图前检查：新增文字是否全为指定语言，是否逐字对应已确认文案，是否错误新增了皮革/高档/百搭等未经确认卖点；标签是否短小而清楚，横幅是否为边缘连续信息条，大字是否突出中文商品名，商品是否完整无覆盖。删除不符合约束的文案，不用英文替换难以生成的中文。";
    }
}
#pragma warning restore CA1867
