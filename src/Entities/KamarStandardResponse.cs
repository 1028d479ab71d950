/*
 * Minimal response: the constructor creates SMSDirectoryData with Error 0 and Result an empty
 * string, so a new object holds no nulls.
 */
namespace torveDex.Entities
{
    public class KamarStandardResponse
    {
        public KamarStandardResponse()
        {
            SMSDirectoryData = new Smsdirectorydata();
        }

        public Smsdirectorydata SMSDirectoryData { get; set; }

        public class Smsdirectorydata
        {
            public int Error { get; set; }
            public string Result { get; set; } = string.Empty;
        }
    }
}
