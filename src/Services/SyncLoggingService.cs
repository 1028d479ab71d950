/*
 * Writes timestamped log lines both to the console and to a daily file in a Logs folder under the
 * application base directory. Debug lines are dropped unless the configured default log level is
 * Debug.
 */
using Microsoft.Extensions.Configuration;

using System;
using System.IO;

namespace torveDex.Services
{
    public class SyncLoggingService : ISyncLoggingService
    {
        private readonly IConfiguration _configuration;

        private StreamWriter sw;

        public SyncLoggingService(IConfiguration configuration)
        {
            _configuration = configuration;
        }

        public string GetLogPath()
        {
            string Logpath = AppDomain.CurrentDomain.BaseDirectory;
            if (!Logpath.EndsWith(Path.DirectorySeparatorChar)) Logpath += Path.DirectorySeparatorChar;
            Logpath += "Logs" + Path.DirectorySeparatorChar;

            // Creates the folder when it is missing and does nothing when it exists, so every call
            // can rely on it.
            Directory.CreateDirectory(Logpath);
            return Logpath;
        }

        public void Log(Level lvl, string msg, string logfile = null)
        {
            if (string.IsNullOrEmpty(logfile))
            {
                // The default is one file per day, named day-month-year without leading zeros.
                logfile = DateTime.Now.ToString("d-M-yyyy") + ".log";
            }

            string configLevel = _configuration["Logging:LogLevel:Default"];
            // Only the exact string Debug lets Debug lines through; every other level is always
            // written.
            if (lvl == Level.Debug && configLevel != "Debug") return;
           
            try
            {
                string filename = GetLogPath() + logfile;
               
                string logmsg = string.Format("{0:G}: [{1}] {2}", System.DateTime.Now, lvl.ToString().ToUpper(), msg);
                
                Console.WriteLine(logmsg);

                // Opens and closes the file for each line in append mode. FileShare.ReadWrite lets
                // others keep the file open for reading or writing meanwhile.
                using (FileStream fs = new FileStream(filename, FileMode.Append, FileAccess.Write, FileShare.ReadWrite))
                using (StreamWriter sw = new StreamWriter(fs))
                {                   
                    sw.WriteLine(logmsg);
                }
            }
            catch (Exception ex)
            {
                // Logging failures go to the console only and are never thrown to the caller.
                Console.WriteLine("ERROR: Function: Log(), Error: "+ ex.Message);
            }
        }

    }
}
