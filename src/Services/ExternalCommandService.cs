/*
 * Runs configured external programs at set points in a sync run. ExecuteCommands picks the
 * commands whose timing matches the caller and fills in their parameter text. It then filters them
 * by sync type and by whether the call concerns a user, and hands each remaining command to
 * RunCommand. RunCommand logs the command line and stops there in audit mode. Otherwise it logs on
 * with the configured directory account and starts the process while impersonating that account,
 * logging its standard output and any failures to the job's log file.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Principal;

using Microsoft.Extensions.Options;
using Microsoft.Win32.SafeHandles;

using torveDex.Data;
using static torveDex.Data.Settings;
using static torveDex.Data.SyncData;
using torveDex.Entities;

namespace torveDex.Services
{
    public class ExternalCommandService
    {
        /// <summary>
        /// These are Win32 values passed to LogonUser: the interactive logon type and the default
        /// logon provider.
        /// </summary>
        private const int LOGON32_PROVIDER_DEFAULT = 0;
        private const int LOGON32_LOGON_INTERACTIVE = 2;

        private IOptionsMonitor<Settings> _settings;
        private ISyncLoggingService _logging;
        private Utilities _utilities;

        // PInvoke declaration for logging on
        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern bool LogonUser(string lpszUsername, string lpszDomain, string lpszPassword,
            int dwLogonType, int dwLogonProvider, out SafeAccessTokenHandle phToken);

        public ExternalCommandService(
            IOptionsMonitor<Settings> settings,
            ISyncLoggingService logging,
            Utilities utilities)
        {
            _settings = settings;
            _logging = logging;
            _utilities = utilities;
        }

        /// <summary>
        /// A command runs only when its WhenToRun equals cmdWhen and its sync type allows the run:
        /// FullandPart always, FullOnly only during a Full sync, PartOnly only during a Part sync.
        /// With a user and WhichAccounts above zero, BothStaffandStudents runs for anyone,
        /// StaffOnly for staff and StudentsOnly for students. With no user, only NotApplicable
        /// commands run, and a user paired with NotApplicable runs nothing.
        /// </summary>
        public void ExecuteCommands(SyncType syncType, ExtCmdWhen cmdWhen, SyncJob syncJob, User? user = null)
        {
            foreach (var command in _settings.CurrentValue.ExternalCommands.Commands)
            {
                if (command.WhenToRun == cmdWhen)
                {
                    // Parameters start again from the configured text for each command, so
                    // substitutions never carry over between commands or users.
                    var strParams = command.Parameters;
                    if (user != null && command.WhichAccounts > 0)
                    {
                        // User-specific placeholders are filled by _utilities.FormatString only
                        // for account commands called with a user.
                        strParams = _utilities.FormatString(user, strParams, syncJob);
                    }

                    // {datafile} is replaced only when the job has a data file; otherwise the
                    // placeholder stays in the arguments as literal text.
                    if (!string.IsNullOrEmpty(syncJob.DataFile))
                    {
                        strParams = strParams.Replace("{datafile}", syncJob.DataFile);
                    }

                    // Always execute
                    if (command.SyncType == ExtCmdSyncType.FullandPart)
                    {
                        if (user != null && command.WhichAccounts > 0)
                        {
                            if (command.WhichAccounts == ExtCmdWho.BothStaffandStudents)
                            {
                                RunCommand(command.Command, strParams, syncJob.LogFile);
                            }
                            else if (command.WhichAccounts == ExtCmdWho.StaffOnly && user.UserType == UserType.Staff)
                            {
                                RunCommand(command.Command, strParams, syncJob.LogFile);
                            }
                            else if (command.WhichAccounts == ExtCmdWho.StudentsOnly && user.UserType == UserType.Student)
                            {
                                RunCommand(command.Command, strParams, syncJob.LogFile);
                            }
                        }
                        else if (user == null && command.WhichAccounts == ExtCmdWho.NotApplicable)
                        {
                            RunCommand(command.Command, strParams, syncJob.LogFile);
                        }
                    }
                    // Full Sync Only
                    else if (command.SyncType == ExtCmdSyncType.FullOnly && syncType == SyncType.Full)
                    {
                        if (user != null && command.WhichAccounts > 0)
                        {
                            if (command.WhichAccounts == ExtCmdWho.BothStaffandStudents)
                            {
                                RunCommand(command.Command, strParams, syncJob.LogFile);
                            }
                            else if (command.WhichAccounts == ExtCmdWho.StaffOnly && user.UserType == UserType.Staff)
                            {
                                RunCommand(command.Command, strParams, syncJob.LogFile);
                            }
                            else if (command.WhichAccounts == ExtCmdWho.StudentsOnly && user.UserType == UserType.Student)
                            {
                                RunCommand(command.Command, strParams, syncJob.LogFile);
                            }
                        }
                        else if (user == null && command.WhichAccounts == ExtCmdWho.NotApplicable)
                        {
                            RunCommand(command.Command, strParams, syncJob.LogFile);
                        }
                    }
                    // Partial Sync Only
                    else if (command.SyncType == ExtCmdSyncType.PartOnly && syncType == SyncType.Part)
                    {
                        if (user != null && command.WhichAccounts > 0)
                        {
                            if (command.WhichAccounts == ExtCmdWho.BothStaffandStudents)
                            {
                                RunCommand(command.Command, strParams, syncJob.LogFile);
                            }
                            else if (command.WhichAccounts == ExtCmdWho.StaffOnly && user.UserType == UserType.Staff)
                            {
                                RunCommand(command.Command, strParams, syncJob.LogFile);
                            }
                            else if (command.WhichAccounts == ExtCmdWho.StudentsOnly && user.UserType == UserType.Student)
                            {
                                RunCommand(command.Command, strParams, syncJob.LogFile);
                            }
                        }
                        else if (user == null && command.WhichAccounts == ExtCmdWho.NotApplicable)
                        {
                            RunCommand(command.Command, strParams, syncJob.LogFile);
                        }
                    }
                }
            }
        }

        private void RunCommand(string command, string parameters, string? logfile = null)
        {
            // The command line is logged before the audit check, so audit mode still records what
            // would have run.
            _logging.Log(Level.Info, $"Executing External Command: {command} {parameters}", logfile);
            var strOutput = string.Empty;

            // If in audit mode then return
            if (_settings.CurrentValue.Service.AuditMode)
            {
                return;
            }

            SafeAccessTokenHandle safeAccessTokenHandle = null;

            try
            {
                // Get the user token for the specified user, domain, and password using the
                // unmanaged LogonUser method.
                // The local machine name can be used for the domain name to impersonate a user on this machine.

                var bLogin = LogonUser(
                    _utilities.DecryptString(_settings.CurrentValue.ActiveDirectory.Username),
                    _settings.CurrentValue.ActiveDirectory.DomainName,
                    _utilities.DecryptString(_settings.CurrentValue.ActiveDirectory.Password),
                    LOGON32_LOGON_INTERACTIVE,
                    LOGON32_PROVIDER_DEFAULT,
                    out safeAccessTokenHandle);
                // GetLastWin32Error is meaningful here because the import sets SetLastError, and
                // it is read before any other call. On failure the command is skipped and only the
                // error code is logged.
                if (!bLogin || safeAccessTokenHandle == null || safeAccessTokenHandle.IsInvalid)
                {
                    var ret = Marshal.GetLastWin32Error();
                    _logging.Log(Level.Error, $"An Error Occurred While Impersonating Admin Account. Win32 Error Code: {ret}", logfile);
                    return;
                }

                // Use the dispose blog to automatically call the close handle method
                using (safeAccessTokenHandle)
                {
                    // Impersonate the user and execute the code in the action method,
                    // using an anonymous delegate and passing in the Network username.
                    WindowsIdentity.RunImpersonated(safeAccessTokenHandle, () =>
                    {
                        // Errors from starting or reading the process are caught inside the
                        // impersonated delegate. The outer catch therefore handles failures
                        // outside process handling, such as decrypting credentials or
                        // impersonating, and after a process error the response line is still
                        // logged, empty.
                        try
                        {
                            // Create a Windows process and start it
                            using (Process process = new Process())
                            {
                                // Configure the process using the StartInfo properties.
                                process.StartInfo.FileName = command;
                                // Arguments go straight to the program without a shell, because
                                // UseShellExecute is false, which output redirection also
                                // requires.
                                process.StartInfo.Arguments = parameters;
                                process.StartInfo.UseShellExecute = false;
                                process.StartInfo.RedirectStandardOutput = true;

                                // Start the process
                                process.Start();
                                // Output is read to the end before WaitForExit, so a program that
                                // fills the pipe buffer cannot block waiting for a reader.
                                // Standard error is not redirected and is not captured.
                                strOutput = process.StandardOutput.ReadToEnd();

                                // Wait for the process to finish
                                process.WaitForExit();
                            }
                        }
                        catch (Exception ex)
                        {
                            _logging.Log(Level.Error, $"An Error Occurred While executing command. Message: {ex.Message}", logfile);
                        }
                    });
                }
                // strOutput is assigned inside the delegate, which RunImpersonated runs
                // synchronously, so it already holds the output when logged here.
                _logging.Log(Level.Info, $"Command Response: {strOutput}", logfile);
            }
            catch (Exception ex)
            {
                _logging.Log(Level.Error, $"An Error Occurred While executing external command. Message: {ex.Message}", logfile);
            }
        }
    }
}
