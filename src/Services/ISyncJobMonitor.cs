/*
 * Tracks sync jobs by code: add, remove, count, and whether any remain.
 */
namespace torveDex.Services;

public interface ISyncJobMonitor
{
    void AddJob(string jobCode);
    void RemoveJob(string jobCode);
    bool ActiveJobs();
    int GetJobCount();
}
