/*
 * Pulls students, staff and groups for the current year from a remote school API, turns them into
 * one SyncData object and passes it to the sync processor. RunSyncAsync drives the run: it checks
 * the licence, registers the job with the monitor, then calls GetStudents, GetStaff and GetGroups
 * in turn. Each of those calls UpdateHeaders first. UpdateHeaders fetches a new bearer token
 * through GetToken when the stored one is missing or near expiry, writes it into the live
 * settings, then rebuilds the shared client's default headers. Each API group is passed through
 * FormatGroup, which applies the matching group definition from settings. One lazily created
 * HttpClient serves every request until Dispose releases it.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.RegularExpressions;

using torveDex.Data;
using static torveDex.Data.HelixData;
using Group = torveDex.Data.HelixData.Group;
using static torveDex.Data.Settings;
using torveDex.Entities;

namespace torveDex.Services;

public class HelixApiService : IHelixApiService, IDisposable
{
    /// <summary>
    /// Read through CurrentValue at each use, so settings changes show up between calls. GetToken
    /// also writes the token and its expiry into this same live object.
    /// </summary>
    private Microsoft.Extensions.Options.IOptionsMonitor<Data.Settings> _settings;
    private ISettingsService _settingsService;
    private ISyncLoggingService _logging;
    private ISyncProcessor _syncProcessor;
    private ISyncJobMonitor _syncJobMonitor;
    private Utilities _utilities;
    private AppLicence _licence;
    private readonly IHttpClientFactory _httpClientFactory;
    /// <summary>
    /// Created on first use by GetHttpClient and reused by every request, so the base address,
    /// timeout and default headers are state shared across all calls.
    /// </summary>
    private HttpClient? _client;
    /// <summary>
    /// Set by Dispose(bool) so that a second Dispose does nothing.
    /// </summary>
    private bool _disposed;

    /// <summary>
    /// Only stores the injected services; no HTTP client or token exists until the first request.
    /// </summary>
    public HelixApiService(
        Microsoft.Extensions.Options.IOptionsMonitor<Data.Settings> settings,
        ISettingsService settingsService,
        ISyncLoggingService logging,
        Utilities utilities,
        ISyncProcessor syncProcessor,
        AppLicence appLicence,
        ISyncJobMonitor syncJobMonitor,
        IHttpClientFactory httpClientFactory)
    {
        _settings = settings;
        _settingsService = settingsService;
        _logging = logging;
        _utilities = utilities;
        _syncProcessor = syncProcessor;
        _licence = appLicence;
        _syncJobMonitor = syncJobMonitor;
        _httpClientFactory = httpClientFactory;
    }

    /// <summary>
    /// Builds the client once and returns the same instance afterwards. BaseAddress and Timeout
    /// must be set before any request, as HttpClient refuses changes to them after its first send.
    /// Relative paths such as /token resolve against this base. The ten-minute timeout covers each
    /// whole request, including reading a large list body.
    /// </summary>
    private HttpClient GetHttpClient()
    {
        if (_client == null)
        {
            _client = _httpClientFactory.CreateClient();
            _client.BaseAddress = new Uri("https://edgeapi.edgelearning.co.nz");
            _client.Timeout = TimeSpan.FromMinutes(10);
        }
        return _client;
    }

    /// <summary>
    /// Makes sure a token is available, then rebuilds the default headers. Returns false only when
    /// a needed token request fails, and in that case the headers are left as they were.
    /// </summary>
    private async Task<bool> UpdateHeaders()
    {
        bool refreshToken = false;

        // A refresh is forced when no expiry is stored, or when now is within five days of the
        // stored expiry. Example: an expiry 14 days ahead gives a cutoff 9 days ahead. Calls in
        // the first 9 days reuse the token and later calls fetch a new one.
        if (_settings.CurrentValue.Service.Helix.TokenExpires != null)
        {
            DateTime expiry = _settings.CurrentValue.Service.Helix.TokenExpires.Value;
            expiry = expiry.AddDays(-5);

            if (DateTime.Now >= expiry)
            {
                refreshToken = true;
            }
        }
        else
        {
            refreshToken = true;
        }

        // An empty token forces a fetch even when the expiry check passed.
        if (String.IsNullOrEmpty(_settings.CurrentValue.Service.Helix.Token) || refreshToken)
        {
            if (!await GetToken())
            {
                return false;
            }
        }

        var client = GetHttpClient();

        // Reads the token only after any refresh above, so a token fetched just now is the one
        // sent.
        var apiToken = "Bearer " + _settings.CurrentValue.Service.Helix.Token;
        var appId = _settings.CurrentValue.Service.Helix.AppId;
        var schoolNo = _licence.SchoolNumber;
        var appVersion = GetType().Assembly.GetName().Version.ToString(3);
        var userAgent = $"solvoRia/{appVersion}";

        // Clearing first stops Add from stacking duplicate values, since these headers are rebuilt
        // before every data request on the shared client.
        client.DefaultRequestHeaders.Clear();
        client.DefaultRequestHeaders.Add("Authorization", apiToken);
        client.DefaultRequestHeaders.Add("User-Agent", userAgent);
        client.DefaultRequestHeaders.Add("appid", appId!);
        client.DefaultRequestHeaders.Add("schoolno", schoolNo);
        // Every request from this client carries IncludeGroups, which is what lets student and
        // staff records arrive with their Groups lists.
        client.DefaultRequestHeaders.Add("IncludeGroups", "true");

        return true;
    }

    /// <summary>
    /// Retrieves API bearer token from Helix/Edge API
    /// </summary>
    private async Task<bool> GetToken()
    {
        // Posts the app id, secret and school number as a form body to the relative token path on
        // the shared client.
        var url = "/token";

        _logging.Log(Level.Debug, "Calling Helix/Edge API to get Token");
        _logging.Log(Level.Debug, "URL: " + $"https://edgeapi.musac.school.nz{url}");

        var appId = _settings.CurrentValue.Service.Helix.AppId;
        var appSecret = _settings.CurrentValue.Service.Helix.AppSecret;
        var schoolNo = _licence.SchoolNumber!;

        // The grant type is fixed to school; FormUrlEncodedContent escapes each value when the
        // body is built.
        var formVariables = new[]
        {
            new KeyValuePair<string, string>("grant_type", "school"),
            new KeyValuePair<string, string>("appid", appId!),
            new KeyValuePair<string, string>("appSecret", appSecret!),
            new KeyValuePair<string, string>("schoolno", schoolNo!)
        };

        try
        {
            var client = GetHttpClient();
            var response = await client.PostAsync(url, new FormUrlEncodedContent(formVariables));

            // Only a success status leads to parsing; any other status is logged with its code and
            // reason and reported as false.
            if (response.IsSuccessStatusCode)
            {
                _logging.Log(Level.Debug, "Successful response");

                var responseData = await response.Content.ReadAsStringAsync();

                _logging.Log(Level.Debug, "Deserializing response...");

                // Only access_token and expires_in from the Token shape are used below; the other
                // mapped fields are read but ignored.
                var tokenResponse = JsonSerializer.Deserialize<Token>(responseData);

                // The token is written into the live settings object, so later UpdateHeaders calls
                // in this process read it straight from CurrentValue.
                if (!String.IsNullOrEmpty(tokenResponse.AccessToken))
                {
                    _settings.CurrentValue.Service.Helix.Token = tokenResponse.AccessToken;
                }
                else
                {
                    // An empty or missing access_token counts as failure, and the stored token is
                    // left unchanged.
                    _logging.Log(Level.Error, $"No access token was returned from Helix/Edge API.");
                    return false;
                }

                // Expiry is stored as local time now plus expires_in seconds; for example, 3600
                // puts it one hour ahead. If no expiry is returned, the previous one is kept. When
                // that previous value was null, every later UpdateHeaders call fetches a token
                // again.
                if (tokenResponse.ExpiresIn != null)
                {
                    DateTime expiry = DateTime.Now;
                    expiry = expiry.AddSeconds((double)tokenResponse.ExpiresIn);
                    _settings.CurrentValue.Service.Helix.TokenExpires = expiry;
                }
                else
                {
                    _logging.Log(Level.Error, $"No expiry (in seconds) was returned from Helix/Edge API.");
                }
                // Persists the new token and expiry through the settings service. The returned
                // task is not awaited here, so this method returns without waiting for the save.
                _settingsService.UpdateSettingsAsync(false);
            }
            else
            {
                _logging.Log(Level.Error, $"Response Code: {response.StatusCode}");
                _logging.Log(Level.Error, $"Response Message: {response.ReasonPhrase}");
                return false;
            }

            _logging.Log(Level.Debug, "Returning api token to requesting function");
            return true;
        }
        catch (Exception ex)
        {
            // Network errors, timeouts and JSON failures all end here. The message is logged along
            // with one level of inner exception, and the result is false rather than a rethrow.
            _logging.Log(Level.Error, $"Exception occurred while calling API: {ex.Message}");

            if (ex.InnerException != null)
            {
                _logging.Log(Level.Error, $"Inner Exception: {ex.InnerException.Message}");
            }

            return false;
        }
    }

    /// <summary>
    /// Fetches the year's students with the same flow as GetStaff and GetGroups: headers and token
    /// first, then one GET. Returns null when no token can be had, when the status is not a
    /// success, or when any exception occurs, so callers must treat null as failure.
    /// </summary>
    public async Task<List<Student>> GetStudents(int year, SyncJob syncJob)
    {
        var url = $"/api/v2/school/students/{year}";

        List<Student> studentList = new List<Student>();

        _logging.Log(Level.Debug, "Calling Helix/Edge API to get Students", syncJob.LogFile);

        if (!await UpdateHeaders())
        {
            _logging.Log(Level.Error, $"Failed to obtain API token. Please check daily log file.", syncJob.LogFile);
            return null;
        }

        // Fetched again after UpdateHeaders so the headers just rebuilt are the ones logged and
        // sent.
        var client = GetHttpClient();

        _logging.Log(Level.Debug, "URL: " + client.BaseAddress + url, syncJob.LogFile);

        // Logs every default header but replaces the Authorization value, so the bearer token
        // never reaches the job log.
        foreach (var header in client.DefaultRequestHeaders)
        {
            _logging.Log(Level.Debug, $"header: {header.Key} : {(header.Key == "Authorization" ? "[redacted]" : header.Value.FirstOrDefault())}", syncJob.LogFile);
        }

        try
        {
            // The year is part of the path, so the same method serves any year the caller passes.
            var response = await client.GetAsync(url);

            if (response.IsSuccessStatusCode)
            {
                _logging.Log(Level.Debug, "Successful response", syncJob.LogFile);

                var responseData = await response.Content.ReadAsStringAsync();

                _logging.Log(Level.Debug, "Deserializing response...", syncJob.LogFile);

                // Replaces the empty list made above; a JSON body of null would make the result
                // null as well.
                studentList = JsonSerializer.Deserialize<List<Student>>(responseData);

            }
            else
            {
                // A failed status returns null rather than the empty list, so the caller can tell
                // failure apart from an empty school.
                _logging.Log(Level.Error, $"Response Code: {response.StatusCode}", syncJob.LogFile);
                _logging.Log(Level.Error, $"Response Message: {response.ReasonPhrase}", syncJob.LogFile);
                return null;
            }

            _logging.Log(Level.Debug, "Returning data to requesting function", syncJob.LogFile);
            return studentList;
        }
        catch (Exception ex)
        {
            _logging.Log(Level.Error, $"Exception occurred while calling API: {ex.Message}", syncJob.LogFile);

            if (ex.InnerException != null)
            {
                _logging.Log(Level.Error, $"Inner Exception: {ex.InnerException.Message}", syncJob.LogFile);
            }

            return null;
        }
    }


    /// <summary>
    /// Same flow as GetStudents against the staff endpoint for the given year, with null returned
    /// on token failure, a non-success status or an exception.
    /// </summary>
    public async Task<List<StaffMember>> GetStaff(int year, SyncJob syncJob)
    {
        var url = $"/api/v2/school/staff/{year}";

        List<StaffMember> staffList = new List<StaffMember>();

        _logging.Log(Level.Debug, "Calling Helix/Edge API to get Staff", syncJob.LogFile);

        if (!await UpdateHeaders())
        {
            _logging.Log(Level.Error, $"Failed to obtain API token. Please check daily log file.", syncJob.LogFile);
            return null;
        }

        var client = GetHttpClient();

        _logging.Log(Level.Debug, "URL: " + client.BaseAddress + url, syncJob.LogFile);

        foreach (var header in client.DefaultRequestHeaders)
        {
            _logging.Log(Level.Debug, $"header: {header.Key} : {(header.Key == "Authorization" ? "[redacted]" : header.Value.FirstOrDefault())}", syncJob.LogFile);
        }

        try
        {
            var response = await client.GetAsync(url);

            if (response.IsSuccessStatusCode)
            {
                _logging.Log(Level.Debug, "Successful response", syncJob.LogFile);

                var responseData = await response.Content.ReadAsStringAsync();

                _logging.Log(Level.Debug, "Deserializing response...", syncJob.LogFile);

                // Deserialized with default options, so property matching follows whatever
                // attributes or names StaffMember declares.
                staffList = JsonSerializer.Deserialize<List<StaffMember>>(responseData);

            }
            else
            {
                _logging.Log(Level.Error, $"Response Code: {response.StatusCode}", syncJob.LogFile);
                _logging.Log(Level.Error, $"Response Message: {response.ReasonPhrase}", syncJob.LogFile);
                return null;
            }

            _logging.Log(Level.Debug, "Returning data to requesting function", syncJob.LogFile);
            return staffList;
        }
        catch (Exception ex)
        {
            _logging.Log(Level.Error, $"Exception occurred while calling API: {ex.Message}", syncJob.LogFile);

            if (ex.InnerException != null)
            {
                _logging.Log(Level.Error, $"Inner Exception: {ex.InnerException.Message}", syncJob.LogFile);
            }

            return null;
        }
    }

    /// <summary>
    /// Same flow as GetStudents against the groups endpoint, which uses v1 while the student and
    /// staff endpoints use v2.
    /// </summary>
    public async Task<List<Group>> GetGroups(int year, SyncJob syncJob)
    {
        var url = $"/api/v1/school/groups/{year}";

        List<Group> groupList = new List<Group>();

        _logging.Log(Level.Debug, "Calling Helix/Edge API to get Groups", syncJob.LogFile);

        if (!await UpdateHeaders())
        {
            _logging.Log(Level.Error, $"Failed to obtain API token. Please check daily log file.", syncJob.LogFile);
            return null;
        }

        var client = GetHttpClient();

        _logging.Log(Level.Debug, "URL: " + client.BaseAddress + url, syncJob.LogFile);

        foreach (var header in client.DefaultRequestHeaders)
        {
            _logging.Log(Level.Debug, $"header: {header.Key} : {(header.Key == "Authorization" ? "[redacted]" : header.Value.FirstOrDefault())}", syncJob.LogFile);
        }

        try
        {
            var response = await client.GetAsync(url);

            if (response.IsSuccessStatusCode)
            {
                _logging.Log(Level.Debug, "Successful response", syncJob.LogFile);

                var responseData = await response.Content.ReadAsStringAsync();

                _logging.Log(Level.Debug, "Deserializing response...", syncJob.LogFile);

                // A null list here is logged by the caller as no groups returned.
                groupList = JsonSerializer.Deserialize<List<Group>>(responseData);

            }
            else
            {
                _logging.Log(Level.Error, $"Response Code: {response.StatusCode}", syncJob.LogFile);
                _logging.Log(Level.Error, $"Response Message: {response.ReasonPhrase}", syncJob.LogFile);
                return null;
            }

            _logging.Log(Level.Debug, "Returning data to requesting function", syncJob.LogFile);
            return groupList;

        }
        catch (Exception ex)
        {
            _logging.Log(Level.Error, $"Exception occurred while calling API: {ex.Message}", syncJob.LogFile);

            if (ex.InnerException != null)
            {
                _logging.Log(Level.Error, $"Inner Exception: {ex.InnerException.Message}", syncJob.LogFile);
            }

            return null;
        }
    }

    /// <summary>
    /// Runs one full sync. The job record is made first, so even a licence refusal is written to
    /// its log file. After that, it fetches the three lists and converts each record into SyncData
    /// users or groups. It saves a data file if settings ask for one, and hands the result to the
    /// processor only when both students and staff are present.
    /// </summary>
    public async Task RunSyncAsync()
    {
        _logging.Log(Level.Info, "Creating Sync Job...");
        var syncJob = _utilities.GenerateSyncJob("FULL");
        _logging.Log(Level.Info, "Job Code: " + syncJob.JobCode);
        _logging.Log(Level.Info, "Log File: " + syncJob.LogFile);

        // Check for licence
        _licence.LicenceCheck();

        // Runs after LicenceCheck, so the flags read here reflect that check. The sync goes ahead
        // when licensed or in the grace period. A refusal returns before the job is added to the
        // monitor, so nothing needs removing.
        if (!_licence.IsLicenced && !_licence.inGracePeriod)
        {
            _logging.Log(Level.Warning, "*** SOLVORIA IS NOT LICENCED, CANNOT RUN SYNC. ***");
            _logging.Log(Level.Warning, "*** SOLVORIA IS NOT LICENCED, CANNOT RUN SYNC. ***", syncJob.LogFile);
            return;
        }

        // The job is registered here. This method removes it only in the branch below where there
        // is nothing to process.
        _syncJobMonitor.AddJob(syncJob.JobCode);

        _logging.Log(Level.Info, $"Executing Sync Job {syncJob.JobCode}", syncJob.LogFile);
        _logging.Log(Level.Info, "Getting data from Helix/Edge...", syncJob.LogFile);

        // Get Year
        var year = DateTime.Now.Year;

        // Get data from Helix/Edge
        _logging.Log(Level.Debug, $"Calling GetStudents()...", syncJob.LogFile);
        // The three fetches run one after another, and the run goes on even if one fails. A null
        // result is logged as 0 and its pre-processing step is skipped with an error line.
        var students = await GetStudents(year, syncJob);

        _logging.Log(Level.Debug, $"Calling GetStaff()...", syncJob.LogFile);
        List<StaffMember> staff = await GetStaff(year, syncJob);

        _logging.Log(Level.Debug, $"Calling GetGroups()...", syncJob.LogFile);
        List<Group> groups = await GetGroups(year, syncJob);

        _logging.Log(Level.Info, "Processing Helix/Edge data...", syncJob.LogFile);

        var syncData = new SyncData();

        // The school name and number come from the licence, not from the API.
        syncData.School.Name = _licence.SchoolName;
        syncData.School.MoENumber = _licence.SchoolNumber;

        _logging.Log(Level.Debug, $"School:      {syncData.School.Name} ({syncData.School.MoENumber})", syncJob.LogFile);
        // A null list prints 0, so the log does not show whether the API returned nothing or
        // failed.
        _logging.Log(Level.Debug, "Students:    " + (students != null ? $"{students.Count}" : "0"), syncJob.LogFile);
        _logging.Log(Level.Debug, "Staff:       " + (staff != null ? $"{staff.Count}" : "0"), syncJob.LogFile);
        _logging.Log(Level.Debug, "Groups:      " + (groups != null ? $"{groups.Count}" : "0"), syncJob.LogFile);

        _logging.Log(Level.Info, "Pre-Processing Groups...", syncJob.LogFile);
        if (groups != null)
        {
            var invalidGroups = new List<string>();
            _logging.Log(Level.Info, "Groups to process: " + $"{groups.Count}", syncJob.LogFile);

            foreach (var group in groups)
            {
                _logging.Log(Level.Debug, $"Group: ({group.GroupNo}) [{group.Type}] {group.GroupName}", syncJob.LogFile);

                // Matches the group type against all configured definitions, ignoring case.
                // FormatGroup repeats the lookup with an extra source check, so it can still
                // return null after this passes.
                var grpDefinition = _settings.CurrentValue.Groups?
                    .Where(x => x.Type.ToUpper() == group.Type.ToUpper())
                    .FirstOrDefault();

                if (grpDefinition != null)
                {
                    _logging.Log(Level.Debug, $"Calling FormatGroup()...", syncJob.LogFile);
                    var grpToAdd = FormatGroup(group);

                    // A null here means FormatGroup found no definition for this source, or the
                    // raw name matched an exception pattern.
                    if (grpToAdd != null)
                    {
                        syncData.Groups.Add(grpToAdd);
                    }
                    else
                    {
                        _logging.Log(Level.Debug, $"No Group Returned, Likely Group Is Exception.", syncJob.LogFile);
                    }
                }
                else
                {
                    // invalidGroups makes the no-definition message appear once per type. The
                    // match is case-sensitive, so House and HOUSE would each be logged once.
                    var invalidGroup = invalidGroups.Where(x => x.Equals(group.Type)).FirstOrDefault();

                    if (invalidGroup == null)
                    {
                        invalidGroups.Add(group.Type);
                        _logging.Log(Level.Info, $"No group definition for type: {group.Type}", syncJob.LogFile);
                    }
                }
            }
        }
        else
        {
            _logging.Log(Level.Error, $"No groups were returned from Helix/Edge API.", syncJob.LogFile);
        }
        _logging.Log(Level.Info, "Pre-Processing Groups Completed.", syncJob.LogFile);

        _logging.Log(Level.Info, "Pre-Processing Students...", syncJob.LogFile);
        if (students != null)
        {
            _logging.Log(Level.Info, "Students to process: " + $"{students.Count}", syncJob.LogFile);

            foreach(var student in students)
            {
                _logging.Log(Level.Debug, $"Student:", syncJob.LogFile);

                // Each student becomes a new User. API fields that are null leave the User's own
                // defaults in place.
                var userToAdd = new SyncData.User();
                userToAdd.UserType = SyncData.UserType.Student;

                if (student.StudentNo != null)
                {
                    // StudentNo fills SMSId here and StudentId further down.
                    userToAdd.SMSId = student.StudentNo.ToString();
                }
                _logging.Log(Level.Debug, $"  -SMS ID:             " + userToAdd.SMSId, syncJob.LogFile);

                if (student.PreferredFirstnames != null)
                {
                    userToAdd.FirstName = student.PreferredFirstnames;
                }
                _logging.Log(Level.Debug, $"  -First Name:         " + userToAdd.FirstName, syncJob.LogFile);

                if (student.PreferredSurname != null)
                {
                    userToAdd.LastName = student.PreferredSurname;
                }
                _logging.Log(Level.Debug, $"  -Last Name:          " + userToAdd.LastName, syncJob.LogFile);

                if (student.MiddleNames != null)
                {
                    userToAdd.MiddleName = student.MiddleNames;
                }
                _logging.Log(Level.Debug, $"  -Middle Name:        " + userToAdd.MiddleName, syncJob.LogFile);

                if (student.EmailAddress != null)
                {
                    userToAdd.Email = student.EmailAddress;
                }
                _logging.Log(Level.Debug, $"  -Email:              " + userToAdd.Email, syncJob.LogFile);

                if (student.MobilePhoneNumber != null)
                {
                    userToAdd.MobileNumber = student.MobilePhoneNumber;
                }
                _logging.Log(Level.Debug, $"  -Mobile Number:      " + userToAdd.MobileNumber, syncJob.LogFile);

                if (student.StartDate != null)
                {
                    userToAdd.StartDate = student.StartDate;
                }
                // Dates are logged as day/month/year; an unset date logs as an empty value.
                _logging.Log(Level.Debug, $"  -Start Date:         " + userToAdd.StartDate?.ToString("dd/MM/yyyy"), syncJob.LogFile);

                if (student.EndDate != null)
                {
                    userToAdd.LeavingDate = student.EndDate;

                    // A student is a leaver only when the end date has already passed at run time.
                    // A future end date is stored without the flag.
                    if (DateTime.Now > userToAdd.LeavingDate)
                    {
                        userToAdd.IsLeaver = true;
                    }
                }
                _logging.Log(Level.Debug, $"  -Leaving Date:       " + userToAdd.LeavingDate?.ToString("dd/MM/yyyy"), syncJob.LogFile);
                _logging.Log(Level.Debug, $"  -Is Leaver:          " + userToAdd.IsLeaver.ToString(), syncJob.LogFile);

                if (student.StudentNo != null)
                {
                    userToAdd.StudentId = student.StudentNo.ToString();
                }
                _logging.Log(Level.Debug, $"  -Student ID:         " + userToAdd.StudentId, syncJob.LogFile);

                if (student.NationalStudentNumber != null)
                {
                    userToAdd.Nsn = student.NationalStudentNumber;
                }
                _logging.Log(Level.Debug, $"  -NSN:                " + userToAdd.Nsn, syncJob.LogFile);

                if (student.LegalFirstNames != null)
                {
                    userToAdd.LegalFirstName = student.LegalFirstNames;
                }
                _logging.Log(Level.Debug, $"  -Legal First Name:   " + userToAdd.LegalFirstName, syncJob.LogFile);

                if (student.LegalSurname != null)
                {
                    userToAdd.LegalLastName = student.LegalSurname;
                }
                _logging.Log(Level.Debug, $"  -Legal Last Name:    " + userToAdd.LegalLastName, syncJob.LogFile);

                if (student.MiddleNames != null)
                {
                    // The legal middle name is taken from MiddleNames, the same field used for the
                    // preferred middle name.
                    userToAdd.LegalMiddleName = student.MiddleNames;
                }
                _logging.Log(Level.Debug, $"  -Legal Middle Name:  " + userToAdd.LegalMiddleName, syncJob.LogFile);

                if (student.YearLevel != null)
                {
                    userToAdd.YearLevel = student.YearLevel;
                }
                _logging.Log(Level.Debug, $"  -Year Level:         " + userToAdd.YearLevel, syncJob.LogFile);

                if (student.DateOfBirth != null)
                {
                    userToAdd.DateOfBirth = student.DateOfBirth;
                }
                _logging.Log(Level.Debug, $"  -DOB:                " + userToAdd.DateOfBirth?.ToString("dd/MM/yyyy"), syncJob.LogFile);

                if (student.IsBoarder != null)
                {
                    // The cast is guarded by the null check; a null IsBoarder leaves the User
                    // default.
                    userToAdd.IsBoarder = (bool)student.IsBoarder;
                }
                _logging.Log(Level.Debug, $"  -Is Boarder:         " + userToAdd.IsBoarder.ToString(), syncJob.LogFile);

                // Check username formatting
                if (_settings.CurrentValue.Students.UsernameHandler == UserObject.UsernameHandling.DataSource)
                {
                    // Format based on Helix SDS username 
                    if (student.SDSUsername != null)
                    {
                        // DataSource mode copies SDSUsername exactly as given, without
                        // lower-casing. Any handler value not covered by these three branches
                        // leaves Username unset.
                        userToAdd.Username = student.SDSUsername;
                    }
                    _logging.Log(Level.Debug, $"  -Username:           " + userToAdd.Username, syncJob.LogFile);
                }
                else if (_settings.CurrentValue.Students.UsernameHandler == UserObject.UsernameHandling.EmailDerived)
                {
                    // Format based on email prefix
                    if (!String.IsNullOrEmpty(userToAdd.Email))
                    {
                        if (userToAdd.Email.Contains('@'))
                        {
                            // The username is the text before the first @, lower-cased; for
                            // example, AB.Cd@host gives ab.cd. An address that starts with @ gives
                            // an empty username.
                            int prefixIndex = userToAdd.Email.IndexOf('@');
                            userToAdd.Username = userToAdd.Email.Substring(0, prefixIndex).ToLower();
                            _logging.Log(Level.Debug, $"  -Username:           " + userToAdd.Username, syncJob.LogFile);
                        }
                        else
                        {
                            _logging.Log(Level.Warning, "Invalid email address, cannot determine username.", syncJob.LogFile);
                        }
                    }
                    else
                    {
                        _logging.Log(Level.Warning, "Email address is empty, cannot determine username.", syncJob.LogFile);
                    }
                }
                else if (_settings.CurrentValue.Students.UsernameHandler == UserObject.UsernameHandling.Formatted)
                {
                    // Format with formatter string
                    if (!String.IsNullOrEmpty(_settings.CurrentValue.Students.UsernameFormat))
                    {
                        // FormatString receives the User after every field above is set, so the
                        // format can draw on any of them. A non-blank result is lower-cased; a
                        // blank one leaves Username unset and logs a warning.
                        string userName = _utilities.FormatString(userToAdd, _settings.CurrentValue.Students.UsernameFormat, syncJob);

                        if (!String.IsNullOrEmpty(userName))
                        {
                            userToAdd.Username = userName.ToLower();
                            _logging.Log(Level.Debug, $"  -Username:           " + userToAdd.Username, syncJob.LogFile);
                        }
                        else
                        {
                            _logging.Log(Level.Warning, "Result of Username format is blank. Please check Username Format in settings.", syncJob.LogFile);
                        }
                    }
                    else
                    {
                        _logging.Log(Level.Warning, "Cannot determine username as Username Format field is empty, please check settings.", syncJob.LogFile);
                    }

                }

                // Check for house
                if (student.Groups != null) // No house field, HSDS puts it in groups.
                {
                    // The house is the first group whose type is HOUSE in any case. A group with a
                    // null Type fails the comparison through the null-conditional and is skipped.
                    UserGroup? house = student.Groups.Where(x => x.Type?.ToUpper() == "HOUSE").FirstOrDefault();
                    if (house != null)
                    {
                        _logging.Log(Level.Debug, $"  -House:              " + house.GroupName, syncJob.LogFile);
                        userToAdd.House = house.GroupName;
                    }

                    _logging.Log(Level.Debug, $"  -Groups:             " + student.Groups.Count, syncJob.LogFile);

                    foreach (var userGroup in student.Groups)
                    {
                        _logging.Log(Level.Debug, $"    -({userGroup.GroupNo}) [{userGroup.Type}] {userGroup.GroupName}", syncJob.LogFile);
                        // Every group, the house included, is recorded by its number as text,
                        // which matches the Id that FormatGroup gives to sync groups.
                        userToAdd.Groups.Add(userGroup.GroupNo.ToString());
                    }
                }

                // Students are added even when no username could be set; the warnings above are
                // the only trace of that.
                syncData.Students.Add(userToAdd);
            }
        }
        else
        {
            _logging.Log(Level.Error, $"No students were returned from Helix/Edge API.", syncJob.LogFile);
        }
        _logging.Log(Level.Info, "Pre-Processing Students Completed.", syncJob.LogFile);

        _logging.Log(Level.Info, "Pre-Processing Staff...", syncJob.LogFile);
        if (staff != null)
        {
            _logging.Log(Level.Info, "Staff to process: " + $"{staff.Count}", syncJob.LogFile);

            foreach (var s in staff)
            {
                _logging.Log(Level.Debug, $"Staff Member:", syncJob.LogFile);
                // Staff mapping follows the student mapping. It leaves out middle names, legal
                // names, year level and boarder flag, and adds StaffCode and two extended fields.
                var userToAdd = new SyncData.User();
                userToAdd.UserType = SyncData.UserType.Staff;

                if (s.StaffNo != null)
                {
                    userToAdd.SMSId = s.StaffNo.ToString();
                }
                _logging.Log(Level.Debug, $"  -SMS ID:             " + userToAdd.SMSId, syncJob.LogFile);

                if (s.PreferredFirstnames != null)
                {
                    userToAdd.FirstName = s.PreferredFirstnames;
                }
                _logging.Log(Level.Debug, $"  -First Name:         " + userToAdd.FirstName, syncJob.LogFile);

                if (s.PreferredSurname != null)
                {
                    userToAdd.LastName = s.PreferredSurname;
                }
                _logging.Log(Level.Debug, $"  -Last Name:          " + userToAdd.LastName, syncJob.LogFile);

                // Logged with no value because staff never receive a middle name.
                _logging.Log(Level.Debug, $"  -Middle Name:        ", syncJob.LogFile); // Not Used

                if (s.EmailAddress != null)
                {
                    userToAdd.Email = s.EmailAddress;
                }
                _logging.Log(Level.Debug, $"  -Email:              " + userToAdd.Email, syncJob.LogFile);

                if (s.MobilePhoneNumber != null)
                {
                    userToAdd.MobileNumber = s.MobilePhoneNumber;
                }
                _logging.Log(Level.Debug, $"  -Mobile Number:      " + userToAdd.MobileNumber, syncJob.LogFile);

                if (s.StartDate != null)
                {
                    userToAdd.StartDate = s.StartDate;
                }
                _logging.Log(Level.Debug, $"  -Start Date:         " + userToAdd.StartDate?.ToString("dd/MM/yyyy"), syncJob.LogFile);

                if (s.EndDate != null)
                {
                    userToAdd.LeavingDate = s.EndDate;

                    // Same leaver rule as students: only an end date already past sets IsLeaver.
                    if (DateTime.Now > userToAdd.LeavingDate)
                    {
                        userToAdd.IsLeaver = true;
                    }
                }
                _logging.Log(Level.Debug, $"  -Leaving Date:       " + userToAdd.LeavingDate?.ToString("dd/MM/yyyy"), syncJob.LogFile);
                _logging.Log(Level.Debug, $"  -Is Leaver:          " + userToAdd.IsLeaver.ToString(), syncJob.LogFile);
                
                if (s.StaffCode != null)
                {
                    userToAdd.StaffCode = s.StaffCode;
                }
                _logging.Log(Level.Debug, $"  -Staff Code:         " + userToAdd.StaffCode, syncJob.LogFile);

                // Not available in Helix data...
                _logging.Log(Level.Debug, $"  -Legal First Name:   " + userToAdd.LegalFirstName, syncJob.LogFile);
                // These log the User defaults, as no staff field fills the legal names.
                _logging.Log(Level.Debug, $"  -Legal Last Name:    " + userToAdd.LegalLastName, syncJob.LogFile);
                _logging.Log(Level.Debug, $"  -Legal Middle Name:  " + userToAdd.LegalMiddleName, syncJob.LogFile);

                if (s.DateOfBirth != null)
                {
                    userToAdd.DateOfBirth = s.DateOfBirth;
                }
                _logging.Log(Level.Debug, $"  -DOB:                " + userToAdd.DateOfBirth?.ToString("dd/MM/yyyy"), syncJob.LogFile);

                // Check username formatting
                if (_settings.CurrentValue.Staff.UsernameHandler == UserObject.UsernameHandling.DataSource)
                {
                    // Format based on Helix SDS username 
                    if (s.SDSUsername != null)
                    {
                        // As with students, DataSource mode copies SDSUsername unchanged.
                        userToAdd.Username = s.SDSUsername;
                    }
                    _logging.Log(Level.Debug, $"  -Username:           " + userToAdd.Username, syncJob.LogFile);
                }
                else if (_settings.CurrentValue.Staff.UsernameHandler == UserObject.UsernameHandling.EmailDerived)
                {
                    // Format based on email prefix
                    if (!String.IsNullOrEmpty(userToAdd.Email))
                    {
                        if (userToAdd.Email.Contains('@'))
                        {
                            int prefixIndex = userToAdd.Email.IndexOf('@');
                            userToAdd.Username = userToAdd.Email.Substring(0, prefixIndex).ToLower();
                            _logging.Log(Level.Debug, $"  -Username:           " + userToAdd.Username, syncJob.LogFile);
                        }
                        else
                        {
                            _logging.Log(Level.Warning, "Invalid email address, cannot determine username.", syncJob.LogFile);
                        }
                    }
                    else
                    {
                        _logging.Log(Level.Warning, "Email address is empty, cannot determine username.", syncJob.LogFile);
                    }
                }
                else if (_settings.CurrentValue.Staff.UsernameHandler == UserObject.UsernameHandling.Formatted)
                {
                    // Format with formatter string
                    if (!String.IsNullOrEmpty(_settings.CurrentValue.Staff.UsernameFormat))
                    {
                        // Staff use their own UsernameHandler and UsernameFormat settings,
                        // separate from the student ones.
                        string userName = _utilities.FormatString(userToAdd, _settings.CurrentValue.Staff.UsernameFormat, syncJob);

                        if (!String.IsNullOrEmpty(userName))
                        {
                            userToAdd.Username = userName.ToLower();
                            _logging.Log(Level.Debug, $"  -Username:           " + userToAdd.Username, syncJob.LogFile);
                        }
                        else
                        {
                            _logging.Log(Level.Warning, "Result of Username format is blank. Please check Username Format in settings.", syncJob.LogFile);
                        }
                    }
                    else
                    {
                        _logging.Log(Level.Warning, "Cannot determine username as Username Format field is empty, please check settings.", syncJob.LogFile);
                    }

                }


                // Build Group Memberships
                if (s.Groups != null)
                {
                    // Find the house
                    var house = s.Groups
                            .Where(x => x.Type?.ToUpper() == "HOUSE")
                            .FirstOrDefault();

                    // The house rule matches the student one: first group of type HOUSE in any
                    // case.
                    if (house != null)
                    {
                        _logging.Log(Level.Debug, $"  -House:              " + house.GroupName, syncJob.LogFile);
                        userToAdd.House = house.GroupName;
                    }

                    _logging.Log(Level.Debug, $"  -Groups:             " + s.Groups.Count, syncJob.LogFile);

                    foreach (var userGroup in s.Groups)
                    {
                        _logging.Log(Level.Debug, $"    -({userGroup.GroupNo}) [{userGroup.Type}] {userGroup.GroupName}", syncJob.LogFile);
                        // Memberships are stored as group numbers, the same key that FormatGroup
                        // uses for Id.
                        userToAdd.Groups.Add(userGroup.GroupNo.ToString());
                    }
                }

                // Fun Fact: It's rather easy to add extra data..
                _logging.Log(Level.Debug, $"  -[Extended Field] Roles:        " + s.Roles, syncJob.LogFile);
                // Roles and SDSUsername are always added as extended fields, even when their
                // values are null.
                userToAdd.ExtendedFields.Add(new SyncData.FieldObject() { Field = "Roles", Value = s.Roles });

                _logging.Log(Level.Debug, $"  -[Extended Field] SDSUsername:  " + s.SDSUsername, syncJob.LogFile);
                userToAdd.ExtendedFields.Add(new SyncData.FieldObject() { Field = "SDSUsername", Value = s.SDSUsername });

                syncData.Staff.Add(userToAdd);
            }
        }
        else
        {
            _logging.Log(Level.Error, $"No staff were returned from Helix/Edge API.", syncJob.LogFile);
        }
        _logging.Log(Level.Info, "Pre-Processing Staff Completed.", syncJob.LogFile);

        _logging.Log(Level.Info, "Pre-Processing of Helix/Edge data complete.", syncJob.LogFile);

        // Save data file
        if (_settings.CurrentValue.Service.SaveDataFile)
        {
            _logging.Log(Level.Debug, "Saving Data File...");
            // The data file is written from the full SyncData before the students-and-staff check,
            // so it is saved even when the run stops there.
            syncJob.DataFile = _utilities.SaveDataFile(syncJob, syncData, _settings.CurrentValue.Service.DataFileType);
            _logging.Log(Level.Debug, "Data File: " + syncJob.DataFile);
        }

        // Clear some memory
        groups = null;

        // Process usiing Sync Processor
        if (syncData.Students.Count > 0 && syncData.Staff.Count > 0)
        {
            // Pass to sync processor for processing            
            _logging.Log(Level.Debug, "Calling ProcessDataAsync()", syncJob.LogFile);
            // Reached only when at least one student and at least one staff member were built. If
            // either list is empty, no data is sent at all.
            await _syncProcessor.ProcessDataAsync(syncData, syncJob);
            // Dropping the reference after processing lets the built data be reclaimed while this
            // service lives on.
            syncData = null;
        }
        else
        {
            _logging.Log(Level.Info, "No Students or Staff to process.", syncJob.LogFile);
            // With nothing to process, the job is taken off the monitor here.
            _syncJobMonitor.RemoveJob(syncJob.JobCode);
        }
    }

    /// <summary>
    /// Builds a sync group from a Helix/Edge group using the matching group definition.
    /// Returns null when no definition matches or the group name matches an exception.
    /// </summary>
    /// <param name="group"></param>
    /// <returns></returns>
    public SyncData.Group FormatGroup(Data.HelixData.Group group)
    {
        // Check if group.Type is defined.
        GroupObject groupDefinition = new GroupObject();

        // The lookup ignores case and also requires the definition's SMS to match this source. The
        // caller's check does not test SMS, so a type configured only for another source passes
        // there but gets null here.
        var groupSetting = _settings.CurrentValue.Groups?
                .Find(x => x.Type.ToLower() == group.Type.ToLower()
                    && x.SMS == SMS.HELIX);

        if (groupSetting != null)
        {
            groupDefinition = groupSetting;
        }
        else
        {
            return null;
        }

        var groupToAdd = new SyncData.Group();
        // Id is the group number as text, the same form used in user group memberships.
        groupToAdd.Id = group.GroupNo.ToString();
        // Type is stored lower-cased whatever case the API sent.
        groupToAdd.Type = group.Type.ToLower();

        // The raw, uncleaned name is kept for the exception checks below.
        var formatUsingName = group.GroupName;

        // Format the name (remove invalid characters, double spaces, etc)
        string groupName, pattern = "[\"[:;.|=+*?<>/\\\\,]";
        // The character class removes double quotes, opening square brackets, colons, semicolons,
        // dots, pipes, equals signs, plus signs, asterisks, question marks, angle brackets,
        // slashes, backslashes and commas. Example: ' 10A / Maths. ' trims to '10A / Maths.',
        // losing / and . gives '10A  Maths', and the space passes leave '10A Maths'.
        Regex regex = new Regex(pattern);

        string cleanName = regex.Replace(formatUsingName.Trim(), string.Empty);
        // Each replacement runs only once, so long runs of spaces can survive. Five spaces become
        // three after the triple pass and two after the double pass.
        cleanName = cleanName.Replace("   ", " "); // Replace triple spaces
        cleanName = cleanName.Replace("  ", " "); // Replace double spaces

        groupName = cleanName;

        // Check for exceptions
        if (groupDefinition.ProcessStaff || groupDefinition.ProcessStudents)
        {
            if (groupDefinition.ProcessExceptions && groupDefinition.Exceptions.Count() > 0)
            {
                foreach (var exception in groupDefinition.Exceptions)
                {
                    // Every * is removed from the search text. A * at both ends means contains, a
                    // leading one means ends-with, a trailing one means starts-with, and none
                    // means an exact match. All tests ignore case and run on the raw name.
                    // Example: *Sport* drops 'Year 9 Sport'. A lone * leaves an empty search text,
                    // which Contains always matches, so every group of that type is dropped.
                    string searchString = exception.Replace("*", string.Empty);

                    if (exception.StartsWith("*") && exception.EndsWith("*"))
                    {
                        if (formatUsingName.Contains(searchString, StringComparison.OrdinalIgnoreCase))
                        {
                            return null;
                        }
                    }
                    else if (exception.StartsWith("*"))
                    {
                        if (formatUsingName.EndsWith(searchString, StringComparison.OrdinalIgnoreCase))
                        {
                            return null;
                        }
                    }
                    else if (exception.EndsWith("*"))
                    {
                        if (formatUsingName.StartsWith(searchString, StringComparison.OrdinalIgnoreCase))
                        {
                            return null;
                        }
                    }
                    else
                    {
                        if (formatUsingName.Equals(searchString, StringComparison.OrdinalIgnoreCase))
                        {
                            return null;
                        }
                    }
                }
            }
        }

        // Name keeps the cleaned text, and FormattedName fills the definition's template with it.
        // Example: template 'Class {groupname}' with '10A Maths' gives 'Class 10A Maths'.
        // CapitaliseName then makes it 'CLASS 10A MATHS', and HyphenateName makes it
        // 'CLASS-10A-MATHS'.
        groupToAdd.Name = cleanName;
        groupToAdd.FormattedName = groupDefinition.Name.Replace("{groupname}", groupName);

        if (groupDefinition.CapitaliseName)
        {
            groupToAdd.FormattedName = groupToAdd.FormattedName.ToUpper();
        }

        if (groupDefinition.HyphenateName)
        {
            groupToAdd.FormattedName = groupToAdd.FormattedName.Replace(" ", "-");
        }

        // After hyphenation no plain spaces remain, so this step then removes only other
        // whitespace such as tabs. Without hyphenation it removes spaces too.
        if (groupDefinition.RemoveWhitespace)
        {
            groupToAdd.FormattedName = string.Concat(groupToAdd.FormattedName.Where(c => !char.IsWhiteSpace(c)));
        }

        // Trim to 63 chars if it's still longer.        
        if (groupToAdd.FormattedName.Length > 63)
        {
            // The 63-character cap comes after all transforms, so a 70-character result keeps its
            // first 63 characters.
            groupToAdd.FormattedName = groupToAdd.FormattedName.Substring(0, 63);
        }

        // Description may be absent from the definition, in which case it stays null. Its template
        // can use both the cleaned name and the formatted name.
        groupToAdd.Description = groupDefinition.Description?.Replace("{groupname}", groupName).Replace("{groupname-formatted}", groupToAdd.FormattedName);
        // Unlike Description, the Email template must be set. The result is lower-cased and
        // stripped of all whitespace; for example, '{groupname}@host' with '10A Maths' gives
        // 10amaths@host.
        var email = groupDefinition.Email.Replace("{groupname}", groupName).Replace("{groupname-formatted}", groupToAdd.FormattedName);
        email = email.ToLower();
        email = string.Concat(email.Where(c => !char.IsWhiteSpace(c)));
        groupToAdd.Email = email;

        return groupToAdd;
    }


    /// <summary>
    /// Standard dispose pattern; the lazily created HttpClient is the only resource released.
    /// </summary>
    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    protected virtual void Dispose(bool disposing)
    {
        if (!_disposed)
        {
            if (disposing)
            {
                // _client is still null if no request was ever made.
                _client?.Dispose();
            }
            _disposed = true;
        }
    }

    /// <summary>
    /// JSON shape of the token response. GetToken reads only AccessToken and ExpiresIn from it.
    /// </summary>
    private class Token
    {
        [System.Text.Json.Serialization.JsonPropertyName("access_token")]
        public string AccessToken { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("token_type")]
        public string TokenType { get; set; }

        /// <summary>
        /// Seconds until expiry, nullable so that a missing field can be detected and logged.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("expires_in")]
        public double? ExpiresIn { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("schoolno")]
        public string SchoolNo { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("scope")]
        public string Scope { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName(".issued")]
        public string Issued { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName(".expires")]
        public string Expires { get; set; }
    }
}
