/*
 * Runs a full roster sync from the Wonde API and hands the result to the sync processor.
 * RunSyncAsync checks the licence, stores the chosen school code in _wondeId, confirms the school,
 * then calls each fetch method in turn. Each fetch resets the shared HttpClient's default headers
 * and gathers every page of one endpoint into one list, or returns null if any request fails. The
 * students, staff, groups and classes are then mapped into one SyncData object, and FormatGroup
 * names and filters groups using per-type settings. Class ids get a "cls" prefix both on the
 * groups and on each user's memberships, so the two sides match.
 */
using System.Diagnostics;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using Microsoft.Extensions.Options;

using torveDex.Data;

using User = torveDex.Data.SyncData.User;
using torveDex.Entities;
using WondeData = torveDex.Data.WondeData;
using System.Text.RegularExpressions;

namespace torveDex.Services
{
    /// <summary>
    /// Pulls school, student, pre-admission, staff, group and class records from the Wonde API and
    /// checks the school against the licence. It turns the records into SyncData users and groups,
    /// then passes them to the sync processor. The per-request methods read _wondeId, which
    /// RunSyncAsync sets, so they need RunSyncAsync to have chosen a school first.
    /// </summary>
    public class WondeApiService : IWondeApiService
    {
        /// <summary>
        /// Settings are read through CurrentValue at each use. Group definitions, username modes
        /// and data-file options therefore reflect the settings at the moment each line runs. Only
        /// the host chosen in the constructor stays fixed for the life of the instance.
        /// </summary>
        private IOptionsMonitor<Settings> _settings;
        private ISettingsService _settingsService;
        private ISyncLoggingService _logging;
        private ISyncProcessor _syncProcessor;
        private ISyncJobMonitor _syncJobMonitor;
        /// <summary>
        /// Provides the bearer token for every request, the school code that takes precedence when
        /// choosing _wondeId, and the school name and number compared with the fetched school.
        /// RunSyncAsync calls LicenceCheck on it before reading its IsLicenced and inGracePeriod
        /// flags.
        /// </summary>
        private AppLicence _licence;
        private Utilities _utilities;
        /// <summary>
        /// The client is injected, not created here. The constructor sets its BaseAddress once, and
        /// UpdateHeaders replaces its default headers before each fetch, so every request this
        /// class sends carries the current token and user agent.
        /// </summary>
        private readonly HttpClient client;
        /// <summary>
        /// Stays empty until RunSyncAsync picks a school code. Every request URL embeds this value,
        /// so the fetch methods depend on RunSyncAsync having set it first. The field keeps its
        /// value between runs on the same instance.
        /// </summary>
        private string _wondeId = string.Empty;

        public WondeApiService(IOptionsMonitor<Settings> settings,
            ISettingsService settingsService,
            ISyncLoggingService logging,
            Utilities utilities,
            ISyncProcessor syncProcessor,
            AppLicence appLicence,
            ISyncJobMonitor syncJobMonitor,
            HttpClient httpClient)
        {
            // The constructor only stores its dependencies and sets the host below. No request is
            // made until one of the fetch methods runs.
            _settings = settings;
            _settingsService = settingsService;
            _logging = logging;
            _utilities = utilities;
            _syncProcessor = syncProcessor;
            _licence = appLicence;
            _syncJobMonitor = syncJobMonitor;
            client = httpClient;

            // The NZ (default) and AUS locales both use the Asia-Pacific regional host; every other
            // locale uses the global host. The base address is set once here, so a locale change
            // in settings only takes effect when a new instance is created.
            if (_settings.CurrentValue.Service.Wonde.Locale == Settings.Locale.NZ || _settings.CurrentValue.Service.Wonde.Locale == Settings.Locale.AUS)
            {
                client.BaseAddress = new Uri("https://api-ap-southeast-2.wonde.com");
            }
            else
            {
                client.BaseAddress = new Uri("https://api.wonde.com");
            }

        }

        /// <summary>
        ///  Update Headers Used for HttpClient call to Wonde.
        /// </summary>
        /// <param name="syncJob"></param>
        private void UpdateHeaders(SyncJob syncJob)
        {
            // This method is called at the start of every fetch, just before the headers are
            // written to the debug log. The log therefore shows exactly the headers the following
            // requests will send.
            _logging.Log(Level.Debug, $"UpdateHeaders() called", syncJob.LogFile);

            // A missing key is only logged as a warning. The Authorization header below is still
            // added with nothing after "Bearer ", and the request is sent as usual.
            if (string.IsNullOrEmpty(_licence.ApiKey))
            {
                _logging.Log(Level.Warning, $"Wonde API Token is missing!", syncJob.LogFile);
            }

            var authHeader = $"Bearer {_licence.ApiKey}";
            var appVer = GetType().Assembly.GetName().Version.ToString(3);
            var userAgent = $"solvoRia/{appVer}";

            // Clear runs first because Add appends to any existing values. Without it, each fetch
            // in a sync would add another Authorization and User-Agent value to the same shared
            // client.
            client.DefaultRequestHeaders.Clear();
            client.DefaultRequestHeaders.Add("Authorization", authHeader);
            client.DefaultRequestHeaders.Add("User-Agent", userAgent);
        }

        /// <summary>
        ///  Get school details from Wonde.
        /// </summary>
        /// <param name="syncJob"></param>
        /// <returns></returns>
        public async Task<WondeData.School?> GetSchool(SyncJob syncJob)
        {
            // This is a single request with no paging, for the school held in _wondeId.
            // RunSyncAsync uses the returned school, or null, to decide whether the licence covers
            // this school before it fetches any roster data.
            var url = $"/v1.0/schools/{_wondeId}";

            _logging.Log(Level.Debug, $"Calling Wonde API to get School", syncJob.LogFile);
            _logging.Log(Level.Debug, $"URL: {client.BaseAddress}{url}", syncJob.LogFile);

            UpdateHeaders(syncJob);
            foreach (var header in client.DefaultRequestHeaders)
            {
                // The Authorization value is replaced with asterisks so the bearer token is not
                // written to the log. Every other header shows only its first value.
                _logging.Log(Level.Debug, $"header: {header.Key} : {(header.Key == "Authorization" ? "********" : header.Value.FirstOrDefault())}", syncJob.LogFile);
            }

            try
            {
                var result = new WondeData.School();
                // The using declaration disposes the response when the try block is left, whether
                // by return or by exception.
                using var response = await client.GetAsync(url);

                if (response.IsSuccessStatusCode)
                {
                    _logging.Log(Level.Debug, $"Successful response", syncJob.LogFile);

                    var responseContent = await response.Content.ReadAsStringAsync();
                    _logging.Log(Level.Debug, $"Deserializing response...", syncJob.LogFile);
                    var options = new JsonSerializerOptions();
                    // The options are built for each response and include WondeDateTimeConverter.
                    // The error branch below parses WondeError with default options instead.
                    options.Converters.Add(new WondeDateTimeConverter());

                    // Deserialize can return null if the body is a JSON null, so this method can
                    // return null even after a success status.
                    result = JsonSerializer.Deserialize<WondeData.School>(responseContent, options);
                }
                else
                { // if API call fails, log status code and reason.
                    _logging.Log(Level.Error, $"Response Code:           {response.StatusCode}", syncJob.LogFile);
                    _logging.Log(Level.Error, $"Response Message:        {response.ReasonPhrase}", syncJob.LogFile);

                    // The error body is parsed as WondeError. Error and Error_Description are
                    // logged only when at least one of them is present. Whatever the body
                    // contains, this branch returns null.
                    var wondeError = JsonSerializer.Deserialize<WondeError>(await response.Content.ReadAsStringAsync());
                    if ((wondeError.Error is not null) || (wondeError.Error_Description is not null))
                    {
                        _logging.Log(Level.Error, $"Wonde Error:             {wondeError.Error}", syncJob.LogFile);
                        _logging.Log(Level.Error, $"Wonde Error Description: {wondeError.Error_Description}", syncJob.LogFile);
                    }
                    return null;
                }
                
                _logging.Log(Level.Debug, $"Returning data to requesting function", syncJob.LogFile);
                return result;
            }
            catch (Exception ex)
            {
                // Any exception is logged with its message and any inner exception's message, then
                // turned into a null result instead of being thrown. This covers network failures,
                // timeouts and malformed JSON. Callers cannot tell this case apart from an error
                // status.
                _logging.Log(Level.Error, $"Exception occurred while calling API: {ex.Message}", syncJob.LogFile);
                if (ex.InnerException is not null)
                {
                    _logging.Log(Level.Error, $"Inner Exception: {ex.InnerException.Message}", syncJob.LogFile);
                }
                return null;
            }
        }

        /// <summary>
        ///  Get student details from Wonde.
        /// </summary>
        /// <param name="syncJob"></param>
        /// <returns></returns>
        public async Task<WondeData.Students?> GetStudents(SyncJob syncJob)
        {
            // The include list embeds related records in each student: extended details,
            // identifiers, education details, groups, classes, contact details, year and house.
            // RunSyncAsync reads these nested Data objects directly. If an include is removed, the
            // fields mapped from it stay at their User defaults.
            var url = $"/v1.0/schools/{_wondeId}/students?per_page=100&include=extended_details,identifiers,education_details,groups,classes,contact_details,year,house";
            // This accumulates students across all pages. It starts with an empty list, so a
            // school with no students returns an empty but non-null result, and page contents can
            // be appended without null checks.
            var pagedresult = new WondeData.Students
            {
                Data = new List<WondeData.StudentObject>(),
            };

            _logging.Log(Level.Debug, $"Calling Wonde API to get Students", syncJob.LogFile);
            _logging.Log(Level.Debug, $"URL: {client.BaseAddress}{url}", syncJob.LogFile);


            UpdateHeaders(syncJob);
            foreach (var header in client.DefaultRequestHeaders)
            {
                _logging.Log(Level.Debug, $"header: {header.Key} : {(header.Key == "Authorization" ? "********" : header.Value.FirstOrDefault())}", syncJob.LogFile);
            }

            try
            {
                // Pages start at 1. The first request uses the bare URL, and later requests append
                // a page parameter to the existing query. With 230 students at 100 per page, the
                // loop sends the bare URL, then page=2, then page=3, and stops when page 3 reports
                // no more pages.
                var page = 1;
                var morepages = true;

                while (morepages)
                {
                    string pageUrl;
                    if (page > 1)
                    {
                        pageUrl = url + "&page=" + page.ToString();
                    }
                    else
                    {
                        pageUrl = url;
                    }
                    _logging.Log(Level.Debug, $"Paged URL: {client.BaseAddress}{pageUrl}", syncJob.LogFile);

                    var result = new WondeData.Students();
                    // Because the using declaration is inside the loop, each page's response is
                    // disposed at the end of its iteration, before the next page is requested.
                    using var response = await client.GetAsync(pageUrl);

                    if (response.IsSuccessStatusCode)
                    {                        
                        _logging.Log(Level.Debug, $"Successful response", syncJob.LogFile);

                        var responseContent = await response.Content.ReadAsStringAsync();
                        _logging.Log(Level.Debug, $"Deserializing response...", syncJob.LogFile);
                        var options = new JsonSerializerOptions();
                        options.Converters.Add(new WondeDateTimeConverter());

                        result = JsonSerializer.Deserialize<WondeData.Students>(responseContent, options);
                        if (result is not null)
                        {
                            if (result.Data is not null)
                            {
                                // Each page's items are appended in the order received, so the
                                // combined list keeps the API's order across pages.
                                foreach (var res in result.Data)
                                {
                                    pagedresult.Data.Add(res);
                                }
                            }

                        }
                        // A page without meta is the last page.
                        morepages = false;
                        if (result?.Meta is not null)
                        {
                            // The More flag alone decides whether another request is made. The
                            // page number only advances when the loop will run again, so page
                            // always names the page being requested.
                            morepages = result.Meta.pagination.More.Value;
                            if (morepages)
                            {
                                page++;
                            }
                        }

                    }
                    else
                    { // if API call fails, log status code and reason.
                        _logging.Log(Level.Error, $"Response Code:           {response.StatusCode}", syncJob.LogFile);
                        _logging.Log(Level.Error, $"Response Message:        {response.ReasonPhrase}", syncJob.LogFile);

                        var wondeError = JsonSerializer.Deserialize<WondeError>(await response.Content.ReadAsStringAsync());
                        if ((wondeError.Error is not null) || (wondeError.Error_Description is not null))
                        {
                            _logging.Log(Level.Error, $"Wonde Error:             {wondeError.Error}", syncJob.LogFile);
                            _logging.Log(Level.Error, $"Wonde Error Description: {wondeError.Error_Description}", syncJob.LogFile);
                        }
                        // A failed page abandons the whole fetch. Students gathered from earlier
                        // pages are discarded and null is returned, so callers get either every
                        // page or nothing.
                        return null;
                    }
                }
                _logging.Log(Level.Debug, $"Returning data to requesting function", syncJob.LogFile);
                return pagedresult;
            }
            catch (Exception ex)
            {
                _logging.Log(Level.Error, $"Exception occurred while calling API: {ex.Message}", syncJob.LogFile);
                if (ex.InnerException is not null)
                {
                    _logging.Log(Level.Error, $"Inner Exception: {ex.InnerException.Message}", syncJob.LogFile);
                }
                return null;
            }
        }

        /// <summary>
        ///  Get pre-admission student details from Wonde.
        /// </summary>
        /// <param name="syncJob"></param>
        /// <returns></returns>
        public async Task<WondeData.Students?> GetPreAdmissionStudents(SyncJob syncJob)
        {
            // This uses the same paging scheme as GetStudents, but against the pre-admission
            // endpoint with 50 per page and a shorter include list. Only education details, groups
            // and contact details are embedded. Identifiers, classes, year, house and extended
            // details stay null on these records, and RunSyncAsync leaves the matching User fields
            // at their defaults.
            var url = $"/v1.0/schools/{_wondeId}/students-pre-admission?per_page=50&include=education_details,groups,contact_details";
            // The result uses the same Students wrapper and StudentObject items as GetStudents.
            // This lets RunSyncAsync append these records directly to the main student list.
            var pagedresult = new WondeData.Students
            {
                Data = new List<WondeData.StudentObject>(),
            };

            _logging.Log(Level.Debug, $"Calling Wonde API to get Pre-Admission Students", syncJob.LogFile);
            _logging.Log(Level.Debug, $"URL: {client.BaseAddress}{url}", syncJob.LogFile);


            UpdateHeaders(syncJob);
            foreach (var header in client.DefaultRequestHeaders)
            {
                _logging.Log(Level.Debug, $"header: {header.Key} : {(header.Key == "Authorization" ? "********" : header.Value.FirstOrDefault())}", syncJob.LogFile);
            }

            try
            {
                // With 50 per page, 120 pre-admission records take three requests: the bare URL,
                // then page=2, then page=3.
                var page = 1;
                var morepages = true;

                while (morepages)
                {
                    string pageUrl;
                    if (page > 1)
                    {
                        pageUrl = url + "&page=" + page.ToString();
                    }
                    else
                    {
                        pageUrl = url;
                    }
                    _logging.Log(Level.Debug, $"Paged URL: {client.BaseAddress}{pageUrl}", syncJob.LogFile);

                    var result = new WondeData.Students();
                    using var response = await client.GetAsync(pageUrl);

                    if (response.IsSuccessStatusCode)
                    {                        
                        _logging.Log(Level.Debug, $"Successful response", syncJob.LogFile);

                        var responseContent = await response.Content.ReadAsStringAsync();
                        _logging.Log(Level.Debug, $"Deserializing response...", syncJob.LogFile);
                        var options = new JsonSerializerOptions();
                        options.Converters.Add(new WondeDateTimeConverter());

                        result = JsonSerializer.Deserialize<WondeData.Students>(responseContent, options);
                        if (result is not null)
                        {
                            if (result.Data is not null)
                            {
                                foreach (var res in result.Data)
                                {
                                    pagedresult.Data.Add(res);
                                }
                            }

                        }
                        // A page without meta is the last page.
                        morepages = false;
                        if (result?.Meta is not null)
                        {
                            morepages = result.Meta.pagination.More.Value;
                            if (morepages)
                            {
                                page++;
                            }
                        }
                    }
                    else
                    { // if API call fails, log status code and reason.
                        _logging.Log(Level.Error, $"Response Code:           {response.StatusCode}", syncJob.LogFile);
                        _logging.Log(Level.Error, $"Response Message:        {response.ReasonPhrase}", syncJob.LogFile);

                        var wondeError = JsonSerializer.Deserialize<WondeError>(await response.Content.ReadAsStringAsync());
                        if ((wondeError.Error is not null) || (wondeError.Error_Description is not null))
                        {
                            _logging.Log(Level.Error, $"Wonde Error:             {wondeError.Error}", syncJob.LogFile);
                            _logging.Log(Level.Error, $"Wonde Error Description: {wondeError.Error_Description}", syncJob.LogFile);
                        }
                        // Like the other fetches, any failed page returns null. RunSyncAsync then
                        // skips the merge and keeps only the main student list.
                        return null;
                    }
                }
                _logging.Log(Level.Debug, $"Returning data to requesting function", syncJob.LogFile);
                return pagedresult;
            }
            catch (Exception ex)
            {
                _logging.Log(Level.Error, $"Exception occurred while calling API: {ex.Message}", syncJob.LogFile);
                if (ex.InnerException is not null)
                {
                    _logging.Log(Level.Error, $"Inner Exception: {ex.InnerException.Message}", syncJob.LogFile);
                }
                return null;
            }
        }

        /// <summary>
        ///  Get staff details from Wonde.
        /// </summary>
        /// <param name="syncJob"></param>
        /// <returns></returns>
        public async Task<WondeData.Staff?> GetStaff(SyncJob syncJob)
        {
            // The employees endpoint embeds identifiers, employment details, groups, classes and
            // contact details. RunSyncAsync takes staff start and end dates from the employment
            // details. Because no house include is requested, it takes a staff member's house from
            // a group of type HOUSE.
            var url = $"/v1.0/schools/{_wondeId}/employees?per_page=100&include=identifiers,employment_details,groups,classes,contact_details";
            // This accumulates staff across pages. It starts with an empty list, so an empty
            // school yields an empty result rather than null.
            var pagedresult = new WondeData.Staff
            {
                Data = new List<WondeData.EmployeeObject>(),
            };

            _logging.Log(Level.Debug, $"Calling Wonde API to get Employees", syncJob.LogFile);
            _logging.Log(Level.Debug, $"URL: {client.BaseAddress}{url}", syncJob.LogFile);


            UpdateHeaders(syncJob);
            foreach (var header in client.DefaultRequestHeaders)
            {
                _logging.Log(Level.Debug, $"header: {header.Key} : {(header.Key == "Authorization" ? "********" : header.Value.FirstOrDefault())}", syncJob.LogFile);
            }

            try
            {
                // Paging follows the same rule as the student fetches: 100 per page, with the page
                // parameter added from the second request on.
                var page = 1;
                var morepages = true;

                while (morepages)
                {
                    string pageUrl;
                    if (page > 1)
                    {
                        pageUrl = url + "&page=" + page.ToString();
                    }
                    else
                    {
                        pageUrl = url;
                    }
                    _logging.Log(Level.Debug, $"Paged URL: {client.BaseAddress}{pageUrl}", syncJob.LogFile);

                    var result = new WondeData.Staff();
                    using var response = await client.GetAsync(pageUrl);

                    if (response.IsSuccessStatusCode)
                    {                        
                        _logging.Log(Level.Debug, $"Successful response", syncJob.LogFile);

                        var responseContent = await response.Content.ReadAsStringAsync();
                        _logging.Log(Level.Debug, $"Deserializing response...", syncJob.LogFile);
                        var options = new JsonSerializerOptions();
                        options.Converters.Add(new WondeDateTimeConverter());

                        result = JsonSerializer.Deserialize<WondeData.Staff>(responseContent, options);
                        if (result is not null)
                        {
                            if (result.Data is not null)
                            {
                                foreach (var res in result.Data)
                                {
                                    pagedresult.Data.Add(res);
                                }
                            }

                        }
                        // A page without meta is the last page.
                        morepages = false;
                        // The stop rule is the same as in the student loops, written as nested
                        // checks. A page with no Meta ends paging after its items have been kept.
                        if (result is not null)
                        {
                            if (result.Meta is not null)
                            {
                                morepages = result.Meta.pagination.More.Value;
                                if (morepages)
                                {
                                    page++;
                                }
                            }
                        }
                    }
                    else
                    { // if API call fails, log status code and reason.
                        _logging.Log(Level.Error, $"Response Code:           {response.StatusCode}", syncJob.LogFile);
                        _logging.Log(Level.Error, $"Response Message:        {response.ReasonPhrase}", syncJob.LogFile);

                        var wondeError = JsonSerializer.Deserialize<WondeError>(await response.Content.ReadAsStringAsync());
                        if ((wondeError.Error is not null) || (wondeError.Error_Description is not null))
                        {
                            _logging.Log(Level.Error, $"Wonde Error:             {wondeError.Error}", syncJob.LogFile);
                            _logging.Log(Level.Error, $"Wonde Error Description: {wondeError.Error_Description}", syncJob.LogFile);
                        }
                        // Returning null here discards staff already collected from earlier pages.
                        // RunSyncAsync then logs that no staff were returned, and the sync stops
                        // before processing because it needs at least one staff member.
                        return null;
                    }
                }
                _logging.Log(Level.Debug, $"Returning data to requesting function", syncJob.LogFile);
                return pagedresult;
            }
            catch (Exception ex)
            {
                _logging.Log(Level.Error, $"Exception occurred while calling API: {ex.Message}", syncJob.LogFile);
                if (ex.InnerException is not null)
                {
                    _logging.Log(Level.Error, $"Inner Exception: {ex.InnerException.Message}", syncJob.LogFile);
                }
                return null;
            }
        }

        /// <summary>
        ///  Get group details from Wonde.
        /// </summary>
        /// <param name="syncJob"></param>
        /// <returns></returns>
        public async Task<WondeData.Groups?> GetGroups(SyncJob syncJob)
        {
            // Groups are requested without includes. Each group's Type is what selects the
            // matching group definition in settings, both during pre-processing and inside
            // FormatGroup.
            var url = $"/v1.0/schools/{_wondeId}/groups?per_page=100";
            // This accumulates groups across pages. It starts with an empty list, so RunSyncAsync
            // sees a non-null Data list whenever the fetch succeeds.
            var pagedresult = new WondeData.Groups
            {
                Data = new List<WondeData.GroupObject>(),
            };

            _logging.Log(Level.Debug, $"Calling Wonde API to get Groups", syncJob.LogFile);
            _logging.Log(Level.Debug, $"URL: {client.BaseAddress}{url}", syncJob.LogFile);


            UpdateHeaders(syncJob);
            foreach (var header in client.DefaultRequestHeaders)
            {
                _logging.Log(Level.Debug, $"header: {header.Key} : {(header.Key == "Authorization" ? "********" : header.Value.FirstOrDefault())}", syncJob.LogFile);
            }

            try
            {
                var page = 1;
                var morepages = true;

                while (morepages)
                {
                    string pageUrl;
                    if (page > 1)
                    {
                        pageUrl = url + "&page=" + page.ToString();
                    }
                    else
                    {
                        pageUrl = url;
                    }
                    _logging.Log(Level.Debug, $"Paged URL: {client.BaseAddress}{pageUrl}", syncJob.LogFile);

                    var result = new WondeData.Groups();
                    using var response = await client.GetAsync(pageUrl);

                    if (response.IsSuccessStatusCode)
                    {                        
                        _logging.Log(Level.Debug, $"Successful response", syncJob.LogFile);

                        var responseContent = await response.Content.ReadAsStringAsync();
                        _logging.Log(Level.Debug, $"Deserializing response...", syncJob.LogFile);
                        var options = new JsonSerializerOptions();
                        options.Converters.Add(new WondeDateTimeConverter());

                        result = JsonSerializer.Deserialize<WondeData.Groups>(responseContent, options);
                        if (result is not null)
                        {
                            if (result.Data is not null)
                            {
                                foreach (var res in result.Data)
                                {
                                    pagedresult.Data.Add(res);
                                }
                            }

                        }
                        // A page without meta is the last page.
                        morepages = false;
                        // A missing Meta on any page ends paging after that page's groups have
                        // been added.
                        if (result is not null)
                        {
                            if (result.Meta is not null)
                            { 
                                 morepages = result.Meta.pagination.More.Value;
                                if (morepages)
                                {
                                    page++;
                                }
                            }
                        }
                    }
                    else
                    { // if API call fails, log status code and reason.
                        _logging.Log(Level.Error, $"Response Code:           {response.StatusCode}", syncJob.LogFile);
                        _logging.Log(Level.Error, $"Response Message:        {response.ReasonPhrase}", syncJob.LogFile);

                        var wondeError = JsonSerializer.Deserialize<WondeError>(await response.Content.ReadAsStringAsync());
                        if ((wondeError.Error is not null) || (wondeError.Error_Description is not null))
                        {
                            _logging.Log(Level.Error, $"Wonde Error:             {wondeError.Error}", syncJob.LogFile);
                            _logging.Log(Level.Error, $"Wonde Error Description: {wondeError.Error_Description}", syncJob.LogFile);
                        }
                        // A failed page returns null. RunSyncAsync then adds no groups at all, but
                        // users still record their group ids as memberships.
                        return null;
                    }
                }
                _logging.Log(Level.Debug, $"Returning data to requesting function", syncJob.LogFile);
                return pagedresult;
            }
            catch (Exception ex)
            {
                _logging.Log(Level.Error, $"Exception occurred while calling API: {ex.Message}", syncJob.LogFile);
                if (ex.InnerException is not null)
                {
                    _logging.Log(Level.Error, $"Inner Exception: {ex.InnerException.Message}", syncJob.LogFile);
                }
                return null;
            }
        }

        /// <summary>
        ///  Get class details from Wonde.
        /// </summary>
        /// <param name="syncJob"></param>
        /// <returns></returns>
        public async Task<WondeData.Classes?> GetClasses(SyncJob syncJob)
        {
            // Classes come from their own endpoint and have no Type. All of them are handled by
            // the single group definition whose Type is CLASS, and FormatGroup gives each one an
            // id with a "cls" prefix.
            var url = $"/v1.0/schools/{_wondeId}/classes?per_page=100";
            // This accumulates classes across pages, starting from an empty list so a successful
            // fetch never returns a null Data.
            var pagedresult = new WondeData.Classes
            {
                Data = new List<WondeData.ClassObject>(),
            };

            _logging.Log(Level.Debug, $"Calling Wonde API to get Classes", syncJob.LogFile);
            _logging.Log(Level.Debug, $"URL: {client.BaseAddress}{url}", syncJob.LogFile);


            UpdateHeaders(syncJob);
            foreach (var header in client.DefaultRequestHeaders)
            {
                _logging.Log(Level.Debug, $"header: {header.Key} : {(header.Key == "Authorization" ? "********" : header.Value.FirstOrDefault())}", syncJob.LogFile);
            }

            try
            {
                var page = 1;
                var morepages = true;

                while (morepages)
                {
                    string pageUrl;
                    if (page > 1)
                    {
                        pageUrl = url + "&page=" + page.ToString();
                    }
                    else
                    {
                        pageUrl = url;
                    }
                    _logging.Log(Level.Debug, $"Paged URL: {client.BaseAddress}{pageUrl}", syncJob.LogFile);

                    var result = new WondeData.Classes();
                    using var response = await client.GetAsync(pageUrl);

                    if (response.IsSuccessStatusCode)
                    {                        
                        _logging.Log(Level.Debug, $"Successful response", syncJob.LogFile);

                        var responseContent = await response.Content.ReadAsStringAsync();
                        _logging.Log(Level.Debug, $"Deserializing response...", syncJob.LogFile);
                        var options = new JsonSerializerOptions();
                        options.Converters.Add(new WondeDateTimeConverter());

                        result = JsonSerializer.Deserialize<WondeData.Classes>(responseContent, options);
                        if (result is not null)
                        {
                            if (result.Data is not null)
                            {
                                foreach (var res in result.Data)
                                {
                                    pagedresult.Data.Add(res);
                                }
                            }

                        }
                        // A page without meta is the last page.
                        morepages = false;
                        // The stop rule matches the other fetches: a page with no Meta, or one
                        // reporting no more pages, ends the loop.
                        if (result is not null)
                        {
                            if (result.Meta is not null)
                            {
                                morepages = result.Meta.pagination.More.Value;
                                if (morepages)
                                {
                                    page++;
                                }
                            }
                        }
                    }
                    else
                    { // if API call fails, log status code and reason.
                        _logging.Log(Level.Error, $"Response Code:           {response.StatusCode}", syncJob.LogFile);
                        _logging.Log(Level.Error, $"Response Message:        {response.ReasonPhrase}", syncJob.LogFile);

                        var wondeError = JsonSerializer.Deserialize<WondeError>(await response.Content.ReadAsStringAsync());
                        if ((wondeError.Error is not null) || (wondeError.Error_Description is not null))
                        {
                            _logging.Log(Level.Error, $"Wonde Error:             {wondeError.Error}", syncJob.LogFile);
                            _logging.Log(Level.Error, $"Wonde Error Description: {wondeError.Error_Description}", syncJob.LogFile);
                        }
                        // A failed page returns null, and RunSyncAsync then logs that no classes
                        // were returned.
                        return null;
                    }
                }
                _logging.Log(Level.Debug, $"Returning data to requesting function", syncJob.LogFile);
                return pagedresult;
            }
            catch (Exception ex)
            {
                _logging.Log(Level.Error, $"Exception occurred while calling API: {ex.Message}", syncJob.LogFile);
                if (ex.InnerException is not null)
                {
                    _logging.Log(Level.Error, $"Inner Exception: {ex.InnerException.Message}", syncJob.LogFile);
                }
                return null;
            }
        }

        /// <summary>
        ///  Run the Wonde Sync.
        /// </summary>
        /// <returns></returns>
        public async Task RunSyncAsync()
        {
            _logging.Log(Level.Info, $"Creating Sync Job...");
            // The job code and log file are created before any check. Even a sync refused for
            // licensing leaves its reason in that job's log file as well as in the general log.
            var syncJob = _utilities.GenerateSyncJob("FULL");
            _logging.Log(Level.Info, $"Job Code: {syncJob.JobCode}");
            _logging.Log(Level.Info, $"Log File: {syncJob.LogFile}");

            // LicenceCheck refreshes the licence state before IsLicenced and inGracePeriod are
            // read. Either flag being true lets the sync continue.
            _licence.LicenceCheck();
            if (!_licence.IsLicenced && !_licence.inGracePeriod)
            {
                _logging.Log(Level.Warning, $"*** SOLVORIA IS NOT LICENCED, CANNOT RUN SYNC. ***");
                _logging.Log(Level.Warning, $"*** SOLVORIA IS NOT LICENCED, CANNOT RUN SYNC. ***", syncJob.LogFile);
                return;
            }

            // The licence's school code takes precedence. The SchoolCode setting is used only when
            // the licence has none.
            if (string.IsNullOrEmpty(_licence.ApiSchoolCode))
            {
                if (!string.IsNullOrEmpty(_settings.CurrentValue.Service.Wonde.SchoolCode))
                {
                    _wondeId = _settings.CurrentValue.Service.Wonde.SchoolCode ?? string.Empty;
                }
            }
            else
            {
                _wondeId = _licence.ApiSchoolCode;
            }

            // This check runs before AddJob, so returning here needs no RemoveJob. After AddJob,
            // every path that stops the sync early removes the job again.
            if (string.IsNullOrEmpty(_wondeId))
            {
                _logging.Log(Level.Error, $"Could not retrieve Wonde School ID, please check your licence. Cannot run sync.");
                _logging.Log(Level.Error, $"Could not retrieve Wonde School ID, please check your licence. Cannot run sync.", syncJob.LogFile);
                return;
            }

            // From here the job is registered with the monitor. The paths that end without calling
            // ProcessDataAsync remove it. The path that does call ProcessDataAsync does not remove
            // it in this method.
            _syncJobMonitor.AddJob(syncJob.JobCode);

            var currentYear = DateTime.Now.Year;

            _logging.Log(Level.Info, $"Executing Sync Job {syncJob.JobCode}", syncJob.LogFile);

            _logging.Log(Level.Info, $"Getting data from Wonde...", syncJob.LogFile);
            _logging.Log(Level.Debug, $"Calling GetSchool()...", syncJob.LogFile);
            // The school fetch serves as the licence gate. A null result cancels the sync before
            // any students, staff, groups or classes are requested.
            var school = await GetSchool(syncJob);

            if (school is not null)
            {
                var schoolMatches = false;
                if (school.Data?.Name == _licence.SchoolName)
                {
                    schoolMatches = true;
                }
                else
                {
                    _logging.Log(Level.Warning, $"School Name does not match licence!", syncJob.JobCode);
                    schoolMatches = false;
                }
                // Leading zeros are trimmed from the licence's school number before the
                // comparison, so a licence number of "00123" is compared as "123".
                if (school.Data?.EstablishmentNumber == _licence.SchoolNumber.TrimStart('0'))
                {
                    schoolMatches = true;
                }
                else
                {
                    _logging.Log(Level.Warning, $"School Number does not match licence!", syncJob.JobCode);
                    schoolMatches = false;
                }
                if (!schoolMatches)
                { // abandon as the school licence don't match.
                    _logging.Log(Level.Warning, $"solvoRia is not licenced for this school, cancelling sync...", syncJob.JobCode);
                    _syncJobMonitor.RemoveJob(syncJob.JobCode);
                    return;
                }
            }
            else
            { // abandon as we cannot get school details from Wonde to match licence.
                _logging.Log(Level.Warning, $"Failed to obtain school detail from Wonde, cannot verify licence, cancelling sync...", syncJob.JobCode);
                _syncJobMonitor.RemoveJob(syncJob.JobCode);
                return;
            }

            _logging.Log(Level.Debug, $"Calling GetStudents()...", syncJob.LogFile);
            // The fetches are awaited one after another. Each resets the shared client's headers
            // before its first request.
            var students = await GetStudents(syncJob);

            _logging.Log(Level.Debug, $"Calling GetPreAdmissionStudents()...", syncJob.LogFile);
            var preAdmissionStudents = await GetPreAdmissionStudents(syncJob);
            // Pre-admission records join the main list only when both fetches succeeded. If the
            // main student fetch returned null, the pre-admission records are dropped as well, and
            // the sync sees no students.
            if (preAdmissionStudents is not null && students is not null)
            {
                students.Data.AddRange(preAdmissionStudents.Data);
            }

            _logging.Log(Level.Debug, $"Calling GetStaff()...", syncJob.LogFile);
            // A null from this fetch or either of the next two does not stop the sync. The
            // matching pre-processing section below logs an error and adds nothing of that kind.
            var staff = await GetStaff(syncJob);

            _logging.Log(Level.Debug, $"Calling GetGroups()...", syncJob.LogFile);
            var groups = await GetGroups(syncJob);

            _logging.Log(Level.Debug, $"Calling GetClasses()...", syncJob.LogFile);
            var classes = await GetClasses(syncJob);

            _logging.Log(Level.Info, $"Processing Wonde data...", syncJob.LogFile);
            // SyncData gathers everything handed to the processor. Groups and classes both end up
            // in data.Groups, and students and staff go into separate lists.
            var data = new SyncData();
            // school cannot be null here, because the null case returned earlier after removing
            // the job.
            data.School.Name = school.Data?.Name;
            data.School.MoENumber = school.Data?.EstablishmentNumber;
            _logging.Log(Level.Debug, $"School:           {data.School.Name} ({data.School.MoENumber})", syncJob.LogFile);

            // These counts are logged before any filtering. Groups without a definition, or
            // excluded by a pattern, are still counted here.
            if (students?.Data is not null)
            {
                _logging.Log(Level.Debug, $"Students:         {students.Data.Count}", syncJob.LogFile);
            }
            else
            {
                _logging.Log(Level.Debug, $"Students:         0", syncJob.LogFile);
            }
            if (staff?.Data is not null)
            {
                _logging.Log(Level.Debug, $"Staff:            {staff.Data.Count}", syncJob.LogFile);
            }
            else
            {
                _logging.Log(Level.Debug, $"Staff:            0", syncJob.LogFile);
            }
            if (groups?.Data is not null)
            {
                _logging.Log(Level.Debug, $"Groups:           {groups.Data.Count}", syncJob.LogFile);
            }
            else
            {
                _logging.Log(Level.Debug, $"Groups:           0", syncJob.LogFile);
            }
            if (classes?.Data is not null)
            {
                _logging.Log(Level.Debug, $"Classes:          {classes.Data.Count}", syncJob.LogFile);
            }
            else
            {
                _logging.Log(Level.Debug, $"Classes:          0", syncJob.LogFile);
            }

            _logging.Log(Level.Info, $"Pre-Processing Groups...", syncJob.LogFile);
            // Run process of groups grabbed from API
            if (groups is not null)
            {
                if (groups.Data is not null)
                {
                    var missing = new List<string>();
                    _logging.Log(Level.Info, $"Groups to process: {groups.Data.Count}", syncJob.LogFile);
                    foreach (var group in groups.Data)
                    {
                        _logging.Log(Level.Debug, $"Group: ({group.Id}) [{group.Type}] {group.Name}", syncJob.LogFile);
                        // Get the group settings for the group type from configured settings.
                        var groupsettings = _settings.CurrentValue.Groups?.Where(x => x.Type.ToUpper() == group.Type.ToUpper() && x.SMS == Settings.SMS.WONDE).FirstOrDefault();
                        // A definition must exist for this group's type with SMS set to WONDE. The
                        // type comparison ignores case through ToUpper, so a Wonde type "Year"
                        // matches a setting of "YEAR". Groups with no definition are skipped, but
                        // users below still record them as memberships.
                        if (groupsettings is not null)
                        {
                            // Initiate the formatting of the group data.
                            _logging.Log(Level.Debug, $"Calling FormatGroup()...", syncJob.LogFile);
                            // FormatGroup repeats the settings lookup. It returns null when no
                            // definition matches or when an exception pattern excludes the name.
                            // Since a definition was just found, a null here normally means an
                            // exception matched.
                            var formattedgroup = FormatGroup(group);
                            if (formattedgroup is not null)
                            {
                                data.Groups.Add(formattedgroup);
                            }
                            else
                            {
                                _logging.Log(Level.Debug, $"No group returned, Likely group is Exception.", syncJob.LogFile);
                            }
                        }
                        else
                        {
                            // missing records which types have already been reported. A type with
                            // 40 groups and no definition produces one log line instead of 40.
                            var chk = missing.Where(x => x.Equals(group.Type)).FirstOrDefault();
                            if (chk == null)
                            {
                                missing.Add(group.Type);
                                _logging.Log(Level.Info, $"No group definition for type: {group.Type}", syncJob.LogFile);
                            }
                        }
                    }
                }
                else
                { // couldn't find any groups
                    _logging.Log(Level.Error, $"No groups were returned from Wonde API.", syncJob.LogFile);
                }

            }
            else
            { // couldn't retrieve any groups from Wonde API
                _logging.Log(Level.Error, $"No groups were returned from Wonde API.", syncJob.LogFile);
            }
            _logging.Log(Level.Info, $"Pre-Processing Groups Completed.", syncJob.LogFile);

            _logging.Log(Level.Info, $"Pre-Processing Classes...", syncJob.LogFile);
            // Run process of classes grabbed from API
            if (classes is not null)
            {
                if (classes.Data is not null)
                {
                    var missing = new List<string>();
                    _logging.Log(Level.Info, $"Classes to process: {classes.Data.Count}", syncJob.LogFile);
                    // Get the group settings for the class type from configured settings.
                    var groupsettings = _settings.CurrentValue.Groups?.Where(x => x.Type.ToUpper() == "CLASS" && x.SMS == Settings.SMS.WONDE).FirstOrDefault();
                    // The CLASS definition is looked up once before the loop because every class
                    // shares it. If it is absent, a single warning is logged and no classes are
                    // added to data.Groups.
                    foreach (var group in classes.Data)
                    {
                        _logging.Log(Level.Debug, $"Class: ({group.Id}) {group.Name}", syncJob.LogFile);
                        if (groupsettings is not null)
                        {
                            // Initiate the formatting of the group data.
                            _logging.Log(Level.Debug, $"Calling FormatGroup()...", syncJob.LogFile);
                            // Passing null as the group sends FormatGroup into its class branch.
                            // That branch prefixes the id with "cls" and sets the type to class.
                            var formattedgroup = FormatGroup(null, group);
                            if (formattedgroup is not null)
                            {
                                data.Groups.Add(formattedgroup);
                            }
                            else
                            {
                                _logging.Log(Level.Debug, $"No group Returned, Likely group is Exception.", syncJob.LogFile);
                            }
                        }
                        else
                        {
                            var chk = missing.Where(x => x.Equals("CLASS")).FirstOrDefault();
                            if (chk == null)
                            {
                                missing.Add("CLASS");
                                _logging.Log(Level.Warning, $"No group definition for type: CLASS", syncJob.LogFile);
                            }
                        }
                    }
                }
                else
                { // couldn't find any classes 
                    _logging.Log(Level.Error, $"No classes were returned from Wonde API.", syncJob.LogFile);
                }

            }
            else
            { // couldn't retrieve any classes from Wonde API
                _logging.Log(Level.Error, $"No classes were returned from Wonde API.", syncJob.LogFile);
            }
            _logging.Log(Level.Info, $"Pre-Processing Classes Completed.", syncJob.LogFile);

            _logging.Log(Level.Info, $"Pre-Processing Students...", syncJob.LogFile);
            if (students?.Data is not null)
            {
                _logging.Log(Level.Info, $"Students to process: {students.Data.Count}", syncJob.LogFile);
                // Each Wonde student, including merged pre-admission records, becomes one SyncData
                // user. Each field is copied only when the source value is present, so absent data
                // leaves the User default in place.
                foreach (var student in students.Data)
                {
                    _logging.Log(Level.Debug, $"Student:", syncJob.LogFile);
                    var newStudent = new User();
                    newStudent.UserType = SyncData.UserType.Student;

                    if (student.Id is not null)
                    {
                        newStudent.SMSId = student.Id;
                    }
                    _logging.Log(Level.Debug, $"  -SMS ID:             {newStudent.SMSId}", syncJob.LogFile);

                    if (student.Forename is not null)
                    {
                        newStudent.FirstName = student.Forename;
                    }
                    _logging.Log(Level.Debug, $"  -First Name:         {newStudent.FirstName}", syncJob.LogFile);

                    if (student.Surname is not null)
                    {
                        newStudent.LastName = student.Surname;
                    }
                    _logging.Log(Level.Debug, $"  -Last Name:          {newStudent.LastName}", syncJob.LogFile);

                    if (student.MiddleNames is not null)
                    {
                        newStudent.MiddleName = student.MiddleNames;
                    }
                    _logging.Log(Level.Debug, $"  -Middle Name:        {newStudent.MiddleName}", syncJob.LogFile);

                    if (student.ContactDetails?.Data?.Emails?.Email is not null)
                    {
                        newStudent.Email = student.ContactDetails.Data.Emails.Email;
                    }
                    _logging.Log(Level.Debug, $"  -Email:              {newStudent.Email}", syncJob.LogFile);

                    if (student.ContactDetails?.Data?.Phones?.Mobile is not null)
                    {
                        newStudent.MobileNumber = student.ContactDetails.Data.Phones.Mobile;
                    }
                    _logging.Log(Level.Debug, $"  -Mobile Number:      {newStudent.MobileNumber}", syncJob.LogFile);

                    if (student.EducationDetails?.Data?.AdmissionDate?.Date is not null)
                    {
                        newStudent.StartDate = student.EducationDetails.Data.AdmissionDate.Date;
                    }
                    _logging.Log(Level.Debug, $"  -Start Date:         {newStudent.StartDate?.ToString("dd/MM/yyyy")}", syncJob.LogFile);

                    if (student.EducationDetails?.Data?.LeavingDate?.Date is not null)
                    {
                        newStudent.LeavingDate = student.EducationDetails.Data.LeavingDate.Date;
                        // A user is marked as a leaver only when the leaving date is already past
                        // in local time. A future leaving date is still stored, but IsLeaver keeps
                        // its default.
                        if (DateTime.Now > newStudent.LeavingDate)
                        {
                            newStudent.IsLeaver = true;
                        }
                    }
                    _logging.Log(Level.Debug, $"  -Leaving Date:       {newStudent.LeavingDate?.ToString("dd/MM/yyyy")}", syncJob.LogFile);
                    _logging.Log(Level.Debug, $"  -Is Leaver:          {newStudent.IsLeaver}", syncJob.LogFile);

                    if (student.MisId is not null)
                    {
                        newStudent.StudentId = student.MisId;
                    }
                    _logging.Log(Level.Debug, $"  -Student ID:         {newStudent.StudentId}", syncJob.LogFile);

                    if (student.LegalForename is not null)
                    {
                        newStudent.LegalFirstName = student.LegalForename;
                    }
                    _logging.Log(Level.Debug, $"  -Legal First Name:   {newStudent.LegalFirstName}", syncJob.LogFile);

                    if (student.LegalSurname is not null)
                    {
                        newStudent.LegalLastName = student.LegalSurname;
                    }
                    _logging.Log(Level.Debug, $"  -Legal Last Name:    {newStudent.LegalLastName}", syncJob.LogFile);

                    if (student.MiddleNames is not null)
                    {
                        newStudent.LegalMiddleName = student.MiddleNames;
                    }
                    _logging.Log(Level.Debug, $"  -Legal Middle Name:  {newStudent.LegalMiddleName}", syncJob.LogFile);

                    // The year level uses the education details' CurrentNcYear first, and the year
                    // include's name only when CurrentNcYear is null. "P" and "PREP" in any case
                    // map to 0, and "9" parses to 9. A value such as "Y9" throws FormatException,
                    // which is logged and leaves YearLevel at its default.
                    if (student.EducationDetails?.Data?.CurrentNcYear is not null)
                    {
                        if (student.EducationDetails.Data.CurrentNcYear.ToUpper() == "P" || student.EducationDetails.Data.CurrentNcYear.ToUpper() == "PREP")
                        {
                            newStudent.YearLevel = 0;
                        }
                        else
                        {
                            try
                            {
                                newStudent.YearLevel = int.Parse(student.EducationDetails.Data.CurrentNcYear);
                            }
                            catch (FormatException)
                            {
                                _logging.Log(Level.Error, $"  -Year Level:         Failed to convert string '{student.EducationDetails.Data.CurrentNcYear}' to Integer.", syncJob.LogFile);
                            }
                        }
                    }
                    else if (student.Year?.Data?.Name is not null)
                    {
                        if (student.Year.Data.Name.ToUpper() == "P" || student.Year.Data.Name.ToUpper() == "PREP")
                        {
                            newStudent.YearLevel = 0;
                        }
                        else
                        {
                            try
                            {
                                newStudent.YearLevel = int.Parse(student.Year.Data.Name);
                            }
                            catch (FormatException)
                            {
                                _logging.Log(Level.Error, $"  -Year Level:         Failed to convert string '{student.Year.Data.Name}' to Integer.", syncJob.LogFile);
                            }
                        }
                    }
                    _logging.Log(Level.Debug, $"  -Year Level:         {newStudent.YearLevel}", syncJob.LogFile);

                    if (student.DateOfBirth?.Date is not null)
                    {
                        newStudent.DateOfBirth = student.DateOfBirth.Date;
                    }
                    _logging.Log(Level.Debug, $"  -DOB:                {newStudent.DateOfBirth?.ToString("dd/MM/yyyy")}", syncJob.LogFile);

                    if (student.House?.Data?.Name is not null)
                    {
                        newStudent.House = student.House.Data.Name;
                    }
                    _logging.Log(Level.Debug, $"  -House:              {newStudent.House}", syncJob.LogFile);

                    if (student.Groups?.Data is not null)
                    {
                        // The first group whose type is REGISTRATION, ignoring case, provides the
                        // tutor class. Groups with a null type fail the comparison through the
                        // null-conditional. A registration group with a null name gives an empty
                        // tutor class.
                        var registrationGroup = student.Groups.Data.Where(x => x.Type?.ToUpper() == "REGISTRATION").FirstOrDefault();
                        if (registrationGroup is not null)
                        {
                            var tutorClass = registrationGroup.Name ?? string.Empty;
                            newStudent.TutorClass = tutorClass;
                            _logging.Log(Level.Debug, $"  -Tutor Class:        {tutorClass}", syncJob.LogFile);
                        }
                    }

                    // Only a boarding status of FULL, in any case, marks a boarder. Every other
                    // status, or none, leaves IsBoarder at its default.
                    if (student.ExtendedDetail?.Data?.BoardingStatus is not null && student.ExtendedDetail.Data.BoardingStatus.ToUpper() == "FULL")
                    {
                        newStudent.IsBoarder = true;
                    }
                    _logging.Log(Level.Debug, $"  -Is Boarder:         {newStudent.IsBoarder}", syncJob.LogFile);

                    // Username Handling
                    if (_settings.CurrentValue.Students.UsernameHandler == Settings.UserObject.UsernameHandling.DataSource)
                    {
                        // In DataSource mode the Active Directory username is preferred over the
                        // plain username. If neither is present, Username keeps its default.
                        if (student.Identifiers?.Data?.ActiveDirectoryUsername is not null)
                        {
                            newStudent.Username = student.Identifiers?.Data?.ActiveDirectoryUsername;
                        }
                        else if (student.Identifiers?.Data?.Username is not null)
                        {
                            newStudent.Username = student.Identifiers?.Data?.Username;
                        }
                        _logging.Log(Level.Debug, $"  -Username:           {newStudent.Username}", syncJob.LogFile);
                    }
                    else if (_settings.CurrentValue.Students.UsernameHandler == Settings.UserObject.UsernameHandling.EmailDerived)
                    {
                        // The username is everything before the first @, lowercased. An email
                        // whose part before the @ is "A.Lee" gives "a.lee". This mode relies on
                        // the email copied above from contact details.
                        if (!string.IsNullOrEmpty(newStudent.Email))
                        {
                            if (newStudent.Email.Contains('@'))
                            {
                                var at = newStudent.Email.IndexOf('@');
                                newStudent.Username = newStudent.Email.Substring(0, at).ToLower();
                                _logging.Log(Level.Debug, $"  -Username:           {newStudent.Username}", syncJob.LogFile);
                            }
                            else
                            {
                                _logging.Log(Level.Warning, $"Invalid email address, cannot determine username.", syncJob.LogFile);
                            }
                        }
                        else
                        {
                            _logging.Log(Level.Warning, $"Email address is empty, cannot determine username.", syncJob.LogFile);
                        }
                    }
                    else if (_settings.CurrentValue.Students.UsernameHandler == Settings.UserObject.UsernameHandling.Formatted)
                    {
                        if (!string.IsNullOrEmpty(_settings.CurrentValue.Students.UsernameFormat))
                        {
                            // FormatString receives the user as built so far. Groups is filled
                            // only after this block, so group memberships are not yet on the user
                            // when the format is applied. A non-empty result is lowercased.
                            var us = _utilities.FormatString(newStudent, _settings.CurrentValue.Students.UsernameFormat, syncJob);
                            if (!string.IsNullOrEmpty(us))
                            {
                                newStudent.Username = us.ToLower();
                                _logging.Log(Level.Debug, $"  -Username:           {newStudent.Username}", syncJob.LogFile);
                            }
                            else
                            {
                                _logging.Log(Level.Warning, $"Result of Username format is blank. Please check Username Format in settings.", syncJob.LogFile);
                            }
                        }
                        else
                        {
                            _logging.Log(Level.Warning, $"Cannot determine username as Username Format field is empty, please check settings.", syncJob.LogFile);
                        }
                    }

                    if (student.Groups?.Data is not null)
                    {
                        _logging.Log(Level.Debug, $"  -Groups:             {student.Groups.Data.Count}", syncJob.LogFile);
                        foreach (var group in student.Groups.Data)
                        {
                            _logging.Log(Level.Debug, $"    -({group.Id}) [{group.Type}] {group.Name}", syncJob.LogFile);
                            // Wonde group ids are stored unchanged, matching the Id that
                            // FormatGroup gives the same group. Memberships are added for every
                            // group, including types with no definition, which have no matching
                            // entry in data.Groups.
                            newStudent.Groups.Add(group.Id);
                        }
                    }

                    if (student.Classes?.Data is not null)
                    {
                        _logging.Log(Level.Debug, $"  -Classes:            {student.Classes.Data.Count}", syncJob.LogFile);
                        foreach (var cls in student.Classes.Data)
                        {
                            _logging.Log(Level.Debug, $"    -({cls.Id}) {cls.Name}", syncJob.LogFile);
                            // Class ids get the cls prefix so they equal the Id that FormatGroup
                            // assigns to class groups. A class with Id "42" is recorded as
                            // "cls42".
                            var clsid = $"cls{cls.Id}";
                            newStudent.Groups.Add(clsid);
                        }
                    }

                    // The user is added even if no username could be determined, in which case
                    // Username keeps its default.
                    data.Students.Add(newStudent);
                }
            }
            else
            {
                _logging.Log(Level.Error, $"No students were returned from Wonde API.", syncJob.LogFile);
            }
            _logging.Log(Level.Info, $"Pre-Processing Students Completed.", syncJob.LogFile);

            _logging.Log(Level.Info, $"Pre-Processing Staff...", syncJob.LogFile);
            if (staff?.Data is not null)
            {
                _logging.Log(Level.Info, $"Staff to process: {staff.Data.Count}", syncJob.LogFile);
                // Staff are mapped the same way as students, with these differences. Employment
                // dates replace education dates, MisId goes to StaffCode instead of StudentId, and
                // there is no year level, tutor class or boarding flag.
                foreach (var stf in staff.Data)
                {
                    _logging.Log(Level.Debug, $"Staff Member:", syncJob.LogFile);
                    var newStaff = new User();
                    newStaff.UserType = SyncData.UserType.Staff;
                    if (stf.Id is not null)
                    {
                        newStaff.SMSId = stf.Id;
                    }
                    _logging.Log(Level.Debug, $"  -SMS ID:             {newStaff.SMSId}", syncJob.LogFile);

                    if (stf.Forename is not null)
                    {
                        newStaff.FirstName = stf.Forename;
                    }
                    _logging.Log(Level.Debug, $"  -First Name:         {newStaff.FirstName}", syncJob.LogFile);

                    if (stf.Surname is not null)
                    {
                        newStaff.LastName = stf.Surname;
                    }
                    _logging.Log(Level.Debug, $"  -Last Name:          {newStaff.LastName}", syncJob.LogFile);

                    if (stf.MiddleNames is not null)
                    {
                        newStaff.MiddleName = stf.MiddleNames;
                    }
                    _logging.Log(Level.Debug, $"  -Middle Name:        {newStaff.MiddleName}", syncJob.LogFile);

                    if (stf.ContactDetails?.Data?.Emails?.Email is not null)
                    {
                        newStaff.Email = stf.ContactDetails.Data.Emails.Email;
                    }
                    _logging.Log(Level.Debug, $"  -Email:              {newStaff.Email}", syncJob.LogFile);

                    if (stf.ContactDetails?.Data?.Phones?.Mobile is not null)
                    {
                        newStaff.MobileNumber = stf.ContactDetails.Data.Phones.Mobile;
                    }
                    _logging.Log(Level.Debug, $"  -Mobile Number:      {newStaff.MobileNumber}", syncJob.LogFile);

                    if (stf.EmploymentDetails?.Data?.EmploymentStartDate?.Date is not null)
                    {
                        newStaff.StartDate = stf.EmploymentDetails.Data.EmploymentStartDate.Date;
                    }
                    _logging.Log(Level.Debug, $"  -Start Date:         {newStaff.StartDate?.ToString("dd/MM/yyyy")}", syncJob.LogFile);

                    if (stf.EmploymentDetails?.Data?.EmploymentEndDate?.Date is not null)
                    {
                        newStaff.LeavingDate = stf.EmploymentDetails.Data.EmploymentEndDate.Date;
                        // As with students, only a past end date marks the staff member as a
                        // leaver, compared against local time.
                        if (DateTime.Now > newStaff.LeavingDate)
                        {
                            newStaff.IsLeaver = true;
                        }
                    }
                    _logging.Log(Level.Debug, $"  -Leaving Date:       {newStaff.LeavingDate?.ToString("dd/MM/yyyy")}", syncJob.LogFile);
                    _logging.Log(Level.Debug, $"  -Is Leaver:          {newStaff.IsLeaver}", syncJob.LogFile);

                    if (stf.MisId is not null)
                    {
                        newStaff.StaffCode = stf.MisId;
                    }
                    _logging.Log(Level.Debug, $"  -Staff Code:         {newStaff.StaffCode}", syncJob.LogFile);

                    if (stf.LegalForename is not null)
                    {
                        newStaff.LegalFirstName = stf.LegalForename;
                    }
                    _logging.Log(Level.Debug, $"  -Legal First Name:   {newStaff.LegalFirstName}", syncJob.LogFile);

                    if (stf.LegalSurname is not null)
                    {
                        newStaff.LegalLastName = stf.LegalSurname;
                    }
                    _logging.Log(Level.Debug, $"  -Legal Last Name:    {newStaff.LegalLastName}", syncJob.LogFile);

                    if (stf.MiddleNames is not null)
                    {
                        newStaff.LegalMiddleName = stf.MiddleNames;
                    }
                    _logging.Log(Level.Debug, $"  -Legal Middle Name:  {newStaff.LegalMiddleName}", syncJob.LogFile);

                    if (stf.DateOfBirth?.Date is not null)
                    {
                        newStaff.DateOfBirth = stf.DateOfBirth.Date;
                    }
                    _logging.Log(Level.Debug, $"  -DOB:                {newStaff.DateOfBirth?.ToString("dd/MM/yyyy")}", syncJob.LogFile);

                    // Staff usernames follow the staff setting, in the same three modes as students: Active Directory
                    // username first, the local part of the email, or a format. In Formatted mode
                    // the staff format is used.
                    if (_settings.CurrentValue.Staff.UsernameHandler == Settings.UserObject.UsernameHandling.DataSource)
                    {
                        if (stf.Identifiers?.Data?.ActiveDirectoryUsername is not null)
                        {
                            newStaff.Username = stf.Identifiers?.Data?.ActiveDirectoryUsername;
                        }
                        else if (stf.Identifiers?.Data?.Username is not null)
                        {
                            newStaff.Username = stf.Identifiers?.Data?.Username;
                        }
                        _logging.Log(Level.Debug, $"  -Username:           {newStaff.Username}", syncJob.LogFile);
                    }
                    else if (_settings.CurrentValue.Staff.UsernameHandler == Settings.UserObject.UsernameHandling.EmailDerived)
                    {
                        if (!string.IsNullOrEmpty(newStaff.Email))
                        {
                            if (newStaff.Email.Contains('@'))
                            {
                                var at = newStaff.Email.IndexOf('@');
                                newStaff.Username = newStaff.Email.Substring(0, at).ToLower();
                                _logging.Log(Level.Debug, $"  -Username:           {newStaff.Username}", syncJob.LogFile);
                            }
                            else
                            {
                                _logging.Log(Level.Warning, $"Invalid email address, cannot determine username.", syncJob.LogFile);
                            }
                        }
                        else
                        {
                            _logging.Log(Level.Warning, $"Email address is empty, cannot determine username.", syncJob.LogFile);
                        }
                    }
                    else if (_settings.CurrentValue.Staff.UsernameHandler == Settings.UserObject.UsernameHandling.Formatted)
                    {
                        if (!string.IsNullOrEmpty(_settings.CurrentValue.Staff.UsernameFormat))
                        {
                            var us = _utilities.FormatString(newStaff, _settings.CurrentValue.Staff.UsernameFormat, syncJob);
                            if (!string.IsNullOrEmpty(us))
                            {
                                newStaff.Username = us.ToLower();
                                _logging.Log(Level.Debug, $"  -Username:           {newStaff.Username}", syncJob.LogFile);
                            }
                            else
                            {
                                _logging.Log(Level.Warning, $"Result of Username format is blank. Please check Username Format in settings.", syncJob.LogFile);
                            }
                        }
                        else
                        {
                            _logging.Log(Level.Warning, $"Cannot determine username as Username Format field is empty, please check settings.", syncJob.LogFile);
                        }
                    }

                    if (stf.Groups?.Data is not null)
                    {
                        // Staff have no house include, so the first group of type HOUSE, ignoring
                        // case, supplies the house. That group is still added to Groups below like
                        // any other.
                        var houseGroup = stf.Groups.Data.Where(x => x.Type?.ToUpper() == "HOUSE").FirstOrDefault();
                        if (houseGroup is not null)
                        {
                            _logging.Log(Level.Debug, $"  -House:              {houseGroup.Name}", syncJob.LogFile);
                            newStaff.House = houseGroup.Name;
                        }

                        _logging.Log(Level.Debug, $"  -Groups:             {stf.Groups.Data.Count}", syncJob.LogFile);
                        foreach (var group in stf.Groups.Data)
                        {
                            _logging.Log(Level.Debug, $"    -({group.Id}) [{group.Type}] {group.Name}", syncJob.LogFile);
                            newStaff.Groups.Add(group.Id);
                        }
                    }

                    if (stf.Classes?.Data is not null)
                    {
                        _logging.Log(Level.Debug, $"  -Classes:            {stf.Classes.Data.Count}", syncJob.LogFile);
                        foreach (var cls in stf.Classes.Data)
                        {
                            _logging.Log(Level.Debug, $"    -({cls.Id}) {cls.Name}", syncJob.LogFile);
                            var clsid = $"cls{cls.Id}";
                            // The same cls prefix is used as for students, so staff and students
                            // in one class share a single group id.
                            newStaff.Groups.Add(clsid);
                        }
                    }
                    // Staff members are added whether or not a username was determined.
                    data.Staff.Add(newStaff);
                }
            }
            else
            {
                _logging.Log(Level.Error, $"No staff were returned from Wonde API.", syncJob.LogFile);
            }
            _logging.Log(Level.Info, $"Pre-Processing Staff Completed.", syncJob.LogFile);

            _logging.Log(Level.Info, $"Pre-Processing of Wonde data complete.", syncJob.LogFile);


            // When enabled, the data file is written before processing and holds everything mapped
            // above. Its path is stored on the job.
            if (_settings.CurrentValue.Service.SaveDataFile)
            {
                _logging.Log(Level.Debug, $"Saving Data File...");
                syncJob.DataFile = _utilities.SaveDataFile(syncJob, data, _settings.CurrentValue.Service.DataFileType);
                _logging.Log(Level.Debug, $"Data File: {syncJob.DataFile}");
            }


            _logging.Log(Level.Debug, $"Sync Data Staff Count:   {data.Staff.Count}");
            _logging.Log(Level.Debug, $"Sync Data Student Count: {data.Students.Count}");
            _logging.Log(Level.Debug, $"Sync Data Group Count:   {data.Groups.Count}");
            // An async method keeps its locals alive across awaits. Clearing them here drops the
            // references to the raw API objects before ProcessDataAsync is awaited, so only the
            // mapped data is still referenced by this method.
            students = null;
            preAdmissionStudents = null;
            staff = null;
            groups = null;
            classes = null;
            school = null;

            // Perform syncs if we have both students and staff.
            if ((data.Students.Count > 0) && (data.Staff.Count > 0))
            {
                _logging.Log(Level.Debug, $"Calling ProcessDataAsync()", syncJob.LogFile);
                await _syncProcessor.ProcessDataAsync(data, syncJob);
                data = null;
            }
            else
            {
                _logging.Log(Level.Info, $"No Students or Staff to process.", syncJob.LogFile);
                _syncJobMonitor.RemoveJob(syncJob.JobCode);
            }

        }

        /// <summary>
        ///  Format Group Object for Sync Processing
        ///  Takes a Group Object as obtained from Wonde and Formats for SyncProcessor.
        /// </summary>
        /// <param name="group"></param>
        /// <param name="wclass"></param>
        /// <returns></returns>
        public torveDex.Data.SyncData.Group? FormatGroup(WondeData.GroupObject? group, WondeData.ClassObject? wclass = null)
        {
            // get group settings object by the groups "type"
            Settings.GroupObject? groupsettings = new Settings.GroupObject();
            // A non-null group takes precedence: if both arguments are passed, the group branch is
            // used and wclass is ignored. When group is null, the definition for type class is
            // used and wclass must be supplied.
            if (group is not null)
            {
                groupsettings = _settings.CurrentValue.Groups?.Find(x => x.Type.ToLower() == group.Type.ToLower() && x.SMS == Settings.SMS.WONDE);
            }
            else
            {
                groupsettings = _settings.CurrentValue.Groups?.Find(x => x.Type.ToLower() == "class" && x.SMS == Settings.SMS.WONDE);
            }
            // Without a matching definition the item is not synced, and the caller receives null.
            if (groupsettings is null)
            {
                return null;
            }
            var newgroup = new torveDex.Data.SyncData.Group();

            var groupname = string.Empty;

            if (group is not null)
            {
                // Wonde groups keep their raw id and a lowercased type. Classes get "cls" plus
                // their id and the fixed type class, matching the memberships RunSyncAsync records
                // on users.
                newgroup.Id = group.Id;
                newgroup.Type = group.Type.ToLower();
                groupname = group.Name;
            }
            else
            {
                newgroup.Id = $"cls{wclass.Id}";
                newgroup.Type = "class";
                // With KAMARClassNameCorrection on, the hyphen-separated parts of a class name are
                // rotated. Three parts "a-b-c" become "c-a-b", two parts "a-b" become "b-a", and
                // any other count leaves the name unchanged.
                if (_settings.CurrentValue.Service.Wonde.KAMARClassNameCorrection)
                {
                    var parts = wclass.Name.Split('-');
                    if ((parts.Count() == 3))
                    {
                        groupname = $"{parts[2]}-{parts[0]}-{parts[1]}";
                    }
                    else
                    {
                        if (parts.Count() == 2)
                        {
                            groupname = $"{parts[1]}-{parts[0]}";
                        }
                        else
                        {
                            groupname = $"{wclass.Name}";
                        }
                    }
                }
                else
                {
                    groupname = $"{wclass.Name}";
                }
            }
            // The name is trimmed, then the listed punctuation is removed, including quotes,
            // slashes, backslashes, commas and periods. "10 Sci. / Bio" becomes "10 Sci  Bio", and
            // the space collapsing below turns that into "10 Sci Bio".
            Regex rgx = new Regex("[\"[:;.|=+*?<>/\\\\,]");
            string cleanGroupName = rgx.Replace(groupname.Trim(), String.Empty);
            // Runs of three spaces are collapsed before runs of two. A run of four spaces ends as
            // one: three become one, leaving two, and those two then become one.
            cleanGroupName = cleanGroupName.Replace("   ", " ");
            cleanGroupName = cleanGroupName.Replace("  ", " ");

            // Check group exceptions
            if ((groupsettings.ProcessStaff) || (groupsettings.ProcessStudents))
            {
                if ((groupsettings.ProcessExceptions) && (groupsettings.Exceptions.Count() > 0))
                {
                    foreach (var except in groupsettings.Exceptions)
                    {
                        // A leading or trailing * is a wildcard. "*X*" excludes names containing
                        // X, "*X" names ending in X, and "X*" names starting with X. A pattern
                        // with neither is an exact match. All comparisons ignore case.
                        var checker = except.Replace("*", string.Empty);

                        // no wildcards * at all, check if the exception matches name
                        if (!except.StartsWith("*") && !except.EndsWith("*"))
                        {
                            // Patterns are tested against groupname, which is the name after any
                            // class-name rotation but before punctuation is stripped. A pattern
                            // must therefore match that form, not the cleaned name.
                            if (groupname.Equals(checker, StringComparison.OrdinalIgnoreCase))
                            {
                                // no need to continue, the group name is an exception
                                return null;
                            }
                        }
                        else
                        {
                            // we have wildcards - lets see where and how many...

                            // starts with AND ends with - contains
                            if (except.StartsWith("*") && except.EndsWith("*"))
                            {
                                if (groupname.Contains(checker, StringComparison.OrdinalIgnoreCase))
                                {
                                    return null;
                                }
                            }
                            else
                            {
                                // start with - ends with....
                                if (except.StartsWith("*"))
                                {
                                    if (groupname.EndsWith(checker, StringComparison.OrdinalIgnoreCase))
                                    {
                                        return null;
                                    }
                                }
                                else if (except.EndsWith("*"))
                                {
                                    if (groupname.StartsWith(checker, StringComparison.OrdinalIgnoreCase))
                                    {
                                        return null;
                                    }
                                }
                            }
                        }
                    }
                }
            }
            newgroup.Name = cleanGroupName;
            // {groupname} in the definition's Name template is replaced with the cleaned name. The
            // options then apply in this order: capitalise, spaces to hyphens, strip remaining
            // whitespace, cut to 63 characters. With the template "Year {groupname}" and the name
            // "9 blue", capitalising and hyphenating give "YEAR-9-BLUE".
            newgroup.FormattedName = groupsettings.Name.Replace("{groupname}", cleanGroupName);
            if (groupsettings.CapitaliseName)
            {
                newgroup.FormattedName = newgroup.FormattedName.ToUpper();
            }
            if (groupsettings.HyphenateName)
            {
                newgroup.FormattedName = newgroup.FormattedName.Replace(" ", "-");
            }
            // Hyphenation runs first. With both options on, spaces have already become hyphens, so
            // this step removes only other whitespace such as tabs.
            if (groupsettings.RemoveWhitespace)
            {
                newgroup.FormattedName = new string(newgroup.FormattedName.Where(c => !char.IsWhiteSpace(c)).ToArray());
            }
            // The cut is applied after all other formatting. A 70-character result keeps its first
            // 63 characters, and the description and email below use this shortened form.
            if (newgroup.FormattedName.Length > 63)
            {
                newgroup.FormattedName = newgroup.FormattedName.Substring(0, 63);
            }

            // {groupname} is replaced before {groupname-formatted}. The two tokens differ right
            // after "groupname", so the first replacement leaves the second token intact. A
            // definition with no description leaves Description null.
            newgroup.Description = groupsettings.Description?
                .Replace("{groupname}", cleanGroupName)
                .Replace("{groupname-formatted}", newgroup.FormattedName);

            if (group is not null)
            {
                // {wonde.description} is filled from the source record's own description, the
                // group's here and the class's in the branch below.
                newgroup.Description = newgroup.Description?.Replace("{wonde.description}", group.Description);
            }
            else
            {
                newgroup.Description = newgroup.Description?.Replace("{wonde.description}", wclass.Description);
            }

            // The Email template takes the same two tokens and is then lowercased. With the
            // formatted name "YEAR-9-BLUE" and the template "grp-{groupname-formatted}", the
            // result is "grp-year-9-blue".
            var em = groupsettings.Email
                .Replace("{groupname}", cleanGroupName)
                .Replace("{groupname-formatted}", newgroup.FormattedName);
            em = em.ToLower();
            // KAMAR wont allow whitespace in group mail addresses so we will always strip it
            em = new string(em.Where(c => !char.IsWhiteSpace(c)).ToArray());
            newgroup.Email = em;


            // The returned group has its Id, Type, Name, FormattedName, Description and Email set,
            // ready for RunSyncAsync to add to data.Groups.
            return newgroup;
        }
    }
}
