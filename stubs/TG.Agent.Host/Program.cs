// Stand-in for the TG.Agent platform host, which no registry serves: it loads the ai-product-image plug-in and does the
// platform's part (API keys, JSON bodies, the media library, the image model, the agent's tool calls) and no more.
using System.Text.Json;
using AiProductImage.Server;
using Microsoft.Extensions.FileProviders;
using TG.Agent.Host;
using TG.Agent.Plugins;

var builder = WebApplication.CreateBuilder(args);
builder.Services.AddSingleton<MediaLibrary>();
builder.Services.AddSingleton<IPluginDesignHost>(services => services.GetRequiredService<MediaLibrary>());
builder.Services.AddSingleton<IPluginAiService, ReferenceImageModel>();
var app = builder.Build();

var module = new PluginModule();
var descriptor = module.Descriptor;
var section = app.Configuration.GetSection("Plugins:" + descriptor.Id);
var problem = module.ValidateConfiguration(section.AsEnumerable(true).Where(pair => pair.Value is not null).ToDictionary(pair => pair.Key, pair => pair.Value!));
if (problem is not null)
{
    Console.Error.WriteLine(problem);
    return 1;
}
var media = app.Services.GetRequiredService<MediaLibrary>();
var plugin = new ServiceCollection();
plugin.AddSingleton(new PluginDeploymentContext(Path.Combine(media.DataDirectory, "plugins", descriptor.Id)));
plugin.AddSingleton<IPluginHostServices>(new PluginHostServices(app.Services, descriptor.Features[0].Id, app.Configuration["ApiKey"]));
module.ConfigureServices(plugin, section);
var pluginServices = new DefaultServiceProviderFactory().CreateServiceProvider(plugin);
var enabled = descriptor.Features.Where(feature => feature.Enabled).Select(feature => feature.Id).ToHashSet();

app.UseStaticFiles(new StaticFileOptions { RequestPath = "/media", FileProvider = new PhysicalFileProvider(media.Root) });
app.Map("/plugins/" + descriptor.Id, branch =>
{
    branch.Use(async (context, next) =>
    {
        await using var scope = pluginServices.CreateAsyncScope();
        context.RequestServices = scope.ServiceProvider;
        await next(context);
    });
    module.ConfigureApplication(branch);
});
app.MapPost("/tools/{name}", async (string name, Dictionary<string, JsonElement> arguments, CancellationToken ct) =>
{
    await using var scope = pluginServices.CreateAsyncScope();
    var tool = scope.ServiceProvider.GetServices<IPluginToolProvider>().Where(provider => enabled.Contains(provider.FeatureId))
        .SelectMany(provider => provider.GetTools()).FirstOrDefault(candidate => candidate.Name == name);
    if (tool is null) return Results.NotFound();
    try { return Results.Text((await tool.InvokeAsync(new(arguments.ToDictionary(pair => pair.Key, pair => (object?)pair.Value)), ct))?.ToString(), "application/json"); }
    catch (ArgumentException exception) { return Results.BadRequest(exception.Message); }
});
app.Run();
return 0;
