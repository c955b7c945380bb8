namespace AiProductImage.Server;

/// <summary>Persisted non-secret settings.</summary>
public sealed record PluginSettings(string DisplayName = "AI设计产品首图", string CallKey = "generate_cms_product_image", string Message = "清晰、简洁、专业，准确呈现用户指定的文字与主题。");
