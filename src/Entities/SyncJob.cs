/*
 * Property holder for a sync job: code, time stamp, log and data file names, type and audit flag,
 * with no behaviour.
 */
namespace torveDex.Entities
{
    public class SyncJob
    {
        public string JobCode { get; set; }
        public DateTime TimeStamp { get; set; }
        public string LogFile { get; set; }
        public string DataFile { get; set; }
        public SyncType SyncType { get; set; }
        public bool AuditMode { get; set; }
    }
}
