using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;

namespace TalvoBex.App.Components;

// Router über diese App und die gemeinsamen TalvoBex.Ui-Seiten.
public class Routes : ComponentBase
{
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The sequence numbers are fixed constants because Blazor's diffing relies on them, so
        // keep them unique and unchanged.
        builder.OpenComponent<Router>(0);
        builder.AddComponentParameter(1, "AppAssembly", typeof(MauiProgram).Assembly);
        // Without this, the router would not find @page components from TalvoBex.Ui, such as Chat.
        builder.AddComponentParameter(2, "AdditionalAssemblies",
            new[] { typeof(TalvoBex.Ui.Seiten.Chat).Assembly });
        builder.AddAttribute(3, "Found", (RenderFragment<RouteData>)(routeData => inhalt =>
        {
            inhalt.OpenComponent<RouteView>(4);
            inhalt.AddComponentParameter(5, "RouteData", routeData);
            inhalt.CloseComponent();
        }));
        builder.AddAttribute(6, "NotFound", (RenderFragment)(inhalt =>
            inhalt.AddMarkupContent(7, "<p>Seite nicht gefunden.</p>")));
        builder.CloseComponent();
    }
}
