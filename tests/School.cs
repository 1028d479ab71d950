/*
 * Builds the school configuration and data the tests share. That covers settings for a directory
 * rooted at DC=school,DC=local, the JSON shape the app reads them from, and a private copy of the
 * seeded directory store. Helpers look up objects and attribute values in that store's JSON file.
 * Student() gives the user the sync is expected to place at Year9Dn.
 */
using System.Text.Json;
using static torveDex.Data.Settings;

namespace torveDex.Tests;

/// <summary>A school configured against a fresh copy of the seed directory.</summary>
internal static class School
{
    public const string Root = "DC=school,DC=local";
    public const string Students = "OU=Students," + Root;
    public const string Groups = "OU=Groups," + Root;

    public static Settings Settings(bool auditMode = false)
    {
        // Null arguments suffice for EncryptString here, so the directory credentials are stored
        // encrypted.
        var utilities = new Utilities(null, null);
        var settings = new Settings { Version = new Version(3, 1, 2) };
        settings.Service.AuditMode = auditMode;
        settings.ActiveDirectory = new ADObject { DomainName = "school.local", DomainController = "dc1.school.local", Username = utilities.EncryptString("Administrator"), Password = utilities.EncryptString("Pa55w0rd!") };
        var students = settings.Students;
        students.Process = true;
        students.ProcessAttributes = true;
        // Four OUs: the base, one each for year levels 9 and 10, and one for leavers.
        students.OUs = new() { new() { Type = "Base", DN = Students }, new() { Type = "Year 9", DN = "OU=Year 9," + Students }, new() { Type = "Year 10", DN = "OU=Year 10," + Students }, new() { Type = "Leaver", DN = "OU=Leavers," + Students } };
        // Values use placeholders such as {username} and {firstname}, filled in per user.
        students.ADAttributes = new() { new() { Attribute = "sAMAccountName", Value = "{username}" }, new() { Attribute = "givenName", Value = "{firstname}" }, new() { Attribute = "sn", Value = "{lastname}" },
            new() { Attribute = "userPrincipalName", Value = "{username}@school.local" }, new() { Attribute = "cn", Value = "{firstname} {lastname}" }, new() { Attribute = "displayName", Value = "{firstname} {lastname}" }, new() { Attribute = "mail", Value = "{username}@school.local" } };
        students.ADGroups = new UserObject.ADGroup { Process = true, Year = true, Groups = new() { new() { Type = UserObject.ADGroup.GroupType.Year9, Dn = "CN=Year 9," + Groups }, new() { Type = UserObject.ADGroup.GroupType.Year10, Dn = "CN=Year 10," + Groups } } };
        students.Leavers.Process = true;
        students.Leavers.DisableAccountImmediately = true;
        // One Year group type read from KAMAR and placed in the Groups OU, with name and
        // description updates switched on.
        settings.Groups = new() { new GroupObject { Type = "Year", SMS = SMS.KAMAR, OU = Groups, Process = true, ProcessStudents = true, UpdateName = true, UpdateDescription = true } };
        return settings;
    }

    /// <summary>
    /// The app reads its settings under a Config key, so the object is wrapped in one.
    /// </summary>
    public static string Json(Settings settings) => JsonSerializer.Serialize(new { Config = settings });

    /// <summary>Points the directory stand-in at a new copy of the seed and returns its path.</summary>
    public static string NewDirectory()
    {
        // The N format gives 32 hex digits without hyphens, so each call names a new file.
        var path = Path.Combine(Path.GetTempPath(), $"directory-{Guid.NewGuid():N}.json");
        File.WriteAllText(path, AppFactory.Shipped("stubs/DirectoryServices/directory.json"));
        // The variable is process-wide, so the most recent call decides which copy any app started
        // afterwards uses.
        Environment.SetEnvironmentVariable("DIRECTORY_STORE", path);
        return path;
    }

    /// <summary>The stored object of a DN, or null.</summary>
    public static JsonElement? Find(string directory, string dn) => JsonDocument.Parse(File.ReadAllText(directory)).RootElement.GetProperty("objects").EnumerateArray()
        .Cast<JsonElement?>().FirstOrDefault(o => string.Equals(o.Value.GetProperty("dn").GetString(), dn, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Returns the first value of the named attribute, matching the name regardless of case, or
    /// null if the object has none. obj must not be null, because .Value is read.
    /// </summary>
    public static string Attribute(JsonElement? obj, string name) => obj.Value.GetProperty("attributes").EnumerateObject()
        .Where(a => a.Name.Equals(name, StringComparison.OrdinalIgnoreCase)).Select(a => a.Value[0].ToString()).FirstOrDefault();

    /// <summary>Where the sync puts Student() in the seed directory.</summary>
    public const string Year9Dn = "CN=Aroha Smith,OU=Year 9," + Students;

    /// <summary>
    /// Year level defaults to 9, matching Year9Dn, and the start date is the current day.
    /// </summary>
    public static SyncData.User Student(int year = 9) => new()
    {
        UserType = SyncData.UserType.Student, SMSId = "1234", FirstName = "Aroha", LastName = "Smith", Username = "asmith", Password = "Pa55word!", YearLevel = year, StartDate = DateTime.Today
    };
}
