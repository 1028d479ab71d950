/*
 * Drives the KAMAR endpoint over HTTP with Basic credentials and checks both its answers and the
 * lines it adds to the day's sync log. Each test starts an app whose settings hold the expected
 * username, password and FullSync switch. Post builds the request body and header. DailyLog reads
 * the log, so a test can look only at the text that grew after its own request. A test may call
 * Start again to replace the app with changed settings.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using static torveDex.Data.Settings;

namespace torveDex.Tests;

public class KamarTests : IDisposable
{
    /// <summary>
    /// Not readonly, because Start replaces it when a test needs other settings.
    /// </summary>
    private AppFactory _app;

    public KamarTests() => Start();

    public void Dispose() => _app.Dispose();

    private void Start(Action<Settings> change = null)
    {
        // The first call has no app yet; later calls dispose the running one before its
        // replacement is built.
        _app?.Dispose();
        var settings = School.Settings();
        settings.Service.Kamar.ApiUsername = "kamar";
        settings.Service.Kamar.ApiPassword = "s3cret";
        settings.Service.Kamar.FullSync = true;
        // Applied last, so a test's change overrides the defaults set just above.
        change?.Invoke(settings);
        _app = new AppFactory(School.Json(settings));
    }

    /// <summary>
    /// The datetime field is the current time as 14 digits in yyyyMMddHHmmss order. Two bodies
    /// built on the same day therefore share their first 40 characters: 32 of prefix plus the 8
    /// date digits.
    /// </summary>
    private static string Body(string sync) => "{\"SMSDirectoryData\":{\"datetime\":" + DateTime.Now.ToString("yyyyMMddHHmmss") + ",\"sync\":\"" + sync + "\",\"sms\":\"KAMAR\",\"version\":2565,\"schools\":[{\"index\":1,\"moecode\":\"999\",\"name\":\"Example High School\"}]}}";

    private async Task<HttpResponseMessage> Post(string sync, string path = "/kamar", string user = "kamar", string password = "s3cret")
    {
        var request = new HttpRequestMessage(HttpMethod.Post, path) { Content = new StringContent(Body(sync), Encoding.UTF8, "application/json") };
        // A null user sends no Authorization header at all; otherwise the value is base64 of
        // "user:password", and the defaults give the credentials Start stored.
        if (user != null) request.Headers.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(user + ":" + password)));
        return await _app.Client().SendAsync(request);
    }

    private string DailyLog()
    {
        // The log path is joined directly to the date in d-M-yyyy form, so the path must already
        // end in a separator.
        var log = _app.Get<ISyncLoggingService>().GetLogPath() + DateTime.Now.ToString("d-M-yyyy") + ".log";
        // A missing file reads as empty, giving a length of 0 for the slices the tests take.
        return File.Exists(log) ? File.ReadAllText(log) : "";
    }

    [Fact]
    public async Task A_check_request_answers_the_field_sets_and_an_auth_token()
    {
        var response = await Post("check");

        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        var data = JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement.GetProperty("SMSDirectoryData");
        Assert.Equal("OK", data.GetProperty("Result").GetString());
        // The token must be exactly 32 lowercase hex characters.
        Assert.Matches("^[0-9a-f]{32}$", data.GetProperty("AuthToken").GetString());
        Assert.Contains("yearlevel", data.GetProperty("Options").GetProperty("Students").GetProperty("Fields").GetProperty("Required").GetString());
    }

    [Fact]
    public async Task Requests_without_the_right_credentials_answer_401()
    {
        // The first call sends no header; the second sends the right user with a wrong password.
        Assert.Equal(HttpStatusCode.Unauthorized, (await Post("check", user: null)).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await Post("check", password: "wrong")).StatusCode);
    }

    [Fact]
    public async Task An_unknown_sync_type_answers_400()
    {
        var response = await Post("sideways");

        Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
        Assert.Contains("Unknown Sync Type", await response.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task Another_SMS_answers_not_configured_for_KAMAR()
    {
        // Rebuilds the app with another SMS selected, so the endpoint refuses even a check
        // request.
        Start(s => s.Service.SMS = SMS.WONDE);

        var response = await Post("check");

        Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
        Assert.Contains("Not Configured for Kamar", await response.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task A_full_sync_is_accepted_and_stops_at_the_licence_check()
    {
        // Only text appended after this length is searched, so lines from earlier tests in the
        // same day's log cannot satisfy the assertion.
        int before = DailyLog().Length;
        var response = await Post("full");

        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        // The answer arrives before the sync reaches its licence check. The log is therefore
        // polled up to 50 times at 100 ms, about 5 seconds, before the final assertion.
        for (int i = 0; i < 50 && !DailyLog()[before..].Contains("IS NOT LICENCED"); i++) await Task.Delay(100);
        Assert.Contains("*** SOLVORIA IS NOT LICENCED, CANNOT RUN SYNC. ***", DailyLog()[before..]);
    }

    [Fact]
    public async Task A_part_sync_with_its_switch_off_is_answered_and_skipped()
    {
        int before = DailyLog().Length;
        // Start sets only FullSync, so part processing stays switched off, as the log line
        // reports.
        var response = await Post("part");

        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Assert.Contains("\"Result\":\"OK\"", await response.Content.ReadAsStringAsync());
        Assert.Contains("Processing of 'PART' sync data is switched off", DailyLog()[before..]);
    }

    [Fact]
    public async Task A_dump_writes_the_body_into_the_Data_folder()
    {
        // Returns an empty array while the Data folder does not exist yet, so the first snapshot
        // also works on a clean base directory.
        string[] Dumps() => Directory.Exists(Path.Combine(AppFactory.BaseDir, "Data")) ? Directory.GetFiles(Path.Combine(AppFactory.BaseDir, "Data"), "KamarData-*.json") : Array.Empty<string>();
        var before = Dumps();

        Assert.Equal(HttpStatusCode.Unauthorized, (await Post("full", "/kamar/dump", password: "wrong")).StatusCode);
        // A refused request must leave the set of dump files unchanged.
        Assert.Equal(before, Dumps());
        var response = await Post("full", "/kamar/dump");

        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        // Exactly one new file must appear; Single fails on zero or several.
        var dump = Dumps().Except(before).Single();
        // Only 40 characters are compared because the two bodies differ after the date digits of
        // the timestamp.
        Assert.Equal(Body("full")[..40], File.ReadAllText(dump)[..40]);
    }
}
