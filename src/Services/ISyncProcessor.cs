/*
 * Contract for handling one set of SyncData within a given SyncJob.
 */
using torveDex.Data;
using torveDex.Entities;

namespace torveDex.Services;

public interface ISyncProcessor
{
    Task ProcessDataAsync(SyncData syncData, SyncJob syncJob);
}
