/*
 * A Blazor dialog that lets a user change the main daily sync time in the shared settings.
 * OnInitializedAsync seeds the hour and minute fields from Service.SyncTime. BuildRenderTree draws
 * two bounded numeric inputs, an update button, a cancel button and a hidden danger alert.
 * UpdateTime validates the chosen time against the first entry of AdditionalSyncTimes. On success
 * it writes the time into the settings object and closes the dialog. On failure it shows the
 * alert, and a one-shot timer hides it again five seconds later.
 */
using System.Linq.Expressions;
using System.Timers;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Options;
using Radzen;
using Radzen.Blazor;
using Timer = System.Timers.Timer;

namespace torveDex.Components.Dialog
{
    [Authorize]
    public class SetSyncTimeDialog : ComponentBase, IDisposable
    {
        [Inject]
        private DialogService dialogService { get; set; }

        [Inject]
        private IOptionsMonitor<Data.Settings> _settings { get; set; }

        /// <summary>
        /// Text shown inside the alert, read by RenderError on each render; UpdateTime sets it
        /// together with showError.
        /// </summary>
        private string errorMessage = String.Empty;

        private bool showError;

        /// <summary>
        /// hour and minute are the two-way values of the numeric inputs; UpdateTime combines them
        /// into newtime only when the button is clicked.
        /// </summary>
        private int hour;
        private int minute;
        private TimeOnly newtime = TimeOnly.FromDateTime(DateTime.Now);
        /// <summary>
        /// Created in OnInitializedAsync, so it stays null until the component has initialized.
        /// </summary>
        private Timer errorTimeout = null!;

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<RadzenStack>(0);
            builder.AddAttribute(1, "ChildContent", new RenderFragment(RenderContent));
            builder.CloseComponent();
        }

        /// <summary>
        /// Emits three siblings in order: the row of time fields (sequences 0–5), the button row
        /// (6–10) and the error alert (11–21); the sequence numbers are fixed literals so the diff
        /// can match frames between renders.
        /// </summary>
        private void RenderContent(RenderTreeBuilder builder)
        {
            builder.OpenComponent<RadzenStack>(0);
            builder.AddAttribute(1, "Orientation", Orientation.Horizontal);
            builder.AddAttribute(2, "AlignItems", AlignItems.Center);
            builder.AddAttribute(3, "JustifyContent", JustifyContent.Start);
            builder.AddAttribute(4, "Style", "width: 100%");
            builder.AddAttribute(5, "ChildContent", new RenderFragment(fields =>
            {
                // Each field gets its own region sequence (0 and 1), which lets RenderTimeField
                // reuse sequence numbers 0–6 internally for both fields.
                RenderTimeField(fields, 0, "Hour", 23, hour, value => hour = value, () => hour);
                RenderTimeField(fields, 1, "Minute", 59, minute, value => minute = value, () => minute);
            }));
            builder.CloseComponent();

            builder.OpenComponent<RadzenStack>(6);
            builder.AddAttribute(7, "Orientation", Orientation.Horizontal);
            builder.AddAttribute(8, "AlignItems", AlignItems.Center);
            builder.AddAttribute(9, "JustifyContent", JustifyContent.Right);
            builder.AddAttribute(10, "ChildContent", new RenderFragment(RenderButtons));
            builder.CloseComponent();

            builder.OpenComponent<RadzenAlert>(11);
            builder.AddAttribute(12, "ShowIcon", false);
            builder.AddAttribute(13, "AllowClose", false);
            builder.AddAttribute(14, "AlertStyle", AlertStyle.Danger);
            builder.AddAttribute(15, "Variant", Variant.Filled);
            builder.AddAttribute(16, "Shade", Shade.Default);
            builder.AddAttribute(17, "Style", "width: 100%");
            builder.AddAttribute(18, "class", "rz-my-0");
            // Visibility is read from showError on every render, and VisibleChanged writes back
            // any change the alert reports, so the field and the alert stay in step.
            builder.AddAttribute(19, "Visible", showError);
            builder.AddAttribute(20, "VisibleChanged", EventCallback.Factory.Create<bool>(this, value => showError = value));
            builder.AddAttribute(21, "ChildContent", new RenderFragment(RenderError));
            builder.CloseComponent();
        }

        /// <summary>
        /// Wraps one RadzenNumeric in a labelled form field inside a region, so its inner sequence
        /// numbers never clash with the caller's; Min is 0 and Max is the caller's limit (23 for
        /// hours, 59 for minutes), so the values passed to new TimeSpan stay in range. Because the
        /// EventCallback is created with this as receiver, each setValue call re-renders the
        /// dialog.
        /// </summary>
        private void RenderTimeField(RenderTreeBuilder builder, int sequence, string label, decimal max, int value, Action<int> setValue, Expression<Func<int>> valueExpression)
        {
            builder.OpenRegion(sequence);
            builder.OpenComponent<RadzenFormField>(0);
            builder.AddAttribute(1, "Text", label);
            builder.AddAttribute(2, "Variant", Variant.Outlined);
            builder.AddAttribute(3, "Style", "width: 100%");
            builder.AddAttribute(4, "ChildContent", new RenderFragment(field =>
            {
                field.OpenComponent<RadzenNumeric<int>>(0);
                field.AddAttribute(1, "Min", 0m);
                field.AddAttribute(2, "Max", max);
                field.AddAttribute(3, "Placeholder", "00");
                field.AddAttribute(4, "Value", value);
                field.AddAttribute(5, "ValueChanged", EventCallback.Factory.Create<int>(this, setValue));
                field.AddAttribute(6, "ValueExpression", valueExpression);
                field.CloseComponent();
            }));
            builder.CloseComponent();
            builder.CloseRegion();
        }

        private void RenderButtons(RenderTreeBuilder builder)
        {
            builder.OpenComponent<RadzenButton>(0);
            builder.AddAttribute(1, "ButtonStyle", ButtonStyle.Success);
            builder.AddAttribute(2, "Icon", "schedule");
            builder.AddAttribute(3, "Text", "Update Initial Sync Time");
            builder.AddAttribute(4, "class", "rz-my-2 rz-ml-auto");
            // Wires the button to UpdateTime, where validation and saving happen.
            builder.AddAttribute(5, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, UpdateTime));
            builder.CloseComponent();

            builder.OpenComponent<RadzenButton>(6);
            // Cancel closes with a result of true and leaves the settings untouched.
            builder.AddAttribute(7, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, args => dialogService.Close(true)));
            builder.AddAttribute(8, "Text", "Cancel");
            builder.AddAttribute(9, "ButtonStyle", ButtonStyle.Light);
            builder.CloseComponent();
        }

        private void RenderError(RenderTreeBuilder builder)
        {
            builder.OpenComponent<RadzenStack>(0);
            builder.AddAttribute(1, "Orientation", Orientation.Horizontal);
            builder.AddAttribute(2, "AlignItems", AlignItems.Center);
            builder.AddAttribute(3, "Gap", "5px");
            builder.AddAttribute(4, "JustifyContent", JustifyContent.Right);
            builder.AddAttribute(5, "ChildContent", new RenderFragment(content => content.AddContent(0, errorMessage)));
            builder.CloseComponent();
        }

        protected override async Task OnInitializedAsync()
        {
            await base.OnInitializedAsync();
            // Seeds the inputs from the stored value, e.g. a SyncTime of 06:45 gives hour 6 and
            // minute 45, overwriting the DateTime.Now default.
            newtime = _settings.CurrentValue.Service.SyncTime;
            hour = newtime.Hour;
            minute = newtime.Minute;
            
            // The 5000 ms timer is one-shot (AutoReset false) and starts disabled; UpdateTime
            // starts it only when validation fails.
            errorTimeout = new Timer(5000);
            errorTimeout.Elapsed += hideError;
            errorTimeout.AutoReset = false;
            errorTimeout.Enabled = false;
        }

        /// <summary>
        /// Resets showError first, so the flag ends up reflecting only this attempt's validation.
        /// </summary>
        private void UpdateTime()
        {
            showError = false;
            var ts = new TimeSpan(hour, minute, 00);
            newtime = TimeOnly.FromTimeSpan(ts);
            // Only AdditionalSyncTimes[0] is compared, e.g. with a first entry of 07:00, 06:30
            // gives 07:30 > 07:00 and is rejected, while 06:00 gives exactly 07:00 and passes;
            // with an empty list every time is accepted.
            if (_settings.CurrentValue.Service.AdditionalSyncTimes.Count > 0)
            {
                //check to make sure newtime is at least one hour before any AdditionalSyncTimes
                if (newtime.ToTimeSpan() + TimeSpan.FromHours(1) > _settings.CurrentValue.Service.AdditionalSyncTimes[0].ToTimeSpan())
                {
                    errorMessage = "Initial sync time must be at least 1 hour before the first additional sync time.";
                    showError = true;
                }
            }
            // On failure the dialog stays open with the alert shown until the timer fires.
            if (showError)
            {
                errorTimeout.Start();
            }
            else
            {
                showError = false;
                errorMessage = String.Empty;
                // Assigns into the object CurrentValue returns, then closes the dialog without a
                // result.
                _settings.CurrentValue.Service.SyncTime = newtime;
                dialogService.Close();
            }
        }
        
        /// <summary>
        /// Elapsed runs on a thread-pool thread, so hiding the error and the re-render are marshalled through InvokeAsync
        /// onto the component's dispatcher.
        /// </summary>
        private void hideError(Object? source, ElapsedEventArgs e)
        {
            // Stopping keeps the timer idle until the next failed update starts it again.
            errorTimeout.Stop();
            InvokeAsync(() =>
            {
                showError = false;
                StateHasChanged();
            });
        }
        
        public void Dispose()
        {
            // Null-conditional because the timer is created only in OnInitializedAsync.
            errorTimeout?.Dispose();
        }
    }
}
