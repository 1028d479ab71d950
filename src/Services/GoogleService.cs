/*
 * Creates users in Google Workspace through the Admin SDK Directory API. When an API user is
 * configured, the constructor loads a service-account key file from the application folder, scopes
 * it to directory user management, acts as that API user and builds a DirectoryService. AddUser
 * then sends one insert request with that service. The credential and service live in static
 * fields, so all instances share them, and each constructor run with an API user replaces them.
 */
using Google.Apis.Admin.Directory.directory_v1;
using Google.Apis.Admin.Directory.directory_v1.Data;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Services;

using Microsoft.Extensions.Options;

using System;
using System.IO;

using torveDex.Data;

using static Google.Apis.Admin.Directory.directory_v1.DirectoryService;

namespace torveDex.Services
{
    public class GoogleService
    {
        private IOptionsMonitor<Settings> _settings;
        private ISyncLoggingService _logging;

        public GoogleService(IOptionsMonitor<Settings> settings, ISyncLoggingService logging)
        {
            _settings = settings;
            _logging = logging;
            // With no API user configured nothing is built here; the static service then stays
            // null unless an earlier instance assigned it, and AddUser's call fails into its
            // catch.
            if (!string.IsNullOrEmpty(_settings.CurrentValue.GoogleAPI.APIUser))
            {
                apiUser = _settings.CurrentValue.GoogleAPI.APIUser;
                credential = GoogleCredential.FromFile(authfile).CreateScoped(scopes).CreateWithUser(apiUser);
                service = new DirectoryService(new BaseClientService.Initializer
                {
                    HttpClientInitializer = credential,
                });
            }
        }

        public void AddUser(string firstName, string lastName, string email, string password, string LogFile)
        {
            try
            {
                _logging.Log(Level.Debug, $"Calling Google API: UsersResource.InsertRequest", LogFile);
                _logging.Log(Level.Debug, $"Calling Google API: Email: {email} | GivenName = {firstName} | FamilyName = {lastName} | Password = ********", LogFile);

                // FullName is the first and last names joined by one space.
                var newUser = new Google.Apis.Admin.Directory.directory_v1.Data.User
                {
                    PrimaryEmail = email,
                    Name = new Google.Apis.Admin.Directory.directory_v1.Data.UserName { GivenName = firstName, FamilyName = lastName, FullName = firstName + " " + lastName },
                    Password = password
                };

                // Insert the user.
                UsersResource.InsertRequest request = service.Users.Insert(newUser);
                // Execute runs synchronously. Errors are logged and not rethrown, so the caller
                // gets no signal that the user was not created.
                request.Execute();
            }
            catch (System.Exception ex)
            {
                _logging.Log(Level.Error, $"An error occurred while adding user to Google Workspace. Message: {ex.Message}", LogFile);
                if (ex.InnerException != null)
                {
                    _logging.Log(Level.Debug, $"Google API Exception: {ex.InnerException.Message}", LogFile);
                    _logging.Log(Level.Debug, $"Google API Exception Source: {ex.InnerException.Source}", LogFile);
                    _logging.Log(Level.Debug, $"Google API Stack Trace:", LogFile);
                    _logging.Log(Level.Debug, ex.InnerException.StackTrace.ToString(), LogFile);
                }
            }
        }

        /// <summary>
        /// Static fields are initialised before any instance exists, so the constructor can use
        /// authfile and scopes even though they are declared below it.
        /// </summary>
        public static string authfile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "google.json");
        public static string[] scopes = new string[] { Scope.AdminDirectoryUser };
        private static string apiUser = string.Empty;
        public static GoogleCredential credential;
        public static DirectoryService service;
    }
}
