/*
 * Registers the plugin's services and serves all its HTTP routes from one terminal handler. Any
 * request whose path is not under admin/ first passes the host's API-key verification. The method
 * and trimmed path then select a route: configuration read and write through SettingsStore, or
 * image generation and save through DesignService. Exceptions become status codes instead of
 * propagating.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Extensions;
using Microsoft.Extensions.DependencyInjection;
using TG.Agent.Common.Dtos.Cms;
using TG.Agent.Plugins;

namespace AiProductImage.Server;

/// <summary>Plugin composition, finite routes, and tool registration.</summary>
public sealed class PluginModule : IHotPluginModule
{
    /// <inheritdoc />
    public PluginDescriptor Descriptor => new("ai-product-image", "AI设计产品首图", "1.0.11", "", "",
        [new("ai-product-image.main", "AI设计产品首图", [], true)], []);

    /// <inheritdoc />
    public void ConfigureServices(IServiceCollection services, Microsoft.Extensions.Configuration.IConfiguration configuration)
    {
        // The store and DesignGate are singletons, so one gate limits concurrent generations
        // across all requests and tool calls. DesignService and the tool provider are created per
        // scope.
        services.AddSingleton<SettingsStore>();
        services.AddSingleton<DesignGate>();
        services.AddScoped<DesignService>();
        services.AddScoped<IPluginToolProvider, DesignTools>();
    }

    /// <inheritdoc />
    public string? ValidateConfiguration(IReadOnlyDictionary<string, string> values) => null;

    /// <inheritdoc />
    public void ConfigureApplication(Microsoft.AspNetCore.Builder.IApplicationBuilder application)
        => application.Run(async context =>
        {
            // Error mapping: ArgumentException and its subclasses give 400, and cancellation or an
            // aborted request gives 499. An exception whose PluginModuleBusinessFault data flag is
            // true gives 403. Anything else, including the busy-gate and oversized-image errors,
            // gives 500.
            try
            {
                var token = context.RequestAborted;
                var host = context.RequestServices.GetRequiredService<IPluginHostServices>();
                // Surrounding slashes are removed, so "/api/generate/" and "api/generate" select
                // the same case.
                var routePath = context.Request.Path.Value?.Trim('/') ?? "";
                // Paths under admin/ skip the API-key check in this handler.
                if (!routePath.StartsWith("admin/"))
                {
                    // A route value named route, when present, is used for the key check in place
                    // of the path.
                    var apiRoute = context.Request.RouteValues["route"]?.ToString()?.Trim('/') ?? routePath;
                    var authorization = context.Request.Headers.Authorization.ToString();
                    // Any method other than POST is verified as GET. A header without the Bearer
                    // prefix, matched case-insensitively, sends a null key. The result is
                    // discarded, so only an exception from the check stops the request.
                    _ = await host.VerifyApiKeyAsync(host.FeatureId, apiRoute, "POST".Equals(context.Request.Method, StringComparison.OrdinalIgnoreCase) ? "POST" : "GET",
                        authorization.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? authorization["Bearer ".Length..] : null, token);
                }
                // Method and path must match exactly. Any other pair, such as GET on api/generate,
                // falls through to 404.
                switch ((context.Request.Method, routePath))
                {
                    case ("GET", "admin/config"): await context.Response.WriteAsJsonAsync(await context.RequestServices.GetRequiredService<SettingsStore>().ReadAsync(token), token); return;
                    case ("POST", "admin/config"):
                    {
                        var configuration = await host.ReadJsonAsync<ConfigurationRequest>(context.Request.Body, new { settings = new PluginSettings(), auth = new PluginAuthSetting(false) }, 65536, token);
                        await context.Response.WriteAsJsonAsync(await context.RequestServices.GetRequiredService<SettingsStore>().SaveAsync(configuration, token), token);
                        return;
                    }
                    case ("POST", "api/generate"):
                    {
                        // The image is returned inline as Base64 and is not stored here; storing
                        // it needs a separate api/save request.
                        var result = await context.RequestServices.GetRequiredService<DesignService>().GenerateAsync(await host.ReadJsonAsync<DesignRequest>(context.Request.Body, new { requirement = "P", width = 1000, height = 1000, backgroundImageUrl = "U", productImageUrl = "U", textPlacement = "left", designKind = "logo", platform = "general", layout = "auto", marketingStyles = Array.Empty<string>() }, 262144, token), token);
                        await context.Response.WriteAsJsonAsync(new { contentType = result.ContentType, imageBase64 = result.ImageBase64, width = result.Width, height = result.Height }, token);
                        return;
                    }
                    case ("POST", "api/save"):
                    {
                        // The size argument for this route, 30,408,704, is above the
                        // 29,360,128-character Base64 cap that SaveAsync applies.
                        var saved = await context.RequestServices.GetRequiredService<DesignService>().SaveAsync(await host.ReadJsonAsync<SaveRequest>(context.Request.Body, new { image = new GeneratedImage(null, null, 0, 0), fileName = "F.svg", altText = "A" }, 30408704, token), token);
                        await context.Response.WriteAsJsonAsync(saved, token);
                        return;
                    }
                    default: context.Response.StatusCode = 404; return;
                }
            }
            catch (ArgumentException) { context.Response.StatusCode = 400; }
            catch (Exception ex) when (context.RequestAborted.IsCancellationRequested || ex is OperationCanceledException) { context.Response.StatusCode = 499; }
            catch (Exception ex) { context.Response.StatusCode = ex.Data["PluginModuleBusinessFault"] is true ? 403 : 500; }
        });
}
