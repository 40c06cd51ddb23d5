using Pelsavik.Core;
using Pelsavik.Web.Components;
using Pelsavik.Web.Mobile;

namespace Pelsavik.Web;

/// <summary>Die Verwaltung als Web-Anwendung im Prozess des Trays.</summary>
public static class PelsavikWeb
{
    /// <summary>
    /// Baut die Verwaltung auf <paramref name="port"/>, nur an 127.0.0.1: sie ist für den Browser
    /// auf diesem PC. Gestartet wird sie vom Aufrufer (StartAsync oder Run).
    /// </summary>
    public static WebApplication Build(string[] args, int port)
    {
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions
        {
            Args = args,
            // The static web assets are listed next to the program, wherever it is started from.
            ContentRootPath = AppContext.BaseDirectory,
        });
        builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
        // Only Development picks up the build output's static web assets by itself, and the tray and
        // the example run from that output in Production. Published, there is no list to pick up.
        builder.WebHost.UseStaticWebAssets();

        builder.Services.AddPelsavikCore();
        builder.Services.AddRazorComponents().AddInteractiveServerComponents();
        // The phone-sync server starts and stops with the Verwaltung.
        builder.Services.AddSingleton<MobileSyncHost>();
        builder.Services.AddHostedService(sp => sp.GetRequiredService<MobileSyncHost>());

        var app = builder.Build();
        app.UseExceptionHandler("/Error", createScopeForErrors: true);
        app.UseStatusCodePagesWithReExecute("/not-found", createScopeForStatusCodePages: true);
        app.UseAntiforgery();
        app.MapStaticAssets();
        app.MapRazorComponents<App>().AddInteractiveServerRenderMode();
        app.MapPelsavikApi();
        return app;
    }
}
