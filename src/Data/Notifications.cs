/*
 * Holds notifications, each a version, message and detail string; Messages starts as an empty
 * list, not null.
 */
using System.Collections.Generic;

namespace torveDex.Data
{
    public class Notifications
    {
        public List<Notification> Messages { get; set; } = new List<Notification>();

        public class Notification
        {
            public string Version { get; set; }
            public string Message { get; set; }
            public string Detail { get; set; }
        }
    }
}
