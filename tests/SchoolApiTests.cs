/*
 * Checks the Wonde and Helix fetch services against JSON files laid out in a temporary folder,
 * which is handed to AppFactory as apiFolder. The constructor writes one file per endpoint,
 * including 150 Wonde students, the count the first test expects back across all pages. It also
 * makes one FULL sync job that every fetch receives. Dispose stops the app and removes the folder.
 */
using System.Globalization;
using System.Text.Json;

namespace torveDex.Tests;

public class SchoolApiTests : IDisposable
{
    /// <summary>
    /// A unique folder per test-class instance, so repeated or parallel runs do not share files.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("school-api-").FullName;
    private readonly AppFactory _app;
    private readonly Entities.SyncJob _job;

    public SchoolApiTests()
    {
        Directory.CreateDirectory(Path.Combine(_folder, "wonde"));
        Directory.CreateDirectory(Path.Combine(_folder, "helix"));
        Write("wonde/school.json", new { id = "A1930499544", name = "Example High School", establishment_number = "123" });
        // Student n gets id "A"+n, mis_id n and surname "No"+n; for example, the 150th has surname
        // No150.
        Write("wonde/students.json", Enumerable.Range(1, 150).Select(n => new { id = "A" + n, mis_id = n.ToString(), forename = "Student", surname = "No" + n, date_of_birth = new { date = "2010-03-15 00:00:00.000000" } }));
        Write("wonde/employees.json", new[] { new { id = "E1", mis_id = "ABR", forename = "Alan", surname = "Brown" } });
        Write("wonde/groups.json", new[] { new { id = "G1", name = "10ABR", type = "REGISTRATION" } });
        Write("wonde/classes.json", new[] { new { id = "C1", name = "10-MAT-1", description = "Year 10 Maths" } });
        Write("helix/students.json", new[] { new { StudentNo = 21001, PreferredFirstnames = "Aroha", PreferredSurname = "Smith", YearLevel = 10 }, new { StudentNo = 21002, PreferredFirstnames = "Ben", PreferredSurname = "Jones", YearLevel = 11 } });
        Write("helix/staff.json", new[] { new { StaffNo = 77, PreferredFirstnames = "Alan", PreferredSurname = "Brown", StaffCode = "ABR" } });
        Write("helix/groups.json", new[] { new { GroupNo = 501, GroupName = "Kauri", Type = "House" } });
        // Created after the files exist, so the app sees them from the start.
        _app = new AppFactory(apiFolder: _folder);
        _job = _app.Get<Utilities>().GenerateSyncJob("FULL");
    }

    public void Dispose()
    {
        _app.Dispose();
        // The delete is recursive because the folder holds two subfolders and their files.
        Directory.Delete(_folder, true);
    }

    private void Write(string file, object content) => File.WriteAllText(Path.Combine(_folder, file), JsonSerializer.Serialize(content));

    [Fact]
    public async Task Wonde_fetches_read_every_page()
    {
        CultureInfo.CurrentCulture = new CultureInfo("th-TH"); // another calendar: Wonde's dates stay as sent
        // The cast throws if the registered service is of another type.
        var wonde = (WondeApiService)_app.Get<IWondeApiService>();

        Assert.Equal("123", (await wonde.GetSchool(_job)).Data.EstablishmentNumber);
        var students = await wonde.GetStudents(_job);
        Assert.Equal(150, students.Data.Count);
        Assert.Equal("No150", students.Data[149].Surname);
        // Only the date part is compared, so any time of day read from the sent string does not
        // matter.
        Assert.Equal(new DateTime(2010, 3, 15), students.Data[0].DateOfBirth.Date);
        Assert.Equal("ABR", (await wonde.GetStaff(_job)).Data.Single().MisId);
        Assert.Equal("REGISTRATION", (await wonde.GetGroups(_job)).Data.Single().Type);
        Assert.Equal("10-MAT-1", (await wonde.GetClasses(_job)).Data.Single().Name);
    }

    [Fact]
    public async Task Wonde_fetches_give_null_on_an_error_answer_and_stop_at_a_page_without_meta()
    {
        var wonde = (WondeApiService)_app.Get<IWondeApiService>();
        // Without a classes file the fetch gets an error answer and must return null.
        File.Delete(Path.Combine(_folder, "wonde/classes.json"));
        // Groups now come as an object with data but no meta, which must end paging after one
        // page.
        Write("wonde/groups.json", new { data = new[] { new { id = "G1", name = "10ABR", type = "REGISTRATION" } } });

        Assert.Null(await wonde.GetClasses(_job));
        // WaitAsync throws after 10 seconds, so a fetch that kept asking for further pages fails
        // instead of hanging.
        var groups = await wonde.GetGroups(_job).WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Single(groups.Data);
    }

    [Fact]
    public async Task Helix_fetches_take_a_token_and_return_the_lists()
    {
        var helix = _app.Get<IHelixApiService>();

        // Each call passes the current year.
        var students = await helix.GetStudents(DateTime.Now.Year, _job);
        Assert.Equal(new[] { "Smith", "Jones" }, students.Select(s => s.PreferredSurname));
        Assert.Equal("ABR", (await helix.GetStaff(DateTime.Now.Year, _job)).Single().StaffCode);
        Assert.Equal("Kauri", (await helix.GetGroups(DateTime.Now.Year, _job)).Single().GroupName);
        // The fetches must have stored a token in the Helix settings.
        Assert.False(string.IsNullOrEmpty(_app.Get<IOptionsMonitor<Settings>>().CurrentValue.Service.Helix.Token));
    }
}
