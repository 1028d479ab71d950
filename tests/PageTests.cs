/*
 * Renders the configuration pages and dialogs with bUnit, backed by a running app so the
 * components get the program's own services and settings. The constructor builds that app from
 * school settings with staff OUs and attributes added. It copies the app's settings monitor into
 * the bUnit container and falls back to an app scope for everything else. Tests click through the
 * markup, then check the shared in-memory Settings or the titles of dialogs opened through the
 * DialogService, which are collected in _alerts. NoticeTests builds its own context to check that
 * a dismissed notification survives a restart.
 */
using Bunit;
using Radzen;
using torveDex.Components.Dialog;
using torveDex.Components.Layout;
using torveDex.Components.Pages;
using static torveDex.Data.Settings;

namespace torveDex.Tests;

/// <summary>The console pages rendered with the program's own services.</summary>
public class PageTests : IDisposable
{
    /// <summary>
    /// Field initialisers run before the constructor, so the directory store points at a fresh seed
    /// copy before the app is created.
    /// </summary>
    private readonly string _directory = School.NewDirectory();
    private readonly AppFactory _app;
    private readonly BunitContext _ctx = new();
    /// <summary>
    /// Titles of every dialog opened during a test, in order.
    /// </summary>
    private readonly List<string> _alerts = new();

    public PageTests()
    {
        var settings = School.Settings();
        settings.Staff.OUs = new() { new() { Type = "Base", DN = "OU=Staff," + School.Root }, new() { Type = "Teacher", DN = "OU=Staff," + School.Root } };
        settings.Staff.ADAttributes = new() { new() { Attribute = "sAMAccountName", Value = "{staffcode}" } };
        _app = new AppFactory(School.Json(settings));
        // Loose mode answers JS calls that no handler was set up for instead of failing the
        // render.
        _ctx.JSInterop.Mode = JSRuntimeMode.Loose;
        _ctx.Services.AddRadzenComponents();
        // This is the same monitor instance the app holds, so edits made by a page show up in the
        // Settings property below.
        _ctx.Services.AddSingleton(_app.Services.GetRequiredService<IOptionsMonitor<Settings>>());
        // Services not registered on the bUnit container are resolved from one scope of the app.
        _ctx.Services.AddFallbackServiceProvider(_app.Services.CreateScope().ServiceProvider);
        _ctx.Services.GetRequiredService<DialogService>().OnOpen += (title, type, parameters, options) => _alerts.Add(title);
    }

    public void Dispose()
    {
        _ctx.Dispose();
        _app.Dispose();
    }

    /// <summary>
    /// Read afresh on each use, so assertions see whatever the pages changed in memory.
    /// </summary>
    private Settings Settings => _app.Get<IOptionsMonitor<Settings>>().CurrentValue;

    private static void AddException<T>(IRenderedComponent<T> page, string username) where T : Microsoft.AspNetCore.Components.IComponent
    {
        page.FindAll("button").First(b => b.TextContent.Contains("Add Exception")).Click();
        // With a null username the input is left untouched, which is how the empty case is driven.
        if (username != null) page.Find("input[name=ExceptionValue]").Change(username);
        // Clicks the last button whose markup contains "check", the confirm of the row just
        // opened.
        page.FindAll("button").Last(b => b.InnerHtml.Contains("check")).Click();
    }

    [Fact]
    public void Students_renders_its_grids_stores_an_added_row_and_refuses_an_empty_one()
    {
        var page = _ctx.Render<Students>();

        // WaitForAssertion retries until the markup matches or it times out, allowing for grid
        // content that arrives after the first render.
        page.WaitForAssertion(() => Assert.Contains("OU=Year 10," + School.Students, page.Markup));
        Assert.Contains("{firstname} {lastname}", page.Markup);
        Assert.Contains("CN=Year 9," + School.Groups, page.Markup);

        AddException(page, "jbloggs");
        Assert.Equal("jbloggs", Settings.Students.AccountExceptions.Single().Exception);

        // The refused row opens a dialog instead of being stored, so the list still holds one
        // entry.
        AddException(page, null);
        Assert.Equal(new[] { "Empty Account Exception" }, _alerts);
        Assert.Single(Settings.Students.AccountExceptions);
    }

    [Fact]
    public void Staff_renders_its_grids_stores_an_added_row_and_refuses_an_empty_one()
    {
        var page = _ctx.Render<Staff>();

        // "Teacher" is one of the two staff OU types the constructor set.
        page.WaitForAssertion(() => Assert.Contains("Teacher", page.Markup));
        Assert.Contains("{staffcode}", page.Markup);

        AddException(page, "abrown");
        Assert.Equal("abrown", Settings.Staff.AccountExceptions.Single().Exception);

        AddException(page, null);
        Assert.Equal(new[] { "Empty Account Exception" }, _alerts);
        Assert.Single(Settings.Staff.AccountExceptions);
    }

    private static void Click<T>(IRenderedComponent<T> component, string text) where T : Microsoft.AspNetCore.Components.IComponent =>
        component.FindAll("button").First(b => b.TextContent.Contains(text)).Click();

    [Fact]
    public void AddGroupDialog_offers_only_unconfigured_types_and_adds_the_chosen_one()
    {
        // The single configured group is switched to Class, and exactly these five types must then
        // be offered, in this order.
        Settings.Groups[0].Type = "Class";
        var dialog = _ctx.Render<AddGroupDialog>();
        var offered = dialog.FindAll("li.rz-dropdown-item").Select(li => li.TextContent.Trim()).ToList();
        Assert.Equal(new[] { "Tutor Groups", "Department Groups", "Student Groups", "House Groups", "Whanau Groups" }, offered);

        // Picks the first offered type, which the last assertion expects as the new group's
        // friendly name.
        dialog.FindAll("li.rz-dropdown-item").First().Click();
        Click(dialog, "Add");

        Assert.Equal(2, Settings.Groups.Count);
        Assert.Equal(offered[0], Settings.Groups[1].FriendlyName);
    }

    [Fact]
    public void AddCommandDialog_adds_a_named_command_only()
    {
        var dialog = _ctx.Render<AddCommandDialog>();
        // With name and command still empty, nothing may be added.
        Click(dialog, "Add");
        Assert.Empty(Settings.ExternalCommands.Commands);

        dialog.Find("input[name=Name]").Change("Notify");
        dialog.Find("input[name=Command]").Change("/bin/echo");
        Click(dialog, "Add");

        Assert.Equal("/bin/echo", Settings.ExternalCommands.Commands.Single().Command);
    }

    [Fact]
    public void Logs_lists_the_log_files_newest_first_and_shows_the_chosen_one()
    {
        var logs = _app.Get<ISyncLoggingService>().GetLogPath();
        // Clears every log so only the two written here are listed.
        foreach (var old in Directory.GetFiles(logs, "*.log")) File.Delete(old);
        File.WriteAllText(Path.Combine(logs, "older.log"), "first sync");
        // The older file's creation time is moved back one day so the two times differ clearly;
        // the list is expected newest first.
        File.SetCreationTime(Path.Combine(logs, "older.log"), DateTime.Now.AddDays(-1));
        File.WriteAllText(Path.Combine(logs, "newer.log"), "second sync");

        var page = _ctx.Render<Logs>();
        var items = page.FindAll("li[role=option]");
        Assert.Equal(new[] { "newer.log", "older.log" }, items.Select(i => i.TextContent.Trim()));

        // The second item is the older file, whose text must then show in the textarea.
        items[1].Click();
        Assert.Equal("first sync", page.Find("textarea").GetAttribute("value"));
    }

    [Fact]
    public void Sync_time_dialogs_keep_the_times_an_hour_apart_and_at_most_four_extra()
    {
        // The base time is 6:00, so adding one extra time gives 7:00, one hour later.
        Settings.Service.SyncTime = new TimeOnly(6, 0);

        Click(_ctx.Render<SyncTimesDialog>(), "Add Sync Time");
        Assert.Equal(new[] { new TimeOnly(7, 0) }, Settings.Service.AdditionalSyncTimes);

        // The first update keeps 6:00. The next moves the initial time to 6:30, which leaves only
        // 30 minutes before 7:00, so the second update shows the message.
        Click(_ctx.Render<SetSyncTimeDialog>(), "Update Initial Sync Time");
        Settings.Service.SyncTime = new TimeOnly(6, 30);
        var initial = _ctx.Render<SetSyncTimeDialog>();
        Click(initial, "Update Initial Sync Time");
        Assert.Contains("at least 1 hour before the first additional sync time", initial.Markup);

        // With 7:00 already present these make four extra times, so the next add is refused and
        // the count stays at 4.
        Settings.Service.AdditionalSyncTimes.AddRange(new[] { new TimeOnly(8, 0), new TimeOnly(9, 0), new TimeOnly(10, 0) });
        var extra = _ctx.Render<SyncTimesDialog>();
        Click(extra, "Add Sync Time");
        Assert.Contains("maximum of 4 additional sync times", extra.Markup);
        Assert.Equal(4, Settings.Service.AdditionalSyncTimes.Count);
    }

    [Fact]
    public void An_invalid_licence_key_is_refused()
    {
        var dialog = _ctx.Render<ApplyLicenceDialog>();
        dialog.Find("textarea").Change("not-a-licence-key");
        Click(dialog, "Apply");

        // A refused key leaves the licence unlicensed, with an error placeholder as its school
        // name.
        var licence = _ctx.Services.GetRequiredService<AppLicence>();
        Assert.False(licence.IsLicenced);
        Assert.Equal("<Licence Error>", licence.SchoolName);
    }

    [Fact]
    public async Task Export_Settings_downloads_settings_json()
    {
        // The predicate accepts any arguments, so every call to that JS function is recorded.
        var download = _ctx.JSInterop.SetupVoid("downloadFileFromStream", _ => true);
        download.SetVoidResult(); // the browser's download completes, so the page closes settings.json
        var layout = _ctx.Render<MainLayout>();

        // Awaited, so the handler has made its call and closed settings.json before the next test.
        await layout.FindAll("button").First(b => b.TextContent.Contains("Export Settings")).ClickAsync(new());

        // The first argument of the one recorded call is the file name.
        Assert.Equal("settings.json", download.Invocations.Single().Arguments[0]);
    }
}

public class NoticeTests
{
    [Fact]
    public void A_dismissed_notice_stays_dismissed_after_a_restart()
    {
        // One notification message is fed in as the content of the notifications file.
        var notice = """{"Notifications": {"Messages": [{"Version": "3.1.1", "Message": "Audit Mode is on", "Detail": "Check the group types"}]}}""";
        // The block disposes the app before the file it saved is read below.
        using (var app = new AppFactory(notificationsJson: notice))
        {
            using var ctx = new BunitContext();
            ctx.Services.AddRadzenComponents();
            ctx.Services.AddFallbackServiceProvider(app.Services.CreateScope().ServiceProvider);
            var dialog = ctx.Render<NotificationsDialog>();
            Assert.Contains("Audit Mode is on", dialog.Markup);
            dialog.FindAll("button").Single(b => b.TextContent.Contains("Dismiss")).Click();
        }

        // The file written by the dismiss is read back and used to start a second app.
        var saved = File.ReadAllText(Path.Combine(AppFactory.BaseDir, "notifications.json"));
        using var restarted = new AppFactory(notificationsJson: saved);
        // No notification may be returned once the dismissed one is loaded again.
        Assert.Empty(restarted.Services.GetRequiredService<INotificationService>().GetNotifications());
    }
}
