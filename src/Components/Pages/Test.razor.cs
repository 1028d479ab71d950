using System.ComponentModel.DataAnnotations;

namespace torveDex.Components.Pages;

/// <summary>
/// Placeholder page that requires an authenticated user.
/// </summary>
[Microsoft.AspNetCore.Authorization.Authorize]
[Microsoft.AspNetCore.Components.Route("/Test")]
public class Test : Microsoft.AspNetCore.Components.ComponentBase
{
    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        __builder.AddMarkupContent(0, "<h3>Test</h3>");
    }
}
