using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Pelsavik.Core;
using Pelsavik.Core.Services;
using Pelsavik.Sync;

namespace Pelsavik.Web.Mobile;

/// <summary>
/// Der Server für gekoppelte Handys: solange <see cref="AppSettings.MobileEnabled"/>, auf allen
/// Netzwerkkarten am <see cref="AppSettings.MobilePort"/>, per HTTPS mit einem selbst
/// ausgestellten Zertifikat, das die Handys am SHA-256-Fingerabdruck wiedererkennen. Auf
/// demselben Port antwortet er per UDP auf die Suche der Handys.
/// </summary>
/// <remarks>
/// Aufrufe (JSON nach <see cref="SyncProtocol.Json"/>): <c>POST /sync/pair</c> tauscht den
/// angezeigten Code gegen ein Token; <c>GET /sync/snapshot</c> und <c>POST /sync/push</c>
/// verlangen dieses Token als <c>Authorization: Bearer …</c>.
/// </remarks>
public sealed class MobileSyncHost(MobileSyncService sync, SettingsService settings, ILogger<MobileSyncHost> log)
    : IHostedService, IAsyncDisposable
{
    private readonly SemaphoreSlim _gate = new(1, 1);
    private WebApplication? _web;
    private UdpClient? _udp;
    private X509Certificate2? _certificate;

    public bool IsRunning => _web is not null;
    public int Port { get; private set; }
    /// <summary>Warum der Server nicht läuft, obwohl er eingeschaltet ist.</summary>
    public string? Error { get; private set; }

    /// <summary>Die Download-Adresse der App liegt auf dem Port nach dem Abgleich.</summary>
    public string AppDownloadUrl =>
        $"http://{LocalNetwork.GetAddresses().FirstOrDefault() ?? Environment.MachineName}:{Port + 1}/";

    public event Action? StateChanged;

    // The tray starts, stops and disposes the Verwaltung while blocking its UI thread. On the thread
    // pool no await, ours or the inner host's, waits to resume on that thread.
    public Task StartAsync(CancellationToken cancellationToken) => Task.Run(ApplySettingsAsync);

    public Task StopAsync(CancellationToken cancellationToken) => Task.Run(StopServerAsync);

    public ValueTask DisposeAsync() => new(Task.Run(StopServerAsync));

    /// <summary>Startet, stoppt oder verlegt den Server nach den gespeicherten Einstellungen.</summary>
    public async Task ApplySettingsAsync()
    {
        var s = await settings.LoadAsync();
        await _gate.WaitAsync();
        try
        {
            if (IsRunning && s.MobileEnabled && Port == s.MobilePort) return;
            await StopCoreAsync();
            Error = null;
            Port = s.MobilePort;
            if (s.MobileEnabled) await StartCoreAsync(s.MobilePort);
        }
        finally
        {
            _gate.Release();
        }
        StateChanged?.Invoke();
    }

    /// <summary>Ein neuer Code mit allem, was das Handy zum Koppeln braucht (als QR-Code).</summary>
    public async Task<PairingLink> CreatePairingLinkAsync()
    {
        var code = sync.CreatePairingCode();
        var hosts = LocalNetwork.GetAddresses();
        // Without a LAN address the phone can still try the PC's name.
        if (hosts.Count == 0) hosts.Add(Environment.MachineName);
        return new PairingLink(await sync.GetServerIdAsync(), sync.ServerName, hosts, Port, code.Code,
            Certificate().GetCertHashString(HashAlgorithmName.SHA256));
    }

    private async Task StopServerAsync()
    {
        await _gate.WaitAsync();
        try { await StopCoreAsync(); }
        finally { _gate.Release(); }
    }

    private async Task StartCoreAsync(int port)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Any, port, l =>
        {
            l.Protocols = HttpProtocols.Http1AndHttp2;
            l.UseHttps(Certificate());
        }));
        var web = builder.Build();
        MapCalls(web);
        try
        {
            await web.StartAsync();
            var udp = new UdpClient(new IPEndPoint(IPAddress.Any, port));
            Udp.IgnoreConnectionReset(udp);
            _udp = udp;
            _ = AnswerDiscoveryAsync(udp);
            _web = web;
        }
        catch (Exception ex) when (ex is IOException or SocketException)
        {
            await web.DisposeAsync();
            Error = $"Port {port} ist belegt oder nicht verfügbar ({ex.Message}).";
            log.LogWarning(ex, "Mobile sync server could not start on port {Port}", port);
        }
    }

    private async Task StopCoreAsync()
    {
        _udp?.Dispose();
        _udp = null;
        if (_web is { } web)
        {
            _web = null;
            await web.StopAsync();
            await web.DisposeAsync();
        }
    }

    private void MapCalls(WebApplication web)
    {
        web.MapPost("/sync/pair", async (HttpContext http) =>
        {
            var request = await ReadAsync<PairRequest>(http);
            if (request is null) return Results.BadRequest();
            var response = await sync.PairAsync(request);
            return response is null
                ? Results.Problem("Der Code ist falsch oder abgelaufen.", statusCode: StatusCodes.Status403Forbidden)
                : Results.Json(response, SyncProtocol.Json);
        });
        web.MapGet("/sync/snapshot", async (HttpContext http) =>
            await AuthenticateAsync(http) is null
                ? Results.Unauthorized()
                : Results.Json(await sync.GetSnapshotAsync(), SyncProtocol.Json));
        web.MapPost("/sync/push", async (HttpContext http) =>
        {
            if (await AuthenticateAsync(http) is not { } device) return Results.Unauthorized();
            var request = await ReadAsync<PushRequest>(http);
            if (request?.Ops is null) return Results.BadRequest();
            return Results.Json(await sync.PushAsync(device, request), SyncProtocol.Json);
        });
    }

    private Task<Core.Model.PairedDevice?> AuthenticateAsync(HttpContext http)
    {
        var header = http.Request.Headers.Authorization.ToString();
        return header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)
            ? sync.AuthenticateAsync(header["Bearer ".Length..].Trim())
            : Task.FromResult<Core.Model.PairedDevice?>(null);
    }

    private static async Task<T?> ReadAsync<T>(HttpContext http) where T : class
    {
        try { return await JsonSerializer.DeserializeAsync<T>(http.Request.Body, SyncProtocol.Json); }
        catch (JsonException) { return null; }
    }

    /// <summary>A phone that lost the PC's address asks the network; the answer carries this server's id.</summary>
    private async Task AnswerDiscoveryAsync(UdpClient udp)
    {
        try
        {
            while (true)
            {
                var request = await udp.ReceiveAsync();
                if (Encoding.UTF8.GetString(request.Buffer).Trim() != SyncProtocol.DiscoverRequest) continue;
                var answer = Encoding.UTF8.GetBytes($"{SyncProtocol.DiscoverResponse} {await sync.GetServerIdAsync():N}");
                await udp.SendAsync(answer, request.RemoteEndPoint);
            }
        }
        catch (ObjectDisposedException) { }
        catch (SocketException) { }
    }

    /// <summary>Made once and kept in the data folder, so the fingerprint the phones pinned stays valid.</summary>
    private X509Certificate2 Certificate()
    {
        if (_certificate is not null) return _certificate;
        var file = Path.Combine(PelsavikPaths.DataDirectory, "mobile-sync.pfx");
        if (!File.Exists(file))
        {
            using var key = RSA.Create(2048);
            var request = new CertificateRequest("CN=Pelsavik " + Environment.MachineName, key,
                HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            var names = new SubjectAlternativeNameBuilder();
            names.AddDnsName(Environment.MachineName);
            request.CertificateExtensions.Add(names.Build());
            using var created = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(20));
            File.WriteAllBytes(file, created.Export(X509ContentType.Pfx));
        }
        return _certificate = X509CertificateLoader.LoadPkcs12FromFile(file, null);
    }
}
