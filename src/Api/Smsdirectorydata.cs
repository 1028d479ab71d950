/*
 * Record with nullable instance ID, numeric Datetime and version, plus Sync and Sms strings.
 */
namespace torveDex.Api
{
    internal class Smsdirectorydata
    {
        public int? InstanceID { get; set; }

        public long? Datetime { get; set; }

        public string Sync { get; set; }

        public string Sms { get; set; }

        public int? Version { get; set; }
    }
}
