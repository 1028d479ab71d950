using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace torveDex.Tests;

/// <summary>
/// Starts the program as Program.cs joins it, over fresh copies of its settings files beside it.
/// </summary>
internal class AppFactory : WebApplicationFactory<Program>
{
    public static string BaseDir => AppContext.BaseDirectory;

    private readonly string _apiFolder;

    /// <param name="apiFolder">When given, the program's HTTP clients reach the Wonde and Helix stand-in serving this folder.</param>
    public AppFactory(string settingsJson = null, string notificationsJson = null, string apiFolder = null)
    {
        _apiFolder = apiFolder;
        File.WriteAllText(Path.Combine(BaseDir, "settings.json"), settingsJson ?? Shipped("src/settings.json"));
        File.WriteAllText(Path.Combine(BaseDir, "notifications.json"), notificationsJson ?? Shipped("src/notifications.json"));
        File.Delete(Path.Combine(BaseDir, "counts.json"));
    }

    /// <summary>A file as it ships in the repository, e.g. "src/settings.json".</summary>
    public static string Shipped(string name)
    {
        var dir = new DirectoryInfo(BaseDir);
        while (!File.Exists(Path.Combine(dir.FullName, name))) dir = dir.Parent;
        return File.ReadAllText(Path.Combine(dir.FullName, name));
    }

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        builder.UseEnvironment("Development");
        if (_apiFolder != null)
        {
            builder.ConfigureServices(services => services.ConfigureHttpClientDefaults(client => client.ConfigurePrimaryHttpMessageHandler(() => new SchoolApis.SchoolApiHandler(_apiFolder))));
        }
    }

    public HttpClient Client() => CreateClient(new WebApplicationFactoryClientOptions { BaseAddress = new Uri("https://localhost"), AllowAutoRedirect = false });

    public T Get<T>() => Services.CreateScope().ServiceProvider.GetRequiredService<T>();
}
