/*
 * Login page open to anonymous users, which records the assembly version at initialization and
 * focuses the username box after the first render.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Options;
using Radzen.Blazor;
using torveDex.Components.Layout;
using torveDex.Data;

namespace torveDex.Components.Pages;


[Authorize]
[AllowAnonymous]
[Layout(typeof(LoginLayout))]
[Route("/login")]
public partial class Login : ComponentBase
{
    [Inject]
    private NavigationManager NavigationManager { get; set; } = default!;

    [Inject]
    private IOptionsMonitor<Settings> _settings { get; set; } = default!;

    private RadzenTextBox? username;
    private string version = string.Empty;

    protected override void OnInitialized()
        => version = this.GetType().Assembly.GetName().Version.ToString(3);

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        await base.OnAfterRenderAsync(firstRender);
        // The reference exists only after rendering, and focusing only on the first render avoids
        // stealing focus on later renders.
        if (firstRender && username != null)
        {
            await username.FocusAsync();
        }
    }
}
