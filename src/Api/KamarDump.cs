/*
 * Outer holder whose only member is the Smsdirectorydata directory record.
 */
namespace torveDex.Api
{
    internal class KamarDump
    {
        public Smsdirectorydata SMSDirectoryData { get; set; }
    }
}
