/*
 * Backs a Blazor page for installing the mobile app and pairing phones with the local sync host.
 * On start it loads settings, paired devices, local addresses and the app download URL, and opens
 * the Install tab only when the app package is available and no device is paired yet. Toggling the
 * service or saving a port writes settings, reapplies them to the host and reloads the page state.
 * Switching on with no devices while on the Pair tab immediately creates a pairing link shown as
 * an SVG QR code. Device and host events re-read devices and clear the QR code once no pairing
 * code is current.
 */
using Microsoft.AspNetCore.Components;
using QRCoder;
using Pelsavik.Core.Model;
using Pelsavik.Core.Services;
using Pelsavik.Sync;
using Pelsavik.Web.Mobile;

namespace Pelsavik.Web.Components.Pages;

public partial class Handy : ComponentBase, IDisposable
{
    [Inject] private SettingsService SettingsService { get; set; } = default!;
    [Inject] private MobileSyncService Sync { get; set; } = default!;
    [Inject] private MobileSyncHost Host { get; set; } = default!;

    private AppSettings _settings = new();
    private List<PairedDevice> _devices = [];
    private List<string> _addresses = [];
    private string _downloadUrl = "";
    private PairingLink? _link;
    private string? _qrSvg;
    private string? _error;
    private Tab _tab = Tab.Pair;

    private enum Tab { Install, Pair }

    protected override async Task OnInitializedAsync()
    {
        // Handlers are attached before the first load so changes raised during LoadAsync still
        // refresh the page; Dispose removes both again.
        Sync.DevicesChanged += OnChanged;
        Host.StateChanged += OnChanged;
        await LoadAsync();
        _tab = MobileAppPackage.IsAvailable && _devices.Count == 0 ? Tab.Install : Tab.Pair;
    }

    private async Task LoadAsync()
    {
        _settings = await SettingsService.LoadAsync();
        _devices = await Sync.GetDevicesAsync();
        _addresses = LocalNetwork.GetAddresses();
        _downloadUrl = Host.AppDownloadUrl;
    }

    private static string Qr(string text)
    {
        using var generator = new QRCodeGenerator();
        using var data = generator.CreateQrCode(text, QRCodeGenerator.ECCLevel.M);
        // Draws 4 units per module, black on white, with a quiet zone, sized by viewBox so the SVG
        // scales to its container.
        return new SvgQRCode(data).GetGraphic(4, "#000000", "#ffffff", true, SvgQRCode.SizingMode.ViewBoxAttribute);
    }

    /// <summary>
    /// InvokeAsync moves the refresh onto the renderer's context, since these events may fire from
    /// other threads.
    /// </summary>
    private void OnChanged() => InvokeAsync(async () =>
    {
        _devices = await Sync.GetDevicesAsync();
        if (Sync.CurrentPairingCode is null)
        {
            _link = null;
            _qrSvg = null;
        }
        StateHasChanged();
    });

    private async Task ToggleAsync(ChangeEventArgs e)
    {
        _error = null;
        // Settings are reloaded so only MobileEnabled changes, not an unsaved port edited on the
        // page.
        var settings = await SettingsService.LoadAsync();
        // Any value other than boolean true, including null, turns the service off.
        settings.MobileEnabled = e.Value is true;
        await SettingsService.SaveAsync(settings);
        await Host.ApplySettingsAsync();

        if (!settings.MobileEnabled)
        {
            Sync.CancelPairing();
            _link = null;
        }
        await LoadAsync();

        // Turning the service on and having nothing to connect leads straight
        // to a pairing code; that is the whole point of switching it on.
        if (settings.MobileEnabled && Host.IsRunning && _devices.Count == 0 && _tab == Tab.Pair)
        {
            await NewCodeAsync();
        }
    }

    private async Task SavePortAsync()
    {
        _error = null;
        // For example 80 or 65535 is rejected and nothing is saved, while 1024 and 65534 are
        // accepted.
        if (_settings.MobilePort is < 1024 or > 65534)
        {
            _error = "Bitte einen Port zwischen 1024 und 65534 wählen.";
            return;
        }
        var settings = await SettingsService.LoadAsync();
        settings.MobilePort = _settings.MobilePort;
        await SettingsService.SaveAsync(settings);
        await Host.ApplySettingsAsync();
        _link = null;
        await LoadAsync();
    }

    private async Task NewCodeAsync()
    {
        _error = null;
        _tab = Tab.Pair;
        try
        {
            _link = await Host.CreatePairingLinkAsync();
            _qrSvg = Qr(_link.ToString());
        }
        catch (Exception ex)
        {
            _error = "Der QR-Code konnte nicht erzeugt werden: " + ex.Message;
        }
    }

    private async Task RemoveAsync(Guid id)
    {
        await Sync.RemoveDeviceAsync(id);
        // The list is re-read from the service rather than edited locally.
        _devices = await Sync.GetDevicesAsync();
    }

    public void Dispose()
    {
        Sync.DevicesChanged -= OnChanged;
        Host.StateChanged -= OnChanged;
    }
}
