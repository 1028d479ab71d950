/*
 * Reconciles Active Directory with one batch of staff, student and group records for a sync job.
 * ProcessDataAsync drives the run: on full syncs it can stop early when incoming counts drop below
 * a threshold of stored counts, then runs external commands, reconciles groups through
 * ProcessGroups, and passes each user to ProcessUser, which updates, creates or hands the account
 * to ProcessLeaver. On full syncs GetUnmatchedAccounts then finds AD accounts under the base OU
 * that match no incoming user, and ProcessRedundantAccounts ages them out through an expiry date
 * kept in their comment attribute. Two instance lists collect new accounts for the closing emails.
 */
using MailKit.Net.Smtp;
using Microsoft.AspNetCore.Authentication;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Microsoft.Win32.SafeHandles;
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Threading.Tasks;
using torveDex.Data;
using static torveDex.Data.SyncData;
using torveDex.Entities;
using User = torveDex.Data.SyncData.User;

namespace torveDex.Services;

/// <summary>
/// Keeps no state of its own beyond the injected services and the two new-user lists, so every
/// setting is read through CurrentValue at the point of use; a change to the monitored options
/// during a long run takes effect at the next read rather than at the start of the job.
/// </summary>
public class SyncProcessor : ISyncProcessor
{
    /// <summary>
    /// LoadGroupExceptions writes fetched exception group names back into CurrentValue.Students and
    /// CurrentValue.Staff, so this options object also carries those lists between runs;
    /// ProcessDataAsync reads their counts to decide whether to fetch them again.
    /// </summary>
    private IOptionsMonitor<Settings> _settings;
    private ISyncLoggingService _logging;
    private ISyncJobMonitor _syncJobMonitor;
    private Utilities _utilities;
    private ADUtilities _adutilities;
    private AppLicence _licence;
    private EmailService _emailService;
    private ExternalCommandService _externalCommand;

    /// <summary>
    /// Win32 logon used to obtain a token for the configured AD account before file-system work on
    /// home and profile directories. SetLastError lets callers read the failure code with
    /// Marshal.GetLastWin32Error after a false return, and the returned SafeAccessTokenHandle is
    /// closed by the using blocks around each WindowsIdentity.RunImpersonated call.
    /// </summary>
    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    public static extern bool LogonUser(string lpszUsername, string lpszDomain, string lpszPassword,
                       int dwLogonType, int dwLogonProvider, out SafeAccessTokenHandle phToken);

    /// <summary>
    /// Arguments for LogonUser: the default logon provider and the interactive logon type, giving a
    /// token that WindowsIdentity.RunImpersonated can run directory and ACL calls under.
    /// </summary>
    private const int LOGON32_PROVIDER_DEFAULT = 0;
    private const int LOGON32_LOGON_INTERACTIVE = 2;

    /// <summary>
    /// Users whose accounts are created in the current run, split by type. ProcessUser appends to
    /// them, ProcessDataAsync clears them at the start and reads them when building the
    /// new-accounts emails; because they live on the instance, two jobs running on the same
    /// instance at once would mix their entries.
    /// </summary>
    List<User> _newStudentUsers = new List<User>();
    List<User> _newStaffUsers = new List<User>();

    /// <summary>
    /// Only stores the injected services; no directory, file or network work happens until
    /// ProcessDataAsync is called.
    /// </summary>
    public SyncProcessor(IOptionsMonitor<Settings> settings, ISyncLoggingService logging, Utilities utilities, ADUtilities adutilities, AppLicence licence, EmailService emailService, ExternalCommandService externalCommand, ISyncJobMonitor syncJobMonitor)
    {
        _settings = settings;
        _logging = logging;
        _utilities = utilities;
        _adutilities = adutilities;
        _licence = licence;
        _emailService = emailService;
        _externalCommand = externalCommand;
        _syncJobMonitor = syncJobMonitor;
    }


    /// <summary>
    /// This is the main method for processing pulled SyncData (currently json objects read from file). 
    /// It will call other methods to process Staff, student or group data depending on config.
    /// </summary>
    /// <param name="syncData"></param>
    /// <param name="syncJob">The sync job being processed</param>
    public async Task ProcessDataAsync(SyncData syncData, SyncJob syncJob)
    {
        // Clear new users

        _newStudentUsers.Clear();
        // Without this reset the lists would still hold users created by the previous job on this
        // instance, and those users would be emailed again at the end of this run.
        _newStaffUsers.Clear();



        // Start processing sync data
        string _msg = "Processing Sync Data...";
        // The audit flag on the job only changes the header text here; the write-skipping checks
        // further down read Service.AuditMode from settings.
        if (syncJob.AuditMode) { _msg += " (AUDIT MODE)"; }
        _logging.Log(Level.Info, _msg, syncJob.LogFile);
        _logging.Log(Level.Info, "School:   " + syncData.School.Name + " (" + syncData.School.MoENumber + ")", syncJob.LogFile);
        _logging.Log(Level.Info, "Staff:    " + syncData.Staff.Count.ToString(), syncJob.LogFile);
        _logging.Log(Level.Info, "Students: " + syncData.Students.Count.ToString(), syncJob.LogFile);
        _logging.Log(Level.Info, "Groups:   " + syncData.Groups.Count.ToString(), syncJob.LogFile);

        /**************************/
        // Threshold Check
        /**************************/

        if (syncJob.SyncType == SyncType.Full)
        {
            // Stored counts are compared with this batch so that a batch which has shrunk sharply
            // stops the run before any account is changed; a negative stored value is treated
            // below as having no baseline yet.
            int _lastStaffCount = _utilities.LastCount(Utilities.CountType.Staff);
            int _lastStudentsCount = _utilities.LastCount(Utilities.CountType.Students);
            int _lastGroupsCount = _utilities.LastCount(Utilities.CountType.Groups);
            // Each percentage starts at 100 so that it passes the threshold check unless a ratio
            // is actually computed below; for example a stored count of 0 with 40 incoming staff
            // keeps 100, because the ratio is only taken when both counts are above zero.
            decimal _staffPercentage = 100;
            decimal _studentsPercentage = 100;
            decimal _groupsPercentage = 100;

            // Check for negative numbers

            if (_lastStaffCount < 0) { _utilities.SetLastCount(Utilities.CountType.Staff, syncData.Staff.Count); _lastStaffCount = syncData.Staff.Count; }
            // As on the staff line above, a negative stored count means no baseline exists, so the
            // incoming count is saved as the new baseline and also used for this run, making the
            // ratio exactly 100 percent and letting the run proceed.
            if (_lastStudentsCount < 0) { _utilities.SetLastCount(Utilities.CountType.Students, syncData.Students.Count); _lastStudentsCount = syncData.Students.Count; }
            if (_lastGroupsCount < 0) { _utilities.SetLastCount(Utilities.CountType.Groups, syncData.Groups.Count); _lastGroupsCount = syncData.Groups.Count; }

            // Get Percentages

            if (_lastStaffCount > 0 && syncData.Staff.Count > 0)
            {
                // Worked example: a stored count of 500 and 450 incoming gives 450 / 500 * 100 =
                // 90. The decimal casts matter; with int division 450 / 500 would be 0 and every
                // shrink would look like a total loss.
                _staffPercentage = (decimal)syncData.Staff.Count / (decimal)_lastStaffCount * 100;
                _logging.Log(Level.Debug, "Staff Threshold Percentage: " + _staffPercentage.ToString(), syncJob.LogFile);
            }

            if (_lastStudentsCount > 0 && syncData.Students.Count > 0)
            {
                _studentsPercentage = (decimal)syncData.Students.Count / (decimal)_lastStudentsCount * 100;
                _logging.Log(Level.Debug, "Students Threshold Percentage: " + _studentsPercentage.ToString(), syncJob.LogFile);
            }

            if (_lastGroupsCount > 0 && syncData.Groups.Count > 0)
            {
                _groupsPercentage = (decimal)syncData.Groups.Count / (decimal)_lastGroupsCount * 100;
                _logging.Log(Level.Debug, "Groups Threshold Percentage: " + _groupsPercentage.ToString(), syncJob.LogFile);
            }

            // If syncData count is zero, drop the percentage to 0 so threshold is triggered

            if (syncData.Staff.Count == 0) { _staffPercentage = 0; }
            // An empty list forces 0 percent so that any positive threshold stops the run; this
            // also covers a stored count of 0, where the percentage would otherwise have stayed at
            // its default of 100.
            if (syncData.Students.Count == 0) { _studentsPercentage = 0; }
            if (syncData.Groups.Count == 0) { _groupsPercentage = 0; }

            // Check Students Threshold

            if (_studentsPercentage < _settings.CurrentValue.Students.ProcessingThreshold && _settings.CurrentValue.Students.Process == true)
            {
                // The check uses strict less-than, so with a threshold of 90 a ratio of exactly 90
                // passes and 89.9 stops. Students are checked before staff, and each check only
                // applies when that type's processing is enabled. Stopping removes the job from
                // the monitor and returns before external commands, account work, emails and
                // purging.
                _logging.Log(Level.Warning, "Student count threshold exceeded. Processing will now end.", syncJob.LogFile);
                _syncJobMonitor.RemoveJob(syncJob.JobCode);
                return;
            }

            // Check Staff Threshold

            if (_staffPercentage < _settings.CurrentValue.Staff.ProcessingThreshold && _settings.CurrentValue.Staff.Process == true)
            {
                _logging.Log(Level.Warning, "Staff count threshold exceeded. Processing will now end.", syncJob.LogFile);
                _syncJobMonitor.RemoveJob(syncJob.JobCode);
                return;
            }

        }


        /**************************/
        // Execute External Commands Before Sync
        /**************************/

        if (_settings.CurrentValue.ExternalCommands.Process)
        {
            // Run "Before Sync" External Commands

            _externalCommand.ExecuteCommands(syncJob.SyncType, Settings.ExtCmdWhen.BeforeSync, syncJob, null);

        }

        /**************************/
        // Process Group Definitions
        /**************************/

        if (syncJob.SyncType == SyncType.Full && syncData.Groups.Count > 0)
        {
            // Runs before any user is processed, so groups created here already exist when
            // ProcessUser updates memberships. Only full syncs with at least one group run this
            // step, and a failure is logged at Info level without stopping user processing.
            _logging.Log(Level.Info, "Processing Groups...", syncJob.LogFile);
            try
            {
                ProcessGroups(syncData, syncJob);
            }
            catch (Exception ex)
            {
                _logging.Log(Level.Info, string.Format("An Error Occurred While Processing Groups. Message: {0}", ex.Message), syncJob.LogFile);
            }
        }

        /**************************/
        // Pre-fetch Group Exceptions
        /**************************/

        if (syncJob.SyncType == SyncType.Full || _settings.CurrentValue.Students.ExceptionGroups.Count() == 0 || _settings.CurrentValue.Staff.ExceptionGroups.Count() == 0)
        {
            // Exception lists are fetched on every full sync, and on other syncs only when the
            // student or the staff list held in settings is currently empty; otherwise a delta run
            // reuses the names an earlier run stored in the settings object. Each type is fetched
            // only when its AD group processing is enabled.
            _logging.Log(Level.Debug, "Pre-fetch Group Exceptions...", syncJob.LogFile);
            if (_settings.CurrentValue.Students.ADGroups.Process)
            {
                _logging.Log(Level.Debug, " -Loading Student Group Exceptions...", syncJob.LogFile);
                LoadGroupExceptions(SyncData.UserType.Student, syncJob);
            }

            if (_settings.CurrentValue.Staff.ADGroups.Process)
            {
                _logging.Log(Level.Debug, " -Loading Staff Group Exceptions...", syncJob.LogFile);
                LoadGroupExceptions(SyncData.UserType.Staff, syncJob);
            }
            _logging.Log(Level.Debug, "Pre-fetch Complete.", syncJob.LogFile);
        }

        /**************************/
        // Process User Accounts
        /**************************/

        if (_settings.CurrentValue.Students.Process && syncData.Students.Count > 0)
        {
            _logging.Log(Level.Info, "Processing Student Accounts...", syncJob.LogFile);
            // Each user is handled inside its own try block, so an exception for one record is
            // logged and the loop moves on. The OnEachProcessedUser commands run after every
            // record whether ProcessUser updated, created, skipped or failed on it.
            foreach (SyncData.User student in syncData.Students)
            {
                try
                {
                    ProcessUser(student, syncData.Groups, syncJob);
                }
                catch (Exception ex)
                {
                    _logging.Log(Level.Error, string.Format("An Error Occurred While Processing User. Message: {0}", ex.Message), syncJob.LogFile);
                }
                if (_settings.CurrentValue.ExternalCommands.Process)
                {
                    // Run "On Each Processed User" External Commands

                    _externalCommand.ExecuteCommands(syncJob.SyncType, Settings.ExtCmdWhen.OnEachProcessedUser, syncJob, student);
                }
            }

            // The redundant-account sweep runs only on full syncs; it treats the incoming list as
            // the complete set of wanted accounts, so any AD account under the base OU that no
            // incoming user matches becomes a candidate for expiry.
            if (syncJob.SyncType == SyncType.Full)
            {
                _logging.Log(Level.Info, string.Format("Getting Un-matched Student AD Accounts..."), syncJob.LogFile);
                List<string> _unmatchedStudentAccounts = GetUnmatchedAccounts(syncData.Students, UserType.Student, syncJob);
                // GetUnmatchedAccounts returns an empty list when the OU lookup yields nothing,
                // and the null test covers a null result too, so both lead to the
                // no-redundant-accounts message.
                if (_unmatchedStudentAccounts != null && _unmatchedStudentAccounts.Count > 0)
                {
                    _logging.Log(Level.Info, string.Format("Processing Redundant Student AD Accounts..."), syncJob.LogFile);
                    ProcessRedundantAccounts(_unmatchedStudentAccounts, UserType.Student, syncJob);
                }
                else
                {
                    _logging.Log(Level.Info, string.Format("No Redundant Student AD Accounts Found."), syncJob.LogFile);
                }
            }

            _logging.Log(Level.Info, string.Format("Processing of Student Accounts Complete."), syncJob.LogFile);
        }
        else if (_settings.CurrentValue.Students.Process && syncData.Students.Count == 0)
        {
            _logging.Log(Level.Info, "No Student Accounts to Process.", syncJob.LogFile);
        }
        else if (_settings.CurrentValue.Students.Process == false)
        {
            _logging.Log(Level.Info, "Processing of Student Accounts is Disabled", syncJob.LogFile);
        }

        // Staff go through the same steps as students and only after them, so student creation and
        // redundant-student handling finish before any staff account is examined; the else-if
        // chain logs exactly one of the three outcomes per type.
        if (_settings.CurrentValue.Staff.Process && syncData.Staff.Count > 0)
        {
            _logging.Log(Level.Info, "Processing Staff Accounts...", syncJob.LogFile);
            foreach (SyncData.User staffer in syncData.Staff)
            {
                try
                {
                    ProcessUser(staffer, syncData.Groups, syncJob);
                }
                catch (Exception ex)
                {
                    _logging.Log(Level.Error, string.Format("An Error Occurred While Processing User. Message: {0}", ex.Message), syncJob.LogFile);
                }
                if (_settings.CurrentValue.ExternalCommands.Process)
                {
                    // Run "On Each Processed User" External Commands

                    _externalCommand.ExecuteCommands(syncJob.SyncType, Settings.ExtCmdWhen.OnEachProcessedUser, syncJob, staffer);
                }
            }

            if (syncJob.SyncType == SyncType.Full)
            {
                _logging.Log(Level.Info, string.Format("Getting Un-matched Staff AD Accounts..."), syncJob.LogFile);
                List<string> _unmatchedStaffAccounts = GetUnmatchedAccounts(syncData.Staff, UserType.Staff, syncJob);
                if (_unmatchedStaffAccounts != null && _unmatchedStaffAccounts.Count > 0)
                {
                    _logging.Log(Level.Info, string.Format("Processing Redundant Staff AD Accounts..."), syncJob.LogFile);
                    ProcessRedundantAccounts(_unmatchedStaffAccounts, UserType.Staff, syncJob);
                }
                else
                {
                    _logging.Log(Level.Info, string.Format("No Redundant Staff AD Accounts Found."), syncJob.LogFile);
                }
            }

            _logging.Log(Level.Info, string.Format("Processing of Staff Accounts Complete."), syncJob.LogFile);
        }
        else if (_settings.CurrentValue.Staff.Process && syncData.Staff.Count == 0)
        {
            _logging.Log(Level.Info, "No Staff Accounts to Process.", syncJob.LogFile);
        }
        else if (_settings.CurrentValue.Staff.Process == false)
        {
            _logging.Log(Level.Info, "Processing of Staff Accounts is Disabled", syncJob.LogFile);
        }

        /**************************/
        // Execute External Commands After Sync
        /**************************/

        if (_settings.CurrentValue.ExternalCommands.Process)
        {
            // These commands run once per job, after both user passes and any redundant-account
            // handling, and are given no user.
            _logging.Log(Level.Info, "Executing Post-Sync External Commands", syncJob.LogFile);

            // Run "After Sync" External Commands

            _externalCommand.ExecuteCommands(syncJob.SyncType, Settings.ExtCmdWhen.AfterSync, syncJob, null);

        }

        /**************************/
        // Send Email to Notify New Accounts
        /**************************/

        // Debugging
        _logging.Log(Level.Debug, string.Format("New Student Users: {0}", _newStudentUsers.Count), syncJob.LogFile);
        _logging.Log(Level.Debug, string.Format("New Staff Users: {0}", _newStaffUsers.Count), syncJob.LogFile);
        // Loop through users types, first to send email message
        foreach (UserType userType in Enum.GetValues(typeof(UserType)))
        {

            // Runs once for each value of UserType; only Student and Staff set a list, recipients
            // and flag, so any other value keeps the empty list and sends nothing. newAccounts is
            // assigned the instance list itself, not a copy.
            List<User> newAccounts = new List<User>();
            string recipients = string.Empty;
            bool sendEmail = false;

            if (userType == UserType.Student)
            {
                newAccounts = _newStudentUsers;
                recipients = _settings.CurrentValue.Students.NewAccounts.NewUserAccountsEmail ?? string.Empty;
                sendEmail = _settings.CurrentValue.Students.NewAccounts.SendNewUserAccountEmail;
            }
            else if (userType == UserType.Staff)
            {
                newAccounts = _newStaffUsers;
                recipients = _settings.CurrentValue.Staff.NewAccounts.NewUserAccountsEmail ?? string.Empty;
                sendEmail = _settings.CurrentValue.Staff.NewAccounts.SendNewUserAccountEmail;
            }

            // An email needs at least one new user in the list for this type and that type's send
            // flag turned on.
            if ((newAccounts.Count > 0) & (sendEmail == true))
            {
                _logging.Log(Level.Info, string.Format("Building New {0} Users Email Content...", userType), syncJob.LogFile);
                string newAccountContent = string.Empty;
                foreach (SyncData.User user in newAccounts)
                {
                    // Per-user fragments from GetNewUserEmailContent are concatenated in the order
                    // the users were recorded; if every fragment is empty the combined content is
                    // empty and no template or email is built.
                    newAccountContent += _utilities.GetNewUserEmailContent(user, syncJob);
                }

                string newAccountMessageHtml = string.Empty;
                if (!string.IsNullOrEmpty(newAccountContent))
                {
                    // The type name, Student or Staff, is passed to the template builder; an empty
                    // result is logged as a missing template, and a non-empty one is only sent
                    // when a recipient string is configured.
                    newAccountMessageHtml = _utilities.GetNewUserEmailHTML(newAccountContent, userType.ToString());

                    if (string.IsNullOrEmpty(newAccountMessageHtml))
                    {
                        _logging.Log(Level.Warning, string.Format("New {0} Accounts Email Template is empty", userType), syncJob.LogFile);
                    }
                    else if (!string.IsNullOrEmpty(recipients))
                    {
                        _logging.Log(Level.Info, string.Format("Emailing New {0} Accounts Information to {1}", userType, recipients), syncJob.LogFile);
                        string subject = string.Format("New {0} Accounts", userType);
                        string result = _emailService.SendEmail(recipients, subject, newAccountMessageHtml, null);
                        // Success is recognised only by the exact return text Email Sent; any
                        // other string is treated as an error description and written to the log.
                        if (result == "Email Sent")
                        {
                            _logging.Log(Level.Info, string.Format("New {0} Accounts Email Sent Successfully.", userType), syncJob.LogFile);
                        }
                        else
                        {
                            _logging.Log(Level.Error, string.Format("Error Sending New {0} Accounts Email: {1}", userType, result), syncJob.LogFile);
                        }
                    }
                    else
                    {
                        _logging.Log(Level.Warning, string.Format("No Email(s) Set To Send New User Account Details."), syncJob.LogFile);
                    }
                }
            }
        }

        /**************************/
        // Email Log File
        /**************************/
        if (_settings.CurrentValue.Service.EmailLog && syncJob.SyncType == SyncType.Full)
        {
            _logging.Log(Level.Debug, "Emailing Log file...", syncJob.LogFile);
            // The log folder path and the job's file name are joined by plain concatenation, so
            // the path from GetLogPath needs its trailing separator for the attachment path to be
            // right.
            string logFilePath = _logging.GetLogPath() + syncJob.LogFile;
            string logBody = "<p>Please find attached the lastest Full Sync Log file.</p>";
            string result = _emailService.SendEmail(_settings.CurrentValue.Service.EmailLogAddress, "solvoRia Log", logBody, logFilePath);
            if (result == "Email Sent")
            {
                _logging.Log(Level.Info, string.Format("Log Email Sent Successfully."), syncJob.LogFile);
            }
            else
            {
                _logging.Log(Level.Error, string.Format("Error Sending Log Email: " + result), syncJob.LogFile);
            }
        }

        /**************************/
        // Finish Processing
        /**************************/

        await Task.Delay(1000).ConfigureAwait(false);
        // The one-second await is the only asynchronous step in the method; everything before it
        // runs synchronously on the caller's thread.
        _logging.Log(Level.Info, "Processing Complete.", syncJob.LogFile);

        // Clean Up Data
        syncData.Staff?.Clear();
        syncData.Students?.Clear();
        syncData.Groups?.Clear();
        // The lists are emptied and then the references set to null, so the caller's SyncData
        // object no longer holds the batch; code that touches syncData.Staff, Students or Groups
        // after this call must allow for null.
        syncData.Staff = null;
        syncData.Students = null;
        syncData.Groups = null;

        // The job leaves the monitor before purging starts, and the purge messages below are
        // logged without the job's log file name.
        _syncJobMonitor.RemoveJob(syncJob.JobCode);


        // Purging runs only after full syncs; each purge has its own try block, so a failure
        // removing old logs still lets old data files be purged.
        if (syncJob.SyncType == SyncType.Full)
        {
            // Purge Log & Data files

            _logging.Log(Level.Info, string.Format("Purging log files older than {0} days...", _settings.CurrentValue.Service.KeepLogDataDays.ToString()), null);
            try
            {
                _utilities.PurgeLogs();
            }
            catch (Exception ex)
            {
                _logging.Log(Level.Error, "Error while purging log files: " + ex.Message, null);
            }

            _logging.Log(Level.Info, string.Format("Purging data files older than {0} days...", _settings.CurrentValue.Service.KeepLogDataDays.ToString()), null);
            try
            {
                _utilities.PurgeData();
            }
            catch (Exception ex)
            {
                _logging.Log(Level.Error, "Error while purging data files: " + ex.Message, null);
            }
        }
    }


    /// <summary>
    /// This method processes only Group objects such as Campus,Year,Class,Machine and Register values. If the configuration is set to allow group processing then a call is made to each Group type:
    /// </summary>
    /// <param name="syncData"></param>
    /// <param name="syncJob">The sync job being processed</param>
    public void ProcessGroups(SyncData syncData, SyncJob syncJob)
    {
        // A missing or empty group definition list only produces a warning; no AD group is
        // created, removed or updated.
        if (_settings.CurrentValue.Groups != null && _settings.CurrentValue.Groups.Count > 0)
        {
            // Filter out SMS setting
            foreach (var groupType in _settings.CurrentValue.Groups.Where(x => x.SMS == _settings.CurrentValue.Service.SMS))
            {
                // Only definitions whose SMS value equals the service's SMS setting reach this
                // loop, so definitions with another SMS value are skipped without any log line.
                _logging.Log(Level.Info, string.Format("  -Processing Group Type: '{0}'", groupType.Type), syncJob.LogFile);
                if (groupType.Process)
                {
                    /*********************/
                    // Get Groups from Sync Data
                    /*********************/
                    var _syncDataGroups = new List<Group>();
                    // Sync groups are matched to the definition by type with both sides
                    // lowercased, so a definition of Year picks up groups typed year or YEAR.
                    _syncDataGroups = syncData.Groups.Where(x => x.Type.ToLower() == groupType.Type.ToLower()).ToList();
                    if (_syncDataGroups.Count > 0)
                    {
                        _logging.Log(Level.Info, string.Format("    -Groups to process: {0}", _syncDataGroups.Count), syncJob.LogFile);

                        /*********************/
                        // Get Groups from AD
                        /*********************/

                        var _adGroups = new List<ADUtilities.ADGroupObject>();
                        // grouptype is the prefix stored in each AD group's info attribute ahead
                        // of the group id, and the search filter adds a wildcard after it. For a
                        // Class definition and a sync group with Id 10A, the info value compared
                        // below is class;10a after lowercasing.
                        string grouptype = string.Format("{0};", groupType.Type);
                        string groupSearchFilter = string.Format("{0};*", groupType.Type);
                        // OneLevel returns only groups directly inside the definition's OU, not
                        // those in child OUs. A null result is treated as a failed query and the
                        // whole type is skipped, so no group is created or removed on a partial
                        // view of AD.
                        _adGroups = _adutilities.GetGroupsfromOU(groupType.OU, SearchScope.OneLevel, syncJob, groupSearchFilter);
                        if (_adGroups != null)
                        {
                            _logging.Log(Level.Info, string.Format("    -Groups Found in AD: {0}", _adGroups.Count.ToString()), syncJob.LogFile);

                            /*********************/
                            // Identify Groups to be created
                            /*********************/

                            var _groupsToCreate = new List<Group>(); // Create a new container for groups we wish to create
                            int _groupsToCreateCount = 0; // Create a count for groups we want to create for logging purposes

                            _logging.Log(Level.Info, "    -Establishing Groups to be Created.", syncJob.LogFile);

                            try
                            {
                                foreach (var group in _syncDataGroups)
                                {
                                    // Iterate our sync data groups and check whether they exist in AD
                                    _logging.Log(Level.Debug, string.Format("    -Group: {0}", group.FormattedName), syncJob.LogFile);

                                    // First try match by info attribute (up to 64 chars) where info is like "Year;Year 7"
                                    var _adGroup = _adGroups.Where(x => x.Info?.ToLower() == grouptype.ToLower() + group.Id.ToLower()).FirstOrDefault();

                                    // If not found by info, try CN/Name
                                    if (_adGroup == null)
                                    {
                                        // Fallback when no AD group carries the matching info
                                        // value: the AD group name is compared with the sync
                                        // group's FormattedName ignoring case, so groups that lack
                                        // the info attribute still count as existing.
                                        _logging.Log(Level.Debug, string.Format("     -Group not found by info attribute: {0}{1} - Checking by name...", grouptype, group.Id), syncJob.LogFile);
                                        _adGroup = _adGroups.Where(x => x.Name.Equals(group.FormattedName, StringComparison.OrdinalIgnoreCase)).FirstOrDefault();
                                        if (_adGroup != null)
                                        {
                                            _logging.Log(Level.Debug, string.Format("     -Group found by name."), syncJob.LogFile);
                                        }
                                    }
                                    else
                                    {
                                        _logging.Log(Level.Debug, string.Format("     -Group found by info attribute."), syncJob.LogFile);
                                    }

                                    // If _adGroup is still empty / null then add the group to our container to be created. These are the new non-existent groups
                                    if (_adGroup == null)
                                    {
                                        // Only sync groups found by neither info nor name are
                                        // queued for creation.
                                        _groupsToCreate.Add(group);
                                        _groupsToCreateCount += 1;
                                        _logging.Log(Level.Debug, string.Format("     -Group not found, adding to create list."), syncJob.LogFile);
                                    }
                                }

                            }
                            catch (Exception ex)
                            {
                                // An exception here ends the scan early; groups queued before it
                                // are still created, and later sync groups are neither queued nor
                                // reported.
                                _logging.Log(Level.Error, string.Format("An Error Occurred While Establishing groups to be created. Message: {0}", ex.Message), syncJob.LogFile);
                            }
                            _logging.Log(Level.Info, string.Format("    -Groups to be Created: {0}", _groupsToCreateCount.ToString()), syncJob.LogFile);

                            // If we have a container of groups to create, pass this too for processing
                            if (_groupsToCreate.Count > 0)
                            {
                                _adutilities.CreateGroups(_groupsToCreate, syncJob);
                            }

                            /*********************/
                            // Identify Groups to be removed
                            /*********************/

                            var _groupsToRemove = new List<ADUtilities.ADGroupObject>();
                            int _groupsToRemoveCount = 0;

                            _logging.Log(Level.Info, "    -Establishing Groups to be Removed.", syncJob.LogFile);
                            try
                            {
                                foreach (var group in _adGroups)
                                {
                                    // Recovers the group id by removing the type prefix from info,
                                    // so Class;10A becomes 10A; Replace removes every occurrence,
                                    // ignoring case. When info is null groupid is null, the Id
                                    // comparison below cannot match, and only the name test
                                    // decides.
                                    string groupid = group.Info?.Replace(grouptype, string.Empty, StringComparison.OrdinalIgnoreCase);
                                    _logging.Log(Level.Debug, string.Format("      -Checking for groupid: {0}", groupid), syncJob.LogFile);

                                    if (!_syncDataGroups.Any(g => g.Id.Equals(groupid, StringComparison.OrdinalIgnoreCase)))
                                    {
                                        _logging.Log(Level.Debug, string.Format("      -Group not found by ID in sync data. Checking by Name..."), syncJob.LogFile);
                                        // An AD group is queued for removal only when neither its
                                        // id from info nor its name matches any sync group of this
                                        // type, so a group whose name changed but whose info still
                                        // matches is kept.
                                        if (!_syncDataGroups.Any(g => g.FormattedName.Equals(group.Name, StringComparison.OrdinalIgnoreCase)))
                                        {
                                            _groupsToRemove.Add(group);
                                            _groupsToRemoveCount += 1;
                                            _logging.Log(Level.Debug, string.Format("      -Group '{0}' not found, adding to remove list.", group.Name), syncJob.LogFile);
                                        }
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                _logging.Log(Level.Error, string.Format("An Error Occurred While Establishing Groups to be Removed. Message: {0}", ex.Message), syncJob.LogFile);
                            }

                            // Creation and removal happen first, then UpdateGroups runs with every
                            // sync group of this type, including those just created.
                            _logging.Log(Level.Info, string.Format("    -Groups to be Removed: {0}", _groupsToRemoveCount.ToString()), syncJob.LogFile);
                            // If we have a container of groups to remove, pass this too for processing
                            if (_groupsToRemove.Count > 0)
                            {
                                _adutilities.RemoveGroups(_groupsToRemove, groupType.Type, syncJob);
                            }
                            /*********************/
                            // Update Groups
                            /*********************/
                            _adutilities.UpdateGroups(_syncDataGroups, syncJob);
                        }
                        else
                        {
                            // Reached only when the AD query returned null; nothing for this type
                            // is changed.
                            _logging.Log(Level.Error, string.Format("    -Failed to Get List of '{0}' Groups from AD. Processing of '{0}' Groups Will Not Continue.", groupType.Type), syncJob.LogFile);
                        }
                    }
                    else
                    {
                        _logging.Log(Level.Info, "    -Groups to process: 0", syncJob.LogFile);
                    }
                }
                else
                {
                    _logging.Log(Level.Info, string.Format("    -Processing of '{0}' is Disabled.", groupType.FriendlyName), syncJob.LogFile);

                }
            }
        }
        else
        {
            _logging.Log(Level.Warning, string.Format("No Group Type Definitions Configured."), syncJob.LogFile);

        }
    }

    /// <summary>
    /// This method processes User objects for either student / staff and takes various actions depending on the configuration set. 
    /// </summary>
    /// <param name="user">User object (student/staff)</param>
    /// <param name="syncDataGroups">List of Group objects read from Scooledata file</param>
    /// <param name="syncJob">The sync job being processed</param>
    public void ProcessUser(SyncData.User user, List<SyncData.Group> syncDataGroups, SyncJob syncJob)
    {
        // The settings branch and the id used in log lines follow user.UserType; a value other
        // than Staff or Student leaves a newly constructed UserObject and an empty id.
        Settings.UserObject userType = new Settings.UserObject();
        string _uniqueId = string.Empty;

        /*****************/
        // Establish whether this is student or staff type object
        /*****************/
        if (user.UserType == UserType.Staff)
        {
            userType = _settings.CurrentValue.Staff;
            _uniqueId = user.StaffCode;
        }
        else if (user.UserType == UserType.Student)
        {
            userType = _settings.CurrentValue.Students;
            _uniqueId = user.StudentId;
        }
        /*****************/
        // Check if the user has exceptions and if user not count as leaver
        /*****************/
        _logging.Log(Level.Info, string.Format($"Processing User: ({_uniqueId}) {user.FirstName} {user.LastName}"), syncJob.LogFile);
        bool _adUserFound = false;
        bool _adUserIsException = false;
        // GetUserDN has three outcomes that matter here: null skips the user entirely through the
        // final else, an empty string means no account exists and leads to the creation branch,
        // and any other string is the account's distinguished name.
        string userDN = _adutilities.GetUserDN(user, syncJob);

        if (userDN != null)
        {
            if (!string.IsNullOrEmpty(userDN))
            {
                _adUserFound = true;
            }

            /*****************/
            // Check if user donesn't exist in AD Exceptions list
            /*****************/

            if (_adUserFound)
            {
                // Get AD User Exceptions from Group
                List<string> _exceptionUsernames = _adutilities.GetUserExceptions(user.UserType, syncJob);
                // Exception usernames are fetched for each found user and compared with
                // user.Username ignoring case under the current culture; a match stops all further
                // processing, including leaver handling. The loop does not break, so a name listed
                // twice only logs twice.
                foreach (string exception in _exceptionUsernames)
                {
                    if (user.Username.Equals(exception, StringComparison.CurrentCultureIgnoreCase))
                    {
                        _adUserIsException = true;
                        _logging.Log(Level.Info, string.Format("  User is in exception list and will not be processed."), syncJob.LogFile);
                    }
                }
            }

            /*****************/
            // Process accounts that are NOT leavers 
            /*****************/

            if (!_adUserIsException) // Make sure they are not an exception first
            {
                // Given the user is not an exception, the branches below cover every combination
                // of account found and leaver flag.
                if (_adUserFound && !user.IsLeaver)
                {
                    // Update Account Properties
                    _logging.Log(Level.Debug, "  User AD Account Found, User is NOT a Leaver", syncJob.LogFile);
                    try
                    {
                        // Properties are written before group membership, inside one try block, so
                        // a failure while writing properties also skips the group update for this
                        // user.
                        _adutilities.UpdateUserProperties(user, userDN, syncJob);

                        // Update User Groups if enabled
                        if (userType.ADGroups.Process)
                        {
                            _adutilities.UpdateUserGroups(user, syncDataGroups, syncJob);
                        }
                    }
                    catch (Exception ex)
                    {
                        _logging.Log(Level.Error, string.Format("An Error Occurred While Processing User Properties. Message {0}", ex.Message), syncJob.LogFile);
                        _logging.Log(Level.Debug, string.Format("Stack Trace: {0}", ex.StackTrace), syncJob.LogFile);
                    }
                }

                /*****************/
                // Process accounts that were found, but are leavers
                /*****************/

                else if (_adUserFound && user.IsLeaver)
                {
                    // ProcessLeaver runs whatever the Leavers.Process flag says, because it writes
                    // the expiry date first and checks the flag itself before any account action;
                    // group membership is then updated only when both leaver and AD group
                    // processing are enabled.
                    _logging.Log(Level.Debug, "  User AD Account Found, User IS a Leaver", syncJob.LogFile);
                    // - Run Leavers Process
                    ProcessLeaver(user, userDN, syncJob);
                    if (userType.Leavers.Process)
                    {
                        if (userType.ADGroups.Process)
                        {
                            _adutilities.UpdateUserGroups(user, syncDataGroups, syncJob);
                        }
                    }

                    /*****************/
                    // Process only "Leavers" external commands for leavers
                    /*****************/

                    if (_settings.CurrentValue.ExternalCommands.Process)
                    {
                        // Run "On Leavers Only" External Commands

                        _externalCommand.ExecuteCommands(syncJob.SyncType, Settings.ExtCmdWhen.OnLeaversOnly, syncJob, user);
                        return;
                    }

                }
                /*****************/
                // Process accounts were not found in AD, but are NOT yet leavers
                /*****************/
                else if (!_adUserFound && !user.IsLeaver)
                {
                    _logging.Log(Level.Debug, "User AD Account NOT Found, User is NOT a Leaver", syncJob.LogFile);
                    // Create New User if option is set
                    if (userType.NewAccounts.CreateNewAccounts)
                    {
                        _logging.Log(Level.Debug, "Create Account", syncJob.LogFile);
                        // Without a start date the creation lead time cannot be applied, so the
                        // user is skipped and reconsidered on the next run.
                        if (!user.StartDate.HasValue) // Make sure the user has a start date
                        {
                            _logging.Log(Level.Warning, string.Format("  User Has No Start Date, Skipping User."), syncJob.LogFile);
                            return;
                        }

                        DateTime createNewUserDate = user.StartDate.Value;
                        // The creation date is the start date moved back by the lead time. With a
                        // lead time of 14 days, a start date 20 days ahead gives a creation date 6
                        // days ahead and the account is deferred; a start date 10 days ahead gives
                        // one 4 days ago and the account is created now.
                        createNewUserDate = createNewUserDate.AddDays((0 - userType.NewAccounts.AccountCreationLeadTime));
                        // IsNewUser and the password are set before the date check, so they are
                        // assigned even when creation is deferred; on a deferred run they only
                        // live on this in-memory user object.
                        user.IsNewUser = true; // Add this value to denote that this is a new user
                        if (userType.NewAccounts.UseDefaultPassword)
                        {
                            // The default password is a template filled from the user's fields; if
                            // that yields an empty string, or no default is configured and the
                            // record carries none, a random password from GeneratePassword is
                            // used. A password already on the record is kept when the default is
                            // off.
                            user.Password = _utilities.FormatString(user, userType.NewAccounts.DefaultPassword, syncJob);
                        }

                        if (string.IsNullOrEmpty(user.Password))
                        {
                            // Generate a Random Password
                            user.Password = _utilities.GeneratePassword();
                        }

                        // Create user account if date provided is later than or equal to todays date
                        if (DateTime.Now >= createNewUserDate)
                        {
                            // Record user if audit is enabled

                            if (_settings.CurrentValue.Service.AuditMode)
                            {
                                if (user.UserType == UserType.Student)
                                {
                                    _newStudentUsers.Add(user);
                                }
                                else if (user.UserType == UserType.Staff)
                                {
                                    _newStaffUsers.Add(user);
                                }
                            }

                            _logging.Log(Level.Info, "  -No AD user account found, creating account... ", syncJob.LogFile);
                            // CreateUserAccount returns the new DN; an empty or null result sends
                            // control to the else branch below, which returns without recording
                            // the user or running new-user commands.
                            string newUserDN = _adutilities.CreateUserAccount(user, syncJob);
                            if (!string.IsNullOrEmpty(newUserDN))
                            {
                                // Update User Attributes
                                _adutilities.UpdateUserProperties(user, newUserDN, syncJob);

                                // Update User Groups if User has processing enabled
                                if (userType.ADGroups.Process)
                                {
                                    _adutilities.UpdateUserGroups(user, syncDataGroups, syncJob);
                                }

                                // Create User Home Directory if necessary
                                string _homeDir = userType.ADAttributes.FirstOrDefault(x => x.Attribute.Equals("homeDirectory", StringComparison.OrdinalIgnoreCase))?.Value;
                                _logging.Log(Level.Debug, string.Format("  -Home Directory: {0}", _homeDir), syncJob.LogFile);
                                if (!string.IsNullOrEmpty(newUserDN) && !string.IsNullOrEmpty(_homeDir))
                                {
                                    // Build Home Directory Path
                                    string homeDir = _utilities.FormatString(user, _homeDir, syncJob);

                                    // Get an Impersonation Token for Admin to create HomeDirectory
                                    string _aduser = _utilities.DecryptString(_settings.CurrentValue.ActiveDirectory.Username);
                                    // The AD service account name and password are stored
                                    // encrypted in settings and decrypted here for LogonUser; the
                                    // domain is passed as stored.
                                    string _adpass = _utilities.DecryptString(_settings.CurrentValue.ActiveDirectory.Password);

                                    _logging.Log(Level.Info, string.Format("  -Creating Home Directory: {0}", homeDir), syncJob.LogFile);

                                    // Create Home Directory
                                    if (!_settings.CurrentValue.Service.AuditMode)
                                    {
                                        // A failed LogonUser is logged with its Win32 code and
                                        // control still enters the using block; any exception from
                                        // impersonation or from creating the folder is caught and
                                        // logged, and processing of the new account continues.
                                        try
                                        {
                                            SafeAccessTokenHandle safeAccessTokenHandle;
                                            bool returnValue = LogonUser(_aduser, _settings.CurrentValue.ActiveDirectory.DomainName, _adpass, LOGON32_LOGON_INTERACTIVE, LOGON32_PROVIDER_DEFAULT, out safeAccessTokenHandle);
                                            if (!returnValue)
                                            {
                                                int ret = Marshal.GetLastWin32Error();
                                                _logging.Log(Level.Error, string.Format("An Error Occurred While Impersonating Admin Account. Win32 Error Code: {0}", ret.ToString()), syncJob.LogFile);
                                            }
                                            using (safeAccessTokenHandle)
                                            {
                                                // Directory.CreateDirectory also creates any missing
                                                // parent folders, and the Exists check leaves an
                                                // existing folder untouched.
                                                WindowsIdentity.RunImpersonated(safeAccessTokenHandle, () =>
                                                {
                                                    /******************************/
                                                    // Create home directory
                                                    /******************************/

                                                    if (!Directory.Exists(homeDir)) { Directory.CreateDirectory(homeDir); }
                                                });
                                            }
                                        }
                                        catch (Exception ex)
                                        {
                                            _logging.Log(Level.Error, string.Format("An Error Occurred While Creating Home Directory. Message: {0}", ex.Message), syncJob.LogFile);
                                        }
                                    }

                                    // Set Directory Full Control For User On Own Directory
                                    if (!_settings.CurrentValue.Service.AuditMode)
                                    {
                                        try
                                        {
                                            SafeAccessTokenHandle safeAccessTokenHandle;
                                            // A second logon is made for the permission step, so a
                                            // failure in the creation block does not stop the ACL
                                            // attempt.
                                            bool returnValue = LogonUser(_aduser, _settings.CurrentValue.ActiveDirectory.DomainName, _adpass, LOGON32_LOGON_INTERACTIVE, LOGON32_PROVIDER_DEFAULT, out safeAccessTokenHandle);
                                            if (!returnValue)
                                            {
                                                int ret = Marshal.GetLastWin32Error();
                                                _logging.Log(Level.Error, string.Format("An Error Occurred While Impersonating Admin Account. Win32 Error Code: {0}", ret.ToString()), syncJob.LogFile);
                                            }
                                            using (safeAccessTokenHandle)
                                            {
                                                WindowsIdentity.RunImpersonated(safeAccessTokenHandle, () =>
                                                {
                                                    /******************************/
                                                    // Set Permissions On Home Directory
                                                    /******************************/

                                                    if (Directory.Exists(homeDir))
                                                    {
                                                        _logging.Log(Level.Info, string.Format("  -Adding Full Control Rights for User on their Home Directory"), syncJob.LogFile);
                                                        DirectoryInfo myFolder = new DirectoryInfo(homeDir);
                                                        // Two allow rules are added for the user, one
                                                        // inherited by subfolders and one by files, both
                                                        // granting full control; the account is identified
                                                        // by the plain user.Username string.
                                                        DirectorySecurity dSecurity = myFolder.GetAccessControl();
                                                        dSecurity.AddAccessRule(new FileSystemAccessRule(user.Username, FileSystemRights.FullControl, InheritanceFlags.ContainerInherit, PropagationFlags.None, AccessControlType.Allow));
                                                        dSecurity.AddAccessRule(new FileSystemAccessRule(user.Username, FileSystemRights.FullControl, InheritanceFlags.ObjectInherit, PropagationFlags.None, AccessControlType.Allow));
                                                        myFolder.SetAccessControl(dSecurity);
                                                    }
                                                });
                                            }
                                        }
                                        catch (Exception ex)
                                        {
                                            _logging.Log(Level.Error, string.Format("An Error Occurred While Setting Permissions On Home Directory. Message: {0}", ex.Message), syncJob.LogFile);
                                        }
                                    }
                                    else
                                    {
                                        // In audit mode the permission step only logs; the folder
                                        // creation above was also skipped.
                                        _logging.Log(Level.Info, string.Format("  -Adding Full Control Rights For User On their Home Directory"), syncJob.LogFile);
                                    }
                                    _logging.Log(Level.Info, string.Format("  -User Account Created."), syncJob.LogFile);
                                    // Task.Delay(5000).Wait() blocks the calling thread, and
                                    // because it sits inside the home-directory branch each new
                                    // account with a configured home directory adds five seconds
                                    // to the run.
                                    Task.Delay(5000).Wait(); // Give the system 5 seconds to settle after creation and rights/folder creation
                                }
                                // Record new user
                                if (user.UserType == UserType.Student)
                                {
                                    // Users are recorded for the end-of-run email only after a DN
                                    // was returned.
                                    _newStudentUsers.Add(user);
                                }
                                else if (user.UserType == UserType.Staff)
                                {
                                    _newStaffUsers.Add(user);
                                }

                                /*****************/
                                // Process only "New Users" external commands for newly created users
                                /*****************/

                                if (_settings.CurrentValue.ExternalCommands.Process)
                                {
                                    // Run "On Newly Created Users Only" External Commands

                                    _externalCommand.ExecuteCommands(syncJob.SyncType, Settings.ExtCmdWhen.OnNewlyCreatedUsersOnly, syncJob, user);
                                    return;
                                }

                            }

                            else
                            {
                                return; // New user account creation failed, exit loop
                            }
                        }
                        else
                        {
                            // Days until creation are counted from today's midnight, and Days
                            // keeps whole days only; a creation date 3 days and 10 hours after
                            // midnight reports 3.
                            int daysToStart = (createNewUserDate - DateTime.Now.Date).Days;
                            _logging.Log(Level.Info, string.Format("  -Starting Date Is In The Future. The Users Account Will Be Created In {0} Days.", daysToStart.ToString()), syncJob.LogFile);
                            return;
                        }
                    }
                    else
                    {
                        _logging.Log(Level.Info, string.Format("  User AD Account NOT Found, Creation of {0} Accounts is Disabled.", user.UserType.ToString()), syncJob.LogFile);
                        return;
                    }
                }
                /*****************/
                // Process accounts that are not in ADso does not exist yet, but are new leavers. Will not create leavers
                /*****************/
                else
                {
                    _logging.Log(Level.Debug, "  User AD Account NOT Found, User IS a Leaver; No Further Processing Required", syncJob.LogFile);
                    return;
                }
            }
            else
            {
                // Users in the exception list end here without any change.
                return;
            }
        }
        else
        {
            // A null DN ends here; this method writes no log line for it.
            return;
        }
    }


    /// <summary>
    /// This method is only called for User objects that are either student or staff and are leavers. If the active directory account exists for this user on then they will be  processed depending on the configuration settings. 
    /// </summary>
    /// <param name="user">User object (student/staff)</param>
    /// <param name="userDN">Reference to the distinguished name of the user in AD found by the ADUtilities code</param>
    /// <param name="syncJob">The sync job being processed</param>
    public void ProcessLeaver(SyncData.User user, string userDN, SyncJob syncJob)
    {
        Settings.UserObject _settingsType = new Settings.UserObject();
        if (user.UserType == UserType.Staff)
        {
            _settingsType = _settings.CurrentValue.Staff;
        }
        else if (user.UserType == UserType.Student)
        {
            _settingsType = _settings.CurrentValue.Students;
        }

        // A leaver with no leaving date is treated as leaving today, which gives 0 days gone and
        // the full grace period left.
        DateTime _leavingDate = user.LeavingDate ?? DateTime.Now.Date;
        DateTime _expiryDate = _leavingDate.AddDays(_settingsType.Leavers.GracePeriod);
        int _daysGone = (DateTime.Now.Date - _leavingDate).Days;
        // Worked example with a grace period of 30 days and a leaving date 10 days ago: the expiry
        // is 20 days ahead, daysGone is 10 and daysLeft is 20.
        int _daysLeft = (_expiryDate - DateTime.Now.Date).Days;
        _logging.Log(Level.Debug, string.Format("Setting 'comment' Attribute with Expiry Date."), syncJob.LogFile);
        if (!_settings.CurrentValue.Service.AuditMode)
        {
            // The expiry date is stored in the comment attribute as dd/MM/yyyy, the exact format
            // ProcessRedundantAccounts parses back; this is written on every pass for a found
            // leaver, even when leaver processing is disabled, and is skipped only in audit mode.
            _adutilities.SetExpiryDate(userDN, _expiryDate.ToString("dd/MM/yyyy"), syncJob);
        }
        // Once days gone reaches the grace period the account is handed to ProcessLeaverAccount,
        // but only if leaver processing is enabled; an expiry falling exactly on today logs a
        // separate message.
        if (_daysGone >= _settingsType.Leavers.GracePeriod)
        {
            // Expired Date Reached

            if (DateTime.Now.Date == _expiryDate.Date)
            {
                _logging.Log(Level.Info, string.Format($"  -Leaver Grace Period Expired today: {_expiryDate.ToString("dd/MM/yyyy")}"), syncJob.LogFile);
            }
            else
            {
                _logging.Log(Level.Info, string.Format($"  -Leaver Grace Period Expired on the: {_expiryDate.ToString("dd/MM/yyyy")}"), syncJob.LogFile);
            }

            /*****************/
            // Process the expired Active Directory Account
            /*****************/

            if (_settingsType.Leavers.Process)
            {
                _adutilities.ProcessLeaverAccount(user, userDN, syncJob);
                return;
            }
        }
        else
        {
            // Wait until the expiry date has been reached

            if (_daysGone < 0)
            {
                // A leaving date in the future gives negative days gone; the expiry date has
                // already been written above, but no email or account action happens yet.
                _logging.Log(Level.Info, string.Format("  -The Leaving Date {0} is set in the future, no further processing will happen until this date.", _leavingDate.ToString("dd/MM/yyyy")), syncJob.LogFile);
                return;
            }


            /*****************/
            // Leaver Reminder Email
            /*****************/

            _logging.Log(Level.Info, string.Format("  -Leaver Grace Period Expires in {0} days on the {1}", _daysLeft.ToString(), _expiryDate.ToString("dd/MM/yyyy")), syncJob.LogFile);
            // Inside the grace period, with leaver processing enabled, ProcessLeaverAccount is
            // called on every sync pass after the optional reminder, not only once the period
            // ends.
            if (_settingsType.Leavers.Process)
            {
                if (_settingsType.Leavers.SendEmail && !string.IsNullOrEmpty(user.Email))
                {
                    // Reminders go out on the leaving day, on each multiple of ReminderPeriod
                    // after it, and on the last day of grace. With a period of 7 and a 30-day
                    // grace, mails go on days gone 0, 7, 14, 21, 28 and 29, since daysLeft is 1 on
                    // day 29.
                    if (_daysGone % _settingsType.Leavers.ReminderPeriod == 0 || _daysLeft == 1 || _daysGone == 0)
                    {
                        // The body is first filled with user fields through FormatString, then the
                        // four leaver placeholders are replaced with the computed counts and
                        // dates.
                        StringBuilder _sb = new StringBuilder(_utilities.FormatString(user, _settingsType.Leavers.EmailBody, syncJob));
                        _sb.Replace("{daysleft}", _daysLeft.ToString());
                        _sb.Replace("{daysgone}", _daysGone.ToString());
                        _sb.Replace("{expirydate}", _expiryDate.ToString("dd/MM/yyyy"));
                        _sb.Replace("{leavingdate}", _leavingDate.ToString("dd/MM/yyyy"));

                        _logging.Log(Level.Info, string.Format("  -Emailing leaver message to user..."), syncJob.LogFile);

                        if (!_settings.CurrentValue.Service.AuditMode)
                        {
                            string result = _emailService.SendEmail(user.Email, _settingsType.Leavers.EmailSubject, _sb.ToString(), null);
                            if (result == "Email Sent")
                            {
                                _logging.Log(Level.Info, string.Format("  -Leaver Email Sent Successfully."), syncJob.LogFile);
                            }
                            else
                            {
                                _logging.Log(Level.Error, string.Format("  -Error Sending Leaver Email: " + result), syncJob.LogFile);
                            }
                        }
                    }
                }
                else if (_settingsType.Leavers.SendEmail && string.IsNullOrEmpty(user.Email))
                {
                    _logging.Log(Level.Warning, string.Format($"  -User has no email to send Leavers email to."), syncJob.LogFile);
                }

                /*****************/
                // Process the active leaver account
                /*****************/

                _adutilities.ProcessLeaverAccount(user, userDN, syncJob);
            }
        }
    }


    /// <summary>
    /// This method simply loads all the exception groups found from the AD groups that has been read, once loaded the process will check each account group membership against this list. If the user is a member then their code will not be processed.
    /// These are specified in the config
    /// </summary>
    /// <param name="userType">User type (student or staff)</param>
    public void LoadGroupExceptions(UserType userType, SyncJob syncJob)
    {
        try
        {
            // First, clear any existing exception groups for the user type
            if (userType == UserType.Student)
            {
                // The stored list is cleared first, so if the lookup below throws or returns null
                // the type is left with no exception groups rather than with the previous names.
                _settings.CurrentValue.Students.ExceptionGroups.Clear();
            }
            else if (userType == UserType.Staff)
            {
                _settings.CurrentValue.Staff.ExceptionGroups.Clear();
            }

            // Group names come from ADUtilities using the exception group settings for this type;
            // a non-null result replaces the list object in settings instead of refilling it.
            List<string> _userExceptionGroups = _adutilities.GetUserGroupsFromSettings(Settings.UserObject.ADGroup.GroupType.Exception, userType, syncJob);

            if (_userExceptionGroups != null)
            {
                if (userType == UserType.Student)
                {
                    _settings.CurrentValue.Students.ExceptionGroups = _userExceptionGroups;
                }
                else if (userType == UserType.Staff) { _settings.CurrentValue.Staff.ExceptionGroups = _userExceptionGroups; }
            }
        }
        catch (Exception e)
        {
            // Errors are logged and not rethrown, so ProcessDataAsync carries on with the
            // exception list left empty.
            _logging.Log(Level.Error, string.Format("Error while getting exception groups for {0}. Message: {1}", userType.ToString(), e.Message), syncJob.LogFile);
        }
    }

    /// <summary>
    /// This method is for processing unmatched user accounts. If the AD account already existed but has not been matched due to reference ID changes or account extentions being present etc.
    /// </summary>
    /// <param name="users">List of users from the sync data</param>
    /// <param name="userType">User type (student or staff)</param>
    /// <param name="syncJob">The sync job being processed</param>
    public List<string> GetUnmatchedAccounts(List<SyncData.User> users, UserType userType, SyncJob syncJob)
    {
        // Returned only when the OU lookup finds nothing; otherwise the filtered AD list is
        // returned instead.
        List<string> _accounts = new List<string>();

        // Get exceptions for this type of user
        List<string> _exceptions = _adutilities.GetUserExceptions(userType, syncJob);
        // The base OU and creation lead time come from the settings of the requested type; any
        // other type keeps an empty OU and a lead time of 0.
        string _userBaseOU = string.Empty;
        int _creationLeadTime = 0;
        int _userObjectsCount = 0;
        int _accountsIgnoredLeavers = 0;
        int _accountsIgnored = 0;
        int _futureAccounts = 0;

        if (userType == UserType.Student)
        {
            _userBaseOU = _settings.CurrentValue.Students.GetOU("Base");
            _creationLeadTime = _settings.CurrentValue.Students.NewAccounts.AccountCreationLeadTime;
        }
        else if (userType == UserType.Staff)
        {
            _userBaseOU = _settings.CurrentValue.Staff.GetOU("Base");
            _creationLeadTime = _settings.CurrentValue.Staff.NewAccounts.AccountCreationLeadTime;
        }

        List<string> _allAccounts = new List<string>();
        _logging.Log(Level.Debug, $"Calling GetUsersfromOU({_userBaseOU})", null);
        // A subtree search gathers every account name under the base OU, including child OUs, as
        // the starting set of candidates.
        _allAccounts = _adutilities.GetUsersfromOU(_userBaseOU, SearchScope.Subtree, syncJob, true);

        if (_allAccounts == null || _allAccounts.Count == 0)
        {
            return _accounts;
        }

        _userObjectsCount = _allAccounts.Count;

        // Exception accounts are removed first so they can never be reported as redundant; the
        // ignored count rises once per exception name present, however many entries that name
        // removes.
        foreach (var exception in _exceptions)
        {
            if (_allAccounts.Contains(exception, StringComparer.OrdinalIgnoreCase))
            {
                _allAccounts.RemoveAll(n => n.Equals(exception, StringComparison.OrdinalIgnoreCase));
                _accountsIgnored += 1;
            }
        }

        // Remove accounts from all accounts that match with the users in the syncdata file

        foreach (var u in users)
        {
            // Leavers stay in the matching below, so the AD account of a listed leaver is kept out
            // of the redundant list and left to ProcessUser; this counter only feeds the log.
            if (u.IsLeaver)
            {
                _accountsIgnoredLeavers += 1;
            }

            // Future starters are counted for the log using the same start-date-minus-lead-time
            // rule as ProcessUser; they are still matched and removed like any other user.
            if (u.StartDate.HasValue)
            {
                DateTime createNewUserDate = u.StartDate.Value;
                createNewUserDate = createNewUserDate.AddDays((0 - _creationLeadTime));
                if (createNewUserDate > DateTime.Now)
                {
                    _futureAccounts += 1;
                }
            }

            string searchUsername = u.Username;

            if (!string.IsNullOrEmpty(searchUsername) && searchUsername.Length > 20)
            {
                // Usernames longer than 20 characters are compared by their first 20, so a
                // 24-character username removes an AD entry holding only its first 20 characters.
                // An empty username is passed through unchanged.
                searchUsername = searchUsername.Substring(0, 20);
            }

            if (_allAccounts.Contains(searchUsername, StringComparer.OrdinalIgnoreCase))
            {
                // RemoveAll drops every copy of the name, so duplicate AD entries for one user all
                // count as matched.
                _allAccounts.RemoveAll(n => n.Equals(searchUsername, StringComparison.OrdinalIgnoreCase));
            }
        }
        _logging.Log(Level.Info, string.Format("{0} User Objects Found In OU: {1}", _userObjectsCount.ToString(), _userBaseOU), syncJob.LogFile);
        _logging.Log(Level.Info, string.Format($"  -Ignoring {_accountsIgnored.ToString()} Matched Account Exceptions"), syncJob.LogFile);
        if (_futureAccounts > 0)
        {
            _logging.Log(Level.Info, string.Format($"  -Ignoring {_futureAccounts.ToString()} Future {userType.ToString()} Accounts"), syncJob.LogFile);
        }
        // Worked example: 300 incoming users, 12 future starters and 8 leavers log 280 current
        // accounts; this figure is for the log only.
        int _currentAccounts = users.Count - _futureAccounts - _accountsIgnoredLeavers;
        _logging.Log(Level.Info, string.Format($"  -Ignoring {_currentAccounts.ToString()} Current {userType.ToString()} Accounts"), syncJob.LogFile);
        _logging.Log(Level.Info, string.Format($"  -Ignoring {_accountsIgnoredLeavers.ToString()} {userType.ToString()} Leaver Accounts"), syncJob.LogFile);

        _logging.Log(Level.Info, string.Format($"  -{_allAccounts.Count} Redundant {userType.ToString()} Accounts to Process"), syncJob.LogFile);

        // The remaining names are AD accounts under the base OU that match no exception and no
        // incoming username.
        return _allAccounts;
    }

    public void ProcessRedundantAccounts(List<string> accounts, UserType userType, SyncJob syncJob)
    {
        // Each unmatched account moves through a small state kept in its AD comment attribute:
        // empty, a dd/MM/yyyy expiry date, Ignore or Expired, the last two compared ignoring case
        // and surrounding spaces. An account gets a date on first sight, is handled as a leaver
        // while the date is ahead, and is archived and disabled or deleted once it passes.
        Settings.UserObject _settingsType = new Settings.UserObject();
        if (userType == UserType.Student)
        {
            _settingsType = _settings.CurrentValue.Students;
        }
        else if (userType == UserType.Staff)
        {
            _settingsType = _settings.CurrentValue.Staff;
        }
        _logging.Log(Level.Debug, string.Format($"ProcessRedundantAccounts() - {accounts.Count} Accounts"), syncJob.LogFile);
        foreach (var account in accounts)
        {
            _logging.Log(Level.Info, string.Format("Redundant {0} Account: {1}", userType.ToString(), account), syncJob.LogFile);
            // Only the username and type are known for an unmatched account, so GetUserDN is given
            // a stub user carrying just those.
            var _user = new User();
            _user.Username = account;
            _user.UserType = userType;

            string userDN = _adutilities.GetUserDN(_user, syncJob);

            // An account whose DN can no longer be found is left without any change.
            if (!string.IsNullOrEmpty(userDN))
            {
                using (DirectoryEntry _u = _adutilities.GetDirectoryEntry(userDN))
                {
                    if (_u == null)
                    {
                        continue; // Could not connect to AD, continue to process next student
                    }
                    /*********************/
                    // Check for existing expiry date
                    /*********************/
                    bool _isExpired = false;
                    bool _ignoreUser = false;
                    int _daysToExpiry = 0;

                    if (_u.Properties["comment"].Value != null) // An existing date has already been set, check if it's expired
                    {
                        var _comment = _u.Properties["comment"].Value.ToString();
                        // Ignore leaves the account alone on every run; Expired sends it straight
                        // to the expiry branch below.
                        if (_comment.Trim().ToLower() == "ignore")
                        {
                            _ignoreUser = true;
                            _logging.Log(Level.Info, $"  -Account Has Ignore Flag Set.", syncJob.LogFile);
                        }
                        else if (_comment.Trim().ToLower() == "expired")
                        {
                            _isExpired = true;
                        }
                        else
                        {
                            try
                            {
                                // The stored date must match dd/MM/yyyy exactly; any other text
                                // throws and the account is marked expired. Both this parse and
                                // the ToString calls that write the date read the slash as the
                                // current culture's date separator, so writer and reader need the
                                // same culture settings.
                                DateTime expiryDate = DateTime.ParseExact(_comment, "dd/MM/yyyy", null);
                                // Whole days between today and the stored date; an expiry of today
                                // gives 0, which the branch below treats as expired.
                                _daysToExpiry = (expiryDate.Date - DateTime.Now.Date).Days;
                            }
                            catch
                            {
                                _logging.Log(Level.Warning, $"  -Invalid Expiry Date in 'comment' attribute (dd/mm/yyyy). Setting User as 'Expired'.", syncJob.LogFile);
                                _isExpired = true;
                            }
                        }
                    }
                    else // No expiry date set. Only set date if leavers is set to process. Otherwise will be set to expired
                    {
                        if (_settingsType.Leavers.Process)
                        {
                            // First sighting with leaver processing on: the expiry is set to today
                            // plus the grace period, and _daysToExpiry is set to the full period
                            // so the account is handled as a leaver in this same pass. In audit
                            // mode the date is not written, so the next run sees an empty
                            // attribute again.
                            DateTime _newExpiryDate = DateTime.Now.AddDays(_settingsType.Leavers.GracePeriod);
                            _logging.Log(Level.Info, $"  -Adding Expiry Date of {_newExpiryDate.ToString("dd/MM/yyyy")} to 'comment' attribute.", syncJob.LogFile);
                            if (!_settings.CurrentValue.Service.AuditMode)
                            {
                                try
                                {
                                    _u.Properties["comment"].Value = _newExpiryDate.ToString("dd/MM/yyyy");
                                    _u.CommitChanges();
                                }
                                catch (Exception ex)
                                {
                                    _logging.Log(Level.Error, string.Format("An Error Occurred While Setting 'comment' Attribute. Message: {0}", ex.Message), syncJob.LogFile);
                                }
                            }
                            _daysToExpiry = _settingsType.Leavers.GracePeriod; // Set to the grace period to start with
                        }
                        else
                        {
                            // With leaver processing off the account is marked Expired, but the
                            // branch below needs Leavers.Process, so nothing else happens until a
                            // later run with leavers enabled reaches the expiry branch.
                            _logging.Log(Level.Info, $"  -Processing of Leavers is Disabled. Setting 'comment' Attribute to 'Expired'.", syncJob.LogFile);
                            _isExpired = true;
                            if (!_settings.CurrentValue.Service.AuditMode)
                            {
                                try
                                {
                                    _u.Properties["comment"].Value = "Expired";
                                    _u.CommitChanges();
                                }
                                catch (Exception ex)
                                {
                                    _logging.Log(Level.Error, string.Format("An Error Occurred While Setting 'comment' Attribute. Message: {0}", ex.Message), syncJob.LogFile);
                                }
                            }
                        }
                    }
                    if (_settingsType.Leavers.Process)
                    {
                        // A date still ahead and no flag means the account is treated as a leaver
                        // partway through its grace period.
                        if (_daysToExpiry > 0 && !_ignoreUser && !_isExpired)
                        {
                            // Process Leaver
                            int daysGone = _settingsType.Leavers.GracePeriod - _daysToExpiry;
                            // Rebuilds a leaving date from the stored expiry: with a 30-day grace
                            // and 12 days left, daysGone is 18, the leaving date is 18 days ago,
                            // and ProcessLeaver recomputes an expiry 12 days ahead, matching the
                            // stored one.
                            DateTime _leavingDate = DateTime.Now.Date;
                            _leavingDate = _leavingDate.Date.AddDays(-daysGone);
                            _user.LeavingDate = _leavingDate.Date;
                            _user.IsLeaver = true;
                            _user.Groups = new List<string>(); // Clear Groups
                            // Mail, id and names are read from the AD entry so leaver emails and
                            // templates have data to fill in; Groups is emptied and
                            // UpdateUserGroups below is given an empty group list.
                            _user.Email = _u.Properties["mail"].Value?.ToString();
                            _user.SMSId = _u.Properties["employeeID"].Value?.ToString();
                            _user.FirstName = _u.Properties["givenName"].Value?.ToString();
                            _user.LastName = _u.Properties["sn"].Value?.ToString();
                            ProcessLeaver(_user, userDN, syncJob);

                            // Update AD Group Membership
                            if (_settingsType.ADGroups.Process)
                            {
                                var _groups = new List<Group>();
                                _adutilities.UpdateUserGroups(_user, _groups, syncJob);
                            }
                        }
                        else if ((_daysToExpiry <= 0 && !_ignoreUser) || _isExpired)
                        {
                            // Reached when the stored date is today or past and the account is not
                            // flagged Ignore, or when it is flagged Expired; an Ignore account
                            // matches neither branch and is left as it is.
                            _logging.Log(Level.Info, $"  -Account Has Expired.", syncJob.LogFile);

                            // Archive and or Remove User Account & Home Directory if option is enabled

                            #region Archive/Delete Account & Home Directory

                            if (_settingsType.Leavers.ArchiveHomeDir)
                            {
                                // Only the profiledir, tsprofiledir and homedir entries from
                                // GetUserDirs are acted on; profile folders are deleted outright
                                // while the home folder is archived further down.
                                List<KeyValuePair<string, string>> _userDirs = _adutilities.GetUserDirs(userDN, syncJob);
                                List<string> pathExtensions = new List<string>() { "", ".V2", ".V3", ".V4", ".V5", ".V6", ".V7", ".V8" };
                                string homeDir = string.Empty;

                                // Get an Impersonation Token for Admin to delete HomeDirectory
                                string _aduser = _utilities.DecryptString(_settings.CurrentValue.ActiveDirectory.Username);
                                string _adpass = _utilities.DecryptString(_settings.CurrentValue.ActiveDirectory.Password);
                                string _domain = _settings.CurrentValue.ActiveDirectory.DomainName;
                                SafeAccessTokenHandle safeAccessTokenHandle;
                                // One logon token serves every impersonated block for this account
                                // and is closed when the using block ends; a failed logon is only
                                // logged.
                                bool returnValue = LogonUser(_aduser, _domain, _adpass, LOGON32_LOGON_INTERACTIVE, LOGON32_PROVIDER_DEFAULT, out safeAccessTokenHandle);
                                if (!returnValue)
                                {
                                    int ret = Marshal.GetLastWin32Error();
                                    _logging.Log(Level.Error, string.Format("An Error Occurred While Impersonating Admin Account. Win32 Error Code: {0}", ret.ToString()), syncJob.LogFile);
                                }
                                using (safeAccessTokenHandle)
                                {
                                    if (_userDirs.Count > 0)
                                    {
                                        foreach (var dir in _userDirs)
                                        {
                                            if (dir.Key == "profiledir" || dir.Key == "tsprofiledir")
                                            {
                                                // Take ownership of profile data and remove it
                                                try
                                                {
                                                    // Each profile path is tried bare and with each
                                                    // suffix in pathExtensions, which holds the bare
                                                    // path plus seven suffixes, so eight paths per
                                                    // profile entry.
                                                    WindowsIdentity.RunImpersonated(safeAccessTokenHandle, () =>
                                                    {
                                                        // We need to check child directories for windows by default looks for .v2 .v3 .v4 and moves the .v6 folder to .v2 when a login happens
                                                        // base folder + 8 subfolder checks total
                                                        foreach (var p in pathExtensions)
                                                        {
                                                            if (Directory.Exists(dir.Value + p))
                                                            {
                                                                _logging.Log(Level.Info, $"  -Removing Directory:  {dir.Value}{ p }", syncJob.LogFile);
                                                                if (!_settings.CurrentValue.Service.AuditMode)
                                                                {
                                                                    // We need to ensure we own the profile directories
                                                                    try
                                                                    {
                                                                        DirectoryInfo _myDirectoryInfo = new DirectoryInfo(dir.Value + p);
                                                                        IEnumerable<DirectoryInfo> allDirectories = _myDirectoryInfo.EnumerateDirectories("*.*", SearchOption.AllDirectories);
                                                                        IEnumerable<FileInfo> allFiles = _myDirectoryInfo.EnumerateFiles("*.*", SearchOption.AllDirectories);
                                                                        // Ownership moves to the configured admin account on
                                                                        // the root, then on every subfolder and file; the
                                                                        // full control rules are only added on the root and
                                                                        // reach children through the inheritance flags. The
                                                                        // enumerations are walked in the loops after the
                                                                        // root's ACL is written.
                                                                        IdentityReference _identUsers = new NTAccount(_domain, _aduser);
                                                                        DirectorySecurity _dirSecurity = _myDirectoryInfo.GetAccessControl();
                                                                        _dirSecurity.SetOwner(_identUsers);
                                                                        _dirSecurity.AddAccessRule(new FileSystemAccessRule(_identUsers, FileSystemRights.FullControl, InheritanceFlags.ContainerInherit, PropagationFlags.None, AccessControlType.Allow));
                                                                        _dirSecurity.AddAccessRule(new FileSystemAccessRule(_identUsers, FileSystemRights.FullControl, InheritanceFlags.ObjectInherit, PropagationFlags.None, AccessControlType.Allow));
                                                                        _myDirectoryInfo.SetAccessControl(_dirSecurity);
                                                                        foreach (DirectoryInfo directory in allDirectories)
                                                                        {
                                                                            _dirSecurity = directory.GetAccessControl();
                                                                            _dirSecurity.SetOwner(_identUsers);
                                                                            directory.SetAccessControl(_dirSecurity);
                                                                        }
                                                                        foreach (FileInfo file in allFiles)
                                                                        {
                                                                            FileSecurity _fileSecurity = file.GetAccessControl();
                                                                            _fileSecurity.SetOwner(_identUsers);
                                                                            file.SetAccessControl(_fileSecurity);
                                                                        }
                                                                    }
                                                                    catch (Exception ex)
                                                                    {
                                                                        _logging.Log(Level.Error, string.Format("Failed to Take Ownership of Directory. Message: {0}", ex.Message), syncJob.LogFile);
                                                                    }
                                                                }
                                                                // Now::Delete the directory
                                                                try
                                                                {
                                                                    if (!_settings.CurrentValue.Service.AuditMode)
                                                                    {
                                                                        // Deletion is attempted even when taking ownership
                                                                        // failed, in its own try block, so a failure on one
                                                                        // path does not stop the remaining suffixes.
                                                                        _utilities.DeleteDirectory(dir.Value + p);
                                                                    }
                                                                }
                                                                catch (Exception ex)
                                                                {
                                                                    _logging.Log(Level.Error, string.Format("Failed to Remove Directory. Message: {0}", ex.Message), syncJob.LogFile);
                                                                }
                                                            }
                                                        }
                                                    });
                                                }
                                                catch (Exception ex)
                                                {
                                                    _logging.Log(Level.Error, string.Format("An Error Occurred While Impersonating Admin User. Message: {0}", ex.Message), syncJob.LogFile);
                                                }
                                            }
                                            // Backup the home directory
                                            else if (dir.Key == "homedir")
                                            {
                                                // Only the path is kept here; permissions and
                                                // archiving for the home folder happen after all
                                                // entries have been seen.
                                                homeDir = dir.Value; // Used for archiving later
                                            }
                                        }
                                    }
                                    if (!string.IsNullOrEmpty(homeDir))
                                    {
                                        try
                                        {
                                            // Make sure permissions are correct on HomeDirectory before continuing
                                            WindowsIdentity.RunImpersonated(safeAccessTokenHandle, () =>
                                            {
                                                if (Directory.Exists(homeDir))
                                                {
                                                    // The admin account takes ownership of the home tree
                                                    // and gains full control at the root, while
                                                    // RemoveAccessRuleAll strips every allow rule for
                                                    // the leaving account on the root and each child,
                                                    // whatever rights those rules grant. Attributes are
                                                    // reset to Normal so read-only items do not block
                                                    // the copy and delete below.
                                                    _logging.Log(Level.Info, $"  -Removing users rights on Home Directory and setting ownership to Domain Admin User {_aduser}.", syncJob.LogFile);
                                                    if (!_settings.CurrentValue.Service.AuditMode)
                                                    {
                                                        DirectoryInfo _myDirectoryInfo = new DirectoryInfo(homeDir);
                                                        IEnumerable<DirectoryInfo> allDirectories = _myDirectoryInfo.EnumerateDirectories("*.*", SearchOption.AllDirectories);
                                                        IEnumerable<FileInfo> allFiles = _myDirectoryInfo.EnumerateFiles("*.*", SearchOption.AllDirectories);
                                                        IdentityReference _identUsers = new NTAccount(_domain, _aduser);
                                                        DirectorySecurity _dirSecurity = _myDirectoryInfo.GetAccessControl();
                                                        _dirSecurity.SetOwner(_identUsers);
                                                        _dirSecurity.AddAccessRule(new FileSystemAccessRule(_identUsers, FileSystemRights.FullControl, InheritanceFlags.ContainerInherit, PropagationFlags.None, AccessControlType.Allow));
                                                        _dirSecurity.AddAccessRule(new FileSystemAccessRule(_identUsers, FileSystemRights.FullControl, InheritanceFlags.ObjectInherit, PropagationFlags.None, AccessControlType.Allow));
                                                        _dirSecurity.RemoveAccessRuleAll(new FileSystemAccessRule(account, FileSystemRights.FullControl, AccessControlType.Allow));
                                                        _myDirectoryInfo.SetAccessControl(_dirSecurity);
                                                        foreach (DirectoryInfo directory in allDirectories)
                                                        {
                                                            _dirSecurity = directory.GetAccessControl();
                                                            _dirSecurity.SetOwner(_identUsers);
                                                            _dirSecurity.RemoveAccessRuleAll(new FileSystemAccessRule(account, FileSystemRights.FullControl, AccessControlType.Allow));
                                                            directory.SetAccessControl(_dirSecurity);
                                                            File.SetAttributes(directory.FullName, FileAttributes.Normal);
                                                        }
                                                        foreach (FileInfo file in allFiles)
                                                        {
                                                            FileSecurity _fileSecurity = file.GetAccessControl();
                                                            _fileSecurity.SetOwner(_identUsers);
                                                            _fileSecurity.RemoveAccessRuleAll(new FileSystemAccessRule(account, FileSystemRights.FullControl, AccessControlType.Allow));
                                                            file.SetAccessControl(_fileSecurity);
                                                            File.SetAttributes(file.FullName, FileAttributes.Normal);
                                                        }
                                                    }
                                                }
                                                else
                                                {
                                                    _logging.Log(Level.Info, $"  -Home Directory location does not exist: {homeDir}", syncJob.LogFile);
                                                }
                                            });
                                        }
                                        catch (Exception ex)
                                        {
                                            _logging.Log(Level.Error, string.Format("An Error Occurred Setting Permissions on Home Directory. Message: {0}", ex.Message), syncJob.LogFile);
                                        }
                                    }

                                    // Move User Directories out of AD Controlled Environment. Home Directory and User Profile Directories, if not auditMode
                                    string archiveDir = _settingsType.Leavers.HomeDirArchive;

                                    // Without an archive location the home folder is left in
                                    // place, yet the account is still disabled or deleted below.
                                    if (string.IsNullOrEmpty(archiveDir))
                                    {
                                        _logging.Log(Level.Warning, string.Format("Home Directory Archive Location Has Not Been Set. Cannot Archive Home Directory."), syncJob.LogFile);
                                    }
                                    else
                                    {
                                        // format archive string to get dynamic content
                                        archiveDir = _utilities.FormatString(_user, archiveDir, syncJob);

                                        // The archive template is filled from the stub user, which
                                        // in this branch carries only the username and type.
                                        if (!string.IsNullOrWhiteSpace(homeDir))
                                        {
                                            WindowsIdentity.RunImpersonated(safeAccessTokenHandle, () =>
                                            {
                                                if (Directory.Exists(homeDir))
                                                {
                                                    // Create archive path
                                                    DirectoryInfo _myDirectoryInfo = new DirectoryInfo(homeDir);
                                                    if (archiveDir.EndsWith("\\")) // add a '\' if not existing. Doesn't cause a problem if there already is a backslash
                                                    {
                                                        archiveDir += _myDirectoryInfo.Name;
                                                    }
                                                    else
                                                    {
                                                        archiveDir += "\\" + _myDirectoryInfo.Name;
                                                    }

                                                    _logging.Log(Level.Info, string.Format($"  -Archiving Home Folder. Moving: {homeDir}  =>  {archiveDir}"), syncJob.LogFile);
                                                    try
                                                    {
                                                        // Archive home directory
                                                        if (!_settings.CurrentValue.Service.AuditMode)
                                                        {
                                                            _logging.Log(Level.Info, string.Format($"    -Copying files to archive..."), syncJob.LogFile);
                                                            // Copy and delete share one try block, so a failed
                                                            // copy leaves the source in place; the delete runs
                                                            // only after DirectoryCopy returns.
                                                            _utilities.DirectoryCopy(homeDir, archiveDir, true);
                                                            _logging.Log(Level.Info, string.Format($"    -Deleting source folder..."), syncJob.LogFile);
                                                            _utilities.DeleteDirectory(homeDir);
                                                        }
                                                    }
                                                    catch (Exception ex)
                                                    {
                                                        _logging.Log(Level.Error, string.Format("An Error Occurred While Archiving Users Home Directory. Message: {0}", ex.Message), syncJob.LogFile);
                                                    }
                                                }
                                            });
                                        }
                                    }
                                }

                                // Delete AD Account if option is on

                                if (_settingsType.Leavers.RemoveExpiredAccount)
                                {
                                    // With RemoveExpiredAccount on, the account is deleted outside
                                    // audit mode; with it off, DisableADAccount is called instead.
                                    _logging.Log(Level.Info, $"  -Removing AD Account.", syncJob.LogFile);
                                    if (!_settings.CurrentValue.Service.AuditMode)
                                    {
                                        _adutilities.DeleteADAccount(userDN, syncJob);
                                    }
                                }
                                else
                                {
                                    // Otherwise we still need to disable the AD Account otherwise it will bloat the AD over time
                                    _adutilities.DisableADAccount(userDN, syncJob);
                                }
                            }
                            #endregion
                        }
                    }
                }
            }
        }

        return;
    }
}
