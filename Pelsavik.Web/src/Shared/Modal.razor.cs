/*
 * Parameters for a dialog whose visibility the caller owns; closing only reports false through
 * OpenChanged.
 */
using Microsoft.AspNetCore.Components;

namespace Pelsavik.Web.Components.Shared;

/// <summary>Dialog über der Seite; der Aufrufer steuert ihn über Open/OpenChanged.</summary>
public partial class Modal : ComponentBase
{
    [Parameter] public bool Open { get; set; }
    [Parameter] public EventCallback<bool> OpenChanged { get; set; }
    [Parameter] public string? Title { get; set; }
    [Parameter] public RenderFragment? ChildContent { get; set; }
    [Parameter] public RenderFragment? Footer { get; set; }

    /// <summary>
    /// Open is left unchanged here; the caller has to set it to false in response.
    /// </summary>
    private Task CloseAsync() => OpenChanged.InvokeAsync(false);
}
