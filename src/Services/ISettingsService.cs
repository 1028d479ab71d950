/*
 * Contract to update settings asynchronously, optionally with backup, or from a System.Version.
 */
using static torveDex.Data.Settings;

namespace torveDex.Services;

public interface ISettingsService
{
    Task UpdateSettingsAsync(bool backup = false);
    void UpdateSettings(System.Version version);
}
