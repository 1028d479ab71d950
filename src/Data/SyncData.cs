/*
 * Holds one snapshot of sync data in a form that serializes to JSON or XML: school details, staff
 * and student user records, and groups. Staff and students share the User class, with UserType
 * telling them apart and separate blocks for student-only and staff-only fields. Group membership
 * is kept on each user as a list of strings, and every collection starts empty rather than null.
 */
using System.ComponentModel.DataAnnotations.Schema;
using System.Text.Json.Serialization;
using System.Xml.Serialization;

using static torveDex.Data.SyncData;

// ReSharper disable once CheckNamespace
namespace torveDex.Data;

public partial class SyncData
{
    public SchoolDetail School { get; set; } = new SchoolDetail();
    public List<User> Staff { get; set; } = new List<User>();
    public List<User> Students { get; set;} = new List<User>();
    public List<Group> Groups { get; set; } = new List<Group>();
    /// <summary>
    /// Property initializers run before this body, so these assignments replace the objects just
    /// created with new empty ones. Either way, every SyncData starts with a non-null School and
    /// three empty lists.
    /// </summary>
    public SyncData()
    {
        School = new SchoolDetail();
        Staff = [];
        Students = [];
        Groups = [];
    }

    public enum UserType
    {
        Staff,
        Student
    }

    public class SchoolDetail
    {
        public string? Name { get; set; }
        public string? MoENumber { get; set; }
    }

    /// <summary>
    /// Id keeps the identifier exactly as passed in the source data, and FormattedName sits
    /// alongside Name so both forms can be stored.
    /// </summary>
    public class Group
    {
        //This is the group ID as passed in the source data
        public string? Id { get; set; }
        public string? Name { get; set; }
        public string? FormattedName { get; set; }
        public string? Type { get; set; }
        public string? Description { get; set; }
        public string? Email { get; set; }
    }

    public class User
    {
        /// <summary>
        /// Nullable, so a record can exist before it is classed as staff or student.
        /// </summary>
        public UserType? UserType { get; set; }
        public string? SMSId { get; set; } //This is the staff or student code used by the SMS aka KAMAR, Helix etc
        public string? FirstName { get; set; }
        public string? LastName { get; set; }
        public string? Email { get; set; }
        public string? Username { get; set; }
        /// <summary>
        /// Password and ResetPassword are excluded from both JSON and XML serialization, so a
        /// written snapshot carries neither. After reading a snapshot back, Password is null and
        /// ResetPassword is false.
        /// </summary>
        [JsonIgnore]
        [XmlIgnore]
        public string? Password { get; set; }
        [JsonIgnore]
        [XmlIgnore]
        public bool ResetPassword { get; set; }
        public string? MobileNumber { get; set; }
        public string? House { get; set; }
        public DateTime? StartDate { get; set; }
        public DateTime? LeavingDate { get; set; }
        public bool IsLeaver { get; set; }
        public DateTime? AccountExpireDate { get; set; }
        public List<string> Groups { get; set; } = new List<string>();
        public bool IsArchived { get; set; }
        public bool IsNewUser { get; set; }
        /// <summary>
        /// Holds extra field and value pairs beyond the fixed properties, starting as an empty
        /// list.
        /// </summary>
        public List<FieldObject> ExtendedFields { get; set; } = new List<FieldObject>();
        //---------------
        //Student Fields
        //---------------
        public string? StudentId { get; set; }
        public string? Nsn { get; set; }
        public string? LegalFirstName { get; set; }
        public string? LegalLastName { get; set; }
        public string? MiddleName { get; set; }
        public string? LegalMiddleName { get; set; }
        public int? YearLevel { get; set; }
        public DateTime? DateOfBirth { get; set; }
        public string? TutorClass { get; set; }
        public bool IsBoarder { get; set; }
        
        
        //-------------
        //Staff Fields
        //-------------
        public string? StaffCode { get; set; }
        public string? Title { get; set; }
        public string? Position { get; set; }
        public string? ExtensionNumber { get; set; }

    }

    /// <summary>
    /// Defines no equality override, so list lookups compare FieldObject instances by reference,
    /// unlike Settings.AttributeEntry.
    /// </summary>
    public class FieldObject
    {
        public string? Field { get; set; }
        public string? Value { get; set; }
    }
}
