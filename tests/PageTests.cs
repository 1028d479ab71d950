using Bunit;
using Radzen;
using torveDex.Components.Pages;
using static torveDex.Data.Settings;

namespace torveDex.Tests;

/// <summary>The console pages rendered with the program's own services.</summary>
public class PageTests : IDisposable
{
    private readonly string _directory = School.NewDirectory();
    private readonly AppFactory _app;
    private readonly BunitContext _ctx = new();
    private readonly List<string> _alerts = new();

    public PageTests()
    {
        var settings = School.Settings();
        settings.Staff.OUs = new() { new() { Type = "Base", DN = "OU=Staff," + School.Root }, new() { Type = "Teacher", DN = "OU=Staff," + School.Root } };
        settings.Staff.ADAttributes = new() { new() { Attribute = "sAMAccountName", Value = "{staffcode}" } };
        _app = new AppFactory(School.Json(settings));
        _ctx.JSInterop.Mode = JSRuntimeMode.Loose;
        _ctx.Services.AddRadzenComponents();
        _ctx.Services.AddSingleton(_app.Services.GetRequiredService<IOptionsMonitor<Settings>>());
        _ctx.Services.AddFallbackServiceProvider(_app.Services.CreateScope().ServiceProvider);
        _ctx.Services.GetRequiredService<DialogService>().OnOpen += (title, type, parameters, options) => _alerts.Add(title);
    }

    public void Dispose()
    {
        _ctx.Dispose();
        _app.Dispose();
    }

    private Settings Settings => _app.Get<IOptionsMonitor<Settings>>().CurrentValue;

    private static void AddException<T>(IRenderedComponent<T> page, string username) where T : Microsoft.AspNetCore.Components.IComponent
    {
        page.FindAll("button").First(b => b.TextContent.Contains("Add Exception")).Click();
        if (username != null) page.Find("input[name=ExceptionValue]").Change(username);
        page.FindAll("button").Last(b => b.InnerHtml.Contains("check")).Click();
    }

    [Fact]
    public void Students_renders_its_grids_stores_an_added_row_and_refuses_an_empty_one()
    {
        var page = _ctx.Render<Students>();

        page.WaitForAssertion(() => Assert.Contains("OU=Year 10," + School.Students, page.Markup));
        Assert.Contains("{firstname} {lastname}", page.Markup);
        Assert.Contains("CN=Year 9," + School.Groups, page.Markup);

        AddException(page, "jbloggs");
        Assert.Equal("jbloggs", Settings.Students.AccountExceptions.Single().Exception);

        AddException(page, null);
        Assert.Equal(new[] { "Empty Account Exception" }, _alerts);
        Assert.Single(Settings.Students.AccountExceptions);
    }

    [Fact]
    public void Staff_renders_its_grids_stores_an_added_row_and_refuses_an_empty_one()
    {
        var page = _ctx.Render<Staff>();

        page.WaitForAssertion(() => Assert.Contains("Teacher", page.Markup));
        Assert.Contains("{staffcode}", page.Markup);

        AddException(page, "abrown");
        Assert.Equal("abrown", Settings.Staff.AccountExceptions.Single().Exception);

        AddException(page, null);
        Assert.Equal(new[] { "Empty Account Exception" }, _alerts);
        Assert.Single(Settings.Staff.AccountExceptions);
    }
}
