/*
 * Manages notifications identified by a version string: add, remove by version, list them, and
 * refresh asynchronously.
 */
namespace torveDex.Services;

public interface INotificationService
{
    Task UpdateNotificationsAsync();
    void AddNotification(string version, string message, string detail);
    void RemoveNotification(string version);
    List<Data.Notifications.Notification> GetNotifications();
}
