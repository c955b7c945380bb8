/*
 * Tests SettingsStore directly on a temporary folder, without the host. A read before any save
 * gives an empty revision with the default settings. Each save must carry the current revision,
 * and a save that is refused leaves the stored settings as they were.
 */
using AiProductImage.Server;
using TG.Agent.Plugins;

namespace AiProductImage.Server.Tests;

/// <summary>The settings rules, on a temporary folder.</summary>
public sealed class SettingsStoreTests : IDisposable
{
    private readonly string folder = Directory.CreateTempSubdirectory().FullName;
    private readonly SettingsStore store;

    public SettingsStoreTests() => store = new(new PluginDeploymentContext(folder));

    public void Dispose()
    {
        store.Dispose();
        Directory.Delete(folder, true);
    }

    [Fact]
    public async Task DefaultsUntilASaveThenTheSavedRevision()
    {
        Assert.Equal(new ConfigurationRequest("", new PluginSettings()), await store.ReadAsync(default));
        var saved = await store.SaveAsync(new("", new PluginSettings(Message: "明亮简洁")), default);
        Assert.NotEqual("", saved.Revision);
        Assert.Equal(saved, await store.ReadAsync(default));
    }

    [Fact]
    public async Task StaleRevisionAndInvalidSettingsAreRefused()
    {
        var saved = await store.SaveAsync(new("", new PluginSettings()), default);
        // After the first save, revision "" is stale, so a second save with it must throw
        // InvalidOperationException.
        await Assert.ThrowsAsync<InvalidOperationException>(() => store.SaveAsync(new("", new PluginSettings()), default));
        // Even with the current revision, invalid settings (a call key starting with a digit, or a
        // blank message) must throw ArgumentException.
        await Assert.ThrowsAsync<ArgumentException>(() => store.SaveAsync(new(saved.Revision, new PluginSettings(CallKey: "1-call")), default));
        await Assert.ThrowsAsync<ArgumentException>(() => store.SaveAsync(new(saved.Revision, new PluginSettings(Message: " ")), default));
        // None of the refused saves changed what is stored.
        Assert.Equal(saved, await store.ReadAsync(default));
    }
}
