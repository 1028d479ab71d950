/*
 * Builds and runs the web host: it loads two required JSON configuration files from the install
 * directory, registers the app's services, authentication and Razor components, and then sets up
 * the HTTP pipeline. If either file is missing, it writes a dated log entry and exits with code 1
 * before any service is registered. Once the host has started, a callback compares the configured
 * version with fixed thresholds. For each threshold the configuration is below, it migrates the
 * settings and adds a notification, in ascending version order.
 */
using torveDex.Components;
using torveDex.Data;
using torveDex.Services;
using Radzen;
using Microsoft.AspNetCore.Components.Server;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Authentication;

internal class Program
{
    private static void Main(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);

        // Get application installation location
        string installPath = AppDomain.CurrentDomain.BaseDirectory;

        // Ensure the installPath ends with a directory separator character
        if (!installPath.EndsWith(Path.DirectorySeparatorChar))
        {
            installPath += Path.DirectorySeparatorChar;
        }

        // Load the base settings and notifications from JSON files
        try
        {
            // Both files must exist, or neither is loaded. With reloadOnChange, edits made on disk
            // while the app runs flow into the configuration and into the options bound from it
            // below.
            if (File.Exists(installPath + @"settings.json") && File.Exists(installPath + @"notifications.json"))
            {
                builder.Configuration.AddJsonFile(installPath + "settings.json", optional: false, reloadOnChange: true);
                builder.Configuration.AddJsonFile(installPath + "notifications.json", optional: false, reloadOnChange: true);
            }
            else
            {
                // Set the log directory and file path
                Directory.CreateDirectory(installPath + "Logs");
                // The file name uses the day-month-year date without leading zeros, so every
                // failed start on the same day appends to one file.
                string logFilePath = Path.Combine(installPath, "Logs", DateTime.Now.ToString("d-M-yyyy") + ".log");
                // Create a StreamWriter with the specified log file path
                using (StreamWriter logFile = new StreamWriter(logFilePath, append: true))
                {
                    // Write log entries
                    logFile.WriteLine($"{DateTime.Now}: [ERROR] One or more configuration files (settings.json, notifications.json) are missing, solvoRia cannot start.");
                }

                // Exit the application with a specific exit code
                Environment.Exit(1);
            }
        }
        catch (Exception ex)
        {
            // Catches failures from the file checks, the configuration loading or the log write
            // itself, so the message goes to the console rather than the log file.
            Console.WriteLine("Error loading configuration files: " + ex.Message);
            Environment.Exit(1);
        }

        // Lets the host run under the Windows Service Control Manager, so that start and stop come
        // from the service.
        builder.Services.AddWindowsService();

        // Controller JSON uses camelCase property names and indented output.
        builder.Services.AddControllers().AddNewtonsoftJson(options =>
        {
            options.SerializerSettings.ContractResolver = new Newtonsoft.Json.Serialization.CamelCasePropertyNamesContractResolver();
            options.SerializerSettings.Formatting = Newtonsoft.Json.Formatting.Indented;
        });
        // Detailed component errors are sent to the browser only in the Development environment.
        builder.Services.AddRazorComponents(options => options.DetailedErrors = builder.Environment.IsDevelopment())
            .AddInteractiveServerComponents();
        // Configuration relating to the solvoRia settings file
        builder.Services.Configure<Settings>(builder.Configuration.GetSection("Config"));
        // Notices shown in the console, from notifications.json
        builder.Services.Configure<Notifications>(builder.Configuration.GetSection("Notifications"));
        // Singletons are shared by all users and by the background scheduler. Scoped services get
        // one instance per request or per interactive circuit. The transient sync processor is
        // created anew each time it is resolved.
        builder.Services.AddSingleton<ISettingsService, SettingsService>();
        builder.Services.AddSingleton<INotificationService, torveDex.Services.NotificationService>();
        builder.Services.AddSingleton<ISyncLoggingService, SyncLoggingService>();
        builder.Services.AddSingleton<ISyncJobMonitor, SyncJobMonitor>();
        builder.Services.AddScoped<IHelixApiService, HelixApiService>();
        builder.Services.AddScoped<IWondeApiService, WondeApiService>();
        builder.Services.AddScoped<KamarService>();
        builder.Services.AddScoped<Utilities>();
        builder.Services.AddScoped<ADUtilities>();
        builder.Services.AddScoped<AppLicence>();
        builder.Services.AddScoped<EmailService>();
        builder.Services.AddScoped<GoogleService>();
        builder.Services.AddScoped<ExternalCommandService>();
        builder.Services.AddTransient<ISyncProcessor, SyncProcessor>();
        // The hosted scheduler starts with the host and runs in the background for the app's
        // lifetime.
        builder.Services.AddHostedService<ScheduleService>();
        builder.Services.AddHttpClient(); // Register the HttpClient service
        builder.Services.AddRadzenComponents();
        // Users who are not signed in, or who are denied access, are sent to /login. The session
        // lasts 8 hours and is renewed by activity. The cookie is sent only over HTTPS, hidden
        // from script, and not sent on cross-site requests.
        builder.Services.AddAuthentication("Cookies")
            .AddCookie(options =>
            {
                options.LoginPath = "/login";
                options.LogoutPath = "/logout";
                options.AccessDeniedPath = "/login";
                options.ExpireTimeSpan = TimeSpan.FromHours(8);
                options.SlidingExpiration = true;
                options.Cookie.Name = "solvoRia";
                options.Cookie.HttpOnly = true;
                options.Cookie.SameSite = SameSiteMode.Strict;
                options.Cookie.SecurePolicy = CookieSecurePolicy.Always;
            });
        builder.Services.AddAuthorization();
        builder.Services.AddCascadingAuthenticationState();
        builder.Services.AddScoped<AuthService>();

        // Requests that send the antiforgery token in a header must use this header name. The
        // X-Frame-Options header is still emitted.
        builder.Services.AddAntiforgery(options =>
        {
            options.HeaderName = "X-CSRF-TOKEN";
            options.SuppressXFrameOptionsHeader = false;
        });

        // Build the web application.
        var app = builder.Build();

        // Configure the HTTP request pipeline.
        if (!app.Environment.IsDevelopment())
        {
            // Outside Development, unhandled errors are re-executed against /Error in a fresh
            // scope, and HSTS is sent.
            app.UseExceptionHandler("/Error", createScopeForErrors: true);
            app.UseHsts();
        }
        app.UseHttpsRedirection();
        app.UseStaticFiles();

        // Buffering the request body lets later code, such as controllers or auth handlers, read
        // it more than once by rewinding it. This must run before the endpoints that read the
        // body.
        app.Use((next) => context => {
            context.Request.EnableBuffering();
            return next(context);
        });

        // Order matters: routing selects the endpoint, authentication sets the user, authorization
        // checks that user against the endpoint, and antiforgery validation must come after these
        // and before the endpoints are mapped.
        app.UseRouting();
        app.UseAuthentication();
        app.UseAuthorization();
        app.UseAntiforgery();

        app.MapControllers();
        app.MapRazorComponents<App>()
            .AddInteractiveServerRenderMode();

        Auth.Setup(app);

        // Runs once after the server has started listening. Only singletons are resolved here,
        // from the root provider, because there is no request scope.
        app.Lifetime.ApplicationStarted.Register(() =>
        {
            Console.WriteLine("solvoRia has started!");

            // Retrieve the configuration and services
            var configuration = app.Services.GetRequiredService<Microsoft.Extensions.Configuration.IConfiguration>();
            var settings = app.Services.GetRequiredService<ISettingsService>();
            var notificationService = app.Services.GetRequiredService<INotificationService>();
            var syncLogService = app.Services.GetRequiredService<ISyncLoggingService>();

            var configVersion = configuration.GetSection("Config:Version").Value;
            // ToString(3) below logs only major.minor.build.
            var assemblyVersion = System.Reflection.Assembly.GetEntryAssembly().GetName().Version;
            // This is the default when Config:Version is absent, empty or unparsable, so a
            // settings file without a version gets every migration below.
            var configuredVersion = new Version(3, 0, 8);
            Console.WriteLine("config version: " + configVersion);

            syncLogService.Log(Level.Info, string.Format("solvoRia {0} service has started successfully.", assemblyVersion.ToString(3)));
            syncLogService.Log(Level.Info, string.Format("solvoRia config version: {0}", configVersion));

            if (!string.IsNullOrEmpty(configVersion))
            {
                try
                {
                    // A parse failure leaves the 3.0.8 default in place. For example, a malformed
                    // value leads to both migrations running.
                    configuredVersion = Version.Parse(configVersion);
                    Console.WriteLine("parsed version: " + configuredVersion.ToString());
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Error parsing version: " + ex.Message);
                }
            }
            Console.WriteLine("final version: " + configuredVersion.ToString());
            // Check if the configured version is less than 3.0.9
            var versionToCheck = new Version(3, 0, 9);
            // Example: a configured version of 3.0.5 is below 3.0.9 and 3.1.1, so both blocks run
            // in this order. A configured 3.1.0 skips this block and runs only the next.
            if (configuredVersion < versionToCheck)
            {
                // Update settings
                settings.UpdateSettings(versionToCheck);

                // Create a notification
                notificationService.AddNotification("3.0.9", "solvoRia has been put into Audit Mode. Please check the Students and Staff AD Groups configuration; that the 'Group Type' and 'AD Group Distinguished Name' entries match what you expect.", "Version 3.0.9 adds 'Year 0' to the Group Types changing the index of the Group Type list. Upon first startup of this version these indexes get updated and need to be checked. A backup of your settings.json file prior to this should be located in the application directory.");
            }

            // Check if the configured version is less than 3.1.1
            var versionToCheck2 = new Version(3, 1, 1);
            // This check is independent of the one above, so one startup can apply both
            // migrations. Each one passes its own target version to UpdateSettings.
            if (configuredVersion < versionToCheck2)
            {
                // Update settings
                settings.UpdateSettings(versionToCheck2);

                // Create a notification
                notificationService.AddNotification("3.1.1", "solvoRia has been put into Audit Mode. Please check the Students and Staff AD Groups configuration; if you have any Group Type entries of 'New User', check these entries match what you expect.", "Version 3.1.1 adds 'Exception Wildcard' to the Group Types changing the index of the Group Type 'New User'. Upon first startup of this version, these indexes get updated and need to be checked. A backup of your settings.json file prior to this should be located in the application directory.");
            }
        });

        // Blocks until the host shuts down.
        app.Run();
    }
}
