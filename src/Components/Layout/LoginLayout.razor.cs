/*
 * Renders the signed-in layout in code: a RadzenComponents host first, then a RadzenLayout whose
 * only child is a RadzenBody holding the routed page's Body.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Radzen.Blazor;

namespace torveDex.Components.Layout;

[Authorize]
public class LoginLayout : LayoutComponentBase
{
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<RadzenComponents>(0);
        builder.CloseComponent();
        builder.AddMarkupContent(1, "\n\n");
        builder.OpenComponent<RadzenLayout>(2);
        // The grid areas put a sidebar column beside header and body rows, but only the body area
        // gets content here.
        builder.AddComponentParameter(3, "Style", "grid-template-areas: 'rz-sidebar rz-header' 'rz-sidebar rz-body'");
        builder.AddAttribute(4, "ChildContent", (RenderFragment)((layout) => {
            layout.OpenComponent<RadzenBody>(5);
            layout.AddAttribute(6, "ChildContent", (RenderFragment)((body) => {
                body.AddContent(7, Body);
            }
            ));
            layout.CloseComponent();
        }
        ));
        builder.CloseComponent();
    }

    protected override void OnInitialized()
    {
    }
}
