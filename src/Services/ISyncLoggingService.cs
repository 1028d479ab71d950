namespace torveDex.Services;

/// <summary>
/// Service for providing task specific logging
/// </summary>
/// <remarks>
/// This service can be given a log file name, when it gets to be shutdown,
/// so you can keep an inmemory log (i.e a log per solvoRia task, and then write that 
/// when its finished.
/// </remarks>
public interface ISyncLoggingService
{
    string GetLogPath();
    /// <summary>
    /// When logfile is null the message has no task-specific file, so per-task output needs the
    /// name passed in.
    /// </summary>
    void Log(Level lvl, string msg, string? logfile = null);
}
