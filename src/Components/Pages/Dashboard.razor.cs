/*
 * Code-behind for a page that requires an authorized user. It lists log files from the logging
 * service's directory, shows the text of the chosen log, starts two sync operations that each end
 * with an alert dialog, and sends a settings file to the browser through JavaScript interop. The
 * log list is loaded once during initialization, and OnLogChange depends on selectedLog already
 * being set.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;

using Radzen.Blazor;

using torveDex.Services;

namespace torveDex.Components.Pages
{
    [Authorize]
    public partial class Dashboard : ComponentBase
    {

        [Inject] private ISyncLoggingService? _loggingservice { get; set; }
        [Inject] private IWondeApiService? _wondeapiservice { get; set; }

        [Inject] private IHelixApiService? _edgeapiservice { get; set; }

        [Inject] private Radzen.DialogService? DialogService { get; set; }

        private string logContents = string.Empty;
        private FileInfo? selectedLog;
        private IEnumerable<FileInfo>? logFiles;

        [Inject]
        private IJSRuntime? JS { get; set; }


        protected override async Task OnInitializedAsync()
        {
            await base.OnInitializedAsync();
            getLogs();
        }

        private void getLogs()
        {
            var logpath = _loggingservice.GetLogPath();
            var logDirectory = new DirectoryInfo(logpath);

            // Only the directory's own *.log files are listed, ordered by creation time with the
            // newest first.
            var files = logDirectory.GetFiles("*.log").OrderByDescending(p => p.CreationTime).ToArray();

            logFiles = files;
        }

        private void OnLogChange()
        {
            // The whole file is read synchronously on every change, and this throws if selectedLog
            // is null.
            logContents = File.ReadAllText(selectedLog.FullName);
        }

        async Task RunSync()
        {
            _edgeapiservice.RunSyncAsync();
            await DialogService.Alert("Sync from Edge Executing...", "Edge Sync", new Radzen.AlertOptions() { OkButtonText = "OK" });
        }

        async Task RunWondeSync()
        {
            //keep ui thread free
            await Task.Factory.StartNew(_wondeapiservice.RunSyncAsync).ConfigureAwait(false);
            await DialogService.Alert("Sync from Wonde Executing...", "Wonde Sync", new Radzen.AlertOptions() { OkButtonText = "OK" });
        }

        private async Task ExportSettingsAsync()
        {
            try
            {
                var fileName = "settings.json";

                // The relative name resolves against the process's working directory, and
                // FileMode.Open throws if the file does not exist.
                await using var stream = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.Read, bufferSize: 4096, useAsync: true);
                // The stream reference lets JS interop send the file contents to the browser, and
                // both objects are disposed after the call returns.
                using var streamRef = new DotNetStreamReference(stream);

                await JS.InvokeVoidAsync("downloadFileFromStream", fileName, streamRef);
            }
            catch
            {
                throw;
            }
        }




    }
}
