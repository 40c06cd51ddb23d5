using Microsoft.AspNetCore.Components;
using Pelsavik.Core.Services;

namespace Pelsavik.Web.Components.Shared;

/// <summary>Kurzer Hinweis für den Anfang auf der Übersicht, dauerhaft ausblendbar.</summary>
public partial class FirstSteps : ComponentBase
{
    [Inject] private SettingsService Settings { get; set; } = default!;

    private AppSettings? _settings;

    protected override async Task OnInitializedAsync() => _settings = await Settings.LoadAsync();

    private async Task HideAsync()
    {
        // Loaded afresh so settings saved elsewhere in the meantime are not overwritten.
        var settings = await Settings.LoadAsync();
        settings.FirstStepsHidden = true;
        await Settings.SaveAsync(settings);
        _settings = settings;
    }
}
