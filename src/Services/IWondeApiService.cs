using static torveDex.Data.WondeData;
using torveDex.Entities;

namespace torveDex.Services
{
    /// <summary>
    /// Base Class to all API service derived classes
    /// </summary>
    public interface IWondeApiService
    {
        /// <summary>
        /// Unlike the Helix service there is no year argument; each call needs only the running
        /// job.
        /// </summary>
        Task<Students> GetStudents(SyncJob syncJob);

        Task<Staff> GetStaff(SyncJob syncJob);

        Task<Groups> GetGroups(SyncJob syncJob);

        Task RunSyncAsync();
    }
}
