/*
 * Shows the notifications returned by INotificationService as a list of cards. OnInitializedAsync
 * loads the list, and BuildRenderTree draws one card for each entry. Each card shows the Version
 * as a heading, then the Message and Detail, and a Dismiss button. When the list is empty, a short
 * paragraph is drawn instead. Dismiss passes the card's Version to RemoveNotification, so the
 * service identifies each notification by its Version.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Options;
using Radzen;
using Radzen.Blazor;
using torveDex.Data;
using static torveDex.Data.Notifications;
using torveDex.Services;

namespace torveDex.Components.Dialog;

[Authorize]
public class NotificationsDialog : ComponentBase
{
    [Inject]
    private DialogService dialogService { get; set; } = default!;

    [Inject]
    private INotificationService _notificationService { get; set; } = default!;

    [Inject]
    private ISettingsService _settingsservice { get; set; } = default!;

    [Inject]
    private IOptionsMonitor<Settings> _settings { get; set; } = default!;

    /// <summary>
    /// Starts as an empty list, so a render before loading shows the empty message instead of
    /// failing.
    /// </summary>
    private List<Notification> notifications = new List<Notification>();

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The null check covers GetNotifications returning null, which also leads to the empty
        // message.
        if (notifications is not null && notifications.Count > 0)
        {
            // The same sequence numbers are reused on each pass of the loop. This is allowed
            // because each card is a sibling built from the same place in the code.
            foreach (var notification in notifications)
            {
                builder.OpenComponent<RadzenCard>(0);
                builder.AddComponentParameter(1, "Variant", Variant.Flat);
                builder.AddComponentParameter(2, "class", "rz-mb-4");
                builder.AddAttribute(3, "ChildContent", (RenderFragment)(card =>
                {
                    card.OpenComponent<RadzenStack>(4);
                    card.AddComponentParameter(5, "Orientation", Orientation.Vertical);
                    card.AddAttribute(6, "ChildContent", (RenderFragment)(content =>
                    {
                        content.OpenComponent<RadzenText>(7);
                        content.AddComponentParameter(8, "Text", notification.Version);
                        content.AddComponentParameter(9, "TextStyle", TextStyle.H5);
                        content.CloseComponent();

                        content.OpenComponent<RadzenText>(11);
                        content.AddComponentParameter(12, "Text", notification.Message);
                        content.AddComponentParameter(13, "TextStyle", TextStyle.Body1);
                        content.CloseComponent();

                        content.OpenComponent<RadzenText>(15);
                        content.AddComponentParameter(16, "Text", notification.Detail);
                        content.AddComponentParameter(17, "TextStyle", TextStyle.Body2);
                        content.CloseComponent();

                        content.OpenComponent<RadzenButton>(19);
                        content.AddComponentParameter(20, "Text", "Dismiss");
                        // The lambda captures this pass's notification, so each button removes its
                        // own card's Version. The local notifications list is not changed here.
                        content.AddComponentParameter(21, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, () => _notificationService.RemoveNotification(notification.Version)));
                        content.AddComponentParameter(22, "ButtonStyle", ButtonStyle.Info);
                        content.AddComponentParameter(23, "class", "rz-mt-4");
                        content.CloseComponent();
                    }));
                    card.CloseComponent();
                }));
                builder.CloseComponent();
            }
        }
        else
        {
            builder.AddMarkupContent(24, "<p>No notifications available.</p>");
        }
    }

    protected override async Task OnInitializedAsync()
    {
        await base.OnInitializedAsync();

        // Replaces the initial empty list with the list the service returns.
        notifications = _notificationService.GetNotifications();
    }
}
