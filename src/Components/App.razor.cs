/*
 * Requires authorization for the root component and picks its render mode per request: static
 * rendering under /login, interactive server rendering elsewhere.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Http;

namespace torveDex.Components;

[Authorize]
public partial class App
{
    [CascadingParameter] private HttpContext? HttpContext { get; set; }
    /// <summary>
    /// A null HttpContext makes the comparison false and yields InteractiveServer; segment matching
    /// counts /login/reset but not /loginpage.
    /// </summary>
    private IComponentRenderMode? RenderModeForPage => 
        HttpContext?.Request.Path.StartsWithSegments("/login") == true ? null : 
        RenderMode.InteractiveServer;
}
