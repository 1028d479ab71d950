/*
 * Log severities ordered from Trace at 0 up to Critical at 5.
 */
namespace torveDex.Services;

public enum Level
{
    Trace = 0,
    Debug = 1,
    Info = 2,
    Warning = 3,
    Error = 4,
    Critical = 5
}
