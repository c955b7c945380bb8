// Stand-in for the TG.Agent platform's plug-in SDK (namespace TG.Agent.Plugins), which no registry serves:
// only the members that the ai-product-image plug-in calls, shaped as it calls them.
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.AI;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using TG.Agent.Common.Dtos.Cms;

namespace TG.Agent.Plugins;

/// <summary>A plug-in that the platform loads at run time.</summary>
public interface IHotPluginModule
{
    /// <summary>Who the plug-in is and what features it offers.</summary>
    PluginDescriptor Descriptor { get; }

    /// <summary>Registers the plug-in's services in its own container.</summary>
    void ConfigureServices(IServiceCollection services, IConfiguration configuration);

    /// <summary>Answers a message when the configuration values can't be used, else null.</summary>
    string? ValidateConfiguration(IReadOnlyDictionary<string, string> values);

    /// <summary>Builds the plug-in's request pipeline under its own path.</summary>
    void ConfigureApplication(IApplicationBuilder application);
}

/// <summary>A plug-in's identity and features.</summary>
public sealed record PluginDescriptor(string Id, string Name, string Version, string Description, string Author,
    IReadOnlyList<PluginFeatureDescriptor> Features, IReadOnlyList<string> Dependencies);

/// <summary>A feature that the platform may enable.</summary>
public sealed record PluginFeatureDescriptor(string Id, string Name, IReadOnlyList<string> Permissions, bool Enabled);

/// <summary>Hands a feature's agent tools to the platform.</summary>
public interface IPluginToolProvider
{
    /// <summary>The feature that the tools belong to.</summary>
    string FeatureId { get; }

    /// <summary>The agent tools.</summary>
    IEnumerable<AIFunction> GetTools();
}

/// <summary>What the platform offers the plug-in's code.</summary>
public interface IPluginHostServices
{
    /// <summary>The platform's own services.</summary>
    IServiceProvider Services { get; }

    /// <summary>The plug-in's feature.</summary>
    string FeatureId { get; }

    /// <summary>Accepts the bearer token for the route, else throws a business fault.</summary>
    Task<bool> VerifyApiKeyAsync(string featureId, string route, string method, string? token, CancellationToken ct);

    /// <summary>Reads a JSON body of at most <paramref name="maxBytes"/> bytes; else ArgumentException showing the example.</summary>
    Task<T> ReadJsonAsync<T>(Stream body, object example, int maxBytes, CancellationToken ct);
}

/// <summary>The platform's media library, as design plug-ins use it.</summary>
public interface IPluginDesignHost
{
    /// <summary>Reads an image stored in the media library.</summary>
    Task<byte[]> ReadImageAsync(string url, CancellationToken ct);

    /// <summary>Stores an SVG.</summary>
    Task<CmsMediaDto> SaveSvgAsync(string svg, string fileName, string altText, CancellationToken ct);

    /// <summary>Stores a raster image.</summary>
    Task<CmsMediaDto> SaveRasterAsync(byte[] bytes, int width, int height, string fileName, string altText, CancellationToken ct);
}

/// <summary>What an AI request asks for.</summary>
public enum PluginAiCapability { Image }

/// <summary>A request to the platform's AI service.</summary>
public sealed record PluginAiRequest(string Prompt, string? ReferenceImageUrl = null);

/// <summary>What the platform's AI service answers.</summary>
public sealed record PluginAiResult(byte[] Bytes);

/// <summary>The platform's AI service.</summary>
public interface IPluginAiService
{
    /// <summary>Generates content of the capability.</summary>
    Task<PluginAiResult> GenerateAsync(PluginAiCapability capability, PluginAiRequest request, CancellationToken ct);
}

/// <summary>Where the plug-in's deployment keeps its data.</summary>
public sealed record PluginDeploymentContext(string DataDirectory);

/// <summary>Whether the plug-in's API asks for a key.</summary>
public sealed record PluginAuthSetting(bool RequireApiKey);
