/*
 * Contract to fetch students, staff and groups for one year under a SyncJob, each returned as a
 * list, and to run a sync.
 */
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;

using Microsoft.Extensions.Logging;

using Newtonsoft.Json;

using static torveDex.Data.HelixData;
using torveDex.Entities;

namespace torveDex.Services;

public interface IHelixApiService
{
    Task<List<Student>> GetStudents(int year, SyncJob syncJob);
    Task<List<StaffMember>> GetStaff(int year, SyncJob syncJob);
    Task<List<Group>> GetGroups(int year, SyncJob syncJob);
    Task RunSyncAsync();
}
