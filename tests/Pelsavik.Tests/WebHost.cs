using System.Net;
using System.Net.Sockets;
using Microsoft.AspNetCore.Builder;
using Microsoft.Data.Sqlite;
using Pelsavik.Core;
using Pelsavik.Web;

namespace Pelsavik.Tests;

/// <summary>
/// The Verwaltung as the program starts it, through PelsavikWeb.Build on a free loopback port,
/// with PELSAVIK_DATA pointing at a temporary folder. Tests that set PELSAVIK_DATA share one
/// collection, so they never run at the same time.
/// </summary>
public sealed class WebHost : IAsyncDisposable
{
    public string Folder { get; }
    public WebApplication App { get; }
    public HttpClient Http { get; }

    private WebHost(string folder, WebApplication app)
    {
        Folder = folder;
        App = app;
        Http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { BaseAddress = new Uri(app.Urls.First()) };
    }

    public static async Task<WebHost> StartAsync(string? folder = null)
    {
        folder ??= Directory.CreateTempSubdirectory("pelsavik-web").FullName;
        Environment.SetEnvironmentVariable("PELSAVIK_DATA", folder);
        // The test process is "testhost"; the static assets are listed under this assembly's name.
        var app = PelsavikWeb.Build(["--applicationName=Pelsavik.Tests"], FreePort());
        await app.Services.InitializePelsavikAsync();
        await app.StartAsync();
        return new WebHost(folder, app);
    }

    public static int FreePort()
    {
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }

    public async ValueTask DisposeAsync()
    {
        Http.Dispose();
        await App.StopAsync();
        await App.DisposeAsync();
        // Only this host's pool: closing another test's last connection checkpoints its database
        // and can make a backup running there meet a lock.
        SqliteConnection.ClearPool(new SqliteConnection($"Data Source={PelsavikPaths.DatabaseFile}"));
        Environment.SetEnvironmentVariable("PELSAVIK_DATA", null);
    }
}

[CollectionDefinition("PelsavikData", DisableParallelization = true)]
public class PelsavikDataCollection;
