/*
 * Checks a posted username and password against credentials stored in settings, passing each
 * stored value through Utilities.DecryptString first. On a match it signs the user in with a
 * cookie that carries a single name claim. The browser is redirected to the root page either way.
 */
using System;
using System.Collections.Generic;
using System.Security.Claims;
using System.Threading.Tasks;

using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Options;

using torveDex.Data;

namespace torveDex.Services
{
    /// <summary>
    /// Authentication Service
    /// </summary>
    public class AuthService
    {
        private IOptionsMonitor<Settings> _settings;
        private Utilities _Utilities;

        /// <summary>
        /// Authentication Service Constructor
        /// </summary>
        /// <param name="settings"></param>
        public AuthService(IOptionsMonitor<Settings> settings, Utilities utilities)
        {
            _settings = settings;
            _Utilities = utilities;
        }

        /// <summary>
        /// Authenticate Method
        /// </summary>
        /// <param name="context"></param>
        /// <returns> Task </returns>
        public async Task Authenticate(HttpContext context)
        {
            // A missing form field becomes an empty string; reading Form requires a form content
            // type and throws otherwise.
            string webuser = context.Request.Form["username"].ToString();
            string webpass = context.Request.Form["password"].ToString();

            string strWebUser = _Utilities.DecryptString(_settings.CurrentValue.Service.WebUser);
            string strWebPass = _Utilities.DecryptString(_settings.CurrentValue.Service.WebPass);

            // Both comparisons are ordinal and case-sensitive, and a user is signed in only when
            // both pairs match.
            if (webuser == strWebUser && webpass == strWebPass)
            {
                var claims = new List<Claim>
                {
                    new Claim(ClaimTypes.Name, webuser)
                };

                var identity = new ClaimsIdentity(claims, CookieAuthenticationDefaults.AuthenticationScheme);

                var principal = new ClaimsPrincipal(identity);

                // IsPersistent false gives a session cookie that ends when the browser closes.
                await context.SignInAsync(principal, new AuthenticationProperties
                {
                    IsPersistent = false,
                });

                context.Response.Redirect("/");
            }
            context.Response.Redirect("/");
        }
    }
}
