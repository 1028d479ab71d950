namespace torveDex.Components.Layout;

/// <summary>
/// The Authorize attribute makes this layout require an authenticated user. RadzenComponents is
/// rendered first so dialogs and notifications have a host.
/// </summary>
[Microsoft.AspNetCore.Authorization.Authorize]
public class LoginLayout : Microsoft.AspNetCore.Components.LayoutComponentBase
{
    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        __builder.OpenComponent<Radzen.Blazor.RadzenComponents>(0);
        __builder.CloseComponent();
        __builder.AddMarkupContent(1, "\n\n");
        __builder.OpenComponent<Radzen.Blazor.RadzenLayout>(2);
        // Names the grid areas so the sidebar spans both rows beside the header and body.
        __builder.AddComponentParameter(3, "Style", "grid-template-areas: \'rz-sidebar rz-header\' \'rz-sidebar rz-body\'");
        __builder.AddAttribute(4, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder2) => {
            __builder2.OpenComponent<Radzen.Blazor.RadzenBody>(5);
            __builder2.AddAttribute(6, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
                __builder3.AddContent(7, Body);
            }
            ));
            __builder2.CloseComponent();
        }
        ));
        __builder.CloseComponent();
    }

    protected override void OnInitialized()
    {
    }
}
