/*
 * Sends the browser to /login as soon as the component initializes, forcing a full page load.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;

namespace torveDex.Components.Shared {
    [Authorize]
    public class RedirectToLogin : ComponentBase {
        [Inject] NavigationManager Navigation { get; set; }

        protected override void OnInitialized() {
            Navigation.NavigateTo("/login", true);
        }
    }
}
