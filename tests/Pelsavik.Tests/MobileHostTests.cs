/*
 * Runs the phone-sync server of a started WebHost over real sockets: HTTPS pairing and sync with a
 * pinned certificate, UDP discovery, stopping, and taken ports. SwitchOnAsync saves MobileEnabled
 * and MobilePort first and then calls ApplySettingsAsync. Saving and then applying is the order
 * these tests use to switch the server on and off. The class is in the "PelsavikData" xUnit
 * collection, so it does not run in parallel with other members of that collection. One test sets
 * the process-wide PELSAVIK_DATA variable.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Pelsavik.Core.Services;
using Pelsavik.Sync;
using Pelsavik.Web;
using Pelsavik.Web.Mobile;

namespace Pelsavik.Tests;

[Collection("PelsavikData")]
public class MobileHostTests
{
    /// <summary>
    /// Also returns the SettingsService, so a test can load, change, save and reapply the settings
    /// later, as the first test does to switch the server off.
    /// </summary>
    private static async Task<(MobileSyncHost Host, SettingsService Settings)> SwitchOnAsync(WebHost web, int port)
    {
        var settings = web.App.Services.GetRequiredService<SettingsService>();
        var s = await settings.LoadAsync();
        s.MobileEnabled = true;
        s.MobilePort = port;
        await settings.SaveAsync(s);
        var host = web.App.Services.GetRequiredService<MobileSyncHost>();
        await host.ApplySettingsAsync();
        return (host, settings);
    }

    [Fact]
    public async Task Phone_pairs_pushes_and_reads_its_snapshot_over_https()
    {
        await using var web = await WebHost.StartAsync();
        var port = WebHost.FreePort();
        var (host, settings) = await SwitchOnAsync(web, port);
        Assert.True(host.IsRunning, host.Error);
        Assert.Equal(port, host.Port);

        // The link text carries the server id, port, code and certificate fingerprint. Parsing it
        // back is what the phone side does here.
        var text = (await host.CreatePairingLinkAsync()).ToString();
        Assert.True(PairingLink.TryParse(text, out var link));
        string? presented = null;
        using var phone = new HttpClient(new HttpClientHandler
        {
            // The phone pins the certificate by the fingerprint from the QR code.
            ServerCertificateCustomValidationCallback = (_, cert, _, _) =>
            {
                // Records the fingerprint the server really presented, so it can be compared with
                // the link. Returning false would fail the TLS handshake.
                presented = cert!.GetCertHashString(HashAlgorithmName.SHA256);
                return presented == link!.Fingerprint;
            },
        }) { BaseAddress = new Uri($"https://127.0.0.1:{link!.Port}") };

        var wrong = await phone.PostAsJsonAsync("/sync/pair", new PairRequest("ZZZZZZZZ", "Pixel", Guid.NewGuid()), SyncProtocol.Json);
        // A wrong code gets 403, and the handshake before it succeeded, which the check of
        // presented below confirms.
        Assert.Equal(HttpStatusCode.Forbidden, wrong.StatusCode);
        Assert.Equal(link.Fingerprint, presented);
        var pair = await phone.PostAsJsonAsync("/sync/pair", new PairRequest(link.Code, "Pixel", Guid.NewGuid()), SyncProtocol.Json);
        var token = (await pair.Content.ReadFromJsonAsync<PairResponse>(SyncProtocol.Json))!.Token;
        // Pairing a second time with the same code is refused with 403, so one successful pairing
        // uses the code up.
        Assert.Equal(HttpStatusCode.Forbidden, (await phone.PostAsJsonAsync("/sync/pair", new PairRequest(link.Code, "Pixel", Guid.NewGuid()), SyncProtocol.Json)).StatusCode);

        // Without a token, and with an unknown bearer token, the snapshot answers 401. Only the
        // token from the pairing response is accepted.
        Assert.Equal(HttpStatusCode.Unauthorized, (await phone.GetAsync("/sync/snapshot")).StatusCode);
        phone.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", "unbekannt");
        Assert.Equal(HttpStatusCode.Unauthorized, (await phone.GetAsync("/sync/snapshot")).StatusCode);
        phone.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
        var snapshot = await phone.GetFromJsonAsync<SyncSnapshot>("/sync/snapshot", SyncProtocol.Json);
        Assert.Equal(link.ServerId, snapshot!.ServerId);

        var now = DateTime.Now;
        var start = new SyncOp { Kind = SyncOpKind.Start, At = now, AtUtc = now.ToUniversalTime(), EntryId = Guid.NewGuid(), ProjectName = "Alpha", ActivityName = "Unterwegs" };
        // A pushed Start op becomes the desktop's current booking. TrackingService then reports
        // the op's project and activity names.
        var push = await phone.PostAsJsonAsync("/sync/push", new PushRequest(SyncProtocol.Version, Guid.Empty, DateTime.UtcNow, [start]), SyncProtocol.Json);
        var result = await push.Content.ReadFromJsonAsync<PushResponse>(SyncProtocol.Json);
        Assert.Equal(OpOutcome.Applied, result!.Results.Single().Outcome);
        var current = await web.App.Services.GetRequiredService<TrackingService>().GetCurrentAsync();
        Assert.Equal(("Alpha", "Unterwegs"), (current!.Project.Name, current.Activity.Name));

        var s = await settings.LoadAsync();
        s.MobileEnabled = false;
        await settings.SaveAsync(s);
        // Once MobileEnabled is saved as false and applied, the server stops and closes its
        // socket. The phone's next request therefore fails with HttpRequestException, not with an
        // HTTP status.
        await host.ApplySettingsAsync();
        Assert.False(host.IsRunning);
        await Assert.ThrowsAsync<HttpRequestException>(() => phone.GetAsync("/sync/snapshot"));
    }

    [Fact]
    public async Task Discovery_is_answered_over_udp_with_the_server_id()
    {
        await using var web = await WebHost.StartAsync();
        var port = WebHost.FreePort();
        var (host, _) = await SwitchOnAsync(web, port);
        var serverId = await web.App.Services.GetRequiredService<MobileSyncService>().GetServerIdAsync();

        // Local port 0 lets the operating system choose the phone's port. The request goes over
        // UDP to the same port number the HTTPS server uses.
        using var phone = new UdpClient(0, AddressFamily.InterNetwork);
        await phone.SendAsync(Encoding.UTF8.GetBytes(SyncProtocol.DiscoverRequest), new IPEndPoint(IPAddress.Loopback, port));
        // The five-second token keeps the receive from hanging if no answer arrives.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(5));
        var answer = await phone.ReceiveAsync(timeout.Token);
        // The answer is the DiscoverResponse text, a space, and the server id in "N" format: 32
        // hex digits without dashes.
        Assert.Equal($"{SyncProtocol.DiscoverResponse} {serverId:N}", Encoding.UTF8.GetString(answer.Buffer));
    }

    [Fact]
    public async Task Tray_start_on_a_taken_web_port_moves_on_and_stop_ends_the_phone_server()
    {
        var folder = Directory.CreateTempSubdirectory("pelsavik-web").FullName;
        // The first host switches the server on and is disposed, leaving the saved setting in
        // folder. The tray start below reads that folder through PELSAVIK_DATA.
        await using (var first = await WebHost.StartAsync(folder)) await SwitchOnAsync(first, WebHost.FreePort());
        Environment.SetEnvironmentVariable("PELSAVIK_DATA", folder);
        // Holds a port open so the first build attempt below cannot bind to it.
        using var taken = new TcpListener(IPAddress.Loopback, 0);
        taken.Start();
        WebApplication? web = null;
        // Program.StartWeb, blocking on the tray's UI thread.
        var tray = new Thread(() =>
        {
            // BlockedUiContext drops every posted callback. If the start waited for a continuation
            // posted back to this thread, it would never finish and the Join below would time out.
            SynchronizationContext.SetSynchronizationContext(new BlockedUiContext());
            // Tries the taken port first, then a free one. An IOException from StartAsync disposes
            // that candidate and moves on to the next port.
            foreach (var port in new[] { ((IPEndPoint)taken.LocalEndpoint).Port, WebHost.FreePort() })
            {
                var candidate = PelsavikWeb.Build(["--applicationName=Pelsavik.Tests"], port);
                try
                {
                    candidate.StartAsync().GetAwaiter().GetResult();
                    web = candidate;
                    return;
                }
                catch (IOException)
                {
                    candidate.DisposeAsync().AsTask().GetAwaiter().GetResult();
                }
            }
        });
        tray.Start();
        Assert.True(tray.Join(TimeSpan.FromSeconds(30)), "Der Start hängt.");
        var host = web!.Services.GetRequiredService<MobileSyncHost>();
        // The phone server is running even though the first web port was taken, switched on from
        // the settings the first host saved.
        Assert.True(host.IsRunning, host.Error);
        // Program.Main stops the Verwaltung once the message loop has ended.
        await web.StopAsync();
        // Stopping the web application also stops the phone server.
        Assert.False(host.IsRunning);
        await web.DisposeAsync();
        // Resets the process-wide variable set above.
        Environment.SetEnvironmentVariable("PELSAVIK_DATA", null);
    }

    [Fact]
    public async Task A_taken_port_leaves_it_not_running_with_the_reason()
    {
        await using var web = await WebHost.StartAsync();
        // Binding on IPAddress.Any occupies the port on every interface, so the phone server
        // cannot take it.
        using var taken = new TcpListener(IPAddress.Any, 0);
        taken.Start();
        var (host, _) = await SwitchOnAsync(web, ((IPEndPoint)taken.LocalEndpoint).Port);
        Assert.False(host.IsRunning);
        // The failure is not thrown: IsRunning stays false and Error holds a message containing
        // "belegt".
        Assert.Contains("belegt", host.Error);
    }
}

/// <summary>The tray's UI thread while it blocks in Program.StartWeb: what is posted to it never runs.</summary>
file sealed class BlockedUiContext : SynchronizationContext
{
    /// <summary>
    /// Discards the callback, so nothing posted to this context ever runs.
    /// </summary>
    public override void Post(SendOrPostCallback d, object? state) { }
}
