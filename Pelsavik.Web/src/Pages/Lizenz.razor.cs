/*
 * License page logic that shows the current license status, activates a key the user entered, and
 * removes the license, fetching the status again after each action.
 */
using Microsoft.AspNetCore.Components;
using Pelsavik.Core.Licensing;
using Pelsavik.Web.Components.Shared;

namespace Pelsavik.Web.Components.Pages;

public partial class Lizenz
{
    [Inject] private LicenseService Licensing { get; set; } = null!;

    private LicenseStatus? _status;
    private string? _key;
    private string? _error;
    private string? _ok;
    private bool _confirmRemove;

    /// <summary>
    /// Uses the singular form for exactly one day: 1 gives "1 Tag" and 3 gives "3 Tage".
    /// </summary>
    private string DaysText => _status!.DaysLeft == 1 ? "1 Tag" : $"{_status.DaysLeft} Tage";

    protected override async Task OnInitializedAsync()
        => _status = await Licensing.GetStatusAsync();

    private async Task ActivateAsync()
    {
        _error = _ok = null;
        try
        {
            var license = await Licensing.ActivateAsync(_key ?? "");
            _ok = $"Vielen Dank! Pelsavik ist jetzt für {license.Name} lizenziert.";
            _key = null;
        }
        catch (ArgumentException ex) { _error = ex.Message; }
        // The status is fetched again whether activation succeeded or failed, and on failure the
        // entered key is kept.
        _status = await Licensing.GetStatusAsync();
    }

    private async Task RemoveAsync()
    {
        _error = _ok = null;
        _confirmRemove = false;
        await Licensing.RemoveAsync();
        _status = await Licensing.GetStatusAsync();
    }
}
