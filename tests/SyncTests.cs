/*
 * Runs the sync services, as the app registers them, against a per-instance copy of the seeded
 * directory store, then reads that store's JSON file to check what changed. SyncSettings extends
 * the shared school settings with account creation and staff processing. Start builds the app and
 * resolves the service under test, and Data wraps users into the shape ProcessDataAsync takes,
 * together with Year 9 and Year 10 groups. Some tests first prepare accounts and groups through
 * ADUtilities using the same job. Others check mail through Smtp, Google pre-staging, external
 * commands and KAMAR field conversion.
 */
using System.Security.Cryptography;
using System.Text.Json;
using torveDex.Entities;
using static torveDex.Data.Settings;

namespace torveDex.Tests;

/// <summary>The sync work behind the licence check, as the program's own registrations create it.</summary>
public class SyncTests : IDisposable
{
    /// <summary>
    /// Initialised before any app exists, so each app in this class uses this fresh copy.
    /// </summary>
    private readonly string _directory = School.NewDirectory();
    private AppFactory _app;

    /// <summary>
    /// Null-conditional because a test may fail before Start has created an app.
    /// </summary>
    public void Dispose() => _app?.Dispose();

    private static Settings SyncSettings(bool auditMode = false)
    {
        var settings = School.Settings(auditMode);
        settings.Students.NewAccounts.CreateNewAccounts = true;
        settings.Staff.Process = true;
        settings.Staff.NewAccounts.CreateNewAccounts = true;
        settings.Staff.OUs = new() { new() { Type = "Base", DN = "OU=Staff," + School.Root }, new() { Type = "Leaver", DN = "OU=Leavers,OU=Staff," + School.Root } };
        // Assigns the students' list itself, so staff and students share one attribute list
        // object.
        settings.Staff.ADAttributes = settings.Students.ADAttributes;
        return settings;
    }

    /// <summary>
    /// Overwrites _app, so a test that starts twice disposes the old app first.
    /// </summary>
    private T Start<T>(Settings settings)
    {
        _app = new AppFactory(School.Json(settings));
        return _app.Get<T>();
    }

    private SyncData Data(params SyncData.User[] users) => new()
    {
        School = new SyncData.SchoolDetail { Name = "Example High School", MoENumber = "123" },
        Students = users.Where(u => u.UserType == SyncData.UserType.Student).ToList(),
        Staff = users.Where(u => u.UserType == SyncData.UserType.Staff).ToList(),
        Groups = new() { new() { Id = "9", Name = "Year 9", FormattedName = "Year 9", Type = "Year" }, new() { Id = "10", Name = "Year 10", FormattedName = "Year 10", Type = "Year" } }
    };

    private static SyncData.User Ben() => new() { UserType = SyncData.UserType.Student, SMSId = "2000", FirstName = "Ben", LastName = "Jones", Username = "bjones", Password = "Pa55word!", YearLevel = 9, StartDate = DateTime.Today };

    private static SyncData.User Staff() => new() { UserType = SyncData.UserType.Staff, SMSId = "ABR", StaffCode = "ABR", FirstName = "Alan", LastName = "Brown", Username = "abrown", StartDate = DateTime.Today };

    [Fact]
    public async Task ProcessDataAsync_creates_groups_and_users_updates_moves_and_retires_accounts()
    {
        var processor = Start<ISyncProcessor>(SyncSettings());
        var ad = _app.Get<ADUtilities>();
        var job = _app.Get<Utilities>().GenerateSyncJob("FULL");
        var mover = Ben();
        var leaver = new SyncData.User { UserType = SyncData.UserType.Student, SMSId = "3000", FirstName = "Cara", LastName = "Ngata", Username = "cngata", Password = "Pa55word!", YearLevel = 9, StartDate = DateTime.Today };
        // Both accounts exist before processing, so the sync has existing users to move and to
        // retire.
        ad.CreateUserAccount(mover, job);
        ad.CreateUserAccount(leaver, job);
        // A Year group with id 10 but another name; its info attribute is set by hand below.
        ad.CreateGroups(new() { new() { Id = "10", FormattedName = "Year Ten", Type = "Year" } }, job);
        var tenth = ad.GetDirectoryEntry("CN=Year Ten," + School.Groups);
        tenth.Properties["info"].Value = "Year;10";
        tenth.CommitChanges();
        mover.YearLevel = 10;
        // The data for the two existing accounts carries no password. The mover now has year 10,
        // and the leaver is flagged with today's leaving date.
        mover.Password = leaver.Password = null;
        leaver.IsLeaver = true;
        leaver.LeavingDate = DateTime.Today;

        await processor.ProcessDataAsync(Data(School.Student(), mover, leaver, Staff()), job);

        Assert.NotNull(School.Find(_directory, "CN=Year 10," + School.Groups));
        // The Year 9 group's info is expected upper-cased as "YEAR;9".
        Assert.Equal("YEAR;9", School.Attribute(School.Find(_directory, "CN=Year 9," + School.Groups), "info"));
        Assert.Equal("asmith", School.Attribute(School.Find(_directory, School.Year9Dn), "sAMAccountName"));
        // The seed student's DN is expected as the first member value of the Year 9 group.
        Assert.Equal(School.Year9Dn, School.Attribute(School.Find(_directory, "CN=Year 9," + School.Groups), "member"));
        Assert.NotNull(School.Find(_directory, "CN=Ben Jones,OU=Year 10," + School.Students));
        // The leaver ends up in the Leavers OU with enabled set to false, in line with
        // DisableAccountImmediately.
        Assert.False(School.Find(_directory, "CN=Cara Ngata,OU=Leavers," + School.Students).Value.GetProperty("enabled").GetBoolean());
        Assert.NotNull(School.Find(_directory, "CN=Alan Brown,OU=Staff," + School.Root));
    }

    [Fact]
    public async Task A_full_sync_below_the_threshold_of_the_last_counts_stops_before_any_change()
    {
        var processor = Start<ISyncProcessor>(SyncSettings());
        // A stored last count of 10 students against 1 in this data puts the full sync below the
        // threshold, so nothing may be written.
        _app.Get<Utilities>().SetLastCount(Utilities.CountType.Students, 10);
        // The whole file is compared, so any change at all fails the test.
        var before = File.ReadAllText(_directory);

        await processor.ProcessDataAsync(Data(School.Student(), Staff()), _app.Get<Utilities>().GenerateSyncJob("FULL"));

        Assert.Equal(before, File.ReadAllText(_directory));
    }

    [Fact]
    public async Task In_audit_mode_processing_changes_nothing_in_the_directory()
    {
        // The same data as a normal run, but with AuditMode on the store file must stay unchanged.
        var processor = Start<ISyncProcessor>(SyncSettings(auditMode: true));
        var before = File.ReadAllText(_directory);

        await processor.ProcessDataAsync(Data(School.Student(), Staff()), _app.Get<Utilities>().GenerateSyncJob("FULL"));

        Assert.Equal(before, File.ReadAllText(_directory));
    }

    [Fact]
    public async Task Account_exceptions_and_exception_groups_are_left_alone()
    {
        var settings = SyncSettings();
        // One OU exception and one username exception; the second matches the username of Ben().
        settings.Students.AccountExceptions = new() { new() { Exception = "OU=Gone," + School.Students }, new() { Exception = "bjones" } };
        // A wildcard exception group: groups whose names match Staff* are expected to keep their
        // members.
        settings.Students.ADGroups.Groups.Add(new() { Type = UserObject.ADGroup.GroupType.ExceptionWildCard, Dn = "Staff*" });
        var processor = Start<ISyncProcessor>(settings);
        var ad = _app.Get<ADUtilities>();
        // One PART job serves both the preparation and the processing.
        var job = _app.Get<Utilities>().GenerateSyncJob("PART");
        ad.CreateGroups(Data().Groups.Concat(new[] { new SyncData.Group { Id = "sr", FormattedName = "Staff Room", Type = "Year" }, new SyncData.Group { Id = "old", FormattedName = "Old Group", Type = "Year" } }).ToList(), job);
        var excepted = Ben();
        ad.CreateUserAccount(excepted, job);
        ad.CreateUserAccount(School.Student(), job);
        // The seed student joins two extra groups; afterwards only the one matching the wildcard
        // keeps the membership.
        ad.AddUserToGroup(School.Year9Dn, "CN=Staff Room," + School.Groups, job);
        ad.AddUserToGroup(School.Year9Dn, "CN=Old Group," + School.Groups, job);
        // The data moves the excepted user to year 10, but the account is expected to stay in the
        // Year 9 OU.
        excepted.YearLevel = 10;

        await processor.ProcessDataAsync(Data(School.Student(), excepted), job);

        Assert.NotNull(School.Find(_directory, "CN=Ben Jones,OU=Year 9," + School.Students));
        Assert.Equal(School.Year9Dn, School.Attribute(School.Find(_directory, "CN=Staff Room," + School.Groups), "member"));
        Assert.Null(School.Attribute(School.Find(_directory, "CN=Old Group," + School.Groups), "member"));
        Assert.Equal(School.Year9Dn, School.Attribute(School.Find(_directory, "CN=Year 9," + School.Groups), "member"));
    }

    [Fact]
    public async Task A_full_sync_mails_the_new_accounts_and_its_log()
    {
        using var smtp = new Smtp();
        var settings = SyncSettings();
        smtp.Configure(settings);
        // Staff processing is off, so only student accounts are created and mailed.
        settings.Staff.Process = false;
        settings.Students.NewAccounts.SendNewUserAccountEmail = true;
        settings.Students.NewAccounts.NewUserAccountsEmail = "office@school.local";
        settings.Service.EmailLog = true;
        settings.Service.EmailLogAddress = "it@school.local";
        var processor = Start<ISyncProcessor>(settings);
        var student = School.Student();
        // In the account mail the tutor class follows the year level, as "9 / 9KWH".
        student.TutorClass = "9KWH";

        await processor.ProcessDataAsync(Data(student), _app.Get<Utilities>().GenerateSyncJob("FULL"));

        var messages = smtp.Messages();
        // Exactly one message must carry the new-accounts subject; Single fails on none or
        // several.
        var accounts = messages.Single(m => m.Contains("Subject: New Student Accounts"));
        Assert.Contains("office@school.local", accounts);
        Assert.Contains("<td>asmith</td>", accounts);
        Assert.Contains("<td>9 / 9KWH</td>", accounts);
        // The log goes to its own address and is found by its To line.
        Assert.Contains("Subject: solvoRia Log", messages.Single(m => m.Contains("To: it@school.local")));
    }

    [Fact]
    public void The_test_email_arrives_and_without_a_server_the_error_is_returned()
    {
        using var smtp = new Smtp();
        var settings = School.Settings();
        smtp.Configure(settings);
        var email = Start<EmailService>(settings);

        // A successful send returns "Email Sent", and the server must then hold exactly one
        // message.
        Assert.Equal("Email Sent", email.SendEmail("solvoria@school.local", "Test Email from solvoRia", "This is a simple test message.", null));
        Assert.Contains("Subject: Test Email from solvoRia", smtp.Messages().Single());

        // A freshly freed port has no listener, so the rebuilt app cannot connect.
        settings.Email.SMTPPort = Smtp.FreePort().ToString();
        _app.Dispose();
        email = Start<EmailService>(settings);
        // On failure, the returned text is something other than "Email Sent".
        Assert.NotEqual("Email Sent", email.SendEmail("solvoria@school.local", "Test", "Body", null));
    }

    [Fact]
    public void A_new_user_is_pre_staged_in_Google_Workspace()
    {
        // Removes the credentials file and the recorded users so both start absent in this run.
        File.Delete(Path.Combine(AppFactory.BaseDir, "google.json"));
        File.Delete(Path.Combine(AppFactory.BaseDir, "google-users.json"));
        var settings = SyncSettings();
        settings.GoogleAPI.APIUser = "admin@school.local";
        settings.Students.NewAccounts.PreStageGoogle = true;
        // Builds the app; the returned Utilities is not used here.
        Start<Utilities>(settings);
        // Without its credentials file the service cannot be made, and it can once the file is there.
        Assert.ThrowsAny<Exception>(() => _app.Get<GoogleService>());
        // A new 2048-bit RSA key gives the credentials file a well-formed private key in PKCS#8
        // PEM form.
        using var rsa = RSA.Create(2048);
        File.WriteAllText(Path.Combine(AppFactory.BaseDir, "google.json"), JsonSerializer.Serialize(new Dictionary<string, string>
        {
            ["type"] = "service_account", ["project_id"] = "school", ["private_key_id"] = "1", ["private_key"] = rsa.ExportPkcs8PrivateKeyPem(),
            ["client_email"] = "sync@school.iam.gserviceaccount.com", ["client_id"] = "1", ["token_uri"] = "https://oauth2.googleapis.com/token"
        }));
        var ad = _app.Get<ADUtilities>();

        // With PreStageGoogle on, creating the account must record the user in google-users.json.
        ad.CreateUserAccount(School.Student(), _app.Get<Utilities>().GenerateSyncJob("FULL"));

        var recorded = JsonDocument.Parse(File.ReadAllText(Path.Combine(AppFactory.BaseDir, "google-users.json"))).RootElement.EnumerateArray().Single();
        // The one recorded user must have exactly this primary email and family name.
        Assert.Equal("asmith@school.local", recorded.GetProperty("PrimaryEmail").GetString());
        Assert.Equal("Smith", recorded.GetProperty("Name").GetProperty("FamilyName").GetString());
    }

    [Fact]
    public void ExecuteCommands_runs_only_the_matching_commands_and_logs_that_the_run_needs_Windows()
    {
        var settings = School.Settings();
        settings.ExternalCommands.Process = true;
        settings.ExternalCommands.Commands = new()
        {
            new() { Name = "every sync", Command = "/bin/echo", Parameters = "after", WhenToRun = ExtCmdWhen.AfterSync, SyncType = ExtCmdSyncType.FullandPart, WhichAccounts = ExtCmdWho.NotApplicable },
            new() { Name = "part only", Command = "/bin/echo", Parameters = "part", WhenToRun = ExtCmdWhen.AfterSync, SyncType = ExtCmdSyncType.PartOnly, WhichAccounts = ExtCmdWho.NotApplicable },
            new() { Name = "before", Command = "/bin/echo", Parameters = "before", WhenToRun = ExtCmdWhen.BeforeSync, SyncType = ExtCmdSyncType.FullandPart, WhichAccounts = ExtCmdWho.NotApplicable },
            new() { Name = "staff", Command = "/bin/echo", Parameters = "{username}", WhenToRun = ExtCmdWhen.OnEachProcessedUser, SyncType = ExtCmdSyncType.FullOnly, WhichAccounts = ExtCmdWho.StaffOnly },
            new() { Name = "students", Command = "/bin/echo", Parameters = "{username}", WhenToRun = ExtCmdWhen.OnEachProcessedUser, SyncType = ExtCmdSyncType.FullOnly, WhichAccounts = ExtCmdWho.StudentsOnly }
        };
        // Only the Process switch and the command list are set on top of the school settings.
        var commands = Start<ExternalCommandService>(settings);
        var job = _app.Get<Utilities>().GenerateSyncJob("FULL");

        // Full sync, after sync: only "every sync" matches, since "part only" is for part syncs
        // and "before" runs at another time.
        commands.ExecuteCommands(SyncType.Full, ExtCmdWhen.AfterSync, job);
        // Per-user call for a student: only the students command matches, with {username}
        // replaced, giving "/bin/echo asmith".
        commands.ExecuteCommands(SyncType.Full, ExtCmdWhen.OnEachProcessedUser, job, School.Student());

        var log = File.ReadAllLines(Path.Combine(_app.Get<ISyncLoggingService>().GetLogPath(), job.LogFile));
        // Each logged command is the text after the marker: the command followed by its
        // parameters, in call order.
        Assert.Equal(new[] { "/bin/echo after", "/bin/echo asmith" }, log.Where(l => l.Contains("Executing External Command:")).Select(l => l.Split("Executing External Command: ")[1].Trim()));
        // An error line is expected as well, which the test name ties to the run needing Windows.
        Assert.Contains(log, l => l.Contains("[ERROR]"));
    }

    [Fact]
    public void KAMAR_groups_ids_passwords_and_dates_are_read_as_KAMAR_sends_them()
    {
        var settings = School.Settings();
        // The Class type builds name, email and description from placeholders; the Group type
        // skips groups that match its Exceptions list.
        settings.Groups = new() { new GroupObject { Type = "Class", SMS = SMS.KAMAR, Name = "{groupname}", Email = "{groupname}@s.example", Description = "Class {groupname} ({kamar.type})", ProcessStudents = true },
            new GroupObject { Type = "Group", SMS = SMS.KAMAR, Name = "{groupname}", Email = "{groupname}@s.example", ProcessStudents = true, ProcessExceptions = true, Exceptions = { "Detention" } } };
        var kamar = Start<KamarService>(settings);
        var job = _app.Get<Utilities>().GenerateSyncJob("FULL");
        var maths = new KamarData.Group { Type = "Class", Subject = "10MAT", Coreoption = "1", Description = "Year 10 Maths" };

        // Expected: id and type lower-cased, a name that joins subject and coreoption with a
        // hyphen, the group's description in brackets, and an email built from the lower-cased id.
        var group = kamar.FormatKamarGroup(maths, job);
        Assert.Equal(("10mat-1", "class", "10MAT-1", "Class 10MAT-1 (Year 10 Maths)", "10mat-1@s.example"), (group.Id, group.Type, group.FormattedName, group.Description, group.Email));
        // Passing true leaves the coreoption out of the id.
        Assert.Equal("10mat", kamar.GetKamarGroupId(maths, true));
        // Groups of the Group type take their Ref as the id.
        Assert.Equal("42", kamar.GetKamarGroupId(new KamarData.Group { Type = "Group", Ref = 42 }));
        // A class without a coreoption still gets the trailing hyphen.
        Assert.Equal("10mat-", kamar.GetKamarGroupId(new KamarData.Group { Type = "Class", Subject = "10MAT" }));
        Assert.Equal("Chess", kamar.FormatKamarGroup(new KamarData.Group { Type = "Group", Ref = 7, Name = "Chess" }, job).FormattedName);
        // Its description matches the Detention exception regardless of case, so no group is
        // returned.
        Assert.Null(kamar.FormatKamarGroup(new KamarData.Group { Type = "Group", Ref = 8, Name = "After school", Description = "detention" }, job));
        Assert.Equal("Passw0rd!", kamar.DecryptPasswordFromKamar("Hc4wfTMLh+h6LmUrn+TJ+B=="));
        // Input that cannot be decrypted gives an empty string.
        Assert.Equal("", kamar.DecryptPasswordFromKamar("x"));
        // Date-times arrive as 14 digits in yyyyMMddHHmmss order and dates as 8 digits in yyyyMMdd
        // order.
        Assert.Equal(new DateTime(2026, 12, 13, 15, 30, 0), kamar.ConvertKamarDateTime("20261213153000"));
        Assert.Equal(new DateTime(2024, 1, 29), kamar.ConvertKamarDate("20240129"));
    }
}
