/*
 * Keeps a list of versioned notification messages inside the monitored Notifications options and
 * mirrors each change to notifications.json in the application base directory. AddNotification and
 * RemoveNotification edit the list held by CurrentValue in place. They then block on
 * UpdateNotificationsAsync, which rewrites the whole file, so the in-memory list and the file stay
 * in step. GetNotifications reads that same list.
 */
using Microsoft.Extensions.Options;

using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;

using torveDex.Data;

namespace torveDex.Services
{
    public class NotificationService : INotificationService
    {
        private IOptionsMonitor<Notifications> _notifications;
        private ISyncLoggingService _logging;

        private readonly string notificationsfile = "notifications.json";

        public NotificationService(IOptionsMonitor<Notifications> notifications, ISyncLoggingService logging)
        {
            _notifications = notifications;
            _logging = logging;
        }

        /// <summary>
        /// Adds a separator only when the base directory lacks one, wraps the options under a
        /// top-level Notifications property, and overwrites any existing file through File.Create.
        /// Any failure is logged and swallowed, so callers never see it.
        /// </summary>
        public async Task UpdateNotificationsAsync()
        {
            try
            {
                string configpath = System.AppDomain.CurrentDomain.BaseDirectory;
                if (!configpath.EndsWith(Path.DirectorySeparatorChar)) configpath += Path.DirectorySeparatorChar;
                configpath += notificationsfile;

                var notifics = new { Notifications = _notifications.CurrentValue };

                using (FileStream fs = File.Create(configpath))
                {
                    JsonSerializerOptions options = new JsonSerializerOptions
                    {
                        WriteIndented = true
                    };
                    await JsonSerializer.SerializeAsync(fs, notifics, options);
                }
            }
            catch (System.Exception ex)
            {
                _logging.Log(Level.Error, $"An Exception Occurred in Function UpdateNotificationsAsync(); Exception: {ex.Message}");
            }
        }

        public void AddNotification(string version, string message, string detail)
        {
            // Creates the list on first use so the Add below always has a list to add to.
            if (_notifications.CurrentValue.Messages == null)
            {
                _notifications.CurrentValue.Messages = new List<Notifications.Notification>();
            }

            _notifications.CurrentValue.Messages.Add(new Notifications.Notification { Version = version, Message = message, Detail = detail });

            // Blocks until the file is rewritten. Versions are not checked for duplicates, so the
            // same version can be added twice.
            UpdateNotificationsAsync().Wait();

            _logging.Log(Level.Info, $"Notification added for version {version}");
        }

        public void RemoveNotification(string version)
        {
            if (_notifications.CurrentValue.Messages != null)
            {
                // Only the first message with a matching version is removed. Nothing is written or
                // logged when there is no match.
                var notific = _notifications.CurrentValue.Messages.FirstOrDefault(n => n.Version == version);
                if (notific != null)
                {
                    _notifications.CurrentValue.Messages.Remove(notific);

                    UpdateNotificationsAsync().Wait();

                    _logging.Log(Level.Info, $"Notification removed for version {version}");
                }
            }
        }

        public List<Notifications.Notification> GetNotifications()
        {
            // Returns the live list from CurrentValue, so changes the caller makes alter the
            // stored notifications. When that list is null, the caller gets a new empty list that
            // is not stored.
            return _notifications.CurrentValue.Messages != null ? _notifications.CurrentValue.Messages : new List<Notifications.Notification>();
        }
    }
}
