using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Options;

using System;
using System.IO;
using System.Reflection;
using System.Text.Json;
using System.Threading.Tasks;

using torveDex.Data;
using static torveDex.Data.Settings.UserObject.ADGroup;
using GroupType = torveDex.Data.Settings.UserObject.ADGroup.GroupType;

namespace torveDex.Services
{
    /// <summary>
    /// Saves the bound settings to settings.json beside the program and migrates stored values when
    /// the program is upgraded.
    /// </summary>
    public class SettingsService : ISettingsService
    {
        private IOptionsMonitor<Settings> _settings;
        private ISyncLoggingService _logging;
        private IConfiguration _configuration;

        private readonly string settingsfile = "settings.json";

        public SettingsService(IOptionsMonitor<Settings> settings, ISyncLoggingService logging, IConfiguration configuration)
        {
            _settings = settings;
            _logging = logging;
            _configuration = configuration;
        }

        /// <summary>
        /// With backup set, writes a timestamped copy and leaves settings.json alone; otherwise
        /// overwrites settings.json and stamps the running assembly's version.
        /// </summary>
        public async Task UpdateSettingsAsync(bool backup = false)
        {
            try
            {
                string configpath = System.AppDomain.CurrentDomain.BaseDirectory;
                if (!configpath.EndsWith(Path.DirectorySeparatorChar)) configpath += Path.DirectorySeparatorChar;
                if (backup)
                {
                    // Second-level timestamps keep backups distinct unless two are made within the
                    // same second, when the later overwrites.
                    string backupname = $"settings_backup_{DateTime.Now.ToString("yyyyMMdd_HHmmss")}.json";
                    configpath = configpath + backupname;
                    if (_settings.CurrentValue.Version == null)
                    {
                        // avoid us not having an assembly version? 
                        _settings.CurrentValue.Version = new Version(3, 0, 8, 0);
                    }
                }
                else 
                {
                    configpath += settingsfile;
                    // Stamping the version only on the main save means a backup keeps the version
                    // it was taken from.
                    _settings.CurrentValue.Version = Assembly.GetEntryAssembly().GetName().Version;
                }

                // Update the last commited date - use this value to verify everything went well!
                _settings.CurrentValue.LastCommit = DateTime.Now;

                var settings = new { Config = _settings.CurrentValue };

                using (FileStream fs = File.Create(configpath))
                {
                    JsonSerializerOptions options = new JsonSerializerOptions
                    {
                        WriteIndented = true
                    };
                    await JsonSerializer.SerializeAsync(fs, settings, options);
                }
                // Reload at once, so that no other file's reload rebinds the settings from the old file.
                if (!backup) (_configuration as IConfigurationRoot)?.Reload();
            }
            catch (System.Exception ex)
            {
                // Exceptions are logged and swallowed, so a failed backup does not stop the
                // migration that follows.
                _logging.Log(Level.Error, $"An Exception Occurred in Function UpdateSettingsAsync(backup={backup.ToString()}); Exception: {ex.Message}");
            }
        }

        #region On Update Tasks

        public void UpdateSettings(Version version)
        {
            //Convert the verison to string to be able to use swith cases
            string versionTag = version.ToString(3);
            switch (versionTag)
            {
                case "3.0.9":
                    try
                    {
                        //backup settings first
                        UpdateSettingsAsync(true).Wait();

                        //Checking students and staff ADGroup types are greater then 1, e.g. set by someone
                        //If so incrementing group types, as we have intervened a new type of group type Year0
                        //This is introduced in 3.0.9
                        if (_settings.CurrentValue.Students.ADGroups.Groups != null && _settings.CurrentValue.Students.ADGroups.Groups.Count > 0)
                        {
                            // Stored group types are numbers, so each type from Year0 upward
                            // moves up by one to make room for the new type.
                            foreach (var group in _settings.CurrentValue.Students.ADGroups.Groups)
                            {
                                // Running this step twice on the same settings would shift the
                                // types again; it relies on being called once per upgrade.
                                if (group.Type >= GroupType.Year0)
                                {
                                    group.Type++;
                                }
                            }
                        }

                        if (_settings.CurrentValue.Staff.ADGroups.Groups != null && _settings.CurrentValue.Staff.ADGroups.Groups.Count > 0)
                        {
                            foreach (var group in _settings.CurrentValue.Staff.ADGroups.Groups)
                            {
                                if (group.Type >= GroupType.Year0)
                                {
                                    group.Type++;
                                }
                            }
                        }

                        //The idea is, when user updates first time we will set AuditMode to True
                        //So when first time of upgradation occurs, all Failed Authenticated Users can be moved in a group
                        //In this way old users who are not in Students or Staff documents can be moved to a group
                        _settings.CurrentValue.Service.AuditMode = true;

                        //save settings to file lastly
                        UpdateSettingsAsync().Wait();
                        _logging.Log(Level.Info, $"Student and Staff AD group Types have been updated for version 3.0.9");
                    }
                    catch (System.Exception ex)
                    {
                        _logging.Log(Level.Error, $"An Exception Occurred in Function UpdateSettings({version.ToString(3)}); Exception: {ex.Message}");
                    }
                    break;
                case "3.1.1":
                    try
                    {
                        //backup settings first
                        UpdateSettingsAsync(true).Wait();

                        //Checking students and staff ADGroup types are greater then 1, e.g. set by someone
                        //If so incrementing group types, as we have intervened a new type of group type ExceptionWildCard
                        //This is introduced in 3.1.1
                        if (_settings.CurrentValue.Students.ADGroups.Groups != null && _settings.CurrentValue.Students.ADGroups.Groups.Count > 0)
                        {
                            foreach (var group in _settings.CurrentValue.Students.ADGroups.Groups)
                            {
                                // Only groups stored exactly at ExceptionWildCard move up one,
                                // freeing that value for the new type; other values keep their
                                // numbers.
                                if (group.Type == GroupType.ExceptionWildCard)
                                {
                                    group.Type++;
                                }
                            }
                        }

                        if (_settings.CurrentValue.Staff.ADGroups.Groups != null && _settings.CurrentValue.Staff.ADGroups.Groups.Count > 0)
                        {
                            foreach (var group in _settings.CurrentValue.Staff.ADGroups.Groups)
                            {
                                if (group.Type == GroupType.ExceptionWildCard)
                                {
                                    group.Type++;
                                }
                            }
                        }

                        //The idea is, when user updates first time we will set AuditMode to True
                        //So when first time of upgradation occurs, all Failed Authenticated Users can be moved in a group
                        //In this way old users who are not in Students or Staff documents can be moved to a group
                        _settings.CurrentValue.Service.AuditMode = true;

                        //save settings to file lastly
                        UpdateSettingsAsync().Wait();
                        _logging.Log(Level.Info, $"Student and Staff AD group Types have been updated for version 3.1.1");
                    }
                    catch (System.Exception ex)
                    {
                        _logging.Log(Level.Error, $"An Exception Occurred in Function UpdateSettings({version.ToString(3)}); Exception: {ex.Message}");
                    }
                    break;
                default:
                    _logging.Log(Level.Warning, $"No update function found for version {version}");
                    break;
            }
        }

        #endregion
    }
}
