
/*
 * Converts a deserialized directory export (a KamarData Rootobject) into a SyncData model of
 * school, groups, staff and students, then hands that model to the sync processor.
 * PreProcessKamarDataAsync registers the job with the job monitor, checks licence state and the
 * school number, and scores the export with a weighted warning count. It builds every group before
 * any user, so that each user's memberships can be resolved against the finished group list.
 * FormatKamarGroup and GetKamarGroupId share one id scheme, and the user loops find groups again
 * by recomputing ids rather than by holding references. DecryptPasswordFromKamar turns each stored
 * password into plain text, and ConvertKamarDateTime and ConvertKamarDate parse the export's
 * compact date formats on their own.
 */
using Newtonsoft.Json;

using System.Data;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

using Microsoft.Extensions.Options;

using torveDex.Data;
using torveDex.Entities;
using FileSystem = System.IO.File;
using static torveDex.Data.KamarData;
using System.Collections.Generic;
using System.Reflection;
using System.Linq;

namespace torveDex.Services
{
    /// <summary>
    /// KamarService
    /// </summary>
    public class KamarService
    {
        /// <summary>
        /// Read through CurrentValue at each use, so a settings change made while the service lives
        /// applies to the next lookup rather than being fixed at construction.
        /// </summary>
        IOptionsMonitor<Settings> _settings;
        ISettingsService _settingsService;
        ISyncLoggingService _logging;
        ISyncProcessor _syncProcessor;
        /// <summary>
        /// Tracks running jobs by job code. PreProcessKamarDataAsync adds the job on entry and
        /// removes it on each early exit and when there are no users to hand on.
        /// </summary>
        ISyncJobMonitor _syncJobMonitor;
        Utilities _utilities;
        AppLicence _licence;

        /// <summary>
        /// Only stores the collaborators it is given; no checks or work happen at construction.
        /// </summary>
        public KamarService(
            IOptionsMonitor<Settings> settings,
            ISettingsService settingsService,
            ISyncLoggingService logging,
            Utilities utilities,
            ISyncProcessor syncProcessor,
            AppLicence licence,
            ISyncJobMonitor syncJobMonitor)
        {
            _settings = settings;
            _settingsService = settingsService;
            _logging = logging;

            _utilities = utilities;
            _syncProcessor = syncProcessor;
            _licence = licence;
            _syncJobMonitor = syncJobMonitor;
        }

        /// <summary>
        /// Validates and converts one export, then starts processing it. The order matters: groups
        /// are created and deduplicated first, users are then linked to them by recomputed ids, and
        /// the data goes to the sync processor only if at least one staff member or student
        /// results. The method returns once processing has been started, not when it finishes.
        /// </summary>
        public async Task PreProcessKamarDataAsync(Rootobject? kamarData, SyncJob syncJob)
        {
            // Registered before the licence check, so the early returns below must remove the job
            // again.
            _syncJobMonitor.AddJob(syncJob.JobCode);

            var warningCount = 0;

            // Only full syncs re-run the licence check; other sync types rely on whatever licence
            // state the AppLicence instance already holds.
            if (syncJob.SyncType == SyncType.Full)
            {
                _licence.LicenceCheck();
            }

            // The job goes ahead if the app is licensed or within its grace period; otherwise it
            // is dropped from the monitor before anything is converted.
            if (!_licence.IsLicenced && !_licence.inGracePeriod)
            {
                _logging.Log(Level.Warning, "*** SOLVORIA IS NOT LICENCED, CANNOT RUN SYNC. ***");
                _syncJobMonitor.RemoveJob(syncJob.JobCode);
                return; //Not licenced
            }

            // Only the first school in the export is compared with the licensed school number.
            // Null-conditional access makes a missing export, directory or schools list yield
            // null, which fails the comparison unless the licence number is also null.
            if (kamarData?.SMSDirectoryData?.Schools?[0].MoeCode != _licence.SchoolNumber)
            {
                _logging.Log(Level.Warning, $"solvoRia is not licenced for {kamarData?.SMSDirectoryData?.Schools?[0].Name}");
                _syncJobMonitor.RemoveJob(syncJob.JobCode);
                return;
            }

            //Job Info
            _logging.Log(Level.Info, $"Processing Sync Job: {syncJob.JobCode}", syncJob.LogFile);
            // ToString(3) prints only the first three components of the entry assembly's version.
            _logging.Log(Level.Info, $"solvoRia Version:       {Assembly.GetEntryAssembly().GetName().Version.ToString(3)}", syncJob.LogFile);
            _logging.Log(Level.Info, $"Job Type:            {syncJob.SyncType.ToString().ToUpper()}", syncJob.LogFile);
            _logging.Log(Level.Info, $"Audit Mode:          {syncJob.AuditMode.ToString().ToUpper()}", syncJob.LogFile);

            // A failure to read the directory or its version here produces only a warning; the
            // checks below deal with the missing fields themselves.
            try
            {
                _logging.Log(Level.Info, $"SMS:                 KAMAR ({kamarData.SMSDirectoryData.Version.ToString()})", syncJob.LogFile);
            }
            catch (Exception ex)
            {
                _logging.Log(Level.Warning, "Failed to retrieve Kamar Version.", syncJob.LogFile);
                _logging.Log(Level.Debug, ex.Message, syncJob.LogFile);
            }

            _logging.Log(Level.Info, $"Checking Kamar data...", syncJob.LogFile);

            // Set inside the try below; the freshness check needs both values together.
            DateTime datetime;
            TimeSpan timeDifference;

            try
            {
                // A missing timestamp falls back to the current time, giving a difference of about
                // zero, so it passes the freshness check without adding a warning.
                if (kamarData?.SMSDirectoryData?.Datetime == null)
                {
                    datetime = DateTime.Now;
                }
                else
                {
                    // Datetime is turned into text with ToString and parsed as the 14-digit
                    // pattern yyyyMMddHHmmss using the current culture; any other shape throws and
                    // lands in the catch below.
                    datetime = DateTime.ParseExact(kamarData.SMSDirectoryData.Datetime.ToString(), "yyyyMMddHHmmss", null);
                }

                timeDifference = DateTime.Now - datetime;

                // The export must be between 0 and 300 seconds old, both ends included. A
                // timestamp in the future gives a negative difference and counts just like a stale
                // one: 301 seconds old and 10 seconds ahead each add one warning.
                if (timeDifference.TotalSeconds >= 0 && timeDifference.TotalSeconds <= 300)
                {
                    _logging.Log(Level.Debug, $"Kamar data verified to be generated within the last 5 minutes", syncJob.LogFile);
                }
                else
                {
                    // The age is printed as days.hours:minutes:seconds.
                    _logging.Log(Level.Warning, $"Kamar data was found to be in excess of 5 minutes old at {timeDifference.ToString(@"dd\.hh\:mm\:ss")}", syncJob.LogFile);
                    warningCount++;
                }
            }
            catch (Exception ex)
            {
                // An unparseable timestamp counts as one warning, the same weight as stale data.
                _logging.Log(Level.Error, $"Failed to convert datetime field from Kamar data: {kamarData.SMSDirectoryData.Datetime.ToString()}", syncJob.LogFile);
                _logging.Log(Level.Debug, $"Exception Message: {ex.Message}", syncJob.LogFile);
                _logging.Log(Level.Warning, $"Kamar DateTime field could not be verified.", syncJob.LogFile);
                warningCount++;
            }

            // A missing SMS name adds 10 rather than 1. With the divisor of 7 below, that alone
            // gives 143 percent, so a null SMS field ends the job.
            if (kamarData.SMSDirectoryData.Sms != null)
            {
                // The comparison is case-sensitive, so any spelling other than exactly 'KAMAR'
                // adds one warning.
                if (kamarData.SMSDirectoryData.Sms != "KAMAR")
                {
                    _logging.Log(Level.Warning, $"The SMS is reported as '{kamarData.SMSDirectoryData.Sms}' not 'KAMAR'", syncJob.LogFile);
                    warningCount++;
                }
            }
            else
            {
                _logging.Log(Level.Warning, $"The SMS field is null.", syncJob.LogFile);
                warningCount = warningCount + 10;
            }

            if (kamarData.SMSDirectoryData.Version != null)
            {
                // Versions below 2565 add one warning, as does a missing version below.
                if (kamarData.SMSDirectoryData.Version < 2565)
                {
                    _logging.Log(Level.Warning, $"The KAMAR version is older than the expected minimum version (2565): {kamarData.SMSDirectoryData.Version}", syncJob.LogFile);
                    warningCount++;
                }
            }
            else
            {
                _logging.Log(Level.Warning, $"The Version field is null.", syncJob.LogFile);
                warningCount++;
            }

            // Schools?.Length is non-null exactly when Schools is non-null. A null list weighs 10,
            // like a null SMS field, while an empty list adds only 1.
            if (kamarData.SMSDirectoryData.Schools?.Length != null)
            {
                if (kamarData.SMSDirectoryData.Schools.Length == 0)
                {
                    _logging.Log(Level.Warning, $"No Schools are present in the data.", syncJob.LogFile);
                    warningCount++;
                }
            }
            else
            {
                _logging.Log(Level.Warning, $"The Schools field is null.", syncJob.LogFile);
                warningCount = warningCount + 10;
            }

            // Count is the total the export declares and Data.Length is the number of records
            // actually present. A null Data array gives a null found count and is reported as a
            // mismatch; a missing Staff section adds nothing.
            if (kamarData.SMSDirectoryData.Staff != null)
            {
                var staffCountReported = kamarData.SMSDirectoryData.Staff?.Count;
                var staffCountFound = kamarData.SMSDirectoryData.Staff?.Data?.Length;
                if (staffCountReported != staffCountFound)
                {
                    _logging.Log(Level.Warning, $"Staff count mismatch to what is reported. Reported: {staffCountReported}, Found: {staffCountFound}", syncJob.LogFile);
                    warningCount++;
                }
            }

            // Same declared-versus-present check as for staff, with the same handling of a null
            // Data array.
            if (kamarData.SMSDirectoryData.Students != null)
            {
                var studentCountReported = kamarData.SMSDirectoryData.Students?.Count;
                var studentCountFound = kamarData.SMSDirectoryData.Students?.Data?.Length;
                if (studentCountReported != studentCountFound)
                {
                    _logging.Log(Level.Warning, $"Student count mismatch to what is reported. Reported: {studentCountReported}, Found: {studentCountFound}", syncJob.LogFile);
                    warningCount++;
                }
            }

            // The score is warnings over 7 as a rounded percentage, so the third ordinary warning
            // stops the job: 2 warnings give 28.57, rounded to 29, which passes; 3 give 42.86,
            // rounded to 43, which fails. Any weight-10 warning fails on its own. Math.Round
            // rounds exact halves to even, which only matters at a midpoint.
            var warningPercentage = Math.Round((((double)warningCount / 7) * 100));
            _logging.Log(Level.Debug, $"warningPercentage: {warningPercentage}", syncJob.LogFile);

            // The threshold is strictly greater than 33, so a score of exactly 33 would still
            // proceed.
            if (warningPercentage > 33)
            {
                _logging.Log(Level.Info, $"Data check warning percentage exceeds processing threshold, Processing will now end.", syncJob.LogFile);
                _logging.Log(Level.Info, $"Please review the logs for why processing has failed.", syncJob.LogFile);
                _syncJobMonitor.RemoveJob(syncJob.JobCode);
                return;
            }

            _logging.Log(Level.Info, $"Converting Kamar data...", syncJob.LogFile);

            // All later steps fill this one model; it is what gets saved and passed to the
            // processor.
            var syncData = new SyncData();

            // Only the first school gives the sync its name and number; any further schools in the
            // export are not used.
            syncData.School.Name = kamarData.SMSDirectoryData.Schools[0].Name;
            syncData.School.MoENumber = kamarData.SMSDirectoryData.Schools[0].MoeCode;

            _logging.Log(Level.Debug, $"School:      {syncData.School.Name} ({syncData.School.MoENumber})", syncJob.LogFile);

            if (kamarData.SMSDirectoryData.Staff != null)
            {
                // Logged as reported / found, the same two counts compared during the checks.
                _logging.Log(Level.Info, $"Staff:       {kamarData.SMSDirectoryData.Staff.Count.ToString()} / {kamarData.SMSDirectoryData.Staff.Data.Length.ToString()}", syncJob.LogFile);
            }
            else
            {
                _logging.Log(Level.Debug, $"Staff:       0", syncJob.LogFile);
            }

            if (kamarData.SMSDirectoryData.Students != null)
            {
                _logging.Log(Level.Info, $"Students:    {kamarData.SMSDirectoryData.Students.Count.ToString()} / {kamarData.SMSDirectoryData.Students.Data.Length.ToString()}", syncJob.LogFile);
            }
            else
            {
                _logging.Log(Level.Debug, $"Students:    0", syncJob.LogFile);
            }

            _logging.Log(Level.Info, $"Processing Groups...", syncJob.LogFile);

            // Tutor, house and whanau names are collected as distinct strings while scanning
            // students, and only turned into groups after the scan. These sets compare ordinally,
            // so names that differ only in case are kept separately here, but they later collapse
            // to one group because their ids are lowercased.
            HashSet<string> tGroups = new HashSet<string>();
            HashSet<string> hGroups = new HashSet<string>();
            HashSet<string> wGroups = new HashSet<string>();
            // Keyed on (Id, Type), so a group met through many members, or through both staff and
            // students, is added to syncData.Groups only once. The first occurrence wins, so its
            // formatted name, description and email are the ones kept.
            HashSet<(string Id, string Type)> processedGroups = new HashSet<(string, string)>();


            if (kamarData.SMSDirectoryData.Staff != null)
            {
                _logging.Log(Level.Debug, "Scanning Staff for Groups...", syncJob.LogFile);

                // Staff memberships are scanned first, so a group that staff and students share
                // takes its fields from the staff record.
                foreach (var staffMember in kamarData.SMSDirectoryData.Staff.Data)
                {
                    if (staffMember.Groups != null)
                    {
                        foreach (var kgroup in staffMember.Groups)
                        {
                            var group = new Data.SyncData.Group();

                            _logging.Log(Level.Debug, $"    -Calling FormatKamarGroup(): {kgroup.Type} | {kgroup.Name}{kgroup.Subject} {kgroup.Coreoption}", syncJob.LogFile);
                            // Returns null when no group settings exist for this type, when the
                            // name is empty, or when an exception pattern excludes it; such groups
                            // are simply not created.
                            group = FormatKamarGroup(kgroup, syncJob, false);

                            if (group != null)
                            {
                                // The key pairs the computed id with the lowercased type, matching
                                // how FormatKamarGroup fills both fields.
                                var groupTuple = (group.Id, group.Type);
                                if (!processedGroups.Contains(groupTuple))
                                {
                                    syncData.Groups.Add(group);
                                    processedGroups.Add(groupTuple);
                                    _logging.Log(Level.Debug, $"    -({group.Id}) {group.Type}: {group.Name}", syncJob.LogFile);
                                    _logging.Log(Level.Debug, $"    -({group.Id}) {group.Type}: {group.Name} [{group.FormattedName}]", syncJob.LogFile);
                                }
                            }
                        }
                    }
                }
            }

            // Students add their own groups, subject-level class groups, and the names for tutor,
            // house and whanau groups.
            if (kamarData.SMSDirectoryData.Students != null)
            {
                _logging.Log(Level.Debug, "Scanning Students for Groups...", syncJob.LogFile);

                foreach (var studentMember in kamarData.SMSDirectoryData.Students.Data)
                {
                    if (studentMember.Groups != null)
                    {
                        foreach (var kgroup in studentMember.Groups)
                        {
                            var group = new Data.SyncData.Group();

                            _logging.Log(Level.Debug, $"    -Calling FormatKamarGroup(): {kgroup.Type} | {kgroup.Name}{kgroup.Subject} {kgroup.Coreoption}", syncJob.LogFile);
                            // The first pass creates one group per class option, using the
                            // subject-and-option id.
                            group = FormatKamarGroup(kgroup, syncJob, false);

                            if (group != null)
                            {
                                var groupTuple = (group.Id, group.Type);
                                if (!processedGroups.Contains(groupTuple))
                                {
                                    syncData.Groups.Add(group);
                                    processedGroups.Add(groupTuple);
                                    _logging.Log(Level.Debug, $"    -({group.Id}) {group.Type}: {group.Name}", syncJob.LogFile);
                                }
                            }
                        }

                        // A second pass over class memberships creates subject-level groups. With
                        // topLevelClass true the id is just the lowercased subject, so every
                        // option of one subject maps to one group: subject MAT with options A and
                        // B gives mat-a, mat-b and a single mat. Only student memberships create
                        // these groups.
                        foreach (var kgroup in studentMember.Groups.Where(x => x.Type.ToLower() == "class"))
                        {
                            var group = new Data.SyncData.Group();

                            _logging.Log(Level.Debug, $"    -Calling FormatKamarGroup(): {kgroup.Type} | {kgroup.Subject}", syncJob.LogFile);
                            group = FormatKamarGroup(kgroup, syncJob, true);

                            if (group != null)
                            {
                                var groupTuple = (group.Id, group.Type);
                                if (!processedGroups.Contains(groupTuple))
                                {
                                    syncData.Groups.Add(group);
                                    processedGroups.Add(groupTuple);
                                    _logging.Log(Level.Debug, $"    -({group.Id}) {group.Type}: {group.Name}", syncJob.LogFile);
                                }
                            }
                        }
                    }

                    // Only students supply tutor, house and whanau names; a staff member's House
                    // is copied onto the user but creates no group.
                    if (!String.IsNullOrEmpty(studentMember.Tutor))
                    {
                        tGroups.Add(studentMember.Tutor);
                    }

                    if (!String.IsNullOrEmpty(studentMember.House))
                    {
                        hGroups.Add(studentMember.House);
                    }

                    if (!String.IsNullOrEmpty(studentMember.Whanau))
                    {
                        wGroups.Add(studentMember.Whanau);
                    }
                }
            }

            _logging.Log(Level.Debug, "Processing Tutor Groups.", syncJob.LogFile);
            foreach (string tgroup in tGroups)
            {
                // A synthetic record with Type Tutor sends the name through the same settings
                // lookup and naming path; a group is created only if a settings entry of type
                // tutor exists for this SMS.
                var kgroup = new Data.KamarData.Group { Type = "Tutor", Name = tgroup };
                var group = new Data.SyncData.Group();

                _logging.Log(Level.Debug, "    -Calling FormatKamarGroup()", syncJob.LogFile);
                group = FormatKamarGroup(kgroup, syncJob, false);

                if (group != null)
                {
                    var groupTuple = (group.Id, group.Type);
                    if (!processedGroups.Contains(groupTuple))
                    {
                        syncData.Groups.Add(group);
                        processedGroups.Add(groupTuple);
                        _logging.Log(Level.Debug, $"    -({group.Id}) {group.Type}: {group.Name}", syncJob.LogFile);
                    }
                }
            }

            _logging.Log(Level.Debug, "Processing House Groups.", syncJob.LogFile);
            foreach (string hgroup in hGroups)
            {
                // Same as tutor groups, but matched against a settings entry of type house.
                var kgroup = new Data.KamarData.Group { Type = "House", Name = hgroup };
                var group = new Data.SyncData.Group();

                _logging.Log(Level.Debug, "    -Calling FormatKamarGroup()", syncJob.LogFile);
                group = FormatKamarGroup(kgroup, syncJob, false);

                if (group != null)
                {
                    var groupTuple = (group.Id, group.Type);
                    if (!processedGroups.Contains(groupTuple))
                    {
                        syncData.Groups.Add(group);
                        processedGroups.Add(groupTuple);
                        _logging.Log(Level.Debug, $"    -({group.Id}) {group.Type}: {group.Name}", syncJob.LogFile);
                    }
                }
            }

            _logging.Log(Level.Debug, "Processing Whanau Groups.", syncJob.LogFile);
            foreach (string wgroup in wGroups)
            {
                // Same as tutor groups, but matched against a settings entry of type whanau.
                var kgroup = new Data.KamarData.Group { Type = "Whanau", Name = wgroup };
                var group = new Data.SyncData.Group();

                _logging.Log(Level.Debug, "    -Calling FormatKamarGroup()", syncJob.LogFile);
                group = FormatKamarGroup(kgroup, syncJob, false);

                if (group != null)
                {
                    var groupTuple = (group.Id, group.Type);
                    if (!processedGroups.Contains(groupTuple))
                    {
                        syncData.Groups.Add(group);
                        processedGroups.Add(groupTuple);
                        _logging.Log(Level.Debug, $"    -({group.Id}) {group.Type}: {group.Name}", syncJob.LogFile);
                    }
                }
            }

            //Process Staff
            _logging.Log(Level.Info, "Processing Staff...", syncJob.LogFile);

            // With no Staff section the staff list stays empty; together with an empty student
            // list, that ends the job at the final check.
            if (kamarData.SMSDirectoryData.Staff == null)
            {
                _logging.Log(Level.Info, "No Staff to process.", syncJob.LogFile);
            }
            else
            {
                foreach (var kmrStaff in kamarData.SMSDirectoryData.Staff.Data)
                {
                    _logging.Log(Level.Debug, "Staff Member:", syncJob.LogFile);
                    // Each record becomes a new User tagged as staff, then filled field by field.
                    Data.SyncData.User sMember = new();
                    sMember.UserType = Data.SyncData.UserType.Staff;

                    _logging.Log(Level.Debug, $"  -First Name:             {kmrStaff.Firstname}", syncJob.LogFile);
                    sMember.FirstName = kmrStaff.Firstname;

                    _logging.Log(Level.Debug, $"  -Last Name:              {kmrStaff.Lastname}", syncJob.LogFile);
                    sMember.LastName = kmrStaff.Lastname;

                    _logging.Log(Level.Debug, $"  -Title:                  {kmrStaff.Title}", syncJob.LogFile);
                    sMember.Title = kmrStaff.Title;

                    _logging.Log(Level.Debug, $"  -Staff Code:             {kmrStaff.Id}", syncJob.LogFile);
                    // The export's Id becomes StaffCode, while Uniqueid below becomes SMSId.
                    sMember.StaffCode = kmrStaff.Id;

                    _logging.Log(Level.Debug, $"  -Email:                  {kmrStaff.Email?.ToLower()}", syncJob.LogFile);
                    // Email and username are logged in lower case but stored with their original
                    // case.
                    sMember.Email = kmrStaff.Email;

                    _logging.Log(Level.Debug, $"  -Username:               {kmrStaff.Username?.ToLower()}", syncJob.LogFile);
                    sMember.Username = kmrStaff.Username;

                    // The log shows only whether a password exists, never its value.
                    _logging.Log(Level.Debug, $"  -Password:               {(string.IsNullOrEmpty(kmrStaff.PasswordEncrypted) ? string.Empty : "********")}", syncJob.LogFile);
                    // There are two distinct outcomes without a password: null when none was
                    // supplied, and an empty string when decryption failed.
                    sMember.Password = DecryptPasswordFromKamar(kmrStaff.PasswordEncrypted);

                    _logging.Log(Level.Info, $"  -SMS ID:                 {kmrStaff.Uniqueid?.ToString()}", syncJob.LogFile);
                    sMember.SMSId = kmrStaff.Uniqueid?.ToString();

                    _logging.Log(Level.Debug, $"  -House:                  {kmrStaff.House}", syncJob.LogFile);
                    sMember.House = kmrStaff.House;

                    _logging.Log(Level.Debug, $"  -Position:               {kmrStaff.Position}", syncJob.LogFile);
                    sMember.Position = kmrStaff.Position;

                    _logging.Log(Level.Debug, $"  -Mobile Number:          {kmrStaff.Mobile}", syncJob.LogFile);
                    sMember.MobileNumber = kmrStaff.Mobile;

                    try
                    {
                        // StartingDate is turned into text and parsed as yyyyMMdd. If that fails,
                        // an error is logged and StartDate keeps the value the User type gave it,
                        // which the finally block still logs.
                        sMember.StartDate = DateTime.ParseExact(kmrStaff.StartingDate.ToString(), "yyyyMMdd", null);
                    }
                    catch (Exception ex)
                    {
                        _logging.Log(Level.Error, $"Failed to convert Kamar date (startingdate) '{kmrStaff.StartingDate.ToString()}' for staff member '{kmrStaff.Firstname} {kmrStaff.Lastname}'", syncJob.LogFile);
                        _logging.Log(Level.Debug, $"Exception: {ex.Message}", syncJob.LogFile);
                    }
                    finally
                    {
                        _logging.Log(Level.Debug, $"  -Start Date:             {sMember.StartDate:dd/MM/yyyy}", syncJob.LogFile);
                    }

                    // Without a leaving date the user is never marked as a leaver here.
                    if (kmrStaff.LeavingDate != null)
                    {
                        try
                        {
                            sMember.LeavingDate = DateTime.ParseExact(kmrStaff.LeavingDate.ToString(), "yyyyMMdd", null);
                        }
                        catch (Exception ex)
                        {
                            _logging.Log(Level.Error, $"Failed to convert Kamar date (leavingdate) '{kmrStaff.LeavingDate.ToString()}' for staff member '{kmrStaff.Firstname} {kmrStaff.Lastname}'", syncJob.LogFile);
                            _logging.Log(Level.Debug, $"Exception: {ex.Message}", syncJob.LogFile);
                        }
                        finally
                        {
                            _logging.Log(Level.Debug, $"  -Leaving Date:           {sMember.LeavingDate:dd/MM/yyyy}", syncJob.LogFile);

                            // A leaving date earlier than the current moment marks the user as a
                            // leaver; a future date leaves IsLeaver unchanged. This check sits in
                            // finally, so it also runs after a failed parse, against whatever
                            // LeavingDate then holds.
                            if (DateTime.Now > sMember.LeavingDate)
                            {
                                _logging.Log(Level.Debug, $"  -Is Leaver:              True", syncJob.LogFile);
                                sMember.IsLeaver = true;
                            }
                        }
                    }
                    else
                    {
                        _logging.Log(Level.Debug, $"  -Leaving Date:           ", syncJob.LogFile);
                    }

                    // Memberships link to groups that already exist; nothing is created in this
                    // loop.
                    if (kmrStaff.Groups != null)
                    {
                        _logging.Log(Level.Debug, $"  -Groups:                 {kmrStaff.Groups.Length}", syncJob.LogFile);
                        _logging.Log(Level.Debug, $"    -Processing Staff Member Groups", syncJob.LogFile);

                        foreach (Data.KamarData.Group kgroup in kmrStaff.Groups)
                        {
                            // The id is recomputed by the same rules used when the group was
                            // created, then matched on Id and Type ignoring case. A membership
                            // whose group was skipped during creation finds nothing and is left
                            // out.
                            var groupId = GetKamarGroupId(kgroup, false);

                            var group = syncData.Groups.Where(x => x.Id.ToLower() == groupId.ToLower() && x.Type.ToLower() == kgroup.Type.ToLower()).FirstOrDefault();

                            if (group != null)
                            {
                                sMember.Groups.Add(group.Id);
                                _logging.Log(Level.Debug, $"    -({group.Id}) {group.Type}: {group.Name}", syncJob.LogFile);
                            }
                        }
                        // Subject-level class groups exist only if some student had that subject,
                        // because only student memberships created them above.
                        foreach (Data.KamarData.Group kgroup in kmrStaff.Groups.Where(x => x.Type.ToLower() == "class"))
                        {
                            var groupId = GetKamarGroupId(kgroup, true);

                            var group = syncData.Groups.Where(x => x.Id.ToLower() == groupId.ToLower() && x.Type.ToLower() == kgroup.Type.ToLower()).FirstOrDefault();

                            if (group != null)
                            {
                                sMember.Groups.Add(group.Id);
                                _logging.Log(Level.Debug, $"    -({group.Id}) {group.Type}: {group.Name}", syncJob.LogFile);
                            }
                        }
                    }
                    else
                    {
                        _logging.Log(Level.Debug, $"  -Groups:                 0", syncJob.LogFile);
                    }

                    _logging.Log(Level.Debug, $"  -Classification (Ext):   {kmrStaff.Classification}", syncJob.LogFile);
                    // Extended fields use fixed lowercase keys. Values are copied as they are and
                    // may be null, including when the Custom block is missing.
                    sMember.ExtendedFields.Add(new Data.SyncData.FieldObject { Field = "classification", Value = kmrStaff.Classification });

                    _logging.Log(Level.Debug, $"  -Registration No. (Ext): {kmrStaff.RegistrationNumber}", syncJob.LogFile);
                    sMember.ExtendedFields.Add(new Data.SyncData.FieldObject { Field = "registrationnumber", Value = kmrStaff.RegistrationNumber });

                    _logging.Log(Level.Debug, $"  -MoE Number (Ext):       {kmrStaff.MoeNumber}", syncJob.LogFile);
                    sMember.ExtendedFields.Add(new Data.SyncData.FieldObject { Field = "moenumber", Value = kmrStaff.MoeNumber });

                    _logging.Log(Level.Debug, $"  -Photocopier ID (Ext):   {kmrStaff.PhotocopierId}", syncJob.LogFile);
                    sMember.ExtendedFields.Add(new Data.SyncData.FieldObject { Field = "photocopierid", Value = kmrStaff.PhotocopierId });

                    _logging.Log(Level.Debug, $"  -Custom 1 (Ext):         {kmrStaff.Custom?.Custom1}", syncJob.LogFile);
                    sMember.ExtendedFields.Add(new Data.SyncData.FieldObject { Field = "custom1", Value = kmrStaff.Custom?.Custom1 });

                    _logging.Log(Level.Debug, $"  -Custom 2 (Ext):         {kmrStaff.Custom?.Custom2}", syncJob.LogFile);
                    sMember.ExtendedFields.Add(new Data.SyncData.FieldObject { Field = "custom2", Value = kmrStaff.Custom?.Custom2 });

                    _logging.Log(Level.Debug, $"  -Custom 3 (Ext):         {kmrStaff.Custom?.Custom3}", syncJob.LogFile);
                    sMember.ExtendedFields.Add(new Data.SyncData.FieldObject { Field = "custom3", Value = kmrStaff.Custom?.Custom3 });

                    _logging.Log(Level.Debug, $"  -Custom 4 (Ext):         {kmrStaff.Custom?.Custom4}", syncJob.LogFile);
                    sMember.ExtendedFields.Add(new Data.SyncData.FieldObject { Field = "custom4", Value = kmrStaff.Custom?.Custom4 });

                    _logging.Log(Level.Debug, $"  -Custom 5 (Ext):         {kmrStaff.Custom?.Custom5}", syncJob.LogFile);
                    sMember.ExtendedFields.Add(new Data.SyncData.FieldObject { Field = "custom5", Value = kmrStaff.Custom?.Custom5 });

                    syncData.Staff.Add(sMember);
                }

                _logging.Log(Level.Info, $"{syncData.Staff.Count} Staff Processed.", syncJob.LogFile);
            }

            //Process Students
            _logging.Log(Level.Info, $"Processing Students...", syncJob.LogFile);

            if (kamarData.SMSDirectoryData.Students == null)
            {
                _logging.Log(Level.Info, "No Students to process.", syncJob.LogFile);
            }
            else
            {
                foreach (var kmrStudent in kamarData.SMSDirectoryData.Students.Data)
                {
                    _logging.Log(Level.Debug, "Student:", syncJob.LogFile);
                    // Students are built the same way as staff, with their own set of fields.
                    Data.SyncData.User sMember = new();
                    sMember.UserType = Data.SyncData.UserType.Student;

                    _logging.Log(Level.Debug, $"  -First Name:             {kmrStudent.Firstname}", syncJob.LogFile);
                    sMember.FirstName = kmrStudent.Firstname;

                    _logging.Log(Level.Debug, $"  -Legal First Name:       {kmrStudent.Firstnamelegal}", syncJob.LogFile);
                    sMember.LegalFirstName = kmrStudent.Firstnamelegal;

                    _logging.Log(Level.Debug, $"  -Last Name:              {kmrStudent.Lastname}", syncJob.LogFile);
                    sMember.LastName = kmrStudent.Lastname;

                    _logging.Log(Level.Debug, $"  -Legal Last Name:        {kmrStudent.Lastnamelegal}", syncJob.LogFile);
                    sMember.LegalLastName = kmrStudent.Lastnamelegal;

                    _logging.Log(Level.Debug, $"  -Email:                  {kmrStudent.Email?.ToLower()}", syncJob.LogFile);
                    sMember.Email = kmrStudent.Email;

                    _logging.Log(Level.Debug, $"  -Username:               {kmrStudent.Username?.ToLower()}", syncJob.LogFile);
                    sMember.Username = kmrStudent.Username;

                    _logging.Log(Level.Debug, $"  -Password:               {(string.IsNullOrEmpty(kmrStudent.PasswordEncrypted) ? string.Empty : "********")}", syncJob.LogFile);
                    sMember.Password = DecryptPasswordFromKamar(kmrStudent.PasswordEncrypted);

                    _logging.Log(Level.Info, $"  -SMS ID:                 {kmrStudent.Uniqueid}", syncJob.LogFile);
                    // Uniqueid is logged at Info level and becomes the user's SMSId.
                    sMember.SMSId = kmrStudent.Uniqueid.ToString();

                    _logging.Log(Level.Debug, $"  -House:                  {kmrStudent.House}", syncJob.LogFile);
                    sMember.House = kmrStudent.House;

                    _logging.Log(Level.Debug, $"  -NSN:                    {kmrStudent.Nsn}", syncJob.LogFile);
                    sMember.Nsn = kmrStudent.Nsn;

                    _logging.Log(Level.Debug, $"  -Year Level:             {kmrStudent.YearLevel}", syncJob.LogFile);
                    sMember.YearLevel = kmrStudent.YearLevel;

                    _logging.Log(Level.Debug, $"  -Tutor Class:            {kmrStudent.Tutor}", syncJob.LogFile);
                    sMember.TutorClass = kmrStudent.Tutor;

                    _logging.Log(Level.Info, $"  -Student ID:             {kmrStudent.Id}", syncJob.LogFile);
                    // The export's Id becomes StudentId as text, or null when absent.
                    sMember.StudentId = kmrStudent.Id?.ToString();

                    _logging.Log(Level.Debug, $"  -Mobile Number:          {kmrStudent.Mobile}", syncJob.LogFile);
                    sMember.MobileNumber = kmrStudent.Mobile;

                    // Only a boarder value of 'full', in any case, counts; any other value or null
                    // gives false.
                    if (kmrStudent.Boarder?.ToLower() == "full")
                    {
                        sMember.IsBoarder = true;
                    }
                    else
                    {
                        sMember.IsBoarder = false;
                    }
                    _logging.Log(Level.Debug, $"  -Is Boarder:             {sMember.IsBoarder.ToString().ToUpper()}", syncJob.LogFile);

                    try
                    {
                        // DateBirth uses the same yyyyMMdd parse. A failure keeps the default date
                        // and is only logged, so the student is still processed.
                        sMember.DateOfBirth = DateTime.ParseExact(kmrStudent.DateBirth.ToString(), "yyyyMMdd", null);
                    }
                    catch (Exception ex)
                    {
                        _logging.Log(Level.Error, $"Failed to convert Kamar date (datebirth) '{kmrStudent.DateBirth.ToString()}' for student '{kmrStudent.Firstname} {kmrStudent.Lastname}'", syncJob.LogFile);
                        _logging.Log(Level.Debug, $"Exception: {ex.Message}", syncJob.LogFile);
                    }
                    finally
                    {
                        _logging.Log(Level.Debug, $"  -DOB:                    {sMember.DateOfBirth:dd/MM/yyyy}", syncJob.LogFile);
                    }

                    try
                    {
                        // Same parse and failure handling as the date of birth.
                        sMember.StartDate = DateTime.ParseExact(kmrStudent.Startingdate.ToString(), "yyyyMMdd", null);
                    }
                    catch (Exception ex)
                    {
                        _logging.Log(Level.Error, $"Failed to convert Kamar date (startingdate) '{kmrStudent.Startingdate.ToString()}' for student '{kmrStudent.Firstname} {kmrStudent.Lastname}'", syncJob.LogFile);
                        _logging.Log(Level.Debug, $"Exception: {ex.Message}", syncJob.LogFile);
                    }
                    finally
                    {
                        _logging.Log(Level.Debug, $"  -Start Date:             {sMember.StartDate:dd/MM/yyyy}", syncJob.LogFile);
                    }

                    // Same leaver rule as for staff: a past leaving date marks the student as a
                    // leaver.
                    if (kmrStudent.LeavingDate != null)
                    {
                        try
                        {
                            sMember.LeavingDate = DateTime.ParseExact(kmrStudent.LeavingDate.ToString(), "yyyyMMdd", null);
                        }
                        catch (Exception ex)
                        {
                            _logging.Log(Level.Error, $"Failed to convert Kamar date (leavingdate) '{kmrStudent.LeavingDate.ToString()}' for student '{kmrStudent.Firstname} {kmrStudent.Lastname}'", syncJob.LogFile);
                            _logging.Log(Level.Debug, $"Exception: {ex.Message}", syncJob.LogFile);
                        }
                        finally
                        {
                            _logging.Log(Level.Debug, $"  -Leaving Date:           {sMember.LeavingDate:dd/MM/yyyy}", syncJob.LogFile);

                            if (DateTime.Now > sMember.LeavingDate)
                            {
                                _logging.Log(Level.Debug, $"  -Is Leaver:              True", syncJob.LogFile);
                                sMember.IsLeaver = true;
                            }
                        }
                    }
                    else
                    {
                        _logging.Log(Level.Debug, $"  -Leaving Date:           ", syncJob.LogFile);
                    }

                    if (kmrStudent.Groups != null)
                    {
                        _logging.Log(Level.Debug, $"  -Groups:                 {kmrStudent.Groups.Length}", syncJob.LogFile);
                        _logging.Log(Level.Debug, $"    -Processing Students Groups", syncJob.LogFile);

                        // Same two-pass linking as for staff: option-level class ids first, then
                        // subject-level ids for class memberships.
                        foreach (Data.KamarData.Group kgroup in kmrStudent.Groups)
                        {
                            var groupId = GetKamarGroupId(kgroup, false);

                            _logging.Log(Level.Debug, $"     -Returned groupId = {groupId}", syncJob.LogFile);

                            var group = syncData.Groups.Where(x => x.Id.ToLower() == groupId.ToLower() && x.Type.ToLower() == kgroup.Type.ToLower()).FirstOrDefault();

                            if (group != null)
                            {
                                sMember.Groups.Add(group.Id);
                                _logging.Log(Level.Debug, $"    -({group.Id}) {group.Type}: {group.Name}", syncJob.LogFile);
                            }
                        }
                        foreach (Data.KamarData.Group kgroup in kmrStudent.Groups.Where(x => x.Type.ToLower() == "class"))
                        {
                            var groupId = GetKamarGroupId(kgroup, true);

                            _logging.Log(Level.Debug, $"     -Returned groupId = {groupId}", syncJob.LogFile);

                            var group = syncData.Groups.Where(x => x.Id.ToLower() == groupId.ToLower() && x.Type.ToLower() == kgroup.Type.ToLower()).FirstOrDefault();

                            if (group != null)
                            {
                                sMember.Groups.Add(group.Id);
                                _logging.Log(Level.Debug, $"    -({group.Id}) {group.Type}: {group.Name}", syncJob.LogFile);
                            }
                        }
                    }
                    else
                    {
                        _logging.Log(Level.Debug, $"  -Groups:                 0", syncJob.LogFile);
                    }
                    // Tutor, house and whanau groups are linked from the student's own fields
                    // rather than from the Groups array. The lookup compares Id exactly and Type
                    // against a lowercased literal; this matches because both ids come from
                    // GetKamarGroupId and FormatKamarGroup stores Type lowercased.
                    if (!string.IsNullOrWhiteSpace(kmrStudent.Tutor))
                    {
                        var kgroup = new Data.KamarData.Group { Type = "Tutor", Name = kmrStudent.Tutor };
                        var groupId = GetKamarGroupId(kgroup, false);

                        var group = syncData.Groups.Where(x => x.Id == groupId && x.Type == kgroup.Type.ToLower()).FirstOrDefault();

                        if (group != null)
                        {
                            sMember.Groups.Add(group.Id);
                            _logging.Log(Level.Debug, $"    -({group.Id}) {group.Type}: {group.Name}", syncJob.LogFile);
                        }
                    }
                    if (!string.IsNullOrWhiteSpace(kmrStudent.House))
                    {
                        var kgroup = new Data.KamarData.Group { Type = "House", Name = kmrStudent.House };
                        var groupId = GetKamarGroupId(kgroup, false);

                        var group = syncData.Groups.Where(x => x.Id == groupId && x.Type == kgroup.Type.ToLower()).FirstOrDefault();

                        if (group != null)
                        {
                            sMember.Groups.Add(group.Id);
                            _logging.Log(Level.Debug, $"    -({group.Id}) {group.Type}: {group.Name}", syncJob.LogFile);
                        }
                    }
                    if (!string.IsNullOrWhiteSpace(kmrStudent.Whanau))
                    {
                        var kgroup = new Data.KamarData.Group { Type = "Whanau", Name = kmrStudent.Whanau };
                        var groupId = GetKamarGroupId(kgroup, false);

                        var group = syncData.Groups.Where(x => x.Id == groupId && x.Type == kgroup.Type.ToLower()).FirstOrDefault();

                        if (group != null)
                        {
                            sMember.Groups.Add(group.Id);
                            _logging.Log(Level.Debug, $"    -({group.Id}) {group.Type}: {group.Name}", syncJob.LogFile);
                        }
                    }

                    _logging.Log(Level.Debug, $"  -Photocopier ID (Ext):   {kmrStudent.PhotocopierId}", syncJob.LogFile);
                    // The photocopier id is stored as text, or null when absent.
                    sMember.ExtendedFields.Add(new Data.SyncData.FieldObject { Field = "photocopierid", Value = kmrStudent.PhotocopierId?.ToString() });

                    var signedAgreement = false;
                    // Any value other than 0 counts as signed. It is stored as the text True or
                    // False, unlike accountdisabled below, which is stored as 1 or 0.
                    if (kmrStudent.SignedAgreement == 0)
                    {
                        signedAgreement = false;
                    }
                    else
                    {
                        signedAgreement = true;
                    }
                    _logging.Log(Level.Debug, $"  -Signed Agreement (Ext): {signedAgreement.ToString().ToUpper()}", syncJob.LogFile);
                    sMember.ExtendedFields.Add(new Data.SyncData.FieldObject { Field = "signedagreement", Value = signedAgreement.ToString() });

                    var accountDisabled = false;
                    // Only a value of exactly 1 marks the account disabled; 0, 2 or any other
                    // value counts as enabled.
                    if (kmrStudent.AccountDisabled != 1)
                    {
                        accountDisabled = false;
                    }
                    else
                    {
                        accountDisabled = true;
                    }
                    _logging.Log(Level.Debug, $"  -Account Disabled (Ext): {accountDisabled.ToString().ToUpper()}", syncJob.LogFile);
                    sMember.ExtendedFields.Add(new Data.SyncData.FieldObject { Field = "accountdisabled", Value = accountDisabled ? "1" : "0" });

                    _logging.Log(Level.Debug, $"  -Custom 1 (Ext):         {kmrStudent.Custom?.Custom1}", syncJob.LogFile);
                    sMember.ExtendedFields.Add(new Data.SyncData.FieldObject { Field = "custom1", Value = kmrStudent.Custom?.Custom1 });

                    _logging.Log(Level.Debug, $"  -Custom 2 (Ext):         {kmrStudent.Custom?.Custom2}", syncJob.LogFile);
                    sMember.ExtendedFields.Add(new Data.SyncData.FieldObject { Field = "custom2", Value = kmrStudent.Custom?.Custom2 });

                    _logging.Log(Level.Debug, $"  -Custom 3 (Ext):         {kmrStudent.Custom?.Custom3}", syncJob.LogFile);
                    sMember.ExtendedFields.Add(new Data.SyncData.FieldObject { Field = "custom3", Value = kmrStudent.Custom?.Custom3 });

                    _logging.Log(Level.Debug, $"  -Custom 4 (Ext):         {kmrStudent.Custom?.Custom4}", syncJob.LogFile);
                    sMember.ExtendedFields.Add(new Data.SyncData.FieldObject { Field = "custom4", Value = kmrStudent.Custom?.Custom4 });

                    _logging.Log(Level.Debug, $"  -Custom 5 (Ext):         {kmrStudent.Custom?.Custom5}", syncJob.LogFile);
                    sMember.ExtendedFields.Add(new Data.SyncData.FieldObject { Field = "custom5", Value = kmrStudent.Custom?.Custom5 });

                    // Users are added in export order, after all their groups and fields are set.
                    syncData.Students.Add(sMember);
                }

                _logging.Log(Level.Info, $"{syncData.Students.Count} Students Processed.", syncJob.LogFile);
                _logging.Log(Level.Info, $"{syncData.Groups.Count} Groups Processed.", syncJob.LogFile);
            }

            _logging.Log(Level.Info, $"Processing of Kamar data complete.", syncJob.LogFile);

            // The data goes on only if at least one user was produced; a run with groups but no
            // users ends at the else branch and releases the job.
            if (syncData.Students.Count > 0 || syncData.Staff.Count > 0)
            {
                // Saving a copy of the converted data depends on the current setting and its
                // chosen file type.
                if (_settings.CurrentValue.Service.SaveDataFile)
                {
                    _logging.Log(Level.Debug, $"Saving Data File...", null);
                    // The saved file's path is recorded on the job before processing starts.
                    syncJob.DataFile = _utilities.SaveDataFile(syncJob, syncData, _settings.CurrentValue.Service.DataFileType);
                    _logging.Log(Level.Debug, $"Data File: {syncJob.DataFile}", null);
                }

                _logging.Log(Level.Debug, "Calling ProcessDataAsync()", syncJob.LogFile);

                // The returned task is discarded, so this method completes once processing has
                // started. Unlike the other exits, this path does not remove the job from the
                // monitor.
                _ = _syncProcessor.ProcessDataAsync(syncData, syncJob);

                //clean up
                syncData = null;
                // Cleanup on the directory data runs before the references are cleared, and then a
                // full collection is forced. The processor still holds syncData through the
                // reference it was given, so that data stays alive while it runs.
                kamarData?.SMSDirectoryData?.Cleanup();
                kamarData = null;
                GC.Collect();
                GC.WaitForPendingFinalizers();
            }
            else
            {
                _logging.Log(Level.Info, "No Student or Staff users to process.", syncJob.LogFile);
                // With no users there is nothing to hand on, so the job is released here.
                _syncJobMonitor.RemoveJob(syncJob.JobCode);
            }
        }

        /// <summary>
        /// Builds the sync group for one source group, or returns null when no group should exist.
        /// Settings are matched by type, ignoring case, and by SMS. The id comes from
        /// GetKamarGroupId, the name is cleaned, exception patterns are tested, and the configured
        /// name, description and email templates are filled in. topLevelClass selects the
        /// subject-only form for class groups.
        /// </summary>
        public Data.SyncData.Group FormatKamarGroup(Data.KamarData.Group kgroup, SyncJob syncJob, bool topLevelClass = false)
        {
            var group = new Data.Settings.GroupObject();

            //Find SMS Configs
            var groupType = _settings.CurrentValue.Groups.Find(x => x.Type.ToLower() == kgroup.Type.ToLower() && x.SMS == Settings.SMS.KAMAR);

            //Setup group type specific config or return null
            if (groupType != null)
            {
                group = groupType;
            }
            else
            {
                // No settings entry for this type means the type is not synced, so no group is
                // made.
                return null;
            }

            //Create SyncData Group
            var sdGroup = new Data.SyncData.Group();

            //Setup the Id for the group in syncData
            sdGroup.Id = GetKamarGroupId(kgroup, topLevelClass);

            // Type is stored lowercased; the user-linking lookups depend on this when they compare
            // it with lowercased text.
            sdGroup.Type = kgroup.Type.ToLower();

            string GroupName;
            string FormattedGroupName;
            //Determine name
            if (kgroup.Type.ToLower() == "class")
            {
                // A null Coreoption becomes an empty option, giving a non-top-level name that ends
                // in a hyphen, such as 'MAT-'.
                var coreOption = kgroup.Coreoption?.ToString() ?? string.Empty;
                // RemoveCoreOptionTrails deletes every '-0' and '-1' anywhere in the option: 'A-1'
                // becomes 'A', and 'X-10' becomes 'X0'. Only the name changes; the id keeps the
                // raw option, so two options can share a name yet stay separate groups.
                if (_settings.CurrentValue.Service.Kamar.RemoveCoreOptionTrails)
                {
                    coreOption = coreOption.Replace("-0", string.Empty);
                    coreOption = coreOption.Replace("-1", string.Empty);
                }
                if (topLevelClass)
                {
                    // A subject-level class group is named by its subject alone.
                    GroupName = kgroup.Subject;
                }
                else
                {
                    GroupName = kgroup.Subject + "-" + coreOption;
                }
            }
            else
            {
                GroupName = kgroup.Name;
            }

            // A null, empty or whitespace-only name is logged together with the group's Ref, and
            // no group is made.
            if (string.IsNullOrWhiteSpace(GroupName))
            {
                _logging.Log(Level.Warning, $"    -Group Name is empty for group type '{kgroup.Type}' with ID '{kgroup.Ref.ToString()}'.", syncJob.LogFile);
                return null;
            }

            //Remove illegal characters from group name and trim white space
            Regex rgx = new Regex(@"[""[:;.|=+*?<>/\\,]");
            // After trimming, punctuation is removed: quotes, colons, semicolons, periods, pipes,
            // equals and plus signs, asterisks, question marks, angle brackets, slashes, commas
            // and the opening square bracket.
            FormattedGroupName = rgx.Replace(GroupName.Trim(), string.Empty);

            // Two passes shrink runs of spaces: three become one, then two become one. A run of
            // four therefore ends as one, because the triple is replaced and the remaining pair is
            // joined by the second pass.
            FormattedGroupName = FormattedGroupName.Replace("   ", " ");
            FormattedGroupName = FormattedGroupName.Replace("  ", " ");

            //Format Group name
            if (group.ProcessStaff || group.ProcessStudents)
            { //Only process if syncing Staff or Students
                // Exceptions apply only when the type syncs staff or students and exception
                // processing is on with at least one pattern. Patterns are tested against the raw
                // GroupName, not the cleaned one, and the first match excludes the group.
                if (group.ProcessExceptions && group.Exceptions.Count() > 0)
                {
                    foreach (var exception in group.Exceptions)
                    {
                        // For plain groups, a description equal to the pattern, ignoring case,
                        // excludes the group before any wildcard handling.
                        if (kgroup.Type.ToLower() == "group" && kgroup.Description?.ToLower() == exception.ToLower())
                        {
                            return null;
                        }

                        // Every asterisk is removed to get the text to compare, including any in
                        // the middle of a pattern.
                        var nextexception = exception.Replace("*", string.Empty);

                        // '*text*' excludes names containing the text anywhere, ignoring case;
                        // '*room*' would drop 'Staff Room'.
                        if (exception.StartsWith("*") && exception.EndsWith("*"))
                        {
                            if (GroupName.Contains(nextexception, StringComparison.OrdinalIgnoreCase))
                            {
                                return null;
                            }
                            else
                            {
                                continue;
                            }
                        }

                        // '*text' matches a suffix, ignoring case; '*-x' would drop 'MAT-X'.
                        if (exception.StartsWith("*"))
                        {
                            if (GroupName.EndsWith(nextexception, StringComparison.OrdinalIgnoreCase))
                            {
                                return null;
                            }
                            else
                            {
                                continue;
                            }
                        }

                        // 'text*' matches a prefix, ignoring case; 'yr*' would drop 'YR10 Trip'.
                        if (exception.EndsWith("*"))
                        {
                            if (GroupName.StartsWith(nextexception, StringComparison.OrdinalIgnoreCase))
                            {
                                return null;
                            }
                            else
                            {
                                continue;
                            }
                        }

                        // A pattern with no leading or trailing asterisk must equal the whole
                        // name, ignoring case.
                        if (GroupName.Equals(nextexception, StringComparison.OrdinalIgnoreCase))
                        {
                            return null;
                        }
                    }
                }
            }

            // Name holds the cleaned name; FormattedName below holds the filled template.
            sdGroup.Name = FormattedGroupName;

            // {groupname} takes the cleaned name, {kamar.type} the source Description and
            // {kamar.year} the Year; a null value replaces its placeholder with nothing. With the
            // template '{groupname} {kamar.year}', name 'MAT-A' and year 10, the result is 'MAT-A
            // 10'.
            sdGroup.FormattedName = group.Name.Replace("{groupname}", FormattedGroupName).Replace("{kamar.type}", kgroup.Description?.ToString()).Replace("{kamar.year}", kgroup.Year?.ToString());

            // The transforms apply in this order: upper case, spaces to hyphens, removal of
            // whitespace, then a cut to 63 characters. 'Mat-A 10' with capitalise and hyphenate on
            // becomes 'MAT-A-10'.
            if (group.CapitaliseName)
            {
                sdGroup.FormattedName = sdGroup.FormattedName.ToUpper();
            }
            if (group.HyphenateName)
            {
                sdGroup.FormattedName = sdGroup.FormattedName.Replace(" ", "-");
            }
            if (group.RemoveWhitespace)
            {
                sdGroup.FormattedName = string.Concat(sdGroup.FormattedName.Where(c => !char.IsWhiteSpace(c)));
            }
            // Names longer than 63 characters keep only their first 63.
            if (sdGroup.FormattedName.Length > 63)
            {
                sdGroup.FormattedName = sdGroup.FormattedName.Substring(0, 63);
            }

            // A null description template makes the whole chain yield null. Besides the name
            // placeholders it accepts {groupname-formatted}, filled with the final formatted name
            // after capitalising, hyphenating, whitespace removal and truncation.
            sdGroup.Description = group.Description?.Replace("{groupname}", FormattedGroupName)?.Replace("{groupname-formatted}", sdGroup.FormattedName)?.Replace("{kamar.type}", kgroup.Description?.ToString())?.Replace("{kamar.year}", kgroup.Year?.ToString());

            // Email templates accept {groupname} and {groupname-formatted}. The result is
            // lowercased and then stripped of all whitespace, so a cleaned name 'Year 10' appears
            // as 'year10' in the address.
            var groupEmailAddress = group.Email.Replace("{groupname}", FormattedGroupName).Replace("{groupname-formatted}", sdGroup.FormattedName).ToLower();

            groupEmailAddress = string.Concat(groupEmailAddress.Where(c => !char.IsWhiteSpace(c)));

            sdGroup.Email = groupEmailAddress;

            return sdGroup;
        }

        /// <summary>
        /// Produces the key that is used both to deduplicate groups and to find them again when
        /// linking users, so these rules must stay consistent for every caller. Class ids lowercase
        /// the subject and option, department ids drop all whitespace and then lowercase, plain
        /// groups use Ref as it is, and every other type uses the lowercased Name.
        /// </summary>
        public string GetKamarGroupId(Data.KamarData.Group kgroup, bool topLevelClass = false)
        {
            if (kgroup.Type.ToLower() == "class")
            {
                if (topLevelClass)
                {
                    // A subject-only id, shared by every option of that subject.
                    return kgroup.Subject.ToLower();
                }
                else
                {
                    // Subject 'MAT' with Coreoption 'A1' gives 'mat-a1'; a null option gives
                    // 'mat-'.
                    return kgroup.Subject.ToLower() + "-" + kgroup.Coreoption?.ToLower();
                }
            }

            if (kgroup.Type.ToLower() == "department")
            {
                // 'Social Sciences' gives 'socialsciences'.
                var id = new String(kgroup.Name.Where(c => !char.IsWhiteSpace(c)).ToArray()); //remove whitespace
                return id.ToLower();
            }

            if (kgroup.Type.ToLower() == "group")
            {
                // Ref is used without lowercasing; the linking code that compares with ToLower
                // still matches it.
                return kgroup.Ref.ToString();
            }

            // Tutor, house, whanau and any other type fall through to the lowercased Name.
            return kgroup.Name.ToLower();
        }

        /// <summary>
        /// DecryptPasswordFromKamar
        /// </summary>
        /// <param name="encryptedPassword"></param>
        /// <returns></returns>
        public string DecryptPasswordFromKamar(string? encryptedPassword)
        {
            // The UTF-8 bytes of this string become the AES key, so their length must be a valid
            // AES key size for the key assignment below to succeed.
            string sharedSecret = "SHARED_SECRET_16";

            string decryptedPassword = null;

            // A null input returns null without any decryption attempt.
            if (encryptedPassword == null)
            {
                return null;
            }

            try
            {
                // The input must be base64; malformed text throws a FormatException, which the
                // catch below handles.
                byte[] cipherTextBytes = Convert.FromBase64String(encryptedPassword);

                byte[] key = Encoding.UTF8.GetBytes(sharedSecret);
                using (Aes aes = Aes.Create())
                {
                    aes.Key = key;
                    // ECB decrypts each 16-byte block independently using only the key, and PKCS7
                    // padding is stripped after the last block. A wrong key or corrupted data
                    // usually shows up as a padding error, which is caught below.
                    aes.Mode = CipherMode.ECB;
                    aes.Padding = PaddingMode.PKCS7;
                    aes.IV = new byte[16]; // ECB mode doesn't require an IV, but the Aes class requires one.

                    ICryptoTransform decryptor = aes.CreateDecryptor(aes.Key, aes.IV);

                    using (MemoryStream memoryStream = new MemoryStream(cipherTextBytes))
                    {
                        using (CryptoStream cryptoStream = new CryptoStream(memoryStream, decryptor, CryptoStreamMode.Read))
                        {
                            // StreamReader decodes the plaintext bytes as UTF-8 by default and
                            // honours a byte order mark if one is present.
                            using (StreamReader streamReader = new StreamReader(cryptoStream))
                            {
                                decryptedPassword = streamReader.ReadToEnd();
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Only the exception message is logged, never the input, and failure returns an
                // empty string rather than null.
                _logging.Log(Level.Warning, $"Failed to decrypt a Kamar password: {ex.Message}");
                return string.Empty;
            }
            return decryptedPassword;
        }

        /// <summary>
        /// Parses a 14-digit yyyyMMddHHmmss string using the current culture. Null, a wrong length
        /// or an out-of-range field throws, and the exception reaches the caller unchanged.
        /// </summary>
        public DateTime ConvertKamarDateTime(string datetime)
        {
            try
            {
                return DateTime.ParseExact(datetime, "yyyyMMddHHmmss", null);
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// Parses the 8-digit yyyyMMdd form the same way, giving a time of midnight. Failures reach
        /// the caller unchanged.
        /// </summary>
        public DateTime ConvertKamarDate(string date)
        {
            try
            {
                return DateTime.ParseExact(date, "yyyyMMdd", null);
            }
            catch
            {
                throw;
            }
        }
    }
}
