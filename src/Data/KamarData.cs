/*
 * Describes a directory payload as classes of nullable properties: Rootobject wraps one
 * Smsdirectorydata, which holds the school array plus Staff and Students, each a Count beside a
 * Data array of person records. Staff and student records share the Group and Custom types.
 * Photos, Results, Timetables and Subjects follow the same Count-plus-Data pattern, and the rest
 * are single record shapes. The only behaviour is Smsdirectorydata.Cleanup, which empties and
 * drops the school, staff and student arrays.
 */
using System;

namespace torveDex.Data
{
    /// <summary>
    /// Has no members of its own; it only groups the nested types, which are used as
    /// KamarData.Rootobject and so on.
    /// </summary>
    public class KamarData
    {
        public KamarData() { }

        /// <summary>
        /// Outermost shape: everything else is reached through SMSDirectoryData, which stays null
        /// until assigned.
        /// </summary>
        public class Rootobject
        {
            public Smsdirectorydata SMSDirectoryData { get; set; }
        }

        public class Smsdirectorydata
        {
            /// <summary>
            /// Numeric fields are nullable so an absent value stays null instead of reading as
            /// zero.
            /// </summary>
            public long? Datetime { get; set; }
            public string Sync { get; set; }
            public string Sms { get; set; }
            public int? Version { get; set; }

            public School[] Schools { get; set; }

            public Staff Staff { get; set; }
            public Students Students { get; set; }

            /// <summary>
            /// Each step is guarded, so Cleanup can run when any part is null and can be called
            /// again with no effect. The Staff and Students objects stay in place, and their Count
            /// values are left as they were, so afterwards Count no longer matches a Data that is
            /// now null.
            /// </summary>
            public void Cleanup()
            {
                if(Schools != null)
                {
                    // Array.Clear nulls every element before the reference is dropped, so any
                    // other holder of this same array also sees only nulls afterwards.
                    Array.Clear(Schools);
                    Schools = null;
                }

                // Staff may be present while its Data is null; both must be non-null before the
                // array is cleared.
                if (Staff != null)
                {
                    if(Staff.Data != null)
                    {
                        Array.Clear(Staff.Data);
                        Staff.Data = null;
                    }
                }

                if (Students != null)
                {
                    if (Students.Data != null)
                    {
                        Array.Clear(Students.Data);
                        Students.Data = null;
                    }
                }
            }
        }

        /// <summary>
        /// Count is a separate nullable value; nothing here checks it against Data.Length.
        /// </summary>
        public class Staff
        {
            public int? Count { get; set; }

            public StaffData[] Data { get; set; }
        }

        public class StaffData
        {
            /// <summary>
            /// Staff Id is a string while StudentData.Id is an int?, so the two cannot be compared
            /// directly.
            /// </summary>
            public string Id { get; set; }
            public int? Uniqueid { get; set; }
            public long? Created { get; set; }
            public string Role { get; set; }
            /// <summary>
            /// An array, so one staff record can carry several school indexes, unlike the single
            /// SchoolIndex on StudentData.
            /// </summary>
            public int?[] Schoolindex { get; set; }
            public string Username { get; set; }
            public string PasswordEncrypted { get; set; }
            public string Title { get; set; }
            public string Firstname { get; set; }
            public string Lastname { get; set; }
            public string Gender { get; set; }
            /// <summary>
            /// Dates such as Datebirth, StartingDate and LeavingDate are held as int? rather than
            /// DateTime, so any conversion happens outside these classes.
            /// </summary>
            public int? Datebirth { get; set; }
            public string Classification { get; set; }
            public string Position { get; set; }
            public string Tutor { get; set; }
            public string House { get; set; }
            public string RegistrationNumber { get; set; }
            public string MoeNumber { get; set; }
            public int? StartingDate { get; set; }
            public int? LeavingDate { get; set; }
            public string PhotocopierId { get; set; }
            public string Email { get; set; }
            public string Mobile { get; set; }
            public string Extension { get; set; }
            /// <summary>
            /// Either Groups or Custom may be null on a record.
            /// </summary>
            public Group[] Groups { get; set; }
            public Custom Custom { get; set; }
        }

        /// <summary>
        /// One group entry, used by both StaffData.Groups and StudentData.Groups.
        /// </summary>
        public class Group
        {
            public string Type { get; set; }
            public string Subject { get; set; }
            public string Coreoption { get; set; }
            public string Name { get; set; }
            public int? Ref { get; set; }
            public int? Year { get; set; }
            public string Description { get; set; }
            public int? Showreport { get; set; }
        }

        /// <summary>
        /// Same Count-plus-Data wrapper as Staff, holding student records.
        /// </summary>
        public class Students
        {
            public int? Count { get; set; }

            public StudentData[] Data { get; set; }
        }

        public class StudentData
        {
            public int? Id { get; set; }
            public int? Uniqueid { get; set; }
            public long? Created { get; set; }
            public string Role { get; set; }
            public int? SchoolIndex { get; set; }
            public string Nsn { get; set; }
            /// <summary>
            /// SignedAgreement, AccountDisabled, ResetPassword and NetworkAccess are int?, not
            /// bool, so null and 0 stay distinct.
            /// </summary>
            public int? SignedAgreement { get; set; }
            public int? AccountDisabled { get; set; }
            public int? ResetPassword { get; set; }
            public string Username { get; set; }
            public string PasswordEncrypted { get; set; }
            /// <summary>
            /// Preferred and legal name parts sit side by side as separate strings; nothing here
            /// copies one into the other when a legal value is null.
            /// </summary>
            public string Firstname { get; set; }
            public string Forenames { get; set; }
            public string Lastname { get; set; }
            public string Firstnamelegal { get; set; }
            public string Forenameslegal { get; set; }
            public string Lastnamelegal { get; set; }
            /// <summary>
            /// Boarder is a string here, not a bool.
            /// </summary>
            public string Boarder { get; set; }
            public int? DateBirth { get; set; }
            public int? YearLevel { get; set; }
            public string LanguagesSpoken { get; set; }
            public string Tutor { get; set; }
            public string House { get; set; }
            public string Whanau { get; set; }
            public int? Startschooldate { get; set; }
            public int? Startingdate { get; set; }
            public string Email { get; set; }
            public string Mobile { get; set; }
            public string PhotocopierId { get; set; }
            public int? NetworkAccess { get; set; }
            public string AltHomeDrive { get; set; }
            public string AltDescription { get; set; }
            public Group[] Groups { get; set; }
            public int? LeavingDate { get; set; }
            public Custom Custom { get; set; }
        }

        /// <summary>
        /// Residence, Caregiver and EmergencyContact each carry an int? Ref alongside contact
        /// strings.
        /// </summary>
        public class Residence
        {
            public int? Ref { get; set; }
            public string Title { get; set; }
            public string Salutation { get; set; }
            public string Email { get; set; }
            public string NumFlatUnit { get; set; }
            public string NumStreet { get; set; }
            public string RuralDelivery { get; set; }
            public string Suburb { get; set; }
            public string Town { get; set; }
            public string Postcode { get; set; }
        }

        public class Caregiver
        {
            public int? Ref { get; set; }
            public string Name { get; set; }
            public string Email { get; set; }
            public string Mobile { get; set; }
            public string Role { get; set; }
            public string Status { get; set; }
            public string Relationship { get; set; }
            public string Password { get; set; }
            public string Address { get; set; }
        }

        public class EmergencyContact
        {
            public int? Ref { get; set; }
            public string Name { get; set; }
            public string Mobile { get; set; }
            public string Relationship { get; set; }
        }

        /// <summary>
        /// Mixes string flags with int? ones such as Medical and SpecialNeeds; those are not bools,
        /// so null and 0 are distinct.
        /// </summary>
        public class Flags
        {
            public string Alert { get; set; }
            public string Conditions { get; set; }
            public string Dietary { get; set; }
            public string General { get; set; }
            public int? Ibuprofen { get; set; }
            public int? Medical { get; set; }
            public string Notes { get; set; }
            public int? Paracetamol { get; set; }
            public int? Pastoral { get; set; }
            public string Reactions { get; set; }
            public int? SpecialNeeds { get; set; }
            public string Vaccinations { get; set; }
            public string EotcConsents { get; set; }
            public string EotcForm { get; set; }
        }

        /// <summary>
        /// Five free-form string slots; a record without a Custom object has it null rather than
        /// empty.
        /// </summary>
        public class Custom
        {
            public string Custom1 { get; set; }
            public string Custom2 { get; set; }
            public string Custom3 { get; set; }
            public string Custom4 { get; set; }
            public string Custom5 { get; set; }
        }

        /// <summary>
        /// Authoritative is bool?, so an absent value stays distinct from false.
        /// </summary>
        public class School
        {
            public int? Index { get; set; }
            public string MoeCode { get; set; }
            public string Name { get; set; }
            public int? Type { get; set; }
            public bool? Authoritative { get; set; }
        }

        /// <summary>
        /// As with Staff, Count is a separate value and is not tied to Data.Length.
        /// </summary>
        public class Photos
        {
            public int? Count { get; set; }

            public PhotoData[] Data { get; set; }
        }

        public class PhotoData
        {
            public int? Id { get; set; }

            public int? SchoolIndex { get; set; }
            public string Type { get; set; }
            public string Filename { get; set; }
            public string Photo { get; set; }
        }

        public class Results
        {
            public int? Count { get; set; }

            public ResultsData[] Data { get; set; }
        }

        public class ResultsData
        {
            public int? Id { get; set; }
            public string Type { get; set; }
            public string Number { get; set; }
            public int? Version { get; set; }
            public bool? Published { get; set; }
            public int? Date { get; set; }
            public string Subject { get; set; }
            public string Result { get; set; }
            public string Comment { get; set; }
        }

        public class Timetables
        {
            public int? Count { get; set; }

            public TimetableData[] Data { get; set; }
        }

        public class TimetableData
        {
            public int? Student { get; set; }
            public string Teacher { get; set; }
            public string Grid { get; set; }
            public string Uuid { get; set; }
            public string Timetable { get; set; }
        }

        public class Subjects
        {
            public int? Count { get; set; }
            public SubjectData[] Data { get; set; }
        }

        public class SubjectData
        {
            /// <summary>
            /// A string Id, like StaffData.Id.
            /// </summary>
            public string Id { get; set; }
            public long? Created { get; set; }
            public string Name { get; set; }
            public string Department { get; set; }
            public string Qualification { get; set; }
            public int? Level { get; set; }
        }

        /// <summary>
        /// Three int? settings; null means the value was not given.
        /// </summary>
        public class DataSharing
        {
            public int? Details { get; set; }
            public int? Photo { get; set; }
            public int? Other { get; set; }
        }
    }
}
