// Stand-in for Active Directory, which cannot be had here (the System.DirectoryServices packages run on Windows
// only). The directory tree lives in a JSON file: directory.json beside the program, or the file that the
// environment variable DIRECTORY_STORE names. It is read on first use and written after every change.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace System.DirectoryServices
{
    /// <summary>One directory object: its DN, attributes (objectClass among them), password and account flags.</summary>
    internal sealed class DirObject
    {
        [JsonPropertyName("dn")] public string DN { get; set; }
        [JsonPropertyName("attributes")] public Dictionary<string, List<object>> Attributes { get; set; } = new(StringComparer.OrdinalIgnoreCase);
        [JsonPropertyName("passwordHash")] public string PasswordHash { get; set; }
        [JsonPropertyName("enabled")] public bool Enabled { get; set; } = true;
        [JsonPropertyName("passwordNeverExpires")] public bool PasswordNeverExpires { get; set; }
        [JsonPropertyName("userCannotChangePassword")] public bool UserCannotChangePassword { get; set; }
        [JsonPropertyName("allowReversiblePasswordEncryption")] public bool AllowReversiblePasswordEncryption { get; set; }
        [JsonPropertyName("passwordExpired")] public bool PasswordExpired { get; set; }

        public bool Is(string objectClass) => Has("objectClass", objectClass);

        /// <summary>True when one of the attribute's values is this text, compared case-insensitively.</summary>
        public bool Has(string attribute, string value) => Values(attribute).Any(v => string.Equals(v?.ToString(), value, StringComparison.OrdinalIgnoreCase));

        /// <summary>Stored values, with distinguishedName, name and cn taken from the DN.</summary>
        public List<object> Values(string attribute)
        {
            if (attribute.Equals("distinguishedName", StringComparison.OrdinalIgnoreCase)) return new List<object> { DN };
            if (attribute.Equals("name", StringComparison.OrdinalIgnoreCase)) return new List<object> { DnName.Value(DN) };
            if (attribute.Equals("cn", StringComparison.OrdinalIgnoreCase) && DnName.Rdn(DN).StartsWith("CN=", StringComparison.OrdinalIgnoreCase)) return new List<object> { DnName.Value(DN) };
            return Attributes.TryGetValue(attribute, out var values) ? values : new List<object>();
        }
    }

    /// <summary>Distinguished name helpers; commas escaped with a backslash stay inside their part.</summary>
    internal static class DnName
    {
        public static List<string> Parts(string dn)
        {
            var parts = new List<string>();
            var current = new StringBuilder();
            for (int i = 0; i < dn.Length; i++)
            {
                if (dn[i] == '\\' && i + 1 < dn.Length) { current.Append(dn[i]).Append(dn[++i]); continue; }
                if (dn[i] == ',') { parts.Add(current.ToString().Trim()); current.Clear(); continue; }
                current.Append(dn[i]);
            }
            parts.Add(current.ToString().Trim());
            return parts;
        }

        public static string Rdn(string dn) => Parts(dn)[0];
        public static string Value(string dn) => Rdn(dn).Substring(Rdn(dn).IndexOf('=') + 1);
        public static string Parent(string dn) => string.Join(",", Parts(dn).Skip(1));
        public static bool Same(string a, string b) => string.Equals(Normal(a), Normal(b), StringComparison.OrdinalIgnoreCase);
        public static string Normal(string dn) => dn == null ? null : string.Join(",", Parts(dn));
        public static bool IsUnder(string dn, string root) => Normal(dn).EndsWith("," + Normal(root), StringComparison.OrdinalIgnoreCase);

        /// <summary>"school.local" as "DC=school,DC=local".</summary>
        public static string FromDomain(string domain) => string.Join(",", domain.Split('.').Select(p => "DC=" + p));
    }

    internal static class DirectoryStore
    {
        private static readonly object Sync = new();
        private static string _loadedPath;
        private static List<DirObject> _objects;

        public static string FilePath => Environment.GetEnvironmentVariable("DIRECTORY_STORE") is { Length: > 0 } path ? path : Path.Combine(AppContext.BaseDirectory, "directory.json");

        public static T Read<T>(Func<List<DirObject>, T> read)
        {
            lock (Sync) { Load(); return read(_objects); }
        }

        public static void Change(Action<List<DirObject>> change)
        {
            lock (Sync)
            {
                Load();
                change(_objects);
                File.WriteAllText(_loadedPath, JsonSerializer.Serialize(new { objects = _objects }, new JsonSerializerOptions { WriteIndented = true }));
            }
        }

        private static void Load()
        {
            var path = FilePath;
            if (path == _loadedPath) return;
            var objects = JsonDocument.Parse(File.ReadAllText(path)).RootElement.GetProperty("objects").Deserialize<List<DirObject>>();
            foreach (var obj in objects)
            {
                obj.Attributes = obj.Attributes.ToDictionary(a => a.Key, a => a.Value.Select(FromJson).ToList(), StringComparer.OrdinalIgnoreCase);
            }
            _objects = objects;
            _loadedPath = path;
        }

        // Numbers come back as Int32 where they fit (groupType is read as an int), text as string.
        private static object FromJson(object value) => value is JsonElement e
            ? e.ValueKind == JsonValueKind.Number ? (e.TryGetInt32(out int i) ? i : e.GetInt64()) : e.ToString()
            : value;

        public static DirObject Find(List<DirObject> objects, string dn) => objects.FirstOrDefault(o => DnName.Same(o.DN, dn));

        /// <summary>The stored object of a DN, or null.</summary>
        public static DirObject Get(string dn) => Read(objects => Find(objects, dn));

        /// <summary>A copy of the stored values of an attribute; none when the object or attribute is missing.</summary>
        public static List<object> Values(string dn, string attribute) => Read(objects => Find(objects, dn)?.Values(attribute).ToList() ?? new List<object>());

        public static string Hash(string password) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(password ?? string.Empty)));

        /// <summary>The DNS domain of the directory, e.g. "school.local" for DC=school,DC=local.</summary>
        public static string Domain => Read(objects =>
        {
            var root = objects.First(o => o.Is("domainDNS"));
            return string.Join(".", DnName.Parts(root.DN).Select(p => p.Substring(3)));
        });

        /// <summary>Server and domain names that reach this directory: none, the domain, or a host in it.</summary>
        public static bool Serves(string server) => string.IsNullOrEmpty(server)
            || server.Equals(Domain, StringComparison.OrdinalIgnoreCase)
            || server.EndsWith("." + Domain, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Checks a bind: "user", "DOMAIN\user" or "user@domain" must be an enabled account with this password.
        /// </summary>
        public static bool CheckCredentials(string username, string password)
        {
            if (username == null) return true;
            var sam = username.Contains('\\') ? username.Substring(username.IndexOf('\\') + 1) : username.Split('@')[0];
            return Read(objects => objects.Any(o => o.Is("user") && o.Enabled && o.PasswordHash == Hash(password) && o.Has("sAMAccountName", sam)));
        }

        /// <summary>Moves an object and everything below it to a new DN, and follows it in every DN-valued attribute.</summary>
        public static void Relocate(List<DirObject> objects, string oldDn, string newDn)
        {
            if (Find(objects, newDn) != null) throw new DirectoryServicesCOMException("The object already exists.", unchecked((int)0x80071392));
            if (Find(objects, DnName.Parent(newDn)) == null) throw NoSuchObject();
            string Move(string dn) => DnName.Same(dn, oldDn) ? newDn : DnName.IsUnder(dn, oldDn) ? DnName.Normal(dn).Substring(0, DnName.Normal(dn).Length - DnName.Normal(oldDn).Length) + newDn : dn;
            foreach (var obj in objects)
            {
                obj.DN = Move(obj.DN);
                foreach (var values in obj.Attributes.Values)
                {
                    for (int i = 0; i < values.Count; i++)
                    {
                        if (values[i] is string s && s.Contains('=')) values[i] = Move(s);
                    }
                }
            }
        }

        /// <summary>Deletes an object and drops it from every DN-valued attribute.</summary>
        public static void Delete(List<DirObject> objects, string dn)
        {
            objects.RemoveAll(o => DnName.Same(o.DN, dn));
            foreach (var values in objects.SelectMany(o => o.Attributes.Values))
            {
                values.RemoveAll(v => v is string s && DnName.Same(s, dn));
            }
        }

        public static DirectoryServicesCOMException NoSuchObject() => new("There is no such object on the server.", unchecked((int)0x80072030));
    }
}
