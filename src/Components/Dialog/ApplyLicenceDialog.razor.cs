/*
 * Edits the licence key and applies it to the service settings. The text area binds straight to
 * Settings.Licence.Key on the options monitor's current value, so each edit is written there as it
 * is made. Apply passes that key to AppLicence.ApplyKey. It then copies each of the licence's SMS
 * and Locale results that has a value into Service.SMS and Service.Wonde.Locale, and closes the
 * dialog. Cancel closes the dialog without calling ApplyKey.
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
public class ApplyLicenceDialog : ComponentBase
{
    [Inject]
    private DialogService dialogService { get; set; } = default!;

    [Inject]
    private AppLicence _licence { get; set; } = default!;

    [Inject]
    private ISettingsService _settingsservice { get; set; } = default!;

    [Inject]
    private IOptionsMonitor<Settings> _settings { get; set; } = default!;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<RadzenStack>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(content =>
        {
            content.OpenComponent<RadzenStack>(2);
            content.AddComponentParameter(3, "Orientation", Orientation.Vertical);
            content.AddComponentParameter(4, "AlignItems", AlignItems.Start);
            content.AddAttribute(5, "ChildContent", (RenderFragment)(field =>
            {
                field.OpenComponent<RadzenFormField>(6);
                field.AddComponentParameter(7, "Text", "Licence Key");
                field.AddComponentParameter(8, "Variant", Variant.Outlined);
                field.AddComponentParameter(9, "Style", "width: 100%");
                field.AddComponentParameter(10, "AllowFloatingLabel", false);
                field.AddAttribute(11, "ChildContent", (RenderFragment)(input =>
                {
                    input.OpenComponent<RadzenTextArea>(12);
                    // Value, ValueChanged and ValueExpression together make the two-way binding.
                    // All three point at the same settings property, so the text area always shows
                    // the key as it is stored there.
                    input.AddComponentParameter(13, "Value", _settings.CurrentValue.Licence.Key);
                    input.AddComponentParameter(14, "ValueChanged", EventCallback.Factory.Create<string>(this, key => _settings.CurrentValue.Licence.Key = key));
                    input.AddComponentParameter(15, "ValueExpression", (Expression<Func<string>>)(() => _settings.CurrentValue.Licence.Key));
                    input.CloseComponent();
                }));
                field.CloseComponent();
            }));
            content.CloseComponent();

            content.OpenComponent<RadzenStack>(17);
            content.AddComponentParameter(18, "Orientation", Orientation.Horizontal);
            content.AddComponentParameter(19, "AlignItems", AlignItems.Center);
            content.AddAttribute(20, "ChildContent", (RenderFragment)(buttons =>
            {
                buttons.OpenComponent<RadzenButton>(21);
                buttons.AddComponentParameter(22, "ButtonStyle", ButtonStyle.Success);
                buttons.AddComponentParameter(23, "Text", "Apply");
                buttons.AddComponentParameter(24, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, ApplyLicence));
                buttons.CloseComponent();

                buttons.OpenComponent<RadzenButton>(26);
                buttons.AddComponentParameter(27, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, () => dialogService.Close(true)));
                buttons.AddComponentParameter(28, "Text", "Cancel");
                buttons.AddComponentParameter(29, "ButtonStyle", ButtonStyle.Light);
                buttons.CloseComponent();
            }));
            content.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Only calls the base method. There is nothing to load, because the key is read from settings
    /// on every render.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        await base.OnInitializedAsync();
    }

    private void ApplyLicence()
    {
        // ApplyKey must run first, because SMS and Locale are read from the licence object
        // afterwards.
        _licence.ApplyKey(_settings.CurrentValue.Licence.Key);

        // A licence with no SMS value leaves the current Service.SMS setting as it is. The Locale
        // check below works the same way.
        if (_licence.SMS.HasValue)
        {
            _settings.CurrentValue.Service.SMS = _licence.SMS.Value;
        }

        if (_licence.Locale.HasValue)
        {
            _settings.CurrentValue.Service.Wonde.Locale = _licence.Locale.Value;
        }

        // Closes with true whether or not either value was copied.
        dialogService.Close(true);
    }
}
