using Bunit;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;

namespace Pelsavik.Tests;

/// <summary>
/// Renders the Verwaltung's pages with the real Core services on a new database; the clock
/// stands at the real now, as the pages read today's date from the system.
/// </summary>
public sealed class PageHost : IAsyncDisposable
{
    public TestHost Core { get; }
    public BunitContext Bunit { get; } = new();

    private PageHost(TestHost core)
    {
        Core = core;
        Bunit.Services.AddFallbackServiceProvider(core.Services);
        Bunit.JSInterop.Mode = JSRuntimeMode.Loose;
    }

    public static async Task<PageHost> StartAsync() => new(await TestHost.StartAsync(DateTime.Now));

    public T Get<T>() where T : notnull => Core.Get<T>();

    /// <summary>Renders a page at an address, so it reads its query as in the browser.</summary>
    public IRenderedComponent<T> Render<T>(string address = "/") where T : IComponent
    {
        Bunit.Services.GetRequiredService<NavigationManager>().NavigateTo(address);
        return Bunit.Render<T>();
    }

    public async ValueTask DisposeAsync()
    {
        await Bunit.DisposeAsync();
        await Core.DisposeAsync();
    }
}
