/*
 * A Blazor dialog that appends one entry to Service.AdditionalSyncTimes in the shared settings.
 * OnInitializedAsync proposes a time one hour after the last additional time, or after the main
 * SyncTime if there is none. The user edits hour and minute in two bounded numeric inputs. AddTime
 * enforces a cap of four entries and requires at least one hour after the preceding time. A valid,
 * not yet listed time is appended and the dialog closes. A rejected time shows a danger alert that
 * a one-shot timer hides five seconds later.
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
    public class SyncTimesDialog : ComponentBase, IDisposable
    {
        [Inject]
        private DialogService dialogService { get; set; }

        [Inject]
        private IOptionsMonitor<Data.Settings> _settings { get; set; }
        
        private string errorMessage = String.Empty;

        private bool showError;

        /// <summary>
        /// Bound two-way to the numeric inputs; AddTime turns them into newtime with seconds fixed
        /// at zero.
        /// </summary>
        private int hour;
        private int minute;
        private TimeOnly newtime = TimeOnly.FromDateTime(DateTime.Now);
        /// <summary>
        /// Assigned in OnInitializedAsync; null until then.
        /// </summary>
        private Timer errorTimeout = null!;

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<RadzenStack>(0);
            builder.AddAttribute(1, "ChildContent", new RenderFragment(RenderContent));
            builder.CloseComponent();
        }

        /// <summary>
        /// Renders the time-field row (sequences 0–5), the button row (6–10) and the alert (11–21)
        /// as fixed-sequence siblings.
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
            // showError drives the alert's visibility on each render, and VisibleChanged writes
            // the alert's changes back to it.
            builder.AddAttribute(19, "Visible", showError);
            builder.AddAttribute(20, "VisibleChanged", EventCallback.Factory.Create<bool>(this, value => showError = value));
            builder.AddAttribute(21, "ChildContent", new RenderFragment(RenderError));
            builder.CloseComponent();
        }

        /// <summary>
        /// Opens a region at the caller's sequence so both fields can use inner sequences 0–6; the
        /// Max argument (23 or 59) keeps the later TimeSpan constructor in range, and the receiver
        /// this makes each value change re-render the dialog.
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
            builder.AddAttribute(2, "Icon", "more_time");
            builder.AddAttribute(3, "Text", "Add Sync Time");
            builder.AddAttribute(4, "class", "rz-my-2 rz-ml-auto");
            // Click runs AddTime, which validates and appends.
            builder.AddAttribute(5, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, AddTime));
            builder.CloseComponent();

            builder.OpenComponent<RadzenButton>(6);
            // Cancel closes with true and adds nothing.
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
            if (_settings.CurrentValue.Service.AdditionalSyncTimes.Count > 0)
            {
                // TimeOnly.AddHours wraps past midnight, e.g. a last entry of 23:30 proposes
                // 00:30.
                newtime = _settings.CurrentValue.Service.AdditionalSyncTimes.Last().AddHours(1);
                hour = newtime.Hour;
                minute = newtime.Minute;
            }
            else
            {
                // With no additional times the proposal follows the main time, e.g. SyncTime 06:00
                // proposes 07:00.
                newtime = _settings.CurrentValue.Service.SyncTime.AddHours(1);
                hour = newtime.Hour;
                minute = newtime.Minute;
            }
            
            // One-shot 5000 ms timer, disabled until a rejected add starts it.
            errorTimeout = new Timer(5000);
            errorTimeout.Elapsed += hideError;
            errorTimeout.AutoReset = false;
            errorTimeout.Enabled = false;
        }

        /// <summary>
        /// Clears showError first so only this attempt's checks can raise it; the branches below
        /// are chosen by how many additional times exist.
        /// </summary>
        private void AddTime()
        {
            showError = false;
            var ts = new TimeSpan(hour, minute, 00);
            newtime = TimeOnly.FromTimeSpan(ts);
            Console.WriteLine("Additional Sync Times Count: " + _settings.CurrentValue.Service.AdditionalSyncTimes.Count.ToString());
            if (_settings.CurrentValue.Service.AdditionalSyncTimes.Count == 0)
            {
                // The new time must not be earlier than SyncTime plus one hour, using TimeSpan
                // arithmetic that does not wrap, e.g. SyncTime 06:00 requires 07:00 or later; with
                // SyncTime 23:30 the bound is 24:30, which no hour and minute pair reaches.
                if (newtime.ToTimeSpan() < _settings.CurrentValue.Service.SyncTime.ToTimeSpan() + TimeSpan.FromHours(1))
                {
                    errorMessage = "Additional sync times must be at least 1 hour after the main sync time.";
                    showError = true;
                }
            }
            else if (_settings.CurrentValue.Service.AdditionalSyncTimes.Count > 0 && _settings.CurrentValue.Service.AdditionalSyncTimes.Count < 4)
            {
                // With one to three entries, only the last one is compared, e.g. a last entry of
                // 12:00 rejects 12:59 and accepts 13:00.
                var lastTime = _settings.CurrentValue.Service.AdditionalSyncTimes.Last();
                if (newtime.ToTimeSpan() < lastTime.ToTimeSpan() + TimeSpan.FromHours(1))
                {
                    errorMessage = "Additional sync times must be at least 1 hour after the last additional sync time.";
                    showError = true;
                }
            }
            else if (_settings.CurrentValue.Service.AdditionalSyncTimes.Count >= 4)
            {
                // With four or more entries the time is rejected regardless of its value.
                errorMessage = "You can only have a maximum of 4 additional sync times.";
                showError = true;
            }
            
            // A rejected time leaves the dialog open with the alert, which the timer hides after
            // five seconds.
            if (showError)
            {
                errorTimeout.Start();
            }
            else
            {
                showError = false;
                errorMessage = String.Empty;
                // If the time is already listed, nothing is added and the dialog stays open;
                // otherwise the time is appended to the object CurrentValue returns and the dialog
                // closes.
                if (_settings.CurrentValue.Service.AdditionalSyncTimes.Contains(newtime) == false)
                {
                    _settings.CurrentValue.Service.AdditionalSyncTimes.Add(newtime);
                    dialogService.Close();
                }
            }
        }

        /// <summary>
        /// Runs on the timer's thread, so hiding the error and StateHasChanged go through InvokeAsync.
        /// </summary>
        private void hideError(Object? source, ElapsedEventArgs e)
        {
            // Stopping leaves the one-shot timer ready for the next failed add.
            errorTimeout.Stop();
            InvokeAsync(() =>
            {
                showError = false;
                StateHasChanged();
            });
        }
        public void Dispose()
        {
            // Uses ?. because the timer exists only after OnInitializedAsync has run.
            errorTimeout?.Dispose();
        }
    }
}
