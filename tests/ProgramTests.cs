/*
 * Starts the whole program through AppFactory and checks start-up behaviour: shipped files,
 * migration of older settings, form login and saving settings. The migration and save tests read
 * back the files the app writes in AppFactory.BaseDir. The login and save tests build or reuse
 * settings JSON of their own to start from.
 */
using System.Net;
using System.Text.Json;

namespace torveDex.Tests;

public class ProgramTests
{
    [Fact]
    public async Task Starts_with_the_shipped_files_and_serves_the_login_page()
    {
        using var app = new AppFactory();
        var page = await app.Client().GetAsync("/login");

        Assert.Equal(HttpStatusCode.OK, page.StatusCode);
        Assert.Contains("Sign In", await page.Content.ReadAsStringAsync());
        // After starting from the shipped files, the running settings carry version 3.1.2.
        Assert.Equal(new Version(3, 1, 2), app.Get<IOptionsMonitor<Settings>>().CurrentValue.Version);
    }

    [Fact]
    public void Settings_of_version_3_0_5_run_both_migrations()
    {
        // Old backups are removed so the NotEmpty check below proves a new one was written.
        foreach (var old in Directory.GetFiles(AppFactory.BaseDir, "settings_backup_*.json")) File.Delete(old);
        var settings = """
            {"Config": {"Version": "3.0.5", "Service": {"AuditMode": false},
              "Students": {"ADGroups": {"Groups": [{"Type": 1, "Dn": "CN=Common"}, {"Type": 2, "Dn": "CN=Year1"}, {"Type": 19, "Dn": "CN=New"}]}},
              "Staff": {"ADGroups": {"Groups": [{"Type": 5, "Dn": "CN=Staff"}]}}}}
            """;
        using var app = new AppFactory(settings);
        // Reading Services forces the app to start, so the migrated files exist before they are
        // read below.
        _ = app.Services;

        var config = JsonDocument.Parse(File.ReadAllText(Path.Combine(AppFactory.BaseDir, "settings.json"))).RootElement.GetProperty("Config");
        var studentTypes = config.GetProperty("Students").GetProperty("ADGroups").GetProperty("Groups").EnumerateArray().Select(g => g.GetProperty("Type").GetInt32());
        // Expected mapping of the stored student group types: 1 stays 1, 2 becomes 3 and 19
        // becomes 21. Below, the staff type 5 becomes 6.
        Assert.Equal(new[] { 1, 3, 21 }, studentTypes);
        Assert.Equal(6, config.GetProperty("Staff").GetProperty("ADGroups").GetProperty("Groups")[0].GetProperty("Type").GetInt32());
        // AuditMode was false in the old file and must be true after migration.
        Assert.True(config.GetProperty("Service").GetProperty("AuditMode").GetBoolean());
        Assert.NotEmpty(Directory.GetFiles(AppFactory.BaseDir, "settings_backup_*.json"));

        var notices = JsonDocument.Parse(File.ReadAllText(Path.Combine(AppFactory.BaseDir, "notifications.json"))).RootElement.GetProperty("Notifications").GetProperty("Messages");
        // Two notification messages, in this order, are expected after migrating from 3.0.5.
        Assert.Equal(new[] { "3.0.9", "3.1.1" }, notices.EnumerateArray().Select(n => n.GetProperty("Version").GetString()));
    }

    [Fact]
    public async Task Login_signs_in_with_the_stored_credentials_only()
    {
        var utilities = new Utilities(null, null);
        // The web login is stored encrypted with the same Utilities encryption that
        // School.Settings uses.
        using var app = new AppFactory(JsonSerializer.Serialize(new { Config = new { Version = "3.1.2", Service = new { WebUser = utilities.EncryptString("admin"), WebPass = utilities.EncryptString("secret") } } }));
        var client = app.Client();

        var wrong = await client.PostAsync("/authenticate", new FormUrlEncodedContent(new Dictionary<string, string> { ["Username"] = "admin", ["Password"] = "wrong" }));
        // A wrong password sets no cookie, and the root page then answers with a Location pointing
        // at the login page.
        Assert.False(wrong.Headers.Contains("Set-Cookie"));
        Assert.StartsWith("/login", (await client.GetAsync("/")).Headers.Location.PathAndQuery);

        var right = await client.PostAsync("/authenticate", new FormUrlEncodedContent(new Dictionary<string, string> { ["Username"] = "admin", ["Password"] = "secret" }));
        // Keeps only the name=value part before the first semicolon, the part a browser sends
        // back.
        var cookie = right.Headers.GetValues("Set-Cookie").Single().Split(';')[0];
        var request = new HttpRequestMessage(HttpMethod.Get, "/");
        request.Headers.Add("Cookie", cookie);
        var general = await client.SendAsync(request);
        Assert.Equal(HttpStatusCode.OK, general.StatusCode);
        Assert.Contains("solvoRia Configuration", await general.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task A_saved_settings_change_is_read_back_by_a_fresh_start()
    {
        using (var app = new AppFactory())
        {
            // Changed in memory on the monitor's current value, then written out by the settings
            // service.
            app.Get<IOptionsMonitor<Settings>>().CurrentValue.Service.KeepLogDataDays = 12;
            await app.Get<ISettingsService>().UpdateSettingsAsync();
        }

        var saved = File.ReadAllText(Path.Combine(AppFactory.BaseDir, "settings.json"));
        // A new app built from the written file must read the same value.
        using var restarted = new AppFactory(saved);
        Assert.Equal(12, restarted.Get<IOptionsMonitor<Settings>>().CurrentValue.Service.KeepLogDataDays);
    }
}
