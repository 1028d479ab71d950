/*
 * Registers the login and logout endpoints: a form post handled by AuthService, and a cookie
 * sign-out that redirects to the root page.
 */
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;

namespace torveDex.Services
{
    public static class Auth
    {
        public static void Setup(this IEndpointRouteBuilder route)
        {
            // AuthService is resolved from dependency injection for each request.
            route.MapPost("/authenticate",
            async (HttpContext context, AuthService service) =>
            {
                await service.Authenticate(context);
            });

            route.MapGet("/logout", async context =>
            {
                await context.SignOutAsync(CookieAuthenticationDefaults.AuthenticationScheme);
                context.Response.Redirect("/");
            });
        }
    }
}
