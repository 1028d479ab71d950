/*
 * Lets the user pick a group type that has no group entry yet, and adds an entry for it to the
 * settings held in memory. OnInitializedAsync gets the group types for the configured SMS service
 * and removes each type already present in Settings.Groups. The remaining types are kept in
 * groupTypes. BuildRenderTree then picks one of two layouts: an info alert with a single OK button
 * when no types remain, or a labelled drop-down with Add and Cancel buttons. Add builds a
 * GroupObject from the selected type, appends it to Settings.Groups and closes the dialog.
 */
using System.Linq.Expressions;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Options;
using Radzen;
using Radzen.Blazor;
using torveDex.Data;
using torveDex.Services;

namespace torveDex.Components.Dialog;

[Authorize]
public class AddGroupDialog : ComponentBase
{
    [Inject]
    private DialogService dialogService { get; set; } = default!;

    [Inject]
    private ISettingsService _settingsservice { get; set; } = default!;

    [Inject]
    private IOptionsMonitor<Settings> _settings { get; set; } = default!;

    /// <summary>
    /// The type chosen in the drop-down. It stays null until the user selects one, and while it is
    /// null AddGroupConfig does nothing.
    /// </summary>
    private GroupType? groupType = null;
    /// <summary>
    /// Null before initialization. The empty-state branch below treats null and an empty sequence
    /// the same way.
    /// </summary>
    private IEnumerable<GroupType>? groupTypes = null;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<RadzenStack>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(content =>
        {
            // For example, if the SMS service offers three group types and all three already
            // appear in Settings.Groups, the filtered list is empty. This branch then renders the
            // alert and the OK button and returns before the drop-down is built.
            if (groupTypes is null || groupTypes.Count() < 1)
            {
                content.OpenComponent<RadzenAlert>(2);
                content.AddComponentParameter(3, "AllowClose", false);
                content.AddComponentParameter(4, "AlertStyle", AlertStyle.Info);
                content.AddComponentParameter(5, "Variant", Variant.Filled);
                content.AddComponentParameter(6, "Shade", Shade.Dark);
                content.AddAttribute(7, "ChildContent", (RenderFragment)(alert =>
                    alert.AddMarkupContent(8, "No more group definitions are available to configure.")));
                content.CloseComponent();

                content.OpenComponent<RadzenStack>(9);
                content.AddComponentParameter(10, "Orientation", Orientation.Horizontal);
                content.AddComponentParameter(11, "AlignItems", AlignItems.Center);
                content.AddComponentParameter(12, "JustifyContent", JustifyContent.Right);
                content.AddAttribute(13, "ChildContent", (RenderFragment)(buttons =>
                {
                    buttons.OpenComponent<RadzenButton>(14);
                    // OK closes the dialog and passes true as its result.
                    buttons.AddComponentParameter(15, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, () => dialogService.Close(true)));
                    buttons.AddComponentParameter(16, "Text", "OK");
                    buttons.AddComponentParameter(17, "ButtonStyle", ButtonStyle.Success);
                    buttons.CloseComponent();
                }));
                content.CloseComponent();
                return;
            }

            content.OpenComponent<RadzenStack>(18);
            content.AddComponentParameter(19, "Orientation", Orientation.Horizontal);
            content.AddComponentParameter(20, "AlignItems", AlignItems.Center);
            content.AddAttribute(21, "ChildContent", (RenderFragment)(row =>
            {
                row.OpenComponent<RadzenLabel>(22);
                row.AddComponentParameter(23, "Text", "Available Group Types");
                // Component matches the drop-down's Name below, which links the label to that
                // input.
                row.AddComponentParameter(24, "Component", "DropDownBindValue");
                row.AddComponentParameter(25, "Style", "width: 250px; margin-right: 8px; vertical-align: middle;");
                row.CloseComponent();

                row.OpenComponent<RadzenDropDown<GroupType>>(27);
                row.AddComponentParameter(28, "Data", groupTypes);
                row.AddComponentParameter(29, "TextProperty", "Name");
                row.AddComponentParameter(30, "Style", "width: 100%; max-width: 400px;");
                row.AddComponentParameter(31, "Name", "DropDownBindValue");
                row.AddComponentParameter(32, "Value", groupType);
                row.AddComponentParameter(33, "ValueChanged", EventCallback.Factory.Create<GroupType>(this, selected => groupType = selected));
                row.AddComponentParameter(34, "ValueExpression", (Expression<Func<GroupType?>>)(() => groupType));
                row.CloseComponent();
            }));
            content.CloseComponent();

            content.OpenComponent<RadzenStack>(36);
            content.AddComponentParameter(37, "Orientation", Orientation.Horizontal);
            content.AddComponentParameter(38, "AlignItems", AlignItems.Center);
            content.AddComponentParameter(39, "JustifyContent", JustifyContent.Right);
            content.AddAttribute(40, "ChildContent", (RenderFragment)(buttons =>
            {
                buttons.OpenComponent<RadzenButton>(41);
                // Add runs AddGroupConfig, which leaves the dialog open while no type is selected.
                buttons.AddComponentParameter(42, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, AddGroupConfig));
                buttons.AddComponentParameter(43, "Text", "Add");
                buttons.AddComponentParameter(44, "ButtonStyle", ButtonStyle.Success);
                buttons.CloseComponent();

                buttons.OpenComponent<RadzenButton>(46);
                // Cancel closes with true, the same result the OK button passes. A successful Add
                // closes with null instead.
                buttons.AddComponentParameter(47, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, () => dialogService.Close(true)));
                buttons.AddComponentParameter(48, "Text", "Cancel");
                buttons.AddComponentParameter(49, "ButtonStyle", ButtonStyle.Light);
                buttons.CloseComponent();
            }));
            content.CloseComponent();
        }));
        builder.CloseComponent();
    }

    protected override async Task OnInitializedAsync()
    {
        await base.OnInitializedAsync();

        // The returned collection is changed in place by the loop below, so its type must support
        // Remove.
        var groups = _settings.CurrentValue.GetGroupTypes(_settings.CurrentValue.Service.SMS);
        var existingGroups = _settings.CurrentValue.Groups;

        // Types are matched by Type only. Each existing group removes the first candidate with the
        // same Type. Example: with candidates A, B and C and one existing group of type B, only A
        // and C remain.
        foreach(var groupDef in existingGroups)
        {
            var existingType = groups.Where(x => x.Type == groupDef.Type).FirstOrDefault();
            if (existingType is not null)
                groups.Remove(existingType);
        }

        groupTypes = groups;
    }

    public void AddGroupConfig()
    {
        if (groupType is not null)
        {
            // FriendlyName starts as the type's display Name. SMS records the service that the
            // type list was built for.
            var group = new Settings.GroupObject()
            {
                Type = groupType.Type,
                FriendlyName = groupType.Name,
                SMS = _settings.CurrentValue.Service.SMS
            };

            // Appends to the settings object held by the options monitor. This method does not
            // save it anywhere.
            _settings.CurrentValue.Groups.Add(group);

            // The dialog only closes inside the null check, so pressing Add with no selection
            // leaves it open.
            dialogService.Close(null);
        }
    }
}
