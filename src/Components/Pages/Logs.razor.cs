/*
 * Log viewer page that lists the .log files in the logging service's directory, newest first, and
 * loads the selected file's text when the selection changes.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using Radzen;
using Radzen.Blazor;
using torveDex.Services;

namespace torveDex.Components.Pages;

[Authorize]
[Route("/Logs")]
public partial class Logs : ComponentBase
{
    [Inject]
    private ISyncLoggingService _loggingservice { get; set; } = default!;
    [Inject]
    private DialogService DialogService { get; set; } = default!;
    [Inject]
    private IJSRuntime JS { get; set; } = default!;

    private string logContents = string.Empty;
    private System.IO.FileInfo? selectedLog;
    private IEnumerable<System.IO.FileInfo>? logFiles;

    protected override async Task OnInitializedAsync()
    {
        await base.OnInitializedAsync();
        getLogs();
    }

    private void getLogs()
    {
        var directoryPath = _loggingservice.GetLogPath();
        var d = new DirectoryInfo(directoryPath);
        // Sorting by creation time, descending, puts the newest log first.
        var logs = d.GetFiles("*.log")
            .OrderByDescending(p => p.CreationTime)
            .ToArray();

        logFiles = logs;
    }

    private void OnLogChange()
    {
        // Nothing is read until a file is selected, and the whole file is read into memory on each
        // change.
        if (selectedLog != null)
            logContents = File.ReadAllText(selectedLog.FullName);
    }
}
