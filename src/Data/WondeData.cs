/*
 * Describes the JSON returned by the Wonde API as plain classes for System.Text.Json to fill, with
 * no logic of its own. School, Students, Staff, Groups and Classes are whole response bodies: a
 * data member holding one record or a list, plus meta carrying pagination. Related records are
 * nested the same way, each under a small wrapper whose only member is data, so the C# path
 * mirrors the JSON path, e.g. student.Year.Data.Name for {"year":{"data":{"name":...}}}.
 * WondeError sits outside the container and gives the shape of an error body.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace torveDex.Data
{
    /// <summary>
    /// Wonde data as it comes from the API
    /// </summary>
    public class WondeData
    {
        /// <summary>
        /// Response for one school: Data is a single SchoolObject, not a list as in the other
        /// envelopes.
        /// </summary>
        public class School
        {
            [JsonPropertyName("data")]
            public SchoolObject Data { get; set; }
            [JsonPropertyName("meta")]
            public MetaData Meta { get; set; }
        }

        /// <summary>
        /// One page of students; Meta.pagination tells whether further pages exist.
        /// </summary>
        public class Students
        {
            [JsonPropertyName("data")]
            public List<StudentObject> Data { get; set; }
            [JsonPropertyName("meta")]
            public MetaData Meta { get; set; }
        }

        /// <summary>
        /// One page of staff, each an EmployeeObject sharing all UserBase fields with students.
        /// </summary>
        public class Staff
        {
            [JsonPropertyName("data")]
            public List<EmployeeObject> Data { get; set; }
            [JsonPropertyName("meta")]
            public MetaData Meta { get; set; }
        }
        /// <summary>
        /// Top-level list of groups, using the same GroupObject type that appears nested under a
        /// user's groups.
        /// </summary>
        public class Groups
        {
            [JsonPropertyName("data")]
            public List<GroupObject> Data { get; set; }
            [JsonPropertyName("meta")]
            public MetaData Meta { get; set; }
        }

        /// <summary>
        /// Top-level list of classes, using the same ClassObject type that appears nested under a
        /// user's classes.
        /// </summary>
        public class Classes
        {
            [JsonPropertyName("data")]
            public List<ClassObject> Data { get; set; }
            [JsonPropertyName("meta")]
            public MetaData Meta { get; set; }
        }

        public class MetaData
        {
            /// <summary>
            /// No JsonPropertyName here, so binding relies on the C# name matching the JSON key
            /// "pagination" exactly; with default case-sensitive options, renaming it to Pagination
            /// would leave it null.
            /// </summary>
            public PaginationData pagination { get; set; }
        }

        /// <summary>
        /// Every member is a reference or nullable type, so a page lacking some of these keys still
        /// deserializes with those members left null.
        /// </summary>
        public class PaginationData
        {
            [JsonPropertyName("next")]
            public string Next { get; set; }
            [JsonPropertyName("previous")]
            public string Previous { get; set; }
            /// <summary>
            /// Null rather than false when the key is missing or null, so a caller can tell absence
            /// apart from an explicit false.
            /// </summary>
            [JsonPropertyName("more")]
            public bool? More { get; set; }
            [JsonPropertyName("per_page")]
            public int? PerPage { get; set; }
            [JsonPropertyName("current_page")]
            public int? CurrentPage { get; set; }
        }

        /// <summary>
        /// Adds student blocks to UserBase; each block is its own wrapper, so when a key such as
        /// year is missing Year itself is null and Year.Data cannot be read without a null check.
        /// </summary>
        public class StudentObject : UserBase
        {
            [JsonPropertyName("education_details")]
            public EducationDetailData EducationDetails { get; set; }
            [JsonPropertyName("house")]
            public HouseDetailData House { get; set; }
            [JsonPropertyName("year")]
            public YearDetailData Year { get; set; }
            [JsonPropertyName("extended_details")]
            public ExtendedDetailData ExtendedDetail { get; set; }
        }

        /// <summary>
        /// Staff record; the extra MIS identifiers are plain strings and the employment details sit
        /// one data level deeper.
        /// </summary>
        public class EmployeeObject : UserBase
        {
            [JsonPropertyName("title")]
            public string Title { get; set; }
            [JsonPropertyName("mis_secondary_id")]
            public string MisSecondaryId { get; set; }
            [JsonPropertyName("mis_tertiary_id")]
            public string MisTertiaryId { get; set; }
            [JsonPropertyName("employment_details")]
            public EmployeementDetailData EmploymentDetails { get; set; }
        }

        public class EmployeementDetailData
        {
            [JsonPropertyName("data")]
            public EmployeeDetailObject Data { get; set; }
        }

        public class EmployeeDetailObject
        {
            /// <summary>
            /// Flags are bool? because System.Text.Json throws on a JSON null for a plain bool;
            /// here null is simply kept.
            /// </summary>
            [JsonPropertyName("teaching_staff")]
            public bool? TeachingStaff { get; set; }
            [JsonPropertyName("current")]
            public bool? Current { get; set; }
            [JsonPropertyName("teacher_number")]
            public string TeacherNumber { get; set; }
            [JsonPropertyName("staff_code")]
            public string StaffCode { get; set; }
            [JsonPropertyName("primary_location")]
            public string PrimaryLocation { get; set; }
            /// <summary>
            /// Dates use DateTimeObject rather than DateTime because the JSON carries an object
            /// with date, timezone_type and timezone keys.
            /// </summary>
            [JsonPropertyName("employment_start_date")]
            public DateTimeObject EmploymentStartDate { get; set; }
            [JsonPropertyName("employment_end_date")]
            public DateTimeObject EmploymentEndDate { get; set; }
            [JsonPropertyName("local_authority_start_date")]
            public DateTimeObject LocalAuthorityStartDate { get; set; }
            [JsonPropertyName("employee_payroll_number")]
            public string EmployeePayrollNumber { get; set; }
            [JsonPropertyName("role_text")]
            public string RoleText { get; set; }
            [JsonPropertyName("qualified_teacher_status")]
            public string QualifiedTeacherStatus { get; set; }
            [JsonPropertyName("qualified_teacher_status_route")]
            public string QualifiedTeacherStatsuRoute { get; set; }
            [JsonPropertyName("higher_level_teaching_assistant_status")]
            public string HigherLevelTeachingAssistantStatus { get; set; }
        }

        /// <summary>
        /// Common User object
        /// </summary>
        public class UserBase
        {
            /// <summary>
            /// Id is a string, so a numeric JSON id makes deserialization throw unless a
            /// number-to-string converter is registered in the serializer options.
            /// </summary>
            [JsonPropertyName("id")]
            public string Id { get; set; }
            [JsonPropertyName("upi")]
            public string Upi { get; set; }
            [JsonPropertyName("mis_id")]
            public string MisId { get; set; }
            [JsonPropertyName("initials")]
            public string Initials { get; set; }
            [JsonPropertyName("surname")]
            public string Surname { get; set; }
            [JsonPropertyName("forename")]
            public string Forename { get; set; }
            [JsonPropertyName("middle_names")]
            public string MiddleNames { get; set; }
            [JsonPropertyName("legal_surname")]
            public string LegalSurname { get; set; }
            [JsonPropertyName("legal_forename")]
            public string LegalForename { get; set; }
            [JsonPropertyName("gender")]
            public string Gender { get; set; }
            /// <summary>
            /// Each timestamp is an object rather than a bare string and is null when its key is
            /// missing.
            /// </summary>
            [JsonPropertyName("date_of_birth")]
            public DateTimeObject DateOfBirth { get; set; }
            [JsonPropertyName("restored_at")]
            public DateTimeObject RestoredAt { get; set; }
            [JsonPropertyName("created_at")]
            public DateTimeObject CreatedAt { get; set; }
            [JsonPropertyName("updated_at")]
            public DateTimeObject UpdatedAt { get; set; }
            /// <summary>
            /// Reference data
            /// </summary>
            [JsonPropertyName("identifiers")]
            public IdentifiersData Identifiers { get; set; }
            /// <summary>
            /// Registration groups
            /// </summary>
            [JsonPropertyName("groups")]
            public GroupData Groups { get; set; }
            /// <summary>
            /// Classes / lessons
            /// </summary>
            [JsonPropertyName("classes")]
            public ClassData Classes { get; set; }
            /// <summary>
            /// Unlike the list-valued groups and classes, contact details hold single objects for
            /// phones, emails and addresses.
            /// </summary>
            [JsonPropertyName("contact_details")]
            public ContactDetailData ContactDetails { get; set; }
        }

        /// <summary>
        /// Date is DateTime?, so the text under date must be in a format System.Text.Json can parse
        /// as DateTime or the whole document fails; TimezoneType and Timezone are stored as
        /// separate raw values and are not applied to Date.
        /// </summary>
        public class DateTimeObject
        {
            [JsonPropertyName("date")]
            public DateTime? Date { get; set; }
            [JsonPropertyName("timezone_type")]
            public int? TimezoneType { get; set; }
            [JsonPropertyName("timezone")]
            public string? Timezone { get; set; }
        }
        /// <summary>
        /// Wrapper whose Data is one IdentifiersObject rather than a list.
        /// </summary>
        public class IdentifiersData
        {
            [JsonPropertyName("data")]
            public IdentifiersObject Data { get; set; }
        }

        /// <summary>
        /// External identifiers are all optional strings; a JSON number in any of them would throw
        /// unless a converter handles it.
        /// </summary>
        public class IdentifiersObject
        {
            [JsonPropertyName("active_directory_username")]
            public string? ActiveDirectoryUsername { get; set; }
            [JsonPropertyName("barcode")]
            public string? Barcode { get; set; }
            [JsonPropertyName("username")]
            public string? Username { get; set; }
            [JsonPropertyName("passport_number")]
            public string? PassportNumber { get; set; }
            [JsonPropertyName("department_id")]
            public string? DepartmentId { get; set; }
        }

        public class HouseDetailData
        {
            [JsonPropertyName("data")]
            public HouseDetailObject Data { get; set; }
        }

        public class HouseDetailObject
        {
            [JsonPropertyName("name")]
            public string Name { get; set; } // Red House
            [JsonPropertyName("code")]
            public string Code { get; set; } // RED
        }

        public class YearDetailData
        {
            [JsonPropertyName("data")]
            public YearDetailObject Data { get; set; }
        }

        public class YearDetailObject
        {
            [JsonPropertyName("name")]
            public string Name { get; set; } // Year 5
            [JsonPropertyName("code")]
            public string Code { get; set; } // 05
        }

        public class ContactDetailData
        {
            [JsonPropertyName("data")]
            public ContactDetailObject Data { get; set; }
        }

        public class ContactDetailObject
        {
            /// <summary>
            /// Phones, emails and addresses are each one object keyed by kind, so a second home
            /// phone has no place in this model.
            /// </summary>
            [JsonPropertyName("phones")]
            public ContactDetailPhoneObject Phones { get; set; }
            [JsonPropertyName("emails")]
            public ContactDetailEmailsObject Emails { get; set; }
            [JsonPropertyName("addresses")]
            public ContactDetailAddressObject Addresses { get; set; }

            [JsonPropertyName("salutation")]
            public string Salutation { get; set; }
        }

        /// <summary>
        /// Phone and Primary sit beside home, work and mobile as independent strings; nothing here
        /// links Primary to any of the others.
        /// </summary>
        public class ContactDetailPhoneObject
        {
            [JsonPropertyName("phone")] 
            public string Phone { get; set; }
            [JsonPropertyName("primary")]
            public string Primary { get; set; }
            [JsonPropertyName("home")]
            public string Home { get; set; }
            [JsonPropertyName("work")]
            public string Work { get; set; }
            [JsonPropertyName("mobile")]
            public string Mobile { get; set; }

        }

        public class ContactDetailEmailsObject
        {
            [JsonPropertyName("email")]
            public string Email { get; set; }
            [JsonPropertyName("primary")]
            public string Primary { get; set; }
            [JsonPropertyName("home")]
            public string Home { get; set; }
            [JsonPropertyName("work")]
            public string Work { get; set; }
        }

        /// <summary>
        /// Three slots of the same address shape; each can be null on its own.
        /// </summary>
        public class ContactDetailAddressObject
        {
            [JsonPropertyName("home")]
            public ContactDetailAddressDetailObject Home { get; set; }
            [JsonPropertyName("work")]
            public ContactDetailAddressDetailObject Work { get; set; }
            [JsonPropertyName("postal")]
            public ContactDetailAddressDetailObject Postal { get; set; }
        }

        public class ContactDetailAddressDetailObject
        {

            [JsonPropertyName("house_number")]
            public string HouseNumber { get; set; }
            [JsonPropertyName("house_name")]
            public string HouseName { get; set; }
            [JsonPropertyName("apartment")]
            public string Apartment { get; set; }
            [JsonPropertyName("street")]
            public string Street { get; set; }
            [JsonPropertyName("district")]
            public string District { get; set; }
            [JsonPropertyName("town")]
            public string Town { get; set; }
            [JsonPropertyName("county")]
            public string County { get; set; }
            [JsonPropertyName("country")]
            public string Country { get; set; }
            [JsonPropertyName("postcode")]
            public string PostCode { get; set; }
            /// <summary>
            /// Kept as a string like PostCode, so a value sent as a JSON string keeps any leading
            /// zeros.
            /// </summary>
            [JsonPropertyName("uprn")]
            public string Uprn { get; set; }
        }

        /// <summary>
        /// A user's nested groups arrive as a list inside data, with the same element type as the
        /// top-level Groups response.
        /// </summary>
        public class GroupData
        {
            [JsonPropertyName("data")]
            public List<GroupObject> Data { get; set; }
        }

        /// <summary>
        /// Type and Code are free strings; no set of allowed values is enforced by this class.
        /// </summary>
        public class GroupObject
        {
            [JsonPropertyName("id")]
            public string Id { get; set; }
            [JsonPropertyName("mis_id")]
            public string MisId { get; set; }
            [JsonPropertyName("name")]
            public string Name { get; set; }
            [JsonPropertyName("code")]
            public string Code { get; set; }
            [JsonPropertyName("type")]
            public string Type { get; set; }
            [JsonPropertyName("description")]
            public string Description { get; set; }
            [JsonPropertyName("notes")]
            public string Notes { get; set; }
            [JsonPropertyName("restored_at")]
            public DateTimeObject RestoredAt { get; set; }
            [JsonPropertyName("created_at")]
            public DateTimeObject CreatedAt { get; set; }
            [JsonPropertyName("updated_at")]
            public DateTimeObject UpdatedAt { get; set; }
        }

        public class EducationDetailData
        {
            [JsonPropertyName("data")]
            public EducationDetailObject Data { get; set; }
        }

        /// <summary>
        /// Identifier fields here are strings even when all digits, so a string value with leading
        /// zeros, as in local_upn, is kept as sent.
        /// </summary>
        public class EducationDetailObject
        {
            [JsonPropertyName("admission_number")]
            public string AdmissionNumber { get; set; } // 123456
            [JsonPropertyName("upn")]
            public string Upn { get; set; } // A123456789123
            [JsonPropertyName("local_upn")]
            public string LocalUpn { get; set; } // 0012345678
            [JsonPropertyName("former_upn")]
            public string FormerUpn { get; set; }
            [JsonPropertyName("learner_number")]
            public string LearnerNumber { get; set; } // A12
            /// <summary>
            /// Being a string, the year must be parsed before numeric comparison; ordinal string
            /// comparison puts "10" before "9".
            /// </summary>
            [JsonPropertyName("current_nc_year")]
            public string CurrentNcYear { get; set; } // 9
            /// <summary>
            /// Null when the key is missing, so an unknown part-time status is not read as full
            /// time.
            /// </summary>
            [JsonPropertyName("part_time")]
            public bool? PartTime { get; set; }
            [JsonPropertyName("admission_date")]
            public DateTimeObject AdmissionDate { get; set; }
            [JsonPropertyName("leaving_date")]
            public DateTimeObject LeavingDate { get; set; }
        }

        public class ExtendedDetailData
        {
            [JsonPropertyName("data")]
            public ExtendedDetailObject Data { get; set; }
        }

        public class ExtendedDetailObject
        {
            [JsonPropertyName("boarding_status")]
            public string BoardingStatus { get; set; }
        }

        /// <summary>
        /// A user's nested classes arrive as a list inside data, with the same element type as the
        /// top-level Classes response.
        /// </summary>
        public class ClassData
        {
            [JsonPropertyName("data")]
            public List<ClassObject> Data { get; set; }
        }

        /// <summary>
        /// Alternative and Priority are nullable flags; AcademicYear is a raw string with no
        /// parsing into dates.
        /// </summary>
        public class ClassObject
        {
            [JsonPropertyName("id")]
            public string Id { get; set; }
            [JsonPropertyName("mis_id")]
            public string MisId { get; set; }
            [JsonPropertyName("name")]
            public string Name { get; set; }
            [JsonPropertyName("code")]
            public string Code { get; set; }
            [JsonPropertyName("description")]
            public string Description { get; set; }
            [JsonPropertyName("subject")]
            public string Subject { get; set; }
            [JsonPropertyName("alternative")]
            public bool? Alternative { get; set; }
            [JsonPropertyName("priority")]
            public bool? Priority { get; set; }
            [JsonPropertyName("academic_year")]
            public string AcademicYear { get; set; }
            [JsonPropertyName("restored_at")]
            public DateTimeObject RestoredAt { get; set; }
            [JsonPropertyName("created_at")]
            public DateTimeObject CreatedAt { get; set; }
            [JsonPropertyName("updated_at")]
            public DateTimeObject UpdatedAt { get; set; }
        }

        /// <summary>
        /// Same data-only shape as School but without meta, so it carries no pagination.
        /// </summary>
        public class SchoolData
        {
            [JsonPropertyName("data")]
            public SchoolObject Data { get; set; }
        }

        /// <summary>
        /// EstablishmentNumber is a string, so a JSON number there would throw without a converter.
        /// </summary>
        public class SchoolObject
        {
            [JsonPropertyName("id")]
            public string Id { get; set; }
            [JsonPropertyName("name")]
            public string Name { get; set; }
            [JsonPropertyName("establishment_number")]
            public string EstablishmentNumber { get; set; }
        }
    }

    /// <summary>
    /// Error body with two plain strings, null when the API omits them; it has no data/meta
    /// envelope and is parsed on its own.
    /// </summary>
    public class WondeError
    {
        [JsonPropertyName("error")]
        public string Error { get; set; }
        [JsonPropertyName("error_description")]
        public string Error_Description { get; set; }
    }
}
