/*
 * A static error page at /Error that sets the browser title and shows a German message asking the
 * user to reload, or to restart Pelsavik from the tray if the error persists.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Pelsavik.Web.Components.Pages;

[Route("/Error")]
public class Error : ComponentBase {
    protected override void BuildRenderTree(RenderTreeBuilder builder) {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, "Fehler · Pelsavik")));
        builder.CloseComponent();

        builder.AddMarkupContent(4, "<div class=\"page-head\"><h1>Ein Fehler ist aufgetreten</h1></div>");
        builder.AddMarkupContent(5, "<p class=\"muted\">Bitte die Seite neu laden. Bleibt der Fehler, hilft ein Neustart von Pelsavik im Tray.</p>");
    }
}
