/*
 * Pairs a type string with a name string through explicit backing fields; the constructor and
 * setters accept any value, null included, with no checks.
 */
using System;

namespace torveDex.Data
{
    public class GroupType
    {
        private string _type;
        private string _name;

        public GroupType(string type, string name)
        {
            _type = type;
            _name = name;
        }

        public string Type
        {
            get { return _type; }
            set { _type = value; }
        }

        public string Name
        {
            get { return _name; }
            set { _name = value; }
        }
    }
}
