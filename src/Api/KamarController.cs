/*
 * Receives directory data that Kamar pushes over HTTP POST, checks Basic credentials against the
 * Kamar settings, and replies in the JSON envelope the sender reads. Both actions read the raw
 * body and build a KamarResponse carrying the service name and version. They also keep a
 * KamarStandardResponse (authErr), whose error code and result text each failure path overwrites
 * before serializing it. After authorisation, each passes the payload's datetime and version, plus
 * configured values, to Utilities.MD5encrypt to form an auth token. A "check" sync is answered
 * with the student and staff fields on offer; in Index, "part" and "full" syncs go to KamarService
 * in a fresh dependency-injection scope on a background task, so the HTTP reply does not wait.
 * Dump saves each authorised body to a timestamped file and returns a plain OK for anything but a
 * check.
 */
using System;
using System.IO;
using System.Net.Http.Headers;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Microsoft.Extensions.Configuration;

using Newtonsoft.Json;

using torveDex.Services;
using torveDex.Entities;
using torveDex.Data;

namespace torveDex.Api;

/// <summary>
/// The [controller] token resolves to the class name without its Controller suffix, so Index
/// answers POSTs to /Kamar and Dump answers POSTs to /Kamar/dump.
/// </summary>
[Route("[controller]")]
[ApiController]
public class KamarController : ControllerBase
{
    /// <summary>
    /// Read through CurrentValue on every use, so credentials, sync switches and Kamar URLs follow
    /// configuration reloads without a restart.
    /// </summary>
    private IOptionsMonitor<Settings> _settings;
    /// <summary>
    /// Used only to read the default log level, which decides whether Index writes the raw body to
    /// disk.
    /// </summary>
    private IConfiguration _configuration;
    /// <summary>
    /// Receives every progress, warning and error line; the password is always logged as asterisks,
    /// never as its value.
    /// </summary>
    private ISyncLoggingService _logging;
    /// <summary>
    /// Supplies the token hash (MD5encrypt) and the sync job record (GenerateSyncJob).
    /// </summary>
    private Utilities _utilities;

    public KamarController(IOptionsMonitor<Settings> settings, ISyncLoggingService logging, Utilities utilities, IConfiguration configuration)
    {
        this._settings = settings;
        this._logging = logging;
        this._utilities = utilities;
        this._configuration = configuration;
    }

    /// <summary>
    /// Authorises the caller, stores the raw body as a timestamped file under Data, then builds the
    /// same token and check response as Index; it never starts a sync job, and any sync type other
    /// than check gets an empty 200 OK.
    /// </summary>
    [HttpPost("dump")]
    public async Task<IActionResult> Dump()
    {
        _logging.Log(Level.Info, "Processing HTTP POST Request (Dump)");

        //Read current version of the torveDex API
        var serviceName = Assembly.GetEntryAssembly()?.GetName().Name ?? "solvoRia";
        var serviceVersion = Assembly.GetEntryAssembly()?.GetName().Version?.ToString(3) ?? "1.0.0";

        // Dump Kamar Data to file
        // Find Data folder by using BaseDirectory and append a trailing separator if not present
        var baseDirectory = AppDomain.CurrentDomain.BaseDirectory;
        // Makes sure the base path ends in the platform separator before Path.Combine appends
        // Data.
        if (!baseDirectory.EndsWith(Path.DirectorySeparatorChar))
        {
            baseDirectory += Path.DirectorySeparatorChar;
        }

        var dataDirectory = Path.Combine(baseDirectory, "Data");
        try
        {
            // A failure here is only logged; the handler carries on, and the later WriteAllText
            // then fails and logs again instead of stopping the request.
            if (!Directory.Exists(dataDirectory))
            {
                Directory.CreateDirectory(dataDirectory);
            }
        }
        catch (Exception ex)
        {
            _logging.Log(Level.Error, $"Unable to ensure Data directory exists: {ex.Message}");
        }

        DateTime dt = DateTime.Now;
        // Local time as two-digit day, month and year, a dash, then hours, minutes and seconds;
        // two bodies received in the same second map to the same file name, and WriteAllText
        // replaces the earlier file.
        string dtString = dt.ToString("ddMMyy-HHmmss");
        var filePath = Path.Combine(dataDirectory, "KamarData-" + dtString + ".json");

        // The body is read once, before authorisation, and the same string serves both the file
        // dump and deserialization.
        string jsonBody = await Request.GetRawBodyAsync();

        // Success envelope returned for a check; Service and Version identify this build to the
        // sender.
        var response = new KamarResponse();
        response.SMSDirectoryData.Error = 0;
        response.SMSDirectoryData.Result = "OK";
        response.SMSDirectoryData.Service = serviceName;
        response.SMSDirectoryData.Version = serviceVersion;
        response.SMSDirectoryData.Status = "Ready";

        // Shared reply for failures and for non-check outcomes; every error path overwrites Error
        // and Result before serializing it, so until then it serializes as code 0 with result OK.
        var authErr = new KamarStandardResponse();
        authErr.SMSDirectoryData.Error = 0;
        authErr.SMSDirectoryData.Result = "OK";


        //Authorise Data Request
        try
        {
            // Any exception in this block, such as an unreadable header, bad Base64 or a decoded
            // value with no colon, falls to the catch below and becomes a 401.
            if (Request.Headers.ContainsKey("Authorization"))
            {
                _logging.Log(Level.Debug, "Request Contains Authorization Header");

                _logging.Log(Level.Debug, "Parsing Authorization Header");
                // Parse throws on a header it cannot read, and the catch turns that into a 401
                // with the exception message logged.
                AuthenticationHeaderValue authValues = AuthenticationHeaderValue.Parse((string)Request.Headers["Authorization"]);
                _logging.Log(Level.Debug, $"Authorization Scheme: {authValues.Scheme}");

                // The scheme match is case-sensitive, so a header starting with basic in lower
                // case is refused.
                if (authValues.Scheme == "Basic")
                {
                    // Parameter is the text after the scheme; the decoded bytes are read as UTF-8
                    // user:password.
                    byte[] authHeaderBytes = Convert.FromBase64String(authValues.Parameter);
                    // Splitting into at most two parts keeps later colons inside the password,
                    // e.g. a:b:c gives user a and password b:c; with no colon only one element
                    // exists and reading index 1 throws into the catch.
                    string[] authHeaderDecodedBytes = Encoding.UTF8.GetString(authHeaderBytes).Split(':', 2);
                    var authHeaderUsername = authHeaderDecodedBytes[0];
                    var authHeaderPassword = authHeaderDecodedBytes[1];
                    _logging.Log(Level.Debug, $"Authorization Username: {authHeaderUsername}");
                    _logging.Log(Level.Debug, "Authorization Password: ********");

                    _logging.Log(Level.Debug, "Validating Authorization Credentials");
                    //Validate credentials against those in appsettings.json
                    if (authHeaderUsername == _settings.CurrentValue.Service.Kamar.ApiUsername && authHeaderPassword == _settings.CurrentValue.Service.Kamar.ApiPassword)
                    {
                        _logging.Log(Level.Info, "Authorization Successful");
                    }
                    else
                    {
                        _logging.Log(Level.Warning, "Authorization Credentials are Invalid");

                        _logging.Log(Level.Debug, "Returning 401 Unauthorized Response");
                        authErr.SMSDirectoryData.Error = 401;
                        authErr.SMSDirectoryData.Result = "Authentication Failed";
                        string responseBody = JsonConvert.SerializeObject(authErr);
                        return Unauthorized(responseBody);
                    }
                }
                else
                {
                    _logging.Log(Level.Warning, "Invalid Authorization Header Scheme");
                    _logging.Log(Level.Debug, "Returning 401 Unauthorized Response");
                    authErr.SMSDirectoryData.Error = 401;
                    authErr.SMSDirectoryData.Result = "Authentication Failed";
                    String responseBody = JsonConvert.SerializeObject(authErr);
                    return Unauthorized(responseBody);
                }
            }
            else
            {
                // A request with no Authorization header is refused without any decoding.
                _logging.Log(Level.Warning, "Missing Authorization Header");

                _logging.Log(Level.Debug, "Returning 401 Unauthorized Response");
                authErr.SMSDirectoryData.Error = 401;
                authErr.SMSDirectoryData.Result = "Authentication Failed";
                string responseBody = JsonConvert.SerializeObject(authErr);
                return Unauthorized(responseBody);
            }
        }
        catch (Exception ex)
        {
            // The exception text goes to the log only; the sender sees a generic message pointing
            // at the logs.
            _logging.Log(Level.Error, $"Authorization Exception: {ex.Message}");
            _logging.Log(Level.Debug, "Returning 401 Unauthorized Response");
            authErr.SMSDirectoryData.Error = 401;
            authErr.SMSDirectoryData.Result = "Authorization Exception. Check solvoRia Logs";
            string responseBody = JsonConvert.SerializeObject(authErr);
            return Unauthorized(responseBody);
        }

        _logging.Log(Level.Info, $" Dumping data to: {filePath}");
        try
        {
            // A write failure is logged and the request continues, so the sender still gets its
            // normal reply.
            System.IO.File.WriteAllText(filePath, jsonBody);
        }
        catch (Exception writeEx)
        {
            _logging.Log(Level.Error, $"Failed to write dump file: {writeEx.Message}");
        }


        //Get Dump data
        var dump = new KamarDump();
        try
        {
            // On a JSON error dump keeps the empty KamarDump created above, so processing
            // continues with no sync type and ends in the plain OK.
            dump = JsonConvert.DeserializeObject<KamarDump>(jsonBody);
        }
        catch (Exception ex)
        {
            // Continue even if dump JSON deserialization had issues.
            _logging.Log(Level.Error, $"Failed to deserialize json: {ex.Message}");
        }

        // Get DateTime and Version
        string dateString = "";
        string versionString = "";
        // These two strings start the token input: datetime, version, a fixed literal, the
        // configured InfoURL and HashKey are concatenated in that order and passed to MD5encrypt,
        // e.g. datetime 1700 and version 4 begin the input with 17004; a null part adds nothing to
        // the concatenation.
        try
        {
            dateString = dump.SMSDirectoryData?.Datetime?.ToString();
            versionString = dump.SMSDirectoryData?.Version?.ToString();
        }
        catch
        {
            // Reached when deserialization returned null, because dump itself is dereferenced
            // without a null check before the null-conditional chain.
            _logging.Log(Level.Error, $"Failed to get the DateTime and Version.");

            _logging.Log(Level.Debug, "Returning 400 Bad Request");
            authErr.SMSDirectoryData.Error = 400;
            authErr.SMSDirectoryData.Result = "Invalid KAMAR Data: No Data";
            string responseBody = JsonConvert.SerializeObject(authErr);
            return BadRequest(responseBody);
        }

        // Calculate auth token and insert into response object
        response.SMSDirectoryData.AuthToken = _utilities.MD5encrypt(dateString + versionString + "solvoRia" + _settings.CurrentValue.Service.Kamar.InfoURL + _settings.CurrentValue.Service.Kamar.HashKey);

        // Process Check Request
        if(dump.SMSDirectoryData?.Sync?.ToLower() == "check"){
            // Only a check, matched case-insensitively, gets a body; a missing Sync compares as
            // null and falls through to the empty OK.
            _logging.Log(Level.Debug, $"Creating Check Response...");
            var checkOptions = new KamarResponse.Option();
            // Students advertise details, groups and passwords; staff below set details and
            // passwords but leave Groups at its default.
            checkOptions.Students.Details = true;
            checkOptions.Students.Groups = true;
            checkOptions.Students.Passwords = true;
            // The second argument picks the set: false fills Required and true fills Optional,
            // first for students and then for staff.
            checkOptions.Students.Fields.Required = response.GetFieldSet("students", false);
            checkOptions.Students.Fields.Optional = response.GetFieldSet("students", true);

            checkOptions.Staff.Details = true;
            checkOptions.Staff.Passwords = true;
            checkOptions.Staff.Fields.Required = response.GetFieldSet("staff", false);
            checkOptions.Staff.Fields.Optional = response.GetFieldSet("staff", true);

            // Check replies also carry the configured InfoURL and privacy statement from the
            // current settings.
            response.SMSDirectoryData.Infourl = _settings.CurrentValue.Service.Kamar.InfoURL;
            response.SMSDirectoryData.Privacystatement = _settings.CurrentValue.Service.Kamar.PrivacyStatement;
            response.SMSDirectoryData.Options = checkOptions;

            _logging.Log(Level.Debug, $"Serializing Check Response Message...");
            String responseBody = JsonConvert.SerializeObject(response);

            _logging.Log(Level.Debug, $"Returning Response Result: {response.SMSDirectoryData.Result}");

            _logging.Log(Level.Info, $"Sending {dump?.SMSDirectoryData?.Sync?.ToUpper()} Response");
            // Returned as content with an explicit JSON media type, so the already serialized
            // string is sent as it is.
            return Content(responseBody, "application/json");
        }

        // Standard OK request
        return Ok();
    }


    /// <summary>
    /// Main endpoint: rejects the request unless Kamar is the configured SMS, parses the body,
    /// authorises, then answers a check, queues a part or full sync, or returns 400 for other or
    /// missing sync types. The scope factory is injected into the action so background work can
    /// create services that outlive the request.
    /// </summary>
    [HttpPost]
    public async Task<IActionResult> Index([FromServices] IServiceScopeFactory serviceScopeFactory)
    {
        _logging.Log(Level.Info, "Processing HTTP POST Request");

        string jsonBody = await Request.GetRawBodyAsync();

        //Read current version of the torveDex API
        var serviceName = Assembly.GetEntryAssembly()?.GetName().Name ?? "solvoRia";
        // Same three-part version as Dump, with its own fallback.
        var serviceVersion = Assembly.GetEntryAssembly()?.GetName().Version?.ToString(3) ?? "3.1.2";

        var dataString = "";
        var versionString = "";
        // Set only on a credential match; every other outcome of the authorisation block returns
        // early.
        bool authorised = false;
        // Replaced by the deserialized body and may become null, which is checked only after
        // authorisation.
        KamarData.Rootobject kamarData = new();

        var response = new KamarResponse();
        response.SMSDirectoryData.Error = 0;
        response.SMSDirectoryData.Result = "OK";
        response.SMSDirectoryData.Service = serviceName;
        response.SMSDirectoryData.Version = serviceVersion;
        response.SMSDirectoryData.Status = "Ready";

        var authErr = new KamarStandardResponse();
        authErr.SMSDirectoryData.Error = 0;
        authErr.SMSDirectoryData.Result = "OK";

        //Create data dump file
        var logLevel = _configuration["Logging:LogLevel:Default"];
        // The raw body is saved only when the default log level is exactly Debug, and this runs
        // before the configuration and credential checks, so rejected requests are saved too.
        if (logLevel == "Debug")
        {
            // Any failure in building the path, creating Data or writing the file is logged and
            // ignored, so the dump never blocks processing.
            try
            {
                // Find Data folder by using BaseDirectory and append a trailing separator if not present
                var baseDirectory = AppDomain.CurrentDomain.BaseDirectory;
                if (!baseDirectory.EndsWith(Path.DirectorySeparatorChar))
                {
                    baseDirectory += Path.DirectorySeparatorChar;
                }

                var uploadsFolder = Path.Combine(baseDirectory, "Data");
                if (!Directory.Exists(uploadsFolder))
                {
                    Directory.CreateDirectory(uploadsFolder);
                }

                DateTime dt = DateTime.Now;
                // Same file naming as Dump.
                string dtString = dt.ToString("ddMMyy-HHmmss");
                var filePath = Path.Combine(uploadsFolder, "KamarData-" + dtString + ".json");
                System.IO.File.WriteAllText(filePath, jsonBody);
            }
            catch (Exception ex)
            {
                _logging.Log(Level.Error, $"Error while writing dumping Kamar data to file: {ex.Message}");
            }
        }

        // Checked before parsing or authorising; a null Service section counts as not configured,
        // so the later Service.Kamar reads never see a null Service.
        if (_settings.CurrentValue.Service == null || _settings.CurrentValue.Service.SMS != Settings.SMS.KAMAR)
        {
            _logging.Log(Level.Info, "solvoRia is not currently configured for processing data from Kamar.");
            // A hand-built JSON string that carries the service name and version with error 400
            // and status Error.
            return BadRequest("{\"SMSDirectoryData\": {\"error\": 400,\"result\": \"Not Configured for Kamar\",\"service\": \"" + serviceName + "\",\"version\": \"" + serviceVersion + "\",\"status\": \"Error\"}}");
        }
        else
        {
            try
            {
                // Only JsonException is caught here; a null result is left for the check after
                // authorisation.
                kamarData = JsonConvert.DeserializeObject<KamarData.Rootobject>(jsonBody);
            }
            catch (JsonException ex)
            {
                _logging.Log(Level.Error, $"JSON Deserialization Error: {ex.Message}");
                return BadRequest("{\"SMSDirectoryData\": {\"error\": 400,\"result\": \"JSON Deserialization Error. Check solvoRia Logs\",\"service\": \"" + serviceName + "\",\"version\": \"" + serviceVersion + "\",\"status\": \"Error\"}}");
            }

            //Authorise Data Request
            try
            {
                // Same Basic handling as Dump, except that success sets authorised.
                if (Request.Headers.ContainsKey("Authorization"))
                {
                    _logging.Log(Level.Debug, "Request Contains Authorization Header");

                    _logging.Log(Level.Debug, "Parsing Authorization Header");
                    // Parse failures, bad Base64 or a missing colon all land in the catch below
                    // and become 401.
                    AuthenticationHeaderValue authValues = AuthenticationHeaderValue.Parse((string)Request.Headers["Authorization"]);
                    _logging.Log(Level.Debug, $"Authorization Scheme: {authValues.Scheme}");

                    if (authValues.Scheme == "Basic")
                    {
                        byte[] authHeaderBytes = Convert.FromBase64String(authValues.Parameter);
                        // Splitting into at most two parts keeps any colons after the first inside
                        // the password.
                        string[] authHeaderDecodedBytes = Encoding.UTF8.GetString(authHeaderBytes).Split(':', 2);
                        var authHeaderUsername = authHeaderDecodedBytes[0];
                        var authHeaderPassword = authHeaderDecodedBytes[1];
                        _logging.Log(Level.Debug, $"Authorization Username: {authHeaderUsername}");
                        _logging.Log(Level.Debug, "Authorization Password: ********");

                        _logging.Log(Level.Debug, "Validating Authorization Credentials");
                        //Validate credentials against those in appsettings.json
                        if (authHeaderUsername == _settings.CurrentValue.Service.Kamar.ApiUsername && authHeaderPassword == _settings.CurrentValue.Service.Kamar.ApiPassword)
                        {
                            // Both username and password matched the current settings by ordinal
                            // comparison.
                            authorised = true;
                            _logging.Log(Level.Info, "Authorization Successful");
                        }
                        else
                        {
                            _logging.Log(Level.Warning, "Authorization Credentials are Invalid");

                            _logging.Log(Level.Debug, "Returning 401 Unauthorized Response");
                            authErr.SMSDirectoryData.Error = 401;
                            authErr.SMSDirectoryData.Result = "Authentication Failed";
                            String responseBody = JsonConvert.SerializeObject(authErr);
                            return Unauthorized(responseBody);
                        }
                    }
                    else
                    {
                        _logging.Log(Level.Warning, "Invalid Authorization Header Scheme");
                        _logging.Log(Level.Debug, "Returning 401 Unauthorized Response");
                        authErr.SMSDirectoryData.Error = 401;
                        authErr.SMSDirectoryData.Result = "Authentication Failed";
                        String responseBody = JsonConvert.SerializeObject(authErr);
                        return Unauthorized(responseBody);
                    }
                }
                else
                {
                    _logging.Log(Level.Warning, "Missing Authorization Header");

                    _logging.Log(Level.Debug, "Returning 401 Unauthorized Response");
                    authErr.SMSDirectoryData.Error = 401;
                    authErr.SMSDirectoryData.Result = "Authentication Failed";
                    String responseBody = JsonConvert.SerializeObject(authErr);
                    return Unauthorized(responseBody);
                }
            }
            catch (Exception ex)
            {
                // Exception details go to the log; the sender only sees a generic message.
                _logging.Log(Level.Error, $"Authorization Exception: {ex.Message}");
                _logging.Log(Level.Debug, "Returning 401 Unauthorized Response");
                authErr.SMSDirectoryData.Error = 401;
                authErr.SMSDirectoryData.Result = "Authorization Exception. Check solvoRia Logs";
                String responseBody = JsonConvert.SerializeObject(authErr);
                return Unauthorized(responseBody);
            }


            if (authorised)
            {

                // Reached only after the credentials pass, so an unauthenticated caller gets 401
                // even when the body is empty or not Kamar data.
                if (kamarData == null || kamarData.SMSDirectoryData == null)
                {
                    _logging.Log(Level.Error, "No Directory Data in Body of Request");

                    _logging.Log(Level.Debug, "Returning 400 Bad Request");
                    authErr.SMSDirectoryData.Error = 400;
                    authErr.SMSDirectoryData.Result = "Invalid KAMAR Data: No Data";
                    string responseBody = JsonConvert.SerializeObject(authErr);
                    return BadRequest(responseBody);
                }

                //Get DateTime and Version
                try
                {
                    // Datetime and Version, followed by a fixed literal, InfoURL and HashKey in
                    // that order, form the MD5encrypt input, e.g. datetime 1700 and version 4
                    // start it with 17004; if reading either value throws, the catch answers 400.
                    dataString = kamarData.SMSDirectoryData.Datetime.ToString();
                    versionString = kamarData.SMSDirectoryData.Version.ToString();

                }
                catch
                {
                    _logging.Log(Level.Error, $"Failed to get the DateTime and Version.");

                    _logging.Log(Level.Debug, "Returning 400 Bad Request");
                    authErr.SMSDirectoryData.Error = 400;
                    authErr.SMSDirectoryData.Result = "Invalid KAMAR Data: No Data";
                    string responseBody = JsonConvert.SerializeObject(authErr);
                    return BadRequest(responseBody);
                }

                //Calculate Auth Token
                response.SMSDirectoryData.AuthToken = _utilities.MD5encrypt(dataString + versionString + "solvoRia" + _settings.CurrentValue.Service.Kamar.InfoURL + _settings.CurrentValue.Service.Kamar.HashKey);


                // A missing Sync ends in the 400 of the else branch; present values are compared
                // in lower case, so CHECK, Check and check all match.
                if (kamarData.SMSDirectoryData.Sync != null)
                {
                    _logging.Log(Level.Info, "Request Type: " + kamarData.SMSDirectoryData.Sync.ToUpper());
                    _logging.Log(Level.Debug, "SMS:         " + kamarData.SMSDirectoryData.Sms);
                    _logging.Log(Level.Debug, "Version:     " + kamarData.SMSDirectoryData.Version);
                    // Only the first school is logged; the null-conditional chain logs an empty
                    // value when Schools is missing or empty.
                    _logging.Log(Level.Debug, "MoE Number:  " + kamarData.SMSDirectoryData.Schools?.FirstOrDefault()?.MoeCode?.ToString());
                    _logging.Log(Level.Debug, "School:      " + kamarData.SMSDirectoryData.Schools?.FirstOrDefault()?.Name);


                    // **** CHECK TYPE ****
                    // Advise solvoRia availbale fields etc
                    if (kamarData.SMSDirectoryData.Sync.ToLower() == "check")
                    {
                        _logging.Log(Level.Debug, $"Creating Check Response...");
                        // Same option set that Dump returns for a check.
                        var checkOptions = new KamarResponse.Option();
                        checkOptions.Students.Details = true;
                        checkOptions.Students.Groups = true;
                        checkOptions.Students.Passwords = true;
                        checkOptions.Students.Fields.Required = response.GetFieldSet("students", false);
                        checkOptions.Students.Fields.Optional = response.GetFieldSet("students", true);

                        checkOptions.Staff.Details = true;
                        checkOptions.Staff.Passwords = true;
                        checkOptions.Staff.Fields.Required = response.GetFieldSet("staff", false);
                        checkOptions.Staff.Fields.Optional = response.GetFieldSet("staff", true);

                        response.SMSDirectoryData.Infourl = _settings.CurrentValue.Service.Kamar.InfoURL;
                        response.SMSDirectoryData.Privacystatement = _settings.CurrentValue.Service.Kamar.PrivacyStatement;
                        response.SMSDirectoryData.Options = checkOptions;

                        _logging.Log(Level.Debug, $"Serializing Check Response Message...");
                        String responseBody = JsonConvert.SerializeObject(response);

                        _logging.Log(Level.Debug, $"Returning Response Result: {response.SMSDirectoryData.Result}");

                        _logging.Log(Level.Info, $"Sending {kamarData.SMSDirectoryData.Sync.ToUpper()} Response");
                        return Content(responseBody, "application/json");
                    }

                    // Part and full share one path; they differ only in which settings switch is
                    // consulted.
                    if (kamarData.SMSDirectoryData.Sync.ToLower() == "part" || kamarData.SMSDirectoryData.Sync.ToLower() == "full")
                    {
                        // Logs each list's Count value next to the actual length of its Data
                        // array, so a mismatch shows in debug logs.
                        if (kamarData.SMSDirectoryData.Staff != null)
                            _logging.Log(Level.Debug, "Staff:       " + kamarData.SMSDirectoryData.Staff?.Count + " / " + kamarData.SMSDirectoryData.Staff?.Data?.Length);
                        if (kamarData.SMSDirectoryData.Students != null)
                            _logging.Log(Level.Debug, "Students:    " + kamarData.SMSDirectoryData.Students?.Count + " / " + kamarData.SMSDirectoryData.Students?.Data?.Length);

                        // The General page's switches decide whether full and part syncs are processed.
                        bool isFull = kamarData.SMSDirectoryData.Sync.ToLower() == "full";
                        // Example: a full sync with FullSync false returns here, while a part sync
                        // with PartSync true continues; the reply is authErr, still code 0 and OK,
                        // so the sender sees success although nothing was processed.
                        if (!(isFull ? _settings.CurrentValue.Service.Kamar.FullSync : _settings.CurrentValue.Service.Kamar.PartSync))
                        {
                            _logging.Log(Level.Warning, $"Processing of '{kamarData.SMSDirectoryData.Sync.ToUpper()}' sync data is switched off. The data has not been processed.");
                            return Content(JsonConvert.SerializeObject(authErr), "application/json");
                        }

                        //Create a SyncJob and pass to KamarService for processing
                        _logging.Log(Level.Info, "Creating Sync Job...");
                        // The job is created with the upper-case sync type, PART or FULL, and its
                        // JobCode and LogFile are logged so the background run can be traced.
                        var syncJob = _utilities.GenerateSyncJob(kamarData.SMSDirectoryData.Sync.ToUpper());
                        _logging.Log(Level.Info, "Job Code: " + syncJob.JobCode);
                        _logging.Log(Level.Info, "Log File: " + syncJob.LogFile);

                        _logging.Log(Level.Info, "Passing data to Pre-processor. Check job log file for further information.");


                        // May run after the response has been sent, when the request's scoped
                        // services are already disposed, so it opens its own scope, resolves
                        // KamarService there and disposes the scope when pre-processing completes;
                        // kamarData and syncJob are captured from the enclosing method.
                        async Task PreProcessKamarDataInNewScope()
                        {
                            // Pre-processing starts no sooner than 500 ms after the task begins.
                            await Task.Delay(500);

                            using (var scope = serviceScopeFactory.CreateScope())
                            {
                                // Resolve KamarService from new scope
                                var preProcessService = scope.ServiceProvider.GetRequiredService<KamarService>(); ;

                                // Invoke service method without CancellationToken Exception
                                await preProcessService.PreProcessKamarDataAsync(kamarData, syncJob);
                            }
                        }


                        _logging.Log(Level.Debug, "Executing Pre-Process Kamar Data.");


                        // Not awaited: the reply below goes out without waiting for
                        // pre-processing, and exceptions thrown inside the background task do not
                        // reach this method.
                        Task.Run(PreProcessKamarDataInNewScope);

                        _logging.Log(Level.Debug, "Serializing Response Message");
                        // authErr still holds code 0 and OK here, so it serves as the
                        // acknowledgement that the sync was queued.
                        String responseBody = JsonConvert.SerializeObject(authErr);
                        _logging.Log(Level.Debug, $"Returning Response Result: {authErr.SMSDirectoryData.Result}");

                        _logging.Log(Level.Info, $"Sending {kamarData.SMSDirectoryData.Sync.ToUpper()} Response");
                        return Content(responseBody, "application/json");
                    }

                    // Sync was present but matched none of check, part or full.
                    _logging.Log(Level.Error, "Invalid KAMAR Data: Unknown Sync Type");

                    _logging.Log(Level.Debug, "Returning 400 Bad Request");
                    authErr.SMSDirectoryData.Error = 400;
                    authErr.SMSDirectoryData.Result = "Invalid KAMAR Data: Unknown Sync Type";
                    string responseBody2 = JsonConvert.SerializeObject(authErr);
                    return BadRequest(responseBody2);
                }
                else
                {
                    // The body was authorised and parsed but has no Sync value.
                    _logging.Log(Level.Error, "Invalid KAMAR Data: Missing 'Sync' parameter");

                    _logging.Log(Level.Debug, "Returning 400 Bad Request");
                    authErr.SMSDirectoryData.Error = 400;
                    authErr.SMSDirectoryData.Result = "Invalid KAMAR Data: Missing 'Sync' parameter";
                    string responseBody2 = JsonConvert.SerializeObject(authErr);
                    return BadRequest(responseBody2);
                }
            }

            _logging.Log(Level.Warning, "Invalid Credentials");
            _logging.Log(Level.Debug, "Returning 401 Unauthorized Response");
            authErr.SMSDirectoryData.Error = 401;
            authErr.SMSDirectoryData.Result = "Invalid Credentials";
            string responseBody3 = JsonConvert.SerializeObject(authErr);
            return Unauthorized(responseBody3);
        }

    }
}
