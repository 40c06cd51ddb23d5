using Microsoft.AspNetCore.Components;
using Pelsavik.Core.Licensing;

namespace Pelsavik.Web.Components.Layout;

/// <summary>
/// Rahmen mit Navigation. Ohne Lizenz nach dem Testzeitraum ist die Verwaltung gesperrt: jede
/// Seite außer /lizenz führt zur Lizenzeingabe.
/// </summary>
public partial class MainLayout
{
    [Inject] private LicenseService Licensing { get; set; } = default!;
    [Inject] private NavigationManager Nav { get; set; } = default!;

    private bool _locked;

    protected override void OnParametersSet()
    {
        _locked = !Licensing.GetStatus().FullAccess;
        if (_locked && !Nav.ToBaseRelativePath(Nav.Uri).StartsWith("lizenz", StringComparison.OrdinalIgnoreCase))
            Nav.NavigateTo("/lizenz");
    }
}
