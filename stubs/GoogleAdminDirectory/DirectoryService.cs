// Stand-in for the Google Admin SDK Directory API client (package Google.Apis.Admin.Directory.directory_v1,
// not served here). Only the types and members the program calls. Google Workspace cannot be reached from
// here, so inserting a user records it in google-users.json beside the program instead.
using System.Text.Json;

using Google.Apis.Services;

namespace Google.Apis.Admin.Directory.directory_v1
{
    public class DirectoryService
    {
        public DirectoryService(BaseClientService.Initializer initializer)
        {
            Users = new UsersResource();
        }

        public UsersResource Users { get; }

        public class Scope
        {
            public const string AdminDirectoryUser = "https://www.googleapis.com/auth/admin.directory.user";
        }
    }

    public class UsersResource
    {
        public static string StoreFile => Path.Combine(AppContext.BaseDirectory, "google-users.json");

        public InsertRequest Insert(Data.User body) => new InsertRequest(body);

        public class InsertRequest
        {
            private readonly Data.User _body;

            public InsertRequest(Data.User body)
            {
                _body = body;
            }

            public Data.User Execute()
            {
                lock (typeof(UsersResource))
                {
                    var users = File.Exists(StoreFile) ? JsonSerializer.Deserialize<List<Data.User>>(File.ReadAllText(StoreFile)) : new List<Data.User>();
                    if (users.Any(u => string.Equals(u.PrimaryEmail, _body.PrimaryEmail, StringComparison.OrdinalIgnoreCase)))
                    {
                        throw new InvalidOperationException($"Entity already exists: {_body.PrimaryEmail}");
                    }
                    users.Add(_body);
                    File.WriteAllText(StoreFile, JsonSerializer.Serialize(users, new JsonSerializerOptions { WriteIndented = true }));
                }
                return _body;
            }
        }
    }
}

namespace Google.Apis.Admin.Directory.directory_v1.Data
{
    public class User
    {
        public string PrimaryEmail { get; set; }
        public UserName Name { get; set; }
        // Kept in memory only: the record file holds no passwords.
        [System.Text.Json.Serialization.JsonIgnore]
        public string Password { get; set; }
    }

    public class UserName
    {
        public string GivenName { get; set; }
        public string FamilyName { get; set; }
        public string FullName { get; set; }
    }
}
