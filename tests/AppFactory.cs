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

    public AppFactory(string settingsJson = null, string notificationsJson = null)
    {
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
    }

    public HttpClient Client() => CreateClient(new WebApplicationFactoryClientOptions { BaseAddress = new Uri("https://localhost"), AllowAutoRedirect = false });

    public T Get<T>() => Services.CreateScope().ServiceProvider.GetRequiredService<T>();
}
