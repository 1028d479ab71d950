/*
 * Backs a dialog showing directory organizational units as a lazily loaded tree: the top level is
 * fetched once at initialization, and each node's children are fetched only when that node is
 * expanded.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Options;

using Radzen;
using Radzen.Blazor;

using torveDex.Data;
using torveDex.Services;
using static torveDex.Services.ADUtilities;

namespace torveDex.Components.Dialog;

[Authorize]
public partial class ADBrowserDialog : ComponentBase
{
    [Inject] private DialogService dialogService { get; set; } = default!;
    [Inject] private ADUtilities _adutilities { get; set; } = default!;
    [Inject] private ISettingsService _settingsservice { get; set; } = default!;
    [Inject] private IOptionsMonitor<Settings> _settings { get; set; } = default!;

    private DirectoryObject _directoryObject = default!;

    IEnumerable<DirectoryObject> directoryObjects = default!;

    protected override async Task OnInitializedAsync()
    {
        await base.OnInitializedAsync();

        // Passing null requests the top level; deeper levels come from OnExpand.
        directoryObjects = _adutilities.GetAllOUs(null);
    }
    private void OnExpand(TreeExpandEventArgs args)
    {
        var value = args.Value as DirectoryObject;
        args.Children.Data = _adutilities.GetAllOUs(value.DN);
        args.Children.TextProperty = "Name";
        // Every child is marked expandable without checking, so each node shows a toggle and may
        // turn out empty when opened.
        args.Children.HasChildren = (directoryobject) => true;
    }
}
