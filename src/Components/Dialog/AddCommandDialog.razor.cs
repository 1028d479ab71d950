/*
 * Backs a dialog that fills one external command and, on confirmation with a non-empty name,
 * appends it to the command list of the current settings value, then closes.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Options;
using Radzen;
using Radzen.Blazor;
using torveDex.Data;
using torveDex.Services;
using static torveDex.Data.Settings;

namespace torveDex.Components.Dialog;

[Authorize]
public partial class AddCommandDialog : ComponentBase
{
    [Inject] private DialogService dialogService { get; set; } = default!;
    [Inject] private ISettingsService _settingsservice { get; set; } = default!;
    [Inject] private IOptionsMonitor<Settings> _settings { get; set; } = default!;

    private ExternalCommand command = new();


    protected override async Task OnInitializedAsync()
    {
        await base.OnInitializedAsync();
    }


    public void AddCommand()
    {
        // A null or empty name adds nothing and leaves the dialog open.
        if (!string.IsNullOrEmpty(command.Name))
        {
            // The list inside the live options value is changed directly, so later reads of
            // CurrentValue see the new command.
            _settings.CurrentValue.ExternalCommands.Commands.Add(command);
            dialogService.Close();
        }

    }

}
