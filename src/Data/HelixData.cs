/*
 * Defines record shapes nested in HelixData: Student and StaffMember each carry a list of
 * UserGroup memberships, and Group describes one group on its own. Every value-type property is
 * nullable, so a missing number, date or flag stays null instead of becoming 0, false or
 * DateTime.MinValue. There is no behaviour; the outer class and its empty constructor only hold
 * the nested types.
 */
using System;
using System.Collections.Generic;

namespace torveDex.Data
{
    public class HelixData
    {
        public HelixData() { }

        public class Student
        {
            public int? SchoolNo { get; set; }
            public string School { get; set; }
            public int? StudentNo { get; set; }
            public string PreferredSurname { get; set; }
            public string PreferredFirstnames { get; set; }
            /// <summary>
            /// Dates here are DateTime?, unlike the int and long date values held in KamarData.
            /// </summary>
            public DateTime? DateOfBirth { get; set; }
            public string Gender { get; set; }
            public string Ethnicity { get; set; }
            public int? YearLevel { get; set; }
            public string NationalStudentNumber { get; set; }
            public string LegalSurname { get; set; }
            public string LegalFirstNames { get; set; }
            public string MiddleNames { get; set; }
            public string EmailAddress { get; set; }
            public string MobilePhoneNumber { get; set; }
            public string SDSUsername { get; set; }
            public string EnrolmentNumber { get; set; }
            public DateTime? StartDate { get; set; }
            public DateTime? EndDate { get; set; }
            public string VerticalGroup { get; set; }
            public string HorizontalGroup { get; set; }
            public string BoardingStatus { get; set; }
            public string StudentType { get; set; }
            /// <summary>
            /// IsBoarder is a bool? kept beside the BoardingStatus string; nothing here keeps the
            /// two in step.
            /// </summary>
            public bool? IsBoarder { get; set; }
            /// <summary>
            /// Groups starts null, because no constructor creates the list.
            /// </summary>
            public List<UserGroup> Groups { get; set; }
        }
        public class StaffMember
        {
            public int? SchoolNo { get; set; }
            public string School { get; set; }
            public int? StaffNo { get; set; }
            public string PreferredSurname { get; set; }
            public string PreferredFirstnames { get; set; }
            public DateTime? DateOfBirth { get; set; }
            public string Gender { get; set; }
            public string EmailAddress { get; set; }
            public string MobilePhoneNumber { get; set; }
            public string BusinessPhoneNumber { get; set; }
            public string SDSUsername { get; set; }
            public string StaffCode { get; set; }
            public DateTime? StartDate { get; set; }
            public DateTime? EndDate { get; set; }
            /// <summary>
            /// Roles is a single string, not a list.
            /// </summary>
            public string Roles { get; set; }
            public List<UserGroup> Groups { get; set; }
        }
        /// <summary>
        /// Repeats GroupNo, GroupName and Type from Group and adds membership dates and two teacher
        /// flags, so a membership can be read without a Group object.
        /// </summary>
        public class UserGroup
        {
            public int? GroupNo { get; set; }
            public string GroupName { get; set; }
            public string Type { get; set; }
            public DateTime? StartDate { get; set; }
            public DateTime? EndDate { get; set; }
            public bool? IsResponsibleTeacher { get; set; }
            public bool? IsReportingTeacher { get; set; }
        }
        public class Group
        {
            public int? SchoolNo { get; set; }
            public string School { get; set; }
            public int? GroupNo { get; set; }
            public string GroupName { get; set; }
            public string Type { get; set; }
            /// <summary>
            /// Nullable, so a group can be recorded with no parent number.
            /// </summary>
            public int? ParentGroupNo { get; set; }
            public string Subject { get; set; }
        }
    }
}
