/*
 * Models a response whose SMSDirectoryData holds status strings, an auth token and an Options tree
 * of bool switches for student, staff and common data. Constructors build that tree down to
 * FieldData, except that Smsdirectorydata leaves Options null, so a new KamarResponse has
 * SMSDirectoryData set but no Options until one is assigned. GetFieldSet joins one of four static
 * field-name lists into a single semicolon-separated string.
 */
namespace torveDex.Entities
{
    public class KamarResponse
    {
        public KamarResponse()
        {
            SMSDirectoryData = new Smsdirectorydata();
        }

        public Smsdirectorydata SMSDirectoryData { get; set; }

        /// <summary>
        /// The four lists are static and shared by every instance; GetFieldSet only reads them.
        /// Dotted names such as custom.custom1 follow their parent name custom in the same list.
        /// </summary>
        private static List<string> StudentRequired = new List<string>() { "uniqueid", "schoolindex", "firstname", "lastname", "firstnamelegal", "lastnamelegal", "tutor", "username", "password", "email", "house", "whanau", "boarder", "startingdate", "leavingdate", "yearlevel" };
        private static List<string> StudentOptional = new List<string>() { "nsn", "forenames", "forenameslegal", "mobile", "datebirth", "byodinfo", "startschooldate", "created", "custom", "custom.custom1", "custom.custom2", "custom.custom3", "custom.custom4", "custom.custom5", "photocopierid", "signedagreement", "accountdisabled", "networkaccess", "altdescription", "althomedrive" };
        private static List<string> StaffRequired = new List<string>() { "uniqueid", "firstname", "lastname", "username", "password", "email", "leavingdate", "groups", "groups.classes", "groups.departments" };
        private static List<string> StaffOptional = new List<string>() { "schoolindex", "title", "position", "classification", "mobile", "extension", "tutor", "house", "datebirth", "startingdate", "moenumber", "photocopierid", "registrationnumber", "custom", "custom.custom1", "custom.custom2", "custom.custom3", "custom.custom4", "custom.custom5" };

        /// <summary>
        /// userType is compared lower-cased, so Staff and STAFF both match; only staff and students
        /// are recognised, and a null userType throws NullReferenceException at ToLower.
        /// </summary>
        public string GetFieldSet(string userType, bool optional = false)
        {
            var ret = string.Empty;

            // Starts empty, so when userType matches neither branch the Count check below fails
            // and an empty string is returned.
            var fields = new List<string>();


            if (userType.ToLower() == "staff")
            {
                if (optional)
                    fields = StaffOptional;
                else
                    fields = StaffRequired;
            }
            else if (userType.ToLower() == "students")
            {
                if (optional)
                    fields = StudentOptional;
                else
                    fields = StudentRequired;
            }

            // Needed because on an empty string Substring(0, -1) would throw
            // ArgumentOutOfRangeException.
            if (fields.Count > 0)
            {
                foreach (var field in fields)
                {
                    ret += field + ";";
                }
                // Trims the trailing separator: [uniqueid, firstname] builds uniqueid;firstname;
                // and becomes uniqueid;firstname.
                ret = ret.Substring(0, ret.Length - 1);
            }

            return ret;
        }

        /// <summary>
        /// countryDataStored defaults to a fixed country name, the other strings start null and
        /// Error starts at 0.
        /// </summary>
        public class Smsdirectorydata
        {
            public int Error { get; set; }
            public string Result { get; set; }
            public string Service { get; set; }
            public string? countryDataStored { get; set; } = "New Zealand";
            public string Version { get; set; }
            public string Status { get; set; }
            public string Infourl { get; set; }
            public string Privacystatement { get; set; }
            public string AuthToken { get; set; }
            public Option Options { get; set; }
        }

        /// <summary>
        /// The constructor creates Students, Staff and Common, so they are non-null on a new Option
        /// despite being declared nullable; Ics defaults to false.
        /// </summary>
        public class Option
        {
            public Option()
            {
                Students = new StudentData();
                Staff = new StaffData();
                Common = new CommonData();
            }

            public bool Ics { get; set; }
            public StudentData? Students { get; set; }
            public StaffData? Staff { get; set; }
            public CommonData? Common { get; set; }
        }

        /// <summary>
        /// Every switch defaults to false; the constructor creates Fields, whose two strings still
        /// start null.
        /// </summary>
        public class StudentData
        {
            public StudentData()
            {
                Fields = new FieldData();
            }

            public bool Details { get; set; }
            public bool Passwords { get; set; }
            public bool Photos { get; set; }
            public bool Groups { get; set; }
            public bool Awards { get; set; }
            public bool Timetables { get; set; }
            public bool Attendance { get; set; }
            public bool Assessments { get; set; }
            public bool Pastoral { get; set; }
            public bool Recognitions { get; set; }
            public bool ClassEfforts { get; set; }
            public bool LearningSupport { get; set; }
            public FieldData Fields { get; set; }
        }

        /// <summary>
        /// Holds four switches, Details, Passwords, Photos and Timetables, each named like one of
        /// the student switches.
        /// </summary>
        public class StaffData
        {
            public StaffData()
            {
                Fields = new FieldData();
            }
            public bool Details { get; set; }
            public bool Passwords { get; set; }
            public bool Photos { get; set; }
            public bool Timetables { get; set; }
            public FieldData Fields { get; set; }
        }

        public class CommonData
        {
            public bool Subjects { get; set; }
            public bool Notices { get; set; }
            public bool Calendar { get; set; }
            public bool Bookings { get; set; }
        }

        /// <summary>
        /// Both strings are null until set; nothing in this class fills them.
        /// </summary>
        public class FieldData
        {
            public string Required { get; set; }
            public string Optional { get; set; }
        }

    }
}
