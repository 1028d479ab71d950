/*
 * Tracks running sync jobs as an in-memory list of job codes and start times, so other code can
 * ask whether any job is active or how many are listed.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace torveDex.Services
{
    public class SyncJobMonitor : ISyncJobMonitor
    {
        private readonly ISyncLoggingService _logging;

        private List<SyncJob> _syncjobs = new List<SyncJob>();

        public SyncJobMonitor(ISyncLoggingService logging)
        {
            _logging = logging;
        }

        public bool ActiveJobs()
        {
            // True while at least one job is listed, however long it has been running.
            if(_syncjobs.Count() > 0)
            {
                return true;
            }

            return false;
        }

        public void AddJob(string jobCode)
        {
            // Duplicate codes are allowed; each call adds its own entry.
            _syncjobs.Add(new SyncJob { JobCode = jobCode, StartTime = DateTime.Now });

            _logging.Log(Level.Debug, $"SyncJobMonitor: Job Code Added: {jobCode}");
        }

        public int GetJobCount()
        {
            return _syncjobs.Count;
        }

        public void RemoveJob(string jobCode)
        {
             // Removes every entry with this code, so duplicates go together. An unknown code
             // changes nothing but is still logged.
             _syncjobs.RemoveAll(i => i.JobCode.Equals(jobCode));

            _logging.Log(Level.Debug, $"SyncJobMonitor: Job Code Removed: {jobCode}");
        }

        public class SyncJob
        {
            public string JobCode { get; set; }

            public DateTime StartTime { get; set; }
        }

    }
}
