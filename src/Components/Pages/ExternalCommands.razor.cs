/*
 * Backs a page that lists the external commands held in the monitored settings, lets the user
 * remove one after a confirmation, and opens a dialog for adding one. Initialization reads the
 * list from the current settings, removal edits that settings collection, and the data list is
 * then reloaded to show the change.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Options;

using Radzen;
using Radzen.Blazor;

using torveDex.Components.Dialog;
using static torveDex.Data.Settings;
using torveDex.Services;

namespace torveDex.Components.Pages;

public partial class ExternalCommands : ComponentBase
{
    [Inject] private Radzen.NotificationService NotificationService { get; set; }
    [Inject] private DialogService DialogService { get; set; }
    [Inject] private ADUtilities _adutilities { get; set; }
    [Inject] private ISettingsService _settingsservice { get; set; }
    [Inject] private IOptionsMonitor<torveDex.Data.Settings> _settings { get; set; }

    private bool allowVirtualization;

    private RadzenDataList<ExternalCommand> dataList;

    private IEnumerable<ExternalCommand> exCommands;

    protected override async Task OnInitializedAsync()
    {
        await base.OnInitializedAsync();
        // Assigns the settings' command collection itself rather than a copy.
        exCommands = _settings.CurrentValue.ExternalCommands.Commands;
    }

    void ShowNotification(NotificationMessage message)
    {
        NotificationService.Notify(message);
    }


    private async void RemoveCommand(ExternalCommand command)
    {
        var confirm = await DialogService.Confirm(
            "Are you sure?",
            "Remove External Command",
            new ConfirmOptions() { OkButtonText = "Yes", CancelButtonText = "Cancel" });


        // Confirm yields a nullable bool, so comparing with true also treats a dismissed dialog
        // (null) like Cancel.
        if (confirm == true)
        {
            _settings.CurrentValue.ExternalCommands.Commands.Remove(command);
            // Without this reload, the removed entry would stay on screen.
            await dataList.Reload();
        }
    }

    public async Task AddCommandDialog()
    {
        await DialogService.OpenAsync<AddCommandDialog>(
            "Add External Command",
            options: new DialogOptions()
            {
                Width = "600px",
                Height = "520px",
                Resizable = true,
                Draggable = true
            });
    }
}
