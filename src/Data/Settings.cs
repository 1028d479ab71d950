/*
 * Holds the application's configuration as a tree of nested option classes that a JSON serializer
 * can read and write back, with defaults set by property initializers so a newly constructed
 * Settings is usable before any file is loaded. Service carries scheduling, logging and per-source
 * options. Students and Staff each get their own UserObject with OU, attribute, group and leaver
 * rules, while Groups, Email, ActiveDirectory and ExternalCommands hang off the root. A few
 * members are computed rather than stored: JsonIgnore getters expose fixed values from private
 * fields, GetGroupTypes builds a per-source list of group categories, and GetOU and GetUserOU
 * resolve a DN by case-insensitive type match.
 */
using System.ComponentModel.DataAnnotations;
using System.Diagnostics;
using System.Text.Json.Serialization;

using torveDex.Services;
using static torveDex.Services.Utilities;

#nullable disable
                
// ReSharper disable once CheckNamespace
namespace torveDex.Data
{
    public partial class Settings
    {
        public Version Version { get; set; }

        /// <summary>
        /// Initialized so Service is non-null on a new instance. When loading with
        /// System.Text.Json, a file that omits the property keeps this default, but an explicit
        /// null in the file replaces it.
        /// </summary>
        public ServiceObject Service { get; set; } = new ServiceObject();

        public class ServiceObject
        {
            /// <summary>
            /// SMS is a value type, so when unset it holds the first SMS member rather than null.
            /// </summary>
            public SMS SMS { get; set; }
            /// <summary>
            /// AuditMode and DisableSyncProcessing both default to true, so a new configuration
            /// starts with both switched on until a settings file or user changes them.
            /// </summary>
            public bool AuditMode { get; set; } = true;
            public bool EmailLog { get; set; } = false;
            public bool SaveDataFile { get; set; }
            public DataFileType DataFileType { get; set; }
            public int KeepLogDataDays { get; set; } = 30;
            public string EmailLogAddress { get; set; } = String.Empty;
            public bool DisableSyncProcessing { get; set; } = true;
            /// <summary>
            /// TimeOnly defaults to 00:00 when not set. AdditionalSyncTimes starts as an empty list
            /// through a collection expression, so it is never null on a fresh instance.
            /// </summary>
            public TimeOnly SyncTime { get; set; }
            public List<TimeOnly> AdditionalSyncTimes { get; set; } = [];
            public string WebUser { get; set; } = String.Empty;
            public string WebPass { get; set; } = String.Empty;
            /// <summary>
            /// Each source-specific block is created up front, so callers can read Kamar, Helix or
            /// Wonde settings without null checks, whichever source SMS selects.
            /// </summary>
            public KamarObject Kamar { get; set; } = new KamarObject();
            public HelixObject Helix { get; set; } = new HelixObject();
            public WondeObject Wonde { get; set; } = new WondeObject();
        }

        public class ADObject
        {
            public string DomainName { get; set; } = String.Empty;
            public string Username { get; set; } = String.Empty;
            public string Password { get; set; } = String.Empty;
            public string DomainController { get; set; } = String.Empty;
        }

        /// <summary>
        /// Unlike most blocks here, these strings have no initializer and stay null until set. Only
        /// SMTPPort has a default, and it is held as the string "587" rather than as a number.
        /// </summary>
        public class EmailObject
        {
            public string FromName { get; set; }
            public string FromEmail { get; set; }
            public string Cc { get; set; }
            public string BCc { get; set; }
            public string SMTPServer { get; set; }
            public bool useSSL { get; set; }
            public string SMTPPort { get; set; } = "587";
            public string SMTPUser { get; set; }
            public string SMTPPass { get; set; }
        }

        public class GoogleObject
        {
            public string APIUser { get; set; } = String.Empty;
        }

        /// <summary>
        /// Mixes persisted sync options with three read-only values. The JsonIgnore getters are
        /// skipped by the serializer, and their backing fields are private, so HashKey, InfoURL and
        /// PrivacyStatement come from the field initializers and not from a settings file.
        /// </summary>
        public class KamarObject
        {
            [JsonIgnore] public string HashKey { get { return _kamarHashKey; } }
            [JsonIgnore] public string InfoURL { get { return _kamarInfoURL; } }
            [JsonIgnore] public string PrivacyStatement { get { return _kamarPrivacyStatement; } }
            private string _kamarHashKey = "<KAMAR_HASH_KEY>";
            private string _kamarInfoURL = "https://www.sync-info.example";
            private string _kamarPrivacyStatement = "solvoRia does not collect any data or send it offsite. All data is processed immediately when received, only the original data is saved to your server.";
            public string ApiUsername { get; set; }
            public string ApiPassword { get; set; }
            public bool PartSync { get; set; }
            public bool FullSync { get; set; }
            public bool RemoveCoreOptionTrails { get; set; }
        }

        /// <summary>
        /// Follows the same pattern as KamarObject: AppId and AppSecret are fixed by private
        /// initializers and never serialized. Token, TokenExpires and the school details are
        /// persisted, and TokenExpires stays null until an expiry is stored.
        /// </summary>
        public class HelixObject
        {
            [JsonIgnore] public string AppId { get { return _AppId; } }
            [JsonIgnore] public string AppSecret { get { return _AppSecret; } }
            private string _AppId = "<HELIX_APP_ID>";
            private string _AppSecret = "<HELIX_APP_SECRET>";
            public string Token { get; set; }
            public DateTime? TokenExpires { get; set; }
            public string SchoolName { get; set; }
            public int? SchoolNumber { get; set; }
        }

        /// <summary>
        /// Locale is a non-nullable enum, so a missing value leaves it at NZ, the first Locale
        /// member.
        /// </summary>
        public class WondeObject
        {
            public DateTime? TokenExpires { get; set; }
            public string SchoolCode { get; set; }
            public Locale Locale { get; set; }
            public bool KAMARClassNameCorrection { get; set; }
        }

        /// <summary>
        /// Settings creates two separate instances, Students and Staff, so every rule in this class
        /// is configured independently for each account kind.
        /// </summary>
        public class UserObject
        {
            /// <summary>
            /// Explicit values keep each member's number fixed, so reordering the members does not
            /// change what a stored integer means.
            /// </summary>
            public enum UsernameHandling
            {
                [Display(Description = "Data Source")]
                DataSource = 0,
                [Display(Description = "Email Derived")]
                EmailDerived = 1,
                [Display(Description = "Defined Format")]
                Formatted = 2,
            }
            public bool Process { get; set; }
            public NewAccount NewAccounts { get; set; } = new NewAccount();
            public int ProcessingThreshold { get; set; } = 80;
            public bool ProcessPasswordChanges { get; set; } = false;
            public bool ProcessUsernameChanges { get; set; } = true;
            public bool EnforceLowercaseUsername { get; set; } = false;
            public UsernameHandling UsernameHandler { get; set; } = UsernameHandling.DataSource;

            public string UsernameFormat { get; set; }

            public bool KamarDisableAccount { get; set; }
            public bool StaffClassificationOUMatching { get; set; } = false;
            public bool ProcessAttributes { get; set; }
            public bool ProcessExpiredAccounts { get; set; }

            public Leaver Leavers { get; set; } = new Leaver();
            /// <summary>
            /// Each entry maps a type string to a DN and is searched by GetOU below and by
            /// Settings.GetUserOU. Duplicate types are allowed, and both lookups return the first
            /// match.
            /// </summary>
            public List<OUEntry> OUs { get; set; } = new List<OUEntry>();
            /// <summary>
            /// AttributeEntry overrides Equals, so List operations such as Contains or Remove match
            /// entries on Attribute and Value rather than on reference.
            /// </summary>
            public List<AttributeEntry> ADAttributes { get; set; } = new List<AttributeEntry>();
            public List<AccountException> AccountExceptions { get; set; } = new List<AccountException>();
            public ADGroup ADGroups { get; set; } = new ADGroup();

            public class NewAccount
            {
                public bool CreateNewAccounts { get; set; }
                /// <summary>
                /// Convert.ToInt32 on an int literal returns it unchanged, so the default lead time
                /// is 10.
                /// </summary>
                public int AccountCreationLeadTime { get; set; } = Convert.ToInt32(10);
                public bool SendNewUserAccountEmail { get; set; }
                public string NewUserAccountsEmail { get; set; } = string.Empty;
                public bool UseDefaultPassword { get; set; }
                public string DefaultPassword { get; set; } = string.Empty;
                public bool AllowReversiblePasswordEncryption { get; set; }
                public bool CannotChangePassword { get; set; }
                public bool PasswordNeverExpires { get; set; }
                public bool ChangePasswordNextLogon { get; set; }
                public bool PreStageGoogle { get; set; }
                public bool EmailNewAccounts { get; set; }
                public string EmailSubject { get; set;} = String.Empty;
                public string EmailBody { get; set; } = String.Empty; 
            }

            public class Leaver
            {
                public bool Process { get; set; }
                public bool DisableAccountImmediately { get; set; }
                /// <summary>
                /// Uses the same Convert.ToInt32 pattern: GracePeriod defaults to 80 and
                /// ReminderPeriod to 14.
                /// </summary>
                public int GracePeriod { get; set; } = Convert.ToInt32(80);
                public int ReminderPeriod { get; set; } = Convert.ToInt32(14);
                public bool RemoveGroups { get; set; } = true;
                public bool ArchiveHomeDir { get; set; }
                public string HomeDirBase { get; set; }
                public string HomeDirArchive { get; set; }
                public bool RemoveExpiredAccount { get; set; }
                public bool SendEmail { get; set; }
                public string EmailSubject { get; set; } = String.Empty;
                public string EmailBody { get; set; } = String.Empty;
            }

            public class AccountException
            {
                //This holds all strings that we are looking for in the email construct to raise an exception
                public string Exception { get; set; } = String.Empty;
            }

            /// <summary>
            /// Pairs per-category on/off flags with a list of (Type, Dn) entries that tie each
            /// GroupType to one directory group.
            /// </summary>
            public class ADGroup
            {
                public bool Process { get; set; }
                public bool Common { get; set; }
                public bool Leaver { get; set; }
                public bool NewUser { get; set; }
                public bool Year { get; set; }
                public bool Boarder { get; set; }
                public List<Group> Groups { get; set; } = new List<Group>();

                public class Group
                {
                    public GroupType Type { get; set; }
                    public string Dn { get; set; }
                }

                /// <summary>
                /// No explicit values, so members number from 0 in declaration order: Default 0,
                /// Common 1, Year0 2 through Year13 15, Leaver 16, Boarder 17, Exception 18,
                /// ExceptionOU 19, ExceptionWildCard 20 and NewUser 21. Inserting or reordering a
                /// member shifts every later number, which changes meaning wherever the value is
                /// stored as an integer.
                /// </summary>
                public enum GroupType : int
                {
                    Default,
                    Common,
                    [Display(Description = "Year 0")]
                    Year0,
                    [Display(Description = "Year 1")]
                    Year1,
                    [Display(Description = "Year 2")]
                    Year2,
                    [Display(Description = "Year 3")]
                    Year3,
                    [Display(Description = "Year 4")]
                    Year4,
                    [Display(Description = "Year 5")]
                    Year5,
                    [Display(Description = "Year 6")]
                    Year6,
                    [Display(Description = "Year 7")]
                    Year7,
                    [Display(Description = "Year 8")]
                    Year8,
                    [Display(Description = "Year 9")]
                    Year9,
                    [Display(Description = "Year 10")]
                    Year10,
                    [Display(Description = "Year 11")]
                    Year11,
                    [Display(Description = "Year 12")]
                    Year12,
                    [Display(Description = "Year 13")]
                    Year13,
                    Leaver,
                    Boarder,
                    Exception,
                    [Display(Description = "Exception OU")]
                    ExceptionOU,
                    [Display(Description = "Exception Wildcard")]
                    ExceptionWildCard,
                    [Display(Description = "New User")]
                    NewUser
                }
            }
            //This list contains pseudo groups 
            [JsonIgnore] public List<string> ExceptionGroups { get; set; } = new List<string>();
            /// <summary>
            /// Returns the DN of the first OUs entry whose Type equals OU ignoring case, or an
            /// empty string when none matches. For example, if OUs holds {Type "Leaver", DN
            /// "OU=Leavers"}, then GetOU("LEAVER") returns "OU=Leavers" and GetOU("Year9") returns
            /// an empty string.
            /// </summary>
            public string GetOU(string OU)
            {
                var comparer = StringComparison.OrdinalIgnoreCase;

                var firstMatch = OUs.Where(x => string.Equals(x.Type, OU, comparer))
                    .Select(x => x.DN)
                    .FirstOrDefault();

                // DN is already a string, so ToString returns it unchanged. The null-conditional
                // together with ?? turns both a missing match and a matching entry with a null DN
                // into string.Empty.
                return firstMatch?.ToString() ?? string.Empty;
            }
        }

        /// <summary>
        /// Settings.Groups holds a list of these, one per group category. Type here is a plain
        /// string rather than an enum, and Exceptions starts as an empty list.
        /// </summary>
        public class GroupObject
        {
            public string Type { get; set; }
            public bool Process { get; set; }
            public string? FriendlyName { get; set; }
            
            public SMS SMS { get; set; }
            public bool ProcessStaff { get; set; }
            public bool ProcessStudents { get; set; }
            public bool StaffAsManager { get; set; }
            public string Name { get; set; }
            public bool UpdateName { get; set; }
            public bool CapitaliseName { get; set; }
            public bool HyphenateName { get; set; }
            public bool RemoveWhitespace { get; set; }
            public string Description { get; set; }
            public bool UpdateDescription { get; set; }
            public string Email { get; set; }
            public bool UpdateEmail { get; set; }
            public string OU { get; set; }
            public bool ProcessExceptions { get; set; }
            public List<string> Exceptions { get; set; } = new List<string>();
        }

        public class OUEntry
        {
            public string Type { get; set; }
            public string DN { get; set; }
        }

        /// <summary>
        /// Gives entries value equality on the pair (Attribute, Value), so two separately created
        /// entries with the same text count as one.
        /// </summary>
        public class AttributeEntry
        {
            public string Attribute { get; set; }
            public string Value { get; set; }
            public override bool Equals(object other)
            {
                // The as cast yields null for any argument that is not an AttributeEntry, and the
                // typed overload reports null as unequal.
                return Equals(other as AttributeEntry);
            }

            public bool Equals(AttributeEntry other)
            {
                // Compare two entries based on both settings (values)
                if (other == null)
                    return false;

                // String == is ordinal and case-sensitive, so "Title" and "title" differ. Two
                // nulls compare equal, so {"title", null} equals {"title", null}.
                if (Attribute == other.Attribute && Value == other.Value)
                    return true;

                return false;
            }

            public override int GetHashCode()
            {
                // Combines both fields so that entries equal under Equals share a hash code, which
                // keeps HashSet and Dictionary lookups consistent with Equals.
                return HashCode.Combine(Attribute, Value);
            }

            public override string ToString()
            {
                // Returns object's default text, which is the type's full name and not the
                // attribute or its value.
                return base.ToString();
            }
        }

        public enum Locale { NZ, AUS, UK }

        /// <summary>
        /// Implicitly numbered 0, 1 and 2 in declaration order. The Display descriptions supply the
        /// human-readable labels.
        /// </summary>
        public enum SMS
        {
            [Display(Description = "KAMAR")]
            KAMAR,
            [Display(Description = "Helix / Edge")]
            HELIX,
            [Display(Description = "Wonde")]
            WONDE
        }

        /// <summary>
        /// Builds a new list on every call, so callers can change it without affecting later calls.
        /// Each entry pairs a type string with a label: the first SMS case yields six entries
        /// starting with ("Class", "Class Groups"), the second twelve, and the third eleven. Casing
        /// follows each case, for example "House" in the first two and "HOUSE" in the third. An SMS
        /// value outside the three cases, such as a cast integer, reaches default and gets an empty
        /// list.
        /// </summary>
        public List<GroupType> GetGroupTypes(SMS sms)
        {
            var grouptype = new List<GroupType>() ;
            switch (sms)
            {
                case SMS.KAMAR:
                    grouptype.Add(new GroupType("Class", "Class Groups"));
                    grouptype.Add(new GroupType("Tutor", "Tutor Groups"));
                    grouptype.Add(new GroupType("Department", "Department Groups"));
                    grouptype.Add(new GroupType("Group", "Student Groups"));
                    grouptype.Add(new GroupType("House", "House Groups"));
                    grouptype.Add(new GroupType("Whanau", "Whanau Groups"));
                    return grouptype;
                case SMS.HELIX:
                    grouptype.Add(new GroupType("Admin Group", "Admin Groups"));
                    grouptype.Add(new GroupType("Bus List", "Bus Groups"));
                    grouptype.Add(new GroupType("Core Group", "Core Groups"));
                    grouptype.Add(new GroupType("Course", "Course Groups"));
                    grouptype.Add(new GroupType("Cultural Group", "Cultural Groups"));
                    grouptype.Add(new GroupType("Custom Group", "Custom Groups"));
                    grouptype.Add(new GroupType("Early Notification Group", "Early Notification Groups"));
                    grouptype.Add(new GroupType("House", "House Groups"));
                    grouptype.Add(new GroupType("Learning Group", "Learning Groups"));
                    // Here the type string and the label diverge: the key is "Timetable Group",
                    // but the label reads "Non Calendar/Timetable Groups".
                    grouptype.Add(new GroupType("Timetable Group", "Non Calendar/Timetable Groups"));
                    grouptype.Add(new GroupType("Sports Group", "Sports Groups"));
                    grouptype.Add(new GroupType("Subject Class", "Subject Classes"));
                    return grouptype;
                case SMS.WONDE:
                    grouptype.Add(new GroupType("CLASS", "Class Groups"));
                    grouptype.Add(new GroupType("BOARDING", "Boarding Groups"));
                    grouptype.Add(new GroupType("CAMPUS", "Campus Groups"));
                    grouptype.Add(new GroupType("COURSE", "Course Groups"));
                    grouptype.Add(new GroupType("DEPARTMENT", "Department Groups"));
                    grouptype.Add(new GroupType("DIVISION", "Division Groups"));
                    grouptype.Add(new GroupType("HOUSE", "House Groups"));
                    grouptype.Add(new GroupType("MISC", "Miscellaneous Groups"));
                    grouptype.Add(new GroupType("REGISTRATION", "Registration Groups"));
                    grouptype.Add(new GroupType("USER", "User Groups"));
                    grouptype.Add(new GroupType("YEAR", "Year Groups"));
                    return grouptype; 
                default:
                    return grouptype;
            }
        }

        public EmailObject Email { get; set; } = new EmailObject();
        /// <summary>
        /// Students and Staff are distinct UserObject instances, so changing one block never alters
        /// the other.
        /// </summary>
        public UserObject Students { get; set; } = new UserObject();
        public UserObject Staff { get; set; } = new UserObject();
        public List<GroupObject> Groups { get; set; } = new List<GroupObject>();
        public ADObject ActiveDirectory { get; set; } = new ADObject();
        public GoogleObject GoogleAPI { get; set; } = new GoogleObject();
        public ExternalCommandObject ExternalCommands { get; set; } = new ExternalCommandObject();

        /// <summary>
        /// Groups a master Process switch with the list of commands it governs. The list starts
        /// empty rather than null.
        /// </summary>
        public class ExternalCommandObject
        {
            public bool Process { get; set; }
            public List<ExternalCommand> Commands { get; set; } = new List<ExternalCommand>();
        }
        /// <summary>
        /// Its three enum properties default to their first members, so a command created without
        /// them set has WhenToRun Never, SyncType FullandPart and WhichAccounts NotApplicable.
        /// </summary>
        public class ExternalCommand
        {
            public string Name { get; set; }
            public string Command { get; set; }
            public string Parameters { get; set; }
            public ExtCmdWhen WhenToRun { get; set; }
            public ExtCmdSyncType SyncType { get; set; }
            public ExtCmdWho WhichAccounts { get; set; }
        }
        /// <summary>
        /// The Display descriptions give each member a readable label, while Never, the first
        /// member, stays the default.
        /// </summary>
        public enum ExtCmdWhen
        {
            Never,
            [Display(Description = "Before Sync")]
            BeforeSync,
            [Display(Description = "After Sync")]
            AfterSync,
            [Display(Description = "On Each Processed User")]
            OnEachProcessedUser,
            [Display(Description = "Newly Created Users Only")]
            OnNewlyCreatedUsersOnly,
            [Display(Description = "On Leavers Only")]
            OnLeaversOnly
        }
        public enum ExtCmdSyncType
        {
            [Display(Description = "Full and Part Sync")]
            FullandPart,
            [Display(Description = "Full Sync Only")]
            FullOnly,
            [Display(Description = "Part Sync Only")]
            PartOnly
        }
        public enum ExtCmdWho
        {
            [Display(Description = "Not Applicable")]
            NotApplicable,
            [Display(Description = "Both Staff and Students")]
            BothStaffandStudents,
            [Display(Description = "Staff Only")]
            StaffOnly,
            [Display(Description = "Students Only")]
            StudentsOnly
        }
    }

    public partial class Settings
    {
        public DateTime? LastCommit { get; set; }
        /// <summary>
        /// Initialized like the other blocks, so Licence is non-null on a new Settings instance,
        /// while LastCommit stays null until a value is stored.
        /// </summary>
        public LicenceKey Licence { get; set; } = new LicenceKey();

        //Returns common OU or empty string if a common OU doesn't exist
        public string GetUserOU(UserObject userSettings, string ou)
        {
            // Unlike GetOU, this tolerates a null OUs list by returning an empty string. List.Find
            // returns the first case-insensitive Type match, so with duplicate types the earlier
            // entry wins. A match whose DN is null returns null rather than an empty string.
            if (userSettings.OUs != null)
            {
                //Looks for a matching OU by account type.
                OUEntry result = userSettings.OUs.Find(delegate (OUEntry x)
                { return string.Equals(x.Type, ou, StringComparison.OrdinalIgnoreCase); });
                return result != null ? result.DN : String.Empty;
            }

            return String.Empty;
        }
    }
}
