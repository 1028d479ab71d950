using torveDex.Entities;
using static torveDex.Services.ADUtilities;

namespace torveDex.Tests;

public class DirectoryTests : IDisposable
{
    /// <summary>
    /// Field initializers run before the constructor, so this directory file exists before Start
    /// builds the program; xUnit makes a new instance per test, so no test sees another's changes.
    /// </summary>
    private readonly string _directory = School.NewDirectory();
    private AppFactory _app;
    private ADUtilities _ad;
    private SyncJob _job;

    public DirectoryTests() => Start(School.Settings());

    private void Start(Settings settings)
    {
        // Null on the first call from the constructor; later calls replace the running program,
        // and the service and job below must be taken from the new one or they would keep the old
        // settings.
        _app?.Dispose();
        _app = new AppFactory(School.Json(settings));
        _ad = _app.Get<ADUtilities>();
        _job = _app.Get<Utilities>().GenerateSyncJob("FULL");
    }

    public void Dispose() => _app.Dispose();

    /// <summary>
    /// Two Year groups, only the first with a description. The group test expects info "YEAR;9" for
    /// the one with Type "Year" and Id "9".
    /// </summary>
    private List<SyncData.Group> YearGroups() => new()
    {
        new() { Id = "9", Name = "Year 9", FormattedName = "Year 9", Type = "Year", Description = "Year 9 students" },
        new() { Id = "10", Name = "Year 10", FormattedName = "Year 10", Type = "Year" }
    };

    [Fact]
    public async Task Check_AD_answers_success_for_the_admin_and_an_error_for_a_wrong_password()
    {
        // An empty string means the bind succeeded; any other text is the error shown to the user.
        Assert.Equal("", await _ad.CheckADConnection());

        var settings = School.Settings();
        // Settings hold the password encrypted, so the wrong one is encrypted the same way; the
        // bind then offers a password the directory does not hold.
        settings.ActiveDirectory.Password = new Utilities(null, null).EncryptString("wrong");
        Start(settings);
        Assert.Equal("Username or Password is incorrect.", await _ad.CheckADConnection());
    }

    [Fact]
    public void The_pickers_list_the_directory_OUs_and_groups()
    {
        var ous = _ad.GetAllOUs(null).Select(o => o.DN).ToList();
        Assert.Contains("OU=Year 13," + School.Students, ous);
        Assert.Contains("CN=Users," + School.Root, ous);
        // The OU list takes in containers such as CN=Users but leaves out the domain root itself.
        Assert.DoesNotContain(School.Root, ous);
        // Assert.Equal compares in order, so this also fixes the order the groups come back in.
        Assert.Equal(new[] { "CN=Domain Users,CN=Users," + School.Root, "CN=Domain Admins,CN=Users," + School.Root }, _ad.GetAllGroups(null).Select(g => g.DN));

        var below = _ad.GetAllOUs(School.Students);
        // Given a root, the list holds the OUs below it, with depth counted from that root: Year 9
        // sits directly under Students at depth 1.
        Assert.Equal(7, below.Count);
        Assert.Equal(1, below.Single(o => o.Name == "Year 9").depth);
    }

    [Fact]
    public void CreateUserAccount_creates_the_user_in_its_year_OU_and_GetUserDN_finds_it()
    {
        var dn = _ad.CreateUserAccount(School.Student(), _job);

        Assert.Equal(School.Year9Dn, dn);
        // The lookup is given only the user type and username, so it finds the account by
        // sAMAccountName rather than by the DN returned above.
        Assert.Equal(School.Year9Dn, _ad.GetUserDN(new SyncData.User { UserType = SyncData.UserType.Student, Username = "asmith" }, _job));
        var user = School.Find(_directory, dn);
        Assert.Equal("asmith@school.local", School.Attribute(user, "userPrincipalName"));
        Assert.Equal("1234", School.Attribute(user, "employeeID"));
        Assert.StartsWith("solvoRia Created: ", School.Attribute(user, "description"));
    }

    [Fact]
    public void UpdateUserProperties_changes_attributes_and_moves_the_user_to_the_new_year()
    {
        var settings = School.Settings();
        settings.Students.ADAttributes.Add(new() { Attribute = "TerminalServicesProfilePath", Value = @"\\srv\profiles\{lastname}" });
        Start(settings);
        _ad.CreateUserAccount(School.Student(), _job);
        var created = _ad.GetDirectoryEntry(School.Year9Dn);
        // Stores the path the template gives for the old surname, so the last assertion shows the
        // update re-rendered it from the new LastName.
        created.InvokeSet("TerminalServicesProfilePath", @"\\srv\profiles\Smith");
        created.CommitChanges();
        // Year 10 and a new surname: the account is expected to be renamed to the new full name
        // and moved into the Year 10 OU.
        var student = School.Student(10);
        student.LastName = "Smith-Jones";
        student.Username = "asmithjones";

        _ad.UpdateUserProperties(student, School.Year9Dn, _job);

        var moved = School.Find(_directory, "CN=Aroha Smith-Jones,OU=Year 10," + School.Students);
        Assert.NotNull(moved);
        Assert.Equal("Smith-Jones", School.Attribute(moved, "sn"));
        Assert.Equal("Aroha Smith-Jones", School.Attribute(moved, "displayName"));
        Assert.Equal("asmithjones", School.Attribute(moved, "sAMAccountName"));
        Assert.Equal(@"\\srv\profiles\Smith-Jones", School.Attribute(moved, "TerminalServicesProfilePath"));
    }

    [Fact]
    public void UpdateUserGroups_adds_the_year_group_and_removes_the_old_one()
    {
        _ad.CreateGroups(YearGroups(), _job);
        _ad.CreateUserAccount(School.Student(), _job);
        _ad.UpdateUserGroups(School.Student(), new(), _job);
        Assert.Equal(School.Year9Dn, School.Attribute(School.Find(_directory, "CN=Year 9," + School.Groups), "member"));

        _ad.UpdateUserGroups(School.Student(10), new(), _job);

        // Attribute gives null once the group has no member value left.
        Assert.Null(School.Attribute(School.Find(_directory, "CN=Year 9," + School.Groups), "member"));
        // The member is still the Year 9 DN because UpdateUserGroups changes membership only and
        // leaves the account where it was.
        Assert.Equal(School.Year9Dn, School.Attribute(School.Find(_directory, "CN=Year 10," + School.Groups), "member"));
    }

    [Fact]
    public void ProcessLeaverAccount_disables_the_account_and_moves_it_to_the_leavers_OU()
    {
        _ad.CreateUserAccount(School.Student(), _job);

        // A leaver is disabled, moved under OU=Leavers in the students OU, and its description is
        // replaced with "STUDENT LEAVER".
        _ad.ProcessLeaverAccount(School.Student(), School.Year9Dn, _job);

        var leaver = School.Find(_directory, "CN=Aroha Smith,OU=Leavers," + School.Students);
        // Reads the stored account flag directly, not an attribute.
        Assert.False(leaver.Value.GetProperty("enabled").GetBoolean());
        Assert.Equal("STUDENT LEAVER", School.Attribute(leaver, "description"));
    }

    [Fact]
    public void DisableADAccount_and_DeleteADAccount_act_on_the_account()
    {
        _ad.CreateUserAccount(School.Student(), _job);

        _ad.DisableADAccount(School.Year9Dn, _job);
        Assert.False(School.Find(_directory, School.Year9Dn).Value.GetProperty("enabled").GetBoolean());

        _ad.DeleteADAccount(School.Year9Dn, _job);
        Assert.Null(School.Find(_directory, School.Year9Dn));
    }

    [Fact]
    public void SMS_groups_are_created_updated_and_removed_in_the_groups_OU()
    {
        _ad.CreateGroups(YearGroups(), _job);
        var created = School.Find(_directory, "CN=Year 9," + School.Groups);
        Assert.Equal("YEAR;9", School.Attribute(created, "info"));
        Assert.Equal("Year 9 students", School.Attribute(created, "description"));

        var renamed = YearGroups();
        renamed[0].FormattedName = "Year 9 (2026)";
        renamed[0].Description = "Year nine";
        // The group is found again although its FormattedName changed, and it is renamed to the
        // new CN with the new description.
        _ad.UpdateGroups(renamed, _job);
        var updated = School.Find(_directory, "CN=Year 9 (2026)," + School.Groups);
        Assert.Equal("Year nine", School.Attribute(updated, "description"));

        // Only the listed DN is removed; the other Year group must survive.
        _ad.RemoveGroups(new() { new ADGroupObject { DN = "CN=Year 9 (2026)," + School.Groups } }, "Year", _job);
        Assert.Null(School.Find(_directory, "CN=Year 9 (2026)," + School.Groups));
        Assert.NotNull(School.Find(_directory, "CN=Year 10," + School.Groups));
    }

    [Fact]
    public void In_audit_mode_the_same_calls_change_nothing()
    {
        Start(School.Settings(auditMode: true));
        var before = File.ReadAllText(_directory);

        // In audit mode no account is made, so no DN comes back, and the directory file must stay
        // byte for byte the same.
        Assert.Equal("", _ad.CreateUserAccount(School.Student(), _job));
        _ad.CreateGroups(YearGroups(), _job);

        Assert.Equal(before, File.ReadAllText(_directory));
    }

    [Fact]
    public void Group_lookups_escape_filter_characters_and_a_missing_OU_is_no_list()
    {
        // The name holds '(', ')' and '*', which the filter parser reads as syntax unless the
        // lookup escapes them.
        var odd = new SyncData.Group { Id = "x*1", Name = "9(A)*", FormattedName = "9(A)*", Type = "Year" };
        _ad.CreateGroups(new() { odd }, _job);

        Assert.Equal("CN=9(A)*," + School.Groups, _ad.GetGroupDN(odd, _job));
        // A group whose name the created one merely starts with must not match; an empty string
        // means no group was found.
        Assert.Equal("", _ad.GetGroupDN(new SyncData.Group { Id = "x", FormattedName = "9(A)", Type = "Year" }, _job));
        // Here "YEAR;*" is passed as a real wildcard, and only the group created in this test
        // matches it.
        Assert.Single(_ad.GetGroupsfromOU(School.Groups, System.DirectoryServices.SearchScope.OneLevel, _job, "YEAR;*"));
        // A missing OU gives null rather than an empty list.
        Assert.Null(_ad.GetGroupsfromOU("OU=Missing," + School.Root, System.DirectoryServices.SearchScope.OneLevel, _job, null));
    }
}
