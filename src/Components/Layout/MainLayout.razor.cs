/*
 * Builds the signed-in application shell in code. The header holds a sidebar toggle, a last-commit
 * caption and a commit button. The sidebar holds a logo, an audit-mode switch, the navigation menu
 * and an export/version footer, and the body stacks optional banners above the routed page. On
 * initialization the layout reads the assembly version, starts a half-second timer that polls the
 * sync job monitor and re-renders, compares the running version with one fetched over HTTP, and
 * opens a notifications dialog when any are pending. The timer and the render path share the
 * syncInProgress flag, and Dispose stops the timer when the layout is torn down.
 */
using System.Linq.Expressions;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Microsoft.Extensions.Options;
using Radzen;
using Radzen.Blazor;
using torveDex.Components.Dialog;
using torveDex.Data;
using torveDex.Services;
using static torveDex.Data.Notifications;

namespace torveDex.Components.Layout;

[Authorize]
public class MainLayout : LayoutComponentBase, IDisposable
{
    [Inject] private Utilities _utilities { get; set; }
    [Inject] private DialogService DialogService { get; set; }
    [Inject] private NavigationManager NavigationManager { get; set; }
    [Inject] private Radzen.NotificationService NotificationService { get; set; }
    [Inject] ISyncJobMonitor _syncjobmonitor { get; set; }
    [Inject] INotificationService _notificationService { get; set; }
    [Inject] private ISettingsService _settingsservice { get; set; }
    /// <summary>
    /// Read through CurrentValue on every render, so the header caption and audit switch show the
    /// settings object the monitor holds at that moment.
    /// </summary>
    [Inject] private IOptionsMonitor<Settings> _settings { get; set; }
    [Inject] IJSRuntime JS { get; set; } // Inject IJSRuntime
    [Inject] HttpClient Http { get; set; }

    /// <summary>
    /// Filled in OnInitializedAsync before its first await, so even the first render of the footer
    /// shows it.
    /// </summary>
    private string version = string.Empty;

    /// <summary>
    /// Written by Tick on a timer thread-pool thread and read by BuildBody during rendering to
    /// decide whether the sync banner appears.
    /// </summary>
    private bool syncInProgress = false;

    Version currentVersion;
    /// <summary>
    /// Every path through OnInitializedAsync replaces this before it is compared with
    /// currentVersion.
    /// </summary>
    Version newVersion = new Version("0.0.0");
    bool newVersionAvailable = false;
    /// <summary>
    /// Raw text fetched from the version URL; stays null when the request fails with an
    /// HttpRequestException.
    /// </summary>
    string fileContent;

    System.Threading.Timer? syncTimer = null;

    /// <summary>
    /// Flipped by the header toggle and passed to RadzenSidebar as Expanded on each render.
    /// </summary>
    private bool sidebarExpanded = true;

    /// <summary>
    /// Sequence numbers are fixed literals so the renderer can match elements between renders; each
    /// RenderFragment passed as ChildContent is rendered by its child component with its own
    /// builder, which is why numbering restarts inside BuildHeader, BuildSidebar and BuildBody.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // RadzenComponents hosts the containers that DialogService and NotificationService render
        // into, so dialogs and toasts opened below would not appear without it.
        builder.OpenComponent<RadzenComponents>(0);
        builder.AddComponentRenderMode(RenderMode.InteractiveServer);
        builder.CloseComponent();

        builder.OpenComponent<RadzenLayout>(1);
        // Puts the sidebar in the left column across both rows, with the header and body stacked
        // on the right.
        builder.AddComponentParameter(2, "Style", "grid-template-areas: 'rz-sidebar rz-header' 'rz-sidebar rz-body'");
        builder.AddComponentParameter(3, "ChildContent", (RenderFragment)(layout =>
        {
            layout.OpenComponent<RadzenHeader>(4);
            layout.AddComponentParameter(5, "ChildContent", (RenderFragment)BuildHeader);
            layout.CloseComponent();

            layout.OpenComponent<RadzenSidebar>(6);
            layout.AddComponentParameter(7, "Expanded", sidebarExpanded);
            layout.AddComponentParameter(8, "ChildContent", (RenderFragment)BuildSidebar);
            layout.CloseComponent();

            layout.OpenComponent<RadzenBody>(9);
            layout.AddComponentParameter(10, "ChildContent", (RenderFragment)BuildBody);
            layout.CloseComponent();
        }));
        builder.CloseComponent();
    }

    private void BuildHeader(RenderTreeBuilder header)
    {
        header.OpenComponent<RadzenStack>(0);
        header.AddComponentParameter(1, "Orientation", Orientation.Horizontal);
        header.AddComponentParameter(2, "AlignItems", AlignItems.Center);
        header.AddComponentParameter(3, "Gap", "0");
        header.AddComponentParameter(4, "ChildContent", (RenderFragment)(stack =>
        {
            stack.OpenComponent<RadzenSidebarToggle>(5);
            // The EventCallback re-renders this component after the flip, which pushes the new
            // Expanded value into the sidebar.
            stack.AddComponentParameter(6, "Click", EventCallback.Factory.Create<EventArgs>(this, () => { sidebarExpanded = !sidebarExpanded; }));
            stack.CloseComponent();

            stack.OpenComponent<RadzenLabel>(7);
            stack.AddComponentParameter(8, "Text", "solvoRia Configuration");
            stack.CloseComponent();

            stack.OpenComponent<RadzenText>(9);
            stack.AddComponentParameter(10, "TextStyle", TextStyle.Caption);
            stack.AddComponentParameter(11, "class", "rz-ml-auto rz-mr-3 rz-mt-2");
            stack.AddComponentParameter(12, "Style", "color: var(--rz-text-secondary-color);");
            stack.AddComponentParameter(13, "TagName", TagName.P);
            stack.AddComponentParameter(14, "TextAlign", TextAlign.Right);
            stack.AddComponentParameter(15, "ChildContent", (RenderFragment)(text =>
            {
                text.AddContent(16, " Last Commit: ");
                // LastCommit is formatted with its default ToString each time the header renders.
                text.AddContent(17, _settings.CurrentValue.LastCommit.ToString());
            }));
            stack.CloseComponent();

            stack.OpenComponent<RadzenButton>(18);
            stack.AddComponentParameter(19, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, CommitChanges));
            stack.AddComponentParameter(20, "Text", "Commit Changes");
            stack.AddComponentParameter(21, "ButtonStyle", ButtonStyle.Success);
            stack.AddComponentParameter(22, "Icon", "check_circle");
            stack.AddComponentParameter(23, "class", "rz-mr-3");
            stack.CloseComponent();
        }));
        header.CloseComponent();
    }

    private void BuildSidebar(RenderTreeBuilder sidebar)
    {
        sidebar.OpenComponent<RadzenStack>(0);
        sidebar.AddComponentParameter(1, "AlignItems", AlignItems.Center);
        sidebar.AddComponentParameter(2, "class", "rz-py-4 rz-py-lg-6");
        sidebar.AddComponentParameter(3, "Style", "padding: var(--rz-panel-menu-item-padding-block); border-bottom: var(--rz-panel-menu-item-border);");
        sidebar.AddComponentParameter(4, "ChildContent", (RenderFragment)(logo =>
        {
            logo.OpenComponent<RadzenImage>(5);
            logo.AddComponentParameter(6, "Path", "img/solvoria_logo.png");
            logo.AddComponentParameter(7, "Style", "width: 90%");
            logo.CloseComponent();
        }));
        sidebar.CloseComponent();

        sidebar.OpenComponent<RadzenStack>(8);
        sidebar.AddComponentParameter(9, "AlignItems", AlignItems.Center);
        sidebar.AddComponentParameter(10, "Orientation", Orientation.Horizontal);
        sidebar.AddComponentParameter(11, "class", "rz-py-4");
        sidebar.AddComponentParameter(12, "ChildContent", (RenderFragment)(audit =>
        {
            audit.OpenComponent<RadzenLabel>(13);
            audit.AddComponentParameter(14, "Text", "Audit Mode");
            audit.AddComponentParameter(15, "class", "rz-px-3");
            // Component matches the switch's Name, tying the label to the switch.
            audit.AddComponentParameter(16, "Component", "AuditModeSwitch");
            audit.CloseComponent();

            audit.OpenComponent<RadzenSwitch>(17);
            audit.AddComponentParameter(18, "class", "rz-mr-4");
            audit.AddComponentParameter(19, "Name", "AuditModeSwitch");
            audit.AddComponentParameter(20, "Style", "--rz-switch-checked-background-color: var(--rz-warning) !important");
            audit.AddComponentParameter(21, "Value", _settings.CurrentValue.Service.AuditMode);
            // Writes straight into the object held by the options monitor rather than into a copy;
            // nothing is saved to disk here, and persisting is left to Commit Changes.
            audit.AddComponentParameter(22, "ValueChanged", EventCallback.Factory.Create<bool>(this, value => _settings.CurrentValue.Service.AuditMode = value));
            // Bound Blazor input components expect ValueExpression alongside Value/ValueChanged to
            // identify the bound field.
            audit.AddComponentParameter(23, "ValueExpression", (Expression<Func<bool>>)(() => _settings.CurrentValue.Service.AuditMode));
            audit.CloseComponent();
        }));
        sidebar.CloseComponent();

        sidebar.OpenComponent<RadzenPanelMenu>(24);
        sidebar.AddComponentParameter(25, "Multiple", true);
        sidebar.AddComponentParameter(26, "ChildContent", (RenderFragment)(menu =>
        {
            // Paths are relative to the app base, with "/" as the home page; each call adds one
            // item in the order listed.
            AddMenuItem(menu, "General", "/", "settings");
            AddMenuItem(menu, "Students", "Students", "manage_accounts");
            AddMenuItem(menu, "Staff", "Staff", "manage_accounts");
            AddMenuItem(menu, "SMS Groups", "Groups", "groups_2");
            AddMenuItem(menu, "External Commands", "ExternalCommands", "open_in_new");
            AddMenuItem(menu, "Logs", "Logs", "assignment");
            AddMenuItem(menu, "Logout", "logout", "logout");
        }));
        sidebar.CloseComponent();

        sidebar.OpenComponent<RadzenStack>(27);
        sidebar.AddComponentParameter(28, "AlignItems", AlignItems.Center);
        sidebar.AddComponentParameter(29, "Gap", "0");
        sidebar.AddComponentParameter(30, "class", "rz-py-4 rz-py-lg-6");
        sidebar.AddComponentParameter(31, "Style", "padding: var(--rz-panel-menu-item-padding-block);");
        sidebar.AddComponentParameter(32, "JustifyContent", JustifyContent.End);
        sidebar.AddComponentParameter(33, "ChildContent", (RenderFragment)(footer =>
        {
            footer.OpenComponent<RadzenButton>(34);
            footer.AddComponentParameter(35, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, ExportSettingsAsync));
            footer.AddComponentParameter(36, "Text", "Export Settings");
            footer.AddComponentParameter(37, "ButtonStyle", ButtonStyle.Warning);
            footer.AddComponentParameter(38, "Icon", "download");
            footer.AddComponentParameter(39, "Style", "width: 100%");
            footer.AddComponentParameter(40, "class", "rz-mb-4");
            footer.CloseComponent();

            footer.OpenComponent<RadzenText>(41);
            footer.AddComponentParameter(42, "Text", "solvoRia v" + version + " by Torvofen");
            footer.AddComponentParameter(43, "TextStyle", TextStyle.Caption);
            footer.AddComponentParameter(44, "Style", "color: var(--rz-text-disabled-color);");
            footer.AddComponentParameter(45, "TagName", TagName.P);
            footer.AddComponentParameter(46, "TextAlign", TextAlign.Center);
            footer.CloseComponent();

            footer.OpenComponent<RadzenText>(47);
            footer.AddComponentParameter(48, "Text", "Copyright Ⓒ 2025");
            footer.AddComponentParameter(49, "TextStyle", TextStyle.Caption);
            footer.AddComponentParameter(50, "class", "rz-mb-0");
            footer.AddComponentParameter(51, "Style", "color: var(--rz-text-disabled-color);");
            footer.AddComponentParameter(52, "TagName", TagName.P);
            footer.AddComponentParameter(53, "TextAlign", TextAlign.Center);
            footer.CloseComponent();
        }));
        sidebar.CloseComponent();
    }

    /// <summary>
    /// Emits one RadzenPanelMenuItem with a label, navigation path and Material icon name.
    /// </summary>
    private static void AddMenuItem(RenderTreeBuilder menu, string text, string path, string icon)
    {
        menu.OpenComponent<RadzenPanelMenuItem>(0);
        menu.AddComponentParameter(1, "Text", text);
        menu.AddComponentParameter(2, "Path", path);
        menu.AddComponentParameter(3, "Icon", icon);
        menu.CloseComponent();
    }

    private void BuildBody(RenderTreeBuilder body)
    {
        // Only shown when the fetched version was strictly greater than the running assembly
        // version.
        if (newVersionAvailable)
        {
            body.OpenComponent<RadzenAlert>(0);
            body.AddComponentParameter(1, "AlertStyle", AlertStyle.Primary);
            body.AddComponentParameter(2, "Variant", Variant.Filled);
            body.AddComponentParameter(3, "Shade", Shade.Default);
            body.AddComponentParameter(4, "Style", "width: 100%");
            body.AddComponentParameter(5, "ChildContent", (RenderFragment)(alert =>
            {
                alert.OpenComponent<RadzenStack>(6);
                alert.AddComponentParameter(7, "Orientation", Orientation.Horizontal);
                alert.AddComponentParameter(8, "AlignItems", AlignItems.Center);
                alert.AddComponentParameter(9, "Gap", "10px");
                alert.AddComponentParameter(10, "JustifyContent", JustifyContent.Right);
                alert.AddComponentParameter(11, "ChildContent", (RenderFragment)(content =>
                {
                    // Example: running 1.2.0 and fetched 1.3.0 renders "A new version ... is
                    // available (1.3.0). Download here", with the link opening in a new tab.
                    content.AddMarkupContent(12, "A new version of solvoRia is available (");
                    content.AddContent(13, newVersion.ToString());
                    content.AddContent(14, "). ");
                    content.OpenComponent<RadzenLink>(15);
                    content.AddComponentParameter(16, "Path", "https://downloads.example/latest");
                    content.AddComponentParameter(17, "Text", "Download here");
                    content.AddComponentParameter(18, "Target", "_blank");
                    content.AddComponentParameter(19, "Style", "color: white;");
                    content.CloseComponent();
                }));
                alert.CloseComponent();
            }));
            body.CloseComponent();
        }

        // Reflects the last value Tick read from the sync job monitor, so the banner appears or
        // disappears within about half a second of a job starting or ending.
        if (syncInProgress)
        {
            body.OpenComponent<RadzenAlert>(20);
            body.AddComponentParameter(21, "ShowIcon", false);
            body.AddComponentParameter(22, "AllowClose", false);
            body.AddComponentParameter(23, "AlertStyle", AlertStyle.Info);
            body.AddComponentParameter(24, "Variant", Variant.Filled);
            body.AddComponentParameter(25, "Shade", Shade.Default);
            body.AddComponentParameter(26, "Style", "width: 100%");
            body.AddComponentParameter(27, "ChildContent", (RenderFragment)(alert =>
            {
                alert.OpenComponent<RadzenStack>(28);
                alert.AddComponentParameter(29, "Orientation", Orientation.Horizontal);
                alert.AddComponentParameter(30, "AlignItems", AlignItems.Center);
                alert.AddComponentParameter(31, "Gap", "10px");
                alert.AddComponentParameter(32, "JustifyContent", JustifyContent.Right);
                alert.AddComponentParameter(33, "ChildContent", (RenderFragment)(content =>
                {
                    content.OpenComponent<RadzenProgressBarCircular>(34);
                    content.AddComponentParameter(35, "ProgressBarStyle", ProgressBarStyle.Info);
                    content.AddComponentParameter(36, "ShowValue", false);
                    content.AddComponentParameter(37, "Mode", ProgressBarMode.Indeterminate);
                    content.AddComponentParameter(38, "Size", ProgressBarCircularSize.Small);
                    content.CloseComponent();
                    content.AddMarkupContent(39, "Sync currently in progress...<br>Do not make any changes while sync is running.");
                }));
                alert.CloseComponent();
            }));
            body.CloseComponent();
        }

        // The routed page goes last so both banners sit above it.
        body.AddContent(40, Body);
    }

    protected override async Task OnInitializedAsync()
    {        
        version  = this.GetType().Assembly.GetName().Version.ToString(3);

        // Read once here so the first render is correct before the timer's first callback.
        syncInProgress = _syncjobmonitor.ActiveJobs();
        // Due time 0 fires the first tick immediately, then every 500 ms until Dispose.
        syncTimer = new System.Threading.Timer(Tick, null, 0, 500);

        // Get current version of the application
        currentVersion = this.GetType().Assembly.GetName().Version;

        // Read the text file content from the given URL
        try
        {
           // The first await in OnInitializedAsync lets the layout render once, so the update
           // banner can only appear on the render after this method completes.
           fileContent = await ReadTextFileFromUrl("https://www.versioncheck.example/version.txt");
           // Text that the Version constructor cannot parse throws here and falls into the catch
           // below.
           if (fileContent != null)
           {
               // Parse the version number from the text file content
               newVersion = new Version(fileContent);
           }
           else
           {
               // Falling back to the running version makes the comparison below false, so no
               // banner is shown.
               newVersion = currentVersion;
           }
        }
        catch (Exception ex)
        {
           // Log the exception or display a message to the user
           Console.Error.WriteLine("Error reading version file: " + ex.Message);
           // Any other failure, including a timeout or unparsable text, also ends with no banner.
           newVersion = currentVersion;
        }

        // Compare the current version with the version from the text file
        if (newVersion > currentVersion)
        {
           // New version is available
           newVersionAvailable = true;
        }

        // Check for notifications
        var notifications = _notificationService.GetNotifications();
        // Checked once per layout initialization; a null list or an empty one opens nothing.
        if(notifications != null && notifications.Count > 0)
        {
            // The returned task is not awaited, so initialization finishes while the dialog is
            // still open.
            ShowNotificationsDialog();
        }
    }

    public async Task ShowNotificationsDialog()
    {
        // No parameters are passed to the dialog, and it is sized at a fixed 800 by 800 pixels
        // that cannot be resized or dragged.
        await DialogService.OpenAsync<NotificationsDialog>("Notifications", null, new DialogOptions() { Width = "800px", Height = "800px", Resizable = false, Draggable = false });
    }    

    /// <summary>
    /// Runs on a thread-pool thread; InvokeAsync moves StateHasChanged onto the renderer's
    /// synchronization context, and a re-render is requested on every tick whether or not the flag
    /// changed.
    /// </summary>
    private void Tick(object o)
    {
        syncInProgress = _syncjobmonitor.ActiveJobs();
        InvokeAsync(StateHasChanged);
    }

    public void Dispose()
    {
        // Stopping the timer keeps ticks from calling StateHasChanged on a component that has left
        // the page.
        syncTimer?.Dispose();
    }

    private async Task CommitChanges()
    {
        // If this throws, the success toast below is never shown and the exception surfaces
        // through the click handler.
        await _settingsservice.UpdateSettingsAsync(false);

        // Shown for 4000 ms, i.e. four seconds.
        ShowNotification(new NotificationMessage
        {
            Severity = NotificationSeverity.Success,
            Summary = "Settings Saved",
            Detail = "settings.json file has been updated",
            Duration = 4000
        });        
    }

    private void ShowNotification(NotificationMessage message)
    {
        NotificationService.Notify(message);
    }

    /// <summary>
    /// Streams the settings.json next to the application binaries to the browser, relying on a
    /// page-level JavaScript function named downloadFileFromStream to turn the stream into a file
    /// download.
    /// </summary>
    private async Task ExportSettingsAsync()
    {        
        try
        {
            // Define the full path to the file
            string filePath = AppDomain.CurrentDomain.BaseDirectory;
            // Adds a separator only when missing, e.g. a base of "/app" becomes
            // "/app/settings.json" while "/app/" is not doubled.
            if (!filePath.EndsWith(Path.DirectorySeparatorChar))
            {
                filePath += Path.DirectorySeparatorChar;
            }
            filePath += "settings.json";

            // Open a FileStream to read the file
            await using (var fileStream = new FileStream(
                filePath,
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read,
                4096,
                useAsync: true))
            {
                // Name suggested to the browser for the downloaded file, independent of the path
                // on disk.
                string fileName = "settings.json";
                
                // Create a DotNetStreamReference
                using var streamRef = new DotNetStreamReference(stream: fileStream);

                // Trigger the download in the browser
                await JS.InvokeVoidAsync("downloadFileFromStream", fileName, streamRef);
            }
        }
        catch
        {
            throw;
        }
    }

    /// <summary>
    /// Returns the whole response body as a string, or null when the request fails with an
    /// HttpRequestException; other exception types propagate to the caller.
    /// </summary>
    private async Task<string> ReadTextFileFromUrl(string url)
    {
        try
        {
            using (HttpResponseMessage response = await Http.GetAsync(url))
            {
                // Turns any non-2xx status such as 404 into an HttpRequestException, so that case
                // also returns null.
                response.EnsureSuccessStatusCode();

                // The stream and reader are disposed when the block exits, after the text is read.
                await using (Stream stream = await response.Content.ReadAsStreamAsync())
                using (StreamReader reader = new StreamReader(stream))
                {
                    return await reader.ReadToEndAsync();
                }
            }
        }
        catch (HttpRequestException e)
        {
            // Log the exception or display a message to the user
            Console.Error.WriteLine("Error reading file from URL: " + e.Message);
            return null;
        }
    }
}
