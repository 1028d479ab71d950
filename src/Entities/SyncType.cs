using System.Linq;
using System.Reflection.Metadata;

using torveDex.Data;

namespace torveDex.Entities;

/// <summary>
/// Numeric values are explicit, so they stay fixed if persisted or sent as numbers; only Full
/// removes stale entries.
/// </summary>
public enum SyncType
{
    /// <summary>
    /// check the files in the defined locations is up to date 
    /// </summary>
    Check = 0,

    /// <summary>
    /// Export all the files in the defined data source, and update the files 
    /// in the defined store (removing any that no longer appear
    /// </summary>
    Full = 1,

    /// <summary>
    /// Export and update the files defined in the data source,
    /// leaves any other files (from other sources) alone
    /// </summary>
    Part = 2
}
