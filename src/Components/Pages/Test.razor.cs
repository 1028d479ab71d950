/*
 * A routable page at /Test that requires an authorized user and renders only a level-three
 * heading.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace torveDex.Components.Pages;

[Authorize]
[Route("/Test")]
public class Test : ComponentBase
{
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.AddMarkupContent(0, "<h3>Test</h3>");
    }
}
