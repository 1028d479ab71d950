/*
 * Renders a dialog holding one filterable drop-down of directory groups. OnInitializedAsync loads
 * the groups from ADUtilities.GetAllGroups, and BuildRenderTree binds them as the drop-down's
 * data, showing each group's Name and using its DN as the selected value. The search text and the
 * selection live in fields that the drop-down's change callbacks write back to, so each re-render
 * passes the current state back into the drop-down.
 */
using System.Linq.Expressions;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Options;
using Radzen;
using Radzen.Blazor;
using torveDex.Data;
using torveDex.Services;

namespace torveDex.Components.Dialog;

[Authorize]
public class ADGroupsDialog : ComponentBase
{
    [Inject]
    private DialogService dialogService { get; set; } = default!;

    [Inject]
    private ADUtilities _adutilities { get; set; } = default!;

    [Inject]
    private ISettingsService _settingsservice { get; set; } = default!;

    [Inject]
    private IOptionsMonitor<Settings> _settings { get; set; } = default!;

    /// <summary>
    /// DN of the group picked in the drop-down, or null when nothing is picked or the selection has
    /// been cleared.
    /// </summary>
    private string? value;
    private string searchText = string.Empty;

    /// <summary>
    /// Stays null until OnInitializedAsync assigns it, and is not reloaded after that.
    /// </summary>
    private IEnumerable<ADUtilities.DirectoryObject>? directoryObjects;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<RadzenStack>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(content =>
        {
            content.OpenComponent<RadzenDropDown<string>>(2);
            content.AddComponentParameter(3, "FilterCaseSensitivity", FilterCaseSensitivity.CaseInsensitive);
            content.AddComponentParameter(4, "FilterOperator", StringFilterOperator.Contains);
            content.AddComponentParameter(5, "AllowFiltering", true);
            content.AddComponentParameter(6, "Data", directoryObjects);
            content.AddComponentParameter(7, "TextProperty", "Name");
            content.AddComponentParameter(8, "ValueProperty", "DN");
            content.AddComponentParameter(9, "AllowClear", true);
            content.AddComponentParameter(10, "Style", "width: 100%; max-width: 400px;");
            content.AddComponentParameter(11, "Name", "DropDownFiltering");
            content.AddComponentParameter(12, "SearchText", SearchText);
            content.AddComponentParameter(13, "SearchTextChanged", EventCallback.Factory.Create<string>(this, text => SearchText = text));
            content.AddComponentParameter(14, "Value", value);
            content.AddComponentParameter(15, "ValueChanged", EventCallback.Factory.Create<string>(this, selected => value = selected));
            // ValueExpression names the bound field for the drop-down, in the same way as the
            // expression Razor produces for @bind-Value.
            content.AddComponentParameter(16, "ValueExpression", (Expression<Func<string?>>)(() => value));
            content.CloseComponent();
        }));
        builder.CloseComponent();
    }

    protected override async Task OnInitializedAsync()
    {
        await base.OnInitializedAsync();

        // The only argument passed to GetAllGroups is null.
        directoryObjects = _adutilities.GetAllGroups(null);
    }

    /// <summary>
    /// Two-way bound to the drop-down's search box through SearchTextChanged. Assigning a string
    /// equal to the current one leaves the field unchanged.
    /// </summary>
    public string SearchText
    {
        get => searchText;
        set
        {
            if (searchText != value)
            {
                searchText = value;
            }
        }
    }
}
