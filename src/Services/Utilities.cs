/*
 * Helpers that the sync services call around a job. GenerateSyncJob gives a job its code and log
 * file name. That code then names the data file written by SaveDataFile and fills the {jobcode}
 * token of FormatString templates. The same templates build the rows that GetNewUserEmailHTML
 * wraps into a new-account email. Settings values pass through EncryptString and DecryptString
 * with one fixed class key, and the service settings are read through the options monitor at each
 * call. Failures to write the data file or the counts file are logged rather than thrown.
 */
using Microsoft.Extensions.Options;

using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Xml.Serialization;

using torveDex.Data;
using torveDex.Entities;

namespace torveDex.Services
{
    /// <summary>
    /// Helpers shared by the sync services and the console: settings encryption, template
    /// formatting, sync jobs, data and log files, sync counts, passwords and emails.
    /// </summary>
    public class Utilities
    {
        /// <summary>
        /// Each name, as ToString gives it, is the key under which LastCount and SetLastCount keep
        /// that count in counts.json.
        /// </summary>
        public enum CountType { Staff, Students, Groups }
        /// <summary>
        /// The lower-cased name becomes the data file's extension, so JSON gives ".json" and XML
        /// ".xml".
        /// </summary>
        public enum DataFileType { JSON, XML }

        // Key for the settings values stored encrypted (AD, SMTP and web logins). AES with a fixed
        // IV gives the same ciphertext for the same text, which the AD info attribute relies on.
        private const string _key = "torveDex-settings-encryption-key";

        /// <summary>
        /// Read through CurrentValue at each use, not once, so changed settings reach
        /// GenerateSyncJob and PurgeFiles without a restart.
        /// </summary>
        private readonly IOptionsMonitor<Settings> _settings;
        private readonly ISyncLoggingService _logging;

        public Utilities(IOptionsMonitor<Settings> settings, ISyncLoggingService logging)
        {
            _settings = settings;
            _logging = logging;
        }

        public string EncryptString(string plainText)
        {
            // Empty input is never passed to AppLicence, so an unset setting stays "" instead of
            // turning into ciphertext.
            return string.IsNullOrEmpty(plainText) ? string.Empty : AppLicence.EncryptString(_key, plainText);
        }

        /// <summary>
        /// Never throws: null or empty gives "", and a value that is not our ciphertext is taken as
        /// plain text and returned unchanged.
        /// </summary>
        public string DecryptString(string cipherText)
        {
            if (string.IsNullOrEmpty(cipherText))
            {
                return string.Empty;
            }
            // A cheap check before decrypting: the text must be whole Base64 that decodes to
            // complete 16-byte blocks. For example "password1" (9 characters) fails the length
            // test, and "abcd" decodes to only 3 bytes, so both come back unchanged. A buffer of
            // cipherText.Length bytes is always big enough, since Base64 gives at most three bytes
            // per four characters.
            if (cipherText.Length % 4 != 0 || !Convert.TryFromBase64String(cipherText, new byte[cipherText.Length], out int length) || length % 16 != 0)
            {
                return cipherText;
            }
            try
            {
                // A null result becomes "", and any exception from AppLicence.DecryptString falls
                // to the catch, which returns the input as plain text.
                return AppLicence.DecryptString(_key, cipherText, _logging) ?? string.Empty;
            }
            catch
            {
                return cipherText;
            }
        }

        public string MD5encrypt(string input)
        {
            // Returns the 16-byte MD5 digest as 32 lower-case hex characters; null is hashed as
            // the empty string.
            return Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(input ?? string.Empty))).ToLowerInvariant();
        }

        /// <summary>
        /// Fills {token}s, case-insensitively, with the user's fields (and its extended fields by
        /// name) and the job's time stamp, code and data file. Unknown tokens stay as they are.
        /// </summary>
        public string FormatString(SyncData.User user, string format, SyncJob syncJob)
        {
            if (string.IsNullOrEmpty(format))
            {
                return string.Empty;
            }

            // The ignore-case comparer lets {FirstName}, {firstname} and {FIRSTNAME} all find the
            // same value.
            var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (user != null)
            {
                // Extended fields go in first, so a built-in name set below overwrites an extended
                // field of the same name: an extended field "email" is replaced by user.Email.
                // Among extended fields, the last one with a given name wins.
                foreach (var field in user.ExtendedFields ?? new List<SyncData.FieldObject>())
                {
                    if (!string.IsNullOrEmpty(field.Field))
                    {
                        values[field.Field] = field.Value;
                    }
                }
                values["smsid"] = user.SMSId;
                values["firstname"] = user.FirstName;
                values["lastname"] = user.LastName;
                values["middlename"] = user.MiddleName;
                values["legalfirstname"] = user.LegalFirstName;
                values["legallastname"] = user.LegalLastName;
                values["legalmiddlename"] = user.LegalMiddleName;
                values["email"] = user.Email;
                values["username"] = user.Username;
                values["password"] = user.Password;
                values["mobile"] = user.MobileNumber;
                values["house"] = user.House;
                // Dates come out as day/month/year. A missing date stores null, which the
                // replacement below turns into "".
                values["startdate"] = user.StartDate?.ToString("dd/MM/yyyy");
                values["leavingdate"] = user.LeavingDate?.ToString("dd/MM/yyyy");
                values["accountexpiredate"] = user.AccountExpireDate?.ToString("dd/MM/yyyy");
                values["dateofbirth"] = user.DateOfBirth?.ToString("dd/MM/yyyy");
                values["studentid"] = user.StudentId;
                values["nsn"] = user.Nsn;
                values["yearlevel"] = user.YearLevel?.ToString();
                values["tutorclass"] = user.TutorClass;
                values["staffcode"] = user.StaffCode;
                values["title"] = user.Title;
                values["position"] = user.Position;
                values["extension"] = user.ExtensionNumber;
            }
            // Without a job, {timestamp} is the current local time.
            values["timestamp"] = (syncJob?.TimeStamp ?? DateTime.Now).ToString("dd/MM/yyyy HH:mm:ss");
            values["jobcode"] = syncJob?.JobCode;
            // A data file path is stored only when it is non-empty, so otherwise {datafile} stays
            // in the text as written. {jobcode}, by contrast, becomes "" when the code is null.
            if (!string.IsNullOrEmpty(syncJob?.DataFile))
            {
                values["datafile"] = syncJob.DataFile;
            }

            // A token is braces around at least one character with no brace inside. Say the first
            // name is A, the last name is B and there is no extended field "domain": then
            // "{FirstName}.{lastname}@{domain}" gives "A.B@{domain}". With a null user, every user
            // token is left as it is.
            return Regex.Replace(format, @"\{([^{}]+)\}", m => values.TryGetValue(m.Groups[1].Value, out var value) ? value ?? string.Empty : m.Value);
        }

        public SyncJob GenerateSyncJob(string type)
        {
            var now = DateTime.Now;
            // An unknown or null type does not throw; syncType keeps the enum's default value.
            Enum.TryParse(type, true, out SyncType syncType);
            // The code is local time to the second, the type in capitals and six random lower-case
            // hex characters. This makes two jobs started in the same second unlikely to share a
            // code or a log file.
            var jobCode = $"{now:yyyyMMdd-HHmmss}-{syncType.ToString().ToUpper()}-{RandomNumberGenerator.GetHexString(6, true)}";
            // AuditMode is copied from the settings once, when the job is made.
            return new SyncJob
            {
                JobCode = jobCode,
                TimeStamp = now,
                LogFile = jobCode + ".log",
                SyncType = syncType,
                AuditMode = _settings.CurrentValue.Service.AuditMode
            };
        }

        /// <summary>
        /// The Data folder beside the program, where the KAMAR dumps and the sync data files go.
        /// </summary>
        private static string GetDataPath()
        {
            var path = Path.Combine(AppContext.BaseDirectory, "Data");
            // CreateDirectory does nothing when the folder already exists, so each caller can
            // write to the returned path without its own check.
            Directory.CreateDirectory(path);
            return path;
        }

        /// <summary>
        /// Writes the sync data to the Data folder and returns the file's full path, or "" when it
        /// could not be written. Passwords are left out by both formats.
        /// </summary>
        public string SaveDataFile(SyncJob syncJob, SyncData data, DataFileType dataFileType)
        {
            try
            {
                // Naming the file SyncData-<job code> gives each job its own file. File.Create and
                // WriteAllText replace any file already there with that name.
                var file = Path.Combine(GetDataPath(), $"SyncData-{syncJob.JobCode}.{dataFileType.ToString().ToLower()}");
                if (dataFileType == DataFileType.XML)
                {
                    // The using declaration closes the stream at the end of this block, before the
                    // path is returned.
                    using var stream = File.Create(file);
                    new XmlSerializer(typeof(SyncData)).Serialize(stream, data);
                }
                else
                {
                    File.WriteAllText(file, JsonSerializer.Serialize(data, new JsonSerializerOptions { WriteIndented = true }));
                }
                return file;
            }
            catch (Exception ex)
            {
                // Any failure ends here, including a null syncJob, which throws on JobCode above.
                // Callers get "" instead of a path and must test for it.
                _logging.Log(Level.Error, $"Unable to save the data file: {ex.Message}", syncJob?.LogFile);
                return string.Empty;
            }
        }

        public void PurgeLogs()
        {
            // Only .log files are considered, so other files in the log folder are kept.
            PurgeFiles(_logging.GetLogPath(), "*.log");
        }

        public void PurgeData()
        {
            // Every file in the Data folder, whatever its type, is subject to the age cut.
            PurgeFiles(GetDataPath(), "*");
        }

        private void PurgeFiles(string folder, string pattern)
        {
            // With KeepLogDataDays at 30, a file last written 31 days ago is deleted and one
            // written 29 days ago stays; 0 deletes every file written before now. Only the top
            // folder is scanned. A file that cannot be deleted throws out of the loop, which
            // leaves the later files in place.
            var cutOff = DateTime.Now.AddDays(-_settings.CurrentValue.Service.KeepLogDataDays);
            foreach (var file in new DirectoryInfo(folder).GetFiles(pattern))
            {
                if (file.LastWriteTime < cutOff)
                {
                    file.Delete();
                }
            }
        }

        // The first full sync's counts, kept beside settings.json and out of the purged Data folder.
        private static string CountsFile => Path.Combine(AppContext.BaseDirectory, "counts.json");

        public int LastCount(CountType type)
        {
            try
            {
                // A missing or unreadable file, JSON that is not a name-to-number map, or a type
                // never recorded all give -1. This lets callers tell "no count yet" from a real
                // count of 0.
                var counts = JsonSerializer.Deserialize<Dictionary<string, int>>(File.ReadAllText(CountsFile));
                return counts.TryGetValue(type.ToString(), out int count) ? count : -1;
            }
            catch
            {
                return -1;
            }
        }

        public void SetLastCount(CountType type, int count)
        {
            try
            {
                // Read, change and write back, so the other types' counts already in the file are
                // kept. A failure is only logged, and the stored count then keeps its old value.
                var counts = File.Exists(CountsFile) ? JsonSerializer.Deserialize<Dictionary<string, int>>(File.ReadAllText(CountsFile)) : new Dictionary<string, int>();
                counts[type.ToString()] = count;
                File.WriteAllText(CountsFile, JsonSerializer.Serialize(counts));
            }
            catch (Exception ex)
            {
                _logging.Log(Level.Error, $"Unable to save the last {type} count: {ex.Message}");
            }
        }

        /// <summary>
        /// 14 characters with upper and lower case letters, digits and symbols, which meets the
        /// Active Directory complexity rule.
        /// </summary>
        public string GeneratePassword()
        {
            // These sets contain no I, O, l, 0 or 1, so none of those characters can appear in a
            // password.
            string[] sets = { "ABCDEFGHJKLMNPQRSTUVWXYZ", "abcdefghijkmnopqrstuvwxyz", "23456789", "!@#$%^&*?" };
            // Taking one character from each of the four sets guarantees that every class appears.
            // The loop then tops up to 14 characters from the 66 characters of all the sets
            // together.
            var chars = sets.Select(set => set[RandomNumberGenerator.GetInt32(set.Length)]).ToList();
            var all = string.Concat(sets);
            while (chars.Count < 14)
            {
                chars.Add(all[RandomNumberGenerator.GetInt32(all.Length)]);
            }
            // Ordering by random keys shuffles the list, so the four guaranteed characters do not
            // always sit first, in set order.
            return new string(chars.OrderBy(_ => RandomNumberGenerator.GetInt32(int.MaxValue)).ToArray());
        }

        public void DeleteDirectory(string path)
        {
            // Attributes are reset to Normal first so that read-only files do not make the
            // recursive delete fail.
            foreach (var file in Directory.GetFiles(path, "*", SearchOption.AllDirectories))
            {
                File.SetAttributes(file, FileAttributes.Normal);
            }
            Directory.Delete(path, true);
        }

        public void DirectoryCopy(string sourceDirName, string destDirName, bool copySubDirs)
        {
            var dir = new DirectoryInfo(sourceDirName);
            if (!dir.Exists)
            {
                throw new DirectoryNotFoundException("Source directory does not exist or could not be found: " + sourceDirName);
            }
            // Creates the destination, and any missing parents, when they are not there yet.
            Directory.CreateDirectory(destDirName);
            foreach (var file in dir.GetFiles())
            {
                // Files already at the destination with the same name are overwritten.
                file.CopyTo(Path.Combine(destDirName, file.Name), true);
            }
            if (copySubDirs)
            {
                foreach (var subdir in dir.GetDirectories())
                {
                    // The recursion always passes true, so once copySubDirs is set, the whole tree
                    // below is copied.
                    DirectoryCopy(subdir.FullName, Path.Combine(destDirName, subdir.Name), true);
                }
            }
        }

        public string GetNewUserEmailContent(SyncData.User user, SyncJob syncJob)
        {
            // Produces one table row per user, in the column order of the header in
            // GetNewUserEmailHTML. The password column carries user.Password as it is in the sync
            // data.
            return FormatString(user, "<tr><td>{firstname} {lastname}</td><td>{username}</td><td>{password}</td><td>{email}</td><td>{yearlevel} / {tutorclass}</td><td>{startdate}</td></tr>", syncJob);
        }

        public string GetNewUserEmailHTML(string content, string userType)
        {
            // No rows gives "" rather than an empty table, so a caller can tell that there is
            // nothing to send.
            if (string.IsNullOrEmpty(content))
            {
                return string.Empty;
            }
            // userType goes into the heading as given; for example "Staff" gives "New Staff
            // Accounts".
            return $"<html><body><h3>New {userType} Accounts</h3><table border=\"1\" cellpadding=\"4\"><tr><th>Name</th><th>Username</th><th>Password</th><th>Email</th><th>Year / Tutor</th><th>Start Date</th></tr>{content}</table></body></html>";
        }
    }
}
